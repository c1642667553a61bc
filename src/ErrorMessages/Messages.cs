/*
 * Holds the package's fixed strings: container block names and suffixes, file extensions, log and
 * exception texts, shader and material property names, and composite format strings. Each string
 * is returned by a parameterless method.
 */
namespace ErrorMessages
{
    // The texts, names and format strings the package uses, one method each.
    internal static class Messages
    {
        // File format (see README: the container format).
        public static string Empty() => "";
        /// <summary>
        /// These are block labels, and the suffix methods below attach to a base name: a base
        /// "tree" with MeshSuffix gives "tree.xrgm".
        /// </summary>
        public static string ModelJsonBlock() => "model.json";
        public static string AnimationsBlock() => "animations.glb";
        public static string MeshSuffix() => ".xrgm";
        /// <summary>
        /// GeometrySuffix and MaterialSuffix begin with an underscore, while MeshSuffix and the
        /// texture suffixes begin with a dot.
        /// </summary>
        public static string GeometrySuffix() => "_geometry";
        public static string MaterialSuffix() => "_material";
        public static string JpgSuffix() => ".jpg";
        public static string Ktx2Suffix() => ".ktx2";
        /// <summary>
        /// The extension methods have no leading dot, unlike the suffixes above: "ktx2" versus
        /// ".ktx2".
        /// </summary>
        public static string KtxExtension() => "ktx";
        public static string Ktx2Extension() => "ktx2";
        /// <summary>
        /// Both "jpg" and "jpeg" are given as JPEG extensions.
        /// </summary>
        public static string JpgExtension() => "jpg";
        public static string JpegExtension() => "jpeg";
        /// <summary>
        /// Thirty-six characters: the 26 uppercase Latin letters followed by the ten digits, with
        /// no lowercase letters.
        /// </summary>
        public static string RandomStringCharacters() => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        /// <summary>
        /// A .NET numeric format that writes two lowercase hexadecimal digits per byte, so 10
        /// becomes "0a" and 255 becomes "ff".
        /// </summary>
        public static string HexByteFormat() => "x2";
        public static string NotOnMainThread() => "EnsureMainThread: called from a thread other than the main thread.";

        // Model loading.
        public static string InvalidGeometryIndex() => "Requested geometry index is not valid for this node.";
        public static string NodeMeshesLoadFailed() => "Failed to load the meshes of one or more nodes.";
        /// <summary>
        /// Texts ending in a colon and a space read as one line when a detail, such as an exception
        /// message, is appended directly.
        /// </summary>
        public static string AnimationBlockReadFailed() => "Failed to read the animation block: ";
        public static string AnimationsLoadFailed() => "Failed to load animations: ";
        public static string NodeTreeBuildFailed() => "Failed to build the node tree: ";
        public static string AnimationDecompressionFailed() => "Animation data could not be decompressed.";
        public static string AnimationGltfImportFailed() => "Failed to import the animation glTF: ";
        /// <summary>
        /// A single line feed with no carriage return, on every platform.
        /// </summary>
        public static string NewLine() => "\n";
        public static string AnimationGltfLoadFailed() => "The animation glTF could not be loaded.";
        public static string AnimationGltfNoSourceRoot() => "The animation glTF has no source root.";
        public static string AnimationNodesInstantiateFailed() => "Failed to instantiate the animation nodes.";
        public static string GltfSceneInstantiateFailed() => "Failed to instantiate the glTF scene.";
        /// <summary>
        /// A composite format: string.Format with 7 gives "Node-7".
        /// </summary>
        public static string NodeNameFormat() => "Node-{0}";
        public static string MeshLeaseEmpty() => "Mesh lease has no value.";
        public static string MeshLoadFailed() => "Failed to load mesh: ";
        public static string MaterialLeaseEmpty() => "Material lease has no value.";
        public static string MaterialLoadFailed() => "Failed to load material: ";
        public static string ResourceLoadFailed() => "Failed to load the mesh or material of a model resource.";
        public static string MaterialDescriptionMissing() => "Material description missing, using a default material.";
        public static string UnsupportedJpegChannelCount() => "Unsupported JPEG channel count.";

