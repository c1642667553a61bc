namespace Valsafen
{
    // How WritableMeshCreation packs vertex attributes: Float32, or SNorm16 / SNorm8 positions and normals with half UVs.
    public enum WritableMeshCreationCompressionLevel
    {
        None,
        Balanced,
        Aggressive,
    }
}
