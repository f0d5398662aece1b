/*
 * Mirrors one native key/value entry; key and value copy their C strings into new managed strings
 * on each read.
 */
using ALBELOR.AV.Interop.Util;
using System.Runtime.InteropServices;

namespace ALBELOR.AV.Interop.Util {
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AVDictionaryEntry
    {
        sbyte *key_ptr;
        sbyte *value_ptr;

        public string key => new string(key_ptr);
        public string value => new string(value_ptr);
    }
}
