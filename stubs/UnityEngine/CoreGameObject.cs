// Stand-in for the Unity engine: GameObject with its components, active state, layer, tag and scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only Capsule and Cube exist in this stub, with Unity's values; Unity's enum also has Sphere,
    /// Cylinder, Plane and Quad.
    /// </summary>
    public enum PrimitiveType
    {
        Capsule = 1,
        Cube = 3
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>The scene a root object lives in; null for an asset (a prefab outside every scene).</summary>
        internal string sceneName;

        /// <summary>
        /// Any int is kept in this stub; Unity takes only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is taken as a tag in this stub, unlike Unity, which throws for a tag not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components) : this(name, typeof(Transform), SceneManager.ActiveSceneName)
        {
            foreach (Type type in components) AddComponent(type);
        }

        private GameObject(string name, Type transformType, string scene)
        {
            this.name = name;
            sceneName = scene;
            Engine.Register(this);
            transform = (Transform)AddComponentQuiet(transformType);
        }

        /// <summary>A new object outside every scene: it gets no messages until it is moved into one.</summary>
        internal static GameObject CreateDetached(string name, Type transformType) => new GameObject(name, transformType, (string)null);

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool IsAsset => transform.Root.gameObject.sceneName == null;

        /// <summary>Active in a loaded scene (or the DontDestroyOnLoad one), so it gets messages and is found.</summary>
        internal bool IsLive => !destroyed && activeInHierarchy && !IsAsset;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        internal void SetActiveQuiet(bool value) => active = value;

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // Only each attribute's first type is added in this stub; Unity adds every type, up to
            // three, that a RequireComponent names.
            foreach (RequireComponent need in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                if (need.m_Type0 != null && GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            }
            Component c = AddComponentQuiet(componentType);
            Engine.Refresh(this);
            return c;
        }

        /// <summary>Adds the component without sending it any message. A Transform kind replaces the Transform.</summary>
        internal Component AddComponentQuiet(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && transform != null)
            {
                if (transform.GetType() == componentType) return transform;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.gameObject = this;
                transform.MoveTo(replacement);
                components[components.IndexOf(transform)] = replacement;
                transform.destroyed = true;
                transform = replacement;
                return replacement;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private static Material defaultMaterial;

        /// <summary>A unit cube (1 m) or capsule (0.5 m radius, 2 m tall) with its mesh, renderer and collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Cube)
            {
                mesh.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
                    new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f)
                };
                // Eight shared corners, so RecalculateNormals smooths the normals across edges;
                // Unity's cube mesh has 24 vertices and flat faces.
                mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            }
            else
            {
                // Poles, then two rings of eight at the ends of the straight part.
                var verts = new List<Vector3> { new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f) };
                // Eight sides and cone-shaped ends, coarser than Unity's capsule, whose ends are
                // rounded, though the size matches.
                for (int ring = 0; ring < 2; ring++)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        verts.Add(new Vector3(0.5f * Mathf.Cos(a), ring == 0 ? 0.5f : -0.5f, 0.5f * Mathf.Sin(a)));
                    }
                }
                var tris = new List<int>();
                for (int i = 0; i < 8; i++)
                {
                    int top = 2 + i, topNext = 2 + (i + 1) % 8, bottom = 10 + i, bottomNext = 10 + (i + 1) % 8;
                    tris.AddRange(new[] { 0, topNext, top, top, topNext, bottomNext, top, bottomNext, bottom, 1, bottom, bottomNext });
                }
                mesh.vertices = verts.ToArray();
                mesh.triangles = tris.ToArray();
            }
            mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            defaultMaterial ??= new Material("Default-Material", Shader.Find("HDRP/Lit"));
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        /// <summary>
        /// A tag that is not defined finds nothing in this stub, where Unity throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Engine.GameObjects.Where(go => go.IsLive && go.tag == tag).ToArray();
        }
    }
}
