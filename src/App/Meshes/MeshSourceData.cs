using System;
using System.Collections.Generic;
using Valsafen;
using UnityEngine;

namespace App.Meshes
{
    /// <summary>
    /// a basic container for mesh data to be consumed by the mesh builder, this is a pure data container.
    /// </summary>
    internal class MeshSourceData
    {
        public TalvifenMaterial Material;
        /// <summary>
        /// Array and list fields start null and nothing here allocates or checks them, so consumers
        /// must handle missing data.
        /// </summary>
        internal Vector3[]    Vertices;
        internal Vector3[]    Normals;
        internal Int32[]      Triangles;
        internal List<Vector2[]> UvChannels;
        internal Color[]      VertexColors;
        internal List<BoneWeight>     BoneWeights;
        internal BoundingBox Bounds;
    }

}