        // Nodes and model.
        public static string NodePriorityFailed() => "Failed to compute the priority of node ";
        /// <summary>
        /// ErrorPrefix, NodePrefix and the texts that start with a space are pieces for joining:
        /// "Node " + a name + " is already retained." reads as one sentence.
        /// </summary>
        public static string ErrorPrefix() => ": ";
        public static string NodePrefix() => "Node ";
        public static string AlreadyRetained() => " is already retained.";
        public static string ReleasedButNotRetained() => " is released but was not retained.";
        public static string ViewerPositionFailed() => "Failed to compute the viewer position: ";
        public static string BlockedNotRenderable() => " is blocked: it has a render object but is not renderable.";
        /// <summary>
        /// Formatting with 0.5 ends the text in "set to 0.5". CreationPaddingSuffix begins with a
        /// space and ends with a period, so appending it completes the sentence.
        /// </summary>
        public static string RemovalPaddingTooSmallFormat() => "Removal padding must not be less than creation padding; set to {0}";
        public static string CreationPaddingSuffix() => " (the creation padding).";

        // Lit shader warnings.
        public static string NoAlphaCutoffProperty() => " has no alpha cutoff property.";
        /// <summary>
        /// This text and the other "has no ... property" texts start with a space, so they read
        /// after a shader or material name.
        /// </summary>
        public static string NoBaseColorProperty() => " has no base color property.";
        /// <summary>
        /// The two "Setting ..." texts are whole sentences, not fragments.
        /// </summary>
        public static string SettingLitBaseMap() => "Setting the base map of the lit shader.";
        public static string NoBaseMapProperty() => " has no base map property.";
        public static string NoMetallicGlossMapProperty() => " has no metallic gloss map property.";
        public static string NoMetallicProperty() => " has no metallic property.";
        public static string NoSmoothnessProperty() => " has no smoothness property.";
        public static string NoNormalMapProperty() => " has no normal map property.";
        public static string SettingLitEmissionMap() => "Setting the emission map of the lit shader.";
        public static string NoEmissionMapProperty() => " has no emission map property.";
        public static string NoEmissionColorProperty() => " has no emission color property.";
        public static string NoOcclusionMapProperty() => " has no occlusion map property.";

        // Shader, property and keyword names.
        public static string UnlitShader() => "Valsafen/Unlit";
        /// <summary>
        /// All shader names but UrpLitShader share the "Valsafen/" prefix; UrpLitShader names the
        /// Universal Render Pipeline's Lit shader.
        /// </summary>
        public static string UnlitTalvifenShader() => "Valsafen/UnlitTalvifen";
        public static string UnlitI420TintShader() => "Valsafen/Unlit_I420_Tint";
        public static string UnlitI420Shader() => "Valsafen/UnlitI420";
        public static string UnlitI420TalvifenShader() => "Valsafen/UnlitI420Talvifen";
        public static string UnlitNv12Shader() => "Valsafen/UnlitNv12";
        public static string UnlitNv12TalvifenShader() => "Valsafen/UnlitNv12Talvifen";
        public static string UnlitNv12I420TintShader() => "Valsafen/Unlit_NV12_I420_Tint";
        public static string UsdPreviewSurfaceShader() => "Valsafen/UsdPreviewSurface";
        public static string UrpLitShader() => "Universal Render Pipeline/Lit";
        /// <summary>
        /// Material property names follow Unity's leading-underscore convention, while
        /// OcclusionMapKeyword is a shader keyword in uppercase.
        /// </summary>
        public static string CutoffProperty() => "_Cutoff";
        public static string BaseColorProperty() => "_BaseColor";
        public static string BaseMapProperty() => "_BaseMap";
        public static string MetallicGlossMapProperty() => "_MetallicGlossMap";
        public static string MetallicProperty() => "_Metallic";
        public static string SmoothnessProperty() => "_Smoothness";
        public static string BumpMapProperty() => "_BumpMap";
        public static string BumpScaleProperty() => "_BumpScale";
        public static string EmissionMapProperty() => "_EmissionMap";
        public static string EmissionColorProperty() => "_EmissionColor";
        public static string OcclusionMapProperty() => "_OcclusionMap";
        public static string OcclusionStrengthProperty() => "_OcclusionStrength";
        public static string OcclusionMapKeyword() => "_OCCLUSIONMAP";

