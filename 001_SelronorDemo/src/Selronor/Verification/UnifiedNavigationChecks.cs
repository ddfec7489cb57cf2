/*
 * Runs a fixed sequence of self-checks over navigation sentence parsing, chart encryption,
 * geodesy, terrain geometry, the startup cache and light-sector drawing, building small inputs in
 * memory and asserting on what the demo types return. The local Check either throws with the
 * failed check's name or increments a counter, so the first failure stops every later check.
 * Several checks reuse state from earlier ones: the depth and position parsers carry values across
 * sentences, the encrypted packet is altered after its round trip, and the large surface feeds the
 * line-clipping check. Unity objects are created under try/finally so they are destroyed even when
 * a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Selronor.Core;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Verification
{
    public static class UnifiedNavigationChecks
    {
        public static int Run()
        {
            var count = 0;
            void Check(bool ok, string name)
            {
                if (!ok) throw new Exception("Unified navigation: " + name);
                count++;
            }
            // Wraps a sentence body in NMEA framing: the checksum is the XOR of every character
            // between '$' and '*', printed as two upper-case hex digits, e.g. body "AB" gives 0x41
            // ^ 0x42 = 0x03 and "$AB*03".
            string Sentence(string value)
            {
                byte checksum = 0;
                foreach (var c in value) checksum ^= (byte)c;
                return "$" + value + "*" + checksum.ToString("X2");
            }
            // One timestamp is passed to every Parse so the freshness checks can measure exact
            // offsets from it.
            var now = DateTime.UtcNow;
            var state = new NmeaFix();
            var depth = new NmeaFix();
            // The second DPT field is not added to the stored depth, and a depth sentence alone
            // leaves the position fix invalid.
            Check(depth.Parse(Sentence("SDDPT,6.4,1.2"), now) &&
                  depth.Depth == 6.4 && !depth.Valid, "DPT keeps measured transducer depth independent of GPS and offset");
            // The freshness window ends between 4 and 5 seconds after the parse time.
            Check(depth.DepthFresh(now.AddSeconds(4)) && !depth.DepthFresh(now.AddSeconds(5)),
                  "stale sounder measurement expires");
            // DBT carries the depth in three units; the expected 10 comes from the field tagged M,
            // not from the first field, 32.8.
            Check(depth.Parse(Sentence("SDDBT,32.8,f,10.0,M,5.5,F"), now) && depth.Depth == 10,
                  "DBT reads metre field");
            // Each rejected sentence must leave the earlier 10 m reading in place: a wrong unit
            // tag on the metre field, a negative depth, and a literal "*00" checksum that is
            // expected not to match its body.
            Check(!depth.Parse(Sentence("SDDBT,32.8,f,10.0,f,5.5,F"), now) &&
                  !depth.Parse(Sentence("SDDPT,-1,0"), now) && !depth.Parse("$SDDPT,4,0*00", now) &&
                  depth.Depth == 10, "invalid sounder units, negative depth and bad checksum cannot overwrite measurement");
            Check(state.Parse(Sentence("GNRMC,120000,A,6027.960,N,02656.760,E,5.2,90,141026,,,A"), now),
                  "GN RMC accepted with checksum");
            // Coordinates are degrees plus minutes over 60: 6027.960 gives 60 + 27.960/60 =
            // 60.466, and 02656.760 gives 26 + 56.760/60 = 26.946.
            Check(Math.Abs(state.Latitude - 60.466) < 0.000001 && Math.Abs(state.Longitude - 26.946) < 0.000001 &&
                  state.Speed == 5.2 && state.Course == 90, "RMC position and motion decoded");
            Check(state.Fresh(now.AddSeconds(4)) && !state.Fresh(now.AddSeconds(5)),
                  "old GPS fix expires without movement extrapolation");
            // Saved so the rejected sentence below can be shown not to move the fix.
            var previous = state.Latitude;
            Check(!state.Parse("$GNRMC,120000,A,0000,N,00000,E,5,90,141026*00", now) &&
                  state.Latitude == previous, "invalid checksum cannot change position");
            // A minutes field of 60.0 is out of range, so the sentence fails even though its
            // checksum is correct.
            Check(!state.Parse(Sentence("GPRMC,120000,A,6060.0,N,02656.760,E,5,90,141026"), now),
                  "invalid coordinate minutes rejected");
            // Status V with empty fields must still parse but clear validity; the following GGA
            // must restore it.
            Check(state.Parse(Sentence("GPRMC,120000,V,,,,,,,141026"), now) && !state.Valid,
                  "void RMC invalidates fix immediately");
            Check(state.Parse(Sentence("GPGGA,120001,6027.960,N,02656.760,E,1,09,1.0,10,M,0,M,,"), now) &&
                  state.Valid && state.Satellites == 9, "GGA restores valid position");
            Check(state.Parse(Sentence("GPVTG,45,T,,M,7.2,N,13.3,K,A"), now) &&
                  state.Course == 45 && state.Speed == 7.2, "VTG true course and knot speed");
            // Course stays at the VTG value 45 while heading takes 270, so the two are kept in
            // separate fields.
            Check(state.Parse(Sentence("GPHDT,270,T"), now) && state.Heading == 270 && state.Course == 45,
                  "heading does not overwrite COG");
            // Fix quality 0 clears validity even though coordinates are present.
            Check(state.Parse(Sentence("GPGGA,120002,6027.960,N,02656.760,E,0,00,9,0,M,0,M,,"), now) &&
                  !state.Valid, "no-fix GGA invalidates location");
            var input = Encoding.UTF8.GetBytes("S-57 test content");
            // Local encryption is applied with true and reversed with false; the output must
            // differ from the input and decrypt back to it.
            var local = ChartEncryption.Local(input, true);
            Check(!input.SequenceEqual(local) && input.SequenceEqual(ChartEncryption.Local(local, false)),
                  "DPAPI local encryption roundtrip");
            var password = "verification-secret-123";
            // Export and Import share the password; a wrong one must raise CryptographicException
            // rather than return other bytes.
            var packet = ChartEncryption.Export(input, password);
            Check(input.SequenceEqual(ChartEncryption.Import(packet, password)),
                  "portable encrypted packet roundtrip");
            bool wrongPasswordRejected = false;
            try { ChartEncryption.Import(packet, "wrong-password"); }
            catch (CryptographicException) { wrongPasswordRejected = true; }
            Check(wrongPasswordRejected, "wrong packet password rejected");
            // Flipping the low bit of byte 40 alters the packet after the successful round trip;
            // Import with the right password must then throw.
            packet[40] ^= 1;
            bool modificationRejected = false;
            try { ChartEncryption.Import(packet, password); }
            catch (CryptographicException) { modificationRejected = true; }
            Check(modificationRejected, "modified ciphertext rejected before decryption");
            // The target lies near the 180th meridian, far from the origin; travelling the inverse
            // distance along its initial bearing must land within 1 cm of the target.
            var origin = new GeoPosition(60.466, 26.946);
            var target = new GeoPosition(51.413, 179.280);
            var globalLeg = OpenCpnGeodesy.Inverse(origin, target);
            var travelled = OpenCpnGeodesy.TravelWorld(origin, globalLeg.DistanceMetres,
                                                       globalLeg.InitialBearingDegrees);
            Check(OpenCpnGeodesy.Inverse(travelled, target).DistanceMetres < 0.01,
                  "world coordinate inverse follows the actual geodesic through bounded legs");

            // Points are cloned first so the check can prove Soften returns normals without
            // touching the positions.
            var terrainPoints = new[] { Vector3.zero, new Vector3(1, 2, 1), new Vector3(2, 3, 1) };
            var terrainBefore = (Vector3[])terrainPoints.Clone();
            var terrainNormals = new[] { Vector3.up, new Vector3(0.5f, 1, 0).normalized, Vector3.up };
            var smooth = TerrainLightingNormals.Soften(terrainPoints, terrainNormals, 60);
            Check(terrainPoints.SequenceEqual(terrainBefore) && smooth.All(n => Math.Abs(n.magnitude - 1) < 0.00001),
                  "lighting smoothing preserves survey geometry and unit normals");
            // The first two normals start at different angles, so a distance under 0.02 shows they
            // were blended toward each other.
            Check(Vector3.Distance(smooth[0], smooth[1]) < 0.02,
                  "nearby terrain shading blends continuously rather than splitting at triangle edges");
            // A flat triangle with 100 km legs at elevation 10; the sample point (12345, 23456)
            // lies inside it because x + z stays below 100000, so the height must come back as 10.
            var largeSurface = new LandSurfaceGeometry(new[] {
                new LandVertex { x = 0, z = 0, elevation = 10 },
                new LandVertex { x = 100000, z = 0, elevation = 10 },
                new LandVertex { x = 0, z = 100000, elevation = 10 } }, new[] { 0, 2, 1 }, 1, false);
            Check(largeSurface.IndexedReferences < 4096 && largeSurface.TryHeight(12345, 23456, out var largeHeight) &&
                  Math.Abs(largeHeight - 10) < 0.0001, "large-triangle index remains bounded and samples exact height");
            // The line runs from x = -1000 to 99000 at z = 1000, where the triangle covers x from
            // 0 to 99000, so one piece starting at x = 0 is expected, every point 0.18 above
            // height 10.
            var clipped = largeSurface.DrapeLine(new[] { new Vector3(-1000, 0, 1000), new Vector3(99000, 0, 1000) }, 0.18f);
            Check(clipped.Count == 1 && Math.Abs(clipped[0][0].x) < 0.01 &&
                  clipped[0].All(p => Math.Abs(p.y - 10 - 0.18f) < 0.0001),
                  "coarse-index line clipping preserves exact surface and boundary");
            // Keys pack i in the high 32 bits and i + 1 in the low bits; at least 49500 of the
            // 50000 hashes must be distinct.
            var edgeHasher = new SeabedDisplay.EdgeKeyComparer();
            Check(Enumerable.Range(0, 50000).Select(i => edgeHasher.GetHashCode(((long)i << 32) | (uint)(i + 1))).Distinct().Count() > 49500,
                  "sequential mesh edge keys do not collapse into quadratic hash buckets");
            // A 41 by 41 vertex grid with unit spacing, z from the row and a sine height along x,
            // cut into 40 by 40 cells of two triangles each: 3200 triangles, 9600 indices.
            var gridVertices = Enumerable.Range(0, 41 * 41)
                .Select(i => new Vector3(i % 41, MathF.Sin((i % 41) * 0.1f), i / 41)).ToArray();
            var gridIndices = new List<int>();
            for (var z = 0; z < 40; z++)
                for (var x = 0; x < 40; x++)
                {
                    var first = z * 41 + x;
                    gridIndices.AddRange(new[] { first, first + 41, first + 1, first + 1, first + 41, first + 42 });
                }
            // Copies taken before Reduce so the check can confirm the input arrays are left
            // unchanged.
            var originalVertices = (Vector3[])gridVertices.Clone();
            var originalIndices = gridIndices.ToArray();
            var reduced = SurfaceMeshLod.Reduce(gridVertices, originalIndices,
                Enumerable.Repeat(Vector3.up, gridVertices.Length).ToArray(), null, null, 8);
            // Fewer than 3200 indices means the reduced mesh keeps less than a third of the
            // original triangles.
            Check(reduced.Indices.Length < originalIndices.Length / 3 &&
                  gridVertices.SequenceEqual(originalVertices) && gridIndices.SequenceEqual(originalIndices),
                  "far terrain reduces triangles without changing exact survey arrays");
            Check(gridVertices.Where(p => p.x == 0 || p.z == 0 || p.x == 40 || p.z == 40).All(p => reduced.Vertices.Contains(p)),
                  "far terrain locks all boundary and coastline vertices");
            // Sums half the Y component of each triangle's cross product, the signed area
            // projected on the XZ plane; with the grid's winding each triangle adds 0.5, so the
            // full grid gives 1600 and the reduced mesh must match it.
            float Area(Vector3[] vs, int[] ts)
            {
                float sum = 0;
                for (var i = 0; i < ts.Length; i += 3)
                    sum += Vector3.Cross(vs[ts[i + 1]] - vs[ts[i]], vs[ts[i + 2]] - vs[ts[i]]).y * 0.5f;
                return sum;
            }
            Check(Math.Abs(Area(gridVertices, originalIndices) - Area(reduced.Vertices, reduced.Indices)) < 0.001,
                  "terrain LOD keeps full footprint coverage and no dropped grid cells");
            var chart = new LandChartData
            {
                cell = "test",
                vertices = new[] { new LandVertex { x = 1.125f, z = -2f, elevation = 3.75f, landCover = 10 } },
                triangles = new int[3],
                objects = new[] { new LandObject { kind = "building", height = 12, hasBaseElevation = true,
                                                    baseElevation = 3, vertices = Array.Empty<LandVertex>(), triangles = Array.Empty<int>() } },
                paths = Array.Empty<LandPath>(), vegetation = Array.Empty<LandVegetation>()
            };
            // Writing the read-back data must reproduce the same bytes, so any lost field or
            // precision would show as a byte difference.
            var cachedBytes = LandRuntimeCache.Write(chart);
            var cached = LandRuntimeCache.Read(cachedBytes);
            Check(cachedBytes.SequenceEqual(LandRuntimeCache.Write(cached)) &&
                  cached.vertices[0].elevation == 3.75f && cached.objects[0].hasBaseElevation,
                  "binary startup cache preserves source precision, metadata and nulls");
            bool truncatedRejected = false;
            // Dropping the last byte must make Read throw EndOfStreamException instead of
            // returning partial data.
            try { LandRuntimeCache.Read(cachedBytes.Take(cachedBytes.Length - 1).ToArray()); }
            catch (EndOfStreamException) { truncatedRejected = true; }
            Check(truncatedRejected, "truncated startup cache is rejected");

            // Root of every object the light creates; the outer finally uses Destroy in play mode
            // and DestroyImmediate otherwise, since Destroy is deferred and only usable while
            // playing.
            var root = new GameObject("Sector geometry regression");
            try
            {
                var light = root.AddComponent<ChartLightObject>();
                light.Configure(null, "Circle check", new MarineLight { hasWaterHeight = true, heightWater = 21,
                    sectors = new[] { new LightSector { fullCircle = true, colour = "vi" } } },
                    new Vector3(2000, 999, 1000), new Vector3(0, 0.2f, 2), new Vector3(1, 0.1f, 0.2f), false, 0, 0, 3, 500);
                // Only non-empty sector line meshes count; three are expected, every vertex on the
                // local y = 0 plane at distance 500 from the mesh origin, the same 500 passed last
                // to Configure.
                var meshes = root.GetComponentsInChildren<MeshFilter>().Where(m => m.name == "Sector chart lines" && m.sharedMesh.vertexCount > 0)
                    .Select(m => m.sharedMesh).ToArray();
                Check(meshes.Length == 3 && meshes.SelectMany(m => m.vertices).All(p =>
                        Math.Abs(p.y) < 0.00001 && Math.Abs(p.magnitude - 500) < 0.001),
                    "rendered light rings remain circular and planar over the active navigation surface");
                // The x and z of the given position are kept while its y of 999 is replaced by the
                // focal height.
                Check(light.FocalPosition == new Vector3(2000, 63, 1000),
                    "flat sector graphics retain the actual light position and focal height");
                Check(light.transform.position == light.DiagramPosition && light.transform.position != light.FocalPosition,
                    "chart annotation anchor is independent of physical focal height");
                var observer = new GameObject("Oblique sector regression");
                try
                {
                    var camera = observer.AddComponent<Camera>();
                    camera.transform.position = new Vector3(0, 200, -2000);
                    camera.transform.rotation = Quaternion.Euler(8, 33, 0);
                    // The rotation is captured at one camera pose and compared with the result at
                    // a very different pitch and yaw, so it must not depend on camera orientation.
                    var horizontal = ChartLightObject.DiagramRotation(camera);
                    Check(Vector3.Angle(horizontal * Vector3.up, Vector3.up) < 0.001f,
                          "oblique camera keeps sector plane horizontal in world coordinates");
                    camera.transform.rotation = Quaternion.Euler(55, 170, 0);
                    Check(Quaternion.Angle(horizontal, ChartLightObject.DiagramRotation(camera)) < 0.001f,
                          "camera pitch and yaw never rotate sector bearings");
                    // After labels are updated for the camera, arc vertices are mapped to world
                    // space and must all share the diagram anchor's height.
                    light.UpdateLabels(camera);
                    var arcVertices = meshes[0].vertices.Select(v => light.transform.TransformPoint(v)).ToArray();
                    Check(arcVertices.All(v => Math.Abs(v.y - light.DiagramPosition.y) < 0.001f),
                          "actual sector arc stays at one height above its surface anchor");
                }
                finally { if (Application.isPlaying) UnityEngine.Object.Destroy(observer); else UnityEngine.Object.DestroyImmediate(observer); }
                // A line far below any surface; Mesh must keep y at -1000, and Add must leave the
                // caller's array unmodified.
                var localLine = new[] { new Vector3(10, -1000, 20), new Vector3(20, -1000, 30) };
                var localBuilder = new S57Lines();
                localBuilder.Add(localLine, false, false);
                var localMesh = localBuilder.Mesh();
                try { Check(localMesh.vertices.All(p => p.y == -1000f) && localLine[0].y == -1000f,
                        "local diagram lines never undergo terrain or seabed draping"); }
                finally { if (Application.isPlaying) UnityEngine.Object.Destroy(localMesh); else UnityEngine.Object.DestroyImmediate(localMesh); }
            }
            finally { if (Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root); }
            // Reached only when every check passed, so the value equals the number of Check calls.
            return count;
        }
    }
}
