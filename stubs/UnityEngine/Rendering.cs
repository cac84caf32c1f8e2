// Stand-in for Unity's rendering types (Mesh, Shader, Material, MeshFilter, Renderer, MeshRenderer, Graphics,
// Rendering.ShadowCastingMode, Resources). Nothing is drawn on a screen: Graphics records each draw call
// (mesh, material, matrices) in Graphics.DrawCalls, which the PlayerLoop stand-in empties at each frame's start.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private static readonly Dictionary<int, WeakReference<Mesh>> s_ById = new Dictionary<int, WeakReference<Mesh>>();
        private Vector3[] m_Vertices = new Vector3[0];
        private int[] m_Triangles = new int[0];

        public Mesh()
        {
            lock (s_ById) s_ById[GetInstanceID()] = new WeakReference<Mesh>(this);
        }

        /// <summary>Setting the vertices or triangles recalculates the bounds, as in Unity.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set { m_Triangles = (int[])value.Clone(); RecalculateBounds(); }
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        /// <summary>Set by Physics.BakeMesh.</summary>
        public bool isBakedForPhysics { get; internal set; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices)
                b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex gets the normalized sum of its triangles' area-weighted normals.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                // Unity's front faces wind clockwise, so the cross product is taken in that order.
                Vector3 n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                result[a] += n; result[b] += n; result[c] += n;
            }
            for (int i = 0; i < result.Length; i++)
                result[i] = result[i].normalized;
            normals = result;
        }

        internal static Mesh Find(int instanceID)
        {
            lock (s_ById)
                return s_ById.TryGetValue(instanceID, out var weak) && weak.TryGetTarget(out var mesh) && mesh != null ? mesh : null;
        }

        internal override void OnDestroyObject()
        {
            lock (s_ById) s_ById.Remove(GetInstanceID());
        }
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { }

        public Color color { get; set; } = Color.white;
        public bool enableInstancing { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get; set; }

        /// <summary>The world-space box around the mesh of the object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                return Physics.WorldBounds(transform.localToWorldMatrix, mesh.bounds);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public static class Graphics
    {
        public struct DrawCall
        {
            public Mesh mesh;
            public Material material;
            public Matrix4x4[] matrices;
            public bool instanced;
        }

        /// <summary>The draw calls of the current frame, in the order they were made.</summary>
        public static readonly List<DrawCall> DrawCalls = new List<DrawCall>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            DrawCalls.Add(new DrawCall { mesh = mesh, material = material, matrices = new[] { matrix } });
        }

        /// <summary>Like Unity, refuses more than 1023 instances and a material without instancing.</summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (matrices.Count > 1023) throw new ArgumentOutOfRangeException(nameof(matrices), "Matrix array size must be at most 1023.");
            if (!material.enableInstancing) throw new InvalidOperationException("Material needs to enable instancing for use with DrawMeshInstanced.");
            DrawCalls.Add(new DrawCall { mesh = mesh, material = material, matrices = matrices.ToArray(), instanced = true });
        }
    }

    public static class Resources
    {
        /// <summary>The stand-in's assets are managed objects, so unloading the unused ones is a garbage collection.</summary>
        public static void UnloadUnusedAssets() => GC.Collect();
    }
}
