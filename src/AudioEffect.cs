using ALBELOR.Sys;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ALBELOR.AV
{
    public class AudioEffect : Effect
    {
        protected virtual void Execute(long clockInUnits,
                long lengthInUnits,
                AVSamples sampleA,
                AVSamples sampleB,
                AVSamples sampleC)
        {
        }

        public override unsafe void RenderSamples(List<AVSamples> samples, double clock)
        {
            long position = TimeBase.ScaleFromDouble(clock);
            if (position < 0)
            {
                return;
            }
            if (position == LengthInUnits)
            {
                return;
            }
#if DEBUG
            Validator.Require(position <= LengthInUnits);
#else
            if (position > LengthInUnits)
            {
                throw new System.Exception("?");
            }
#endif

            AVSamples incoming;
            AVSamples outgoing;
            long length;
            if (GetSourceData(samples, out incoming, out outgoing, out length))
            {
                AVSamples dest = new AVSamples(incoming.SampleFormat, incoming.SampleRate,
                                               incoming.ChannelLayout, (int)length, TimeBase);
                Execute(position, length, incoming, outgoing, dest);
                InsertResultData(samples, incoming, outgoing, dest);
            }
        }

        public override bool HasVideo
        {
            get
            {
                return false;
            }
        }

        public override bool HasAudio
        {
            get
            {
                return true;
            }
        }

        #region "Volume"

        protected AudioEffect()
        { }

        public AudioEffect(double start, double length, int neededChunks, int startVolume, int stopVolume)
            : base(start, length, neededChunks, PercentToVolumeNominator(startVolume), PercentToVolumeNominator(stopVolume))
        { }

        private static int PercentToVolumeNominator(int vol)
        {
            return (vol << 8) / 100;
        }
        private static int VolumeNominatorToPercent(int vol)
        {
            return (int)(((long)vol) * 100 >> 8);
        }

        #endregion
        public override string ToString()
        {
            return base.ToString() + " " + VolumeNominatorToPercent(StartValue) + "->" + VolumeNominatorToPercent(StopValue);
        }

    }
}
