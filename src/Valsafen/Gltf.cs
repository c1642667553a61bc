namespace Valsafen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using global::Valsafen.GLTFast;

    using Unity.Collections;

    using UnityEngine;
    using UnityEngine.Scripting;

    public static class Gltf
    {
        /// <summary>
        /// Instantiates the nodes of a <see cref="GltfImport"/> as GameObjects parented to <paramref name="root"/>.
        /// </summary>
        /// <param name="gltfFile">The glTF file to instantiate.</param>
        /// <param name="root">Parent <see cref="GameObject"/> to place glTF under.</param>
        /// <returns>An <see cref="Task"/> with the result of <see cref="GltfInstantiator"/> containing an array of <see cref="Transform"/>s</returns>
        public static async Task<Transform[]> InstantiateNodes(GltfImport gltfFile, Transform root, CancellationToken ct)
        {
            GltfInstantiator nodeInstantiator = new GltfInstantiator(root);
            // Scene index 0 is passed, so only the first scene of the file is instantiated.
            bool result = await gltfFile.InstantiateSceneAsync(nodeInstantiator, 0, ct);

            // Cancellation noticed after a successful instantiation still returns null, so callers
            // must handle null as well as exceptions.
            if (!result || ct.IsCancellationRequested)
            {
                Debug.LogError(ErrorMessages.Messages.GltfSceneInstantiateFailed());
                return null;
            }

            return nodeInstantiator.nodes;
        }
    }

    /// <summary>
    /// Implementation of a glTF asset InstantiatorBase. This instantiator allows
    /// sparse access to individual Gameobjects instantiated for this glTF.
    /// When completed, and array of nodes are accessible, which allow iterating through each node in this glTF asset.
    /// </summary>
    [Preserve]
    public class GltfInstantiator : IInstantiator
    {
        /// <summary>
        /// Array of usable nodes, indexed by node index, that is populated when the scene ends.
        /// </summary>
        internal Transform[] nodes;

        internal Dictionary<uint, GameObject> nodesByIndex = new Dictionary<uint, GameObject>();
        private Transform rootNode;


        /// <summary>
        /// Initializes a new instance of the <see cref="GltfInstantiator"/> class.
        /// </summary>
        /// <param name="rootNode">Root node to use as parent for newly created <see cref="GameObject"/>s.</param>
        public GltfInstantiator(Transform rootNode)
        {
            this.rootNode = rootNode;
        }

        /// <inheritdoc />
        public void BeginScene(string name, uint[] rootNodeIndices)
        {
        }

        /// <inheritdoc />
        public void EndScene(uint[] rootNodeIndices)
        {
            // The array is sized by node count and filled only for indices below that count; an
            // index not present leaves a null slot.
            this.nodes = new Transform[this.nodesByIndex.Count];
            for (uint index = 0; index < this.nodesByIndex.Count; index++)
            {
                if (this.nodesByIndex.ContainsKey(index))
                {
                    this.nodes[index] = this.nodesByIndex[index].transform;
                }
            }
        }

        /// <inheritdoc />
        public void AddAnimation(AnimationClip[] animationClips)
        {
            // Every clip goes onto a single Animation component on the root. An empty array still
            // adds the component, with no clip.
            var animation = this.rootNode.gameObject.AddComponent<Animation>();
            for (int index = 0; index < animationClips.Length; index++)
            {
                var clip = animationClips[index];
                // The legacy Animation component only plays clips marked legacy.
                clip.legacy = true;
                animation.AddClip(clip, clip.name);
                if (index == 0)
                {
                    // The first clip becomes the default clip.
                    animation.clip = clip;
                }
            }
        }

        /// <inheritdoc />
        public void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            GameObject node = new GameObject();
            // Local values are set first, and SetParent with worldPositionStays false keeps them
            // relative to the new parent.
            node.transform.localScale = scale;
            node.transform.localPosition = position;
            node.transform.localRotation = rotation;

            // The node is registered before parenting so later children can look it up.
            this.nodesByIndex[nodeIndex] = node;

            if (parentIndex != null)
            {
                // The parent must already have been created, otherwise the dictionary lookup
                // throws KeyNotFoundException.
                node.transform.SetParent(this.nodesByIndex[((uint)parentIndex)].transform, false);
            }
            else
            {
                node.transform.SetParent(this.rootNode.transform, false);
            }
        }

        /// <inheritdoc />
        public void SetNodeName(uint nodeIndex, string name)
        {
            // A null name falls back to a formatted name built from the node index.
            this.nodesByIndex[nodeIndex].name = name ?? string.Format(ErrorMessages.Messages.NodeNameFormat(), nodeIndex);
        }

        /// <inheritdoc />
        public void AddPrimitive(
            uint nodeIndex,
            string meshName,
            MeshResult meshResult,
            uint[] joints = null,
            uint? rootJoint = null,
            float[] morphTargetWeights = null,
            int meshNumeration = 0)
        {
        }

        /// <inheritdoc />
        public void AddPrimitiveInstanced(
            uint nodeIndex,
            string meshName,
            MeshResult meshResult,
            uint instanceCount,
            NativeArray<Vector3>? positions,
            NativeArray<Quaternion>? rotations,
            NativeArray<Vector3>? scales,
            int meshNumeration = 0)
        {
        }

        /// <inheritdoc />
        public void AddCamera(uint nodeIndex, uint cameraIndex)
        {
        }

        /// <inheritdoc />
        public void AddLightPunctual(uint nodeIndex, uint lightIndex)
        {
        }
    }
}
