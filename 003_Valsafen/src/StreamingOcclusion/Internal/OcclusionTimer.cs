namespace StreamingOcclusion.Internal
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using UnityEngine;
    using Valsafen;

    /// <summary>
    /// The tree of a loaded model; Root is its root cell.
    /// </summary>
    internal sealed class ModelTree
    {
        public OcclusionCell Root;
    }

    /// <summary>
    /// Loads a streamed model (its cell tree, then the render data of chosen cells) and keeps the delay after
    /// which objects that rays no longer hit are hidden.
    /// </summary>
    internal static class OcclusionTimer
    {
        private const float MinOcclusionDuration = 3f;
        private static float fullCycleDuration;

        /// <summary>
        /// Called each frame with the time a full ray cycle takes (deltaTime times the number of slices).
        /// </summary>
        public static void Advance(float cycleDuration)
        {
            fullCycleDuration = cycleDuration;
        }

        /// <summary>
        /// The rule: an object hides only after a whole ray cycle has swept every screen sample without
        /// hitting it, and never sooner than 3 s, so the delay is the larger of 3 s and the last full-cycle time.
        /// </summary>
        public static float GetOcclusionDuration()
        {
            return Mathf.Max(MinOcclusionDuration, fullCycleDuration);
        }

        /// <summary>
        /// Reads the cell tree from the data source's JSON; the flags apply when the cells' render data loads.
        /// </summary>
        public static Task<ModelTree> LoadTreeAsync(IDataSource dataSource, ModelImplementation model, MaterialFlags flags, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var root = JsonConvert.DeserializeObject<OcclusionCell>(dataSource.Text);
            SetFlags(root, flags);
            return Task.FromResult(new ModelTree { Root = root });
        }

        private static void SetFlags(OcclusionCell cell, MaterialFlags flags)
        {
            cell.Flags = flags;
            foreach (var child in cell.Children)
            {
                SetFlags(child, flags);
            }
        }

        /// <summary>
        /// Adds, depth first, the root and every cell under it that has meshes to load.
        /// </summary>
        public static void CollectCellsWithMeshes(OcclusionCell root, List<OcclusionCell> preload)
        {
            if (root.Meshes.Count > 0)
            {
                preload.Add(root);
            }

            foreach (var child in root.Children)
            {
                CollectCellsWithMeshes(child, preload);
            }
        }

        /// <summary>
        /// Loads a render node for each entry, in order, at the entry's quality level. If one fails,
        /// the nodes loaded so far are released.
        /// </summary>
        public static async Task<List<RenderNode>> LoadRenderNodesAsync(List<NodeEntry> entries, CancellationToken cancellationToken)
        {
            var nodes = new List<RenderNode>();
            try
            {
                foreach (var entry in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    nodes.Add(Load(entry.Target, entry.Quality));
                }
            }
            catch
            {
                nodes.ForEach(n => n.Dispose());
                throw;
            }

            return nodes;
        }

        /// <summary>
        /// Takes the cell's mesh of the highest quality level not above the one asked for, or its lowest
        /// level when all are above it.
        /// </summary>
        private static RenderNode Load(OcclusionCell cell, int quality)
        {
            CellMesh chosen = null;
            foreach (var candidate in cell.Meshes)
            {
                if (candidate.Quality <= quality && (chosen == null || candidate.Quality > chosen.Quality))
                {
                    chosen = candidate;
                }
            }

            foreach (var candidate in cell.Meshes)
            {
                if (chosen == null || (chosen.Quality > quality && candidate.Quality < chosen.Quality))
                {
                    chosen = candidate;
                }
            }

            if (chosen == null)
            {
                throw new InvalidDataException("Cell " + cell.Name + " has no meshes.");
            }

            var mesh = new Mesh { name = cell.Name + "_q" + chosen.Quality };
            mesh.vertices = ToVectors(chosen.Vertices);
            mesh.triangles = chosen.Triangles;
            if (cell.Flags != null && cell.Flags.normals == NormalsMode.OriginalVertexNormals && chosen.Normals != null)
            {
                mesh.normals = ToVectors(chosen.Normals);
            }
            else
            {
                mesh.RecalculateNormals();
            }

            float[] c = cell.Colour ?? new[] { 1f, 1f, 1f };
            var material = new Material(Shader.Find("Standard")) { name = cell.Name, color = new Color(c[0], c[1], c[2]) };

            Matrix4x4[] instances = null;
            if (cell.Instances != null)
            {
                instances = new Matrix4x4[cell.Instances.Count];
                for (int i = 0; i < instances.Length; i++)
                {
                    float[] p = cell.Instances[i];
                    instances[i] = Matrix4x4.Translate(new Vector3(p[0], p[1], p[2]));
                }
            }

            return new RenderNode(cell, mesh, material, instances);
        }

        private static Vector3[] ToVectors(float[] values)
        {
            var vectors = new Vector3[values.Length / 3];
            for (int i = 0; i < vectors.Length; i++)
            {
                vectors[i] = new Vector3(values[3 * i], values[3 * i + 1], values[3 * i + 2]);
            }

            return vectors;
        }
    }
}
