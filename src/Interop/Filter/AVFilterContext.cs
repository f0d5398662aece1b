using ALBELOR.AV.Interop.Util;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Filter;

/// <summary>
/// An instance of a filter
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVFilterContext
{
    public AVClass* av_class;             ///< needs to be first field to be addressable with av_opt_ptr()

    public AVFilter* filter;            ///< the AVFilter of which this is an instance

    /// <summary>
    /// Private so that the raw pointer is read only through Name, which copies it on every access.
    /// </summary>
    sbyte* name;                   ///< name of this filter instance

    public AVFilterPad* input_pads;       ///< array of input pads
    /// <summary>
    /// inputs holds nb_inputs link pointers, one for each entry in input_pads. Index both with the
    /// same pad number below nb_inputs.
    /// </summary>
    public AVFilterLink** inputs;           ///< array of pointers to input links

    public uint nb_inputs;          ///< number of input pads

    public AVFilterPad* output_pads;      ///< array of output pads
    /// <summary>
    /// Outputs follow the same pairing: nb_outputs entries in output_pads and in outputs.
    /// </summary>
    public AVFilterLink** outputs;          ///< array of pointers to output links

    public uint nb_outputs;         ///< number of output pads

    public void* priv;                  ///< private data for use by the filter

    public AVFilterGraph* graph;         ///< filtergraph this filter belongs to

    /**
     * A combination of AVFILTER_THREAD_SLICE_*
     *
     * Will be set to AVFILTER_THREAD_SLICE by ff_graph_thread_init() or fall
     * back to AVFILTER_THREAD_SLICE_INIT if no fallbacks are available
     */
    public int thread_type;

    public nint @internal;

    public nint command_queue;

    sbyte* enable_str;              ///< enable expression string
    /// <summary>
    /// Kept as a raw pointer because the native expression object is not mirrored here.
    /// </summary>
    public nint enable;               ///< parsed expression (AVExpr*)

    public double* var_values;             ///< variable values for the enable expression
    public int is_disabled;          ///< the enabled state from the last expression evaluation

    /**
     * For filters which will create hardware frames, sets the device the
     * filter should create them in.  All other filters will ignore this field:
     * in particular, a filter which consumes or processes hardware frames will
     * instead use the hw_frames_ctx field in AVFilterLink to carry the
     * hardware context information.
     */
    public nint hw_device_ctx;

    /**
     * Max number of threads allowed in this filter instance.
     * If <= 0, its value is ignored.
     * Overrides global number of threads set per filter graph.
     */
    public int nb_threads;

    /**
     * Ready status of the filter.
     * A non-0 value means that the filter needs activating;
     * a higher value suggests a more urgent activation.
     */
    public uint ready;

    /**
     * Sets the number of extra hardware frames which the filter will
     * allocate on its output links for use in following filters or by
     * the caller.
     */
    public int extra_hw_frames;

    /// <summary>
    /// Both properties copy from native memory on every read.
    /// </summary>
    public string Name => new(name);
    public string Enable_str => new(enable_str);
}
