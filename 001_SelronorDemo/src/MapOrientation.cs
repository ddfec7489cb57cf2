/*
 * Computes, per camera, the on-screen yaw of geographic north at the ground point under the view
 * centre. Attach adds the component to a camera, stores the geographic origin and world shift used
 * to turn ground coordinates back into a position, and exposes the newest instance as Current.
 * NorthYaw maps the centre hit to a geographic mark, steps 1000 at bearing 0 from it, projects
 * both points and takes the angle between them, caching the result per camera.
 */
using System;
using System.Collections.Generic;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Finds the on-screen direction of geographic north on the chart for a camera.</summary>
    public sealed class MapOrientation : MonoBehaviour
    {
        public static MapOrientation Current { get; private set; }
        private GeoPosition origin;
        private double shiftX, shiftZ;
        private readonly Dictionary<Camera, Cached> cache = new Dictionary<Camera, Cached>();
        private sealed class Cached { public float Time; public float Yaw; }

        public static void Attach(Camera camera, GeoPosition frame, double x = 0, double z = 0)
        {
            MapOrientation orientation = camera.gameObject.AddComponent<MapOrientation>();
            orientation.origin = frame; orientation.shiftX = x; orientation.shiftZ = z;
            Current = orientation;
        }

        /// <summary>Horizontal direction of north at the centre of the view, refreshed at most every 0.1 seconds.</summary>
        public float NorthYaw(Camera camera)
        {
            // A new camera entry starts at Time -1, so its first call is never answered from the
            // cache.
            if (!cache.TryGetValue(camera, out Cached cached)) cache[camera] = cached = new Cached { Time = -1f };
            if (Time.unscaledTime - cached.Time < 0.1f) return cached.Yaw;
            cached.Time = Time.unscaledTime;
            try
            {
                Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
                // On a miss the old yaw is kept, and the timestamp set above stops the raycast
                // being retried for another 0.1 s.
                if (!SurfaceCamera.Raycast(ray, out Vector3 ground)) return cached.Yaw;
                // The shifted hit becomes a distance and a bearing clockwise from +Z: east 300 and
                // north 400 give 500 at Atan2(300, 400), about 36.87°.
                double eastMeters = ground.x - shiftX, northMeters = ground.z - shiftZ;
                GeoPosition mark = OpenCpnGeodesy.TravelWorld(origin,
                    Math.Sqrt(eastMeters * eastMeters + northMeters * northMeters),
                    Math.Atan2(eastMeters, northMeters) * 180 / Math.PI);
                Point center = AisTraffic.Project(origin, mark);
                Point north = AisTraffic.Project(origin, OpenCpnGeodesy.Travel(mark, 1000, 0));
                // Atan2(dx, dz) measures the projected north step from the +Z axis, so a step
                // straight along +Z gives 0.
                cached.Yaw = (float)(Math.Atan2(north.X - center.X, north.Z - center.Z) * 180 / Math.PI);
            }
            catch (InvalidOperationException) { cached.Yaw = 0; }
            catch (ArgumentOutOfRangeException) { cached.Yaw = 0; }
            return cached.Yaw;
        }
        /// <summary>
        /// Current is cleared only if it still points here, so destroying an older instance leaves
        /// a newer one in place.
        /// </summary>
        private void OnDestroy() { if (Current == this) Current = null; }
    }
}
