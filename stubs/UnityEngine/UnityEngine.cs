// Stand-in for the Unity engine: objects, game objects and their components, the frame loop,
// transforms, materials, shaders and asset bundles, as far as MtgaMod uses them. An asset bundle
// is a text file of the asset names it holds, and its assets are blank placeholders.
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
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            lock (_gameObjects)
            {
                _gameObjects.Add(this);
            }
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            // Only sets the flag, whereas Unity also sends OnEnable or OnDisable to the object's
            // behaviours.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            _components.Add(component);
            // Only Awake is sent, even on an inactive object, whereas Unity delays it until
            // activation and also sends OnEnable, then Start before the first Update.
            Component.Invoke(component, "Awake");
            return component;
        }

        // One frame of the engine: Update, then LateUpdate, on the behaviours of active objects.
        internal static void RunFrame()
        {
            List<Component> behaviours;
            lock (_gameObjects)
            {
                behaviours = _gameObjects.Where(o => o.activeSelf).SelectMany(o => o._components).OfType<MonoBehaviour>().Cast<Component>().ToList();
            }
            foreach (var name in new[] { "Update", "LateUpdate" })
            {
                foreach (var behaviour in behaviours.Where(b => b.gameObject.activeSelf))
                {
                    Component.Invoke(behaviour, name);
                }
            }
        }
    }

    public static class PlayerLoop
    {
        public static void RunFrame()
        {
            GameObject.RunFrame();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal static void Invoke(Component component, string message)
        {
            var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(component, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and localPosition is kept, whereas Unity, given true,
            // changes the local values to keep the world position.
            this.parent = parent;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Always gives a shader, whereas Unity's Find returns null for a name it does not
            // know.
            return new Shader { name = name };
        }
    }

    public class Texture : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>
        /// Copies only the name, shader and main texture, whereas Unity's copy also takes the other
        /// properties and keywords.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 3000;

        public void SetColor(string name, Color value)
        {
            _properties[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            _properties[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }
    }

    public class AssetBundle : Object
    {
        private List<string> _assetNames;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new AssetBundle { name = Path.GetFileName(path), _assetNames = File.ReadAllLines(path).Select(l => l.Trim()).ToList() };
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            return _assetNames.Contains(name) ? new T { name = name } : null;
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            Console.WriteLine("Application.Quit");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            _listeners.Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToList())
            {
                listener(arg0);
            }
        }
    }
}
