namespace Valsafen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using UnityEngine;
    using Unity.Jobs;
    using StreamingOcclusion.Internal;

    /// <summary>
    /// Streams a model into the scene: loads it from url, gives each loaded part a game object under this one
    /// with its renderer, a collider baked from its mesh and a StreamingOcclusionCullingObject, and runs the
    /// occlusion culling for viewerCamera every frame.
    /// </summary>
    public class StreamControllerImplementation : MonoBehaviour
    {
        /// <summary>
        /// Lets unloaded partitions stand in for themselves with a box collider, grown by the padding.
        /// </summary>
        [Serializable]
        public struct BoundingBoxOnlyConfig
        {
            public bool useBboxOnlyPartitions;
            public float bboxOnlyPartitionPadding;
        }

        [SerializeField]
        private BoundingBoxOnlyConfig boundingBoxOnlyConfig;

        public string url;
        public Camera viewerCamera;
        public int timeSlicing = 4;
        public int raysPerFrame = 256;
        public LayerMask occlusionMask = ~0;

        private ModelImplementation model;
        private List<RenderNode> parts;
        private StreamingOcclusionCulling culling;
        private Camera lastCamera;

        private async void Start()
        {
            var dataSource = await DataSourceLoader.A(this.url, CancellationToken.None);
            this.model = new ModelImplementation(dataSource, null, this.url, CancellationToken.None) { ViewerCamera = this.viewerCamera };
            var tree = await OcclusionTimer.A(dataSource, this.model, new MaterialFlags { normals = NormalsMode.OriginalVertexNormals }, CancellationToken.None);
            var cells = new List<OcclusionCell>();
            OcclusionTimer.A(tree.MQ, cells);
            var entries = new List<NodeEntry>();
            foreach (var cell in cells)
            {
                entries.Add(new NodeEntry(cell, cell.E()));
            }

            this.parts = await OcclusionTimer.A(entries, CancellationToken.None);
            for (int i = 0; i < this.parts.Count; i++)
            {
                this.AddPart(cells[i], this.parts[i]);
            }

            this.culling = new StreamingOcclusionCulling(this.timeSlicing, this.raysPerFrame, this.occlusionMask, new OcclusionComponentManager());
        }

        private void AddPart(OcclusionCell cell, RenderNode node)
        {
            var part = new GameObject(cell.Name);
            part.transform.SetParent(this.transform, false);
            cell.RootObject = part;
            Mesh mesh = node.Ce == null ? node.Cd.A().bc : Combine(node.Cd.A().bc, node.Ce.A());
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = node.CE.A();

            // The part adds its MeshCollider once the bake is done.
            var colliderData = new StreamingOcclusionCullingObject.MeshColliderData
            {
                MeshColliderMeshRef = mesh,
                BakeMeshJobHandle = new PhysicsMeshBakeJob(mesh.GetInstanceID()).Schedule(),
            };
            var occlusionObject = part.AddComponent<StreamingOcclusionCullingObject>();
            occlusionObject.Initialize(cell.GetBoundingBox(), this.model, colliderData, this.boundingBoxOnlyConfig, this.occlusionMask);
            occlusionObject.SetPartition(cell);
        }

        /// <summary>One mesh holding a copy of the mesh at each instance, for the renderer and collider of an instanced part.</summary>
        private static Mesh Combine(Mesh mesh, Matrix4x4[] instances)
        {
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            var allVertices = new List<Vector3>();
            var allTriangles = new List<int>();
            foreach (var instance in instances)
            {
                foreach (int index in triangles)
                {
                    allTriangles.Add(allVertices.Count + index);
                }

                foreach (var vertex in vertices)
                {
                    allVertices.Add(instance.MultiplyPoint3x4(vertex));
                }
            }

            var combined = new Mesh { name = mesh.name, vertices = allVertices.ToArray(), triangles = allTriangles.ToArray() };
            combined.RecalculateNormals();
            return combined;
        }

        private void Update()
        {
            if (this.culling == null)
            {
                return;
            }

            if (this.viewerCamera != this.lastCamera)
            {
                this.model.ViewerCamera = this.viewerCamera;
                this.culling.OnCameraChanged(this.viewerCamera);
                this.lastCamera = this.viewerCamera;
            }

            this.culling.Update(this.viewerCamera);
        }

        private void OnDestroy()
        {
            this.culling?.OnDestroy();
            this.parts?.ForEach(p => p.Dispose());
        }
    }
}
