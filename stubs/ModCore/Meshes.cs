// Stand-in for the mod framework's mesh loader. The framework cannot be had here; this reads the
// small mesh format below, which the plug-in ships its models in.
//
// Format (little-endian):
//   4 bytes   ASCII "DKM1"
//   int32     vertexCount
//   int32     subMeshCount
//   vertexCount times: float32 x, float32 y, float32 z
//   per submesh: int32 indexCount, then indexCount int32 indices (three per triangle)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MelsaNex.ModCore.Tools
{
    public static class Meshes
    {
        private static readonly Dictionary<(string, string), Mesh> Loaded = new Dictionary<(string, string), Mesh>();

        // The version says when the data changed, so an unchanged model is not read again.
        public static Mesh LoadDkmesh(string name, Func<Stream> open, string version, out int vertexCount, out int triangleCount)
        {
            // A destroyed mesh compares equal to null and is read again.
            if (Loaded.TryGetValue((name, version), out var cached) && cached != null)
            {
                vertexCount = cached.vertices.Length;
                triangleCount = cached.triangles.Length / 3;
                return cached;
            }

            var mesh = new Mesh { name = name };
            int indices = 0;
            using (var reader = new BinaryReader(open(), Encoding.ASCII, false))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DKM1")
                    throw new InvalidDataException(name + " is not a DKM1 mesh");
                vertexCount = reader.ReadInt32();
                int subMeshCount = reader.ReadInt32();
                var vertices = new Vector3[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                mesh.vertices = vertices;
                mesh.subMeshCount = subMeshCount;
                for (int s = 0; s < subMeshCount; s++)
                {
                    var triangles = new int[reader.ReadInt32()];
                    for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
                    mesh.SetTriangles(triangles, s);
                    indices += triangles.Length;
                }
            }
            triangleCount = indices / 3;
            Loaded[(name, version)] = mesh;
            return mesh;
        }
    }
}
