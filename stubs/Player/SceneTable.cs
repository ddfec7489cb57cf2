// Stand-in for the Unity player: the scene table. Scenes are not written as files: a scene is its root object with its
// root component (and the serialized values that component carries in the scene).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Selronor.Player
{
    internal sealed class SceneTable
    {
        sealed class Entry
        {
            public string Component;
            public Action<Component> Setup;
        }

        static readonly Dictionary<string, Entry> scenes = new Dictionary<string, Entry>(StringComparer.Ordinal)
        {
            ["Selronor"] = new Entry { Component = "Selronor.Demo.SelronorDemo" },
            ["NoaaCharts"] = new Entry { Component = "Selronor.Demo.NoaaChartDemo", Setup = c => Shaders(c, "SeabedShader", "OverlayShader", "DepthFilmShader", "TransparentSeabedShader") },
            ["AisGulf"] = new Entry { Component = "Selronor.Demo.AisGulfDemo", Setup = c => { Shaders(c, "SeabedShader", "OverlayShader"); Set(c, "UseKotkaTerrain", false); } },
            ["Kotka3D"] = new Entry { Component = "Selronor.Demo.AisGulfDemo", Setup = c => { Shaders(c, "SeabedShader", "OverlayShader"); Set(c, "UseKotkaTerrain", true); } },
            ["WorldAtlas"] = new Entry { Component = "Selronor.Demo.WorldAtlasDemo" },
        };
        /// <summary>The build's default scene list: all five, WorldAtlas first.</summary>
        internal static readonly string[] DefaultBuild = { "WorldAtlas", "Selronor", "NoaaCharts", "AisGulf", "Kotka3D" };

        readonly Assembly scripts;
        internal SceneTable(Assembly scripts) { this.scripts = scripts; }

        internal static bool Known(string scene) => scenes.ContainsKey(scene);
        internal string ComponentName(string scene) => scenes[scene].Component;
        internal Type RootType(string scene) => scenes.TryGetValue(scene, out var e) ? scripts.GetType(e.Component) : null;

        /// <summary>
        /// The shaders a scene assigns to its root component's shader fields: the ones the scripts themselves fall back to
        /// when a field is empty (NoaaChartDemo.Start), since some scripts hand the fields on without that fallback.
        /// </summary>
        static readonly Dictionary<string, string> sceneShaders = new Dictionary<string, string>
        {
            ["SeabedShader"] = "UXV30fleet/Seabed depth",
            ["OverlayShader"] = "Sprites/Default",
            ["DepthFilmShader"] = "UXV30fleet/Depth film",
            ["TransparentSeabedShader"] = "UXV30fleet/Seabed transparent",
        };
        static void Shaders(Component c, params string[] fields) { foreach (var f in fields) Set(c, f, Shader.Find(sceneShaders[f])); }

        static void Set(Component c, string field, object value)
        {
            var f = c.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) f.SetValue(c, value);
            else Debug.LogWarning("Scene setup: " + c.GetType().Name + " has no field " + field);
        }

        /// <summary>Builds the scene: its root object, inactive while the root component gets its scene values, then active (Awake, OnEnable).</summary>
        internal bool Build(string scene)
        {
            var type = RootType(scene);
            if (type == null) return false;
            var root = new GameObject(type.Name);
            root.SetActive(false);
            var component = root.AddComponent(type);
            scenes[scene].Setup?.Invoke(component);
            root.SetActive(true);
            return true;
        }
    }
}
