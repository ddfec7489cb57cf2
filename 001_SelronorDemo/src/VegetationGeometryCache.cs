/*
 * Serialises a vegetation Result to binary and reads it back with checks. The layout is the
 * version, the class count and key/value pairs, then the vertex and index counts. After those come
 * three position floats and four colour floats per vertex, then the triangle indices. Read throws
 * InvalidDataException for a wrong version, more than 100 classes, counts out of range, an index
 * count not divisible by 3, or an index outside the vertex range.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    public static class VegetationGeometryCache
    {
        /// <summary>
        /// Read throws on any stream whose leading int differs from this value.
        /// </summary>
        public const int Version = 1;
        public static void Write(BinaryWriter w, VegetationAbstraction.Result data)
        {
            w.Write(Version); w.Write(data.Classes.Count);
            foreach (var item in data.Classes) { w.Write(item.Key); w.Write(item.Value); }
            w.Write(data.Geometry.Vertices.Count); w.Write(data.Geometry.Triangles.Count);
            // Colors must hold at least as many entries as Vertices, since both are indexed by i.
            for (int i=0;i<data.Geometry.Vertices.Count;i++) { Vector3 v = data.Geometry.Vertices[i]; Color c = data.Colors[i]; w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
            foreach (int index in data.Geometry.Triangles) w.Write(index);
        }
        public static VegetationAbstraction.Result Read(byte[] bytes)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false)))
            {
                if (r.ReadInt32() != Version) throw new InvalidDataException("Vegetation cache version");
                VegetationAbstraction.Result result = new VegetationAbstraction.Result(); int classes = r.ReadInt32(); if (classes < 0 || classes > 100) throw new InvalidDataException("Vegetation classes");
                // A repeated class key makes Dictionary.Add throw ArgumentException rather than
                // InvalidDataException.
                for (int i = 0; i < classes; i++) result.Classes.Add(r.ReadInt32(), r.ReadInt32());
                int vertices = r.ReadInt32(), triangles = r.ReadInt32(); if (vertices < 0 || vertices > 20000000 || triangles < 0 || triangles > 60000000 || triangles % 3 != 0) throw new InvalidDataException("Vegetation geometry");
                // A truncated stream ends with EndOfStreamException from BinaryReader.
                for (int i=0;i<vertices;i++) { result.Geometry.Vertices.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); result.Colors.Add(new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); }
                for (int i=0;i<triangles;i++) { int index = r.ReadInt32(); if (index < 0 || index >= vertices) throw new InvalidDataException("Vegetation triangle"); result.Geometry.Triangles.Add(index); }
                return result;
            }
        }
    }
}
