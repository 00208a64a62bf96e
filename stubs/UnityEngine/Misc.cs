/*
 * Stand-in for small parts of the Unity engine (Time, Debug, Resources, TextMesh, Scene) and the
 * scene registry behind them, for running the plug-in outside the host game. Only the members
 * the project calls, plus the StandIn hooks the host-less tests drive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static Stopwatch watch;

        public static float realtimeSinceStartup
        {
            get
            {
                if (watch == null) watch = Stopwatch.StartNew();
                return (float)watch.Elapsed.TotalSeconds;
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in World.objects)
            {
                if (go is T asT) found.Add(asT);
                foreach (Component c in go.components)
                    if (c is T component) found.Add(component);
            }
            return found.ToArray();
        }
    }

    public class TextMesh : Component
    {
        public string text { get; set; }
    }

    // The registry of live objects, running coroutines and pending delayed destroys.
    internal static class World
    {
        internal sealed class Running
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Running> coroutines = new List<Running>();
        private static readonly List<(Object target, float due)> pending = new List<(Object, float)>();

        internal static void ScheduleDestroy(Object target, float due) => pending.Add((target, due));

        internal static int RunFrame()
        {
            // Coroutines started during this frame are not in the snapshot and wait for the next.
            foreach (Running r in coroutines.ToArray())
            {
                if (!coroutines.Contains(r)) continue;
                bool more = false;
                try
                {
                    more = r.owner != null && r.routine.MoveNext();
                }
                finally
                {
                    if (!more) coroutines.Remove(r);
                }
            }
            float now = Time.realtimeSinceStartup;
            List<Object> due = new List<Object>();
            foreach ((Object target, float at) in pending)
                if (at <= now) due.Add(target);
            pending.RemoveAll(p => p.due <= now);
            foreach (Object target in due)
                Object.Destroy(target);
            coroutines.RemoveAll(r => r.owner == null);
            return coroutines.Count;
        }
    }

    // Stand-in-only hooks for the host-less runs and tests; Unity itself has no such calls.
    public static class StandIn
    {
        public static int RunFrame() => World.RunFrame();

        public static void MakeAsset(GameObject root) => root.transform.root.gameObject.isAsset = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(bool loaded)
        {
            isLoaded = loaded;
        }

        public bool isLoaded { get; }
    }
}
