namespace App.Materials
{
    public static class StreamingOcclusionCulling
    {
        /// <summary>
        /// How the distance between the camera and the geometry is measured.
        /// </summary>
        public enum DistanceType
        {
            /// <summary>
            /// Members take the values 0 and 1 in the order declared, so reordering them changes
            /// any stored numeric value.
            /// </summary>
            BoundingBox,
            BoundingBoxCentre
        }
    }
}
