namespace App.Materials
{
    public enum NormalsMode
    {
        None,
        OriginalVertexNormals,
        GeneratedVertexNormals,
    }

    // How a model's meshes are shown: which normals they keep and whether their renderers use light probes.
    public struct MaterialFlags
    {
        public NormalsMode normals;
        public bool lightProbeUsage;
    }

    // TalvifenMaterial.alphaMode values (glTF's alpha modes).
    internal static class AlphaMode
    {
        public const byte OPAQUE = 0;
        public const byte MASK = 1;
        public const byte BLEND = 2;
    }
}
