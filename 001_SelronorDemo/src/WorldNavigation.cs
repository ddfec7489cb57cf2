using System;
using Selronor.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Selronor.Demo
{
    /// <summary>
    /// Carries the view between the world atlas and the regional scenes. The atlas map is
    /// equirectangular in metres: x is longitude and z latitude, each degree one degree of the WGS84
    /// equator (Scale), so the atlas spans ±180 × Scale east-west and ±90 × Scale north-south, as
    /// WorldAtlasDemo wraps and clamps it with the scale of its data.
    /// </summary>
    public static class WorldNavigation
    {
        /// <summary>Metres of one degree along the WGS84 equator, 6378137 × π / 180.</summary>
        const double Scale = 6378137 * Math.PI / 180;
        /// <summary>
        /// WorldAtlasDemo hands over below this view distance; a region is near when its point lies
        /// within the same distance of the view centre.
        /// </summary>
        const float Handover = 100000;
        /// <summary>The regional scenes with detailed data, at the points the atlas buttons open.</summary>
        static readonly (string Scene, double Latitude, double Longitude)[] regions =
            { ("Kotka3D", 60.440, 26.940), ("NoaaCharts", 51.413, 179.280) };

        /// <summary>Set with Latitude, Longitude and Distance when a regional scene opens the atlas; the atlas clears it.</summary>
        public static bool PendingWorld;
        public static double Latitude, Longitude;
        public static float Distance;
        static string regionScene;
        static double regionLatitude, regionLongitude;
        static float regionDistance;
        /// <summary>A regional scene has been asked for, so later calls of EnterDetail do nothing.</summary>
        static bool requested;

        public static Vector3 World(double lat, double lon)
        {
            return new Vector3((float)(lon * Scale), 0, (float)(lat * Scale));
        }

        /// <summary>Inverse of World: x is the latitude and y the longitude.</summary>
        public static Vector2 Geographic(Vector3 world)
        {
            return new Vector2((float)(world.z / Scale), (float)(world.x / Scale));
        }

        /// <summary>The nearest regional scene within the handover distance of a point, or null.</summary>
        public static string Region(double lat, double lon)
        {
            string scene = null; double best = Handover;
            foreach (var region in regions)
            {
                double d = OpenCpnGeodesy.Inverse(new GeoPosition(lat, lon), new GeoPosition(region.Latitude, region.Longitude)).DistanceMetres;
                if (d < best) { best = d; scene = region.Scene; }
            }
            return scene;
        }

        /// <summary>Loads a regional scene, whose RegionalWorldLink then centres the view on the target.</summary>
        public static void GoRegion(string scene, double lat, double lon, float distance)
        {
            regionScene = scene; regionLatitude = lat; regionLongitude = lon; regionDistance = distance;
            requested = true;
            SceneManager.LoadScene(scene);
        }

        /// <summary>
        /// Called by the atlas every frame below the handover distance. Near a region its scene is
        /// loaded once; elsewhere the atlas stays.
        /// </summary>
        public static void EnterDetail(float lat, float lon, float distance)
        {
            if (requested) return;
            string scene = Region(lat, lon);
            if (scene != null) GoRegion(scene, lat, lon, distance);
        }

        /// <summary>
        /// Opens the atlas at a regional view. The distance is kept at least the handover distance,
        /// so the atlas does not hand the view straight back.
        /// </summary>
        internal static void OpenWorld(double lat, double lon, float distance)
        {
            Latitude = lat; Longitude = lon; Distance = Mathf.Max(distance, Handover);
            PendingWorld = true; requested = false;
            SceneManager.LoadScene("WorldAtlas");
        }

        /// <summary>
        /// Hands the pending regional target to the scene it was set for, once; whichever linked
        /// scene comes next clears it.
        /// </summary>
        internal static bool TakeRegion(out GeoPosition target, out float distance)
        {
            string scene = regionScene; regionScene = null;
            target = default; distance = regionDistance;
            if (scene == null || scene != SceneManager.GetActiveScene().name) return false;
            target = new GeoPosition(regionLatitude, regionLongitude);
            return true;
        }
    }

    /// <summary>Joins a regional scene's camera to the world atlas, in both directions.</summary>
    public sealed class RegionalWorldLink : MonoBehaviour
    {
        Camera view;
        GeoPosition origin;
        double shiftX, shiftZ;

        /// <summary>
        /// Positions are local metres from origin (AisTraffic.Project) plus the shift. A target set
        /// in the atlas for this scene is focused at once.
        /// </summary>
        public static RegionalWorldLink Attach(Camera camera, GeoPosition origin, double shiftX, double shiftZ, Action<Vector3, float> focus)
        {
            RegionalWorldLink link = camera.gameObject.AddComponent<RegionalWorldLink>();
            link.view = camera; link.origin = origin; link.shiftX = shiftX; link.shiftZ = shiftZ;
            if (WorldNavigation.TakeRegion(out GeoPosition target, out float distance))
            {
                Point p = AisTraffic.Project(origin, target);
                focus(new Vector3((float)(p.X + shiftX), 0, (float)(p.Z + shiftZ)), distance);
            }
            return link;
        }

        /// <summary>Opens the world atlas at this view's centre and distance.</summary>
        public void OpenWorld()
        {
            MapViewportRig rig = GetComponent<MapViewportRig>();
            Vector3 centre = rig != null ? SurfaceCamera.Pivot(rig.Centre(0)) : new Vector3((float)shiftX, 0, (float)shiftZ);
            // The local offset becomes distance and bearing from origin, e.g. east 300 and north 400
            // give 500 m at about 36.9 degrees.
            double east = centre.x - shiftX, north = centre.z - shiftZ;
            GeoPosition g = OpenCpnGeodesy.TravelWorld(origin, Math.Sqrt(east * east + north * north), Math.Atan2(east, north) * 180 / Math.PI);
            WorldNavigation.OpenWorld(g.Latitude, g.Longitude, Vector3.Distance(view.transform.position, centre));
        }
    }

    /// <summary>Part of the world demonstration views, which the distribution build leaves out.</summary>
    public sealed class WorldBackdrop : MonoBehaviour
    {
    }
}
