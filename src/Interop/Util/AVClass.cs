/*
 * Mirrors a native class descriptor with sequential layout. class_name copies its C string on each
 * read, and item_name wraps the stored function pointer as an ItemNameCallback delegate; the other
 * callbacks stay raw pointers.
 */
using ALBELOR.AV.Interop.Util;
using System;
using System.Runtime.InteropServices;

namespace ALBELOR.AV.Interop.Util {
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AVClass
    {
        sbyte *class_name_ptr;
        IntPtr item_name_ptr;
        public AVOption *option;
        public int version;
        public int log_level_offset_offset;
        public int parent_log_context_offset;
        IntPtr child_next;
        IntPtr child_class_next;
        public AVClassCategory category;
        IntPtr get_category;
        IntPtr query_ranges;

        public string class_name
        {
            get{ return new string(class_name_ptr);}
        }
        public ItemNameCallback item_name
        {
            get{ return Utils.GetDelegate<ItemNameCallback>(item_name_ptr);}
        }
    }
}
