// Stand-in for the Unity engine (UnityEngine and its UI, SocialPlatforms, Analytics and Advertisements
// namespaces), which can't run here: only what the game's scripts call. Host.cs runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Copies the whole hierarchy; references inside it point at the copies. The copy joins the scene.
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var source = original as GameObject ?? (original as Component).gameObject;
            var copy = Clone(source, null, map);
            foreach (var obj in map.Values)
                for (var type = obj.GetType(); type != typeof(object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(obj) is Object value && map.TryGetValue(value, out var mapped))
                            field.SetValue(obj, mapped);
            copy.name = source.name + "(Clone)";
            copy.Join();
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            map[source] = copy;
            copy.m_components = new List<Component>();
            foreach (var component in source.m_components)
            {
                var componentCopy = (Component)component.MemberwiseClone();
                map[component] = componentCopy;
                copy.m_components.Add(componentCopy);
            }
            copy.transform.m_children = new List<Transform>();
            copy.transform.m_parent = parent;
            parent?.m_children.Add(copy.transform);
            foreach (var child in source.transform.m_children)
                Clone(child.gameObject, copy.transform, map);
            return copy;
        }

        // Destroys a GameObject at the end of the frame after the delay.
        public static void Destroy(Object obj, float t = 0f) => Host.Later(t, () => true, ((GameObject)obj).DestroyNow);

        public static T FindObjectOfType<T>() => GameObject.s_scene.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        /// <summary>
        /// Internal here, while Unity's constructor is public and puts the new object in the scene
        /// at once. Here an object enters the scene only through Join.
        /// </summary>
        internal GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity sends OnDisable when an object goes inactive; this stub sends nothing then.
        /// </summary>
        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            m_active = value;
            if (!wasActive && activeInHierarchy)
                Enable();
        }

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.m_gameObject = this;
            if (component is Transform && m_components.Count > 0)
                m_components[0] = component;
            else
                m_components.Add(component);
            return component;
        }

        internal IEnumerable<GameObject> Hierarchy()
        {
            return new[] { this }.Concat(transform.m_children.SelectMany(child => child.gameObject.Hierarchy()));
        }

        internal void Join()
        {
            s_scene.AddRange(Hierarchy());
            Enable();
        }

        private void Enable()
        {
            foreach (var behaviour in transform.GetComponentsInChildren<MonoBehaviour>())
                behaviour.Send("OnEnable");
        }

        internal void DestroyNow()
        {
            if (!s_scene.Contains(this))
                return;
            foreach (var go in Hierarchy().ToList())
            {
                s_scene.Remove(go);
                foreach (var behaviour in go.m_components.OfType<MonoBehaviour>())
                    behaviour.Send("OnDestroy");
            }
            transform.SetParent(null, false);
            m_active = false;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>() => m_gameObject.m_components.OfType<T>().FirstOrDefault();

        // The active components in hierarchy order, the object's own first.
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            if (!t.gameObject.activeInHierarchy)
                return;
            found.AddRange(t.gameObject.m_components.OfType<T>());
            foreach (var child in t.m_children)
                Collect(child, found);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Transform parent => m_parent;

        /// <summary>
        /// worldPositionStays is ignored because this stub keeps no positions. In Unity, true keeps
        /// the world position by changing the local one.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(index, this);
        }
    }

    public class RectTransform : Transform { }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        private int m_stops;

        // Runs to the first yield now, then resumes once a frame, or once a WaitForSeconds has passed,
        // while the object is active and not stopped.
        public void StartCoroutine(IEnumerator routine)
        {
            // Any yielded value other than WaitForSeconds waits one frame here, while Unity waits
            // for a yielded WWW to finish. Unity's StartCoroutine also returns a Coroutine; this
            // one returns nothing.
            int stops = m_stops;
            Host.Run(() =>
            {
                if (routine.MoveNext())
                    Host.Later((routine.Current as WaitForSeconds)?.m_seconds ?? 0f, () => gameObject.activeInHierarchy && stops == m_stops, () => StartCoroutine(routine));
            });
        }

        public void StopAllCoroutines() => m_stops++;

        public void Invoke(string methodName, float time) => Host.Later(time, () => GameObject.s_scene.Contains(gameObject), () => Send(methodName));

        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                Host.Run(() => method.Invoke(this, null));
        }
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color green => new Color { g = 1f, a = 1f };
        public static Color red => new Color { r = 1f, a = 1f };
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Material : Object { }

    public class AudioSource : Behaviour { }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Only prints the level; unlike Unity, it changes nothing.
        /// </summary>
        public static void SetQualityLevel(int index) => Console.WriteLine("Quality level " + index);
    }

    public enum LogType
    {
        Log,
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
            Application.logMessageReceived?.Invoke(message.ToString(), string.Empty, LogType.Log);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static LogCallback logMessageReceived;
        public static int targetFrameRate = -1;

        public static string loadedLevelName { get; internal set; }
        /// <summary>
        /// A string here, while Unity's property is a NetworkReachability value whose members have
        /// these names.
        /// </summary>
        public static string internetReachability => NetworkInterface.GetIsNetworkAvailable() ? "ReachableViaLocalAreaNetwork" : "NotReachable";
        /// <summary>
        /// A culture's English name here, such as "English (United States)", where Unity gives a
        /// SystemLanguage value.
        /// </summary>
        public static string systemLanguage => CultureInfo.CurrentUICulture.EnglishName;

        // Takes effect at the end of the frame.
        public static void LoadLevel(string name) => Host.s_level = name;

        /// <summary>
        /// Only prints the URL; Unity opens it in the browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        public static void Quit() => Host.Quit = true;
    }

    // Kept in memory.
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_prefs = new Dictionary<string, object>();

        public static bool HasKey(string key) => s_prefs.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => s_prefs.TryGetValue(key, out var value) ? (string)value : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => s_prefs.TryGetValue(key, out var value) ? (int)value : defaultValue;
        public static void SetString(string key, string value) => s_prefs[key] = value;
        public static void SetInt(string key, int value) => s_prefs[key] = value;

        /// <summary>
        /// Does nothing here: values live only in memory and are lost on exit, while Unity writes
        /// them to disk.
        /// </summary>
        public static void Save()
        {
        }

        public static void DeleteAll() => s_prefs.Clear();
    }

    public static class RemoteSettings
    {
        // Stand-in only: the settings the host was given.
        public static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;
    }

    // An HTTP GET in the background.
    public class WWW : IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient();
        private readonly Task<string> m_request;

        public WWW(string url)
        {
            m_request = s_client.GetStringAsync(url);
        }

        public bool isDone => m_request.IsCompleted;
        public string text => m_request.IsCompletedSuccessfully ? m_request.Result : string.Empty;

        public void Dispose()
        {
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The machine name here; Unity gives the device's model.
        /// </summary>
        public static string deviceModel => Environment.MachineName;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public enum KeyCode
    {
        Tab,
        Escape,
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Host.KeyDown == key;
    }

    public static class Social
    {
        public static ILocalUser localUser { get; set; }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        string id { get; }

        void Authenticate(Action<bool> callback);
    }
}

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static void CustomEvent(string customEventName) => Console.WriteLine("Analytics: " + customEventName);
    }
}

namespace UnityEngine.Advertisements
{
    // The scripts only name this namespace.
    public static class Advertisement
    {
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = string.Empty;
        public Color color;
    }

    public class Image : Component
    {
        public float fillAmount = 1f;
    }

    public class InputField : Component
    {
        public string text = string.Empty;
    }

    public class Toggle : Component
    {
        public bool isOn;
    }

    public class Button : Component { }

    public class ScrollRect : Component { }
}
