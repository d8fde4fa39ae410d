// Stand-in for the Unity engine (UnityEngine), which cannot run here: objects, components,
// transforms and a frame loop, with only the members the mod and the game stand-in call.
// No rendering, no physics simulation, no scenes. EngineLoop is the host's side of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    /// <summary>
    /// Holds only two keys, and their values are not Unity's KeyCode values.
    /// </summary>
    public enum KeyCode { F8, F10 }

#pragma warning disable 660, 661
    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public static GameObject Instantiate(GameObject original, Transform parent = null) => Instantiate(original, parent, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, null, t => { t.position = position; t.rotation = rotation; });

        private static GameObject Instantiate(GameObject original, Transform parent, Action<Transform> place)
        {
            GameObject clone = Copy(original, parent);
            clone.name = original.name + "(Clone)";
            place?.Invoke(clone.transform);
            if (clone.activeInHierarchy) clone.Wake();
            return clone;
        }

        // Copies the object, its children and its components' fields.
        private static GameObject Copy(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags, activeSelf = source.activeSelf };
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.SetParent(parent, false);
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType());
                // Field values are copied as they are, so a reference to another object in the
                // source hierarchy still points at the source's object. Unity's Instantiate remaps
                // such references to the matching clones.
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, f.GetValue(c));
                go.Attach(copy);
            }
            foreach (Transform child in source.transform.children.ToArray()) Copy(child.gameObject, go.transform);
            return go;
        }

        /// <summary>
        /// Destruction takes effect at once, and the object compares equal to null right after the
        /// call. Unity defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (Component c in go.components) c.destroyed = true;
                GameObject.all.Remove(go);
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // There are no scenes to unload here.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }
#pragma warning restore 660, 661

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        // Set on prefabs held by the game or a bundle: they stay out of the scene.
        internal bool asset;
        public readonly Transform transform = new Transform();
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(transform);
            all.Add(this);
        }

        public bool activeInHierarchy => activeSelf && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) Wake();
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        // Runs Awake and OnEnable once for every behaviour under this object that is active.
        internal void Wake()
        {
            foreach (var b in GetComponentsInChildren<MonoBehaviour>()) b.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b) b.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Children set inactive are skipped unless includeInactive; this object itself always counts.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            IEnumerable<T> found = components.OfType<T>();
            foreach (Transform child in transform.children)
                if (includeInactive || child.gameObject.activeSelf) found = found.Concat(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        private bool _awoken;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>
        /// Awake and OnEnable run only on the first wake. Unity calls OnEnable again each time the
        /// object or behaviour is re-enabled, and this stub never sends OnDisable or OnDestroy.
        /// </summary>
        internal void Wake()
        {
            if (_awoken) return;
            _awoken = true;
            Send("Awake");
            Send("OnEnable");
        }

        // Calls a message method (Awake, Update, ...) if the class has one; an exception is
        // printed and the frame goes on, as Unity does.
        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: setting it sends no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// This stub has no scale: points are only rotated and moved, where Unity also applies the
        /// transform's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    // The host's side of the engine (not a Unity API): it runs frames and presses keys.
    public static class EngineLoop
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // The key reads as pressed during the next frame only.
        public static void PressKey(KeyCode key) => pressed.Add(key);

        // Advances Time.time by step, then runs Update, each enabled camera's onPreCull and LateUpdate.
        public static void Frame(float step)
        {
            Time.time += step;
            Input.down.UnionWith(pressed);
            pressed.Clear();
            Send("Update");
            foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                if (cam.enabled) Camera.onPreCull?.Invoke(cam);
            Send("LateUpdate");
            Input.down.Clear();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
                if (b != null && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        }
    }
}
