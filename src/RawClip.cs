using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    /// <summary>
    /// The parsed media file that the stream clips of one file share: its streams, length, coded
    /// size and frame base, read once by Parse.
    /// </summary>
    public class RawClip
    {
        public string FilePath { get; }
        public string FileName => Path.GetFileName(FilePath);
        public bool Valid { get; private set; }
        public StreamInfoList StreamInfos { get; private set; } = new StreamInfoList();
        public double LengthInSeconds { get; private set; }
        public Size DecodedSize { get; private set; }
        public AVRational FrameBase { get; private set; }

        public RawClip(string fileName, object tag)
        {
            FilePath = fileName;
        }

        /// <summary>
        /// Opens the file once with a decoder for the wanted streams; a file that cannot be opened
        /// or parsed leaves Valid false.
        /// </summary>
        public unsafe void Parse(StreamFlags streamFlags)
        {
            try
            {
                using (var decoder = new AVDecoder(FilePath, null, streamFlags, AVDecoder.Flags.ThrowOnError,
                    AVPixelFormat.AV_PIX_FMT_NONE, Size.Empty, AVSampleFormat.AV_SAMPLE_FMT_S16, 0, null))
                {
                    StreamInfos = decoder.StreamInfos;
                    LengthInSeconds = decoder.Duration;
                    DecodedSize = decoder.DecodedSize;
                    FrameBase = decoder.FrameBase;
                }
                Valid = StreamInfos.Count > 0;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"cannot parse {FilePath}: {e.Message}");
                Valid = false;
            }
        }

        public override string ToString() => $"rawclip {FilePath}";
    }
}
