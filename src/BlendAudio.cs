/*
 * Crossfades two 16-bit audio chunks value by value into a third. The weight on B moves in a
 * straight line from a start volume to a stop volume over the processed span. The line is stepped
 * with Bresenham's integer algorithm, so each interleaved value gets a weight on the line from
 * startValue at index 0 to stopValue at the end, without floating point.
 */
using System;

namespace ALBELOR.AV
{
    public class BlendAudio : AudioEffect
    {
        protected BlendAudio()
        {

        }

        /// <summary>
        /// The default fade goes from volume 0 to 100.
        /// </summary>
        public BlendAudio(double start, double length) : this(start, length, 0, 100)
        {
        }

        public BlendAudio(double start, double length, int startVolume, int stopVolume) : base(start, length, 2, startVolume, stopVolume)
        {
        }

        /// <summary>
        /// Walks the integer points of the line from (x0,y0) to (x1,y1) without recording them,
        /// using the same stepping Execute applies inline.
        /// </summary>
        private static void bresenham(int x0, int y0, int x1, int y1)
        {
            var dx = Math.Abs(x1 - x0);
            var dy = Math.Abs(y1 - y0);
            var sx = x0 < x1 ? 1 : -1;
            var sy = y0 < y1 ? 1 : -1;
            var err = dx - dy;

            while (true)
            {
                if (x0 == x1 && y0 == y1)
                    break;
                int e2 = 2 * err;
                if (e2 > -dy)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        protected override unsafe void Execute(long clockInUnits, long lengthInUnits, AVSamples sampleA, AVSamples sampleB, AVSamples sampleC)
        {

            int startValue, stopValue;
            // The base class maps this clock range to the start and stop weights.
            this.GetStartStopValuesForClockRange(clockInUnits, lengthInUnits, out startValue, out stopValue);

            var a = sampleA.Samples;
            var b = sampleB.Samples;
            var c = sampleC.Samples;
            // Counts individual values rather than frames, so 1024 stereo frames give 2048 weight
            // steps.
            var count = (int)lengthInUnits * sampleA.ChannelsPerSample;
            int x1 = 0;
            int x2 = count;
            int y1 = startValue;
            int y2 = stopValue;
            var dx = Math.Abs(x2 - x1);
            var dy = Math.Abs(y2 - y1);
            var sx = x1 < x2 ? 1 : -1;
            var sy = y1 < y2 ? 1 : -1;
            var err = dx - dy;

            while (count-- > 0)
            {
                var veraenderung = y1;
                // A is weighted by the remainder of MaxVolumeNominator and B by the current
                // weight, and the sum is shifted right by 8, which divides it by 256.
                var invers = MaxVolumeNominator - veraenderung;
                *c++ = (short)((*a++ * invers + *b++ * veraenderung) >> 8);
                // Bresenham step: y rises whenever the error allows. For dx 4 and dy 2, err starts
                // at 2 and y rises on every second step.
                int e2 = 2 * err;
                if (e2 > -dy)
                {
                    err -= dy;
                    x1 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    y1 += sy;
                }

            }

        }

    }
}
