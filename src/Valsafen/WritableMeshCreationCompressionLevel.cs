namespace Valsafen
{
    // How WritableMeshCreation packs vertex attributes: Float32, or Float16 positions and UVs with SNorm16 (Balanced) / SNorm8 (Aggressive) normals.
    public enum WritableMeshCreationCompressionLevel
    {
        /// <summary>
        /// Plain Float32 for every attribute; nothing is packed.
        /// </summary>
        None,
        Balanced,
        Aggressive,
    }
}
