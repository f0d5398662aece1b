/*
 * Builds a container clip from one media file. It parses the file's raw clip for the requested
 * stream kinds and marks itself invalid if parsing fails. Otherwise it adds a stream clip for the
 * first matching video stream, the first matching audio stream, and every matching stream of
 * another kind. Setting Length pushes the same value to every child clip.
 */
using Newtonsoft.Json;
using System.Linq;

namespace ALBELOR.AV
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AVClip : ContainerClip
    {
        private string FileName;
        [IgnoreInTypeCheck]
        public bool Valid = true;

        protected AVClip()
        {
        }

        public AVClip(string filename, object tag = null) : this(new RawClip(filename, null), StreamFlags.All, tag)
        {
        }

        public AVClip(RawClip rawClip, StreamFlags streamflags, object tag)
        {
            Tag = tag;
            FileName = rawClip.FileName;
            rawClip.Parse(streamflags);
            // On a parse failure the clip keeps no children, and only Valid shows the failure.
            if (!rawClip.Valid)
            {
                Valid = false;
                return;
            }

            int videoStreamCount = 0;
            int audioStreamCount = 0;

            foreach (StreamInfo streamInfo in rawClip.StreamInfos)
            {
                if (streamInfo.MatchesFlag(streamflags))
                {
                    if (streamInfo.MatchesFlag(StreamFlags.Video))
                    {
                        // The post-increment lets the first video stream through, because it sees
                        // 0. Later ones see 1, 2 and so on and are skipped. For streams V, V, A,
                        // the second V is dropped.
                        if (videoStreamCount++ > 0)
                        {
                            continue;
                        }
                    }

                    if (streamInfo.MatchesFlag(StreamFlags.Audio))
                    {
                        if (audioStreamCount++ > 0)
                        {
                            continue;
                        }
                    }

                    AVStreamClip avStreamClip = new AVStreamClip(rawClip, streamInfo);
                    Add(avStreamClip);
                }
            }
        }

        public override string ToString()
        {
            return base.ToString() + " " + FileName;
        }


        public override double Length
        {
            set
            {
                // Only the setter is overridden, and it just forwards the value to each child.
                Clips.ForEach(clip => clip.Length = value);
            }
        }
    }
}
