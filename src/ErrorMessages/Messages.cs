namespace ErrorMessages
{
    // The texts, names and format strings the package uses, one method each.
    internal static class Messages
    {
        // File format (see README: the container format).
        public static string M() => "";
        public static string Er() => "model.json";
        public static string ES() => "animations.glb";
        public static string ad() => ".xrgm";
        public static string aE() => "_geometry";
        public static string ae() => "_material";
        public static string Ce() => ".jpg";
        public static string CF() => ".ktx2";
        public static string Cc() => "ktx";
        public static string CD() => "ktx2";
        public static string Cd() => "jpg";
        public static string CE() => "jpeg";
        public static string Cf() => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public static string CG() => "x2";
        public static string Cg() => "EnsureMainThread: called from a thread other than the main thread.";

        // Model loading.
        public static string Eq() => "Requested geometry index is not valid for this node.";
        public static string ER() => "Failed to load the meshes of one or more nodes.";
        public static string Es() => "Failed to read the animation block: ";
        public static string ET() => "Failed to load animations: ";
        public static string Et() => "Failed to build the node tree: ";
        public static string EU() => "Animation data could not be decompressed.";
        public static string Eu() => "Failed to import the animation glTF: ";
        public static string y() => "\n";
        public static string EV() => "The animation glTF could not be loaded.";
        public static string Ev() => "The animation glTF has no source root.";
        public static string EW() => "Failed to instantiate the animation nodes.";
        public static string Ej() => "Failed to instantiate the glTF scene.";
        public static string EK() => "Node-{0}";
        public static string El() => "Mesh lease has no value.";
        public static string EM() => "Failed to load mesh: ";
        public static string Em() => "Material lease has no value.";
        public static string EN() => "Failed to load material: ";
        public static string En() => "Failed to load the mesh or material of a model resource.";
        public static string Ep() => "Material description missing, using a default material.";
        public static string EQ() => "Unsupported JPEG channel count.";

        // Nodes and model.
        public static string ab() => "Failed to compute the priority of node ";
        public static string Y() => ": ";
        public static string aC() => "Node ";
        public static string ac() => " is already retained.";
        public static string aD() => " is released but was not retained.";
        public static string aa() => "Failed to compute the viewer position: ";
        public static string bW() => " is blocked: it has a render object but is not renderable.";
        public static string s() => "Removal padding must not be less than creation padding; set to {0}";
        public static string T() => " (the creation padding).";

        // Lit shader warnings.
        public static string bD() => " has no alpha cutoff property.";
        public static string bd() => " has no base color property.";
        public static string be() => "Setting the base map of the lit shader.";
        public static string bF() => " has no base map property.";
        public static string bG() => " has no metallic gloss map property.";
        public static string bH() => " has no metallic property.";
        public static string bI() => " has no smoothness property.";
        public static string bj() => " has no normal map property.";
        public static string bk() => "Setting the emission map of the lit shader.";
        public static string bL() => " has no emission map property.";
        public static string bM() => " has no emission color property.";
        public static string bO() => " has no occlusion map property.";

        // Shader, property and keyword names.
        public static string af() => "Valsafen/Unlit";
        public static string aG() => "Valsafen/UnlitTalvifen";
        public static string ai() => "Valsafen/Unlit_I420_Tint";
        public static string ag() => "Valsafen/UnlitI420";
        public static string aH() => "Valsafen/UnlitI420Talvifen";
        public static string ah() => "Valsafen/UnlitNv12";
        public static string aI() => "Valsafen/UnlitNv12Talvifen";
        public static string aJ() => "Valsafen/Unlit_NV12_I420_Tint";
        public static string aF() => "Valsafen/UsdPreviewSurface";
        public static string aj() => "Universal Render Pipeline/Lit";
        public static string bc() => "_Cutoff";
        public static string aL() => "_BaseColor";
        public static string bE() => "_BaseMap";
        public static string bf() => "_MetallicGlossMap";
        public static string bg() => "_Metallic";
        public static string bh() => "_Smoothness";
        public static string bi() => "_BumpMap";
        public static string bJ() => "_BumpScale";
        public static string bK() => "_EmissionMap";
        public static string bl() => "_EmissionColor";
        public static string bm() => "_OcclusionMap";
        public static string bN() => "_OcclusionStrength";
        public static string bn() => "_OCCLUSIONMAP";

        // Mesh creation and the mesh data pool.
        public static string WritableMeshCreationError() => "Writable mesh creation failed: ";
        public static string BatchMeshCreationError() => "Batch mesh creation failed: ";
        public static string message_Release_MeshDataMemoryPool_succeed_format_d_typename() => "MeshDataMemoryPool: released {0} arrays of {1}";
        public static string message_MeshDataMemoryPool_cleanup_failed_format() => "MeshDataMemoryPool: cleanup failed: {0}";
        public static string title_MeshDataMemoryPool_statistic() => "MeshDataMemoryPool statistics\n";
        public static string n_rent_count_n() => "Rent count: {0}\n";
        public static string rate_d_percentage_f2() => "Reused: {0} ({1:F2}%)\n";
        public static string rate_0_api_0() => "Reused: 0 (0.00%)\n";
        public static string n_newAppend_times_count_n() => "Created: {0}\n";
        public static string n_release_times_count_n() => "Returned: {0}\n";
        public static string n_type_count_d_n() => "Types: {0}\n";
        public static string _sFlat() => "  ";
        public static string pool__() => " pool: ";
        public static string flat_backline() => "\n";
        public static string rate_total_d_used_used_d_n() => "total {0}, used {1}";

        // HTTP.
        public static string F_Http_Method() => "GET";
        public static string F_Mesh_Missing_Critical() => "Mesh request returned no data; expected bytes: ";
        public static string F_Mesh_RequestLengthDoesNotMatch() => "Mesh request {0}-{1}: expected {2} bytes, received {3}";
        public static string DisposeTimeout() => "WebRequestContext: flushing the statistics timed out on dispose.";
        public static string DisposeException() => "WebRequestContext: dispose failed: {0}";
        public static string ObjectDisposed() => "WebRequestContext";
        public static string ApiHostPrefix() => "https://";
        public static string ThroughputsPath() => "/throughputs";
        public static string PostMethod() => "POST";
        public static string HeaderKey() => "Content-Type";
        public static string HeaderValue() => "application/json";
        public static string UploadFailed() => "Uploading the throughput statistics failed for ";
        public static string ErrorPrefix() => ": ";
        public static string UploadTaskException() => "Uploading the throughput statistics of {0} threw: {1}";
        public static string UriFormatError() => "Invalid URL: ";
    }
}
