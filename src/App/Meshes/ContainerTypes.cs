/*
 * Small value types describing spans of data: a start-and-length segment ordered by start and then
 * length, an immutable block record whose equality covers all five fields, and a resource entry
 * with offset, size, padding and stride.
 */
using System;

namespace App.Meshes
{
    internal struct Segment : IComparable<Segment>, IEquatable<Segment>
    {
        public long Start;       // closed
        public long Length;      // length of range

        public Segment(long start, long length) { this.Start = start; this.Length = length; }

        /// <summary>
        /// Converts to an index range from Start up to but not including Start + Length, with both
        /// ends cast to int. For example, start 4 and length 3 give 4..7, which covers indices 4, 5
        /// and 6.
        /// </summary>
        public System.Range ToRange => new System.Range((int)Start, (int)(Start + Length));

        /// <summary>
        /// Sorts by Start, and uses Length only to order segments with the same start, so (2,5)
        /// comes before (3,1) and (3,1) comes before (3,4).
        /// </summary>
        public int CompareTo(Segment other)
        {
            int startComparison = Start.CompareTo(other.Start);
            if (startComparison != 0)
            {
                return startComparison;
            }

            return Length.CompareTo(other.Length);
        }

        public bool Equals(Segment other)
        {
            return Start == other.Start && Length == other.Length;
        }

        public override bool Equals(object obj)
        {
            if (obj is Segment otherSegment)
            {
                return this.Equals(otherSegment);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Start, Length);
        }

        public static bool operator==(Segment left, Segment right)
        {
            return left.Equals(right);
        }

        public static bool operator!=(Segment left, Segment right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Two blocks are equal only when offset, length, label (compared ordinally by string ==),
    /// checksum and compression flag all match.
    /// </summary>
    internal readonly struct BlockInfo : IEquatable<BlockInfo>
    {
        public readonly long Offset;
        public readonly long Length;
        public readonly string Label;
        public readonly uint Checksum;
        public readonly bool IsCompressed;

        public BlockInfo(long offset, long length, string label, uint checksum, bool isCompressed)
        {
            Offset = offset;
            Length = length;
            Label = label;
            Checksum = checksum;
            IsCompressed = isCompressed;
        }

        /// <summary>
        /// Exclusive end position, e.g. offset 100 and length 20 give 120.
        /// </summary>
        public long End
        {
            get
            {
                return Offset + Length;
            }
        }

        public bool Equals(BlockInfo other)
        {
            return Offset == other.Offset && Length == other.Length && Label == other.Label && Checksum == other.Checksum && IsCompressed == other.IsCompressed;
        }

        public static bool operator ==(BlockInfo left, BlockInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(BlockInfo left, BlockInfo right)
        {
            return !left.Equals(right);
        }

        public override bool Equals(object obj)
        {
            if (obj is BlockInfo otherBlock)
            {
                return this.Equals(otherBlock);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Offset, Length, Label, Checksum, IsCompressed);
        }
    }

    internal struct ResourceEntry
    {
        public long Offset;
        public long Size;
        public long Padding;
        public long Stride;
        public string Name;
        public string Key;
        public string MimeType;

        /// <summary>
        /// Sum of offset, size and padding, e.g. 16 + 40 + 8 = 64; Stride does not enter it.
        /// </summary>
        public long Total => Offset + Size + Padding;
    }
}
