/*
 * Projects chart features and line renderers into screen space as a flat list of hover candidates,
 * then picks the one nearest the cursor. Find only tests the pixel-space entries cached by the
 * last Rebuild, so Rebuild must run again whenever the camera, data or lines change. Markers are
 * stored as zero-length segments, so one distance routine serves both kinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class ChartHoverIndex
    {
        /// <summary>
        /// Screen-space entries from the last Rebuild, with markers before line segments, which
        /// decides ties in Find.
        /// </summary>
        private readonly List<Candidate> candidates = new();
        public int Count => candidates.Count;

        public static float AnnotationScale(float metresPerPixel)
        {
            float s = Mathf.InverseLerp(0.25f, 4f, metresPerPixel);
            // Inverted smoothstep of the clamped zoom: the scale is 1.5 at or below 0.25 m/px, 1
            // at or above 4 m/px, and 1.25 at 2.125 m/px.
            return 1f + 0.5f * (1f - s * s * (3f - 2f * s));
        }

        public static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // A zero-length segment takes t = 0 and gives the plain distance to a, which is what
            // markers rely on.
            float t = ab.sqrMagnitude <= 0f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        public void Rebuild(
            Camera camera,
            NoaaChartData data,
            IList<LineRenderer> lines,
            bool markers,
            Func<ChartFeature, Vector3> pointPosition = null)
        {
            candidates.Clear();
            Rect view = camera.pixelRect;
            // A 12 px margin keeps items just off the screen edge hoverable.
            view.xMin -= 12f; view.yMin -= 12f; view.xMax += 12f; view.yMax += 12f;

            if (markers)
                for (int i = 0; i < data.features.Length; i++)
                {
                    var f = data.features[i];
                    var cul = ChartCultural.FromEnc(f.kind, f.attributes);
                    if (!(IsMarker(f.kind) || cul != ChartCulturalKind.None) || ChartCultural.IsLine(cul))
                        continue;
                    if (f.kind == "LNDARE" && !(f.geometryWkt ?? "").StartsWith("POINT"))
                        continue;
                    Vector3 p = camera.WorldToScreenPoint(pointPosition != null
                        ? pointPosition(f)
                        : new Vector3(f.x, 5f, f.z));
                    if (p.z < camera.nearClipPlane || !view.Contains(p))
                        continue;
                    // Soundings cover 6 m of ground in pixels, e.g. 12 px at 0.5 m/px; a close-up
                    // 0.1 m/px would give 60 px, which the clamp caps at 24.
                    float radius = f.kind == "SOUNDG"
                        ? 6f / MetresPerPixel(camera, p.z)
                        : f.kind == "LNDARE" ? 5f : 15f;
                    candidates.Add(new Candidate { A = p, B = p, Radius = Mathf.Clamp(radius, 1f, 24f), Feature = i, Path = -1 });
                }

            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                if (!line.gameObject.activeInHierarchy || line.positionCount < 2) continue;
                Vector3 prev = line.GetPosition(0);
                for (int i = 1; i < line.positionCount; i++)
                {
                    Vector3 next = line.GetPosition(i);
                    Vector3 a = camera.WorldToScreenPoint(prev);
                    Vector3 b = camera.WorldToScreenPoint(next);
                    if (a.z >= camera.nearClipPlane || b.z >= camera.nearClipPlane)
                    {
                        // An endpoint behind the near plane is slid along the world segment to
                        // where its depth reaches the plane, so the projected segment stays on the
                        // visible side.
                        if (a.z < camera.nearClipPlane)
                            a = camera.WorldToScreenPoint(Vector3.Lerp(prev, next, (camera.nearClipPlane - a.z) / (b.z - a.z)));
                        if (b.z < camera.nearClipPlane)
                            b = camera.WorldToScreenPoint(Vector3.Lerp(next, prev, (camera.nearClipPlane - b.z) / (camera.WorldToScreenPoint(prev).z - b.z)));
                        float minX = Mathf.Min(a.x, b.x), maxX = Mathf.Max(a.x, b.x);
                        float minY = Mathf.Min(a.y, b.y), maxY = Mathf.Max(a.y, b.y);
                        // A bounding-box overlap test only; Feature is read from data.paths at the
                        // same index, so lines must be ordered like data.paths.
                        if (maxX >= view.xMin && minX <= view.xMax && maxY >= view.yMin && minY <= view.yMax)
                            candidates.Add(new Candidate { A = a, B = b, Radius = 1f,
                                Feature = data.paths[li].featureIndex, Path = li });
                    }
                    prev = next;
                }
            }
        }

        public bool Find(Vector2 mouse, out Hit hit)
        {
            hit = new Hit { Feature = -1, Path = -1, Distance = 8f };
            bool any = false;
            // Normalised by the requested reach, the nearest feature wins a cursor that is
            // within several criteria at once (notably a marker point sitting on a line).
            float best = 1f;
            foreach (var c in candidates)
            {
                float d = SegmentDistance(mouse, c.A, c.B);
                // E.g. a line at 3 px ranks 3/9 = 0.33 and beats a 15 px marker at 10 px, which
                // ranks 10/23 = 0.43; best starting at 1 accepts only d below 8 + Radius, and the
                // strict test keeps the earlier candidate on ties.
                float rank = d / (8f + c.Radius);
                if (rank >= best) continue;
                best = rank;
                hit = new Hit { Feature = c.Feature, Path = c.Path, Distance = d };
                any = true;
            }
            return any;
        }

        public static bool IsMarker(string kind) => kind == "SOUNDG" || kind == "UWTROC" ||
                                                    kind == "WRECKS" || kind == "OBSTRN" ||
                                                    kind == "PILPNT" || kind == "LNDARE";
        /// <summary>
        /// Perspective clamps depth to the near plane; e.g. a 60° field of view at 100 m on 1000 px
        /// gives about 0.115 m/px.
        /// </summary>
        public static float MetresPerPixel(Camera camera, float distance) => camera.orthographic
            ? 2f * camera.orthographicSize / Mathf.Max(camera.pixelHeight, 1)
            : 2f * Mathf.Max(distance, camera.nearClipPlane) * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f) /
              Mathf.Max(camera.pixelHeight, 1);
        /// <summary>
        /// Path is -1 for markers, and A equals B for them.
        /// </summary>
        private struct Candidate { public Vector2 A, B; public float Radius; public int Feature, Path; }
        public struct Hit { public int Feature, Path; public float Distance; }
    }
}
