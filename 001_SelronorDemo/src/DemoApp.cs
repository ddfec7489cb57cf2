/*
 * Holds three parts of the chart demo: a self-test for seabed colouring by S-57 depth areas and
 * its baked byte cache, a builder that turns S-57 light point features into light objects in the
 * scene, and the routing data container with its binary cache reader. The self-test drives
 * SeabedDisplay and DepthAreaColourCache through flat, shifted, uncovered and sloped surfaces. It
 * throws at the first failed expectation and otherwise returns the number of passed checks.
 * EncRoutingData builds its land and depth surfaces from its arrays on first access and then keeps
 * them.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using GeoPosition = Selronor.Core.GeoPosition;
using Selronor.Core;

namespace Selronor.Demo
{
    internal static class DepthAreaColourChecks
    {
        /// <summary>
        /// Each check either throws with its name or increments the count, so a normal return means
        /// every listed expectation held.
        /// </summary>
        public static int Run()
        {
            int passed = 0;
            void Check(bool ok, string name)
            {
                if (!ok) throw new Exception("Depth area colour: " + name);
                passed++;
            }
            // Eight samples at 6 m form three 100 m squares side by side along x, two triangles
            // per square, so corners 0–5, 6–11 and 12–17 belong to the first, second and third
            // square.
            SeabedDisplay.Surface surface = new SeabedDisplay.Surface();
            surface.Samples = new[] {
                new Vector3(0, 6, 0), new Vector3(100, 6, 0), new Vector3(0, 6, 100),
                new Vector3(100, 6, 100), new Vector3(200, 6, 0), new Vector3(200, 6, 100),
                new Vector3(300, 6, 0), new Vector3(300, 6, 100),
            };
            surface.Triangles = new[] { 0, 2, 1, 1, 2, 3, 1, 3, 4, 4, 3, 5, 4, 5, 6, 6, 5, 7 };
            SurfaceMeshLod.Result original = SeabedDisplay.BottomGeometry(surface, 3f, null, null);
            EncRoutingData data = new EncRoutingData();
            // Two chart areas cover the first square at 3 m and the second at 6 m, with shared
            // edges at x = 100; the third square, x 200–300, has no source coverage.
            data.depthVertices = new[] {
                new ChartDepthVertex { x = 0f, z = 0f, depth = 3f }, new ChartDepthVertex { x = 100f, z = 0f, depth = 3f },
                new ChartDepthVertex { x = 0f, z = 100f, depth = 3f }, new ChartDepthVertex { x = 100f, z = 100f, depth = 3f },
                new ChartDepthVertex { x = 100f, z = 0f, depth = 6f }, new ChartDepthVertex { x = 200f, z = 0f, depth = 6f },
                new ChartDepthVertex { x = 100f, z = 100f, depth = 6f }, new ChartDepthVertex { x = 200f, z = 100f, depth = 6f },
            };
            data.depthTriangles = new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5, 5, 6, 7 };
            // The colour class is read back through the alpha channel: 0.2, 0.4, 0.6 and 0.8 for
            // the four classes, with 1 meaning the interpolated fallback.
            SurfaceMeshLod.Result corrected = SeabedDisplay.ApplyChartAreaClasses(surface, original, data);
            Check(corrected.Indices.Length == surface.Triangles.Length, "triangle count preserved");
            for (int i = 0; i < surface.Triangles.Length; i++)
                Check(corrected.Vertices[corrected.Indices[i]] == original.Vertices[original.Indices[i]] &&
                    corrected.Normals[corrected.Indices[i]] == original.Normals[original.Indices[i]],
                    "positions and lighting normals unchanged at corner " + i);
            Check(Enumerable.Range(0, 6).All(i => corrected.Colors[corrected.Indices[i]].a == 0.4f),
                "flat 6 m surface inside 3-6 m source area uses shallow class");
            Check(Enumerable.Range(6, 6).All(i => corrected.Colors[corrected.Indices[i]].a == 0.6f),
                "same flat surface outside shallow area uses deeper class");
            Check(Enumerable.Range(12, 6).All(i => corrected.Colors[corrected.Indices[i]].a == 1f),
                "missing source coverage retains interpolated colour fallback");
            Check(surface.Samples.All(p => p.y == 6f) && surface.Triangles.SequenceEqual(new[] {
                    0, 2, 1, 1, 2, 3, 1, 3, 4, 4, 3, 5, 4, 5, 6, 6, 5, 7
                }) && original.Colors.All(c => c.a == 1f), "survey surface and original geometry not modified");
            // With no chart data the original result object itself comes back, not a recoloured
            // copy.
            Check(ReferenceEquals(original, SeabedDisplay.ApplyChartAreaClasses(surface, original, null)),
                "absent source data makes no colour inference");

            // The cache holds one class byte per triangle, here six bytes after its header.
            byte[] cache = DepthAreaColourCache.Write(surface, data);
            byte[] cached = DepthAreaColourCache.Read(cache, surface, data);
            Check(cached != null && cached.Length == surface.Triangles.Length / 3, "baked colour cache roundtrip");
            SurfaceMeshLod.Result fromCache = SeabedDisplay.BottomGeometry(surface, 3f, data, cached);
            Check(fromCache.Indices.SequenceEqual(corrected.Indices) && fromCache.Colors.SequenceEqual(corrected.Colors),
                "cached colour geometry equals original-area calculation");
            // The sample is saved and restored so that each invalidation check changes exactly one
            // input.
            var changedVertex = surface.Samples[0];
            surface.Samples[0].y += 0.01f;
            Check(DepthAreaColourCache.Read(cache, surface, data) == null, "changed display depth invalidates colour cache");
            surface.Samples[0] = changedVertex;
            data.depthVertices[0].depth += 1f;
            Check(DepthAreaColourCache.Read(cache, surface, data) == null, "changed original area invalidates colour cache");
            data.depthVertices[0].depth -= 1f;
            Check(DepthAreaColourCache.Read(cache.Take(cache.Length - 1).ToArray(), surface, data) == null, "truncated cache rejected");
            // 255 is outside the class range, so a cache with intact length but an unknown class
            // must still be refused.
            cache[cache.Length - 1] = 255;
            Check(DepthAreaColourCache.Read(cache, surface, data) == null, "invalid colour class rejected");

            // Moving the whole surface to 10 m checks the threshold case: the second square
            // (corner 6) still takes the 0.6 class from its 6 m source area.
            surface.Samples = surface.Samples.Select(p => new Vector3(p.x, 10, p.z)).ToArray();
            SurfaceMeshLod.Result threshold = SeabedDisplay.BottomGeometry(surface, 3f, data);
            Check(threshold.Colors[threshold.Indices[6]].a == 0.6f, "flat 10 m threshold also uses original shallower area");
            surface.Samples = surface.Samples.Select(p => new Vector3(p.x, 3, p.z)).ToArray();
            for (int i = 0; i < 4; i++) data.depthVertices[i].depth = 1f;
            // A fresh instance is needed because Depth caches its surface in a non-serialized
            // field on first access, so the old object would keep the previous depths.
            data = new EncRoutingData { depthVertices = data.depthVertices, depthTriangles = data.depthTriangles };
            SurfaceMeshLod.Result darkest = SeabedDisplay.BottomGeometry(surface, 3f, data);
            Check(darkest.Colors[darkest.Indices[0]].a == 0.2f, "flat 3 m plateau inside shallow source uses darkest class");
            Check(darkest.Colors[darkest.Indices[6]].a == 0.6f, "same 3 m plateau respects deeper source coverage");
            // With every area at 15 m, the first square reaches the fourth class, alpha 0.8, and
            // its cache byte is 4.
            for (int i = 0; i < data.depthVertices.Length; i++) data.depthVertices[i].depth = 15f;
            data = new EncRoutingData { depthVertices = data.depthVertices, depthTriangles = data.depthTriangles };
            SurfaceMeshLod.Result fourthClass = SeabedDisplay.BottomGeometry(surface, 3f, data);
            Check(fourthClass.Colors[fourthClass.Indices[0]].a == 0.8f, "fourth class does not collide with vertex keys");
            byte[] fourth = DepthAreaColourCache.Write(surface, data);
            Check(DepthAreaColourCache.Read(fourth, surface, data).Any(c => c == 4), "deepest class cache roundtrip");
            // Overwriting the first and fourth header bytes imitates an older three-band cache
            // header, which Read must refuse.
            fourth[0] = (byte)'D';
            fourth[3] = (byte)'1';
            Check(DepthAreaColourCache.Read(fourth, surface, data) == null, "previous three-band cache rejected");
            // Depth rises 0.1 m per sample, so no triangle is flat and every corner keeps the
            // alpha 1 interpolated colour.
            surface.Samples = surface.Samples.Select((p, i) => new Vector3(p.x, 6 + i * 0.1f, p.z)).ToArray();
            SurfaceMeshLod.Result sloped = SeabedDisplay.BottomGeometry(surface, 3f, data);
            Check(sloped.Colors.All(c => c.a == 1f), "non-flat surveyed slope retains depth interpolation");
            return passed;
        }
    }
    public static class EncLightObjects
    {
        /// <summary>
        /// JsonUtility target that reads only the COLOUR array; when the field is absent the array
        /// stays empty and FirstOrDefault yields null.
        /// </summary>
        [Serializable] private sealed class Colours { public string[] COLOUR = Array.Empty<string>(); }

        /// <summary>
        /// Pulls the first number after the quoted field name out of raw JSON text with a regex,
        /// parsed invariantly; returns false and leaves 0 when the field is missing or not a plain
        /// decimal.
        /// </summary>
        private static bool Number(string json, string field, out float value)
        {
            value = 0f;
            Match match = Regex.Match(json ?? "", "\"" + field + "\"\\s*:\\s*(-?[0-9]+(?:[.][0-9]+)?)");
            return match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Groups displayed LIGHTS point features by exact position, merges their sectors into one
        /// MarineLight, and places one ChartLightObject per position under the parent.
        /// </summary>
        public static void Build(EncData data, Transform parent, Camera camera, GeoPosition origin)
        {
            // One S‑57 object may segment the same point into adjacent geometry rows; do not expose duplicates.
            var groups = data.features.Where(f => f.kind == "LIGHTS" && f.displayed && f.isPoint)
                .GroupBy(f => f.x.ToString("R", CultureInfo.InvariantCulture) + ":" +
                    f.z.ToString("R", CultureInfo.InvariantCulture));
            foreach (var group in groups)
            {
                GeoPosition geo;
                EncFeature first = group.First();
                // Each feature row contributes at most one sector; rows whose first colour code is
                // unmapped are dropped.
                LightSector[] sectors = group.Select(f =>
                {
                    var colors = JsonUtility.FromJson<Colours>(f.attributes ?? "{}").COLOUR;
                    // Only the first COLOUR code counts: 1, 3, 4 and 6 map to the short colour
                    // keys, and any other code gives no sector.
                    string colour = colors.FirstOrDefault() == "1" ? "v" : colors.FirstOrDefault() == "3" ? "p" :
                        colors.FirstOrDefault() == "4" ? "vi" : colors.FirstOrDefault() == "6" ? "k" : null;
                    if (colour == null) return null;
                    float start = 0f, end = 0f;
                    // A sector is limited only when both SECTR1 and SECTR2 parse; if either is
                    // missing the light is treated as a full circle.
                    bool limited = Number(f.attributes, "SECTR1", out start) &&
                        Number(f.attributes, "SECTR2", out end);
                    return new LightSector { colour = colour, start = start, end = end, fullCircle = !limited,
                        bearingConvention = "observer-to-light" };
                }).Where(s => s != null).ToArray();
                // Returns the unit chart-plane vector for a bearing by travelling 1000 m from the
                // light's geographic position, projecting that point relative to the origin and
                // subtracting the light's chart position; it reads geo, which is assigned before
                // the call below.
                Vector3 Direction(double bearing)
                {
                    Point around = AisTraffic.Project(origin, OpenCpnGeodesy.Travel(geo, 1000, bearing));
                    return new Vector3((float)around.X - first.x, 0, (float)around.Z - first.z).normalized;
                }
                // Positions whose rows all lacked a usable colour create no object.
                if (sectors.Length == 0) continue;
                var light = new MarineLight { id = first.name, kind = "S-57 loisto",
                    signature = "", exact = "S-57: vaiheiden tarkat kestot puuttuvat", sectors = sectors };
                // Height, range and character come only from the first row of the group; VALNMR
                // fills both nominal and optical range, and LITCHR 1 marks a fixed, always-on
                // light.
                if (Number(first.attributes, "HEIGHT", out float height)) { light.hasWaterHeight = true; light.heightWater = height; }
                if (Number(first.attributes, "VALNMR", out float nominal))
                { light.hasNominalRange = true; light.nominalRange = nominal; light.hasOpticalRange = true; light.opticalRange = nominal; }
                if (Number(first.attributes, "LITCHR", out float character) && character == 1)
                { light.alwaysOn = true; light.signature = "F"; }
                Vector3 chartPosition = new Vector3(first.x, 0, first.z);
                // Native chart tiles are planar around their own origin, so the
                // distance cannot be converted back with the cell's projection.
                // Never clamp it into a plausible-but-wrong Earth position.
                double planarDistance = Math.Sqrt(first.x * (double)first.x + first.z * (double)first.z);
                // Features without a stored geographic position that lie more than 5,000 km from
                // the origin are skipped rather than placed.
                if (!first.hasGeoPosition && planarDistance > 5000000) continue;
                // A stored latitude and longitude wins; otherwise the position is reconstructed by
                // travelling from the origin along the planar distance and bearing.
                geo = first.hasGeoPosition ? new GeoPosition(first.latitude, first.longitude) :
                    OpenCpnGeodesy.Travel(origin, planarDistance,
                        Math.Atan2(first.x, first.z) * 180 / Math.PI);
                GameObject lightObj = new GameObject("ENC light " + first.name);
                lightObj.transform.SetParent(parent, false);
                // Direction(0) and Direction(90) give the chart-plane vectors for north and east
                // at the light's position.
                lightObj.AddComponent<ChartLightObject>().Configure(camera, first.name, light,
                    chartPosition, Direction(0), Direction(90), false, 0, 0, 3, 500);
            }
        }
    }

    [Serializable]
    public sealed class EncRoutingBarrier
    {
        public string kind;
        public string source;
        public ChartPoint[] points;
    }

    [Serializable]
    public sealed class EncRoutingData
    {
        public int version;
        public string source;
        public string[] cells;
        public ChartDepthVertex[] depthVertices;
        public int[] depthTriangles;
        public LandVertex[] landVertices;
        public int[] landTriangles;
        public EncRoutingBarrier[] barriers;
        public float minX, minZ, maxX, maxZ;
        [NonSerialized] private LandSurfaceGeometry land;
        [NonSerialized] private LandSurfaceGeometry depth;
        /// <summary>
        /// Built once from the land arrays on first access; later changes to landVertices or
        /// landTriangles are not picked up by this instance.
        /// </summary>
        public LandSurfaceGeometry Land => land ?? (land = new LandSurfaceGeometry(landVertices, landTriangles, 1f, false));
        /// <summary>
        /// Depths become negative elevations, so a 3 m sounding is stored as elevation -3; like
        /// Land it is built once and kept.
        /// </summary>
        public LandSurfaceGeometry Depth => depth ?? (depth = new LandSurfaceGeometry(
            depthVertices.Select(p => new LandVertex { x = p.x, z = p.z, elevation = -p.depth }).ToArray(), depthTriangles, 1f, false));

        /// <summary>
        /// Parses the binary routing cache in a fixed order: header, source, cells, bounds, depth
        /// mesh, land mesh, then barriers. Any bad count, short read, out-of-range index or
        /// leftover byte throws instead of returning partial data.
        /// </summary>
        public static EncRoutingData Read(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes)) using (var reader = new BinaryReader(stream))
            {
                // Every length prefix is range-checked before allocation, so a corrupt count
                // cannot request an oversized array.
                int Count(int max) { int n = reader.ReadInt32(); if (n < 0 || n > max) throw new InvalidDataException("Invalid S-57 routing cache count"); return n; }
                // Text is length-prefixed UTF-8 of at most 100000 bytes; a short read throws
                // instead of returning a truncated string.
                string Text() { int length = Count(100000); byte[] raw = reader.ReadBytes(length); if (raw.Length != length) throw new EndOfStreamException(); return Encoding.UTF8.GetString(raw); }
                // Triangle lists must be a multiple of three, and each index must fall inside the
                // vertex array read just before it.
                int[] Indices(int vertices) { int count = Count(30000000); if (count % 3 != 0) throw new InvalidDataException("Invalid routing triangles"); int[] data = new int[count]; for (int i = 0; i < count; i++) { data[i] = reader.ReadInt32(); if (data[i] < 0 || data[i] >= vertices) throw new InvalidDataException("Routing vertex index outside mesh"); } return data; }
                // The header must hold the expected magic number followed by format version 1.
                if (reader.ReadInt32() != 827479630 || reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported S-57 routing cache");
                // version is fixed at 1 because the header check accepts no other version.
                var result = new EncRoutingData { version = 1, source = Text(), cells = new string[Count(512)] };
                for (int i = 0; i < result.cells.Length; i++) result.cells[i] = Text();
                result.minX = reader.ReadSingle(); result.minZ = reader.ReadSingle(); result.maxX = reader.ReadSingle(); result.maxZ = reader.ReadSingle();
                result.depthVertices = new ChartDepthVertex[Count(10000000)];
                for (int i = 0; i < result.depthVertices.Length; i++) result.depthVertices[i] = new ChartDepthVertex { x = reader.ReadSingle(), z = reader.ReadSingle(), depth = reader.ReadSingle() };
                result.depthTriangles = Indices(result.depthVertices.Length);
                result.landVertices = new LandVertex[Count(10000000)];
                for (int i = 0; i < result.landVertices.Length; i++) result.landVertices[i] = new LandVertex { x = reader.ReadSingle(), z = reader.ReadSingle(), elevation = reader.ReadSingle() };
                result.landTriangles = Indices(result.landVertices.Length);
                result.barriers = new EncRoutingBarrier[Count(1000000)];
                for (int i = 0; i < result.barriers.Length; i++) { var barrier = new EncRoutingBarrier { kind = Text(), source = Text(), points = new ChartPoint[Count(100000)] }; for (int n = 0; n < barrier.points.Length; n++) barrier.points[n] = new ChartPoint { x = reader.ReadSingle(), z = reader.ReadSingle() }; result.barriers[i] = barrier; }
                // The whole buffer must be consumed; extra bytes after the barriers mean the
                // layout does not match.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing S-57 routing cache data");
                return result;
            }
        }
    }
}
