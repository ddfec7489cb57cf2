/*
 * Builds a low-poly hull mesh sized by length, beam and draft, and owns that mesh and its
 * material. On its first call Configure creates the material, renderer and filter. Every call
 * updates colour and _Length, but the mesh is rebuilt only when a dimension changes, and the
 * previous mesh is destroyed first. OnDestroy releases the mesh and material it created.
 */
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class VesselGraphic : MonoBehaviour
    {
        private Mesh mesh; private Material material; private MeshRenderer renderer; private float length, beam, draft;
        public void Configure(float l, float b, float d, Color colour)
        {
            if (renderer == null) { material = new Material(Shader.Find("Selronor/Dimensioned vessel")); renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; gameObject.AddComponent<MeshFilter>(); }
            material.color = colour;
            material.SetFloat("_Length", l);
            // The fields start at 0, so a first call with 0, 0, 0 returns here without building
            // any mesh.
            if (l == length && b == beam && d == draft) return; length = l; beam = b; draft = d;
            if (mesh != null) Destroy(mesh);
            // Outline in the x (beam) by z (length) plane: a pointed bow at +l/2, widest at ±b/2
            // near -0.32l, and a flat stern 0.7b wide at -l/2.
            Vector2[] outline = { new Vector2(0f, l*.5f), new Vector2(-b*.4f, l*.25f), new Vector2(-b*.5f, -l*.32f), new Vector2(-b*.35f, -l*.5f), new Vector2(b*.35f, -l*.5f), new Vector2(b*.5f, -l*.32f), new Vector2(b*.4f, l*.25f) };
            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            // Each triangle gets its own three vertices, so RecalculateNormals produces flat
            // facets.
            void Face(Vector3 a, Vector3 c, Vector3 e) { int first = vertices.Count; vertices.Add(a); vertices.Add(c); vertices.Add(e); triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2); }
            // Deck height is 0.18 of beam clamped to 0.4..6, so a beam of 3 gives 0.54. The keel
            // sits at minus draft, with negative drafts treated as 0.
            float deckY = Mathf.Max(0.4f, Mathf.Min(b * .18f, 6f)), keelY = -Mathf.Max(d, 0f);
            for (int i=0;i<outline.Length;i++)
            {
                Vector2 current = outline[i], next = outline[(i + 1) % outline.Length];
                Vector3 deckA = new Vector3(current.x, deckY, current.y), deckB = new Vector3(next.x, deckY, next.y),
                        keelA = new Vector3(current.x * .7f, keelY, current.y), keelB = new Vector3(next.x * .7f, keelY, next.y);
                // Per outline edge: a deck fan to the centre, two side triangles down to a keel
                // narrowed to 70% width, and a keel fan. With 7 edges that makes 28 triangles and
                // 84 vertices.
                Face(Vector3.up * deckY, deckB, deckA);
                Face(deckA, deckB, keelA); Face(deckB, keelB, keelA);
                Face(Vector3.up * keelY, keelA, keelB);
            }
            mesh = new Mesh { name = "Dimensioned abstract vessel", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); GetComponent<MeshFilter>().sharedMesh = mesh;
        }
        public void SetVisible(bool visible) { if (renderer != null) renderer.enabled = visible; }
        private void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