        // Mesh creation and the mesh data pool.
        public static string WritableMeshCreationError() => "Writable mesh creation failed: ";
        /// <summary>
        /// Like WritableMeshCreationError, this ends in a colon and a space, ready for an error
        /// detail.
        /// </summary>
        public static string BatchMeshCreationError() => "Batch mesh creation failed: ";
        /// <summary>
        /// Formatting with 12 and 40 gives "MeshDataMemoryPool: released 12 arrays of 40".
        /// </summary>
        public static string MeshDataMemoryPoolReleasedFormat() => "MeshDataMemoryPool: released {0} arrays of {1}";
        public static string MeshDataMemoryPoolCleanupFailedFormat() => "MeshDataMemoryPool: cleanup failed: {0}";
        /// <summary>
        /// Each statistics text ends in a line feed, so appending them in turn gives one line per
        /// figure.
        /// </summary>
        public static string MeshDataMemoryPoolStatisticsTitle() => "MeshDataMemoryPool statistics\n";
        public static string RentCountFormat() => "Rent count: {0}\n";
        /// <summary>
        /// {1:F2} writes the second argument with two decimals: 3 and 37.5 give "Reused: 3
        /// (37.50%)" plus a line feed.
        /// </summary>
        public static string ReusedFormat() => "Reused: {0} ({1:F2}%)\n";
        /// <summary>
        /// The same text that ReusedFormat gives for 0 and 0, written out so that no percentage has
        /// to be computed.
        /// </summary>
        public static string ReusedNone() => "Reused: 0 (0.00%)\n";
        public static string CreatedCountFormat() => "Created: {0}\n";
        public static string ReturnedCountFormat() => "Returned: {0}\n";
        public static string TypeCountFormat() => "Types: {0}\n";
        /// <summary>
        /// Two spaces of indentation. Followed by a type name, PoolLabel and PoolTotalUsedFormat
        /// with 8 and 3, a line ends in " pool: total 8, used 3".
        /// </summary>
        public static string Indent() => "  ";
        public static string PoolLabel() => " pool: ";
        public static string PoolTotalUsedFormat() => "total {0}, used {1}";

        // HTTP.
        public static string GetMethod() => "GET";
        public static string MeshRequestEmpty() => "Mesh request returned no data; expected bytes: ";
        /// <summary>
        /// Four arguments, the range start, the range end, the expected count and the received
        /// count: 0, 99, 100 and 60 give "Mesh request 0-99: expected 100 bytes, received 60".
        /// </summary>
        public static string MeshRequestLengthMismatchFormat() => "Mesh request {0}-{1}: expected {2} bytes, received {3}";
        public static string DisposeTimeout() => "WebRequestContext: flushing the statistics timed out on dispose.";
        public static string DisposeFailedFormat() => "WebRequestContext: dispose failed: {0}";
        /// <summary>
        /// A bare type name with no message text around it.
        /// </summary>
        public static string DisposedObjectName() => "WebRequestContext";
        public static string HttpsPrefix() => "https://";
        public static string ThroughputsPath() => "/throughputs";
        /// <summary>
        /// POST, like GET above, is written in uppercase because HTTP method names are
        /// case-sensitive.
        /// </summary>
        public static string PostMethod() => "POST";
        public static string ContentTypeHeader() => "Content-Type";
        /// <summary>
        /// The standard JSON media type, a value for the Content-Type header named above.
        /// </summary>
        public static string JsonContentType() => "application/json";
        public static string UploadFailed() => "Uploading the throughput statistics failed for ";
        /// <summary>
        /// The first argument is placed after "of" and the second after "threw:", each as its text.
        /// </summary>
        public static string UploadThrewFormat() => "Uploading the throughput statistics of {0} threw: {1}";
        /// <summary>
        /// Ends with a space, so the rejected URL can be appended directly.
        /// </summary>
        public static string InvalidUrl() => "Invalid URL: ";
    }
}
