using System.Collections.Generic;

namespace App.Materials
{
    /// <summary>
    /// A node of a planned or current tree: the node at a geometry index (-1: none), or split into its children.
    /// </summary>
    internal class SearchState
    {
        public StreamNode Node;
        public int Lod = -1;
        public List<SearchState> Children;

        /// <summary>
        /// A null lod is stored as -1, meaning no geometry index. Children is created on the first
        /// child, so leaves keep null.
        /// </summary>
        public SearchState AddChild(StreamNode node, int? lod)
        {
            var child = new SearchState { Node = node, Lod = lod ?? -1 };
            if (Children == null) Children = new List<SearchState>();
            Children.Add(child);
            return child;
        }
    }

    /// <summary>
    /// A node at a geometry index (-1: none).
    /// </summary>
    internal readonly struct NodeSnapshot
    {
        public readonly StreamNode node;
        public readonly int lod;

        public NodeSnapshot(StreamNode node, int lod)
        {
            this.node = node;
            this.lod = lod;
        }
    }
}
