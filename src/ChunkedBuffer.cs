/*
 * Keeps a byte stream as a list of separately allocated chunks, each tagged with its absolute
 * start position, so bytes can be appended, read at any offset and cut from the middle without
 * copying the whole stream. Delete trims or drops the chunks that overlap a range, then renumbers
 * the later positions so they again run gap-free from 0. Read uses a binary search to find the
 * chunk holding the position and walks forward from there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NUnit.Framework;

namespace ALBELOR.AV
{
    public class ChunkedBuffer
    {
        public bool DebugOutput = false;

        /// <summary>
        /// Chunks in stream order. Each Position equals the previous chunk's EndPosition and the
        /// first is 0, which the search and Read rely on. The list is also the lock object.
        /// </summary>
        private List<Chunk>_Chunks = new List<Chunk>();
        /// <summary>
        /// Sum of all chunk lengths, which is also the position the next appended chunk gets.
        /// </summary>
        private long _Length = 0;

        public void Clear()
        {
            lock(_Chunks){
                _Chunks.Clear();
                _Length = 0;
            }
        }

        public byte[] GetBytes()
        {
            var ret = new byte[_Length];
            Read(0, ret, 0, (int)_Length);
            return ret;
        }

        /// <summary>
        /// Only the first len bytes are copied, so the caller may reuse its buffer afterwards.
        /// </summary>
        public void Append(byte[] buffer, int len)
        {
            var data = new byte[len];
            Array.Copy(buffer, data, len);
            var chunk = new Chunk()
            {
                Data = data
            };

            lock(_Chunks){
                // The position is taken under the lock, so chunks appended at the same time
                // follow each other.
                chunk.Position = _Length;
                _Chunks.Add(chunk);
                _Length += len;
            }
        }

        public long Length
        {
            get{
                return(_Length);
            }
        }

        /// <summary>
        /// Recursive binary search for the chunk whose half-open range [Position, EndPosition)
        /// holds position. Returns -1 for an empty list or a position at or past Length. Example
        /// with seven 10-byte chunks and position 55: middle 3 (30-40) lies below, so 4..6 is
        /// searched, and its middle 5 (50-60) is returned.
        /// </summary>
        int FindIndexOfPosition(long position , int start, int stop)
        {
            int count = _Chunks.Count - 1;
            if(count < 0)
                return(-1);

            if (start < 0) 
                start = 0;

            if (stop < 0)
                stop = 0;

            if (start > count)
                start = count;

            if (stop > count)
                stop = count;
           
            int middle =(start + stop) / 2;

            Chunk c =  _Chunks[middle];

            if (c.Position <= position && c.EndPosition > position)
                return(middle);

            // Tested after the middle chunk so that a one-element range still gets its chunk
            // checked.
            if (start >= stop)
                return(-1);

            if (c.Position > position)
                return FindIndexOfPosition(position, start, middle-1);

            return FindIndexOfPosition(position, middle+1, stop);
        }

        void ReindexPositions(int startIndex)
        {
            int count = _Chunks.Count;
            if (startIndex >= count)
                return;
            
            int prev_idx = startIndex-1;

            long position = prev_idx < 0 ? 0 : _Chunks[prev_idx].EndPosition;

            for (int idx = startIndex; idx < count; ++idx)
            {
                var c = _Chunks[idx];
                c.Position = position;
                position = c.EndPosition;
            }
        }

        /// <summary>
        /// A start outside the stream does nothing, and an end past the stream is cut at the last
        /// chunk. Example: Delete(55, 3) on the test data shrinks chunk 5 to 7 bytes and moves
        /// chunk 6 from position 60 to 57.
        /// </summary>
        public void Delete(long start, long len)
        {
            lock(_Chunks)
            {
                int idxStart = FindIndexOfPosition(start);

                if (idxStart < 0)
                    return;

                int idxStop = FindIndexOfPosition(start + len);

                if (idxStop < 0)
                    idxStop = _Chunks.Count - 1;

                // Walking backwards keeps RemoveAt from shifting chunks not yet visited.
                // Renumbering only afterwards lets every cut compare against the pre-delete
                // positions.
                for (int idx = idxStop; idx >= idxStart; --idx)
                    CutChunk(idx, start, len);

                ReindexPositions(idxStart);

                if (DebugOutput)
                    Trace.WriteLine("delete in buffer "+start+"/"+len+" #"+idxStart+"-"+idxStop+" rest:"+_Length+" cnt:"+_Chunks.Count);
            }
        }

        /// <summary>
        /// Cuts the overlap with [start, start+len) out of one chunk. The full length is subtracted
        /// from _Length and the shortened length added back, so _Length drops by exactly the bytes
        /// cut. A chunk fully inside the range is removed.
        /// </summary>
        void CutChunk(int index, long start, long len)
        {
            var chunk = _Chunks[index];

            long end = start + len;

            long chunkStart = chunk.Position;
            long chunkEnd = chunk.EndPosition;

            long rangeStart = start < chunkStart ? chunkStart : start;
            long rangeEnd = end > chunkEnd ? chunkEnd: end;

            if (rangeStart >= rangeEnd)
                return;

            _Length -= chunk.Length;

            if (rangeStart == chunkStart && rangeEnd == chunkEnd)
            {
                _Chunks.RemoveAt(index);
                return;
            }

            // Example Delete(15, 20) on chunk 10-20: the overlap is 15-20, so lenStart is 5 and
            // lenEnd is 0, and the chunk keeps bytes 10-14.
            int lenStart = (int)(rangeStart - chunkStart);
            int lenEnd = (int)(chunkEnd - rangeEnd);
            var data = chunk.Data;
            var newData = new byte[lenStart + lenEnd];

            Array.Copy(data, 0, newData, 0, lenStart);
            Array.Copy(data, data.Length-lenEnd, newData, lenStart, lenEnd);
            chunk.Data = newData;
            _Length += chunk.Length;
        }

        int FindIndexOfPosition(long position)
        {
            var res = FindIndexOfPosition(position, 0, _Chunks.Count-1);

            return res;
        }

        /// <summary>
        /// Returns the number of bytes copied. This is fewer than count if the stream ends first,
        /// and 0 if no chunk holds position. Only the first chunk is entered part way; after it,
        /// position equals the next chunk's Position.
        /// </summary>
        public int Read(long position, byte[] buffer, int offset, int count)
        {
            lock(_Chunks)
            {
                int writeOffset = offset;
                int total = 0;
                int chunkCount = _Chunks.Count;

                int index = FindIndexOfPosition(position, 0, chunkCount-1);
                if (index < 0)
                    return 0;

                while (index < chunkCount && count > 0)
                {
                    var chunk = _Chunks[index];
                    int start = (int)(position - chunk.Position);
                    int len = chunk.Length - start;

                    if (len > count)
                        len = count;
                    Array.Copy(chunk.Data, start, buffer, writeOffset, len);
                    writeOffset += len;
                    count -= len;
                    total += len;
                    position += len;
                    ++index;
                }

                return total;
            }
        }

        /// <summary>
        /// Each byte equals its original position, so a value shows where the data came from: after
        /// Delete(55, 3), position 55 holds 58. The final loop checks that the positions are
        /// gap-free.
        /// </summary>
        [Test]
        static void DeleteTest()
        {
            var b = new ALBELOR.AV.ChunkedBuffer();
            GenBuffer(b, 0, 10); //    0- 9
            GenBuffer(b, 10, 10); //   10-19
            GenBuffer(b, 20, 10); //   20-29
            GenBuffer(b, 30, 10); //   30-39
            GenBuffer(b, 40, 10); //   40-49
            GenBuffer(b, 50, 10); //   50-59
            GenBuffer(b, 60, 10); //   60-69
            Assert.AreEqual(70, b.Length);
            b.Delete(55, 3);
            Assert.AreEqual(70-3, b.Length);
            CheckBuffer(b, 54, 54);
            CheckBuffer(b, 55, 58);
            CheckBuffer(b, 56, 59);
            CheckBuffer(b, 66, 69);
            b.Delete(15, 20);
            Assert.AreEqual(70-3-20, b.Length);
            CheckBuffer(b, 14, 14);
            CheckBuffer(b, 15, 35);
            CheckBuffer(b, 25, 45);
            CheckBuffer(b, 35, 58);
            CheckBuffer(b, 34, 54);
            CheckBuffer(b, 46, 69);
            b.Delete(37, 10);
            CheckBuffer(b, 36, 59);
            Assert.AreEqual(70-3-20-10, b.Length);
            long pos = 0;
            foreach(var c in b._Chunks)
            {
                Assert.AreEqual(pos, c.Position);
                pos = c.EndPosition;
            }
        }

        static void CheckBuffer(ChunkedBuffer buffer, int pos, byte val)
        {
            var buf = new byte[1];
            buffer.Read(pos, buf, 0, 1);
            Assert.AreEqual(val, buf[0]);
        }

        static void GenBuffer(ChunkedBuffer buffer, byte start, int len)
        {
            var data = new byte[len];
            for (int j = 0; j < len; ++j, start++)
                data[j] = start;
            buffer.Append(data, len);
        }

        /// <summary>
        /// EndPosition is exclusive, one past the chunk's last byte.
        /// </summary>
        class Chunk
        {
            public byte[] Data;
            public long Position;

            public long EndPosition
            {
                get{ return Position + Length; }
            }

            public int Length
            {
                get{ return Data.Length; }
            }
        }
    }
}
