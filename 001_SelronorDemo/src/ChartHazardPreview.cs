/*
 * Renders a labelled sample sheet of hazard symbols to a PNG file. Write builds a temporary scene
 * on layer 31 and a disabled orthographic camera that looks straight down into an off-screen
 * 1600×1200 render texture. Eighteen example features go into a ChartHazardLayer on a three-column
 * grid, each with a caption. After Build and Refresh the camera renders once, the pixels are read
 * back and encoded, and the temporary objects and textures are destroyed.
 */
using System.IO;
using UnityEngine;

namespace Selronor.Demo
{
    public static class ChartHazardPreview
    {
        public static void Write(string path)
        {
            // Layer 31 pairs with the culling mask below: int.MinValue has only bit 31 set, so the
            // camera draws nothing but this preview.
            var root = new GameObject("Rocks wrecks obstructions: examples")
            { layer = 31 };
            var camera = new GameObject("Hazard preview camera").AddComponent<Camera>();
            // The camera stays disabled so it renders only through the explicit Render call; size
            // 375 spans ±375 units vertically and, at 4:3, ±500 horizontally, which fits the grid.
            camera.enabled = false; camera.orthographic = true; camera.orthographicSize = 375;
            camera.aspect = 4f / 3f; camera.farClipPlane = 5000;
            camera.transform.position = new Vector3(0, 2000, 0);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            camera.cullingMask = int.MinValue; camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.93f, .97f, 1);
            var target = new RenderTexture(1600, 1200, 24) { antiAliasing = 4 };
            camera.targetTexture = target;
            var layer = root.AddComponent<ChartHazardLayer>();
            // Passing no spatial presentation makes the layer's Register create child mesh objects
            // under root.
            layer.Initialize(camera, Rect.zero, null);
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Caption("Kivet, hylyt, esteet • ohjeen karttamerkkien vertailu", 0, 340, 3);
            // names, kinds and attrs are parallel arrays that must keep the same length and order,
            // because index i describes one sample.
            string[] names =
            {
                "Vedenpäällinen kivi", "Vedenpäällinen kivikko", "Vedenrajassa oleva kivi",
                "Vedenrajassa oleva kivikko", "Vedenalainen kivi", "Vedenalainen kivikko",
                "Luoto", "Näkyvä hylky", "Vaikeakulkuinen alue", "Hylky, syvyys 15 m",
                "Hylky, syvyys 7,5 m", "Pintanavigoinnille vaaraton hylky",
                "Vaarallinen hylky, syvyys tuntematon", "Este, pienin syvyys 4,6 m",
                "Este, pienin syvyys 16,8 m", "Vedenalainen paalu",
                "Peittyvä ja paljastuva kivi", "Hylky: luokittelu puuttuu"
            };
            string[] kinds = { "UWTROC", "UWTROC", "UWTROC", "UWTROC", "UWTROC", "UWTROC",
                "LNDARE", "WRECKS", "OBSTRN", "WRECKS", "WRECKS", "WRECKS", "WRECKS",
                "OBSTRN", "OBSTRN", "PILPNT", "UWTROC", "WRECKS" };
            string[] attrs =
            {
                "{\"WATLEV\":2}", "{\"WATLEV\":2}", "{\"WATLEV\":5}", "{\"WATLEV\":5}",
                "{\"WATLEV\":3}", "{\"WATLEV\":3}", "{}", "{\"WATLEV\":2,\"CATWRK\":5}",
                "{\"CATOBS\":6}", "{\"WATLEV\":3}", "{\"WATLEV\":3}",
                "{\"WATLEV\":3,\"CATWRK\":1}", "{\"WATLEV\":3,\"CATWRK\":2}",
                "{\"WATLEV\":3}", "{\"WATLEV\":3}", "{\"WATLEV\":3}", "{\"WATLEV\":4}", "{}"
            };
            for (int i = 0; i < names.Length; i++)
            {
                // Columns sit 330 apart and rows 105 apart starting at z 260; for example i = 13
                // gives column 1, row 4, so x 0 and z -160.
                float x = -330 + (i % 3) * 330, z = 260 - (i / 3) * 105;
                // Only samples 9, 10, 13 and 14 carry a known depth; the chain gives 4.6 for 13,
                // 7.5 for 10, 15 for 9, and 16.8 otherwise, which matters only for 14.
                bool depth = i == 9 || i == 10 || i == 13 || i == 14;
                float value = i == 13 ? 4.6f : i == 10 ? 7.5f : i == 9 ? 15 : 16.8f;
                // The last argument marks samples 1, 3 and 5 as non-point, so Describe flags them
                // as groups.
                layer.Add(root, kinds[i], new Vector3(x, 2, z), attrs[i], value, depth,
                    i != 1 && i != 3 && i != 5);
                Caption(names[i], x, z - 32);
            }
            Caption("Esimerkkiparametrit • varsinaisen kartan luokat ja syvyydet luetaan lähdeaineistosta", 0, -335);
            layer.Build(); layer.Refresh();
            // The active render texture is saved and restored so ReadPixels reads from the target
            // without leaving global state changed.
            var previous = RenderTexture.active;
            camera.Render(); RenderTexture.active = target;
            var image = new Texture2D(1600, 1200, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1600, 1200), 0, 0); image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            camera.targetTexture = null; RenderTexture.active = previous;
            target.Release();
            foreach (Object o in new Object[] { root, camera.gameObject, target, image })
                Object.DestroyImmediate(o);

            // Local helper that uses root, camera and font; captions copy the camera's rotation to
            // face it and share root's layer so the culling mask includes them.
            void Caption(string text, float x, float z, float size = 2)
            {
                var label = new GameObject("Caption") { layer = root.layer };
                label.transform.SetParent(root.transform, false);
                label.transform.position = new Vector3(x, 3, z);
                label.transform.rotation = camera.transform.rotation;
                var textMesh = label.AddComponent<TextMesh>();
                textMesh.font = font; textMesh.fontSize = 48; textMesh.characterSize = size;
                textMesh.text = text; textMesh.color = ChartAidSymbols.Ink;
                textMesh.anchor = TextAnchor.MiddleCenter;
                label.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }
        }
    }
}
