// Stand-in for the engine's (UnityEngine) objects, components and frame loop, so that the plug-in
// runs here: game objects with components, Instantiate that clones a prefab and runs Awake,
// Destroy that runs OnDestroy, and a frame step that advances Time and calls Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.transform.localScale = original.transform.localScale;
            foreach (Component component in original.Components)
            {
                if (component is Transform) continue;
                clone.Attach(component.Copy());
            }
            foreach (Component component in clone.Components.ToArray())
                EngineLoop.Invoke(component, "Awake");
            return clone;
        }

        /// <summary>Removes the local object; its behaviours get OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject go) go.DestroyObject();
            else if (target is Component component && component.gameObject != null) component.gameObject.Detach(component);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Destroyed { get; private set; }

        /// <summary>A template (a prefab) is never live: its components get no Awake or Update.</summary>
        public bool IsTemplate { get; }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, bool template)
        {
            this.name = name;
            IsTemplate = template;
            Attach(new Transform());
            if (!template) EngineLoop.Live.Add(this);
        }

        public Transform transform => (Transform)Components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (!IsTemplate) EngineLoop.Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /// <summary>Objects here have no children, so this is the object's own components.</summary>
        public T[] GetComponentsInChildren<T>() where T : class => Components.OfType<T>().ToArray();

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        internal void Detach(Component component)
        {
            if (!Components.Remove(component)) return;
            if (!IsTemplate && !Destroyed) EngineLoop.Invoke(component, "OnDestroy");
        }

        internal void DestroyObject()
        {
            if (Destroyed) return;
            Destroyed = true;
            EngineLoop.Live.Remove(this);
            if (IsTemplate) return;
            foreach (Component component in Components.ToArray())
                EngineLoop.Invoke(component, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(point, localScale);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float height;
        public float radius;
        /// <summary>The axis of the capsule: 0 is x, 1 is y, 2 is z.</summary>
        public int direction = 1;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>The exit code that Quit asked for, or null while nothing asked the host to end.</summary>
        public static int? ExitCode { get; private set; }

        public static void Quit(int exitCode) => ExitCode = exitCode;

        /// <summary>Forgets an earlier request, for a host that starts again in the same process.</summary>
        public static void Reset() => ExitCode = null;
    }

    /// <summary>The engine's player loop: each step advances Time and calls Update on live behaviours.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (GameObject go in Live.ToArray())
                foreach (Component component in go.Components.ToArray())
                    if (component is Behaviour { enabled: true } && !go.Destroyed) Invoke(component, "Update");
        }

        /// <summary>Runs frames of deltaTime until seconds of game time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float done = 0f; done < seconds - 1e-4f; done += deltaTime) Step(deltaTime);
        }

        /// <summary>Calls the behaviour's magic method by name, public or private, as the engine does.</summary>
        internal static void Invoke(Component component, string method)
        {
            if (!(component is MonoBehaviour)) return;
            Type type = component.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            try { info?.Invoke(component, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity Log] {e.InnerException}"); }
        }
    }
}
