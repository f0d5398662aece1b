/*
 * Holds per-stream details read from a media file, with an optional pointer to the native stream
 * so that Discard can be read and set on it. Dispose only drops that pointer. The list type
 * disposes each entry and finds the first video stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFmpeg.AutoGen;
using Newtonsoft.Json;

namespace ALBELOR.AV
{
    /// <summary>
    /// Exposes some of the input stream information fields from libavformat
    /// </summary>
    public class StreamInfo
        : IDisposable
    {
        public int Index;
        public AVMediaType MediaType;
        public uint CodecTag;
        public string CodecName;
        /// <summary>
        /// Marks a MinPTS that has not been seen yet; it is the largest long, so any real timestamp
        /// is smaller.
        /// </summary>
        public const long UnknownMinPTS = long.MaxValue;
        public long MinPTS = UnknownMinPTS;
        public AVRational TimeBase;
        [JsonIgnore]
        unsafe public AVStream* AVStream; // set by IAVFileReader as filter reference - clear with .Dispose()
        public string FilePath;

        /// <summary>
        /// Only video and audio streams can match; any other media type returns false for every
        /// flag.
        /// </summary>
        public bool MatchesFlag(StreamFlags clipflags)
        {
            switch (this.MediaType)
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO: return (clipflags & StreamFlags.Video) == StreamFlags.Video;
                case AVMediaType.AVMEDIA_TYPE_AUDIO: return (clipflags & StreamFlags.Audio) == StreamFlags.Audio;
            }

            return false;
        }

        /// <summary>
        /// Without a native stream the getter reports AVDISCARD_NONE and the setter is ignored.
        /// </summary>
        unsafe public AVDiscard Discard
        {
            get
            {
                if (AVStream != null)
                {
                    return AVStream->discard;
                }

                return AVDiscard.AVDISCARD_NONE;
            }
            set
            {
                if (AVStream != null)
                {
                    AVStream->discard = value;
                }
            }
        }

        /// <summary>
        /// Only clears the pointer; nothing native is freed here.
        /// </summary>
        unsafe public void Dispose()
        {
            AVStream = null;
        }
    }

    /// <summary>
    /// Collection class of stream infos
    /// </summary>
    public class StreamInfoList
        : List<StreamInfo>, IDisposable
    {
        /// <summary>
        /// Returns the first video entry in list order, or null when there is none.
        /// </summary>
        public StreamInfo VideoStream
        {
            get
            {
                return this.FirstOrDefault(s => s.MediaType == AVMediaType.AVMEDIA_TYPE_VIDEO);
            }
        }

        public void Dispose()
        {
            foreach (var s in this)
                s.Dispose();
        }
    }
}
