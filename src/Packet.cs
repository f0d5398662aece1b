using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    /// <summary>
    /// Owns an AVPacket read from a demuxer or made by an encoder; Dispose frees it. A packet with
    /// no payload marks the end of the stream.
    /// </summary>
    public unsafe class Packet : IDisposable
    {
        public AVPacket* AVPacket { get; private set; }
        public AVRational TimeBase { get; }
        public DateTime WallClock { get; set; }

        public Packet(AVPacket* packet, AVRational timeBase, DateTime wallClock)
        {
            AVPacket = packet;
            TimeBase = timeBase;
            WallClock = wallClock;
        }

        public bool IsKeyPacket => AVExtensions.IsKeyPacket(AVPacket);

        public bool IsEmpty => AVPacket == null || AVPacket->data == null;

        public void Dispose()
        {
            if (AVPacket != null)
            {
                AVExtensions.AVPacketFree(AVPacket);
                AVPacket = null;
            }
            GC.SuppressFinalize(this);
        }

        ~Packet()
        {
            Dispose();
        }
    }
}
