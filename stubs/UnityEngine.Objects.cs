/*
 * Stand-in for Unity's scene objects (the engine can't be had here): Object, GameObject,
 * Component, Transform, MonoBehaviour, Camera, Rigidbody, Collider, MeshFilter, MeshRenderer,
 * Mesh, Material, Shader, Time and Input. No physics and no rendering: a transform hierarchy with
 * real math, components found by type, `== null` true for a destroyed object as in Unity, and a
 * small frame driver that a caller steps to send Update, LateUpdate and OnGUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destruido;
        private string nombre = "";
        public virtual string name { get => nombre; set => nombre = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool sinA = (object)a == null || a.destruido, sinB = (object)b == null || b.destruido;
            return sinA || sinB ? sinA && sinB : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        // Destroys at once, not at the end of the frame.
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Transform hijo in go.transform.hijos.ToArray()) Destroy(hijo.gameObject);
                foreach (Component c in go.componentes.ToArray()) Quitar(c);
            }
            else if (o is Component c) Quitar(c);
            o.destruido = true;
        }

        static void Quitar(Component c)
        {
            // Only OnDisable is sent here; Unity also calls OnDestroy on a behaviour that is
            // destroyed.
            if (c is MonoBehaviour) FrameDriver.Mandar(c, "OnDisable");
            c.gameObject.componentes.Remove(c);
            GameObject.vivos.Remove(c);
            c.destruido = true;
        }

        /// <summary>
        /// Only components are kept in vivos, so asking for GameObject gives an empty array here,
        /// while Unity returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.vivos.OfType<T>().ToArray();
    }

    public enum PrimitiveType { Cube }

    public class GameObject : Object
    {
        internal static readonly List<Component> vivos = new List<Component>();
        internal readonly List<Component> componentes = new List<Component>();
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Adjuntar(transform);
        }

        // Awake and OnEnable run inside AddComponent, as in Unity.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Adjuntar(c);
            FrameDriver.Mandar(c, "Awake");
            FrameDriver.Mandar(c, "OnEnable");
            return c;
        }

        void Adjuntar(Component c) { c.gameObject = this; componentes.Add(c); vivos.Add(c); }

        public T GetComponent<T>() => componentes.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => componentes.OfType<T>().ToArray();
        public T GetComponentInChildren<T>()
        {
            T c = GetComponent<T>();
            if (c != null) return c;
            foreach (Transform hijo in transform.hijos)
            {
                c = hijo.gameObject.GetComponentInChildren<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public static GameObject CreatePrimitive(PrimitiveType tipo)
        {
            GameObject go = new GameObject(tipo.ToString());
            Mesh cubo = new Mesh { name = "Cube" };
            // The cube mesh holds only two opposite corners and no triangles, so its bounds match
            // a unit cube but it has no faces, unlike Unity's primitive.
            cubo.vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) };
            go.AddComponent<MeshFilter>().sharedMesh = cubo;
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> hijos = new List<Transform>();
        private Transform padre;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => padre; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            padre?.hijos.Remove(this);
            padre = p;
            p?.hijos.Add(this);
            // Only world position and rotation are kept; Unity's SetParent also changes localScale
            // to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => padre != null ? padre.TransformPoint(localPosition) : localPosition;
            set => localPosition = padre != null ? padre.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => padre != null ? padre.rotation * localRotation : localRotation;
            set => localRotation = padre != null ? Quaternion.Inverse(padre.rotation) * value : value;
        }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = localPosition + localRotation * Vector3.Scale(localScale, p);
            return padre != null ? padre.TransformPoint(w) : w;
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 w = localRotation * Vector3.Scale(localScale, v);
            return padre != null ? padre.TransformVector(w) : w;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = (padre != null ? padre.InverseTransformPoint(p) : p) - localPosition;
            Vector3 r = Quaternion.Inverse(localRotation) * local;
            return new Vector3(r.x / localScale.x, r.y / localScale.y, r.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Camera : Component
    {
        // The first camera tagged "MainCamera".
        public static Camera main => GameObject.vivos.OfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationZ = 64 }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public RigidbodyConstraints constraints;
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Collider : Component { public bool enabled = true; }
    public class BoxCollider : Collider { }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        private bool instanciados;

        // The first read swaps the shared materials for copies of this renderer's own.
        public Material[] materials
        {
            get
            {
                if (!instanciados)
                {
                    sharedMaterials = sharedMaterials.Select(m => new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanciados = true;
                }
                return (Material[])sharedMaterials.Clone();
            }
        }
    }

    public class Mesh : Object
    {
        private Vector3[] vertices_ = new Vector3[0];
        private Vector2[] uv_ = new Vector2[0];
        private readonly List<int[]> submallas = new List<int[]> { new int[0] };
        public bool isReadable = true;

        public Vector3[] vertices { get => (Vector3[])vertices_.Clone(); set => vertices_ = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uv_.Clone(); set => uv_ = (Vector2[])value.Clone(); }
        public int subMeshCount
        {
            get => submallas.Count;
            set { while (submallas.Count < value) submallas.Add(new int[0]); submallas.RemoveRange(value, submallas.Count - value); }
        }
        public void SetTriangles(int[] triangulos, int submalla) => submallas[submalla] = (int[])triangulos.Clone();
        public int[] GetTriangles(int submalla) => (int[])submallas[submalla].Clone();

        public Bounds bounds
        {
            get
            {
                if (vertices_.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3 min = vertices_[0], max = vertices_[0];
                foreach (Vector3 v in vertices_)
                {
                    min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                return new Bounds((min + max) / 2f, max - min);
            }
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Texture mainTexture;
        public Color color = Color.white;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero;
        public Material(Shader shader) { name = shader.name; }
        public Material(Material m)
        {
            name = m.name; mainTexture = m.mainTexture; color = m.color;
            mainTextureScale = m.mainTextureScale; mainTextureOffset = m.mainTextureOffset;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { RightShift = 303, LeftShift = 304 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pulsadas = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) => pulsadas.Contains(k);
        // Stand-in only: the caller holds a key down or lets it go.
        public static void SetKey(KeyCode k, bool abajo) { if (abajo) pulsadas.Add(k); else pulsadas.Remove(k); }
    }

    // Stand-in only: what the engine's player loop does, one frame per Step.
    public static class FrameDriver
    {
        private static readonly Dictionary<(Type, string), MethodInfo> mensajes = new Dictionary<(Type, string), MethodInfo>();

        // Calls the message of that name declared nearest the component's own type, public or not.
        internal static void Mandar(Component c, string mensaje)
        {
            Type t = c.GetType();
            if (!mensajes.TryGetValue((t, mensaje), out MethodInfo m))
            {
                for (Type b = t; b != null && m == null; b = b.BaseType)
                    m = b.GetMethod(mensaje, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                mensajes[(t, mensaje)] = m;
            }
            m?.Invoke(c, null);
        }

        static void Todos(string mensaje)
        {
            foreach (Component c in GameObject.vivos.OfType<MonoBehaviour>().ToArray())
                if (c != null) Mandar(c, mensaje);
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // No Start message is sent; Unity calls Start once before a behaviour's first Update.
            Todos("Update");
            Todos("LateUpdate");
            GUI.Buttons.Clear();
            // OnGUI runs once per step, with a Repaint event only; Unity also sends it a Layout
            // event.
            Event.current = new Event { type = EventType.Repaint };
            Todos("OnGUI");
        }

        // Destroys every object, so the next caller starts from an empty scene at time 0.
        public static void Reset()
        {
            foreach (Component c in GameObject.vivos.ToArray()) if (c != null) Object.Destroy(c.gameObject);
            Time.time = 0f;
        }
    }
}
