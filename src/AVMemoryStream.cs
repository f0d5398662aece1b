/*
 * Keeps a growable byte buffer allocated with av_malloc and exposes it through IAVStream as a
 * stream you can read, write and seek. A write past the capacity calls Allocate, which copies the
 * old contents into a new block and frees the old one. Reads and seeks share one position that is
 * kept within the logical length, and any write that passes the end extends that length. Truncate
 * resets position and length but keeps the memory. Dispose frees the block through Allocate(0),
 * and any later allocation then throws.
 */
using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    public class AVMemoryStream : IDisposable, IAVStream
    {
        private unsafe byte* _Buffer = null;
        private long _Position = 0;
        private long _Length;
        /// <summary>
        /// Bytes actually allocated. This can exceed _Length, because growth doubles the block.
        /// </summary>
        private int _Capacity = 0;
        private bool disposedValue;

        public long Length { get { return this._Length; } }

        public unsafe byte* Buffer { get { return this._Buffer; } }

        public long Position { get { return this._Position; } }

        public unsafe AVMemoryStream() { }

        public unsafe AVMemoryStream(byte[] bytes)
        {
            var size = bytes.Length;
            Allocate(size);
            // The whole array goes into the fresh block while the position stays 0, so the first
            // read starts at the first byte.
            Marshal.Copy(bytes, 0, (nint)this._Buffer, size);
            this._Length = size;
        }

        public unsafe byte[] GetBytes()
        {
            // Only the logical length is copied out, not the spare capacity.
            var l = (int)this.Length;
            var bytes = new byte[l];
            Marshal.Copy((nint)this._Buffer, bytes, 0, l);
            return bytes;
        }

        public unsafe int Write(byte* buf, int count)
        {
            var newpos = this._Position + count;
            if (newpos > this._Capacity)
            {
                // Growth doubles the capacity or jumps straight to the needed size, whichever is
                // larger. At capacity 100, position 90 and count 30, the new size is 200. From
                // capacity 0 with count 10, doubling gives 0, so the new size is 10.
                var grow = this._Capacity * 2;
                if (grow < newpos)
                    grow = (int)newpos;
                Allocate(grow);
            }

            // Writes at the current position, so data before the end is overwritten rather than
            // inserted.
            AVTools.MemCopy(this._Buffer + this._Position, buf, count);
            this._Position += count;
            if (this._Position > this._Length)
            {
                this._Length = this._Position;
            }
            return count;
        }

        public unsafe int Read(byte* buf, int count)
        {
            // A read past the end is shortened to what is left. At length 100 and position 90, a
            // count of 20 becomes 10. At position 100 it becomes 0, and FFmpeg's end-of-file code
            // is returned instead of a count.
            if (this._Position + count > this.Length)
            {
                count = (int)(this.Length - this._Position);
                if (count <= 0)
                    return ffmpeg.AVERROR_EOF;
            }

            if (count < 0)
                throw new Exception($"invalid count {count} for read from position {_Position} with length {_Length}");

            AVTools.MemCopy(buf, this._Buffer + this._Position, count);
            this._Position += count;
            return count;
        }

        public long Seek(long offset, System.IO.SeekOrigin origin)
        {
            var oldpos = this._Position;
            long newpos;
            switch (origin)
            {
                case System.IO.SeekOrigin.Begin: newpos = offset; break;
                case System.IO.SeekOrigin.Current: newpos = this._Position + offset; break;
                case System.IO.SeekOrigin.End: newpos = this._Length + offset; break;
                default: newpos = this._Position; break;
            }

            // Seeking exactly to Length is accepted. Any target below 0 or above Length throws.
            this._Position = newpos;
            if (this._Position < 0 || this._Position > this._Length)
            {
                throw new Exception($"seek in {_Length} with offset {offset} {origin} from {oldpos} to invalid {this._Position}");
            }
            return this._Position;
        }


        /// <summary>
        /// Copies _Capacity old bytes into the new block before freeing the old one, so a write can
        /// only grow the block. A capacity of 0 allocates nothing and leaves the buffer null.
        /// </summary>
        private unsafe void Allocate(int capacity)
        {
            if (disposedValue)
                throw new Exception($"disposed avmemorystream cannot be reused for capacity {capacity}");
            var p = capacity == 0 ? 0U : (nuint)ffmpeg.av_malloc((ulong)capacity);
            var newbuffer = (byte*)p;
            if (this._Buffer != null)
            {
                if (newbuffer != null)
                {
                    AVTools.MemCopy(newbuffer, _Buffer, this._Capacity);
                }
                ffmpeg.av_free(this._Buffer);
            }
            this._Buffer = newbuffer;
            this._Capacity = capacity;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Frees the block through Allocate before setting the flag, because Allocate
                // throws once the flag is set.
                Allocate(0);
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Truncate()
        {
            this._Position = 0;
            this._Length = 0;
        }
    }
}
