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
		private StreamNode m_MeshReferences;
		private IDataSource m_DataSource;
		private Material m_Material;
		private	List<ModelResource> m_Meshes;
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

            Init(cancellationToken).ContinueWith(t => Debug.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        private List<StreamNode> GetMeshesAtLevel(List<StreamNode> meshes)
		{
			var meshesAtLevel = new List<StreamNode>();

			foreach (var nestedMesh in meshes)
			{
				if (nestedMesh.RenderChildren.Count > 0)
				{
					meshesAtLevel.AddRange(nestedMesh.RenderChildren);
				}
				else
				{
					meshesAtLevel.Add(nestedMesh);
				}
			}

			return meshesAtLevel;
		}

        private List<StreamNode> GetMeshesAtLevel(StreamNode initial, int levels)
        {
			List<StreamNode> allMeshesAtRequestedLevel = new List<StreamNode>();
			allMeshesAtRequestedLevel.Add(initial);
            for (int i = 0; i < levels; i++)
            {
				allMeshesAtRequestedLevel = GetMeshesAtLevel(allMeshesAtRequestedLevel);
            }

            return allMeshesAtRequestedLevel;
        }

        private async Task Init(CancellationToken cancellationToken)
		{
			m_Meshes?.ForEach(mesh => mesh.Dispose());

			this.m_Meshes = new List<ModelResource>();

			var materialFlags = new MaterialFlags()
			{
				normals = NormalsMode.OriginalVertexNormals,
			};

			m_DataSource = await DataSourceLoader.CreateDataSourceAsync(this.url, cancellationToken);

			m_MeshReferences = (await ModelLoader.LoadModelAsync(m_DataSource, new ModelImplementation(m_DataSource, this.hashCode, this.url, cancellationToken), materialFlags, cancellationToken)).Root;

			var baseMeshes = new List<StreamNode>();

			ModelLoader.CollectMeshNodes(m_MeshReferences, baseMeshes);

			List<NodeSnapshot> subMeshes = new List<NodeSnapshot>();

			foreach (var baseMesh in baseMeshes)
			{
				subMeshes.Add(new NodeSnapshot(baseMesh, Math.Min(baseMesh.GetMaxLod(), qualityLevel)));
			}

            try
			{
				var instantiationTasks = await ModelLoader.CollectModelNodesAsync(subMeshes, cancellationToken);

				m_Meshes = instantiationTasks;
				if (m_Disposed) m_Meshes.ForEach(mesh => mesh.Dispose());
			}
			catch (Exception)
			{
				m_Meshes?.ForEach(mesh => mesh.Dispose());
				throw;
			}
		}

		public void Draw()
		{
			int renderLayer = -1;
			if (renderLayer == -1)
				renderLayer = 31;

			if (m_Meshes != null)
			{
				foreach (ModelResource current in m_Meshes)
				{
					Graphics.DrawMesh(current.meshLease.GetValue().Mesh, m_Transform.localToWorldMatrix, current.materialLease.GetValue(), renderLayer);
				}
			}
		}

		public void Dispose()
		{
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

			m_Disposed = true;
			Destroy(m_Material);
			m_Meshes?.ForEach(mesh => mesh.Dispose());
		}
	}
}
