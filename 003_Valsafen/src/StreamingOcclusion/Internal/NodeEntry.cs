using System;

namespace StreamingOcclusion.Internal
{
    internal struct NodeEntry : System.IEquatable<NodeEntry>
    {
        public OcclusionCell Target;
        public int Index;
        public int Version;

        /// <summary>
        /// default(NodeEntry) skips this constructor, leaving Index 0 rather than -1.
        /// </summary>
        public NodeEntry(OcclusionCell target = null, int index = -1, int version = 0)
        {
            this.Target = target;
            this.Index = index;
            this.Version = version;
        }

        /// <summary>
        /// Version is ignored, so entries that differ only in version are equal; Target is matched
        /// by reference.
        /// </summary>
        public bool Equals(NodeEntry other)
        {
            return object.ReferenceEquals((object)this.Target, (object)other.Target) && this.Index == other.Index;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is NodeEntry))
            {
                return false;
            }

            return this.Equals((NodeEntry)obj);
        }

        public override int GetHashCode()
        {
            // Version is left out so equal entries always hash alike.
            return new System.ValueTuple<OcclusionCell, int>(this.Target, this.Index).GetHashCode();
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
