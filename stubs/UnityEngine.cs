// A plain stand-in for the Unity engine, so that the project's scripts build and run on .NET.
// It holds only the members that src/, the example and the tests call. Nothing is rendered:
// Graphics.Blit records what it was asked to draw. The host (example or test) plays the engine:
// it sets fields, sets `enabled` (which sends OnEnable/OnDisable), sends FixedUpdate, steps the
// coroutines once a frame with MonoBehaviour.StepCoroutines and renders with Camera.Render.
// SystemInfo, Application.isPlaying and Time.deltaTime are values the host sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public HideFlags hideFlags;

        internal static readonly List<Component> live = new List<Component>();

        public static Object FindObjectOfType(Type type)
        {
            return live.FirstOrDefault(type.IsInstanceOfType);
        }

        // Nothing is held for an object here, so there is nothing to release.
        public static void DestroyImmediate(Object obj)
        {
        }

        // Calls a message method, public or private, by name, as the engine does.
        internal static void Send(object target, string method, params object[] args)
        {
            var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
                info.Invoke(target, args);
        }
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();

        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // The component starts disabled, as in a scene being loaded: the host sets its fields,
        // then enables it.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T {gameObject = this};
            components.Add(component);
            live.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public void SendMessage(string methodName)
        {
            foreach (var component in gameObject.components)
                Send(component, methodName);
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        private bool _enabled;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled)
                    return;
                _enabled = value;
                Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                coroutines.Add(routine);
        }

        // Not Unity's: the engine resuming every running coroutine once a frame.
        public static void StepCoroutines()
        {
            foreach (var routine in coroutines.ToArray())
            {
                if (!routine.MoveNext())
                    coroutines.Remove(routine);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class Camera : Component
    {
        // Sends OnRenderImage to the enabled scripts on the camera's object, with the screen
        // (null) as the target. Graphics.lastPass stays null until something is drawn.
        public void Render()
        {
            Graphics.lastMaterial = null;
            Graphics.lastPass = null;
            foreach (var script in gameObject.components.OfType<MonoBehaviour>().Where(s => s.enabled).ToArray())
                Send(script, "OnRenderImage", new RenderTexture(), null);
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;

        public abstract Bounds bounds { get; }
    }

    // Centred on its object's position; rotation and scale are not modelled.
    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public override Bounds bounds
        {
            get { return new Bounds(transform.position, size); }
        }
    }

    public struct Bounds
    {
        public Vector3 center;

        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public bool Contains(Vector3 point)
        {
            return Math.Abs(point.x - center.x) <= size.x / 2f
                && Math.Abs(point.y - center.y) <= size.y / 2f
                && Math.Abs(point.z - center.z) <= size.z / 2f;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }
    }

    public class Texture3D : Texture
    {
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
        }
    }

    public class RenderTexture : Texture
    {
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Shader : Object
    {
        public bool isSupported = true;

        // Shaders are not compiled here, so any name is found.
        public static Shader Find(string name)
        {
            return new Shader {name = name};
        }
    }

    // Keeps what is set on it so it can be read back.
    public class Material : Object
    {
        public string[] shaderKeywords;

        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
        }

        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public void SetVector(string name, Vector4 value) { properties[name] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public Texture GetTexture(string name) { return (Texture) properties[name]; }
        public Vector4 GetVector(string name) { return (Vector4) properties[name]; }
        public float GetFloat(string name) { return (float) properties[name]; }
    }

    public static class Graphics
    {
        // Not Unity's: what the last blit drew with; a plain copy has no material and pass -1.
        public static Material lastMaterial;
        public static int? lastPass;

        public static void Blit(Texture source, RenderTexture dest, Material mat = null, int pass = -1)
        {
            lastMaterial = mat;
            lastPass = pass;
        }
    }

    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public static class SystemInfo
    {
        public static bool supportsImageEffects = true;
        public static bool supports3DTextures = true;
    }

    public static class Application
    {
        public static bool isPlaying = true;
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) { return Math.Min(a, b); }
    }

    public class SerializeField : Attribute { }
    public class ExecuteInEditMode : Attribute { }
    public class ImageEffectTransformsToLDR : Attribute { }
    public class CreateAssetMenuAttribute : Attribute { }
    public class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    public class RequireComponent : Attribute { public RequireComponent(Type type) { } }
}
