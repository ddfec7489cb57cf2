/*
 * Camera image filter driven by two static fields shared by every instance: Active switches the
 * shader pass on, and Brightness is pushed to the material each frame.
 */
using UnityEngine;

namespace Selronor.Demo
{
    [RequireComponent(typeof(Camera))]
    public sealed class NavigationNight : MonoBehaviour
    {
        public static bool Active;
        public static float Brightness = 0.55f;
        Material material;
        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // When inactive the frame is copied unchanged, so no material is ever created.
            if (!Active) { Graphics.Blit(source, destination); return; }
            if (material == null) material = new Material(Shader.Find("UXV30fleet/Navigation red night"));
            material.SetFloat("_Brightness", Brightness);
            Graphics.Blit(source, destination, material);
        }
        void OnDestroy() { if (material != null) Destroy(material); }
    }
}
