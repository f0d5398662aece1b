/*
 * Sleeps the calling thread up to ticks spaced a fixed interval apart, measured from construction.
 * When a call comes late, later ticks stay on the same grid.
 */
using ALBELOR.AV.Interop.Util;
using ALBELOR.Sys;
using System;
using System.Threading;

namespace ALBELOR.AV.Interop
{
    public class IntervalClock
    {
        public DateTime Start;
        TimeSpan Interval;
        public DateTime NextTick;

        /// <summary>
        /// The interval in ms is 1000*num/den, so 1/25 gives 40 ms.
        /// </summary>
        public IntervalClock(AVRational frameBase)
            : this(frameBase.ScaleToDouble(1000))
        {
        }

        public IntervalClock(double intervalInMs)
            : this(TimeSpan.FromMilliseconds(intervalInMs))
        {
        }

        public IntervalClock(TimeSpan interval)
        {
            Interval = interval;
            Start = HighResolutionDateTime.UtcNow;
            NextTick = Start.Add(Interval);
        }

        public void Tick()
        {
            var now = HighResolutionDateTime.UtcNow;
            TimeSpan diff = NextTick - now;

            if (diff > TimeSpan.Zero)
            {
                Thread.Sleep(diff);
            }
            else
            {
                // When late, NextTick moves back to the last grid point at or before now. Example:
                // with a 40 ms interval and a call 100 ms late, 100 % 40 = 20, so NextTick becomes
                // now-20 ms, and adding the interval makes it now+20 ms.
                double skippedMilliseconds = (now - NextTick).TotalMilliseconds % Interval.TotalMilliseconds;
                NextTick = now.AddMilliseconds(-skippedMilliseconds);
            }

            NextTick = NextTick.Add(Interval);
        }
    }
}
