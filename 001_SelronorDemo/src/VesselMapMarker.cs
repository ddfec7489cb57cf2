/*
 * Gives a vessel a hull and an outline symbol of fixed screen size that appears when the hull is
 * small on screen. Each instance joins a static list in Awake and leaves it in OnDestroy.
 * RenderAll updates every active one for the given camera. Render does nothing until Configure has
 * created the symbol.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class VesselMapMarker : MonoBehaviour
    {
        private static readonly List<VesselMapMarker> all = new List<VesselMapMarker>();
        public float Length = 9f, Beam = 3f, Draft = 1f; public Color Colour = Color.cyan;
        private VesselGraphic hull; private LineRenderer symbol; private Material material;
        private void Awake() { all.Add(this); }
        public void Configure(float length, float beam, float draft, Color colour)
        {
            Length = length; Beam = beam; Draft = draft; Colour = colour;
            hull = gameObject.AddComponent<VesselGraphic>(); hull.Configure(length, beam, draft, colour);
            symbol = new GameObject("Distant vessel symbol").AddComponent<LineRenderer>();
            symbol.transform.SetParent(transform, false); symbol.useWorldSpace = false; symbol.positionCount = 5; symbol.loop = true;
            material = new Material(Shader.Find("Sprites/Default")); symbol.sharedMaterial = material; symbol.startColor = symbol.endColor = colour;
        }
        public static void RenderAll(Camera camera)
        {
            foreach (VesselMapMarker marker in all) if (marker != null && marker.gameObject.activeInHierarchy) marker.Render(camera);
        }
        private void Render(Camera camera)
        {
            if (symbol == null) return;
            // World metres covered by one screen pixel at the vessel's depth from the camera.
            float metresPerPixel = ChartHoverIndex.MetresPerPixel(camera, camera.WorldToScreenPoint(transform.position).z);
            // The symbol shows when the hull spans under 18 pixels; a 9 m hull at 1 m per pixel
            // covers 9 px and is shown.
            symbol.enabled = Length / metresPerPixel < 18f;
            // Size equals 8 pixels in world units, so the pentagon pointing along +z keeps a
            // constant screen size. Its line width is 1.5 px, and y=1 lifts it above the local
            // plane.
            float size = metresPerPixel * 8f;
            symbol.SetPositions(new[] { new Vector3(0, 1, size * 1.4f), new Vector3(-size * .65f, 1, size * .35f), new Vector3(-size * .65f, 1, -size), new Vector3(size * .65f, 1, -size), new Vector3(size * .65f, 1, size * .35f) });
            symbol.startWidth = symbol.endWidth = metresPerPixel * 1.5f;
        }
        private void OnDestroy() { all.Remove(this); if (material != null) Destroy(material); }
    }
}
