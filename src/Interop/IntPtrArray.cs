/*
 * Fixed-size arrays of 4, 8 or 16 native pointers as value types with consecutive fields, so each
 * can take the place of an inline pointer array in a sequentially laid out interop struct. Size
 * follows the pointer width: IntPtrArray16 takes 64 bytes in a 32-bit process and 128 in a 64-bit
 * one. Each indexer maps an index to one field through a switch and throws
 * ArgumentOutOfRangeException for anything outside 0 to Length-1. Length is a constant.
 */
using System.Runtime.InteropServices;
using System;
using ALBELOR.AV.Interop.Util;

namespace ALBELOR.AV.Interop
{
    /// <summary>
    /// Sixteen slots whose fields f00 to f15 follow index order, so index 10 reads f10.
    /// </summary>
    [AlignmentChecks.Exclude]
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IntPtrArray16
    {
        private IntPtr f00;
        private IntPtr f01;
        private IntPtr f02;
        private IntPtr f03;
        private IntPtr f04;
        private IntPtr f05;
        private IntPtr f06;
        private IntPtr f07;
        private IntPtr f08;
        private IntPtr f09;
        private IntPtr f10;
        private IntPtr f11;
        private IntPtr f12;
        private IntPtr f13;
        private IntPtr f14;
        private IntPtr f15;

        /// <summary>
        /// Getter and setter share the same index-to-field mapping and must stay in step. The
        /// declaration order of the fields, not their names, decides which native slot each index
        /// reaches.
        /// </summary>
        public IntPtr this[int idx]
        {
            get
            {
                return idx switch
                {
                    0 => f00,
                    1 => f01,
                    2 => f02,
                    3 => f03,
                    4 => f04,
                    5 => f05,
                    6 => f06,
                    7 => f07,
                    8 => f08,
                    9 => f09,
                    10 => f10,
                    11 => f11,
                    12 => f12,
                    13 => f13,
                    14 => f14,
                    15 => f15,
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            // Writing to a struct held by value changes only that copy. To change native memory,
            // the struct must be reached through a pointer or reference.
            set
            {
                switch (idx)
                {
                    case 0:
                        f00 = value;
                        break;
                    case 1:
                        f01 = value;
                        break;
                    case 2:
                        f02 = value;
                        break;
                    case 3:
                        f03 = value;
                        break;
                    case 4:
                        f04 = value;
                        break;
                    case 5:
                        f05 = value;
                        break;
                    case 6:
                        f06 = value;
                        break;
                    case 7:
                        f07 = value;
                        break;
                    case 8:
                        f08 = value;
                        break;
                    case 9:
                        f09 = value;
                        break;
                    case 10:
                        f10 = value;
                        break;
                    case 11:
                        f11 = value;
                        break;
                    case 12:
                        f12 = value;
                        break;
                    case 13:
                        f13 = value;
                        break;
                    case 14:
                        f14 = value;
                        break;
                    case 15:
                        f15 = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Constant 16, matching the number of fields; the indexers accept 0 to 15.
        /// </summary>
        public int Length => 16;
    }

    /// <summary>
    /// Four pointer slots named a to d, in index order.
    /// </summary>
    [AlignmentChecks.Exclude]
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IntPtrArray4
    {
        private IntPtr a;
        private IntPtr b;
        private IntPtr c;
        private IntPtr d;

        /// <summary>
        /// Index 0 maps to a and 3 maps to d; -1 or 4 throws ArgumentOutOfRangeException.
        /// </summary>
        public IntPtr this[int idx]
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
    /// Eight slots, f00 to f07, taking 32 or 64 bytes depending on pointer width.
    /// </summary>
    [AlignmentChecks.Exclude]
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IntPtrArray8
    {
        private IntPtr f00;
        private IntPtr f01;
        private IntPtr f02;
        private IntPtr f03;
        private IntPtr f04;
        private IntPtr f05;
        private IntPtr f06;
        private IntPtr f07;

        /// <summary>
        /// Same mapping pattern as the 16-slot variant, for indices 0 to 7.
        /// </summary>
        public IntPtr this[int idx]
        {
            get
            {
                return idx switch
                {
                    0 => f00,
                    1 => f01,
                    2 => f02,
                    3 => f03,
                    4 => f04,
                    5 => f05,
                    6 => f06,
                    7 => f07,
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            set
            {
                switch (idx)
                {
                    case 0:
                        f00 = value;
                        break;
                    case 1:
                        f01 = value;
                        break;
                    case 2:
                        f02 = value;
                        break;
                    case 3:
                        f03 = value;
                        break;
                    case 4:
                        f04 = value;
                        break;
                    case 5:
                        f05 = value;
                        break;
                    case 6:
                        f06 = value;
                        break;
                    case 7:
                        f07 = value;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Constant 8; index 8 and above throw.
        /// </summary>
        public int Length => 8;
   }
}
