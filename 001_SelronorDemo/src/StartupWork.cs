/*
 * Loads navigation data from text resources, either a runtime-format land chart or JSON, and hands
 * each result to a callback. During play, parsing runs on a thread-pool task that is polled once
 * per frame; otherwise it runs inline. Routines yield nested enumerators, which Complete drives
 * synchronously.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Selronor.Demo
{
    internal static class StartupWork
    {
        public static IEnumerator LoadLand(string path, Action<LandChartData> accept)
        {
            // Tries the runtime-format asset, named path plus "Runtime", and falls back to JSON at
            // the plain path when it is absent.
            var request = Resources.LoadAsync<TextAsset>(path + "Runtime");
            yield return request;
            var text = request.asset as TextAsset;
            if (text == null)
            {
                yield return Load(path, accept);
                yield break;
            }

            var bytes = text.bytes;
            // The lambda captures only the byte array, so the asset can be unloaded before parsing
            // starts.
            Resources.UnloadAsset(text);
            yield return Calculate(() => LandRuntimeCache.Read(bytes), accept);
        }

        public static IEnumerator Load<T>(string path, Action<T> accept)
        {
            TextAsset text;
            if (Application.isPlaying)
            {
                var request = Resources.LoadAsync<TextAsset>(path);
                yield return request;
                text = request.asset as TextAsset;
            }
            else
            {
                text = Resources.Load<TextAsset>(path);
            }

            if (text == null)
                throw new InvalidOperationException("Missing navigation resource: " + path);
            var json = text.text;
            Resources.UnloadAsset(text);
            yield return Calculate(() => JsonUtility.FromJson<T>(json), accept);
        }

        public static IEnumerator Calculate<T>(Func<T> work, Action<T> accept)
        {
            // Outside play mode the work runs inline, so Complete can finish it without waiting
            // for frames.
            if (!Application.isPlaying)
            {
                accept(work());
                yield break;
            }

            var task = Task.Run(work);
            while (!task.IsCompleted)
                yield return null;
            // GetResult rethrows a task failure unwrapped.
            accept(task.GetAwaiter().GetResult());
        }

        public static void Complete(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested)
                    Complete(nested);
        }
    }
}
