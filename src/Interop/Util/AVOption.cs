/*
 * Mirrors a native option description with sequential layout. name and help are C string pointers
 * copied on each read, and default_val, min and max are stored as doubles.
 */
using System;
using System.Runtime.InteropServices;

namespace ALBELOR.AV.Interop.Util {
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AVOption
    {
        sbyte *name_ptr;
        sbyte *help_ptr;
        public int offset;
        public AVOptionType type;
        public double default_val;
        public double min;
        public double max;
        public AV_OPT_FLAG flags;
        public IntPtr unit;

        public string name
        {
            get => new string(name_ptr);
        }
        public string help
        {
            get => new string(help_ptr);
        }
    }
}
