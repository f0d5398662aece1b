/*
 * Mirrors a native input-format descriptor with sequential layout; as the existing comment warns,
 * field order must follow the native version. Name, long name and extensions are C string pointers
 * turned into new managed strings on each access. read_probe wraps its stored function pointer as
 * a ReadProbe delegate through Utils, and the other callbacks stay raw pointers.
 */
using ALBELOR.AV.Interop.Util;
using System;
using System.Runtime.InteropServices;

namespace ALBELOR.AV.Interop.Format {
    // attention changes every version!
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AVInputFormat
    {
        sbyte *name_ptr;

        sbyte *long_name_ptr;

        public int flags;

        sbyte *extensions_ptr;

        AVCodecTag **codec_tag;

        IntPtr priv_class;


        public readonly char * mime_type;

        AVInputFormat *next;

        public int raw_codec_id;

        int priv_data_size;

        IntPtr read_probe_ptr;

        IntPtr read_header;

        IntPtr read_packet;

        IntPtr read_close;

        IntPtr read_seek;

        IntPtr read_timestamp;

        IntPtr read_play;

        IntPtr read_pause;

        IntPtr read_seek2;

        IntPtr get_device_list;

        IntPtr create_device_capabilities;

        IntPtr free_device_capabilities;

        public string name { get => new string(name_ptr); }

        public string long_name { get => new string(long_name_ptr); }

        public string extensions { get => new string(extensions_ptr); }

        public ReadProbe read_probe { get => Utils.GetDelegate<ReadProbe>(read_probe_ptr); }
    }
}
