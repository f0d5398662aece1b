/*
 * Mutable time interval with start and stop used for clip spans. It supports closed-interval
 * containment and overlap tests, a hull merge, a clamped intersection, ordering by start then
 * stop, and value equality.
 */
using System;
using Newtonsoft.Json;

namespace ALBELOR.AV
{
    public class ClipRegion : IComparable<ClipRegion>
    {
        double _Start;
        double _Stop;
        public override string ToString()
        {
            return _Start + " - " + ( _Stop - _Start ) + " - " + _Stop;
        }

        public ClipRegion(double start, double stop)
        {
            _Start = start;
            _Stop = stop;
        }

        /// <summary>
        /// Closed on both ends, so touching regions such as 0-5 and 5-9 count as overlapping.
        /// </summary>
        public bool Contains(double pos)
        {
            return _Start <= pos && _Stop >= pos;
        }

        public bool Overlaps(ClipRegion other)
        {
            return Contains(other._Start) || Contains(other._Stop) || other.Contains(_Start) || other.Contains(_Stop);
        }

        /// <summary>
        /// Grows this region in place to cover both regions.
        /// </summary>
        public void CombineWith(ClipRegion region)
        {
            if (_Start > region._Start) _Start = region._Start;
            if (_Stop < region._Stop) _Stop = region._Stop;
            if (_Stop < _Start) _Start = _Stop;
        }

        /// <summary>
        /// Start is the larger start and stop the smaller stop. Example: 0-5 with 8-10 gives start
        /// 8 and stop 5, clamped to 5-5, which IsEmpty reports as empty.
        /// </summary>
        public ClipRegion Intersection(ClipRegion region)
        {
            var start = _Start < region._Start ? region._Start : _Start;
            var stop = _Stop > region._Stop ? region._Stop : _Stop;
            if (stop < start) start = stop;
            return new ClipRegion(start,stop);
        }

        public double Start { get { return _Start; } }
        public double Stop { get { return _Stop; } }

        public int CompareTo(ClipRegion other)
        {
            var result = _Start.CompareTo(other._Start);
            if (result == 0) result = _Stop.CompareTo(other._Stop);
            return result;
        }

        public bool IsEmpty { get { return _Stop <= _Start; } }

        public ClipRegion Clone() { return (ClipRegion) MemberwiseClone(); }

        public override bool Equals(Object obj)
        {
            if (obj is ClipRegion)
            {
                var other = (ClipRegion)obj;
                return _Start == other._Start && _Stop == other._Stop;
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Equal regions have equal start and stop, so XOR of their hashes stays consistent with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return _Start.GetHashCode() ^ _Stop.GetHashCode();
        }
    }
}
