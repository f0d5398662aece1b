/*
 * Stand-in for av_register_log_callback_albelor, an export of the maker's own FFmpeg build
 * that can't be had. native/build-ffmpeg.sh builds it against libavutil into
 * /opt/ffmpeg-7.1/lib/avcodec-61.dll, the name Interop.Lib imports it from.
 * It sets FFmpeg's log level and hands each log line that passes it to the callback as text.
 */
#include <stdarg.h>
#include <libavutil/log.h>

static void (*albelor_log_cb)(const char *);
static int albelor_print_prefix = 1;

static void albelor_log(void *avcl, int level, const char *fmt, va_list vl)
{
	char line[1024];

	if (level > av_log_get_level() || !albelor_log_cb)
		return;
	av_log_format_line2(avcl, level, fmt, vl, line, sizeof(line), &albelor_print_prefix);
	albelor_log_cb(line);
}

void av_register_log_callback_albelor(int level, void (*cb)(const char *))
{
	albelor_log_cb = cb;
	av_log_set_level(level);
	av_log_set_callback(albelor_log);
}
