/*
 * Builds a temporary Unity scene of sample fairway lines, a swept area, two chart lights and
 * captions, all on layer 31. It renders the scene once with a disabled top-down orthographic
 * camera and writes a 1600×1000 PNG to path. A FairwayPresentation is initialized first, then
 * receives every feature, then is built and labelled, and labels are refreshed again just before
 * the render. Afterwards the previous active render texture is restored, and the render texture,
 * image, scene root and camera are destroyed.
 */
using System;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Renders a deterministic visual QA sheet for the analysed fairway properties.</summary>
    public static class FairwayChartPreview
    {
        public static void Write(string path)
        {
            // Every created object is put on layer 31 to match the camera's culling mask of 1 <<
            // 31, so only this sheet is drawn.
            GameObject root = new GameObject("Fairway and light verification")
            {
                layer = 31
            };
            GameObject cameraObject = new GameObject("Chart preview camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            // Kept disabled so it draws only on the explicit camera.Render call below.
            camera.enabled = false;
            camera.orthographic = true;
            // Half-height 450 with aspect 1.6 shows x from -720 to 720 and z from -450 to 450, the
            // same 1.6 ratio as the 1600×1000 target.
            camera.orthographicSize = 450f;
            camera.aspect = 1.6f;
            camera.farClipPlane = 5000f;
            // Placed 2000 units up and pitched 90 degrees to look straight down; the 5000 far clip
            // keeps the y = 0 plane in range.
            camera.transform.position = new Vector3(0f, 2000f, 0f);
            camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            camera.cullingMask = 1 << 31;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(1f, .98f, .88f);
            // 900 visible units over 1000 pixel rows gives 0.9 per pixel.
            Shader.SetGlobalFloat("_FairwayMetresPerPixel", .9f);
            FairwayPresentation chart = root.AddComponent<FairwayPresentation>();
            // Each call adds one 320-unit horizontal segment centred on (x, z) under its own child
            // object; classification 6 also sets estimated.
            void Route(string name, int kind, float x, float z, bool known, bool approved, float depth)
            {
                GameObject feature = new GameObject(name){layer = 31};
                feature.transform.SetParent(root.transform, false);
                chart.Add(new WaterwayFeature{fairway = new FairwayChartData
                {
                    classification = kind,
                    hasDepth = known,
                    approved = approved,
                    estimated = kind == 6,
                    designDraft = depth
                }}, new[] { new[] { new Vector3(x - 160f, 0f, z), new Vector3(x + 160f, 0f, z) } }, feature, _ => Vector3.zero, false);
            }
            // Runs before any Route call, since Route is only declared above.
            chart.Initialize(camera, default(Rect), null);
            Route("Kauppamerenkulun pääväylä", 1, -350f, 40f, true, true, 4.5f);
            Route("Veneilyn runkoväylä", 4, 300f, 40f, true, true, 1.8f);
            Route("Venereitti / ohjeellinen syväys", 6, -350f, -120f, true, false, 1.5f);
            Route("Venereitti / syväys puuttuu", 6, 300f, -120f, false, false, 0f);
            Route("Vahvistamaton syväys", 5, -350f, -280f, true, false, 2f);

            // Two adjoining segments of one route with different design drafts, and
            // a verified swept area.
            GameObject changeRoot = new GameObject("Draft change") { layer = 31 };
            changeRoot.transform.SetParent(root.transform, false);
            // i = 0 spans x 140 to 300 and i = 1 spans 300 to 460, so the two segments with drafts
            // 4.5 and 5.1 meet at x = 300, z = -280.
            for (int i = 0; i < 2; i++)
                chart.Add(new WaterwayFeature{fairway = new FairwayChartData
                {
                    routeId = "example",
                    classification = 5,
                    hasDepth = true,
                    approved = true,
                    designDraft = i == 0 ? 4.5f : 5.1f,
                    reference = "MW2000"
                }}, new[] { new[] { new Vector3(140f + i * 160f, 0f, -280f), new Vector3(300f + i * 160f, 0f, -280f) } },
                    changeRoot, _ => Vector3.zero, false);
            GameObject areaRoot = new GameObject("Swept area") { layer = 31 };
            areaRoot.transform.SetParent(root.transform, false);
            // The drawn outline repeats its first point to close the ring, while vertices lists
            // the five corners once.
            Vector3[] polygon =
            {
                new Vector3(-530f, 0f, 75f), new Vector3(-550f, 0f, 40f), new Vector3(-530f, 0f, 5f),
                new Vector3(-170f, 0f, 5f), new Vector3(-170f, 0f, 75f), new Vector3(-530f, 0f, 75f)
            };
            // The triangle fan (0,1,2), (0,2,3), (0,3,4) covers the pentagon, and the lambda maps
            // lon to x and lat to z.
            chart.Add(new WaterwayFeature { fairway = new FairwayChartData
            {
                verifiedArea = true,
                vertices = new[]
                {
                    new WaterwayPoint{lon=-530,lat=75},new WaterwayPoint{lon=-550,lat=40},
                    new WaterwayPoint{lon=-530,lat=5},new WaterwayPoint{lon=-170,lat=5},
                    new WaterwayPoint{lon=-170,lat=75}
                },
                triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 }
            }},
                new[] { polygon }, areaRoot, p => new Vector3((float)p.lon, 0f, (float)p.lat), true);
            // Called only after every Add, so it sees all segments and the area.
            chart.Build();
            chart.RefreshLabels();

            // Two sample lights, one with a filled white sector and one drawn with arcs.
            // They are direct children of the chart root.
            for (int i = 0; i < 2; i++)
            {
                // Light 0 at x -380 fills its white sector and light 1 at x 260 uses arcs, both at
                // z 350.
                GameObject lightObject = new GameObject("Loisto") { layer = 31 };
                lightObject.transform.SetParent(root.transform, false);
                ChartLightObject light = lightObject.AddComponent<ChartLightObject>();
                light.FillWhiteSector = i == 0;
                light.Configure(camera, i == 0 ? "Täytetty sektori" : "Kaaret / tilapäisloisto",
                    ChartLightPreview.Example(), new Vector3(i == 0 ? -380f : 260f, 0f, 350f),
                    Vector3.forward, Vector3.right, false, 0, 0, 3f, 140f);
            }

            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Each caption sits 55 to 60 units above its sample, for example z 100 over the routes
            // at z 40.
            foreach ((string label, int x, int z) in new[]
            {
                ("Pääväylä + varmistettu alue", -350, 100), ("Veneilyn runkoväylä", 300, 100),
                ("Venereitti / ohjeellinen syväys", -350, -65), ("Venereitti / syväys puuttuu", 300, -65),
                ("Vahvistamaton syväys", -350, -225), ("Syväyksen muutos", 300, -225)
            })
            {
                GameObject c = new GameObject("Caption") { layer = 31 };
                c.transform.SetParent(root.transform, false);
                c.transform.position = new Vector3(x, 0f, z);
                // Copying the camera's rotation lays the text flat, facing the downward camera.
                c.transform.rotation = camera.transform.rotation;
                TextMesh text = c.AddComponent<TextMesh>();
                text.font = font;
                text.fontSize = 48;
                text.characterSize = 3f;
                text.anchor = TextAnchor.MiddleCenter;
                text.color = ChartAidSymbols.Ink;
                text.text = label;
                // The font's own material is needed for the glyph texture to show.
                c.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }

            // 24-bit depth buffer and 4x multisampling.
            RenderTexture target = new RenderTexture(1600, 1000, 24) { antiAliasing = 4 };
            // Saved so it can be restored once the pixels are read.
            RenderTexture previousTarget = RenderTexture.active;
            camera.targetTexture = target;
            chart.RefreshLabels();
            // Refresh the light labels before this explicit synchronous render.
            foreach (ChartLightObject generatedLight in root.GetComponentsInChildren<ChartLightObject>())
            {
                generatedLight.UpdateLabels();
            }
            camera.Render();
            // ReadPixels copies from RenderTexture.active, so the target must be made active after
            // rendering.
            RenderTexture.active = target;
            Texture2D image = new Texture2D(1600, 1000, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1600, 1000), 0, 0);
            image.Apply();
            System.IO.File.WriteAllBytes(path, image.EncodeToPNG());
            // The target is unassigned from the camera before it is released.
            camera.targetTexture = null;
            RenderTexture.active = previousTarget;
            target.Release();
            foreach (UnityEngine.Object disposable in new UnityEngine.Object[] { target, image, root, cameraObject })
            {
                // Destroy is deferred and only valid in play mode; in the editor DestroyImmediate
                // is used instead.
                if (Application.isPlaying) UnityEngine.Object.Destroy(disposable);
                else UnityEngine.Object.DestroyImmediate(disposable);
            }
        }
    }
}
