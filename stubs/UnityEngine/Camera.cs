// Stand-in for the Unity engine (UnityEngine): cameras with Unity's view and projection matrices, screen/viewport
// conversions and rays. A camera "renders" by filling its target with its background colour; nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        internal static void Register(Camera c) => cameras.Add(c);
        internal static void Unregister(Camera c) => cameras.Remove(c);

        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        /// <summary>
        /// Unity's main camera is the first enabled camera tagged "MainCamera". Scenes here are built by the
        /// scripts, which never tag a camera, so — as in Unity for such scenes — there is none.
        /// </summary>
        public static Camera main => null;
        public static Camera[] allCameras => Enabled().ToArray();
        public static int allCamerasCount => Enabled().Count();
        static IEnumerable<Camera> Enabled() => cameras.Where(c => !c.destroyed && c.isActiveAndEnabled);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        internal Shader replacementShader;
        internal string replacementTag;
        readonly List<KeyValuePair<CameraEvent, CommandBuffer>> commandBuffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();

        Rect m_Rect = new Rect(0, 0, 1, 1);
        public Rect rect { get => m_Rect; set => m_Rect = value; }
        Vector2 TargetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);
        public Rect pixelRect
        {
            get
            {
                var s = TargetSize;
                float x0 = Mathf.Clamp01(m_Rect.xMin), y0 = Mathf.Clamp01(m_Rect.yMin), x1 = Mathf.Clamp01(m_Rect.xMax), y1 = Mathf.Clamp01(m_Rect.yMax);
                return new Rect(x0 * s.x, y0 * s.y, (x1 - x0) * s.x, (y1 - y0) * s.y);
            }
            set { var s = TargetSize; m_Rect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y); }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        float? m_Aspect;
        public float aspect
        {
            get { if (m_Aspect.HasValue) return m_Aspect.Value; var r = pixelRect; return r.height > 0 ? r.width / r.height : 1f; }
            set => m_Aspect = value;
        }

        Matrix4x4? m_Projection, m_WorldToCamera, m_Culling;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (orthographic) { float h = orthographicSize, w = h * aspect; return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane); }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }
        /// <summary>View space looks down -Z (OpenGL convention), so the transform's +Z is flipped.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
            set => m_WorldToCamera = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 cullingMatrix { get => m_Culling ?? projectionMatrix * worldToCameraMatrix; set => m_Culling = value; }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            var r = pixelRect;
            if (clip.w == 0) return new Vector3(r.center.x, r.center.y, -view.z);
            return new Vector3(r.x + (clip.x / clip.w + 1f) * 0.5f * r.width, r.y + (clip.y / clip.w + 1f) * 0.5f * r.height, -view.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 p) { var r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }

        /// <summary>The ray starts on the near plane and points through the screen position.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            var r = pixelRect;
            float nx = (position.x - r.x) / r.width * 2f - 1f, ny = (position.y - r.y) / r.height * 2f - 1f;
            var inverse = projectionMatrix.inverse;
            var near = inverse.MultiplyPoint(new Vector3(nx, ny, -1f));
            var middle = inverse.MultiplyPoint(new Vector3(nx, ny, 0f));
            var toWorld = cameraToWorldMatrix;
            return new Ray(toWorld.MultiplyPoint3x4(near), toWorld.MultiplyVector(middle - near));
        }
        public Ray ViewportPointToRay(Vector3 position) => ScreenPointToRay(ViewportToScreenPoint(position));

        public void CopyFrom(Camera other)
        {
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            fieldOfView = other.fieldOfView; orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; depthTextureMode = other.depthTextureMode; m_Rect = other.m_Rect; targetTexture = other.targetTexture;
            m_Aspect = other.m_Aspect; m_Projection = other.m_Projection; m_WorldToCamera = other.m_WorldToCamera; m_Culling = other.m_Culling;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
        /// <summary>
        /// The replacement shader and tag are only stored and Render never uses them, whereas Unity
        /// draws the view with the replacement shader.
        /// </summary>
        public void SetReplacementShader(Shader shader, string replacementTag) { replacementShader = shader; this.replacementTag = replacementTag; }
        /// <summary>
        /// Command buffers are kept in a list but Render never executes them, unlike Unity, which
        /// runs each one at its camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.RemoveAll(p => p.Key == evt && p.Value == buffer);

        /// <summary>Clear colour the camera leaves in its target (a skybox is taken as a plain sky grey-blue).</summary>
        internal Color ClearColour => clearFlags == CameraClearFlags.SolidColor ? backgroundColor : clearFlags == CameraClearFlags.Skybox ? new Color(0.47f, 0.55f, 0.65f, 1f) : Color.clear;

        /// <summary>Renders once: the camera's script callbacks run and the target is filled with the clear colour.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            foreach (var b in gameObject.GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) Engine.Send(b, "OnPreCull");
            // Here only the static callback delegates mark pre-render and post-render. Scripts on
            // the camera get no OnPreRender or OnPostRender message, as they do in Unity's
            // built-in pipeline.
            onPreRender?.Invoke(this);
            var target = targetTexture;
            var image = new RenderTexture(pixelWidth, pixelHeight, 24);
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) image.Fill(ClearColour);
            var effects = gameObject.GetComponents<MonoBehaviour>().Where(b => b.isActiveAndEnabled && Engine.Has(b, "OnRenderImage", 2)).ToArray();
            foreach (var b in effects)
            {
                var destination = new RenderTexture(image.width, image.height, 0);
                Engine.Send(b, "OnRenderImage", image, destination);
                image = destination;
            }
            if (target != null) target.Fill(image.colour);
            else Screen.Present(image.colour, pixelRect);
            onPostRender?.Invoke(this);
        }

        internal static void RenderAll()
        {
            Screen.BeginFrame();
            foreach (var c in Enabled().OrderBy(c => c.depth).ToArray()) if (!c.destroyed && c.isActiveAndEnabled) c.Render();
        }
    }
}
