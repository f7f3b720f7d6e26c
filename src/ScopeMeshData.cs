/*
 * Reads a binary mesh file into flat vertex and triangle-index arrays, and rejects the whole file
 * on any malformed value. Load first checks an eight-byte ASCII tag and both counts. It then reads
 * each vertex's floats through Scalar, so no NaN or infinite value gets in, and then reads the
 * index list. The stream must be fully consumed before the private constructor wraps the arrays.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace TriggerRailgunner
{
    internal sealed class ScopeMeshData
    {
        internal readonly ScopeVertex[] Vertices;
        /// <summary>
        /// Three corner indices per triangle into Vertices; Load guarantees every index is in range
        /// and that the length is a multiple of three.
        /// </summary>
        internal readonly int[] Triangles;

        private ScopeMeshData(ScopeVertex[] vertices, int[] triangles)
        {
            Vertices = vertices;
            Triangles = triangles;
        }

        /// <summary>
        /// Reads one float and throws on NaN or infinity, so each coordinate and colour channel
        /// stored by Load is finite.
        /// </summary>
        private static float Scalar(BinaryReader reader)
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite scope coordinate");
            return value;
        }

        internal static ScopeMeshData Load(string file)
        {
            using var reader = new BinaryReader(File.OpenRead(file));
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "TRGSCP01") throw new InvalidDataException("Wrong scope mesh format");
            int vertexCount = reader.ReadInt32();
            int triangleCount = reader.ReadInt32();
            // Counts are bounded before any allocation, so a corrupt header cannot request huge
            // arrays; triangleCount counts indices, e.g. 6 means two triangles.
            if (vertexCount < 3 || vertexCount > 60000 || triangleCount < 3 || triangleCount > 180000 || triangleCount % 3 != 0)
                throw new InvalidDataException("Invalid scope mesh counts");

            var vertices = new ScopeVertex[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                var position = new Vector2(Scalar(reader), Scalar(reader));
                var color = new Color(Scalar(reader), Scalar(reader), Scalar(reader), Scalar(reader));
                // Layout and layer are single bytes that the check below limits to 0 or 1.
                var layout = reader.ReadByte();
                var layer = reader.ReadByte();
                if (Math.Abs(position.x) > 2000f || Math.Abs(position.y) > 1200f || layout > 1 || layer > 1 ||
                    color.r < 0f || color.r > 1f || color.g < 0f || color.g > 1f || color.b < 0f || color.b > 1f || color.a < 0f || color.a > 1f)
                    throw new InvalidDataException("Invalid scope vertex");
                vertices[i] = new ScopeVertex { Position = position, Color = color, Layout = layout, Layer = layer };
            }

            var triangles = new int[triangleCount];
            for (int i = 0; i < triangleCount; i++)
            {
                int index = reader.ReadInt32();
                if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid scope triangle");
                triangles[i] = index;
            }
            // Leftover bytes after the last index mean the counts disagree with the file size, so
            // the load fails instead of ignoring them.
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected scope mesh data");
            return new ScopeMeshData(vertices, triangles);
        }
    }
}
