/*
 * Mirrors one native filter pad in sequential layout. Each callback is kept as a raw nint, so the
 * fields match the native pointer size and order.
 */
using System.Runtime.InteropServices;
using ALBELOR.AV.Interop.Codec;
using ALBELOR.AV.Interop.Format;
using ALBELOR.AV.Interop.Hw;
using ALBELOR.AV.Interop.Util;

namespace ALBELOR.AV.Interop.Filter
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AVFilterPad
    {
        /// <summary>
        /// Private. It is read only through Name, which builds a new string on each access.
        /// </summary>
        sbyte* name;                   ///< pad name
        public AVMediaType type;            ///< frame type (see the AVMEDIA_TYPE_xxx enum)
        public nint get_video_buffer;
        public nint get_audio_buffer;
        public nint filter_frame;
        public nint poll_frame;
        public nint request_frame;
        public nint config_props;
        public int needs_fifo;
        public int needs_writable;

        public string Name => new(name);
    }
}
