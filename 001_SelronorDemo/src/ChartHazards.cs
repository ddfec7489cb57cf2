/*
 * Classifies S-57 style chart features as hazard symbols and draws them. ChartHazards.Describe
 * parses a feature's attribute JSON into a ChartHazardKind with depth, drying, reliability and
 * lower-bound flags and a Finnish description, or returns null for classes that are not hazards.
 * ChartHazardLayer calls Describe for each added feature, collects quad vertices per root object
 * and queues depth and text labels in a FairwayPresentation. Build turns each batch into one mesh
 * with a shared shader and registers it with a SpatialMapPresentation or as a child object.
 * Initialize must run before Add, and Build after the last Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    /// <summary>
    /// Depth holds the raw input value even when HasDepth is false; DepthPrefix is either empty or
    /// "&gt;".
    /// </summary>
    public sealed class ChartHazard
    {
        public ChartHazardKind Kind;
        public bool HasDepth;
        public bool Unreliable;
        public bool Group;
        public bool Drying;
        public float Depth;
        public string Description;
        public string DepthPrefix = "";
    }

    public static class ChartHazards
    {
        public static bool IsHazard(string kind) =>
            kind == "UWTROC" || kind == "WRECKS" || kind == "OBSTRN" || kind == "PILPNT";

        /// <summary>
        /// A null or empty json is parsed as "{}". Missing numeric attributes deserialize to 0,
        /// which matches no case below, so they fall through to Unknown, UnclassifiedWreck or an
        /// obstruction kind.
        /// </summary>
        public static ChartHazard Describe(
            string kind, string json, float depth, bool hasDepth, bool point = true)
        {
            if (!IsHazard(kind) && !(kind == "LNDARE" && point)) return null;
            var attributes = JsonUtility.FromJson<Attributes>(
                string.IsNullOrEmpty(json) ? "{}" : json);
            var quality = attributes.QUASOU ?? Array.Empty<string>();
            // A depth counts as measured only when it is flagged known, is finite and has no
            // QUASOU quality "2".
            var measured = hasDepth && !float.IsNaN(depth) && !float.IsInfinity(depth)
                && !quality.Contains("2");
            // Quality "5" or "7" marks the value as a lower bound; it is shown with ">" and kept
            // out of the known-depth kinds.
            var limit = quality.Contains("5")
                || quality.Contains("7");
            var result = new ChartHazard
            {
                HasDepth = measured,
                Depth = depth,
                Unreliable = ChartDepthStyle.Unreliable(json),
                Group = !point,
                Drying = hasDepth && depth < 0 && (attributes.WATLEV == 4
                    || attributes.WATLEV == 1 || attributes.WATLEV == 2),
                DepthPrefix = limit ? ">" : ""
            };
            if (kind == "LNDARE")
            {
                result.Kind = ChartHazardKind.Islet;
                result.Description = "Luoto (pistemäinen maa-alue)";
            }
            else if (kind == "UWTROC")
            {
                // WATLEV 1 and 2 both map to RockAbove; any other value, including a missing one
                // read as 0, gives Unknown.
                result.Kind = attributes.WATLEV == 1 || attributes.WATLEV == 2
                    ? ChartHazardKind.RockAbove
                    : attributes.WATLEV == 3 ? ChartHazardKind.RockUnder
                    : attributes.WATLEV == 5 ? ChartHazardKind.RockAwash
                    : attributes.WATLEV == 4 ? ChartHazardKind.CoversRock
                    : ChartHazardKind.Unknown;
                result.Description = result.Kind == ChartHazardKind.RockAbove
                    ? "Vedenpäällinen kivi"
                    : result.Kind == ChartHazardKind.RockUnder ? "Vedenalainen kivi"
                    : result.Kind == ChartHazardKind.RockAwash ? "Vedenrajassa oleva kivi"
                    : result.Kind == ChartHazardKind.CoversRock
                        ? "Kivi, joka peittyy ja paljastuu"
                        : "Kivi: vedenpintaluokka puuttuu";
            }
            else if (kind == "WRECKS")
            {
                // Visibility from WATLEV or from CATWRK 4 or 5 is tested first, so a visible wreck
                // never becomes KnownWreck even when its depth is measured.
                bool visible = attributes.WATLEV == 1 || attributes.WATLEV == 2
                    || attributes.WATLEV == 4 || attributes.WATLEV == 5
                    || attributes.CATWRK == 4 || attributes.CATWRK == 5;
                // Order matters: a measured depth that is not a lower bound outranks CATWRK, so
                // CATWRK 1 yields SafeWreck only when no usable depth exists.
                result.Kind = visible ? ChartHazardKind.VisibleWreck
                    : measured && !limit ? ChartHazardKind.KnownWreck
                    : attributes.CATWRK == 1 ? ChartHazardKind.SafeWreck
                    : attributes.CATWRK == 2 ? ChartHazardKind.DangerWreck
                    : ChartHazardKind.UnclassifiedWreck;
                result.Description = result.Kind == ChartHazardKind.VisibleWreck
                    ? "Näkyvä hylky"
                    : result.Kind == ChartHazardKind.KnownWreck ? "Hylky, syvyys tunnettu"
                    : result.Kind == ChartHazardKind.SafeWreck
                        ? "Lähteessä pintanavigoinnille vaaraton hylky"
                    : result.Kind == ChartHazardKind.DangerWreck
                        ? "Vaarallinen hylky, syvyys tuntematon" : "Hylky: vaarallisuusluokka puuttuu";
                if (attributes.WATLEV == 4) result.Description += " • peittyy ja paljastuu";
            }
            else
            {
                // Only PILPNT and OBSTRN reach this branch; an OBSTRN with CATOBS 1 and WATLEV 3
                // shares the submerged-pile kind.
                if (kind == "PILPNT" && (attributes.WATLEV == 1 || attributes.WATLEV == 2))
                {
                    result.Kind = ChartHazardKind.AbovePile;
                    result.Description = "Vedenpäällinen paalu";
                }
                else if ((kind == "PILPNT" && attributes.WATLEV == 3)
                    || (kind == "OBSTRN" && attributes.CATOBS == 1 && attributes.WATLEV == 3))
                {
                    result.Kind = ChartHazardKind.SubmergedPile;
                    result.Description = "Vedenalainen paalu tai vastaava";
                }
                else if (kind == "OBSTRN" && attributes.CATOBS == 6)
                {
                    result.Kind = ChartHazardKind.Foul;
                    result.Description = "Vaikeakulkuinen alue";
                }
                else
                {
                    // Everything else, including a PILPNT whose WATLEV is missing or 4 or 5,
                    // becomes an obstruction kind chosen by depth; a pile's description then
                    // reports its raw WATLEV.
                    result.Kind = measured && !limit
                        ? ChartHazardKind.KnownObstruction
                        : ChartHazardKind.UnknownObstruction;
                    result.Description = kind == "PILPNT"
                        ? "Paalu • vedenpintaluokka " + attributes.WATLEV.ToString()
                        : result.Kind == ChartHazardKind.KnownObstruction
                            ? "Este, pienin syvyys tunnettu" : "Este, pienin syvyys tuntematon";
                }
            }
            // These suffixes are appended after the kind-specific text, in this order.
            if (limit) result.Description += " • lukema on alaraja, ei tunnettu pohjasyvyys";
            if (result.Drying) result.Description += " • kuivumiskorkeus";
            if (result.Unreliable) result.Description += " • epäluotettava syvyystieto";
            return result;
        }

        /// <summary>
        /// JsonUtility needs a Serializable class with public fields; the codes are floats, so they
        /// are compared with integer literals by exact equality.
        /// </summary>
        [Serializable]
        sealed class Attributes
        {
            public float WATLEV;
            public float CATWRK;
            public float CATOBS;
            public string[] QUASOU = Array.Empty<string>();
        }
    }

    /// <summary>
    /// Keeps one vertex batch per root object plus queued labels, and keeps the meshes and
    /// materials it creates so OnDestroy can release them.
    /// </summary>
    public sealed class ChartHazardLayer : MonoBehaviour
    {
        FairwayPresentation labels;
        SpatialMapPresentation spatial;
        readonly Dictionary<GameObject, Batch> batches = new Dictionary<GameObject, Batch>();
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        readonly Dictionary<ChartHazardKind, int> counts = new Dictionary<ChartHazardKind, int>();

        public int KindCount(ChartHazardKind kind) =>
            counts.TryGetValue(kind, out var value) ? value : 0;
        /// <summary>
        /// SymbolCount also serves as a 1-based id, as a string, that ties a symbol's depth and
        /// "Obstn" labels to it.
        /// </summary>
        public int SymbolCount { get; private set; }

        /// <summary>
        /// Adds a FairwayPresentation with room for 128 labels to this GameObject; Add writes to
        /// it, so this must run first.
        /// </summary>
        public void Initialize(
            Camera view, Rect panel, SpatialMapPresentation presentation = null)
        {
            spatial = presentation;
            labels = gameObject.AddComponent<FairwayPresentation>();
            labels.LabelCapacity = 128;
            labels.Initialize(view, panel, presentation);
        }

        /// <summary>
        /// Returns false and adds nothing when Describe rejects the kind.
        /// </summary>
        public bool Add(GameObject root, string kind, Vector3 point,
            string attributes, float depth, bool known, bool isPoint)
        {
            // All four corners use the same placed point; the corner offsets stored as uv give a
            // 44×36 extent that the shader applies.
            point = ChartAnnotationSurface.Place(point);
            var hazard = ChartHazards.Describe(kind, attributes, depth, known, isPoint);
            if (hazard == null) return false;
            if (!batches.TryGetValue(root, out var batch))
                batches[root] = batch = new Batch { Root = root };
            int first = batch.Vertices.Count;
            // Sets the second metadata channel for kinds whose depth is unknown and for known
            // wrecks and obstructions shallower than 10; for example a KnownWreck at 7.5 gives 1,
            // at 15 gives 0. Kind, this flag and the group flag go to the shader in the mesh
            // normals.
            bool depthOrShape = hazard.Kind == ChartHazardKind.UnknownObstruction
                || hazard.Kind == ChartHazardKind.Unknown
                || hazard.Kind == ChartHazardKind.DangerWreck
                || hazard.Kind == ChartHazardKind.UnclassifiedWreck
                || (hazard.Kind == ChartHazardKind.KnownWreck && depth < 10)
                || hazard.Kind == ChartHazardKind.KnownObstruction && depth < 10;
            foreach (var corner in new[]
            {
                new Vector2(-22, -18), new Vector2(22, -18),
                new Vector2(22, 18), new Vector2(-22, 18)
            })
            {
                batch.Vertices.Add(point);
                batch.Offsets.Add(corner);
                batch.Metadata.Add(new Vector3(
                    (int)hazard.Kind, depthOrShape ? 1 : 0, hazard.Group ? 1 : 0));
            }
            // Two triangles, (0,1,2) and (0,2,3), cover the quad; adding first keeps the indices
            // valid within the shared batch.
            batch.Indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            SymbolCount++;
            counts[hazard.Kind] = KindCount(hazard.Kind) + 1;
            string hazardId = SymbolCount.ToString();
            var ink = hazard.Unreliable ? Color.red : ChartAidSymbols.Ink;
            if (hazard.HasDepth)
            {
                // The depth label sits on the point for known obstructions, above it for known
                // wrecks, and up and to the right otherwise.
                var depthOffset = hazard.Kind == ChartHazardKind.KnownObstruction
                    ? Vector2.zero
                    : hazard.Kind == ChartHazardKind.KnownWreck
                        ? new Vector2(0, 14) : new Vector2(16, 10);
                // A drying height is printed as its absolute value with the drying flag passed
                // along; the ">" prefix comes from a lower-bound quality.
                labels.AddChartAnnotation(root, point, Vector3.zero,
                    hazard.DepthPrefix + ChartDepthStyle.SoundingText(
                        hazard.Drying ? Mathf.Abs(depth) : depth), ink, 12,
                    false, hazard.Drying, depthOffset, true, hazardId);
            }
            // The "Obstn" tag appears only for OBSTRN features, and not for foul areas or
            // pile-like obstructions.
            if (kind == "OBSTRN" && hazard.Kind != ChartHazardKind.Foul
                && hazard.Kind != ChartHazardKind.SubmergedPile)
                labels.AddChartAnnotation(root, point, Vector3.zero, "Obstn",
                    ChartAidSymbols.Ink, 20, false, false, new Vector2(37, 0),
                    true, hazardId);
            // "?" marks a missing class: centred on an unclassified rock, raised by 14 on an
            // unclassified wreck; no hazard id is passed here.
            if (hazard.Kind == ChartHazardKind.Unknown
                || hazard.Kind == ChartHazardKind.UnclassifiedWreck)
                labels.AddChartAnnotation(root, point, Vector3.zero, "?",
                    ChartAidSymbols.Ink, 25, false, false, new Vector2(0,
                        hazard.Kind == ChartHazardKind.Unknown ? 0 : 14));
            if (hazard.Kind == ChartHazardKind.CoversRock)
                labels.AddChartAnnotation(root, point, Vector3.zero, "peittyy",
                    ChartAidSymbols.Ink, 5, false, false, new Vector2(0, 13));
            return true;
        }

        /// <summary>
        /// Draws the boundary as a dashed ink line; the material is tracked so OnDestroy releases
        /// it.
        /// </summary>
        public void AddArea(GameObject root, Vector3[] boundary)
        {
            var lines = new S57Lines();
            lines.Add(boundary, false, true);
            var material = S57Lines.Material(ChartAidSymbols.Ink);
            material.SetFloat("_Width", 1.5f);
            material.SetFloat("_DashPixels", 1.5f);
            material.SetFloat("_GapPixels", 3);
            materials.Add(material);
            Register(root, "Danger area: source boundary", lines.Mesh(), material);
        }

        /// <summary>
        /// With a spatial presentation, the mesh data is handed over and the mesh released at once;
        /// otherwise the mesh is kept and shown through a child MeshRenderer on root's layer.
        /// </summary>
        void Register(GameObject root, string name, Mesh mesh, Material material)
        {
            if (spatial != null)
            {
                spatial.Add(name, root.transform, mesh.vertices,
                    mesh.triangles,
                    mesh.colors.Length == mesh.vertexCount ? mesh.colors : null,
                    material, 0, MeshTopology.Triangles, mesh.uv, 1000, mesh.normals);
                Release(mesh);
            }
            else
            {
                meshes.Add(mesh);
                var child = new GameObject(name) { layer = root.layer };
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }

        public void Build()
        {
            // One material serves every batch and is released in OnDestroy.
            var material = new Material(Shader.Find("UXV30fleet/Chart hazards"));
            materials.Add(material);
            foreach (var batch in batches.Values)
            {
                // 32-bit indices because a batch uses four vertices per symbol and can pass 65535
                // vertices; normals carry metadata and uv carries corner offsets.
                var mesh = new Mesh
                {
                    indexFormat = IndexFormat.UInt32, vertices = batch.Vertices.ToArray(),
                    normals = batch.Metadata.ToArray(), uv = batch.Offsets.ToArray(),
                    triangles = batch.Indices.ToArray()
                };
                // All corners of a symbol sit on one point and get their size from offsets, so the
                // bounds are padded by 1000 to keep symbols near the edge from being culled.
                mesh.RecalculateBounds();
                var bounds = mesh.bounds;
                bounds.Expand(1000);
                mesh.bounds = bounds;
                Register(batch.Root, "Rocks wrecks obstructions", mesh, material);
            }
            labels.Build();
        }
        public void Refresh() => labels.RefreshLabels();

        /// <summary>
        /// Destroy is used in play mode, and DestroyImmediate otherwise, where Destroy is not
        /// allowed.
        /// </summary>
        static void Release(UnityEngine.Object o)
        {
            if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
        }

        void OnDestroy()
        {
            foreach (var material in materials) Release(material);
            foreach (var mesh in meshes) Release(mesh);
        }

        /// <summary>
        /// Vertices, Metadata and Offsets each gain four entries per symbol and stay index-aligned;
        /// Indices gains six.
        /// </summary>
        sealed class Batch
        {
            public GameObject Root;
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Metadata = new List<Vector3>();
            public readonly List<Vector2> Offsets = new List<Vector2>();
            public readonly List<int> Indices = new List<int>();
        }
    }
}
