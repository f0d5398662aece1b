/*
 * Mirrors a native index entry in which one int packs flags into its low two bits and size into
 * the rest. The properties unpack it, and each setter keeps the other part: size 100 with flag
 * value 1 gives bitmask 401.
 */
using System.Runtime.InteropServices;
using ALBELOR.AV.Interop;

namespace ALBELOR.AV.Interop.Format
{
    [StructLayout(LayoutKind.Sequential)]
    public struct AVIndexEntry
    {
        public long pos;
        public long timestamp;

        int bitmask;
        public int min_distance;

        public int size { 
            get => (bitmask & ~0x03) >> 2;
            set => bitmask = (value << 2) | (bitmask & 0x03);
        }

        public AVINDEX_FLAG flags { 
            get => (AVINDEX_FLAG) (bitmask & 0x03);
            set => bitmask = ((bitmask & ~0x03) | (((int)value) & 0x03));
        }
    };
}
