/*
 * Paces frames to wall-clock time. The first OnFrame after construction or Sync anchors a start
 * clock and that frame's timestamp. Each later call sleeps until the frame's offset from that
 * timestamp, in timebase units, has passed in real time; frames that are already late are only
 * traced.
 */
using ALBELOR.AV.Interop.Util;
using ALBELOR.Sys;
using System;
using System.Diagnostics;
using System.Threading;

namespace ALBELOR.AV.Interop
{
    public class FrameScheduler
    {
        private DateTime StartClock;
        private long FirstTimeStamp;
        private AVRational TimeBase;
        private long LastTimeStamp;
        private bool FirstFrame = true;

        /// <summary>
        /// Makes the next OnFrame re-anchor the clock instead of waiting.
        /// </summary>
        public void Sync()
        {
            FirstFrame = true;
        }

        public override string ToString()
        {
            var now = HighResolutionDateTime.UtcNow;
            var elapsed = now-StartClock;
            var x = TimeBase.ScaleFromDouble(elapsed.TotalSeconds);

            return $"scheduler now:{now} start:{StartClock} timebase:{TimeBase} first:{FirstTimeStamp} last:{LastTimeStamp} elapsed:{elapsed} #{x}";
        }

        public void OnFrame(long timeStamp, long duration, AVRational timeBase)
        {
            // Wait until current presentation timestamp is reached.
            // We suppose that decoded frames are presentated immediately afterwards
            var now = HighResolutionDateTime.UtcNow;

            LastTimeStamp = timeStamp;

            if (FirstFrame)
            {
                FirstFrame = false;
                StartClock = now;
                FirstTimeStamp = timeStamp;
                TimeBase = timeBase;
            }
            else
            {
                var elapsed = now-StartClock;
                // Example at timebase 1/1000: 0.5 s elapsed gives 500 units. A frame 600 units
                // after the first timestamp then gives diff 100, so the thread sleeps 100 ms.
                var elapsedTime = timeBase.ScaleFromDouble(elapsed.TotalSeconds);

                // fix basis >:-O
                if (TimeBase != timeBase)
                {
                    Trace.WriteLine($"adjust time base from {TimeBase} to {timeBase}");
                    // Rescales the anchor timestamp into the new timebase so it can be subtracted
                    // from timestamps in that base.
                    FirstTimeStamp = timeBase.RescaleFrom(FirstTimeStamp, TimeBase);
                    TimeBase = timeBase;
                }

                var currentPresentationTime = timeStamp - FirstTimeStamp;
                var diff = currentPresentationTime - elapsedTime;
                var toSleep = (int) (1000 * timeBase.ScaleToDouble(diff));

                // A diff of exactly zero neither sleeps nor traces.
                if (diff > 0)
                {
                    Thread.Sleep(toSleep);
                }
                else if (diff < 0)
                {
                    Trace.WriteLine($"remaining time:{toSleep}ms"
                        + $" units:{diff}"
                        + $" timestamp:{timeStamp}"
                        + $" elapsed:{elapsedTime}"
                        + $" tb:{TimeBase}");
                }
            }
        }
    }
}
