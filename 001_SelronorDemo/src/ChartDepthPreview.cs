/*
 * Renders one PNG of the depth notation: contours for five depths, soundings, a swept depth,
 * seabed letters, an unsurveyed area and a strip drawn with the seabed depth shader. A
 * ChartDepthPresentation under a layer-31 root draws all of it except the captions and the shaded
 * quad, which are built here. After Build and Refresh a disabled camera renders once into an
 * off-screen texture and the pixels are written out. Every object made here is then destroyed.
 */
using System.IO;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Yhdessä kuvassa näkyvät syvyyskäyrät, luotaukset ja jakojäännökset.</summary>
    public static class ChartDepthPreview
    {
        public static void Write(string path)
        {
            var root = new GameObject("Depth notation examples") { layer = 31 };
            var cameraObject = new GameObject("Depth preview camera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = 400;
            // A half-height of 400 with aspect 1.6 shows 1280 × 800 units on 1600 × 1000 pixels,
            // which is 0.8 units per pixel, the same value set as _FairwayMetresPerPixel below.
            camera.aspect = 1.6f;
            camera.farClipPlane = 5000;
            camera.transform.position = new Vector3(0, 2000, 0);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            // Only bit 31 is set, matching the layer of the root and the captions.
            camera.cullingMask = int.MinValue;
            camera.backgroundColor = Color.white;
            camera.clearFlags = CameraClearFlags.SolidColor;
            var target = new RenderTexture(1600, 1000, 24) { antiAliasing = 4 };
            camera.targetTexture = target;
            Shader.SetGlobalFloat("_FairwayMetresPerPixel", 0.800f);
            var presentation = root.AddComponent<ChartDepthPresentation>();
            presentation.Initialize(camera, new Rect(), null);
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            void Caption(string text, float x, float z)
            {
                var obj = new GameObject("Caption") { layer = 31 };
                obj.transform.SetParent(root.transform, false);
                obj.transform.position = new Vector3(x, 2, z);
                obj.transform.rotation = camera.transform.rotation;
                var mesh = obj.AddComponent<TextMesh>();
                mesh.font = font;
                mesh.fontSize = 48;
                mesh.characterSize = 3.2f;
                mesh.anchor = TextAnchor.MiddleCenter;
                mesh.color = ChartAidSymbols.Ink;
                mesh.text = text;
                obj.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }

            Caption("Syvyysmerkintöjen esimerkit • sama esitys kaikille S-57-kartoille", 0, 345);
            // 3 m falls in class 0, 6 m in class 1, and 10, 20 and 50 m in class 2, so the five
            // rows show all three dash styles.
            var depths = new[] { 3f, 6f, 10f, 20f, 50f };
            for (int i = 0; i < depths.Length; i++)
            {
                // Rows fall at z 250, 185, 120, 55 and −10; each line is 340 units long, which is
                // between 30 and 350, so each gets one midpoint label.
                float z = 250 - i * 65;
                presentation.AddContour(
                    root,
                    new[] { new Vector3(-520, -depths[i] * 3, z), new Vector3(-180, -depths[i] * 3, z) },
                    depths[i]);
            }
            Caption("Syvyyskäyrät / metriä", -350, 290);
            Caption("Luotaussyvyydet", 260, 290);
            // The same depth is shown once without attributes and once with QUASOU 4, so the pair
            // contrasts ink with red.
            presentation.AddFeature(root, "SOUNDG", new Vector3(150, 0, 230), 9.7f, true, "{}");
            Caption("9,7 m", 350, 230);
            presentation.AddFeature(root, "SOUNDG", new Vector3(150, 0, 165), 9.7f, true,
                "{\"QUASOU\":[\"4\"]}");
            Caption("Epäluotettava luotaus", 350, 165);
            // Depth and hasDepth are not used for SWPARE; the text "17₄" comes from DRVAL1 in the
            // attributes.
            presentation.AddFeature(root, "SWPARE", new Vector3(150, 0, 100), 0, false,
                "{\"DRVAL1\":17.4}");
            Caption("Harattu syvyys", 350, 100);
            presentation.AddFeature(root, "SBDARE", new Vector3(150, 0, 35), 0, false,
                "{\"NATSUR\":[\"4\",\"1\",\"2\",\"5\",\"6\",\"9\"]}");
            Caption("Hiekka, muta, savi, kivi, sora, kallio", 260, -25);
            // The ring repeats its first corner, so the closing edge is part of both the border
            // and the hatch.
            presentation.AddUnsurveyed(root, new[]
            {
                new[]
                {
                    new Vector3(-520, 2, -150), new Vector3(-180, 2, -150),
                    new Vector3(-180, 2, -290), new Vector3(-520, 2, -290),
                    new Vector3(-520, 2, -150)
                }
            });
            Caption("Luotaamaton alue (esimerkki)", -350, -110);
            Caption("0–6 m          6–10 m          yli 10 m", 260, -120);
            // Vertex heights fall from −3 at x 0 to −45 at x 520, which with the factor of 3 spans
            // depths of 1 to 15 m across the strip.
            var mesh = new Mesh
            {
                vertices = new[]
                {
                    new Vector3(0, -3, -155), new Vector3(520, -45, -155),
                    new Vector3(0, -3, -290), new Vector3(520, -45, -290)
                },
                triangles = new[] { 0, 1, 2, 1, 3, 2 },
                colors = new[] { Color.white, Color.white, Color.white, Color.white }
            };
            mesh.RecalculateNormals();
            var obj = new GameObject("3D chart depth colours") { layer = 31 };
            obj.transform.SetParent(root.transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var material = new Material(Shader.Find("UXV30fleet/Seabed depth"));
            ChartDepthStyle.ApplyPalette(material, chart: true, fade: false, scale: 3);
            obj.AddComponent<MeshRenderer>().sharedMaterial = material;
            presentation.Build();
            presentation.Refresh();
            var previous = RenderTexture.active;
            camera.Render();
            RenderTexture.active = target;
            var image = new Texture2D(1600, 1000, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1600, 1000), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            camera.targetTexture = null;
            RenderTexture.active = previous;
            target.Release();
            // The mesh and material belong to no presentation, so they are destroyed here;
            // destroying root lets ChartDepthPresentation free its own batches.
            foreach (var o in new UnityEngine.Object[] { root, cameraObject, target, image, mesh, material })
                UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
