/*
 * Grows one axis-aligned box around local boxes, each shifted by a position, and reports it as a
 * center and a radius. Clear empties it so that the next AddOrUpdate starts a new box.
 */
using UnityEngine;
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// The union of the models' boxes at their positions, seen as a sphere.
    /// </summary>
    internal class AbsoluteBoundingBox
    {
        private Vector3 min;
        private Vector3 max;
        /// <summary>
        /// Until the first add, min and max are replaced rather than merged, so a box far from the
        /// origin is not stretched to include zero.
        /// </summary>
        private bool empty = true;

        public Vector3 Center => (min + max) * 0.5f;

        /// <summary>
        /// Half the box diagonal: min (0,0,0) and max (2,2,1) give a magnitude of 3 and so a radius
        /// of 1.5.
        /// </summary>
        public float Radius => (max - min).magnitude * 0.5f;

        public void Clear()
        {
            min = max = Vector3.zero;
            empty = true;
        }

        public void AddOrUpdate(BoundingBox localBox, Vector3 position)
        {
            var boxMin = position + new Vector3(localBox.minX, localBox.minY, localBox.minZ);
            var boxMax = position + new Vector3(localBox.maxX, localBox.maxY, localBox.maxZ);
            min = empty ? boxMin : Vector3.Min(min, boxMin);
            max = empty ? boxMax : Vector3.Max(max, boxMax);
            empty = false;
        }
    }
}
