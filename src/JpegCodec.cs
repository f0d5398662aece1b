/*
 * Encodes images into single compressed packets. Encode converts the input into a cached YUVJ420P
 * image, stamps it with an increasing pts, encodes it with a context from CreateContext, and
 * returns the packet bytes as a managed array, or null when the encoder produced no packet. The
 * temporary image and converter are reused across calls, and Dispose releases them along with the
 * codec context.
 */
using System;
using ALBELOR.AV.Interop.Codec;
using ALBELOR.AV.Interop.Format;
using ALBELOR.AV.Interop;
using ALBELOR.AV.Interop.Util;

namespace ALBELOR.AV
{
    /**
     * Converts a YUV420 AVFrame into a JPEG (acces)
     * */
    public partial class JpegCodec : IDisposable
    {

        /// <summary>
        /// Starts at 1 and rises by one per Encode call, so frames get distinct, increasing pts
        /// values.
        /// </summary>
        private long     PTS = 1;
        private AVImage _TempImage;
        private AVImageConverter _Converter;
        unsafe AVCodecContext* _Context;
        int _Quality;

        public unsafe byte[] Encode(AVImage inputImage, int quality = 95/* 1-100 prefered */)
        {
            // The cached image is replaced only when the input size changes.
            if (_TempImage != null && _TempImage.Size != inputImage.Size)
            {
                _TempImage.Dispose();
                _TempImage = null;
            }

            if (_TempImage == null)
                _TempImage = new AVImage(inputImage.Size, AVPixelFormat.AV_PIX_FMT_YUVJ420P);

            AVImage yuvImage = _TempImage;

            if (_Converter == null)
                _Converter = new AVImageConverter();

            _Converter.Convert(inputImage, yuvImage);

            AVFrame* frame = yuvImage.Frame;
            frame->pts = PTS++;

            var context = CreateContext(yuvImage, quality);

            frame->quality = (int)context->global_quality;

            // Allocated on every call and freed in the finally block, including when encoding
            // throws.
            AVPacket *packet = Lib.av_packet_alloc();

            int got_packet = 0;
  
            try{
                var r = Lib.avcodec_encode_video2(context, packet, frame, ref got_packet);
                byte[] data = null;
                if(got_packet != 0)
                {
                  int size = packet->size;
                  data = new byte[size];
                  fixed(byte* ptr = data)
                    Lib.MemCopy(ptr, packet->DataPtr, size);
                }
                return(data);
            }finally{
                Lib.av_packet_free(&packet);
            }
        }

        public void Dispose()
        {
            if (_Converter != null)
            {
                _Converter.Dispose();
                _Converter = null;
            }
            if (_TempImage != null)
            {
                _TempImage.Dispose();
                _TempImage = null;
            }
            CloseContext();
        }

        /// <summary>
        /// Closes and frees the context only if it is set, then nulls it so repeated Dispose calls
        /// skip it.
        /// </summary>
        private unsafe void CloseContext()
        {
            bool NeedsClosing = ((IntPtr)_Context != IntPtr.Zero);
            if(NeedsClosing)
            {
                Lib.avcodec_close(_Context);
                Lib.av_free(_Context);
                _Context = null;
            }
        }
    }
}
