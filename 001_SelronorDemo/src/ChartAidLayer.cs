/*
 * Collects nautical aid glyphs into one mesh. Each Add maps a source row, and each polygon Draw
 * emits becomes a triangle fan. Every vertex of an aid sits at the aid's placed location, and the
 * glyph shape is stored only as UV0 offsets from that point. Build turns the collected lists into
 * a mesh with the waterway symbol material once all rows have been added.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
/// <summary>Batches source-cited nautical aids with vector-bitmap glyphs.</summary>
public sealed class ChartAidLayer : MonoBehaviour {
    private readonly List<UnityEngine.Vector3> vertices = new(); private readonly List<UnityEngine.Vector2> offsets = new();
    private readonly List<Color> colours = new(); private readonly List<int> indices = new(); private Mesh mesh; private Material material;
    public int SymbolCount { get; private set; }
    /// <summary>Returns false when the source row maps to no aid symbol.</summary>
    public bool Add(string kind, string name, string attributes, Vector3 location) {
        // The location is placed before mapping, even for rows that end up rejected.
        location = ChartAnnotationSurface.Place(location);
        var feature = ChartAidSymbols.FromEnc(kind, name, attributes); if (feature == null) return false;
        SymbolCount++;
        ChartAidSymbols.Draw(feature, "marks", (polygon, tint) => {
            int centre = vertices.Count;
            // The fan centre is the average of the polygon's points; a square with corners (0,0)
            // and (2,2) gets a centre offset of (1,1).
            vertices.Add(location); offsets.Add(polygon.Aggregate(Vector2.zero, (a, b) => a + b) / polygon.Length); colours.Add(tint);
            foreach (var p in polygon) { vertices.Add(location); offsets.Add(p); colours.Add(tint); }
            // For a four-point polygon starting at index c, this adds (c,c+1,c+2), (c,c+2,c+3),
            // (c,c+3,c+4) and (c,c+4,c+1), closing the ring.
            for (int i = 0; i < polygon.Length; i++) indices.AddRange(new[] { centre, centre + 1 + i, centre + 1 + (i + 1) % polygon.Length }); }); return true; }
    public void Build() {
        // 32-bit indices allow more than 65535 vertices in one batch.
        mesh = new Mesh { name = "Source nautical aid icons", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(vertices); mesh.SetUVs(0, offsets); mesh.SetColors(colours); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
        // The computed bounds cover only anchor points, since the offsets live in UVs; expanding
        // them by 2000 keeps glyphs near the edge of the view from being culled.
        var bounds = mesh.bounds; bounds.Expand(2000); mesh.bounds = bounds;
        material = new Material(Shader.Find("MireVia/Waterway symbols"));
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; gameObject.AddComponent<MeshRenderer>().sharedMaterial = material; }
    /// <summary>
    /// Destroys the mesh and material that Build created.
    /// </summary>
    private void OnDestroy() { if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }
}
}
