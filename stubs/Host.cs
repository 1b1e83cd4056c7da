// Stand-in only, not Unity's API: the Unity player's frame loop, level loading and scene placeholders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        public static Action<string> LevelBuilder;
        public static KeyCode? KeyDown;
        public static bool Quit;
        internal static string s_level;
        private static float s_time;
        private static int s_frame;
        private static readonly List<(float time, int frame, Func<bool> alive, Action action)> s_later = new List<(float, int, Func<bool>, Action)>();

        // One frame: Start and Update, then what is due (coroutines, Invoke, Destroy), then LoadLevel.
        public static void Step(float deltaTime)
        {
            s_frame++;
            s_time += deltaTime;
            foreach (var go in GameObject.s_scene.ToArray())
                foreach (var behaviour in go.m_components.OfType<MonoBehaviour>())
                    if (go.activeInHierarchy)
                    {
                        if (!behaviour.m_started)
                        {
                            behaviour.m_started = true;
                            behaviour.Send("Start");
                        }
                        behaviour.Send("Update");
                    }
            foreach (var later in s_later.ToArray())
                if (later.time <= s_time && later.frame < s_frame && s_later.Remove(later) && later.alive())
                    Run(later.action);
            KeyDown = null;
            if (s_level == null)
                return;
            foreach (var go in GameObject.s_scene.ToArray())
                go.DestroyNow();
            Application.loadedLevelName = s_level;
            s_level = null;
            LevelBuilder?.Invoke(Application.loadedLevelName);
        }

        // A GameObject with component T; each public Component field gets a child named after it (recursively),
        // or, named ...Pref / ...Prefab, a prefab kept out of the scene.
        public static T Create<T>() where T : Component
        {
            var component = (T)Place(typeof(T), typeof(T).Name, null);
            component.gameObject.Join();
            return component;
        }

        private static Component Place(Type type, string name, Transform parent)
        {
            var go = new GameObject(name);
            var component = go.m_components.FirstOrDefault(type.IsInstanceOfType) ?? go.AddComponent(type);
            go.transform.SetParent(parent, false);
            foreach (var field in type.GetFields())
                if (typeof(Component).IsAssignableFrom(field.FieldType))
                {
                    bool prefab = field.Name.EndsWith("Pref") || field.Name.EndsWith("Prefab");
                    field.SetValue(component, Place(field.FieldType, field.Name, prefab ? null : go.transform));
                }
            return component;
        }

        internal static void Later(float delay, Func<bool> alive, Action action) => s_later.Add((s_time + delay, s_frame, alive, action));

        // A script's exception is printed and the frame goes on, as in Unity.
        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine((e as TargetInvocationException)?.InnerException ?? e);
            }
        }
    }
}
