/*
 * Stores one capture device setup and moves it to and from an XML file with XmlSerializer.
 * FromFile builds a new instance from a file's contents, and ToFile writes out the current field
 * values; the public fields are what get serialized.
 */
using System.IO;
using System.Xml.Serialization;

namespace ALBELOR.AV
{
    public enum CaptureFormat
    {
        RGB24, //Bytes, 3 bytes per pixel
        UYVY,  //UYVY (1 byte cb, 1 byte y, 1 byte cr, 1 byte y, ...), 2 bytes per pixel
        I420, //I420 (YUV 420), 1.5 bytes per pixel
        YUY2, //YUY2 (1 byte y, 1 byte cb, 1 byte y, 1 byte cr...), 2 bytes per pixel
        MJPG //Motion Jpeg, compressed
    }

    public class CaptureProfile
    {
        public string Name;
        public string Interface;
        public string Device;
        public CaptureFormat CaptureFormat;
        public int Width;
        public int Height;
        public int FrameInterval;

        /// <summary>
        /// These are nullable, so a null setting is kept apart from a zero value.
        /// </summary>
        public int? Saturation;
        public int? Gamma;
        public int? Hue;
        public int? Brightness;
        public int? BacklightCompensation;
        public int? Sharpness;
        public int? WhiteBalance;
        public int? Contrast;
        public int? Zoom;
        public int? Pan;
        public int? Tilt;
        public int? Roll;
        public int? Exposure;
        public int? Iris;
        public int? Focus;
        public string TVFormat;
        public string Input;
        public string PedalSwitch;
        public int? LeftPedal;
        public int? MiddlePedal;
        public int? RightPedal;

        public static CaptureProfile FromFile(string file)
        {
            // A missing file yields null instead of an exception, so callers must check the
            // result.
            if (!File.Exists(file))
            {
                return null;
            }
            XmlSerializer deserializer = new XmlSerializer(typeof(CaptureProfile));
            // False turns off byte order mark detection for the reader's encoding.
            using (StreamReader r = new StreamReader(file, false))
            {
                // Malformed XML makes Deserialize throw InvalidOperationException; the using block
                // still closes the file.
                return (CaptureProfile)deserializer.Deserialize(r);
            }
        }

        public void ToFile(string file)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CaptureProfile));
            // False means an existing file is overwritten rather than appended to.
            using (StreamWriter r = new StreamWriter(file, false))
            {
                serializer.Serialize(r, this);
            }
        }
    }
}
