/*
 * Decodes a packed binary mesh buffer into a MeshSourceData holding vertices, normals, triangles,
 * UV layers, optional vertex colours, an optional inline material and bone weights. DecodeMeshData
 * reads an optional header to get a format version. Below version 7 the rest of the buffer is one
 * mesh stream handed to ProcessMesh; from version 7 on it is a run of chunks that ProcessBox
 * dispatches by kind to ProcessMesh, ProcessBonesBox or ProcessWeightsBox. Mesh streams are read
 * bit by bit, most significant bit first, through one shared bit offset, while chunk headers and
 * bone data use whole big-endian byte fields. Bone-index chunks create the bone weight list that
 * weight chunks then fill in, so their order in the buffer matters.
 */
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
        /// <summary>
        /// Bits per byte; it converts byte offsets to bit offsets and is also the width of every
        /// one-byte field.
        /// </summary>
        const int BYTE_SIZE = 8;

        /// <summary>
        /// Reads bitCount bits starting at bitOffset, most significant bit first, and advances
        /// bitOffset past them. The first byte is masked to drop the rem bits already consumed, the
        /// following bytes are appended, and then the surplus low bits are shifted off. Example:
        /// bitOffset 6 and bitCount 4 give rem 6, end 10, two bytes and endShift 6, so the result
        /// is the low 2 bits of byte 0 followed by the top 2 bits of byte 1.
        /// </summary>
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
        
        /// <summary>
        /// Reads length whole bytes starting at dataOffset as a big-endian unsigned integer, e.g.
        /// bytes 01 02 give 258; a length of 0 gives 0.
        /// </summary>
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

        /// <summary>
        /// Eight-byte chunk prefix. Size counts the whole chunk including these eight bytes, which
        /// ProcessBox relies on to reach the payload and DecodeMeshData relies on to reach the next
        /// chunk.
        /// </summary>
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

        /// <summary>
        /// Layout at the given byte offset: a 4-byte size, a 2-byte kind and a 2-byte version, all
        /// big-endian.
        /// </summary>
        static ChunkHeader ReadChunkHeader(byte[] data, ulong offset)
        {
            return new ChunkHeader() { Size = (uint)Read(data, offset + 0, 4), Kind = (ushort)Read(data, offset + 4, 2), Version = (ushort)Read(data, offset + 6, 2), };
        }

        /// <summary>
        /// Maps an unsigned bitCount-bit field onto 0..1 by dividing by its maximum, 2^bitCount -
        /// 1; with 8 bits, 255 gives 1.0 and 51 gives 0.2.
        /// </summary>
        static float ReadNormalized(ref int bitOffset, int bitCount, byte[] data)
        {
            return ((float)Read(ref bitOffset, bitCount, data)) / ((1 << bitCount) - 1);
        }

        /// <summary>
        /// Reads an unsigned 16-bit field in the range 0..65535, not a signed value.
        /// </summary>
        static int ReadInt(ref int bitOffset, byte[] data)
        {
            return Read(ref bitOffset, 16, data);
        }

        /// <summary>
        /// Places four consecutive 8-bit fields, which need not be byte-aligned, into the array in
        /// stream order. BitConverter then reinterprets them using the machine byte order.
        /// </summary>
        static float ReadFloat(ref int bitOffset, byte[] data)
        {
            var bytes = new byte[4];
            for (int i = 0; i < 4; ++i)
            {
                bytes[i] = (byte)Read(ref bitOffset, BYTE_SIZE, data);
            }

            return BitConverter.ToSingle(bytes, 0);
        }

        static float ReadNormalizedByte(ref int bitOffset, byte[] data)
        {
            return ReadNormalized(ref bitOffset, BYTE_SIZE, data);
        }

        /// <summary>
        /// Zero counts as positive and maps to 1, so the octahedral fold below never multiplies by
        /// 0.
        /// </summary>
        static float SignNotZero(float f)
        {
            if (f >= 0.0f)
            {
                return 1.0f;
            }

            return -1.0f;
        }

        /// <summary>
        /// Octahedral normal decoding. The two 0..1 inputs are stretched to -1..1, and points
        /// outside the diamond |x| + |y| &lt;= 1 encode the lower hemisphere and are folded back.
        /// The code then rebuilds z as 1 - |x| - |y| with the hemisphere's sign and normalises the
        /// result. Example: (0.5, 0.5) gives (0, 0, 1), and (1, 0.5) gives (1, 0, 0) before x is
        /// negated.
        /// </summary>
        static Vector3 DecodeOctNormal(float x, float y)
        {
            float[] e = new float[] { x * 2.0f - 1.0f, y * 2.0f - 1.0f };
            float nx = e[0];
            float ny = e[1];

            bool negative = Mathf.Abs(e[0]) + Mathf.Abs(e[1]) > 1.0f;

            if (negative)
            {
                nx = (1 - Mathf.Abs(e[1])) * SignNotZero(e[0]);
                ny = (1 - Mathf.Abs(e[0])) * SignNotZero(e[1]);
            }

            float nz = (1 - Mathf.Abs(nx) - Mathf.Abs(ny)) * (negative ? -1 : 1);

            float length = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);

            nx /= length;
            ny /= length;
            nz /= length;

            // X is negated to match the mirrored vertex positions built in ProcessMesh.
            return new Vector3(-nx, ny, nz);
        }

        /// <summary>
        /// Decodes one mesh stream covering bytes dataOffset to dataOffset + length. The version
        /// selects which header fields exist, and bounds is used only when the version is negative,
        /// because version 0 and above read their own box. The body is a sequence of blocks, each a
        /// vertex run followed by its triangles, read until the bit offset reaches the end.
        /// </summary>
        static void ProcessMesh(byte[] data, ulong dataOffset, ulong length, MeshSourceData sourceData, int version, BoundingBox bounds)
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

            // Byte offsets become bit offsets here, and every read below advances this one
            // counter.
            int bitOffset = (int)dataOffset * BYTE_SIZE;
            // Largest vertex index emitted so far across all blocks, so each block's new vertices
            // continue one global numbering.
            int highestIndex = -1;
            int endBitOffset = (int)(dataOffset + length) * BYTE_SIZE;

            BoundingBox b = bounds;
            if (version >= 0)
            {
                float minX = ReadFloat(ref bitOffset, data);
                float maxX = ReadFloat(ref bitOffset, data);
                float minY = ReadFloat(ref bitOffset, data);
                float maxY = ReadFloat(ref bitOffset, data);
                float minZ = ReadFloat(ref bitOffset, data);
                float maxZ = ReadFloat(ref bitOffset, data);
                b = new BoundingBox(minX, minY, minZ, maxX, maxY, maxZ);
            }

            float uvOffsetCenterX = 0;
            float uvOffsetCenterY = 0;
            int numUVLayers = 0;
            List<float> uvLayerOffsets_x = new List<float>();
            List<float> uvLayerOffsets_y = new List<float>();
            List<float> uvLayerScales_x = new List<float>();
            List<float> uvLayerScales_y = new List<float>();
            // Versions 1 to 5 carry one shared UV centre and scale pair, read in this order; only
            // the two centres enter the UV formula below.
            if(version >= 1 && version < 6)
            {
                uvOffsetCenterX = ReadFloat(ref bitOffset, data);
                float uvScaleX = ReadFloat(ref bitOffset, data);
                uvOffsetCenterY = ReadFloat(ref bitOffset, data);
                float uvScaleY = ReadFloat(ref bitOffset, data);
            }
            else if(version >= 6)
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

            int positionBitsX = 11;
            int positionBitsY = 11;
            int positionBitsZ = 11;
            // Older streams use a fixed 11 bits per axis; version 3 adds a per-axis width byte.
            if(version >= 3)
            {
                positionBitsX = Read(ref bitOffset, BYTE_SIZE, data);
                positionBitsY = Read(ref bitOffset, BYTE_SIZE, data);
                positionBitsZ = Read(ref bitOffset, BYTE_SIZE, data);
            }

            // Reciprocal of the largest quantized value, so q * scale spans 0..1; with 11 bits, a
            // value of 2047 reaches the box maximum.
            float positionScaleX = 1.0f/((1 << positionBitsX) - 1);
            float positionScaleY = 1.0f/((1 << positionBitsY) - 1);
            float positionScaleZ = 1.0f/((1 << positionBitsZ) - 1);

            int uvOffsetBitsX = 11;
            int uvOffsetBitsY = 11;
            if (version >= 6)
            {
                uvOffsetBitsX = Read(ref bitOffset, BYTE_SIZE, data);
                uvOffsetBitsY = Read(ref bitOffset, BYTE_SIZE, data);
            }

            TalvifenMaterial material = null;
            // Versions below 4, including the headerless -1, embed a material. Texture and UV-set
            // bytes are stored plus one, so a 0 byte becomes -1.
            if (version < 4)
            {
                material = new TalvifenMaterial();
                
                material.albedo = new Vector4() { x = ReadNormalizedByte(ref bitOffset, data), y = ReadNormalizedByte(ref bitOffset, data), z = ReadNormalizedByte(ref bitOffset, data), w = ReadNormalizedByte(ref bitOffset, data), };
                material.albedoMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.albedoUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.emissiveScale = new Vector3() { x = ReadNormalizedByte(ref bitOffset, data), y = ReadNormalizedByte(ref bitOffset, data), z = ReadNormalizedByte(ref bitOffset, data), };
                material.emissiveMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.emissiveUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.metalness = ReadNormalizedByte(ref bitOffset, data);
                material.roughness = ReadNormalizedByte(ref bitOffset, data);
                material.metalRoughnessMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.metalRoughnessUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.normalScale = ReadNormalizedByte(ref bitOffset, data);
                material.normalMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.normalUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.occlusionScale = ReadNormalizedByte(ref bitOffset, data);
                material.occlusionMap = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                material.occlusionUvs = (Read(ref bitOffset, BYTE_SIZE, data)) - 1;
                // Light map fields are kept as stored, without the minus one applied above.
                if(version >= 2)
                {
                    material.lightMap = Read(ref bitOffset, BYTE_SIZE, data);
                    material.lightUvs = Read(ref bitOffset, BYTE_SIZE, data);
                    material.lightMapRGBM = Read(ref bitOffset, BYTE_SIZE, data) > 0;
                }
                material.alphaMode = (byte)Read(ref bitOffset, BYTE_SIZE, data);
                if (version >= 3)
                {
                    material.doubleSided = Read(ref bitOffset, BYTE_SIZE, data) != 0;
                }
            }

            bool hasColors = false;

            // Each pass decodes one block and ends byte-aligned, so the loop stops once the
            // aligned offset reaches the stream end.
            while (bitOffset < endBitOffset)
            {
                // The first vertex of a block stores absolute 16-bit quantized coordinates, and
                // the later vertices are deltas from these.
                int quantizedX = ReadInt(ref bitOffset, data);
                int quantizedY = ReadInt(ref bitOffset, data);
                int quantizedZ = ReadInt(ref bitOffset, data);

                // Dequantization is min + q / (2^bits - 1) * (max - min); with 11 bits, q of 1024
                // and a range of 0..10, this gives about 5.002.
                vertexPositions.Add(b.minX + quantizedX * positionScaleX * (b.maxX - b.minX));
                vertexPositions.Add(b.minY + quantizedY * positionScaleY * (b.maxY - b.minY));
                vertexPositions.Add(b.minZ + quantizedZ * positionScaleZ * (b.maxZ - b.minZ));

                float normX = ReadNormalizedByte(ref bitOffset, data);
                float normY = ReadNormalizedByte(ref bitOffset, data);
                vertexNormals.Add(DecodeOctNormal(normX, normY));

                // Before version 6 the UV layer count is repeated in every block.
                if (version < 6)
                {
                    numUVLayers = ReadInt(ref bitOffset, data);
                }

                // Grows the per-layer lists to the largest layer count seen so far. Lists are
                // never removed, so a later block with fewer layers leaves the trailing lists
                // shorter.
                while (vertexUvs.Count < numUVLayers)
                {
                    vertexUvs.Add(new List<float>());
                }

                List<int> offsX = new List<int>();
                List<int> offsY = new List<int>();

                // Absolute UV offsets for the first vertex are 16 bits in headerless streams and
                // 24 bits from version 1.
                for (int i = 0; i < numUVLayers; ++i)
                {
                    if (version < 1)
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

                // indexCount counts triangles, since the index loop below reads three entries per
                // unit.
                int vertexCount = Read(ref bitOffset, 16, data);
                int indexCount = Read(ref bitOffset, 16, data);
                bool colorsHaveAlpha = false;
                // From version 5 each block states whether it has colours; a channel count of 4 or
                // more adds alpha, otherwise alpha is 1. The flag stays set for the rest of the
                // block's vertices.
                if (version >= 5)
                {
                    hasColors = Read(ref bitOffset, BYTE_SIZE, data) > 0;
                    if (hasColors)
                    {
                        colorsHaveAlpha = Read(ref bitOffset, BYTE_SIZE, data) >= 4;
                        var red = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var green = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var blue = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var alpha = colorsHaveAlpha ? ReadNormalized(ref bitOffset, BYTE_SIZE, data) : 1.0f;
                        vertexColors.Add(new Color(red, green, blue, alpha));
                    }
                }

                if(version >= 6)
                {
                    for(int i = 0; i < numUVLayers; ++i)
                    {
                        // UV = layer offset + (offset + 0.5) / (2^bits - 1); the half step samples
                        // the middle of a quantization cell, e.g. with 11 bits an offset of 0 adds
                        // about 0.000244.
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

                // For the remaining vertices, each axis stores one byte biased by 127. Bytes
                // 0..254 are deltas -127..127, so byte 130 adds 3. Byte 255 (delta 128) is an
                // escape followed by a new absolute 16-bit value.
                for (int i = 1; i < vertexCount; ++i)
                {
                    int deltaX = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                    quantizedX = deltaX == 128 ? ReadInt(ref bitOffset, data) : quantizedX + deltaX;

                    int deltaY = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                    quantizedY = deltaY == 128 ? ReadInt(ref bitOffset, data) : quantizedY + deltaY;

                    int deltaZ = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                    quantizedZ = deltaZ == 128 ? ReadInt(ref bitOffset, data) : quantizedZ + deltaZ;

                    normX = ReadNormalizedByte(ref bitOffset, data);
                    normY = ReadNormalizedByte(ref bitOffset, data);
                    vertexNormals.Add(DecodeOctNormal(normX, normY));

                    // UV offsets use the same biased-byte deltas, and an escape reads a new
                    // absolute offset of 16 or 24 bits depending on the version.
                    for (int j = 0; j < numUVLayers; ++j)
                    {
                        int uvDeltaX = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                        if (uvDeltaX == 128)
                        {
                            offsX[j] = Read(ref bitOffset, version < 1 ? 16 : 24, data);
                        }
                        else
                        {
                            offsX[j] = offsX[j] + uvDeltaX;
                        }

                        int uvDeltaY = Read(ref bitOffset, BYTE_SIZE, data) - 127;
                        if (uvDeltaY == 128)
                        {
                            offsY[j] = Read(ref bitOffset, version < 1 ? 16 : 24, data);
                        }
                        else
                        {
                            offsY[j] = offsY[j] + uvDeltaY;
                        }
                    }

                    vertexPositions.Add(b.minX + quantizedX * positionScaleX * (b.maxX - b.minX));
                    vertexPositions.Add(b.minY + quantizedY * positionScaleY * (b.maxY - b.minY));
                    vertexPositions.Add(b.minZ + quantizedZ * positionScaleZ * (b.maxZ - b.minZ));

                    // hasColors comes from this block's header, so blocks from version 5 without
                    // colours add none.
                    if (version >= 5 && hasColors)
                    {
                        var red = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var green = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var blue = ReadNormalized(ref bitOffset, BYTE_SIZE, data);
                        var alpha = colorsHaveAlpha ? ReadNormalized(ref bitOffset, BYTE_SIZE, data) : 1.0f;
                        vertexColors.Add(new Color(red, green, blue, alpha));
                    }

                    if(version >= 6)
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
                
                // Triangle indices. A 0 bit introduces the next unused vertex, highestIndex + 1. A
                // 1 bit is followed by 2 bits: 0, 1 or 2 copy the index emitted 1, 2 or 3 entries
                // earlier, and 3 reads a 5-bit distance back from highestIndex, where 31 escapes
                // to a 16-bit distance. Example: highestIndex 10 and distance 4 give index 6.
                for (int i = 0; i < indexCount * 3; ++i)
                {
                    if (Read(ref bitOffset, 1, data) == 0)
                    {
                        highestIndex += 1;
                        indexes.Add(highestIndex);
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
                            int distance = Read(ref bitOffset, 5, data);
                            if (distance >= 31)
                            {
                                int longDistance = Read(ref bitOffset, 16, data);
                                indexes.Add(highestIndex - longDistance);
                            }
                            else
                            {
                                indexes.Add(highestIndex - distance);
                            }
                        }
                    }
                }
                // Blocks start on byte boundaries, e.g. offset 1003 has remainder 3 and moves
                // forward 5 bits to 1008.
                if (bitOffset % BYTE_SIZE != 0)
                {
                    bitOffset += (BYTE_SIZE - (bitOffset % BYTE_SIZE));
                }
            }
            
            // Swaps the first two indices of each triangle to reverse its winding, matching the x
            // mirror applied to positions and normals.
            for(int i =0; i < indexes.Count; i+=3)
            {
                int tmp = indexes[i];
                indexes[i] = indexes[i+1];
                indexes[i+1] = tmp;
            }

            sourceData.Material = material;
            sourceData.Triangles = indexes.ToArray();
            sourceData.Normals = vertexNormals.ToArray();
            sourceData.Bounds = b;

            // Flat xyz triples become vectors with x negated.
            sourceData.Vertices = new Vector3[vertexPositions.Count / 3];
            for(int i = 0; i < sourceData.Vertices.Length; ++i)
            {
                sourceData.Vertices[i].x = -vertexPositions[3 * i];
                sourceData.Vertices[i].y = vertexPositions[3 * i + 1];
                sourceData.Vertices[i].z = vertexPositions[3 * i + 2];
            }

            sourceData.UvChannels = new List<Vector2[]>();
            for (int layer = 0; layer < vertexUvs.Count; ++layer)
            {
                Vector2[] layerUvs = new Vector2[vertexUvs[layer].Count / 2];
                for (int i = 0; i < layerUvs.Length; ++i)
                {
                    layerUvs[i].x = vertexUvs[layer][2 * i];
                    layerUvs[i].y = vertexUvs[layer][2 * i + 1];
                }
                sourceData.UvChannels.Add(layerUvs);
            }

            // Null rather than empty when no block carried colours.
            sourceData.VertexColors = vertexColors.Count > 0 ? vertexColors.ToArray() : null;
        }
        
        /// <summary>
        /// Fills bone indices from a chunk. After the 8-byte header come a byte giving the width of
        /// each index and a byte giving the width of the run length. Then come runs of four indices
        /// plus a count, applied to that many consecutive vertices. Example with widths 1 and 2:
        /// bytes 03 05 00 00 00 0A give bones 3, 5, 0, 0 to the next 10 vertices. Existing entries
        /// keep their weights, and missing ones are appended.
        /// </summary>
        static void ProcessBonesBox(byte[] data, ulong dataOffset, MeshSourceData sourceData)
        {
            ChunkHeader header = ReadChunkHeader(data, dataOffset);
            if (header.Kind != (ushort)ChunkKind.BoneIndices || header.Size <= 8 || header.Version != 1)
            {
                return;
            }
            // Created here with capacity for the decoded vertices; ProcessWeightsBox expects the
            // list to exist already.
            if(sourceData.BoneWeights == null)
            {
                sourceData.BoneWeights = new List<BoneWeight>(sourceData.Vertices == null ? 0 : sourceData.Vertices.Length);
            }
            ulong bufferOffset = 8;
            int vertexIndex = 0;
            ulong valueSize = data[dataOffset + bufferOffset];
            ++bufferOffset;
            ulong countSize = data[dataOffset + bufferOffset];
            ++bufferOffset;

            // bufferOffset is relative to the chunk start, so comparing it with Size, which
            // includes the header, stops at the chunk end.
            while(bufferOffset < header.Size)
            {
                var b0 = Read(data, dataOffset + bufferOffset, valueSize);
                var b1 = Read(data, dataOffset + bufferOffset + valueSize, valueSize);
                var b2 = Read(data, dataOffset + bufferOffset + 2 * valueSize, valueSize);
                var b3 = Read(data, dataOffset + bufferOffset + 3 * valueSize, valueSize);
                int count = (int)Read(data, dataOffset + bufferOffset + 4 * valueSize, countSize);
                bufferOffset = bufferOffset + 4 * valueSize + countSize;
                for (int i = 0; i < count; ++i)
                {
                    if (vertexIndex < sourceData.BoneWeights.Count)
                    {
                        var boneWeight = sourceData.BoneWeights[vertexIndex];
                        boneWeight.boneIndex0 = (int)b0;
                        boneWeight.boneIndex1 = (int)b1;
                        boneWeight.boneIndex2 = (int)b2;
                        boneWeight.boneIndex3 = (int)b3;
                        sourceData.BoneWeights[vertexIndex] = boneWeight;
                    }
                    else
                    {
                        sourceData.BoneWeights.Add(new BoneWeight() { boneIndex0 = (int)b0, boneIndex1 = (int)b1, boneIndex2 = (int)b2, boneIndex3 = (int)b3,});
                    }

                    ++vertexIndex;
                }
            }
        }

        /// <summary>
        /// Uses the same run layout as bone indices, but each value is divided by the largest value
        /// of its width, e.g. width 1 divides by 255 so 128 becomes about 0.502. Weights go into
        /// entries at matching vertex positions, appending when the list is shorter. The list must
        /// already exist, which in this class only ProcessBonesBox ensures.
        /// </summary>
        static void ProcessWeightsBox(byte[] data, ulong dataOffset, MeshSourceData sourceData)
        {
            ChunkHeader header = ReadChunkHeader(data, dataOffset);
            if (header.Kind != (ushort)ChunkKind.BoneWeights || header.Size <= 8 || header.Version != 1)
            {
                return;
            }
            ulong bufferOffset = 8;
            int vertexIndex = 0;
            ulong valueSize = data[dataOffset + bufferOffset];
            ++bufferOffset;
            ulong countSize = data[dataOffset + bufferOffset];
            ++bufferOffset;
            float max = (1 << (BYTE_SIZE * (int)valueSize)) - 1;
            while (bufferOffset < header.Size)
            {
                var w0 = Read(data, dataOffset + bufferOffset, valueSize) / max;
                var w1 = Read(data, dataOffset + bufferOffset + valueSize, valueSize) / max;
                var w2 = Read(data, dataOffset + bufferOffset + 2 * valueSize, valueSize) / max;
                var w3 = Read(data, dataOffset + bufferOffset + 3 * valueSize, valueSize) / max;
                int count = (int)Read(data, dataOffset + bufferOffset + 4 * valueSize, countSize);
                bufferOffset = bufferOffset + 4 * valueSize + countSize;
                for (int i = 0; i < count; ++i)
                {
                    if(vertexIndex < sourceData.BoneWeights.Count)
                    {
                        var boneWeight = sourceData.BoneWeights[vertexIndex];
                        boneWeight.weight0 = w0;
                        boneWeight.weight1 = w1;
                        boneWeight.weight2 = w2;
                        boneWeight.weight3 = w3;
                        sourceData.BoneWeights[vertexIndex] = boneWeight;
                    }
                    else
                    {
                        sourceData.BoneWeights.Add(new BoneWeight() { weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3,});
                    }

                    ++vertexIndex;
                }
            }
        }

        /// <summary>
        /// Reads one chunk header, dispatches on its kind and ignores unknown kinds, then returns
        /// the header so the caller can advance by Size. Container payloads skip the 8-byte header
        /// and get default bounds, because from version 0 on ProcessMesh reads its own box.
        /// </summary>
        static ChunkHeader ProcessBox(byte[] data, ulong dataOffset, MeshSourceData sourceData, int version)
        {            
            ChunkHeader header = ReadChunkHeader(data, dataOffset);
            
            if(header.Kind == (ushort)ChunkKind.Container)
            {
                ProcessMesh(data, dataOffset + 8, header.Size - 8, sourceData, version, default(BoundingBox));
            }
            else if(header.Kind == (ushort)ChunkKind.BoneIndices)
            {
                ProcessBonesBox(data, dataOffset, sourceData);
            }
            else if(header.Kind == (ushort)ChunkKind.BoneWeights)
            {
                ProcessWeightsBox(data, dataOffset, sourceData);
            }

            return header;
        }

        /// <summary>
        /// Looks for a header. The 4-byte meta marker means version 0 with data at byte 4. The
        /// 5-byte compressed marker is followed by three version bytes combined big-endian, e.g. 0,
        /// 0, 7 gives 7 and 0, 1, 0 gives 256, with data at byte 8. Without either marker the
        /// version is -1 and data starts at byte 0.
        /// </summary>
        public static MeshSourceData DecodeMeshData(byte[] data, BoundingBox bounds)
        {
            int bitOffset = 0;
            var sourceData = new MeshSourceData();

            int valsafenVersion = -1;
            string first4Bytes = System.Text.Encoding.ASCII.GetString(data, 0, 4);

            string first5Bytes = System.Text.Encoding.ASCII.GetString(data, 0, 5);
            if (first4Bytes == ValsafenConstants.VALSAFEN_META_BOX_HEADER)
            {
                bitOffset = 32;
                valsafenVersion = 0;
            }
            else if(first5Bytes == ValsafenConstants.VALSAFEN_COMPRESSED_BOX_HEADER)
            {
                bitOffset = 40;
                valsafenVersion = Read(ref bitOffset, BYTE_SIZE, data) * 65536 + Read(ref bitOffset, BYTE_SIZE, data) * 256 + Read(ref bitOffset, BYTE_SIZE, data);
            }

            // Below version 7 the rest of the buffer is one mesh stream; from 7 on it is a
            // sequence of chunks, each advancing the offset by its Size.
            if(valsafenVersion < 7)
            {
                ProcessMesh(data, (ulong)bitOffset / BYTE_SIZE, (ulong)data.Length - ((ulong)bitOffset / BYTE_SIZE), sourceData, valsafenVersion, bounds);
            }
            else
            {
                ulong offset = (ulong)bitOffset / BYTE_SIZE;
                while(offset < (ulong)data.Length)
                {
                    var header = ProcessBox(data, offset, sourceData, valsafenVersion);
                    offset += header.Size;
                }
            }

            return sourceData;
        }

        /// <summary>
        /// Wraps DecodeMeshData in a lambda and hands it, with the cancellation token, to
        /// ModelLoader.RunOnBackgroundThread.
        /// </summary>
        public static Task<MeshSourceData> DecodeMeshDataAsync(byte[] data, BoundingBox bounds, CancellationToken cancellationToken = default)
        {
            return App.Materials.ModelLoader.RunOnBackgroundThread<MeshSourceData>(() => DecodeMeshData(data, bounds), cancellationToken);
        }
    }
}
