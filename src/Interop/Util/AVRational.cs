/*
 * Rational number num/den used as a timebase, serialized through Json.NET from its private fields.
 * Comparison, conversion to double and scaling to and from seconds are computed here, while
 * rescaling, reduction and arithmetic call native functions through Lib.
 */
using System;
using Newtonsoft.Json;

namespace ALBELOR.AV.Interop.Util
{
    [JsonObject(MemberSerialization.Fields)]
    public struct AVRational
    {
        private int num;
        private int den;

        /// <summary>
        /// Integer rescale that truncates toward zero: pos 90000 from 1/90000 to 1/1000 gives
        /// 90000*1*1000/(90000*1) = 1000.
        /// </summary>
        public long RescaleWithoutRoundingFrom(long pos, AVRational fromTimebase)
        {
            var ret = pos * fromTimebase.Nominator * Denominator / (fromTimebase.Denominator * Nominator);
            return(ret);
        }

        /// <summary>
        /// If either timebase has a zero numerator or denominator, this throws before the native
        /// call.
        /// </summary>
        public long RescaleFrom(long val, AVRational sourcetimebase)
        {
            if(!sourcetimebase.IsValid)
                throw new Exception("invalid source timebase "+sourcetimebase);
            if(!IsValid)
                throw new Exception("invalid destination timebase "+this);

            return (Lib.av_rescale_q(val, sourcetimebase, this));
        }

        /// <summary>
        /// A zero result from the native reduction is treated as failure and throws.
        /// </summary>
        public unsafe AVRational Reduce()
        {
            int denOut, nomOut;
            int ok = Lib.av_reduce(&nomOut, &denOut, Nominator, Denominator, int.MaxValue);
            if(ok == 0)
                throw new Exception("cannot reduce "+this);
            return new AVRational (nomOut, denOut);
        }

        public static AVRational Common(AVRational t1, AVRational t2)
        {
            throw new Exception("not tested");
        }

        public int Nominator => num;
        public int Denominator => den;

        /// <summary>
        /// Cross-multiplies in long so that int values cannot overflow. A nonzero tmp shifted right
        /// by 63 is -1 or 0, and OR with 1 turns that into -1 or 1. So 1/2 against 1/3 gives 1, and
        /// 2/4 against 1/2 gives 0, which Equals treats as equal.
        /// </summary>
        public static int av_cmp_q(AVRational a, AVRational b)
        {
            long tmp= (long) a.num * (long) b.den - (long) b.num * (long) a.den;
            if(tmp != 0) return (int) (tmp >> 63 | 1);
            return 0;
        }

        public static double av_q2d(AVRational a)
        {
            return a.num / (double) a.den;
        }

        public AVRational(int numval, int denval)
        {
            this.num = numval;
            this.den = denval;
        }

        /// <summary>
        /// A zero numerator also counts as invalid, so 0/1 fails RescaleFrom.
        /// </summary>
        public bool IsValid => den != 0 && num != 0;
        public bool Equals(AVRational other) => CompareTo(other) == 0;
        public int CompareTo(AVRational other) => av_cmp_q(this, other);
        public static implicit operator double(AVRational a) => av_q2d(a);
        public static AVRational operator *(AVRational a, AVRational b) => Lib.av_mul_q(a, b);
        public static AVRational operator /(AVRational a, AVRational b) => Lib.av_div_q(a, b);
        public static AVRational operator +(AVRational a, AVRational b) => Lib.av_add_q(a, b);
        public static AVRational operator -(AVRational a, AVRational b) => Lib.av_sub_q(a, b);
        public static AVRational FromDouble(double d, int max) => Lib.av_d2q(d, max);
        public override string ToString() => num + "/" + den;

        /// <summary>
        /// parse num/den
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public static AVRational Parse(string arg, AVRational defaultFrameBase = default(AVRational))
        {
            try{
                if (string.IsNullOrEmpty(arg))
                    return defaultFrameBase;

                var split = arg.Split('/');
                var num = int.Parse(split[0]);
                var den = int.Parse(split[1]);

                return new AVRational(num, den);
            }catch(Exception exc){
                throw new Exception("cannot parse framebase " + arg + ": " + exc.Message);
            }
        }

        public AVRational Reverse => new AVRational(den, num);
        public double ScaleToDouble(long val) => (double)val * num / den;
        /// <summary>
        /// Converts seconds to units, rounding by adding .5 before truncating: 1.2345 s at 1/1000
        /// is 1234.5, which gives 1235.
        /// </summary>
        public long ScaleFromDouble(double val) => (long) (val * den / num + .5);
        public long ScaleFromDoubleNotRounded(double val) => (long) (val * den / num);

        /// <summary>
        /// Replaces a zero part with 1, so 0/0 becomes 1/1 and 0/25 becomes 1/25.
        /// </summary>
        public void FixInvalid()
        {
            if (num == 0)
                num = 1;
            if (den == 0)
                den = 1;
        }
    }
}
