// Stand-in for the Unity engine: renderers, meshes and mesh filters (values only, nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine
{
    /// <summary>What draws a GameObject. Nothing is drawn here: it holds its materials and flags,
    /// and its bounds are the world-space box of what it would draw.</summary>
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public uint renderingLayerMask { get; set; } = 1;

        /// <summary>No camera draws here, so "visible" means it would be drawn: enabled, on an active
        /// object, with a material.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && sharedMaterial != null;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                else materials = (Material[])materials.Clone();
                materials[0] = value;
            }
        }

        /// <summary>A copy of the material slots, as in Unity; assign an array to change them.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>The world-space box around what this renderer draws.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>Overrides material values for this renderer only; null removes the override.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties?.Copy();
        }

        /// <summary>The box of a mesh's local bounds carried through a transform into world space.</summary>
        internal static Bounds MeshWorldBounds(Mesh mesh, Transform t)
        {
            if (mesh == null) return new Bounds(t.position, Vector3.zero);
            Bounds local = mesh.bounds;
            Bounds world = default;
            bool first = true;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(sx, sy, sz)));
                        if (first) world = new Bounds(corner, Vector3.zero);
                        else world.Encapsulate(corner);
                        first = false;
                    }
                }
            }
            return world;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds() => MeshWorldBounds(GetComponent<MeshFilter>()?.sharedMesh, transform);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds WorldBounds() => MeshWorldBounds(sharedMesh, transform);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A line through points; its bounds are the box round those points.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public float widthMultiplier { get; set; } = 1f;

        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => points.Length;
            set
            {
                var resized = new Vector3[Mathf.Max(0, value)];
                for (int i = 0; i < resized.Length && i < points.Length; i++) resized[i] = points[i];
                points = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            points[index] = position;
        }

        internal override Bounds WorldBounds()
        {
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3 At(int i) => useWorldSpace ? points[i] : transform.TransformPoint(points[i]);
            var b = new Bounds(At(0), Vector3.zero);
            for (int i = 1; i < points.Length; i++) b.Encapsulate(At(i));
            return b;
        }
    }

    /// <summary>Per-renderer material overrides by property name.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in colors) copy.colors[pair.Key] = pair.Value;
            return copy;
        }
    }

    /// <summary>Vertices and triangles (per sub-mesh), with bounds and normals computed from them.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Bounds bounds { get; set; }

        public int vertexCount => verts.Length;

        public int subMeshCount => subMeshes.Count;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => SetVertices(new List<Vector3>(value ?? new Vector3[0]));
        }

        public Vector3[] normals => (Vector3[])norms.Clone();

        /// <summary>Every sub-mesh's triangles, one after another; setting makes a single sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(new int[0]);
                SetTriangles(new List<int>(value ?? new int[0]), 0);
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            verts = inVertices.ToArray();
            if (norms.Length != verts.Length) norms = new Vector3[0];
        }

        /// <summary>Sets one sub-mesh's triangles (every three indices a triangle); the bounds follow.</summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of the normals of the faces that use it
        /// (clockwise winding faces the viewer, as in Unity).</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    sum[a] += face;
                    sum[b] += face;
                    sum[c] += face;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }

        /// <summary>A box mesh (8 corners, 12 triangles) of the given size round a centre; the
        /// stand-in's primitive and bundle meshes are built from it.</summary>
        internal static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var mesh = new Mesh { name = name };
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                corners.Add(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            }
            mesh.SetVertices(corners);
            // Clockwise seen from outside each face.
            mesh.SetTriangles(new List<int>
            {
                0, 2, 3, 0, 3, 1,   // -z
                4, 5, 7, 4, 7, 6,   // +z
                0, 4, 6, 0, 6, 2,   // -x
                1, 3, 7, 1, 7, 5,   // +x
                0, 1, 5, 0, 5, 4,   // -y
                2, 6, 7, 2, 7, 3    // +y
            }, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
