/*
 * Fixed-size int arrays as value types whose fields lie one after another, so they can take the
 * place of an inline array of 4 or 8 ints inside a sequentially laid out struct. The indexers map
 * each index to one field through a switch. Any other index throws ArgumentOutOfRangeException,
 * and Length is a constant.
 */
using System.Runtime.InteropServices;
using System;
using ALBELOR.AV.Interop.Util;

namespace ALBELOR.AV.Interop
{
    /// <summary>
    /// Four ints, 16 bytes, indexed 0 to 3 in field order a to d.
    /// </summary>
    [AlignmentChecks.Exclude]
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IntArray4
    {
        private int a;
        private int b;
        private int c;
        private int d;

        /// <summary>
        /// Reads and writes both go through the switch. On a copy of the struct, a write changes
        /// only that copy.
        /// </summary>
        public int this[int idx]
        {
            get
            {
                return idx switch
                {
                    0 => a,
                    1 => b,
                    2 => c,
                    3 => d,
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            set
            {
                switch (idx)
                {
                    case 0:
                        a = value;
                        break;
                    case 1:
                        b = value;
                        break;
                    case 2:
                        c = value;
                        break;
                    case 3:
                        d = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public int Length => 4;
    }


    /// <summary>
    /// Eight ints, 32 bytes, indexed 0 to 7 in field order a to h.
    /// </summary>
    [AlignmentChecks.Exclude]
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IntArray8
    {
        private int a;
        private int b;
        private int c;
        private int d;
        private int e;
        private int f;
        private int g;
        private int h;

        /// <summary>
        /// Index 0 maps to a and 7 maps to h; negative or larger indices throw.
        /// </summary>
        public int this[int idx]
        {
            get
            {
                return idx switch
                {
                    0 => a,
                    1 => b,
                    2 => c,
                    3 => d,
                    4 => e,
                    5 => f,
                    6 => g,
                    7 => h,
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            set
            {
                switch (idx)
                {
                    case 0:
                        a = value;
                        break;
                    case 1:
                        b = value;
                        break;
                    case 2:
                        c = value;
                        break;
                    case 3:
                        d = value;
                        break;
                    case 4:
                        e = value;
                        break;
                    case 5:
                        f = value;
                        break;
                    case 6:
                        g = value;
                        break;
                    case 7:
                        h = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public int Length => 8;
    }
}
