// A plain stand-in for the Unity engine: only the members that SyvoTra and the other stand-ins
// call. Objects live in one list, the host's frame loop calls Update and FixedUpdate through
// SendMessage, colliders are spheres and boxes, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unity overloads == so that a destroyed object equals null. This stub has no such
        /// overload, so a destroyed object still differs from null and code here checks this flag
        /// instead.
        /// </summary>
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>Calls a message method such as Awake on a component, private ones too.</summary>
        internal static void Call(object target, string method)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(target, null);
                    return;
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Cast<Object>().Concat(GameObject.all.SelectMany(g => g.components)).OfType<T>().ToArray();

        /// <summary>
        /// Unity waits until the end of the frame to destroy. Here children are destroyed,
        /// OnDestroy is called and the object is removed at once, so a loop over colliders or
        /// components sees the change in the same step.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Call(component, "OnDestroy");
                gameObject.transform.SetParent(null);
                GameObject.all.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Clones the object with its children and components. As in the engine, references
        /// inside the clone point into the clone, serialized game classes are copied, and
        /// assets such as meshes and materials stay shared.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>();
            GameObject copy = Copy(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Component component in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToArray()) CopyFields(component, map);
            foreach (Component component in copy.GetComponentsInChildren<Component>()) Call(component, "Awake");
            return copy;
        }

        private static GameObject Copy(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.MemberwiseClone();
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children) Copy(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }

        private static void CopyFields(object target, Dictionary<object, object> map)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CopyValue(field.GetValue(target), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            Type type = value.GetType();
            // Only the game's own serialized classes (and arrays of its types) are copied.
            if (value is Object || !type.IsClass || !type.IsSerializable || type.Assembly != typeof(Object).Assembly) return value;
            object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            map[value] = copy;
            CopyFields(copy, map);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored because nothing here is inactive. Unity skips inactive
        /// children unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInParent<T>() where T : class =>
            GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        /// <summary>Calls the method on each component; the host's frame loop runs Update and FixedUpdate with it.</summary>
        public void SendMessage(string methodName)
        {
            // A component without the method is skipped silently, whereas Unity's SendMessage logs
            // an error by default when no receiver is found.
            foreach (Component component in components.ToArray())
            {
                if (destroyed) return;
                Call(component, methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Only the parent's position is followed: nothing here turns or scales what it holds.</summary>
        public Vector3 position
        {
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    }

    /// <summary>Only the angles are kept: the stand-in turns nothing.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(Vector3 euler) => new Quaternion { eulerAngles = euler };
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));

        public static float Round(float f) => (float)Math.Round(f);

        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Unity's float Range can return max. Here NextDouble stays below 1, so max is never
        /// returned.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Time
    {
        /// <summary>Set by the host's frame loop.</summary>
        public static float deltaTime { get; set; }
    }

    public static class Application
    {
        /// <summary>
        /// Unity's Application.isBatchMode is read-only, while this stub lets the host set it.
        /// </summary>
        public static bool isBatchMode { get; set; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these five layer names are known, numbered by their place in this array. Unity
        /// takes layer names and numbers from the project's settings.
        /// </summary>
        private static readonly string[] layers = { "Default", "character", "piece", "terrain", "static_solid" };

        public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        /// <summary>
        /// A collider that the start point lies inside counts here as a hit at 0. Unity's casts do
        /// not report colliders their origin starts inside.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Object.FindObjectsOfType<Collider>().Any(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && c.Cross(start, end) >= 0f);
    }

    public abstract class Collider : Behaviour
    {
        /// <summary>Where along the segment, from 0 to 1, it first touches this collider, or -1.</summary>
        internal abstract float Cross(Vector3 start, Vector3 end);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override float Cross(Vector3 start, Vector3 end)
        {
            Vector3 d = end - start;
            Vector3 f = start - (transform.position + center);
            float a = Vector3.Dot(d, d);
            float b = 2f * Vector3.Dot(f, d);
            float disc = b * b - 4f * a * (Vector3.Dot(f, f) - radius * radius);
            if (a <= 0f || disc < 0f) return -1f;
            float root = (float)Math.Sqrt(disc);
            float first = (-b - root) / (2f * a);
            float last = (-b + root) / (2f * a);
            return first > 1f || last < 0f ? -1f : Math.Max(first, 0f);
        }
    }

    /// <summary>A box along the world's axes.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override float Cross(Vector3 start, Vector3 end)
        {
            Vector3 middle = transform.position + center;
            float near = 0f;
            float far = 1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float min = middle[axis] - size[axis] / 2f;
                float max = middle[axis] + size[axis] / 2f;
                float d = end[axis] - start[axis];
                if (Math.Abs(d) < 1e-6f)
                {
                    if (start[axis] < min || start[axis] > max) return -1f;
                    continue;
                }
                float t1 = (min - start[axis]) / d;
                float t2 = (max - start[axis]) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return -1f;
            }
            return near;
        }
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps its size only: no pixels are drawn here.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }

        public Vector3[] vertices { get; private set; } = new Vector3[0];

        public Vector2[] uv { get; private set; } = new Vector2[0];

        public Vector3[] normals { get; private set; } = new Vector3[0];

        public int[] triangles { get; private set; } = new int[0];

        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        /// <summary>Nothing is drawn or culled here, so no bounds are kept.</summary>
        public void RecalculateBounds()
        {
        }
    }

    /// <summary>A shader is only the list of its slots.</summary>
    public class Shader : Object
    {
        internal string[] textureSlots;
        internal string[] otherSlots;

        /// <summary>
        /// Only the name Standard is found here, with two texture slots and three other slots.
        /// Unity finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name == "Standard"
            ? new Shader { name = name, textureSlots = new[] { "_MainTex", "_BumpMap" }, otherSlots = new[] { "_Color", "_Metallic", "_Glossiness" } }
            : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = shader.textureSlots.Concat(shader.otherSlots).ToDictionary(s => s, s => (object)null);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public Shader shader { get; }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Color color
        {
            // An unset _Color reads as all zeros here, where Unity gives the shader's default
            // value.
            get => values.TryGetValue("_Color", out object c) && c is Color colour ? colour : default;
            set => values["_Color"] = value;
        }

        public string[] GetTexturePropertyNames() => shader.textureSlots;

        public bool HasProperty(string name) => values.ContainsKey(name);

        public void SetTexture(string name, Texture value) => values[name] = value;

        public Texture GetTexture(string name) => values.TryGetValue(name, out object t) ? t as Texture : null;

        public void SetFloat(string name, float value) => values[name] = value;

        public float GetFloat(string name) => values.TryGetValue(name, out object f) && f is float number ? number : 0f;
    }

    public class Renderer : Behaviour
    {
        private Material[] materials = new Material[0];

        /// <summary>As in the engine, the array is a copy: a change counts once it is set back.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Behaviour
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}
