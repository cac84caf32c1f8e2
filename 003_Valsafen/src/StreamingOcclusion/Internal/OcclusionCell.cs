namespace StreamingOcclusion.Internal
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using UnityEngine;
    using Valsafen;

    /// <summary>
    /// One cell of a streamed model's tree, as the model's JSON file holds it: its box, quality level,
    /// meshes by quality level (model-space vertices, normals, triangles), colour, optional instance
    /// positions and child cells.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class OcclusionCell
    {
        /// <summary>The child cells.</summary>
        [JsonProperty("children")]
        public List<OcclusionCell> Children = new List<OcclusionCell>();

        /// <summary>Set when the cell loads at its own quality level, whatever cap the viewer sets.</summary>
        [JsonProperty("keepOwnQuality")]
        public bool KeepOwnQuality;

        /// <summary>The game object under which the cell's renderers live, set by whoever places the cell in a scene.</summary>
        public GameObject RootObject;

        [JsonProperty("name")]
        internal string Name;

        [JsonProperty("quality")]
        private int quality;

        [JsonProperty("min")]
        private float[] min;

        [JsonProperty("max")]
        private float[] max;

        [JsonProperty("color")]
        internal float[] Colour;

        [JsonProperty("meshes")]
        internal List<CellMesh> Meshes = new List<CellMesh>();

        /// <summary>Positions of the instances, each [x, y, z] relative to the model; null when the cell is drawn once.</summary>
        [JsonProperty("instances")]
        internal List<float[]> Instances;

        internal MaterialFlags Flags;
        internal int LoadedCount;
        private bool occluded;

        /// <summary>The cell's quality level.</summary>
        public int GetQuality()
        {
            return this.quality;
        }

        /// <summary>True while render data of the cell is loaded and not yet released.</summary>
        public bool IsLoaded()
        {
            return this.LoadedCount > 0;
        }

        /// <summary>
        /// A cell drawn as one piece can stand in for itself with its box while unloaded; the instances of an
        /// instanced cell are spread apart, so their common box would block rays that pass between them.
        /// </summary>
        public bool CanUseBoundingBoxOnly()
        {
            return this.Instances == null && this.Meshes.Count > 0;
        }

        public BoundingBox GetBoundingBox()
        {
            return new BoundingBox(new Vector3(this.min[0], this.min[1], this.min[2]), new Vector3(this.max[0], this.max[1], this.max[2]));
        }

        public void SetOccluded(bool isOccluded)
        {
            this.occluded = isOccluded;
        }

        /// <summary>True while the cell's part is hidden by the occlusion culling.</summary>
        public bool IsOccluded()
        {
            return this.occluded;
        }

        /// <summary>
        /// A closed box mesh over the cell's box, grown by padding on every side; in model space when
        /// inModelSpace is set, otherwise centred on the origin.
        /// </summary>
        public Mesh CreateBoundingBoxMesh(bool inModelSpace, float padding)
        {
            BoundingBox box = this.GetBoundingBox();
            Vector3 half = box.GetDimensions() * 0.5f + new Vector3(padding, padding, padding);
            Vector3 centre = inModelSpace ? box.GetCentre() : Vector3.zero;
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                vertices[i] = centre + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            }

            var mesh = new Mesh { name = this.Name + "_bbox" };
            mesh.vertices = vertices;
            // Two triangles a face, wound clockwise as seen from outside.
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    /// <summary>The mesh of a cell at one quality level, as flat arrays.</summary>
    internal class CellMesh
    {
        [JsonProperty("quality")]
        internal int Quality;

        [JsonProperty("vertices")]
        internal float[] Vertices;

        [JsonProperty("normals")]
        internal float[] Normals;

        [JsonProperty("triangles")]
        internal int[] Triangles;
    }

    /// <summary>An axis-aligned box in model space.</summary>
    public class BoundingBox
    {
        private readonly Vector3 min;
        private readonly Vector3 max;

        public BoundingBox(Vector3 min, Vector3 max)
        {
            this.min = min;
            this.max = max;
        }

        public bool Contains(Vector3 point)
        {
            return point.x >= this.min.x && point.x <= this.max.x && point.y >= this.min.y && point.y <= this.max.y && point.z >= this.min.z && point.z <= this.max.z;
        }

        public Vector3 GetCentre()
        {
            return (this.min + this.max) * 0.5f;
        }

        public Vector3 GetDimensions()
        {
            return this.max - this.min;
        }
    }
}
