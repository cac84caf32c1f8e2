/*
 * Value type pairing an OcclusionCell with a quality and version; equality and hashing use only
 * the cell reference and quality, so entries that differ only in Version are equal.
 */
using System;

namespace StreamingOcclusion.Internal
{
    internal struct NodeEntry : IEquatable<NodeEntry>
    {
        public OcclusionCell Target;
        public int Quality;
        public int Version;

        /// <summary>
        /// default(NodeEntry) skips this constructor, leaving Quality 0 rather than -1.
        /// </summary>
        public NodeEntry(OcclusionCell target = null, int quality = -1, int version = 0)
        {
            this.Target = target;
            this.Quality = quality;
            this.Version = version;
        }

        public bool Equals(NodeEntry other)
        {
            // Cells compare by reference, not by any Equals override OcclusionCell may have; two
            // null Targets match.
            return object.ReferenceEquals(this.Target, other.Target) && this.Quality == other.Quality;
        }

        public override bool Equals(object obj)
        {
            // A null argument or a boxed value of another type fails this test and yields false.
            if (!(obj is NodeEntry))
            {
                return false;
            }

            return this.Equals((NodeEntry)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields Equals reads, so equal entries hash alike; a null Target
            // is allowed.
            return (this.Target, this.Quality).GetHashCode();
        }

        public static bool operator ==(NodeEntry left, NodeEntry right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(NodeEntry left, NodeEntry right)
        {
            return !left.Equals(right);
        }
    }
}
