/*
 * Loads a model from a URL when constructed, then draws its render nodes relative to a given
 * transform on each Draw call. The constructor starts Start without awaiting it. Start loads a
 * data source, builds an occlusion tree from it, and caps each mesh-bearing cell's quality. It
 * then loads the render nodes into gltfModelPrefabs. Until that finishes, Draw finds an empty
 * list, and Dispose releases whatever nodes the list holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StreamingOcclusion.Internal;
using UnityEngine;

namespace Valsafen {
    public class ScenePreview : IDisposable {

        public string url { get; private set; }
        public string hashCode { get; private set; }
        public int qualityLevel { get; private set; }
        
        Transform instanceContainer;
        OcclusionCell modelRoot;
        IDataSource dataSource;
        List<RenderNode> gltfModelPrefabs;
        static readonly System.Random random = new System.Random();
        static Color GetRandomColor() {
            return new Color(
                (float)random.NextDouble(),
                (float)random.NextDouble(),
                (float)random.NextDouble()
            );
        }

        public ScenePreview(
            string sourceUrl,
            string hashCode,
            Transform transform,
            int qualityLevel,
            CancellationToken cancellationToken
        ) {
            this.url = sourceUrl;
            this.hashCode = hashCode;
            this.instanceContainer = transform;
            this.qualityLevel = qualityLevel;
            // Start runs synchronously up to its first await, so on return gltfModelPrefabs
            // already holds an empty list and loading continues in the background.
            Start(cancellationToken);
        }

        /// <summary>
        /// Descends one level per call: each cell with children is replaced by its direct children
        /// and leaves are kept, e.g. [A(B, C), D] gives [B, C, D].
        /// </summary>
        List<OcclusionCell> FlattenModel(List<OcclusionCell> original) {
            var flattenedModel = new List<OcclusionCell>();
            foreach (var cell in original) {
                if (cell.Children.Count > 0) {
                    flattenedModel.AddRange(cell.Children);
                } else {
                    flattenedModel.Add(cell);
                }
            }
            return flattenedModel;
        }

        /// <summary>
        /// With 0 iterations this returns just [original]; leaves reached early stay in the list,
        /// so the result can mix depths.
        /// </summary>
        List<OcclusionCell> FlattenLevels(OcclusionCell original, int iterations) {
            var modelParts = new List<OcclusionCell>();
            modelParts.Add(original);
            for (int i = 0; i < iterations; i++) {
                modelParts = FlattenModel(modelParts);
            }
            return modelParts;
        }

        async Task Start(CancellationToken cancellationToken) {
            // Releases nodes from any earlier load before the list is replaced.
            gltfModelPrefabs?.ForEach(c => c.Dispose());
            gltfModelPrefabs = new List<RenderNode>();

            var materialSettings = new MaterialFlags() {
                normals = NormalsMode.OriginalVertexNormals,
            };

            dataSource = await DataSourceLoader.LoadAsync(url, cancellationToken);
            
            var tree = await OcclusionTimer.LoadTreeAsync(
                dataSource,
                new ModelImplementation(dataSource, hashCode, url, cancellationToken),
                materialSettings,
                cancellationToken
            );

            modelRoot = tree.Root;
            
            var preload = new List<OcclusionCell>();
            OcclusionTimer.CollectCellsWithMeshes(modelRoot, preload);
            var downLoadPrefabs = new List<NodeEntry>();
            foreach (var loadReference in preload) {
                // When KeepOwnQuality is set the part keeps its own quality level; otherwise it is
                // capped at qualityLevel, e.g. quality 3 with qualityLevel 1 loads at 1.
                var quality = loadReference.KeepOwnQuality ? loadReference.GetQuality() : Math.Min(loadReference.GetQuality(), qualityLevel);
                downLoadPrefabs.Add(new NodeEntry(loadReference, quality, 0));
            }

            try {
                // The list is replaced only when loading succeeds; on failure it stays the empty
                // list made above.
                gltfModelPrefabs = await OcclusionTimer.LoadRenderNodesAsync(downLoadPrefabs, cancellationToken);
            } catch (Exception e) {
                // Cancellation from this call is also caught here and logged rather than rethrown.
                gltfModelPrefabs?.ForEach(c => c.Dispose());
                Debug.LogError(e);
            }
        }

        public void Draw() {
            // Used only by the non-instanced DrawMesh call below.
            var layer = 31;

            if (gltfModelPrefabs != null) {
                // Read each frame, so moving the container moves every drawn part.
                var localToWorld = instanceContainer.localToWorldMatrix;

                foreach (var prefab in gltfModelPrefabs) {
                    if (prefab.Instances != null) {
                        // Instances are drawn in chunks of at most 511, e.g. 1200 instances give
                        // calls of 511, 511 and 178.
                        var stridePerDraw = 511;
                        for (int i = 0; i < prefab.Instances.Get().Length; i += stridePerDraw) {
                            var currentChunkSize = Mathf.Min(stridePerDraw,  prefab.Instances.Get().Length - i);
                            var matrices = new ArraySegment<Matrix4x4>(
                                prefab.Instances.Get(), i, currentChunkSize
                            ).ToList();

                            for (int j = 0; j < matrices.Count; j++) {
                                // Premultiplying by the container's matrix turns each instance's
                                // local matrix into world space.
                                matrices[j] = localToWorld * matrices[j];
                            }
                            var mat = prefab.Material.Get();
                            // DrawMeshInstanced needs a material with instancing enabled, so it is
                            // set on the shared material before every call.
                            mat.enableInstancing = true;
                            Graphics.DrawMeshInstanced(prefab.MeshSlot.Get().Mesh, 0, mat, matrices);
                        }
                    } else {
                        // Nodes without instance data are drawn once at the container's transform.
                        Graphics.DrawMesh(prefab.MeshSlot.Get().Mesh, localToWorld, prefab.Material.Get(), layer);
                    }
                }
            }
        }
        
        public void Dispose() {
            // Releases each loaded render node, the same step Start takes before a reload.
            gltfModelPrefabs?.ForEach(c => c.Dispose());
        }
    }
}
