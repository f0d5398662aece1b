/*
 * Applies per-pixel operations to FFmpeg video frames through raw plane pointers: lookup-table
 * tone maps that fade toward a midpoint, histograms, weighted mixing of two frames, clipped
 * overlay placement, plane copies with optional line and column steps, and fills. The planar YUV
 * routines treat plane 0 as full size and planes 1 and 2 at half height, and mostly at half width,
 * so callers must pass frames and sizes that match. Copy and Clear choose the chroma plane heights
 * from the pixel format. Mapping tables come from a process-wide cache keyed by factor and
 * midpoint, built on first use and then reused. Factors and weights are fixed point with 256
 * meaning 1.0, and the calculating mixers shift right by 8 to return to byte range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ALBELOR.Sys;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV;

public unsafe partial class VideoFilter
{
    /// <summary>
    /// Index of the alpha plane in the YUVA formats; Copy and Clear write plane 3 for it.
    /// </summary>
    public const int AlphaPlane = 3;
    private const int MaxAlpha = 255;
    private const int MaxScale = 100;
    /// <summary>
    /// Fixed-point factors carry 8 fraction bits, so 256 is 1.0; this matches the shift by 8 in the
    /// map formula and the mixers.
    /// </summary>
    private const int ScaleFactorShift = 8;

    /// <summary>
    /// One cached set of tone-map tables for a (factor, midpoint) pair. Each table maps an input
    /// value i to (Faktor * (i - MidPoint) &gt;&gt; 8) + MidPoint, which scales its distance from
    /// the midpoint. The tables are built on first access and kept for as long as the entry stays
    /// in the cache.
    /// </summary>
    private class MapCacheEntry : IComparable<MapCacheEntry>
    {
        /// <summary>
        /// Shared by every thread and guarded by a lock on the dictionary itself; entries are added
        /// and never removed here, so each pair keeps its tables for the life of the process.
        /// </summary>
        private static Dictionary<MapCacheEntry, MapCacheEntry> Maps = new Dictionary<MapCacheEntry, MapCacheEntry>();
        private int Faktor;
        private int MidPoint;
        private const uint MapLength = 256u;
        /// <summary>
        /// The table fields are volatile so that a reader outside the lock sees a pointer only
        /// after the table it points to has been filled.
        /// </summary>
        private volatile byte* _ByteMap;
        private volatile int* _IntMap;
        private volatile byte[] _Map;
        private volatile ushort* _UShortDoubleMap;

        public static byte[] GetMap(int faktor, int midpoint)
        {
            return GetEntryFor(faktor, midpoint).Map;
        }

        public static int* GetIntMap(int faktor, int midpoint)
        {
            return GetEntryFor(faktor, midpoint).IntMap;
        }

        public static byte* GetByteMap(int faktor, int midpoint)
        {
            return GetEntryFor(faktor, midpoint).ByteMap;
        }

        /// <summary>
        /// Builds a probe entry and returns the cached entry that is equal to it, so repeated calls
        /// with the same pair share one instance and its tables.
        /// </summary>
        public static MapCacheEntry GetEntryFor(int faktor, int midpoint)
        {
            MapCacheEntry key = new MapCacheEntry
            {
                Faktor = faktor,
                MidPoint = midpoint
            };
            MapCacheEntry value;
            lock (Maps)
            {
                if (!Maps.TryGetValue(key, out value))
                {
                    // The probe itself becomes the stored entry, so the first caller's instance is
                    // the one that later builds and holds the tables.
                    value = key;
                    Maps.Add(key, value);
                }
            }

            return value;
        }

        public byte* ByteMap
        {
            get
            {
                if (_ByteMap == null)
                {
                    // Double-checked build: the table is filled before the field is set, so readers
                    // outside the lock see either null or a full table.
                    lock (this)
                    {
                        if (_ByteMap == null)
                        {
                            var map = (byte*)av_malloc(256L);
                            for (int i = 0; i < 256; i++)
                            {
                                // Example with Faktor 128 (50 percent) and MidPoint 128: i = 0
                                // gives (128 * -128 >> 8) + 128 = 64, and i = 255 gives (128 * 127
                                // >> 8) + 128 = 191. The right shift rounds negative products
                                // toward minus infinity.
                                map[i] = (byte)((Faktor * (i - MidPoint) >> 8) + MidPoint);
                            }
                            _ByteMap = map;
                        }
                    }
                }
                return _ByteMap;
            }
        }

        public int* IntMap
        {
            get
            {
                if (_IntMap == null)
                {
                    lock (this)
                    {
                        if (_IntMap == null)
                        {
                            // 1024 bytes hold 256 four-byte ints; the table is built with the same
                            // double-checked pattern as ByteMap.
                            var map = (int*)av_malloc(1024L);
                            for (int i = 0; i < 256; i++)
                            {
                                map[i] = (Faktor * (i - MidPoint) >> 8) + MidPoint;
                            }
                            _IntMap = map;
                        }
                    }
                }
                return _IntMap;
            }
        }

        public byte[] Map
        {
            get
            {
                if (_Map == null)
                {
                    lock (this)
                    {
                        if (_Map == null)
                        {
                            // A managed array, unlike the av_malloc tables; LookupPlane's array
                            // overload indexes it with bounds checks.
                            var map = new byte[256];
                            for (int i = 0; i < 256; i++)
                            {
                                map[i] = (byte)((Faktor * (i - MidPoint) >> 8) + MidPoint);
                            }
                            _Map = map;
                        }
                    }
                }
                return _Map;
            }
        }

        public int CompareTo(MapCacheEntry other)
        {
            // Two entries compare equal only when both Faktor and MidPoint are equal, which is all
            // Equals and the dictionary rely on.
            int result = other.Faktor.CompareTo(Faktor);
            if (result == 0)
            {
                result = other.MidPoint.CompareTo(MidPoint);
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            return obj is MapCacheEntry other && CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            // Pairs such as (128, 16) and (16, 128) share a hash value, but Equals still keeps
            // them apart.
            return Faktor ^ MidPoint;
        }

        private int ScaledValue(int i)
        {
            return (Faktor * (i - MidPoint) >> 8) + MidPoint;
        }

        public ushort* UShortDoubleMap
        {
            get
            {
                if (_UShortDoubleMap == null)
                {
                    lock (this)
                    {
                        if (_UShortDoubleMap == null)
                        {
                            uint num = 65536u;
                            // The table has 65536 ushort entries, one for every pair of packed
                            // bytes, which is 131072 bytes.
                            var map = (ushort*)av_malloc(2 * num);
                            for (int i = 0; i < num; i++)
                            {
                                // The low byte of the index is mapped into the low byte and the
                                // high byte into the high byte. With Faktor 256 and MidPoint 128
                                // the map is the identity, so index 0x8040 yields 0x8040.
                                map[i] = (ushort)(ScaledValue(i & 0xFF) + (ScaledValue(i >> 8) << 8));
                            }
                            _UShortDoubleMap = map;
                        }
                    }
                }
                return _UShortDoubleMap;
            }
        }
    }

    /// <summary>
    /// Rescales every sample's distance from a midpoint by percent: luma uses lumamidpoint, and
    /// both chroma planes share one table with chromamidpoint at half height. Unlike Lookup, it
    /// does not check the pixel format.
    /// </summary>
    public static void Fade(AVFrame* pSourceFrame, AVFrame* pDestFrame, int height, int percent, int lumamidpoint, int chromamidpoint)
    {
        // percent 50 gives 12800 / 100 = 128, and percent 100 gives 256, which leaves every sample
        // unchanged whatever the midpoint.
        int faktor = (percent << 8) / 100;
        byte[] map = MapCacheEntry.GetMap(faktor, lumamidpoint);
        LookupPlane(pSourceFrame, pDestFrame, 0u, height, map);
        byte[] map2 = MapCacheEntry.GetMap(faktor, chromamidpoint);
        LookupPlane(pSourceFrame, pDestFrame, 1u, height / 2, map2);
        LookupPlane(pSourceFrame, pDestFrame, 2u, height / 2, map2);
    }

    public static void Lookup(AVFrame* pSourceFrame, AVFrame* pDestFrame, int height, byte[] ymap, byte[] umap, byte[] vmap)
    {
        // Both frames must be YUV420P, because the chroma planes are processed at half height.
        if (pSourceFrame->format != pDestFrame->format || pSourceFrame->format != (int)AVPixelFormat.AV_PIX_FMT_YUV420P)
        {
            throw new Exception("lookup expects pixel format 420p only");
        }

        LookupPlane(pSourceFrame, pDestFrame, 0u, height, ymap);
        LookupPlane(pSourceFrame, pDestFrame, 1u, height / 2, umap);
        LookupPlane(pSourceFrame, pDestFrame, 2u, height / 2, vmap);
    }

    /// <summary>
    /// Pointer variant for native tables such as ByteMap; each table must hold at least 256 bytes.
    /// </summary>
    public static void Lookup(AVFrame* pSourceFrame, AVFrame* pDestFrame, int height, byte* ymap, byte* umap, byte* vmap)
    {
        if (pSourceFrame->format != pDestFrame->format || pSourceFrame->format != (int)AVPixelFormat.AV_PIX_FMT_YUV420P)
        {
            throw new Exception("lookup expects pixel format 420p only");
        }

        LookupPlane(pSourceFrame, pDestFrame, 0u, height, ymap);
        LookupPlane(pSourceFrame, pDestFrame, 1u, height / 2, umap);
        LookupPlane(pSourceFrame, pDestFrame, 2u, height / 2, vmap);
    }

    /// <summary>
    /// Walks each line up to the smaller linesize, padding included, and advances each frame by its
    /// own linesize, since frames from the decoder and new ones may be padded differently.
    /// </summary>
    private static void LookupPlane(AVFrame* pSourceFrame, AVFrame* pDestFrame, uint plane, int height, byte* map)
    {
        byte* ptr = pSourceFrame->data[plane];
        byte* ptr2 = pDestFrame->data[plane];
        int num = Math.Min(pSourceFrame->linesize[plane], pDestFrame->linesize[plane]);
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < num; j++)
            {
                // The index is a source byte, so a table of 256 entries covers every input.
                ptr2[j] = map[ptr[j]];
            }
            ptr += pSourceFrame->linesize[plane];
            ptr2 += pDestFrame->linesize[plane];
        }
    }

    /// <summary>
    /// Same walk as the pointer overload, for managed tables such as Map.
    /// </summary>
    private static void LookupPlane(AVFrame* pSourceFrame, AVFrame* pDestFrame, uint plane, int height, byte[] map)
    {
        byte* ptr = pSourceFrame->data[plane];
        byte* ptr2 = pDestFrame->data[plane];
        int num = Math.Min(pSourceFrame->linesize[plane], pDestFrame->linesize[plane]);
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < num; j++)
            {
                ptr2[j] = map[ptr[j]];
            }
            ptr += pSourceFrame->linesize[plane];
            ptr2 += pDestFrame->linesize[plane];
        }
    }

    /// <summary>
    /// Counts how often each byte value occurs in each YUV420P plane; every sum array needs at
    /// least 256 entries.
    /// </summary>
    public static void Histogram(AVFrame* pSourceFrame, int height, uint[] ysum, uint[] usum, uint[] vsum)
    {
        if (pSourceFrame->format != (int)AVPixelFormat.AV_PIX_FMT_YUV420P)
        {
            throw new Exception("histrogram expects pixel format 420p only");
        }

        HistogramPlane(pSourceFrame, 0u, height, ysum);
        HistogramPlane(pSourceFrame, 1u, height / 2, usum);
        HistogramPlane(pSourceFrame, 2u, height / 2, vsum);
    }

    private static void HistogramPlane(AVFrame* pSourceFrame, uint plane, int height, uint[] sum)
    {
        // The bins are reset first, so the result covers this frame only and does not accumulate
        // across calls.
        for (int i = 0; i < 256; i++)
        {
            sum[i] = 0u;
        }

        byte* ptr = pSourceFrame->data[plane];
        int num = pSourceFrame->linesize[plane];
        // The pointer advances only in the inner loop, which covers a whole linesize per row, so
        // rows stay aligned and padding bytes are counted along with the pixels.
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < num; j++)
            {
                sum[*ptr++]++;
            }
        }
    }

    /// <summary>
    /// Writes (a * weight1 + b * weight2) &gt;&gt; 8 for each byte of one plane, over width bytes
    /// per row.
    /// </summary>
    public static void MixPlaneCalc(AVFrame* sourceA, AVFrame* sourceB, AVFrame* dest, uint plane, int width, int height, int weight1, int weight2)
    {
        byte* ptr = sourceA->data[plane];
        byte* ptr2 = sourceB->data[plane];
        byte* ptr3 = dest->data[plane];
        int num = sourceA->linesize[plane];
        int num2 = sourceB->linesize[plane];
        int num3 = dest->linesize[plane];
        // The skip that is added after each row of width bytes to move a pointer to the start of
        // its next line.
        int num4 = num - width;
        int num5 = num2 - width;
        int num6 = num3 - width;
        if (num4 < 0)
        {
            throw new Exception($"invalid sourceA linesize {num} < {width}");
        }

        if (num5 < 0)
        {
            throw new Exception($"invalid sourceB linesize {num2} < {width}");
        }

        if (num6 < 0)
        {
            throw new Exception($"invalid dest linesize {num3} < {width}");
        }

        // A zero sourceA linesize ends the call before any pixel is read.
        if (num == 0)
        {
            return;
        }

        for (int num7 = height; num7 > 0; num7--)
        {
            // Example with weights 128 and 128: a = 200 and b = 100 give (25600 + 12800) >> 8 =
            // 150. The byte cast keeps only the low 8 bits of the result.
            for (int num8 = width; num8 > 0; num8--)
            {
                *ptr3 = (byte)(((*ptr * weight1) + (*ptr2 * weight2)) >> 8);
                ptr3++;
                ptr++;
                ptr2++;
            }

            ptr += num4;
            ptr2 += num5;
            ptr3 += num6;
        }
    }

    /// <summary>
    /// Does the same mix as MixPlaneCalc, four bytes per 32-bit read, so width must be a multiple
    /// of 4 bytes, as MixPlaneFast checks before calling it.
    /// </summary>
    public static void MixPlaneCalcInt(AVFrame* sourceA, AVFrame* sourceB, AVFrame* dest, uint plane, int width, int height, int weight1, int weight2)
    {
        int* ptr = (int*)sourceA->data[plane];
        int* ptr2 = (int*)sourceB->data[plane];
        int* ptr3 = (int*)dest->data[plane];
        // Linesizes and width are converted to counts of ints, so each pointer skip below is also
        // counted in ints.
        int num = sourceA->linesize[plane] / 4;
        int num2 = sourceB->linesize[plane] / 4;
        int num3 = dest->linesize[plane] / 4;
        width /= 4;
        int num4 = num - width;
        int num5 = num2 - width;
        int num6 = num3 - width;
        if (num4 < 0)
        {
            throw new Exception($"invalid sourceA linesize {num} < {width}");
        }

        if (num5 < 0)
        {
            throw new Exception($"invalid sourceB linesize {num2} < {width}");
        }

        if (num6 < 0)
        {
            throw new Exception($"invalid dest linesize {num3} < {width}");
        }

        if (num == 0)
        {
            return;
        }

        for (int num7 = height; num7 > 0; num7--)
        {
            for (int num8 = width; num8 > 0; num8--)
            {
                // The cast sign-extends negative ints, but the masks keep only the four original
                // bytes.
                ulong num9 = (ulong)(*ptr);
                // Spreads the four bytes into 16-bit lanes at bits 0, 16, 32 and 48, so one 64-bit
                // multiply weights all four at once.
                num9 = (num9 & 0xFF) | ((num9 & 0xFF00) << 8) | ((num9 & 0xFF0000) << 16) | ((num9 & 0xFF000000u) << 24);
                ulong num10 = (ulong)(*ptr2);
                num10 = (num10 & 0xFF) | ((num10 & 0xFF00) << 8) | ((num10 & 0xFF0000) << 16) | ((num10 & 0xFF000000u) << 24);
                // A lane stays below 65536 while a * weight1 + b * weight2 does; Blend's two
                // weights sum to at most 256 for percents from 0 to 100, for example 64 + 192.
                num9 *= (ulong)weight1;
                num10 *= (ulong)weight2;
                // The sum keeps the lanes separate, and the store then takes bits 8 to 15 of each
                // lane, the same >> 8 as MixPlaneCalc, back into bytes 0 to 3.
                num9 += num10;
                *ptr3 = (int)((num9 >> 8) & 0xFF | ((num9 >> 16) & 0xFF00) | ((num9 >> 24) & 0xFF0000) | ((num9 >> 32) & 0xFF000000u));
                ptr3++;
                ptr++;
                ptr2++;
            }

            ptr += num4;
            ptr2 += num5;
            ptr3 += num6;
        }
    }

    /// <summary>
    /// Mixes through per-value tables: the result is weightMapA[a] + weightMapB[b], truncated to a
    /// byte, so the tables must already hold the weighted contributions.
    /// </summary>
    private static void MixPlaneLookup(AVFrame* sourceA, AVFrame* sourceB, AVFrame* dest, uint plane, int width, int height, byte* weightMapA, byte* weightMapB)
    {
        byte* ptr = sourceA->data[plane];
        byte* ptr2 = sourceB->data[plane];
        byte* ptr3 = dest->data[plane];
        int num = sourceA->linesize[plane];
        int num2 = sourceB->linesize[plane];
        int num3 = dest->linesize[plane];
        int num4 = num - width;
        int num5 = num2 - width;
        int num6 = num3 - width;
        if (num4 < 0)
        {
            throw new Exception($"invalid sourceA linesize {num} < {width}");
        }

        if (num5 < 0)
        {
            throw new Exception($"invalid sourceB linesize {num2} < {width}");
        }

        if (num6 < 0)
        {
            throw new Exception($"invalid dest linesize {num3} < {width}");
        }

        if (num == 0)
        {
            return;
        }

        for (int num7 = height; num7 > 0; num7--)
        {
            for (int num8 = width; num8 > 0; num8--)
            {
                *ptr3 = (byte)(weightMapA[*ptr] + weightMapB[*ptr2]);
                ptr3++;
                ptr++;
                ptr2++;
            }

            ptr += num4;
            ptr2 += num5;
            ptr3 += num6;
        }
    }

    private static void MixPlaneU(AVFrame* sourceA, AVFrame* sourceB, AVFrame* dest, uint plane, int width, int height, ushort* weightMapA, ushort* weightMapB)
    {
        // The plane is read as 16-bit units, so width, linesizes and skips are counted in pairs of
        // bytes. Tables with 65536 entries, such as UShortDoubleMap, map both bytes of a pair in
        // one lookup.
        width /= 2;
        ushort* ptr = (ushort*)sourceA->data[plane];
        ushort* ptr2 = (ushort*)sourceB->data[plane];
        ushort* ptr3 = (ushort*)dest->data[plane];
        int num = sourceA->linesize[plane] / 2;
        int num2 = sourceB->linesize[plane] / 2;
        int num3 = dest->linesize[plane] / 2;
        int num4 = num - width;
        int num5 = num2 - width;
        int num6 = num3 - width;
        if (num4 < 0)
        {
            throw new Exception($"invalid sourceA linesize {num} < {width}");
        }

        if (num5 < 0)
        {
            throw new Exception($"invalid sourceB linesize {num2} < {width}");
        }

        if (num6 < 0)
        {
            throw new Exception($"invalid dest linesize {num3} < {width}");
        }

        if (num == 0)
        {
            return;
        }

        for (int num7 = height; num7 > 0; num7--)
        {
            for (int num8 = width; num8 > 0; num8--)
            {
                *ptr3 = (ushort)(weightMapA[*ptr] + weightMapB[*ptr2]);
                ptr3++;
                ptr++;
                ptr2++;
            }

            ptr += num4;
            ptr2 += num5;
            ptr3 += num6;
        }
    }

    /// <summary>
    /// blendpercent weights sourceA and the rest weights sourceB; the chroma planes are mixed at
    /// half width and half height.
    /// </summary>
    public static void Blend(AVFrame* sourceA, AVFrame* sourceB, AVFrame* destination, int width, int height, int blendpercent)
    {
        // Example: blendpercent 25 gives 6400 / 100 = 64 for sourceA.
        int scale = (blendpercent << 8) / 100;
        // Subtraction binds tighter than the shift, so this is (100 - blendpercent) << 8; for 25
        // that is 19200 / 100 = 192 for sourceB.
        int scale2 = (100 - blendpercent << 8) / 100;
        MixPlaneFast(sourceA, sourceB, destination, 0u, width, height, scale, scale2);
        MixPlaneFast(sourceA, sourceB, destination, 1u, width / 2, height / 2, scale, scale2);
        MixPlaneFast(sourceA, sourceB, destination, 2u, width / 2, height / 2, scale, scale2);
    }

    private static void MixPlaneFast(AVFrame* sourceA, AVFrame* sourceB, AVFrame* destination, uint plane, int width, int height, int scale1, int scale2)
    {
        // The choice is made per plane. With width 1004, luma takes the int path, but chroma width
        // 502 is not a multiple of 4 and takes the byte path.
        if (width % 4 == 0)
        {
            MixPlaneCalcInt(sourceA, sourceB, destination, plane, width, height, scale1, scale2);
        }
        else
        {
            MixPlaneCalc(sourceA, sourceB, destination, plane, width, height, scale1, scale2);
        }
    }

    /// <summary>
    /// Clips the overlay rectangle to the source frame and passes the visible part to OverlayPlane,
    /// once for luma and then for both chroma planes at half size.
    /// </summary>
    public static void Overlay(AVFrame* source, AVFrame* overlay, AVFrame* dest, int width, int height, int left, int top, int alpha)
    {
        Rectangle a = new Rectangle(0, 0, source->width, source->height);
        if (a.Width <= 0 || a.Height <= 0)
        {
            throw new Exception("invalid source frame for overlay: " + a);
        }

        Rectangle b = new Rectangle(left, top, width, height);
        Rectangle rectangle = a;
        // After this, rectangle holds only the part of the overlay that lies inside the source
        // frame.
        rectangle.Intersect(b);
        int width2 = rectangle.Width;
        int height2 = rectangle.Height;
        // If there is no overlap, nothing is written.
        if (width2 > 0 && height2 > 0)
        {
            // The destination corner is rounded down to even so that halving it lands on whole
            // chroma samples. Example: left -10, top 5, width 100 on a 720x576 frame gives an
            // intersection at (0, 5) of width 90, so num = 0 and num2 = 4.
            int num = rectangle.Left & -2;
            int num2 = rectangle.Top & -2;
            // The offsets into the overlay of the clipped area's corner; in that example they are
            // 10 and 0, because the first 10 overlay columns fall left of the frame.
            int num3 = rectangle.Left - b.Left;
            int num4 = rectangle.Top - b.Top;
            OverlayPlane(source, overlay, dest, 0u, width2, height2, num, num2, num3, num4, alpha);
            for (uint num5 = 1u; num5 <= 2; num5++)
            {
                OverlayPlane(source, overlay, dest, num5, width2 / 2, height2 / 2, num / 2, num2 / 2, num3 / 2, num4 / 2, alpha);
            }
        }
    }

    /// <summary>
    /// Copies height lines of one plane. A line increment scales the linesize, so an increment of 2
    /// copies every other line. The row width is the smaller linesize, padding included.
    /// </summary>
    public static void CopyPlane(AVFrame* pSourceFrame, int sourceFirstLine, int sourceLineInc, AVFrame* pDestFrame, int destFirstLine, int destLineInc, uint plane, int height)
    {
        byte* ptr = pSourceFrame->data[plane];
        byte* ptr2 = pDestFrame->data[plane];
        int num = pSourceFrame->linesize[plane];
        int num2 = pDestFrame->linesize[plane];
        int num3 = Math.Min(num, num2);
        // A zero source linesize means the plane is absent, so nothing is copied.
        if (num != 0)
        {
            ptr += sourceFirstLine * num;
            int num4 = sourceLineInc * num;
            ptr2 += destFirstLine * num2;
            int num5 = destLineInc * num2;
            // When both strides equal the row width, the lines are contiguous and the block is
            // copied as a single row of num3 * height bytes.
            if (num4 == num5 && num3 == num4)
            {
                int num6 = num3 * height;
                av_image_copy_plane(ptr2, num6, ptr, num6, num6, 1);
            }
            else
            {
                av_image_copy_plane(ptr2, num5, ptr, num4, num3, height);
            }
        }
    }

    /// <summary>
    /// Copies a height by width block between column offsets; widths and columns are byte counts
    /// within the plane.
    /// </summary>
    public static void CopyPlane(AVFrame* pSourceFrame, int sourceFirstLine, int sourceLineInc, int sourceFirstCol, AVFrame* pDestFrame, int destFirstLine, int destLineInc, int destFirstCol, uint plane, int height, int width)
    {
        byte* ptr = pSourceFrame->data[plane];
        byte* ptr2 = pDestFrame->data[plane];
        int num = pSourceFrame->linesize[plane];
        int num2 = pDestFrame->linesize[plane];
        Math.Min(num, num2);
        if (num != 0)
        {
            // The start moves down by whole lines and then right by a byte offset.
            ptr += sourceFirstLine * num + sourceFirstCol;
            int num3 = sourceLineInc * num;
            ptr2 += destFirstLine * num2 + destFirstCol;
            int num4 = destLineInc * num2;
            av_image_copy_plane(ptr2, num4, ptr, num3, width, height);
        }
    }

    /// <summary>
    /// Subsamples while copying: the source steps sourceLineInc lines per row and sourceColInc
    /// bytes per column, while the destination rows are packed at its own linesize.
    /// </summary>
    public static void CopyPlane(AVFrame* pSourceFrame, int sourceFirstLine, int sourceLineInc, int sourceFirstCol, int sourceColInc, AVFrame* pDestFrame, int destFirstLine, int destFirstCol, uint plane, int height, int width)
    {
        byte* ptr = pSourceFrame->data[plane];
        byte* ptr2 = pDestFrame->data[plane];
        int num = pSourceFrame->linesize[plane];
        int num2 = pDestFrame->linesize[plane];
        Math.Min(num, num2);
        if (num != 0)
        {
            ptr += sourceFirstLine * num + sourceFirstCol;
            int num3 = sourceLineInc * num;
            ptr2 += destFirstLine * num2 + destFirstCol;
            while (height-- > 0)
            {
                byte* ptr3 = ptr;
                byte* ptr4 = ptr2;
                int num4 = width;
                while (num4-- > 0)
                {
                    *ptr4 = *ptr3;
                    // Example: sourceColInc 2 copies bytes 0, 2, 4 and so on of each source row
                    // into consecutive destination bytes.
                    ptr3 += sourceColInc;
                    ptr4++;
                }

                ptr += num3;
                ptr2 += num2;
            }
        }
    }

    public static void Copy(AVFrame* fromFrame, AVFrame* toFrame, Size Size, AVPixelFormat pixelformat)
    {
        int height = Size.Height;
        int num;
        // num encodes the chroma layout: a positive value is the line count of each of two chroma
        // planes, a negative value the line count of one interleaved chroma plane, and zero means
        // a single packed plane.
        switch (pixelformat)
        {
            default:
                throw new Exception("unknown pixel format " + pixelformat.ToString() + " for copy");
            case AVPixelFormat.AV_PIX_FMT_YUV420P:
            case AVPixelFormat.AV_PIX_FMT_YUVJ420P:
            case AVPixelFormat.AV_PIX_FMT_YUVA420P:
                // Example: a 576-line frame has 288-line chroma planes.
                num = height / 2;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUYV422:
            case AVPixelFormat.AV_PIX_FMT_UYVY422:
            case AVPixelFormat.AV_PIX_FMT_ARGB:
            case AVPixelFormat.AV_PIX_FMT_RGBA:
            case AVPixelFormat.AV_PIX_FMT_ABGR:
            case AVPixelFormat.AV_PIX_FMT_BGRA:
                num = 0;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUV422P:
            case AVPixelFormat.AV_PIX_FMT_YUVJ422P:
                num = height;
                break;
            case AVPixelFormat.AV_PIX_FMT_NV12:
                // NV12 keeps U and V interleaved in plane 1, so only that plane is copied, with
                // -num = height / 2 lines.
                num = 0 - height / 2;
                break;
        }

        // Luma, or the whole packed image, is plane 0.
        CopyPlane(fromFrame, 0, 1, toFrame, 0, 1, 0u, height);
        if (num > 0)
        {
            CopyPlane(fromFrame, 0, 1, toFrame, 0, 1, 1u, num);
            CopyPlane(fromFrame, 0, 1, toFrame, 0, 1, 2u, num);
        }
        else if (num < 0)
        {
            CopyPlane(fromFrame, 0, 1, toFrame, 0, 1, 1u, -num);
        }

        // The alpha plane has the luma plane's height.
        if (pixelformat == AVPixelFormat.AV_PIX_FMT_YUVA420P)
        {
            CopyPlane(fromFrame, 0, 1, toFrame, 0, 1, 3u, height);
        }
    }

    /// <summary>
    /// Copies a block between positions in two frames; chroma columns are halved for both planar
    /// formats, and chroma lines are halved only for YUV420P.
    /// </summary>
    public static void Copy(AVFrame* fromFrame, Point fromPoint, AVFrame* toFrame, Point toPoint, Size Size, AVPixelFormat pixelformat)
    {
        int height = Size.Height;
        int width = Size.Width;
        int num;
        // Chroma width and x positions are halved, because both YUV420P and YUV422P halve chroma
        // horizontally.
        int num2 = Size.Width / 2;
        int num3 = fromPoint.X / 2;
        int num4 = toPoint.X / 2;
        int num5 = 0;
        int num6 = 0;
        switch (pixelformat)
        {
            default:
                throw new Exception("unknown pixel format " + pixelformat.ToString() + " for copy");
            case AVPixelFormat.AV_PIX_FMT_YUV420P:
                num = height / 2;
                num5 = fromPoint.Y / 2;
                num6 = toPoint.Y / 2;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUV422P:
                num = height;
                num5 = fromPoint.Y;
                num6 = toPoint.Y;
                break;
            case AVPixelFormat.AV_PIX_FMT_ARGB:
            case AVPixelFormat.AV_PIX_FMT_RGBA:
            case AVPixelFormat.AV_PIX_FMT_ABGR:
            case AVPixelFormat.AV_PIX_FMT_BGRA:
                num = 0;
                break;
        }

        CopyPlane(fromFrame, fromPoint.Y, 1, fromPoint.X, toFrame, toPoint.Y, 1, toPoint.X, 0u, height, width);
        if (num > 0)
        {
            CopyPlane(fromFrame, num5, 1, num3, toFrame, num6, 1, num4, 1u, num, num2);
            CopyPlane(fromFrame, num5, 1, num3, toFrame, num6, 1, num4, 2u, num, num2);
        }
    }

    public static void Copy(AVFrame* fromFrame, Point fromPoint, int shrinkX, int shrinkY, AVFrame* toFrame, Point toPoint, Size Size, AVPixelFormat pixelformat)
    {
        int height = Size.Height;
        int width = Size.Width;
        int num;
        int num2 = Size.Width / 2;
        int num3 = fromPoint.X / 2;
        int num4 = toPoint.X / 2;
        int num5 = 0;
        int num6 = 0;
        // Chroma steps equal the luma steps: each chroma sample covers two luma samples on both
        // sides of the copy.
        int num7 = shrinkX;
        // Starts at 1 so that packed formats, which copy no chroma, keep a plain line step.
        int num8 = 1;
        switch (pixelformat)
        {
            default:
                throw new Exception("unknown pixel format " + pixelformat.ToString() + " for copy");
            case AVPixelFormat.AV_PIX_FMT_YUV420P:
                num = height / 2;
                num5 = fromPoint.Y / 2;
                num6 = toPoint.Y / 2;
                // With 4:2:0, chroma lines also cover two luma lines, so chroma steps use shrinkY
                // too.
                num8 = shrinkY;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUV422P:
                num = height;
                num5 = fromPoint.Y;
                num6 = toPoint.Y;
                num8 = shrinkY;
                break;
            case AVPixelFormat.AV_PIX_FMT_ARGB:
            case AVPixelFormat.AV_PIX_FMT_RGBA:
            case AVPixelFormat.AV_PIX_FMT_ABGR:
            case AVPixelFormat.AV_PIX_FMT_BGRA:
                num = 0;
                break;
        }

        // Luma steps shrinkY lines and shrinkX bytes per output sample.
        CopyPlane(fromFrame, fromPoint.Y, shrinkY, fromPoint.X, shrinkX, toFrame, toPoint.Y, toPoint.X, 0u, height, width);
        if (num > 0)
        {
            CopyPlane(fromFrame, num5, num8, num3, num7, toFrame, num6, num4, 1u, num, num2);
            CopyPlane(fromFrame, num5, num8, num3, num7, toFrame, num6, num4, 2u, num, num2);
        }
    }

    public static void Clear(AVFrame* toFrame, Point toPoint, Size Size, AVPixelFormat pixelformat)
    {
        int height = Size.Height;
        int width = Size.Width;
        int num;
        int num2 = Size.Width / 2;
        int num3 = toPoint.X / 2;
        int num4 = 0;
        // Luma, packed bytes and alpha are filled with 0, while chroma gets 128, the neutral
        // chroma level of 8-bit YUV.
        int value = 0;
        int value2 = 128;
        // The alpha line count stays 0 except in the YUVA formats, which fill plane 3 at full luma
        // height.
        int num5 = 0;
        switch (pixelformat)
        {
            default:
                throw new Exception($"unknown pixel format {pixelformat} for fill");
            case AVPixelFormat.AV_PIX_FMT_ARGB:
            case AVPixelFormat.AV_PIX_FMT_RGBA:
            case AVPixelFormat.AV_PIX_FMT_ABGR:
            case AVPixelFormat.AV_PIX_FMT_BGRA:
                num = 0;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUV420P:
                num = height / 2;
                num4 = toPoint.Y / 2;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUVA420P:
                num = height / 2;
                num4 = toPoint.Y / 2;
                num5 = height;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUV422P:
                num = height;
                num4 = toPoint.Y;
                break;
            case AVPixelFormat.AV_PIX_FMT_YUVA422P:
                num = height;
                num4 = toPoint.Y;
                num5 = height;
                break;
        }

        // Plane 0 is filled at the given position, whatever the format.
        FillPlane(toFrame, toPoint.Y, toPoint.X, 0u, height, width, value);
        if (num > 0)
        {
            FillPlane(toFrame, num4, num3, 1u, num, num2, value2);
            FillPlane(toFrame, num4, num3, 2u, num, num2, value2);
        }

        if (num5 > 0)
        {
            FillPlane(toFrame, toPoint.Y, toPoint.X, 3u, num5, width, value);
        }
    }

    public static void FillPlane(AVFrame* pDestFrame, int destFirstLine, int destFirstCol, uint plane, int height, int width, int value)
    {
        byte* ptr = pDestFrame->data[plane];
        int linesize = pDestFrame->linesize[plane];
        ptr += destFirstLine * linesize + destFirstCol;
        // The whole-width case clears linesize * height bytes in one call, padding included.
        // Chroma passes half widths, which do not equal the frame width, so chroma planes take the
        // per-row path.
        if (destFirstCol == 0 && width == pDestFrame->width)
        {
            Memory.memset((IntPtr)ptr, value, linesize * height);
            return;
        }

        // Otherwise each row is set separately, leaving the bytes outside the block untouched.
        while (height-- > 0)
        {
            Memory.memset((IntPtr)ptr, value, width);
            ptr += linesize;
        }
    }
}
