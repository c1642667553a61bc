namespace Valsafen
{
    internal static class ValsafenConstants
    {
        // The ASCII magic at the start of a mesh block: a meta box (data follows), or a
        // compressed box (a 3-byte big-endian version follows, then the data or, from 7, the chunk boxes).
        public const string VALSAFEN_META_BOX_HEADER = "VSFM";
        /// <summary>
        /// Five ASCII bytes, against four for the meta header; the two headers differ from the
        /// fourth byte on.
        /// </summary>
        public const string VALSAFEN_COMPRESSED_BOX_HEADER = "VSFCB";
    }
}
