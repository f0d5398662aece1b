using ALBELOR.Sys;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    unsafe class AudioStreamFilter : StreamFilter
    {
        private static List<string> _FoundSampleFormats;

        private AVSampleFormat _OutputSampleFormat;

        static AudioStreamFilter()
        {
            _FoundSampleFormats = new List<string>();
            _FoundSampleFormats.Add("fltp");
            _FoundSampleFormats.Add("s16p");
        }

        public AudioStreamFilter(int sampleRate, AVSampleFormat sampleFormat,
            AVChannelLayout* channelLayout,
            AVRational timeBase,
            AVSampleFormat outputSampleFormat, AVChannelLayout* outputChannelLayout, string graphDescription)
        {
            _GraphDescription = graphDescription;
            _OutputSampleFormat = outputSampleFormat;
            var sampleFormatName = ffmpeg.av_get_sample_fmt_name(sampleFormat);
#if DEBUG
            Validator.Require(_FoundSampleFormats.Contains(sampleFormatName));
#else
            if (!_FoundSampleFormats.Contains(sampleFormatName))
            {
                Trace.WriteLine("sample format name in filter: " + sampleFormatName);
                _FoundSampleFormats.Add(sampleFormatName);
            }
#endif

            var args = $"time_base={timeBase.num}/{timeBase.den}:sample_rate={sampleRate}:" +
                       $"sample_fmt={sampleFormatName}:channel_layout={(*channelLayout).FilterText}";

            var outputLayout = (*outputChannelLayout).FilterText;
            ConfigureSimpleFilter("abuffer", "abuffersink", args,
                delegate (AVFilterContext* outContext)
                {
                    // The sink accepts only the requested sample format and layout, so the graph
                    // description must end up converting to them.
                    AVSampleFormat format = _OutputSampleFormat;
                    ffmpeg.av_opt_set_bin(outContext, "sample_fmts", (byte*)&format, sizeof(AVSampleFormat), ffmpeg.AV_OPT_SEARCH_CHILDREN);
                    ffmpeg.av_opt_set(outContext, "ch_layouts", outputLayout, ffmpeg.AV_OPT_SEARCH_CHILDREN);
                });
        }


    }

}
