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
    /// occlusion culling for viewerCamera every frame. With boundingBoxOnlyConfig on, the render data of
    /// parts that stay hidden is released, each standing in with its box, and loaded again once shown.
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

        /// <summary>Frames between two checks for hidden parts whose render data can be released.</summary>
        private const int ReleaseCheckInterval = 30;

        public BoundingBoxOnlyConfig boundingBoxOnlyConfig;
        public string url;
        public Camera viewerCamera;
        public int timeSlicing = 4;
        public int raysPerFrame = 256;
        public LayerMask occlusionMask = ~0;

        private ModelImplementation model;
        private List<RenderNode> parts;
        private readonly List<OcclusionCell> cells = new List<OcclusionCell>();
        private readonly List<StreamingOcclusionCullingObject> occlusionObjects = new List<StreamingOcclusionCullingObject>();
        private readonly HashSet<OcclusionCell> reloading = new HashSet<OcclusionCell>();
        private readonly FrameGate releaseGate = new FrameGate(new TimeSource(), ReleaseCheckInterval);
        private readonly UnloadThrottle unloadThrottle = new UnloadThrottle(new TimeSource());
        private StreamingOcclusionCulling culling;
        private Camera lastCamera;

        private async void Start()
        {
            var dataSource = await DataSourceLoader.LoadAsync(this.url, CancellationToken.None);
            this.model = new ModelImplementation(dataSource, null, this.url, CancellationToken.None) { ViewerCamera = this.viewerCamera };
            var tree = await OcclusionTimer.LoadTreeAsync(dataSource, this.model, new MaterialFlags { normals = NormalsMode.OriginalVertexNormals }, CancellationToken.None);
            OcclusionTimer.CollectCellsWithMeshes(tree.Root, this.cells);
            var entries = new List<NodeEntry>();
            foreach (var cell in this.cells)
            {
                entries.Add(new NodeEntry(cell, cell.GetQuality()));
            }

            this.parts = await OcclusionTimer.LoadRenderNodesAsync(entries, CancellationToken.None);
            for (int i = 0; i < this.parts.Count; i++)
            {
                this.AddPart(this.cells[i], this.parts[i]);
            }

            this.culling = new StreamingOcclusionCulling(this.timeSlicing, this.raysPerFrame, this.occlusionMask, new OcclusionComponentManager());
        }

        private void AddPart(OcclusionCell cell, RenderNode node)
        {
            var part = new GameObject(cell.Name);
            part.transform.SetParent(this.transform, false);
            cell.RootObject = part;
            part.AddComponent<MeshFilter>();
            part.AddComponent<MeshRenderer>();
            Mesh mesh = SetRenderData(part, node);

            // The part adds its MeshCollider once the bake is done.
            var colliderData = new StreamingOcclusionCullingObject.MeshColliderData
            {
                MeshColliderMeshRef = mesh,
                BakeMeshJobHandle = new PhysicsMeshBakeJob(mesh.GetInstanceID()).Schedule(),
            };
            var occlusionObject = part.AddComponent<StreamingOcclusionCullingObject>();
            occlusionObject.Initialize(cell.GetBoundingBox(), this.model, colliderData, this.boundingBoxOnlyConfig, this.occlusionMask);
            occlusionObject.SetPartition(cell);
            this.occlusionObjects.Add(occlusionObject);
        }

        /// <summary>Gives the part's renderer the node's mesh and material; returns the mesh.</summary>
        private static Mesh SetRenderData(GameObject part, RenderNode node)
        {
            Mesh mesh = node.Instances == null ? node.MeshSlot.Get().Mesh : Combine(node.MeshSlot.Get().Mesh, node.Instances.Get());
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            part.GetComponent<MeshRenderer>().sharedMaterial = node.Material.Get();
            return mesh;
        }

        /// <summary>
        /// On every ReleaseCheckInterval-th frame, releases the render data of each loaded part that is hidden and
        /// whose partition can stand in with its box: SetPartition then gives the part its padded box collider.
        /// Every frame, a released part that is shown again is loaded again.
        /// </summary>
        private void UpdateRenderData()
        {
            bool check = this.releaseGate.ShouldUpdate();
            bool released = false;
            for (int i = 0; i < this.cells.Count; i++)
            {
                OcclusionCell cell = this.cells[i];
                if (check && cell.IsLoaded() && cell.IsOccluded() && this.boundingBoxOnlyConfig.useBboxOnlyPartitions && cell.CanUseBoundingBoxOnly())
                {
                    this.parts[i].Dispose();
                    this.occlusionObjects[i].SetPartition(cell);
                    released = true;
                }
                else if (!cell.IsLoaded() && !cell.IsOccluded() && this.reloading.Add(cell))
                {
                    this.Reload(i);
                }
            }

            if (check)
            {
                this.unloadThrottle.TryUnloadAssets(released);
            }
        }

        /// <summary>Loads a released part again, as Start loads the parts, and hands it to its culling object as loaded.</summary>
        private async void Reload(int index)
        {
            OcclusionCell cell = this.cells[index];
            var nodes = await OcclusionTimer.LoadRenderNodesAsync(new List<NodeEntry> { new NodeEntry(cell, cell.GetQuality()) }, CancellationToken.None);
            this.parts[index] = nodes[0];
            SetRenderData(cell.RootObject, nodes[0]);
            this.occlusionObjects[index].SetPartition(cell);
            this.reloading.Remove(cell);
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
            this.UpdateRenderData();
        }

        private void OnDestroy()
        {
            this.culling?.OnDestroy();
            this.parts?.ForEach(p => p.Dispose());
        }
    }
}
