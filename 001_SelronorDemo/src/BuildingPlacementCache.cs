/*
 * Reads a binary cache of building foundations row by row, in the same order as the source land
 * objects. The constructor checks the header version, scale and row count against the caller's
 * values. After that, Read must be called once per item in source order, and each row's id has to
 * match the item. A row either holds no foundation or gives a floor height plus foundation
 * vertices and triangle indices. The item's outline is then shifted onto that floor.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
/// <summary>Durable device-local vertical foundations; counts make every source row explicit.</summary>
public sealed class BuildingPlacementCache : IDisposable {
    public const int Version = 1;
    private readonly BinaryReader reader; private int remaining;
    public BuildingPlacementCache(byte[] bytes, int count, float scale) {
        reader = new BinaryReader(new MemoryStream(bytes, false));
        // The scale is compared by exact float equality, so the cache must have been written with
        // the same value.
        if (reader.ReadInt32() != Version || reader.ReadSingle() != scale) throw new InvalidDataException("Building cache version/scale mismatch");
        // A header string is read only to skip past it.
        reader.ReadString(); remaining = reader.ReadInt32();
        if (remaining != count) throw new InvalidDataException("Building cache count mismatch");
    }
    public Vector3[] Read(LandObject item, float scale, out LandSurfaceGeometry.Patch foundation) {
        // remaining is decremented before the test, so reading beyond the declared count throws
        // rather than running off the stream.
        if (remaining-- <= 0 || reader.ReadString() != item.id) throw new InvalidDataException("Building cache source order mismatch");
        // foundation is always a new, non-null Patch; it stays empty when the row has no
        // foundation and null is returned.
        foundation = new LandSurfaceGeometry.Patch(); if (!reader.ReadBoolean()) return null;
        float floor = reader.ReadSingle(), oldBase = item.vertices.Min(p => p.elevation);
        int vertices = reader.ReadInt32(), triangles = reader.ReadInt32();
        // These limits reject corrupt counts before any large allocation happens.
        if (vertices < 0 || triangles < 0 || vertices > 1000000 || triangles > 3000000) throw new InvalidDataException("Building cache geometry limits");
        for (int i = 0; i < vertices; i++) foundation.Vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        // Each index is checked against this row's own vertex count.
        for (int i = 0; i < triangles; i++) { int vertex = reader.ReadInt32(); if (vertex < 0 || vertex >= vertices) throw new InvalidDataException("Building cache index"); foundation.Triangles.Add(vertex); }
        // Example: elevations 12 and 15, floor 3 and scale 2 give heights 3 and 9.
        return item.vertices.Select(p => new Vector3(p.x, floor + (p.elevation - oldBase) * scale, p.z)).ToArray(); }
    public void Dispose() { reader.Dispose(); }
}
}
