/*
 * Base for decoded media chunks that each own one FFmpeg AVFrame. Position and time base are read
 * from and written to the frame's pts and time_base, while length and wall clock live in managed
 * properties. Each instance takes the next value of a static counter as its Id for tracing.
 * Dispose frees the frame under a lock, and the finalizer calls Dispose as a fallback.
 */
using System;
using FFmpeg.AutoGen;
using Newtonsoft.Json;

namespace ALBELOR.AV
{
    public abstract class ChunkBase : IChunk, IDisposable
    {
        public string Info { get; set; } = string.Empty;
        public object Tag;

        private static int LastId;
        public int Id;

        public ChunkBase()
        {
            // The first chunk gets Id 1, and each later one the next integer.
            this.Id = LastId = LastId + 1;
        }

        public abstract IChunk Clone();

        /// <summary>
        /// compare chunk's positions considering their time base
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int ComparePositionTo(IChunk other)
        {
            return ComparePositions(this, other);
        }

        /// <summary>
        /// Cross-multiplies by the other side's time base so that no division is needed. Pts 3 at
        /// 1/25 gives 3·1·50 = 150, and pts 5 at 1/50 gives 5·1·25 = 125, so a is later and the
        /// result is 1.
        /// </summary>
        public static int ComparePositions(IChunk a, IChunk b)
        {
            var p = a.PositionInUnits * a.TimeBase.num * b.TimeBase.den;
            var p2 = b.PositionInUnits * b.TimeBase.num * a.TimeBase.den;
            return p.CompareTo(p2);
        }

        public string BaseInfo
        {
            get
            {
                return this.GetType().Name + (string.IsNullOrEmpty(this.Info) ? string.Empty : " " + this.Info) + " pos:" + Clip.PosString(this.PositionInSeconds) + "s/" + Clip.PosString(this.PositionInUnits) + "u len:" + Clip.PosString(this.LengthInUnits) + "u tb:" + this.TimeBase.ToString();
            }
        }

        public override string ToString()
        {
            return "§" + this.Id.ToString() + " " + this.BaseInfo;
        }

        /// <summary>
        /// Position, PositionInSeconds and TimeBase all dereference Frame, so they need an
        /// undisposed chunk.
        /// </summary>
        public unsafe long PositionInUnits
        {
            get
            {
                return this.Frame->pts;
            }
            set
            {
                this.Frame->pts = value;
            }
        }

        public double PositionInSeconds
        {
            get
            {
                return this.TimeBase.ScaleToDouble(this.PositionInUnits);
            }
            set
            {
                this.PositionInUnits = this.TimeBase.ScaleFromDouble(value);
            }
        }

        public unsafe AVRational TimeBase
        {
            get
            {
                return this.Frame->time_base;
            }
            set
            {
                this.Frame->time_base = value;
            }
        }

        public long LengthInUnits { get; set; }

        public DateTime WallClock { get; set; }

        public bool Disposed { get; protected set; }

        private unsafe AVFrame* _Frame;
        public unsafe AVFrame* Frame
        {
            get
            {
                return this._Frame;
            }
            set
            {
                this._Frame = value;
            }
        }

        public virtual unsafe void Dispose()
        {
            lock(this)
            {
                if (this.Frame != null)
                {
                    // The field is cleared before av_frame_free, which takes the address of a
                    // pointer. A repeated Dispose or the finalizer then finds null and frees
                    // nothing.
                    var f = this.Frame;
                    this.Frame = null;
                    ffmpeg.av_frame_free(&f);
                }
                this.Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        ~ChunkBase()
        {
            Dispose();
        }
    }
}
