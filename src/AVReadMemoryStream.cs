/*
 * Gives a separate, read-only cursor over the memory of an AVMemoryStream, so a reader can walk
 * the same bytes without moving the owner's position. Length and Buffer are fetched from the main
 * stream on every call. Data the owner writes later, or a block it reallocates, is therefore seen
 * by the next read.
 */
using System;
using System.IO;

namespace ALBELOR.AV
{
    public class AVReadMemoryStream : IAVStream
    {
        /// <summary>
        /// The shared source. This class never disposes it, so the owner must outlive the reader.
        /// </summary>
        private readonly AVMemoryStream MainStream;

        private long _Position;
        public unsafe byte* Buffer { get { return MainStream.Buffer; } }

        public AVReadMemoryStream(AVMemoryStream mainStream)
        {
            this.MainStream = mainStream;
        }

        public long Length => this.MainStream.Length;

        public long Position => this._Position;

        public unsafe int Write(byte* buf, int count)
        {
            // The view is read-only, so any write throws.
            throw new InvalidOperationException();
        }

        public unsafe int Read(byte* buf, int count)
        {
            // Shortens reads at the end like the owner does, but returns 0 rather than an
            // end-of-file code when nothing is left.
            if (this._Position + count > this.Length)
            {
                count = (int)(this.Length - this._Position);
            }

            if (count < 0)
                throw new Exception($"invalid count {count} for read from position {_Position} with length {Length}");

            AVTools.MemCopy(buf, this.Buffer + this._Position, count);
            this._Position += count;
            return count;
        }

        /// <summary>
        /// Unlike the owner's Seek, this stores the new position without any range check.
        /// </summary>
        public long Seek(long offset, SeekOrigin origin)
        {
            long newpos;
            switch (origin)
            {
                case SeekOrigin.Begin: newpos = offset; break;
                case SeekOrigin.Current: newpos = this._Position + offset; break;
                case SeekOrigin.End: newpos = this.Length + offset; break;
                default: newpos = this._Position; break;
            }
            return this._Position = newpos;
        }
    }
}
