using ALBELOR.AV.Interop.Util;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Filter;

/// <summary>
/// Mirrors the native filter graph. The private fields exist to keep the public fields after them
/// at their native offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVFilterGraph
{
    public AVClass* av_class;
    /// <summary>
    /// An array of nb_filters pointers to filter instances; valid indices run from 0 to nb_filters
    /// - 1.
    /// </summary>
    public AVFilterContext** filters;
    public uint nb_filters;

    sbyte* scale_sws_opts; ///< sws options to use for the auto-inserted scale filters
    sbyte* resample_lavr_opts;///< libavresample options to use for the auto-inserted resample filters

    /**
     * Type of multithreading allowed for filters in this graph. A combination
     * of AVFILTER_THREAD_* flags.
     *
     * May be set by the caller at any point, the setting will apply to all
     * filters initialized after that. The default is allowing everything.
     *
     * When a filter in this graph is initialized, this field is combined using
     * bit AND with AVFilterContext.thread_type to get the final mask used for
     * determining allowed threading types. I.e. a threading type needs to be
     * set in both to be allowed.
     *
     * After the filter is initialized, libavfilter sets this field to the
     * threading type that is actually used (0 for no multithreading).
     */
    public int thread_type;

    /**
     * Maximum number of threads used by filters in this graph. May be set by
     * the caller before adding any filters to the filtergraph. Zero (the
     * default) means that the number of threads is determined automatically.
     */
    public int nb_threads;

    /**
    * Private fields
    *
    * The following fields are for internal use only.
    * Their type, offset, number and semantic can change without notice.
    */
    public nint @internal;

    void* opaque;
    nint execute;

    sbyte* aresample_swr_opts; ///< swr options to use for the auto-inserted aresample filters, Access ONLY through AVOptions

    /// <summary>
    /// Holds sink_links_count link pointers.
    /// </summary>
    public AVFilterLink** sink_links;
    public int sink_links_count;

    public uint disable_auto_convert;

    /// <summary>
    /// Each option string is copied anew from native memory on every read.
    /// </summary>
    public string Scale_sws_opts => new(scale_sws_opts);
    public string Resample_lavr_opts => new(resample_lavr_opts);
    public string Aresample_swr_opts => new(aresample_swr_opts);
}
