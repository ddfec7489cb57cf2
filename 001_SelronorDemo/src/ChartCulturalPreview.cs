/*
 * Builds a throwaway scene of cultural chart symbols, renders it once from above and saves the
 * result as a PNG. A root object and its caption text meshes sit on layer 31. A disabled
 * orthographic camera draws only that layer into an off-screen texture. A ChartCulturalLayer gets
 * one point or line per kind, then Build and then Refresh. After the render the pixels are copied
 * out, the earlier active render texture is restored and every object made here is destroyed.
 */
using System;
using System.IO;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Asema-, torni-, masto-, kaapeli- ja lauttakuvat yhteisellä kuvalla.</summary>
    public static class ChartCulturalPreview
    {
        public static void Write(string path)
        {
            var root = new GameObject("Stations landmarks installations: examples") { layer = 31 };
            var cameraObject = new GameObject("Cultural preview camera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.orthographic = true;
            // A half-height of 375 with a 4:3 aspect gives a 1000 × 750 view, so the 1600 × 1200
            // target draws 1.6 pixels per world unit.
            camera.orthographicSize = 375;
            camera.aspect = 1.3333334f;
            camera.farClipPlane = 5000;
            camera.transform.position = new Vector3(0, 2000, 0);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            // int.MinValue has only bit 31 set, so the camera sees only layer 31, the layer given
            // to the root and to every caption.
            camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.white;
            var target = new RenderTexture(1600, 1200, 24) { antiAliasing = 4 };
            camera.targetTexture = target;
            var layer = root.AddComponent<ChartCulturalLayer>();
            layer.Initialize(camera, new Rect(), null, null);
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Caption is a local function declared further down; font must already be assigned at
            // this call because the function captures it.
            Caption("Asemat • maamerkit • rakenteet merellä", 0, 335, 3);
            ChartCulturalKind[] kinds =
            {
                ChartCulturalKind.Pilot,
                ChartCulturalKind.Border,
                ChartCulturalKind.Coastguard,
                ChartCulturalKind.Customs,
                ChartCulturalKind.Wind,
                ChartCulturalKind.RadioMast,
                ChartCulturalKind.Tower,
                ChartCulturalKind.WaterTower,
                ChartCulturalKind.Mast,
                ChartCulturalKind.Cable,
                ChartCulturalKind.Pipeline,
                ChartCulturalKind.Ferry,
                ChartCulturalKind.CableFerry,
                ChartCulturalKind.IceFerry,
                ChartCulturalKind.UnknownFerry
            };
            for (int i = 0; i < kinds.Length; i++)
            {
                // Three columns at x −330, 0 and 330, with rows 120 apart starting at z 260; the
                // fifteenth kind (i = 14) lands at x 330, z −220.
                float x = -330 + (i % 3) * 330;
                float z = 260 - (i / 3) * 120;
                var kind = kinds[i];
                // Line kinds get a 250-unit horizontal segment centred on the cell, and the other
                // kinds get a single point.
                if (ChartCultural.IsLine(kind))
                {
                    layer.AddPath(kind, new[]
                    {
                        new Vector3(x - 125, 2, z),
                        new Vector3(x + 125, 2, z)
                    });
                }
                else
                {
                    layer.AddPoint(kind, x, z);
                }
                Caption(ChartCultural.Description(kind), x, z - 35, 2);
            }
            // Two different kinds at one exact position, so the image shows how the layer draws
            // points that coincide.
            layer.AddPoint(ChartCulturalKind.Coastguard, -200, -295);
            layer.AddPoint(ChartCulturalKind.Border, -200, -295);
            Caption("Yhteissijainti: molemmat palvelut säilyvät", 100, -295, 2);
            Caption("Esimerkkiparametrit • oikean kartan kohteet luetaan lähdeaineistosta", 0, -335, 2);

            layer.Build();
            layer.Refresh();
            // The active render texture is saved because ReadPixels reads from whichever texture
            // is active, and it is put back after the copy.
            var previous = RenderTexture.active;
            camera.Render();
            RenderTexture.active = target;
            var image = new Texture2D(1600, 1200, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1600, 1200), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            camera.targetTexture = null;
            RenderTexture.active = previous;
            target.Release();
            // The render texture and the copied image are not children of root, so they are
            // destroyed explicitly alongside it.
            foreach (var obj in new UnityEngine.Object[] { root, cameraObject, target, image })
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
            void Caption(string text, float x, float z, float size = 2)
            {
                var obj = new GameObject("Caption") { layer = 31 };
                obj.transform.SetParent(root.transform, false);
                obj.transform.position = new Vector3(x, 3, z);
                obj.transform.rotation = camera.transform.rotation;
                var mesh = obj.AddComponent<TextMesh>();
                mesh.font = font;
                mesh.fontSize = 48;
                mesh.characterSize = size;
                mesh.anchor = TextAnchor.MiddleCenter;
                mesh.color = ChartAidSymbols.Ink;
                mesh.text = text;
                obj.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }
        } 
    }
}
