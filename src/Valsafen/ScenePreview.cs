/*
 * Loads a model from a URL in the background and draws its meshes with Unity's immediate-mode mesh
 * drawing. The constructor picks a lit or unlit shader and starts Init without awaiting it,
 * logging any fault. Init opens the data source, loads the node tree, collects mesh nodes and
 * loads their resources at a detail level capped by qualityLevel. Draw draws nothing until the
 * loaded resource list arrives. Dispose releases the material and resources, and m_Disposed lets a
 * late-finishing Init release what it loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using App.Materials;
using TimeProviders;

namespace Valsafen
{
	public class GlobalMaterialCount
	{
		static public int Count { get; internal set; } = 0;
	}

    /// <summary>
    /// A mesh renderer that draws a streamed model with a single untextured material.
    /// </summary>
    public class ScenePreview : IDisposable
	{
		public string url { get; private set; }
		public string hashCode { get; private set; }
		public int qualityLevel { get; private set; }

		private Transform m_Transform;
		private StreamNode m_RootNode;
		private IDataSource m_DataSource;
		private Material m_Material;
		private	List<ModelResource> m_Resources;
		private bool m_Disposed;
		private static readonly System.Random s_Random = new System.Random();

		private static Color GetRandomColor()
		{
			return new Color((float)s_Random.NextDouble(), (float)s_Random.NextDouble(), (float)s_Random.NextDouble());
		}
		public ScenePreview(string sourceUrl, string hashCode, Transform transform, int qualityLevel, CancellationToken cancellationToken)
		{
			this.url = sourceUrl;
			this.hashCode = hashCode;
			m_Transform = transform;
			this.qualityLevel = qualityLevel;

			Bootstrap.EnsureShaders();

			if (ModelLoader.HasRenderPipeline())
			{
				m_Material = new Material(Shader.Find(BuiltinMaterials.litShader));
			}
			else
			{
				m_Material = new Material(Shader.Find(BuiltinMaterials.unlitShader));
			}

            // Init is not awaited, so the constructor returns before loading finishes; the
            // continuation fires only on fault and logs the exception.
            Init(cancellationToken).ContinueWith(t => Debug.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Descends one level: each node with RenderChildren is replaced by those children, while
        /// leaf nodes stay in the list, so leaves reached early persist through later levels.
        /// </summary>
        private List<StreamNode> GetNodesAtLevel(List<StreamNode> nodes)
		{
			var nodesAtLevel = new List<StreamNode>();

			foreach (var node in nodes)
			{
				if (node.RenderChildren.Count > 0)
				{
					nodesAtLevel.AddRange(node.RenderChildren);
				}
				else
				{
					nodesAtLevel.Add(node);
				}
			}

			return nodesAtLevel;
		}

        /// <summary>
        /// Applies the one-level step levels times, starting from root, and returns just the root
        /// when levels is 0 or less; for example, root with children A and B, where A has A1 and
        /// A2, gives A1, A2, B at level 2.
        /// </summary>
        private List<StreamNode> GetNodesAtLevel(StreamNode root, int levels)
        {
			List<StreamNode> nodesAtLevel = new List<StreamNode>();
			nodesAtLevel.Add(root);
            for (int i = 0; i < levels; i++)
            {
				nodesAtLevel = GetNodesAtLevel(nodesAtLevel);
            }

            return nodesAtLevel;
        }

        private async Task Init(CancellationToken cancellationToken)
		{
			// Releases resources from any earlier load before the list is replaced.
			m_Resources?.ForEach(resource => resource.Dispose());

			this.m_Resources = new List<ModelResource>();

			var materialFlags = new MaterialFlags()
			{
				normals = NormalsMode.OriginalVertexNormals,
			};

			m_DataSource = await DataSourceLoader.CreateDataSourceAsync(this.url, cancellationToken);

			m_RootNode = (await ModelLoader.LoadModelAsync(m_DataSource, new ModelImplementation(m_DataSource, this.hashCode, this.url, cancellationToken), materialFlags, cancellationToken)).Root;

			var meshNodes = new List<StreamNode>();

			ModelLoader.CollectMeshNodes(m_RootNode, meshNodes);

			List<NodeSnapshot> nodesToLoad = new List<NodeSnapshot>();

			foreach (var meshNode in meshNodes)
			{
				// Each mesh node loads at its own maximum LOD or qualityLevel, whichever is lower;
				// a maximum of 4 with qualityLevel 2 loads level 2.
				nodesToLoad.Add(new NodeSnapshot(meshNode, Math.Min(meshNode.GetMaxLod(), qualityLevel)));
			}

            try
			{
				m_Resources = await ModelLoader.LoadNodeResourcesAsync(nodesToLoad, cancellationToken);
				// Dispose may run during the await above and only sees the earlier empty list, so
				// resources that finish loading after disposal are released here.
				if (m_Disposed) m_Resources.ForEach(resource => resource.Dispose());
			}
			catch (Exception)
			{
				// On failure the assignment above never happens, so this releases the list already
				// in place before rethrowing to the logging continuation.
				m_Resources?.ForEach(resource => resource.Dispose());
				throw;
			}
		}

		public void Draw()
		{
			// The layer always resolves to 31 here.
			int renderLayer = -1;
			if (renderLayer == -1)
				renderLayer = 31;

			if (m_Resources != null)
			{
				foreach (ModelResource resource in m_Resources)
				{
					// DrawMesh queues the mesh for the current frame only, so Draw must be called
					// every frame; each resource supplies its own mesh and material through its
					// leases.
					Graphics.DrawMesh(resource.meshLease.GetValue().Mesh, m_Transform.localToWorldMatrix, resource.materialLease.GetValue(), renderLayer);
				}
			}
		}

		public void Dispose()
		{
			// Destruction is deferred in play mode and immediate in the editor, where deferred
			// destruction is not allowed.
			void Destroy(UnityEngine.Object o)
			{
				if (o != null)
				{
					if (Application.isPlaying)
					{
						UnityEngine.Object.Destroy(o);
					}
					else
					{
						UnityEngine.Object.DestroyImmediate(o);
					}
				}
			}

			// Set first so that an Init still in flight disposes the resources it finishes
			// loading.
			m_Disposed = true;
			Destroy(m_Material);
			m_Resources?.ForEach(resource => resource.Dispose());
		}
	}
}
