using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using App.Materials;
using ModelServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using C = Polygon.Shaders.PolygonValsaFenShaderConstants;

namespace Valsafen.Tests
{
    // Materials of streamed nodes: Bootstrap's templates and built-in shaders, MaterialApplier's property names,
    // and the textures decoded through the KTX2 and JPEG stand-ins; ScenePreview's draws.
    [Collection("Player")]
    public class MaterialTests
    {
        // 16x8 baseline JPEG (4:4:4): left 8x8 block RGB (200, 40, 40), right block (40, 80, 200).
        static readonly byte[] Jpeg = File.ReadAllBytes(DataFile("albedo.jpg"));
        /// <summary>
        /// Sixteen bytes, one 2×2 level of four bytes per pixel, which the tests expect back
        /// unchanged in the emissive texture.
        /// </summary>
        static readonly byte[] EmissivePixels = { 10, 20, 30, 255, 40, 50, 60, 128, 70, 80, 90, 0, 255, 254, 253, 252 };

        /// <summary>
        /// CallerFilePath gives this source file's path, so the data folder is found next to the
        /// source file whatever the working directory is.
        /// </summary>
        static string DataFile(string name, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "Data", name);

        // A KTX2 file of one level: identifier, header, index (no DFD, KVD, SGD), level index, the level's bytes.
        static byte[] Ktx2(uint vkFormat, int width, int height, byte[] level)
        {
            // BinaryWriter writes little-endian, which is the byte order of KTX2 files.
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                w.Write(new byte[] { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A });
                foreach (var v in new[] { vkFormat, 1u, (uint)width, (uint)height, 0u, 0u, 1u, 1u, 0u, 0u, 0u, 0u, 0u }) w.Write(v);
                // The level starts at byte 104: the 12 identifier bytes, thirteen 4-byte fields
                // and five 8-byte fields. The level's length is written both as its byte length
                // and as its uncompressed length.
                foreach (var v in new[] { 0L, 0L, 104L, level.Length, level.Length }) w.Write(v);
                w.Write(level);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Names the values x, y, z and w in order, so V(2, 3) gives {"x": 2, "y": 3}; at most four
        /// values.
        /// </summary>
        static JObject V(params float[] c) => new JObject(c.Select((v, i) => new JProperty("xyzw"[i].ToString(), v)));

        // Albedo (0.5, 0.25, 1, 0.75), metalness 0.3, roughness 0.6, albedo UV scale (2, 3) and offset (0.1, 0.2).
        static JObject Values(int albedoMap = -1, int emissiveMap = -1, int alphaMode = 0) => new JObject
        {
            ["albedo"] = V(0.5f, 0.25f, 1, 0.75f), ["metalness"] = 0.3f, ["roughness"] = 0.6f,
            ["albedoUvScale"] = V(2, 3), ["albedoUvOffset"] = V(0.1f, 0.2f),
            ["albedoMap"] = albedoMap, ["emissiveMap"] = emissiveMap, ["alphaMode"] = alphaMode,
        };

        // Pixels of a texture made unreadable by Apply (what the GPU holds), read from the stand-in's storage.
        static byte[] Pixels(Texture texture) => (byte[])typeof(Texture2D).GetField("m_Pixels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(texture);

        // Streams the sample model (nodes "0" and "1", one LOD, material "mat0", node "1" on "mat1" if given) from the
        // ModelServer with these templates until both nodes are built; returns their renderers' materials.
        static Material[] Load(Func<ContainerWriter, JObject> mat0, Material template, Material transparent, Func<ContainerWriter, JObject> mat1 = null)
        {
            // Each call has its own folder and server, so parallel or repeated loads do not share
            // files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "materials-" + Guid.NewGuid())).FullName;
            var writer = ContainerWriter.SampleModel("hash", grandchildren: 0, lods: 1);
            // The material factories receive the writer so that they can add texture blocks and
            // use the indices those calls return.
            writer.Json["materials"]["mat0"] = mat0(writer);
            if (mat1 != null)
            {
                writer.Json["materials"]["mat1"] = mat1(writer);
                // Only node "1" is switched to "mat1"; node "0" keeps "mat0".
                writer.Json["children"][1]["material"] = new JArray("mat1");
            }
            File.WriteAllBytes(Path.Combine(folder, "model.xrg"), writer.ToArray());
            using var server = new StaticFileServer(folder);
            using var cancellation = new CancellationTokenSource();
            try
            {
                var controller = new StreamControllerImplementation(new StreamControllerImplementation.StreamControllerInitOptions(), default, null);
                var camera = new GameObject("viewer").AddComponent<Camera>();
                // The camera is far back on -Z, looking at the model, which is enough for the
                // controller to build both top nodes.
                camera.transform.position = new Vector3(1, 0.5f, -50);
                var model = new ModelImplementation(server.BaseUrl + "model.xrg", "hash", template, transparent, default, new StreamingModelRuntimeOptions(), CancellationToken.None)
                {
                    GeometryTransform = new GameObject("model").transform,
                };
                var models = new HashSet<ModelImplementation> { model };
                List<StreamNode> built = null;
                Assert.True(Player.FramesUntil(() =>
                {
                    controller.Update(models, camera, cancellation.Token, false);
                    built = model.GetRootNode()?.RenderChildren.Where(n => n.HasRenderObject()).ToList();
                    // Keeps updating until exactly the two top nodes have render objects.
                    return built?.Count == 2;
                }));
                // Ordering by name makes index 0 the material of node "0" and index 1 that of node
                // "1".
                return built.OrderBy(n => n.Name).Select(n => n.RenderObject.GetComponent<MeshRenderer>().sharedMaterial).ToArray();
            }
            finally
            {
                // Cancelling stops any further streaming work before the folder is deleted.
                cancellation.Cancel();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The albedo is declared 16×8 and the emissive 2×2; the texture indices returned by
        /// AddTexture go into the material's map fields.
        /// </summary>
        static Func<ContainerWriter, JObject> Textured(byte[] albedo, byte[] emissive) => w =>
            Values(w.AddTexture("albedo.jpg", albedo, 16, 8), w.AddTexture("emissive.ktx2", emissive, 2, 2));

        [Fact]
        public void JpegAlbedoAndKtx2Emissive_ReachTheCopiedTemplate_UnderItsShadersNames()
        {
            Player.Run(() =>
            {
                var template = new Material(Shader.Find(C.valsafenUnlitName)) { name = "standard" };
                var material = Load(Textured(Jpeg, Ktx2(43, 2, 2, EmissivePixels)), template, null)[0];

                // The node gets a copy of the template that keeps its name and shader, and the
                // template itself gains no color property.
                Assert.NotSame(template, material);
                Assert.Equal("standard", material.name);
                Assert.Same(template.shader, material.shader);
                Assert.False(template.HasProperty(C.valsafenUnlitTALVIFENColorName));

                var albedo = (Texture2D)material.GetTexture(C.valsafenUnlitTALVIFENTexName);
                Assert.Equal((16, 8, TextureFormat.RGB24), (albedo.width, albedo.height, albedo.format));
                var pixels = Pixels(albedo);
                foreach (var (at, rgb) in new[] { (0, new[] { 200, 40, 40 }), (7 * 16 + 8, new[] { 40, 80, 200 }) })
                    for (int c = 0; c < 3; c++)
                        Assert.InRange(pixels[3 * at + c], rgb[c] - 2, rgb[c] + 2);

                var emissive = (Texture2D)material.GetTexture(C.valsafenUnlitTALVIFENEmissiveTexName);
                Assert.Equal((2, 2, TextureFormat.RGBA32), (emissive.width, emissive.height, emissive.format));
                Assert.Equal(EmissivePixels, Pixels(emissive));

                Assert.Equal(new Vector4(0.5f, 0.25f, 1, 0.75f), material.GetVector(C.valsafenUnlitTALVIFENColorName));
                // Roughness goes in y and metalness in z, with x and w at 0.
                Assert.Equal(new Vector4(0, 0.6f, 0.3f, 0), material.GetVector(C.valsafenUnlitTALVIFENVectorMetalnessName));
                // The albedo UV scale and offset are packed into one vector as (scale x, scale y,
                // offset x, offset y).
                Assert.Equal(new Vector4(2, 3, 0.1f, 0.2f), material.GetVector(C.valsafenUnlitTALVIFENColorUvTransformName));
            });
        }

        [Fact]
        public void LitTemplate_GetsTexturesAndValues_UnderTheLitNames()
        {
            Player.Run(() =>
            {
                // A lit material has its shader's properties; the metallic-gloss map is left out here.
                var template = new Material(Shader.Find(C.litShaderName));
                // The properties are set so that the material has them; the applier fills only
                // what the shader has, and the metallic-gloss map is left unset here.
                foreach (var name in new[] { C.litAlphaCutoffName, C.litMetallicName, C.litSmoothnessName }) template.SetFloat(name, 0);
                foreach (var name in new[] { C.litColorName, C.litEmissionColorName }) template.SetColor(name, Color.white);
                foreach (var name in new[] { C.litMainTextureName, C.litEmissionTextureName }) template.SetTexture(name, null);
                var material = Load(Textured(Jpeg, Ktx2(37, 2, 2, EmissivePixels)), template, null)[0];

                // The lit color is the albedo converted with .gamma.
                Assert.Equal(new Color(0.5f, 0.25f, 1, 0.75f).gamma, material.GetColor(C.litColorName));
                Assert.Equal(0.3f, material.GetFloat(C.litMetallicName));
                // Smoothness is 1 minus the roughness of 0.6, compared to five decimal places.
                Assert.Equal(0.4f, material.GetFloat(C.litSmoothnessName), 5);
                Assert.Equal(0.5f, material.GetFloat(C.litAlphaCutoffName));
                Assert.Equal(16, material.GetTexture(C.litMainTextureName).width);
                // The same scale and offset go into the main texture's _ST vector.
                Assert.Equal(new Vector4(2, 3, 0.1f, 0.2f), material.GetVector(C.litMainTextureName + "_ST"));
                Assert.Equal(EmissivePixels, Pixels(material.GetTexture(C.litEmissionTextureName)));
                // An emissive texture turns on the emission keyword.
                Assert.True(material.IsKeywordEnabled(C.usdPreviewSurfaceEmissionKeyword));
            });
        }

        [Fact]
        public void NonOpaque_CopiesTheTransparentTemplate_AndWithoutTemplateABuiltinShaderIsUsed()
        {
            Player.Run(() =>
            {
                var transparent = new Material(Shader.Find(C.usdPreviewSurfaceShaderName)) { name = "transparent" };
                // Without an opaque template, node "0" uses a built-in unlit shader; node "1" uses
                // alpha mode BLEND and so gets the transparent template.
                var materials = Load(w => Values(), null, transparent, w => Values(alphaMode: AlphaMode.BLEND));

                Assert.Equal(BuiltinMaterials.unlitShader, materials[0].shader.name);
                Assert.Equal(new Vector4(0.5f, 0.25f, 1, 0.75f), materials[0].GetVector(C.valsafenUnlitTALVIFENColorName));
                Assert.Equal("transparent", materials[1].name);
                Assert.Same(transparent.shader, materials[1].shader);
                // The transparent template is copied, not shared: same name and shader, different
                // object.
                Assert.NotSame(transparent, materials[1]);
            });
        }

        [Fact]
        public void UnsupportedKtx2AndCorruptJpeg_LeaveTheTextureSlotsEmpty_TheMaterialIsStillBuilt()
        {
            Player.Run(() =>
            {
                var errors = new List<string>();
                Action<LogType, string> record = (type, text) => { if (type == LogType.Error) errors.Add(text); };
                Debug.StandInLogged += record;
                Material material;
                try
                {
                    // VK_FORMAT_R32G32B32A32_SFLOAT (109); a JPEG whose data after the SOI marker is not JPEG.
                    var corrupt = Jpeg.Take(2).Concat(Enumerable.Repeat((byte)0x5A, 64)).ToArray();
                    // Neither template is given, so the material is built on the built-in shader.
                    material = Load(Textured(corrupt, Ktx2(109, 1, 1, new byte[16])), null, null)[0];
                }
                finally
                {
                    Debug.StandInLogged -= record;
                }

                // The unsupported KTX2 format is reported as an error containing
                // "UnsupportedFormat".
                Assert.Contains("UnsupportedFormat", errors);
                // A texture that fails to decode is never set, so the material does not even have
                // those properties, while the color is still applied.
                Assert.False(material.HasProperty(C.valsafenUnlitTALVIFENTexName));
                Assert.False(material.HasProperty(C.valsafenUnlitTALVIFENEmissiveTexName));
                Assert.Equal(new Vector4(0.5f, 0.25f, 1, 0.75f), material.GetVector(C.valsafenUnlitTALVIFENColorName));
            });
        }

        [Theory]
        [InlineData(1, 8)]
        [InlineData(5, 2)]
        public void ScenePreview_DrawsEachMeshNode_AtTheQualityLevelCappedByItsLods(int quality, int triangles)
        {
            Player.Run(() =>
            {
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "preview-" + Guid.NewGuid())).FullName;
                // Three LODs of 32, 8 and 2 triangles per node.
                File.WriteAllBytes(Path.Combine(folder, "model.xrg"), ContainerWriter.SampleModel("hash", lods: 3).ToArray());
                using var server = new StaticFileServer(folder);
                var transform = new GameObject("preview").transform;
                transform.position = new Vector3(1, 2, 3);
                // The preview is placed at (1, 2, 3), so the expected draw matrix differs from the
                // identity.
                var preview = new ScenePreview(server.BaseUrl + "model.xrg", "hash", transform, quality, CancellationToken.None);
                try
                {
                    List<Graphics.DrawnMesh> drawn = null;
                    Player.Frame(); // clears what earlier frames drew
                    Assert.True(Player.FramesUntil(() =>
                    {
                        preview.Draw();
                        // The drawn list is read under its lock because draws may be recorded from
                        // other threads.
                        lock (Graphics.StandInDrawn) drawn = Graphics.StandInDrawn.ToList();
                        return drawn.Count > 0;
                    }));

                    // Nodes "0" and "1" (LODs of 32, 8, 2 triangles); their children are not drawn.
                    Assert.Equal(2, drawn.Count);
                    // Quality 1 draws the 8-triangle LOD and quality 5 the 2-triangle one, the
                    // coarsest of the three.
                    Assert.All(drawn, d => Assert.Equal(triangles, d.mesh.triangles.Length / 3));
                    Assert.All(drawn, d => Assert.Equal(transform.localToWorldMatrix, d.matrix));
                    Assert.All(drawn, d => Assert.Equal(BuiltinMaterials.unlitShader, d.material.shader.name));
                }
                finally
                {
                    // Disposed inside Player.Run so that the preview is released on the main
                    // thread before its folder is deleted.
                    preview.Dispose();
                    Directory.Delete(folder, true);
                }
            });
        }
    }
}
