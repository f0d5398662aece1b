/*
 * Adapts a .NET Stream to IAVStream, so code that reads and writes through byte pointers can use
 * any Stream. Every read and write copies through a managed byte array, which EnsureBuffer
 * replaces with a larger one when a request exceeds it. Length, Position and Seek pass straight
 * through to the wrapped stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ALBELOR.AV
{
    public class AVStreamMapper : IAVStream
    {
        private Stream _Stream;
        private const int DefaultBufferSize = 32768;
        private byte[] _Buffer = new byte[DefaultBufferSize];
        /// <summary>
        /// Static, so it is shared by all instances. It is only used to trace the largest request
        /// seen.
        /// </summary>
        private static int MaxBufferSize;

        public AVStreamMapper(Stream stream)
        {
            this._Stream = stream;
        }

        public long Length => _Stream.Length;

        public long Position => _Stream.Position;

        public unsafe int Read(byte* buf, int count)
        {
            EnsureBuffer(count);

            try
            {
                // Stream.Read may return fewer bytes than asked, so only readcount bytes are
                // copied to the native buffer.
                var readcount = _Stream.Read(this._Buffer, 0, count);
                Marshal.Copy(_Buffer, 0, (nint)buf, readcount);
                return readcount;
            }
            catch (Exception e)
            {
                // A read exception is traced and reported as 0 bytes read instead of being thrown.
                Trace.WriteLine("error reading from avstreammapper: " + e.Message);
                return 0;
            }
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            return _Stream.Seek(offset, origin);
        }

        public unsafe int Write(byte* buf, int count)
        {
            EnsureBuffer(count);
            Marshal.Copy((nint)buf, this._Buffer, 0, count);
            _Stream.Write(this._Buffer, 0, count);
            return count;
        }

        /// <summary>
        /// The buffer only ever grows. The old contents are not kept, because every call refills it
        /// before use.
        /// </summary>
        private void EnsureBuffer(int count)
        {
            if(_Buffer == null || _Buffer.Length < count)
            {
                _Buffer = new byte[count];
                if(count > MaxBufferSize)
                {
                    MaxBufferSize = count;
                    Trace.WriteLine($"new max buffer size for av stream mapper: {MaxBufferSize}");
                }
            }
        }
    }
}
