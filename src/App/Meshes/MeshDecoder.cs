using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Meshes
{
    using Valsafen;

    internal class MeshDecoder
    {
        const int BYTE_SIZE = 8;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int Read(ref int bitOffset, int bitCount, byte[] data)
        {
            int byteOffset = bitOffset / BYTE_SIZE;
            int rem = (bitOffset - byteOffset * BYTE_SIZE);
            int end = rem + bitCount;
            int endBytes = (end + 7) / BYTE_SIZE;
            int endShift = BYTE_SIZE * endBytes - end;
            int value = data[byteOffset] & (byte.MaxValue >> rem);
            for (int i = 1; i < endBytes; ++i)
            {
                value = value << BYTE_SIZE;
                value = value | data[byteOffset + i];
            }
            value = value >> endShift;
            bitOffset = bitOffset + bitCount;
            return value;
        }
        
        static ulong Read(byte[] data, ulong dataOffset, ulong length)
        {
            ulong res = 0;
            for (ulong i = 0; i < length; ++i)
            {
                res = res << BYTE_SIZE;
                res += data[dataOffset + i];
            }
            return res;
        }

        internal struct ChunkHeader
        {
            public uint Size;
            public ushort Kind;
            public ushort Version;
        }

        internal enum SectionKind : ushort
        {
            Root = 1,
        }

        internal enum VersionKind : ushort
        {
            Current = 1,
        }

        internal enum ChunkKind : ushort
        {
            Container = 1,
            BoneIndices = 10,
            BoneWeights = 11,
        }

        internal enum FlagKind : ushort
        {
            Enabled = 1,
        }

        static ChunkHeader GetValsafenBoxHeader(byte[] data, ulong offset)
        {
            var header = new ChunkHeader() { Size = (uint)Read(data, offset + 0, 4), Kind = (ushort)Read(data, offset + 4, 2), Version = (ushort)Read(data, offset + 6, 2), };
            return header;
        }

        static float ReadNormalized(ref int bitOffset, int bitCount, byte[] data)
        {
            return ((float)Read(ref bitOffset, bitCount, data)) / ((1 << bitCount) - 1);
        }

        static int ReadInt(ref int bitOffset, byte[] data)
        {
            return Read(ref bitOffset, 16, data);
        }

        static float ReadFloat(ref int bitOffset, byte[] data)
        {
            var bytes = new byte[4];
            for (int i = 0; i < 4; ++i)
            {
                bytes[i] = (byte)Read(ref bitOffset, 8, data);
            }

            return BitConverter.ToSingle(bytes, 0);
        }

        static float ReadByte(ref int bitOffset, byte[] data)
        {
            return ReadNormalized(ref bitOffset, 8, data);
        }

        static float ToSigned(float f)
        {
            if (f >= 0.0f)
            {
                return 1.0f;
            }

            return -1.0f;
        }

        static Vector3 DecodeOctNormal(float x, float y)
        {
            float[] e = new float[] { x * 2.0f - 1.0f, y * 2.0f - 1.0f };
            float v = e[0];
            float v1 = e[1];

            bool negative = Mathf.Abs(e[0]) + Mathf.Abs(e[1]) > 1.0f;

            if (negative)
            {
                v = (1 - Mathf.Abs(e[1])) * ToSigned(e[0]);
                v1 = (1 - Mathf.Abs(e[0])) * ToSigned(e[1]);
            }

            float vz = (1 - Mathf.Abs(v) - Mathf.Abs(v1)) * (negative ? -1 : 1);

            float length = Mathf.Sqrt(v * v + v1 * v1 + vz * vz);

            v /= length;
            v1 /= length;
            vz /= length;

            return new Vector3(-v, v1, vz);
        }

        static void ProcessMesh(byte[] data, ulong dataOffset, ulong length, MeshSourceData xrgContainer, int decodeType, BoundingBox bounds)
        {
            if(data == null || data.Length == 0)
            {
                return;
            }
            
            List<float> vertexPositions = new List<float>();
            List<Vector3> vertexNormals = new List<Vector3>();
            List<List<float>> vertexUvs = new List<List<float>>();
            List<int> indexes = new List<int>();
            List<Color> vertexColors = new List<Color>();
            int vertexCountEstimate = 0;

            int bitOffset = (int)dataOffset * 8;
            int indiceOffset = -1;
            int bitsToRead = (int)(dataOffset + length) * 8;

            BoundingBox b = bounds;
            if (decodeType >= 0)
            {
                float MinX = ReadFloat(ref bitOffset, data);
                float MaxX = ReadFloat(ref bitOffset, data);
                float MinY = ReadFloat(ref bitOffset, data);
                float MaxY = ReadFloat(ref bitOffset, data);
                float MinZ = ReadFloat(ref bitOffset, data);
                float MaxZ = ReadFloat(ref bitOffset, data);
                b = new BoundingBox(MinX, MinY, MinZ, MaxX, MaxY, MaxZ);
            }

            float uvOffsetCenterX = 0;
            float uvOffsetCenterY = 0;
            int numUVLayers = 0;
            List<float> uvLayerOffsets_x = new List<float>();
            List<float> uvLayerOffsets_y = new List<float>();
            List<float> uvLayerScales_x = new List<float>();
            List<float> uvLayerScales_y = new List<float>();
            if(decodeType >= 1 && decodeType < 6)
            {
                uvOffsetCenterX = ReadFloat(ref bitOffset, data);
                float uvScaleX = ReadFloat(ref bitOffset, data);
                uvOffsetCenterY = ReadFloat(ref bitOffset, data);
                float uvScaleY = ReadFloat(ref bitOffset, data);
            }
            else if(decodeType >= 6)
            {
                numUVLayers = ReadInt(ref bitOffset, data);
                for(int i = 0; i < numUVLayers; ++i)
                {
                    uvLayerOffsets_x.Add(ReadFloat(ref bitOffset, data));
                    uvLayerScales_x.Add(ReadFloat(ref bitOffset, data));
                    uvLayerOffsets_y.Add(ReadFloat(ref bitOffset, data));
                    uvLayerScales_y.Add(ReadFloat(ref bitOffset, data));
                }
            }

            int positionOffsetBits = 11;
            int positionScaleBits = 11;
            int positionBits = 11;
            if(decodeType >= 3)
            {
                positionOffsetBits = Read(ref bitOffset, BYTE_SIZE, data);
                positionScaleBits = Read(ref bitOffset, BYTE_SIZE, data);
                positionBits = Read(ref bitOffset, BYTE_SIZE, data);
            }

            float positionOffsetScale = 1.0f/((1 << positionOffsetBits) - 1);
            float positionScaleScale = 1.0f/((1 << positionScaleBits) - 1);
            float positionScale = 1.0f/((1 << positionBits) - 1);

            int uvOffsetBitsX = 11;
            int uvOffsetBitsY = 11;
            if (decodeType >= 6)
            {
                uvOffsetBitsX = Read(ref bitOffset, BYTE_SIZE, data);
                uvOffsetBitsY = Read(ref bitOffset, BYTE_SIZE, data);
            }

            TalvifenMaterial valsafenTalvifenMaterial = null;
            if (decodeType < 4)
            {
                valsafenTalvifenMaterial = new TalvifenMaterial();
                
                valsafenTalvifenMaterial.albedo = new Vector4() { x = ReadByte(ref bitOffset, data), y = ReadByte(ref bitOffset, data), z = ReadByte(ref bitOffset, data), w = ReadByte(ref bitOffset, data), };
                valsafenTalvifenMaterial.albedoMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.albedoUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.emissiveScale = new Vector3() { x = ReadByte(ref bitOffset, data), y = ReadByte(ref bitOffset, data), z = ReadByte(ref bitOffset, data), };
                valsafenTalvifenMaterial.emissiveMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.emissiveUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.metalness = ReadByte(ref bitOffset, data);
                valsafenTalvifenMaterial.roughness = ReadByte(ref bitOffset, data);
                valsafenTalvifenMaterial.metalRoughnessMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.metalRoughnessUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.normalScale = ReadByte(ref bitOffset, data);
                valsafenTalvifenMaterial.normalMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.normalUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.occlusionScale = ReadByte(ref bitOffset, data);
                valsafenTalvifenMaterial.occlusionMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                valsafenTalvifenMaterial.occlusionUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                if(decodeType >= 2)
                {
                    valsafenTalvifenMaterial.lightMap = Read(ref bitOffset, BYTE_SIZE, data);
                    valsafenTalvifenMaterial.lightUvs = Read(ref bitOffset, BYTE_SIZE, data);
                    valsafenTalvifenMaterial.lightMapRGBM = Read(ref bitOffset, BYTE_SIZE, data) > 0 ?  true : false;
                }
                valsafenTalvifenMaterial.alphaMode = (byte)Read(ref bitOffset, BYTE_SIZE, data);
                if (decodeType >= 3)
                {
                    valsafenTalvifenMaterial.doubleSided = Read(ref bitOffset, BYTE_SIZE, data) != 0 ? true : false;
                }
            }

            bool hasColors = false;

            while (bitOffset < bitsToRead)
            {
                int vertPosBitsX = ReadInt(ref bitOffset, data);
                int vertPosBitsY = ReadInt(ref bitOffset, data);
                int vertPosBitsZ = ReadInt(ref bitOffset, data);

                vertexPositions.Add(b.minX + vertPosBitsX * positionOffsetScale * (b.maxX - b.minX));
                vertexPositions.Add(b.minY + vertPosBitsY * positionScaleScale * (b.maxY - b.minY));
                vertexPositions.Add(b.minZ + vertPosBitsZ * positionScale * (b.maxZ - b.minZ));

                float normX = ReadByte(ref bitOffset, data);
                float normY = ReadByte(ref bitOffset, data);
                vertexNormals.Add(DecodeOctNormal(normX, normY));

                if (decodeType < 6)
                {
                    numUVLayers = ReadInt(ref bitOffset, data);
                }

                while (vertexUvs.Count < numUVLayers)
                {
                    vertexUvs.Add(new List<float>());
                }

                List<int> offsX = new List<int>();
                List<int> offsY = new List<int>();

                for (int i = 0; i < numUVLayers; ++i)
                {
                    if (decodeType < 1)
                    {
                        offsX.Add(ReadInt(ref bitOffset, data));
                        offsY.Add(ReadInt(ref bitOffset, data));
                    }
                    else
                    {
                        offsX.Add(Read(ref bitOffset, 24, data));
                        offsY.Add(Read(ref bitOffset, 24, data));
                    }
                }

                int vertexCount = Read(ref bitOffset, 16, data);
                int indexCount = Read(ref bitOffset, 16, data);
                bool vertexHasColors = false;
                if (decodeType >= 5)
                {
                    hasColors = Read(ref bitOffset, BYTE_SIZE, data) > 0 ? true : false;
                    if (hasColors)
                    {
                        vertexHasColors = Read(ref bitOffset, BYTE_SIZE, data) >= 4;
                        var red = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var green = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var blue = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var alpha = vertexHasColors ? ReadNormalized(ref bitOffset, BYTE_SIZE, data) : 1.0f;
                        vertexColors.Add(new Color(red, green, blue, alpha));
                    }
                }

                if(decodeType >= 6)
                {
                    for(int i = 0; i < numUVLayers; ++i)
                    {
                        vertexUvs[i].Add(uvLayerOffsets_x[i] + (offsX[i] + 0.5f) / ((1 << uvOffsetBitsX) - 1));
                        vertexUvs[i].Add(uvLayerOffsets_y[i] + (offsY[i] + 0.5f) / ((1 << uvOffsetBitsY) - 1));
                    }
                }
                else
                {
                    for (int i = 0; i < numUVLayers; ++i)
                    {
                        vertexUvs[i].Add(uvOffsetCenterX + (offsX[i] + 0.5f) / ((1 << uvOffsetBitsX) - 1));
                        vertexUvs[i].Add(uvOffsetCenterY + (offsY[i] + 0.5f) / ((1 << uvOffsetBitsY) - 1));
                    }
                }                

                vertexCountEstimate += 2;

                for (int i = 1; i < vertexCount; ++i)
                {
                    int nextVertPosBitsX = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                    vertPosBitsX = nextVertPosBitsX == 128 ? ReadInt(ref bitOffset, data) : vertPosBitsX + nextVertPosBitsX;

                    int nextVertPosBitsY = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                    vertPosBitsY = nextVertPosBitsY == 128 ? ReadInt(ref bitOffset, data) : vertPosBitsY + nextVertPosBitsY;

                    int nextVertPosBitsZ = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                    vertPosBitsZ = nextVertPosBitsZ == 128 ? ReadInt(ref bitOffset, data) : vertPosBitsZ + nextVertPosBitsZ;

                    normX = ReadByte(ref bitOffset, data);
                    normY = ReadByte(ref bitOffset, data);
                    vertexNormals.Add(DecodeOctNormal(normX, normY));

                    for (int j = 0; j < numUVLayers; ++j)
                    {
                        int nextOffsX = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                        if (nextOffsX == 128)
                        {
                            offsX[j] = Read(ref bitOffset, decodeType < 1 ? 16 : 24, data);
                        }
                        else
                        {
                            offsX[j] = offsX[j] + nextOffsX;
                        }

                        int nextOffsY = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                        if (nextOffsY == 128)
                        {
                            offsY[j] = Read(ref bitOffset, decodeType < 1 ? 16 : 24, data);
                        }
                        else
                        {
                            offsY[j] = offsY[j] + nextOffsY;
                        }
                    }

                    vertexPositions.Add(b.minX + vertPosBitsX * positionOffsetScale * (b.maxX - b.minX));
                    vertexPositions.Add(b.minY + vertPosBitsY * positionScaleScale * (b.maxY - b.minY));
                    vertexPositions.Add(b.minZ + vertPosBitsZ * positionScale * (b.maxZ - b.minZ));

                    if (decodeType >= 5 && hasColors)
                    {
                        var red = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var green = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var blue = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var alpha = vertexHasColors ? ReadNormalized(ref bitOffset, BYTE_SIZE, data) : 1.0f;
                        vertexColors.Add(new Color(red, green, blue, alpha));
                    }

                    if(decodeType >= 6)
                    {
                        for (int j = 0; j < numUVLayers; ++j)
                        {
                            vertexUvs[j].Add(uvLayerOffsets_x[j] + (offsX[j] + 0.5f) / ((1 << uvOffsetBitsX) - 1));
                            vertexUvs[j].Add(uvLayerOffsets_y[j] + (offsY[j] + 0.5f) / ((1 << uvOffsetBitsY) - 1));
                        }
                    }
                    else
                    {
                        for (int j = 0; j < numUVLayers; ++j)
                        {
                            vertexUvs[j].Add(uvOffsetCenterX + (offsX[j] + 0.5f) / ((1 << uvOffsetBitsX) - 1));
                            vertexUvs[j].Add(uvOffsetCenterY + (offsY[j] + 0.5f) / ((1 << uvOffsetBitsY) - 1));
                        }
                    }

                    vertexCountEstimate += 2;
                }
                
                for (int i = 0; i < indexCount * 3; ++i)
                {
                    if (Read(ref bitOffset, 1, data) == 0)
                    {
                        indiceOffset += 1;
                        indexes.Add(indiceOffset);
                    }
                    else
                    {
                        int context = Read(ref bitOffset, 2, data);
                        if (context == 0)
                        {
                            indexes.Add(indexes[indexes.Count - 1]);
                        }
                        else if (context == 1)
                        {
                            indexes.Add(indexes[indexes.Count - 2]);
                        }
                        else if (context == 2)
                        {
                            indexes.Add(indexes[indexes.Count - 3]);
                        }
                        else
                        {
                            int dif = Read(ref bitOffset, 5, data);
                            if (dif >= 31)
                            {
                                int adt = Read(ref bitOffset, 16, data);
                                indexes.Add(indiceOffset - adt);
                            }
                            else
                            {
                                indexes.Add(indiceOffset - dif);
                            }
                        }
                    }
                }
                if (bitOffset % BYTE_SIZE != 0)
                {
                    bitOffset += (BYTE_SIZE - (bitOffset % BYTE_SIZE));
                }
            }
            
            for(int i =0; i < indexes.Count; i+=3)
            {
                int tmp = indexes[i];
                indexes[i] = indexes[i+1];
                indexes[i+1] = tmp;
            }

            xrgContainer.Material = valsafenTalvifenMaterial;
            xrgContainer.Triangles = indexes.ToArray();
            xrgContainer.Normals = vertexNormals.ToArray();
            xrgContainer.Bounds = b;

            xrgContainer.Vertices = new Vector3[vertexPositions.Count / 3];
            for(int i = 0; i < xrgContainer.Vertices.Length; ++i)
            {
                xrgContainer.Vertices[i].x = -vertexPositions[3 * i];
                xrgContainer.Vertices[i].y = vertexPositions[3 * i + 1];
                xrgContainer.Vertices[i].z = vertexPositions[3 * i + 2];
            }

            xrgContainer.UvChannels = new List<Vector2[]>();
            for (int layer = 0; layer < vertexUvs.Count; ++layer)
            {
                Vector2[] layerUvs = new Vector2[vertexUvs[layer].Count / 2];
                for (int i = 0; i < layerUvs.Length; ++i)
                {
                    layerUvs[i].x = vertexUvs[layer][2 * i];
                    layerUvs[i].y = vertexUvs[layer][2 * i + 1];
                }
                xrgContainer.UvChannels.Add(layerUvs);
            }

            xrgContainer.VertexColors = vertexColors.Count > 0 ? vertexColors.ToArray() : null;
        }
        
        static void ProcessBonesBox(byte[] data, ulong dataOffset, MeshSourceData xrgContainer)
        {
            ChunkHeader header = GetValsafenBoxHeader(data, dataOffset);
            if (header.Kind != (ushort)ChunkKind.BoneIndices || header.Size <= 8 || header.Version != 1)
            {
                return;
            }
            if(xrgContainer.BoneWeights == null)
            {
                xrgContainer.BoneWeights = new List<BoneWeight>(xrgContainer.Vertices == null ? 0 : xrgContainer.Vertices.Length);
            }
            ulong bufferOffset = 8;
            int numVert = 0;
            ulong indexCntType = data[dataOffset + bufferOffset];
            ++bufferOffset;
            ulong countCntType = data[dataOffset + bufferOffset];
            ++bufferOffset;

            while(bufferOffset < header.Size)
            {
                var b0 = Read(data, dataOffset + bufferOffset, indexCntType);
                var b1 = Read(data, dataOffset + bufferOffset + indexCntType, indexCntType);
                var b2 = Read(data, dataOffset + bufferOffset + 2 * indexCntType, indexCntType);
                var b3 = Read(data, dataOffset + bufferOffset + 3 * indexCntType, indexCntType);
                int count = (int)Read(data, dataOffset + bufferOffset + 4 * indexCntType, countCntType);
                bufferOffset = bufferOffset + 4 * indexCntType + countCntType;
                for (int i = 0; i < count; ++i)
                {
                    if (numVert < xrgContainer.BoneWeights.Count)
                    {
                        var temp = xrgContainer.BoneWeights[numVert];
                        temp.boneIndex0 = (int)b0;
                        temp.boneIndex1 = (int)b1;
                        temp.boneIndex2 = (int)b2;
                        temp.boneIndex3 = (int)b3;
                        xrgContainer.BoneWeights[numVert] = temp;
                    }
                    else
                    {
                        xrgContainer.BoneWeights.Add(new BoneWeight() { boneIndex0 = (int)b0, boneIndex1 = (int)b1, boneIndex2 = (int)b2, boneIndex3 = (int)b3,});
                    }

                    ++numVert;
                }
            }
        }

        static void ProcessWeightsBox(byte[] data, ulong dataOffset, MeshSourceData xrgContainer)
        {
            ChunkHeader header = GetValsafenBoxHeader(data, dataOffset);
            if (header.Kind != (ushort)ChunkKind.BoneWeights || header.Size <= 8 || header.Version != 1)
            {
                return;
            }
            ulong bufferOffset = 8;
            int numVert = 0;
            ulong indexCntType = data[dataOffset + bufferOffset];
            ++bufferOffset;
            ulong countCntType = data[dataOffset + bufferOffset];
            ++bufferOffset;
            float max = (1 << (BYTE_SIZE * (int)indexCntType)) - 1;
            while (bufferOffset < header.Size)
            {
                var w0 = Read(data, dataOffset + bufferOffset, indexCntType) / max;
                var w1 = Read(data, dataOffset + bufferOffset + indexCntType, indexCntType) / max;
                var w2 = Read(data, dataOffset + bufferOffset + 2 * indexCntType, indexCntType) / max;
                var w3 = Read(data, dataOffset + bufferOffset + 3 * indexCntType, indexCntType) / max;
                int count = (int)Read(data, dataOffset + bufferOffset + 4 * indexCntType, countCntType);
                bufferOffset = bufferOffset + 4 * indexCntType + countCntType;
                for (int i = 0; i < count; ++i)
                {
                    if(numVert < xrgContainer.BoneWeights.Count)
                    {
                        var temp = xrgContainer.BoneWeights[numVert];
                        temp.weight0 = w0;
                        temp.weight1 = w1;
                        temp.weight2 = w2;
                        temp.weight3 = w3;
                        xrgContainer.BoneWeights[numVert] = temp;
                    }
                    else
                    {
                        xrgContainer.BoneWeights.Add(new BoneWeight() { weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3,});
                    }

                    ++numVert;
                }
            }
        }

        static ChunkHeader ProcessBox(byte[] data, ulong dataOffset, MeshSourceData xrgContainer, int decodeType)
        {            
            ChunkHeader header = GetValsafenBoxHeader(data, dataOffset);
            
            if(header.Kind == (ushort)ChunkKind.Container)
            {
                ProcessMesh(data, dataOffset + 8, header.Size - 8, xrgContainer, decodeType, default(BoundingBox));
            }
            else if(header.Kind == (ushort)ChunkKind.BoneIndices)
            {
                ProcessBonesBox(data, dataOffset, xrgContainer);
            }
            else if(header.Kind == (ushort)ChunkKind.BoneWeights)
            {
                ProcessWeightsBox(data, dataOffset, xrgContainer);
            }

            return header;
        }

        public static MeshSourceData DecodeMeshData(byte[] data, BoundingBox bounds)
        {
            int metaBoxOffset = 0;
            var xrgContainer = new MeshSourceData();

            int valsafenVersion = -1;
            string first4Bytes = System.Text.Encoding.ASCII.GetString(data, 0, 4);

            string first5Bytes = System.Text.Encoding.ASCII.GetString(data, 0, 5);
            if (first4Bytes == ValsafenConstants.VALSAFEN_META_BOX_HEADER)
            {
                metaBoxOffset = 32;
                valsafenVersion = 0;
            }
            else if(first5Bytes == ValsafenConstants.VALSAFEN_COMPRESSED_BOX_HEADER)
            {
                metaBoxOffset = 40;
                valsafenVersion = Read(ref metaBoxOffset, BYTE_SIZE, data) * 65536 + Read(ref metaBoxOffset, BYTE_SIZE, data) * 256 + Read(ref metaBoxOffset, BYTE_SIZE, data);
            }

            if(valsafenVersion < 7)
            {
                ProcessMesh(data, (ulong)metaBoxOffset / 8, (ulong)data.Length - ((ulong)metaBoxOffset / 8), xrgContainer, valsafenVersion, bounds);
            }
            else
            {
                ulong offset = (ulong)metaBoxOffset / 8;
                while(offset < (ulong)data.Length)
                {
                    var header = ProcessBox(data, offset, xrgContainer, valsafenVersion);
                    offset += header.Size;
                }
            }

            return xrgContainer;
        }

        public static Task<MeshSourceData> DecodeMeshDataAsync(byte[] data, BoundingBox bounds, CancellationToken cancellationToken = default)
        {
            return App.Materials.ModelLoader.RunOnBackgroundThread<MeshSourceData>(() => DecodeMeshData(data, bounds), cancellationToken);
        }
    }
}
