/*
 * Wraps a libavfilter graph that runs between a source filter named "in" and a sink filter named
 * "out". A subclass sets _GraphDescription and calls ConfigureSimpleFilter once. Frames are then
 * pushed with AddFrame and pulled with Poll until EndOfStream is set. Passing null to AddFrame
 * flushes the graph so that Poll drains the remaining frames. Dispose frees the graph, and the
 * finalizer calls it when the graph is still allocated.
 */
using System;
using FFmpeg.AutoGen;
using System.Diagnostics;

namespace ALBELOR.AV
{
    /// <summary>
    /// Computes transformations on a stream (eg filters in an audio or video frame)
    /// using the native libavfilter APIs. 
    /// </summary>
    public abstract class StreamFilter : IDisposable
    {
        /// <summary>
        /// Set by Poll only when the sink reports end of file, and never reset.
        /// </summary>
        public bool EndOfStream = false;

        /// <summary>
        /// Must be set before ConfigureSimpleFilter, which parses it; it also appears in every
        /// error message.
        /// </summary>
        protected string _GraphDescription = null;
        unsafe protected AVFilterGraph* _FilterGraph = null;
        unsafe protected AVFilterContext* _InputFilterContext = null;
        unsafe protected AVFilterContext* _OutputFilterContext = null;

        /// <summary>
        /// Lets the caller set options on the sink context before the graph is parsed and
        /// configured.
        /// </summary>
        public unsafe delegate void ConfigureFilterContext(AVFilterContext* context);

        public static bool DebugOutput = false;
        public bool WarnAboutFilterTimebase = true;

        /// <summary>
        /// avfilter_graph_free frees the graph together with its filter contexts and nulls the
        /// local copy. The field is cleared afterwards so the finalizer skips a disposed filter.
        /// </summary>
        public unsafe void Dispose()
        {
            if (DebugOutput)
            {
                Trace.WriteLine("dispose streamfilter#" + this.GetHashCode());
            }
            var pGraph = _FilterGraph;
            ffmpeg.avfilter_graph_free(&pGraph);

            if (pGraph != null)
            {
                Trace.WriteLine("cannot remove filtergraph");
            }
            _FilterGraph = null;
        }

        /// <summary>
        /// The args go to the source filter only; the sink is created without arguments. Both
        /// contexts are allocated inside the graph.
        /// </summary>
        unsafe protected void ConfigureSimpleFilter(string inputFilterName, string outputFilterName, string args,
            ConfigureFilterContext configureOut)
        {
            var buffer = ffmpeg.avfilter_get_by_name(inputFilterName);
            var buffersink = ffmpeg.avfilter_get_by_name(outputFilterName);

            _FilterGraph = ffmpeg.avfilter_graph_alloc();

            // create the input filter

            AVFilterContext* inputFilterContext = null;
            AVTools.CheckAVError(ffmpeg.avfilter_graph_create_filter(&inputFilterContext, buffer, "in", args, null, _FilterGraph),
                "Cannot create buffer source", true);
            _InputFilterContext = inputFilterContext;

            // create the output filter

            AVFilterContext* outputFilterContext = null;
            AVTools.CheckAVError(
                ffmpeg.avfilter_graph_create_filter(&outputFilterContext, buffersink, "out", null, null, _FilterGraph), "Cannot create buffer sink",
                true);
            _OutputFilterContext = outputFilterContext;

            // Plumb callbacks

            if (configureOut != null)
            {
                configureOut(outputFilterContext);
            }

            // create filters

            AVFilterInOut* pInputFilter = ffmpeg.avfilter_inout_alloc();
            // The lists name open pads from the description's side. This entry is the source's
            // output, matched to the "in" label, and the one below is the sink's input, matched to
            // "out". That is why the sink list is passed as the inputs argument and the source
            // list as the outputs argument of avfilter_graph_parse_ptr.
            pInputFilter->name = ffmpeg.av_strdup("in");
            pInputFilter->filter_ctx = _InputFilterContext;
            pInputFilter->pad_idx = 0;
            pInputFilter->next = null;

            AVFilterInOut* pOutputFilter = ffmpeg.avfilter_inout_alloc();
            pOutputFilter->name = ffmpeg.av_strdup("out");
            pOutputFilter->filter_ctx = _OutputFilterContext;
            pOutputFilter->pad_idx = 0;
            pOutputFilter->next = null;

            AVTools.CheckAVError(ffmpeg.avfilter_graph_parse_ptr(_FilterGraph, _GraphDescription, &pOutputFilter, &pInputFilter, null),
                "cannot parse filter graph: " + _GraphDescription, true);

            // Configuration links the filters and settles their formats; frames can be added only
            // after it succeeds.
            AVTools.CheckAVError(ffmpeg.avfilter_graph_config(_FilterGraph, null),
                "cannot config filter graph: " + _GraphDescription, true);
        }

        /// <summary>
        /// Makes the flush one-shot, so repeated null frames are refused instead of being sent
        /// again.
        /// </summary>
        private bool _Flushed;

        /// <summary>
        /// Hands the frame to the graph's input and frees it. Null flushes the graph once, so the
        /// frames it still holds come out; it returns false when the graph was flushed already.
        /// </summary>
        unsafe public bool AddFrame(AVFrame* frame)
        {
            if (frame == null)
            {
                if (_Flushed)
                    return false;
                _Flushed = true;
            }

            try
            {
                // A null frame here tells the source that the stream has ended.
                AVTools.CheckAVError(ffmpeg.av_buffersrc_add_frame(_InputFilterContext, frame),
                    "cannot add frame to filter graph: " + _GraphDescription, true);
            }
            finally
            {
                // The frame is freed even when adding fails, so the caller must not use it after
                // the call.
                if (frame != null)
                    ffmpeg.av_frame_free(&frame);
            }
            return true;
        }

        /// <summary>
        /// Returns the next filtered frame in the output's time base, or null when none is ready;
        /// the end of the graph's output sets EndOfStream.
        /// </summary>
        unsafe public AVFrame* Poll()
        {
            // A new frame is allocated on each call; on success the caller owns it and must free
            // it.
            var frame = ffmpeg.av_frame_alloc();
            int result = ffmpeg.av_buffersink_get_frame(_OutputFilterContext, frame);
            if (result >= 0)
            {
                // The sink's time base is stamped on the frame so that callers can read its
                // timestamps correctly.
                frame->time_base = ffmpeg.av_buffersink_get_time_base(_OutputFilterContext);
                return frame;
            }

            ffmpeg.av_frame_free(&frame);
            // Try-again only means the graph needs more input, so it yields null without an error.
            if (AVTools.ResultIsEOF(result))
                EndOfStream = true;
            else if (!AVTools.ResultIsTryAgain(result))
                AVTools.CheckAVError(result, "cannot get frame from filter graph: " + _GraphDescription, true);
            return null;
        }

        /// <summary>
        /// Frees the native graph when Dispose was never called.
        /// </summary>
        unsafe ~StreamFilter()
        {
            if (_FilterGraph != null)
            {
                Dispose();
            }
        }
    }
}
