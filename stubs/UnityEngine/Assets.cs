// Stand-in for the Unity engine's rendering, physics, audio and asset bundle classes
// (UnityEngine): plain data, a box raycast, a printed line for a played sound and a text
// listing read as a bundle. Nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }

    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        public readonly int width, height;
        /// <summary>
        /// Only the size is kept; this stub's texture holds no pixels, unlike a Unity Texture2D.
        /// </summary>
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept: rect, pivot, pixelsPerUnit, extrude and mesh type are ignored,
        /// where Unity uses them to shape the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture };
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly HashSet<int> properties;

        static Shader()
        {
            new Shader("Unlit/Texture", "_MainTex");
            new Shader("Sprites/Default", "_MainTex", "_Color");
        }

        // A new shader is known to Find by its name.
        internal Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = new HashSet<int>(propertyNames.Select(PropertyToID));
            shaders[name] = this;
        }

        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader s) ? s : null;

        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values = new Dictionary<int, object>(source.values);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => shader != null && shader.properties.Contains(id);
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(int id) => values.TryGetValue(id, out object v) ? (Color)v : Color.white;
        public void SetColor(int id, Color value) => values[id] = value;
    }

    public sealed class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] _materials = new Material[0];
        // The renderer that made the current materials its own copies.
        private Renderer _owner;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = (Material[])value.Clone(); _owner = null; }
        }

        // The first read gives this renderer copies of its materials and keeps them, as Unity does.
        public Material[] materials
        {
            get
            {
                if (_owner != this)
                {
                    _materials = _materials.Select(m => m == null ? null : new Material(m)).ToArray();
                    _owner = this;
                }
                return (Material[])_materials.Clone();
            }
            set { sharedMaterials = value; _owner = this; }
        }

        // The mesh's bounds around the renderer's position; rotation is not applied.
        public Bounds bounds
        {
            get
            {
                Bounds mesh = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                return new Bounds(transform.TransformPoint(mesh.center), mesh.size);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public SpriteRenderer() { sharedMaterials = new[] { new Material(Shader.Find("Sprites/Default")) }; }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public static class LayerMask
    {
        private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        /// <summary>
        /// Only the built-in layer names are known here. A project's own layer name gives -1 in
        /// this stub, while Unity returns the layer index set up for it.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(builtIn, name);
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
    }

    public class CharacterController : Collider
    {
        public Vector3 velocity;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public Collider collider;
    }

    public static class Physics
    {
        // The nearest enabled box collider on an active object, each taken as a box along the world
        // axes; the Ignore Raycast layer (2) is skipped, and so is a box the ray starts in.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled && b.gameObject.layer != 2))
            {
                Vector3 c = box.transform.TransformPoint(box.center);
                float near = 0, far = best;
                int axis = -1;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float o = origin[i], d = direction[i], lo = c[i] - box.size[i] / 2, hi = c[i] + box.size[i] / 2;
                    if (Math.Abs(d) < 1e-9f)
                    {
                        if (o < lo || o > hi) far = -1;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = i; }
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (axis < 0 || near > far) continue;
                best = near;
                var normal = new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
                hitInfo = new RaycastHit { point = origin + direction * near, normal = direction[axis] > 0 ? -normal : normal, collider = box };
            }
            return hitInfo.collider != null;
        }
    }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Stands in for the sound device: one printed line a played clip.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => Console.WriteLine($"[Audio] {clip.name} at {position}");
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        // Reads a text listing, one asset a line: "GameObject name", "Sprite name width height" or
        // "Texture2D name width height"; lines starting with # are comments. Gives blank assets,
        // or null for a missing or unreadable file.
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle();
                foreach (string line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
                {
                    string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p[0] == "GameObject")
                    {
                        var go = new GameObject(p[1]) { asset = true };
                        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = p[1] };
                        var material = new Material(Shader.Find("Unlit/Texture")) { name = p[1] };
                        material.SetTexture("_MainTex", new Texture2D(1, 1));
                        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
                        bundle.assets.Add(go);
                    }
                    else
                    {
                        var texture = new Texture2D(int.Parse(p[2]), int.Parse(p[3])) { name = p[1] };
                        bundle.assets.Add(p[0] == "Texture2D" ? texture
                            : p[0] == "Sprite" ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect)
                            : throw new InvalidDataException("unknown asset kind " + p[0]));
                        bundle.assets.Last().name = p[1];
                    }
                }
                return bundle;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }
}
