// Stand-in for the Unity engine, which is not rebuilt here: plain objects and components with no
// engine behind them, and an AssetBundle that reads the placeholder bundle, a list of asset paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// This is only a null check; Unity's operator also gives false for an object that has been
        /// destroyed.
        /// </summary>
        public static implicit operator bool(Object obj) => obj != null;

        // Calls a message such as Awake or Start on the object, as Unity does, where it has one.
        internal static void SendMessage(object target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = null)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            SendMessage(component, "Awake");
            // Start runs at once here, while Unity calls it later, before the component's first
            // frame update.
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// This only adds the transform to the new parent's list; Unity also sets the parent and
        /// takes the transform off its old parent.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class AssetBundle : Object
    {
        // Every listed path, with its object once loaded.
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (string path in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bundle.assets[path] = null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            string path = name.Replace('\\', '/');
            if (!assets.TryGetValue(path, out Object asset))
            {
                return null;
            }
            return (T)(assets[path] = asset ?? new T { name = Path.GetFileNameWithoutExtension(path) });
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        internal T result;

        public T WaitForCompletion() => result;
    }

    // The game's catalog: one object per key, named after the key.
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> catalog = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!catalog.TryGetValue(key, out Object asset))
            {
                catalog[key] = asset = new T { name = key.ToString() };
            }
            return new AsyncOperationHandle<T> { result = (T)asset };
        }
    }
}
