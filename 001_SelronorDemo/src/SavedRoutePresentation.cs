/*
 * Draws saved routes marked showInBackground as dashed orange overlays with captions. Update
 * starts a rebuild whenever Refresh has set the dirty flag and the store and the AisGulfDemo on
 * the same object are ready. While the rebuild runs, no new one starts. On every frame, Update
 * also hides whichever saved route matches the controller's active plan id, so that only the
 * active plan draws for it. Load yields once per route and records each created node, mesh and
 * material for later destruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>
    /// Draws unselected local shared routes while its owner remains the sole controller source.
    /// </summary>
    public sealed class SavedRoutePresentation : MonoBehaviour
    {
        VoyageController controller;
        /// <summary>
        /// Initialize must be called before Update does anything, because a null controller stops
        /// every frame.
        /// </summary>
        VoyageWorkspace workspace;
        Camera primary;
        readonly List<Display> displays = new List<Display>();
        bool dirty = true;
        Coroutine refresh;

        public void Initialize(VoyageController owner, VoyageWorkspace studio, Camera camera)
        {
            controller = owner;
            workspace = studio;
            primary = camera;
        }

        public void Refresh() { dirty = true; }

        void Update()
        {
            if (controller == null) return;
            if (dirty && controller.StoreReady && GetComponent<AisGulfDemo>()?.Ready == true && refresh == null)
            {
                dirty = false;
                refresh = StartCoroutine(Load());
            }
            // The active route remains sole mutable owner. Deleting it reveals the persisted route.
            foreach (var display in displays)
                display.Node.SetActive(display.Id != controller.Plan.id);
        }

        IEnumerator Load()
        {
            // Earlier displays are destroyed first, so each rebuild replaces the set instead of
            // adding to it.
            foreach (var item in displays) { Destroy(item.Node); Destroy(item.Mesh); Destroy(item.Material); }
            displays.Clear();
            // ToArray snapshots the filtered list, so changes to Saved during the per-route yields
            // do not break the loop.
            foreach (var indexed in controller.Saved.Where(p => p.kind == "route" && p.showInBackground).ToArray())
            {
                // One route is built per frame, which spreads the cost of many saved routes.
                yield return null;
                try
                {
                    var plan = controller.Store.Get(indexed.id);
                    if (!plan.appearance.visible) continue;
                    var positions = plan.points.Select(p =>
                    {
                        var placed = ChartAnnotationSurface.Place(workspace.World(p.lat, p.lon));
                        // Points are lifted by aboveWater but never end below it; for example,
                        // with aboveWater 2, a placed y of −5 gives 2 and a placed y of 1 gives 3.
                        placed.y = Mathf.Max(plan.appearance.aboveWater, placed.y + plan.appearance.aboveWater);
                        return placed;
                    }).ToArray();
                    // Drape is off because the positions above are already placed and lifted.
                    var lines = new S57Lines(); lines.Add(positions, false, false);
                    var mesh = lines.Mesh();
                    var material = S57Lines.Material(new Color(1f, .65f, .12f, .65f));
                    material.SetFloat("_Width", plan.appearance.width); material.SetFloat("_DashPixels", 6f);
                    material.SetFloat("_GapPixels", 6f); material.renderQueue = 3379;
                    // ZTest Always with queue 3379 draws the dashes over other scene geometry.
                    material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    var node = new GameObject("Saved personal route " + plan.name);
                    node.transform.SetParent(transform, false);
                    node.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = node.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                    // The line shows only for a route that is land-checked, has validation version
                    // 1 and has no Land issue; the caption overlay is still attached either way.
                    renderer.enabled = plan.landChecked && plan.validationVersion == 1 &&
                        !plan.issues.Any(i => (i.problems & RouteProblem.Land) != 0);
                    var overlay = node.AddComponent<RouteNavigationOverlay>();
                    overlay.Initialize(primary, new Rect(12f, 12f, 390f, Screen.height - 24)); overlay.Appearance = plan.appearance;
                    overlay.Caption = true; overlay.ShowLegs = false; overlay.Draft = true;
                    overlay.Issues = plan.issues; overlay.DiagnosticsStale = true;
                    // The bearing is atan2(dx, dz) wrapped to [0, 360); for example, a point one
                    // unit along +X from a gives 90.
                    overlay.SetRoute(plan.name, positions, (a, b) => Mathf.Repeat(Mathf.Atan2(b.x - a.x, b.z - a.z) *
                        Mathf.Rad2Deg, 360));
                    displays.Add(new Display { Id = plan.id, Node = node, Mesh = mesh, Material = material });
                }
                catch (Exception exception) { workspace.Status = "Tallennettu reitti: " + exception.Message; }
            }
            // Clearing the handle lets Update start the next rebuild when one is requested.
            refresh = null;
        }

        void OnDisable()
        {
            // A load cut short by disabling is run again once the component is enabled.
            if (refresh == null) return;
            StopCoroutine(refresh);
            refresh = null;
            dirty = true;
        }

        void OnDestroy()
        {
            // Only meshes and materials need explicit destruction here, because the nodes are
            // children of this transform.
            foreach (var item in displays)
            {
                if (item.Mesh != null) Destroy(item.Mesh);
                if (item.Material != null) Destroy(item.Material);
            }
        }

        sealed class Display { public string Id; public GameObject Node; public Material Material; public Mesh Mesh; }
    }
}
