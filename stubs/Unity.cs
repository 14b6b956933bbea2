// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.AddressableAssets and
// UnityEngine.ResourceManagement). Plain objects, components and a frame loop that a host steps by hand;
// no rendering, physics or real networking.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        // A destroyed object compares equal to null and converts to false, as the engine's do.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        /// <summary>
        /// Instantiating a component here copies only that component object and no game object.
        /// Unity clones the whole game object and returns the matching component of the clone.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal virtual Object CloneObject() => (Object)MemberwiseClone();
        /// <summary>
        /// Destruction takes effect at once here, including OnDisable and OnDestroy. Unity defers
        /// it until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.DestroyNow(); }
        internal virtual void DestroyNow() => destroyed = true;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance is named after its type here, whereas Unity leaves a created instance
        /// unnamed.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>A prefab is an asset: its components neither wake nor run until it is instantiated.</summary>
        public readonly bool isPrefab;
        public Transform transform { get; }
        public GameObject(string name = "GameObject", bool prefab = false) { this.name = name; isPrefab = prefab; transform = AddComponent<Transform>(); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }
        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (isPrefab) return;
            // The engine calls Awake and then OnEnable on a new component, whatever their visibility.
            Engine.Invoke(component, "Awake");
            if (component is not Behaviour b) return;
            Engine.Register(b);
            if (b.enabled && !b.destroyed) Engine.Invoke(b, "OnEnable");
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        internal override Object CloneObject()
        {
            var copy = new GameObject(name);
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (Component c in components.ToArray())
                if (c is not Transform && !c.destroyed) copy.Attach(c.Copy());
            return copy;
        }
        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        /// <summary>A fresh component of the same type with this one's public fields, as the engine copies them.</summary>
        internal Component Copy()
        {
            var copy = (Component)Activator.CreateInstance(GetType(), true);
            // Only public fields are copied, and references keep pointing at the original's
            // objects. Unity also copies its serialized private fields and remaps references into
            // the cloned hierarchy.
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) field.SetValue(copy, field.GetValue(this));
            return copy;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            base.DestroyNow();
            // OnDisable runs here even on a behaviour that is already disabled. Unity calls it
            // only on one that was enabled and active.
            Engine.Invoke(this, "OnDisable");
            Engine.Invoke(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool started;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (gameObject) Engine.Invoke(this, value ? "OnEnable" : "OnDisable"); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The routine's first step runs on the next Step. Unity runs a new coroutine at once, up
        /// to its first yield.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine { Owner = this, Routine = routine }; Engine.coroutines.Add(c); return c; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal object Waiting;
    }

    /// <summary>Something a coroutine can wait on until it is done.</summary>
    public interface IAsyncWait { bool IsDone { get; } }

    /// <summary>The frame loop. The host calls Step once a frame.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static void Register(Behaviour b) { if (!behaviours.Contains(b)) behaviours.Add(b); }
        internal static void Invoke(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
        /// <summary>Steps one frame: time, Start, FixedUpdate, Update, then coroutines.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            foreach (Behaviour b in behaviours.ToArray())
                if (!b.destroyed && b.enabled && !b.started) { b.started = true; Invoke(b, "Start"); }
            // FixedUpdate runs exactly once per Step here, and no LateUpdate is called.
            foreach (Behaviour b in behaviours.ToArray()) if (!b.destroyed && b.enabled) Invoke(b, "FixedUpdate");
            foreach (Behaviour b in behaviours.ToArray()) if (!b.destroyed && b.enabled) Invoke(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!c.Owner) { coroutines.Remove(c); continue; }
                if (c.Waiting is IAsyncWait wait && !wait.IsDone) continue;
                if (!c.Routine.MoveNext()) { coroutines.Remove(c); continue; }
                c.Waiting = c.Routine.Current;
            }
        }
        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }
    }

    public static class Time
    {
        public static int frameCount;
        public static float time, unscaledTime;
        public static float deltaTime => fixedDeltaTime;
        /// <summary>
        /// The step is fixed at 0.02 seconds and cannot be set, and deltaTime always equals it. In
        /// Unity fixedDeltaTime is settable and deltaTime varies by frame.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360d, s = Math.Sin(half), length = Math.Sqrt(axis.sqrMagnitude);
            return new Quaternion((float)(axis.x / length * s), (float)(axis.y / length * s), (float)(axis.z / length * s), (float)Math.Cos(half));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// active starts true in this stub, so server-only paths run. In UNet it stays false until a
    /// server or host is started.
    /// </summary>
    public static class NetworkServer
    {
        /// <summary>Whether this process is the host.</summary>
        public static bool active = true;
    }

    public class NetworkWriter
    {
        private readonly System.IO.MemoryStream stream = new System.IO.MemoryStream();
        private readonly System.IO.BinaryWriter writer;
        public NetworkWriter() { writer = new System.IO.BinaryWriter(stream); }
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly System.IO.BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new System.IO.BinaryReader(new System.IO.MemoryStream(buffer)); }
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public ulong ReadUInt64() => reader.ReadUInt64();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public class AsyncOperationHandle : IAsyncWait
    {
        internal int readyFrame;
        internal bool valid = true;
        internal object result;
        internal bool loaded;
        public bool IsDone => Time.frameCount >= readyFrame;
        public bool IsValid() => valid;
        public AsyncOperationStatus Status => !IsDone ? AsyncOperationStatus.None : loaded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
    }

    public sealed class AsyncOperationHandle<T> : AsyncOperationHandle
    {
        public T Result => IsDone && loaded ? (T)result : default;
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { IEnumerable<object> Keys { get; } }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        private sealed class Locator : IResourceLocator
        {
            internal readonly Dictionary<string, object> assets = new Dictionary<string, object>();
            public IEnumerable<object> Keys => assets.Keys;
        }
        private static readonly Locator content = new Locator();
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { content };
        /// <summary>Used by the game to publish its content under an asset key.</summary>
        public static void Register(string key, object asset) => content.assets[key] = asset;
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            content.assets.TryGetValue(key as string ?? "", out object asset);
            // The handle completes on a later frame; a missing key or a wrong type fails.
            return new AsyncOperationHandle<T> { readyFrame = Time.frameCount + 1, result = asset, loaded = asset is T };
        }
        /// <summary>
        /// Release only marks the handle invalid here, and Result stays readable. Addressables
        /// throws on using a released handle.
        /// </summary>
        public static void Release(AsyncOperationHandle handle) => handle.valid = false;
    }
}
