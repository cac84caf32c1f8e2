namespace Valsafen
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Object = UnityEngine.Object;
    using Unity.Jobs;
    using StreamingOcclusion.Internal;
    using static Valsafen.StreamControllerImplementation;

    /// <summary>
    /// Drives the visibility of a streamed object from occlusion ray hits and frustum tests.
    /// </summary>
    public class StreamingOcclusionCullingObject : MonoBehaviour
    {
        public class MeshColliderData
        {
            public JobHandle BakeMeshJobHandle;

            public Mesh MeshColliderMeshRef;

            public bool DidAddCollider;
        }

        // Set once the object has gone through an occlusion check
        public bool HasRunOcclusionCheck { get; private set; } = false;

        /// <summary>
        /// This blends 10% of the remaining-duration ratio with 90% of the remainder, clamped to
        /// [0.001, 1]. For example, duration 1.5 of 3 with remainder 0.1 gives 0.05 + 0.09 = 0.14.
        /// </summary>
        public float VisibilityPoint => Mathf.Clamp(currentOcclusionDuration / maxOcclusionDuration * 0.10f + lastOcclusionDurationRemainder * 0.9f, 0.001f, 1f);
        public bool IsVisibleByCamera
        {
            get
            {
                // Objects with no viewer camera are always treated as visible.
                if (!TrackedByCamera())
                    return true;

                // Visible whenever the partition's bounds contain the model's viewer position
                if (parentPartition != null && streamingModel != null)
                {
                    try
                    {
                        // Any exception during the bounds test counts as visible, so a failed
                        // lookup never hides the object.
                        if (parentPartition.GetBoundingBox().Contains(streamingModel.GetViewerPosition())) return true;
                    }
                    catch (System.Exception) { return true; }
                }

                // Inside the frustum, the object's own rendering state decides; outside it, the
                // result is false.
                if (isFrustumVisible)
                    return hasMeshesVisible;
                return false;
            }
        }
        [SerializeField]
        private LayerMask cullingMask;
        private MeshColliderData colliderData;
        private StreamControllerImplementation.BoundingBoxOnlyConfig boundingBoxOnlyConfig;
        private OcclusionCell parentPartition;
        private Collider colliderRef;
        private Mesh bboxOcclusionMesh;

        private bool isFlatObject = false;
        private bool boundsComputed = false;
        private Bounds worldBounds;

        // Frame-level caching for CheckOnScreen()
        private bool isFrustumVisible = true;

        // Rendering state tracking
        private bool hasMeshesVisible = true;
        private float lastOcclusionDurationRemainder = 0.1f;
        private float currentOcclusionDuration = 2;
        private float maxOcclusionDuration = 3;
        private static bool cameraStaticLastFrame = false;

        private MeshRenderer[] cachedMeshRenderer;
        private ModelImplementation streamingModel;

        private Vector3 lastKnownPosition;
        private Vector3 lastKnownScale;
        private Quaternion lastKnownRotation;


        private void RegisterCollider()
        {
            colliderRef = GetComponent<Collider>();
            if (colliderRef != null)
            {
                OcclusionComponentManager.Register(colliderRef, this);
            }
        }

        public void Initialize(BoundingBox boundingBox, ModelImplementation model, MeshColliderData meshColliderData, BoundingBoxOnlyConfig boundingBoxOnlyConfig, LayerMask occlusionMask)
        {
            streamingModel = model;
            this.boundingBoxOnlyConfig = boundingBoxOnlyConfig;
            colliderData = meshColliderData;
            cullingMask = occlusionMask;

            maxOcclusionDuration = OcclusionTimer.GetOcclusionDuration();

            // Initialize bounding box and determine if this is a flat model
            Vector3 boundingBoxSize = boundingBox.GetDimensions();
            DetermineFlatStatus(boundingBoxSize);

            UpdateCachedTransform();
        }

        internal void SetPartition(OcclusionCell partition)
        {
            parentPartition = partition;
            // A loaded partition starts with the full duration, so it is not hidden right away.
            if (partition != null && partition.IsLoaded())
            {
                currentOcclusionDuration = maxOcclusionDuration;
            }
            else if (boundingBoxOnlyConfig.useBboxOnlyPartitions && partition != null && partition.CanUseBoundingBoxOnly())
            {
                try_bbox_only_partition();
            }
        }

        private void try_bbox_only_partition()
        {
            // The box mesh of an earlier release goes with the collider that is replaced below.
            if (bboxOcclusionMesh != null)
            {
                Destroy(bboxOcclusionMesh);
            }
            bboxOcclusionMesh = parentPartition.CreateBoundingBoxMesh(true, boundingBoxOnlyConfig.bboxOnlyPartitionPadding);
            // If there is no mesh or no collider data, the collider is left unchanged.
            if (bboxOcclusionMesh == null || colliderData == null) return;

            colliderData.MeshColliderMeshRef = bboxOcclusionMesh;

            if (colliderData.DidAddCollider)
            {
                if (colliderRef != null)
                {
                    // The old collider is unregistered before it is destroyed, so its instance ID
                    // no longer maps to this object.
                    OcclusionComponentManager.Unregister(colliderRef);
                    Destroy(colliderRef);
                    colliderRef = null;
                }

                colliderData.BakeMeshJobHandle = new PhysicsMeshBakeJob(bboxOcclusionMesh.GetInstanceID()).Schedule();
                // Clearing the flag makes Update add a new MeshCollider once the bake job
                // completes.
                colliderData.DidAddCollider = false;
            }
        }

        public void Start()
        {
            InitializeRenderers();
        }

        private void OnDestroy()
        {
            ReleaseCollider();
        }

        #region Static Methods
        /// <summary>
        /// Sets whether the camera is static (no changes in position and rotation).
        /// </summary>
        public static void SetCameraStatic(bool isStatic)
        {
            cameraStaticLastFrame = isStatic;
        }

        #endregion

        /// <summary>
        /// Initializes renderer components and caches the renderer array.
        /// </summary>
        void InitializeRenderers()
        {
            // Find all MeshRenderer components on this GameObject and its children
            cachedMeshRenderer = gameObject.GetComponentsInChildren<MeshRenderer>(true);

            if (isFlatObject)
            {
                // Flat objects get twice the duration before their first hide.
                currentOcclusionDuration = maxOcclusionDuration * 2f;
            }

            // Forced, because the cached transform may still match even though the renderers have
            // just been cached.
            UpdateBoundsIfTransformChanged(true);
        }

        public void Update()
        {
            if (streamingModel == null)
            {
                return;
            }

            // Check for transform changes and update bounds if needed
            UpdateBoundsIfTransformChanged();

            // Handle mesh collider setup for bounding-box-only objects
            if (!colliderData.DidAddCollider)
            {
                // Wait for mesh collider baking to complete
                if (!colliderData.BakeMeshJobHandle.IsCompleted)
                {
                    // While the bake is still running there is no collider for rays to hit, so the
                    // timer is held at least full instead of letting the object hide.
                    currentOcclusionDuration = Mathf.Max(currentOcclusionDuration, maxOcclusionDuration);
                    return;
                }

                colliderData.BakeMeshJobHandle.Complete();

                if (colliderData.MeshColliderMeshRef != null)
                {
                    MeshCollider newMeshCollider = gameObject.AddComponent<MeshCollider>();
                    newMeshCollider.sharedMesh = colliderData.MeshColliderMeshRef;
                    colliderRef = newMeshCollider;
                    colliderData.DidAddCollider = true;
                    OcclusionComponentManager.Register(colliderRef, this);
                    // Max keeps any longer duration that an earlier ray hit already granted.
                    currentOcclusionDuration = Mathf.Max(currentOcclusionDuration, maxOcclusionDuration);
                }
                else
                {
                    colliderData.DidAddCollider = true;
                    currentOcclusionDuration = maxOcclusionDuration;
                }
            }

            bool visibleThisFrame = CheckOnScreen();

            // Reset duration when object enters the frustum; Max keeps a flat object's doubled
            // first duration.
            if (visibleThisFrame && !wasOnScreen)
            {
                currentOcclusionDuration = Mathf.Max(currentOcclusionDuration, maxOcclusionDuration);
                lastOcclusionDurationRemainder = 0.5f;
            }
            wasOnScreen = visibleThisFrame;

            // Off-screen objects keep their duration and are not hidden here.
            if (!visibleThisFrame)
            {
                return;
            }

            // Without a viewer camera there is no distance to judge by.
            if (boundsComputed && TrackedByCamera())
            {
                // Objects that are tiny relative to their distance are shown without waiting for ray hits.
                Vector3 cameraToCenter = streamingModel.ViewerCamera.transform.position - worldBounds.center;
                float distSq = cameraToCenter.sqrMagnitude;
                // Shown when the squared size is under 2.5e-5 of the squared distance, that is,
                // the size is under 0.5% of the distance. For example, an object 0.4 units across
                // at 100 units away qualifies (0.16 < 0.25).
                if (worldBounds.size.sqrMagnitude < distSq * 2.5e-05f)
                {
                    Show();
                    currentOcclusionDuration = maxOcclusionDuration;
                    HasRunOcclusionCheck = true;
                    return;
                }

                // Distant objects running low on duration that are the only child of their parent are kept visible.
                if (distSq > 2500.0f && currentOcclusionDuration < maxOcclusionDuration * 0.5f && transform.parent != null && transform.parent.childCount == 1)
                {
                    Show();
                    currentOcclusionDuration = maxOcclusionDuration;
                    HasRunOcclusionCheck = true;
                    return;
                }
            }

            // When the timer is under half a second, a targeted ray is queued at the centre,
            // giving the object a chance to be hit before it hides.
            if (currentOcclusionDuration < 0.5f && boundsComputed)
            {
                OcclusionComponentManager.RequestTargetedRay(worldBounds.center);
            }

            // The step is capped at 0.1 s, so one long frame cannot hide many objects at once.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // While the camera is static, duration only decays once the remainder is used up.
            lastOcclusionDurationRemainder -= dt;
            // While the camera is static, the remainder must run out first, which delays hiding.
            if (!cameraStaticLastFrame || lastOcclusionDurationRemainder <= 0f)
            {
                currentOcclusionDuration -= dt;
            }

            if (currentOcclusionDuration <= 0)
            {
                Hide();
                // Zeroing the remainder makes later frames decay the duration straight away, even
                // while the camera is static.
                lastOcclusionDurationRemainder = 0;
            }

            // Mark that occlusion has been checked
            HasRunOcclusionCheck = true;
        }

        public void OnRayCastHit()
        {
            // Reset duration based on screen coverage
            if (boundsComputed)
            {
                // The duration after a hit is never less than the maximum;
                // CalculateCoverageDuration can raise it to 3.0 for objects with small coverage.
                currentOcclusionDuration = Mathf.Max(maxOcclusionDuration, CalculateCoverageDuration(worldBounds, streamingModel.ViewerCamera));
            }
            else if (TryGetBounds(out Bounds b))
            {
                currentOcclusionDuration = Mathf.Max(maxOcclusionDuration, CalculateCoverageDuration(b, streamingModel.ViewerCamera));
            }
            else
            {
                currentOcclusionDuration = maxOcclusionDuration;
            }

            // Each hit adds 0.1 s of grace time. Repeated hits add up, because nothing here caps
            // the remainder.
            lastOcclusionDurationRemainder += 0.1f;

            // Mark that we received a ray hit
            Show();

            HasRunOcclusionCheck = true;
        }

        /// <summary>
        /// Disables rendering and shadow casting for this object.
        /// </summary>
        public void Hide()
        {
            SetRenderers(false);
            EnableShadowCasting(false);

            if (parentPartition != null)
                parentPartition.SetOccluded(true);
        }

        /// <summary>
        /// Enables rendering and shadow casting for this object.
        /// </summary>
        public void Show()
        {
            // The maximum is refreshed on each show, so later resets use the current timer
            // setting.
            maxOcclusionDuration = OcclusionTimer.GetOcclusionDuration();
            SetRenderers(true);
            EnableShadowCasting(true);

            if (parentPartition != null)
                parentPartition.SetOccluded(false);
        }

        /// <summary>
        /// Enables or disables the cached mesh renderers.
        /// </summary>
        public void SetMeshRenderer(bool isActive)
        {
            SetRenderers(isActive);
        }

        private void SetRenderers(bool isActive)
        {
            // Unchanged state returns early, so renderers are only touched on a real change.
            if (hasMeshesVisible == isActive)
                return;

            if (cachedMeshRenderer != null)
            {
                for (int i = 0; i < cachedMeshRenderer.Length; i++)
                {
                    if (cachedMeshRenderer[i] != null)
                    {
                        cachedMeshRenderer[i].enabled = isActive;
                    }
                }
            }

            hasMeshesVisible = isActive;
        }

        /// <summary>
        /// Toggles shadow casting on all mesh renderers under the parent partition:
        /// visible objects cast shadows normally, hidden objects render shadows only.
        /// </summary>
        void EnableShadowCasting(bool enabled)
        {
            if (parentPartition?.RootObject == null) return;

            // This affects every renderer under the partition root, not just this object's cached
            // renderers. Hidden objects still cast shadows.
            MeshRenderer[] renderers = parentPartition.RootObject.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer mr in renderers)
            {
                if (mr != null)
                    mr.shadowCastingMode = enabled ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly;
            }
            shadowsEnabled = enabled;
        }


        /// <summary>
        /// Clears the frustum plane cache.
        /// </summary>
        public static void ClearFrustumCache()
        {
            FrustumCache.ClearAll();
        }

        public bool CheckOnScreen()
        {
            if (!TrackedByCamera())
                return isFrustumVisible = true;

            if (!boundsComputed)
                return isFrustumVisible = true;

            // Use cached bounds
            Bounds partitionBound = worldBounds;

            // Expand bounds slightly to prevent pop-in at screen edges
            var expandAmount = partitionBound.size * (FrustumCache.BoundsPadding - 1f);
            partitionBound.Expand(expandAmount);

            var cameraFrustumPlanes = s_frustumCache.GetPlanes(streamingModel.ViewerCamera);
            // The planes are shared per camera and computed once per frame.
            return isFrustumVisible = GeometryUtility.TestPlanesAABB(cameraFrustumPlanes, partitionBound);
        }

        /// <summary>
        /// Calculates a duration from the screen coverage of the bounds:
        /// 0.5 at full coverage up to 3.0 when the bounds cover nothing.
        /// </summary>
        private float CalculateCoverageDuration(Bounds bounds, Camera camera)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;

            // Test 4 corners of the bounding box instead of 8
            Vector3[] corners = new Vector3[]
            {
                center + new Vector3(extents.x, extents.y, extents.z),
                center + new Vector3(-extents.x, extents.y, extents.z),
                center + new Vector3(extents.x, -extents.y, extents.z),
                center + new Vector3(-extents.x, -extents.y, extents.z)
            };

            // The min/max start values bias the result toward the [0, 1] viewport range.
            Vector2 min = new Vector2(1f, 1f);
            Vector2 max = new Vector2(0f, 0f);

            // Project corners to viewport space
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 viewportPoint = camera.WorldToViewportPoint(corners[i]);
                Vector2 screenPoint = new Vector2(viewportPoint.x, viewportPoint.y);
                min = Vector2.Min(min, screenPoint);
                max = Vector2.Max(max, screenPoint);
            }

            // Calculate screen coverage percentage
            float screenCoverage = Mathf.Clamp01((max.x - min.x) * (max.y - min.y));

            return Mathf.Lerp(0.50f, 3.0f, 1f - screenCoverage);
        }

        /// <summary>
        /// Updates bounds cache and marks bounds as computed.
        /// Recalculates bounds when the transform has changed or when forced.
        /// </summary>
        private void UpdateBoundsIfTransformChanged(bool forceUpdate = false)
        {
            if (!forceUpdate && !hasTransformChanged())
            {
                return;
            }

            // The flat-object status is re-evaluated from the new world size whenever the bounds
            // change.
            boundsComputed = CalculateWorldBounds(out worldBounds);
            if (boundsComputed)
                DetermineFlatStatus(worldBounds.size);

            // The transform snapshot is taken after the recompute, so the next change check
            // compares against these bounds.
            UpdateCachedTransform();
        }

        bool CalculateWorldBounds(out Bounds bounds)
        {
            // Prefer the combined bounds of the cached renderers.
            if (cachedMeshRenderer != null && cachedMeshRenderer.Length > 0)
            {
                bool initialized = false;
                bounds = default;

                for (int i = 0; i < cachedMeshRenderer.Length; i++)
                {
                    MeshRenderer renderer = cachedMeshRenderer[i];
                    // Destroyed renderers are skipped. If all of them are destroyed, the partition
                    // fallback is used.
                    if (renderer == null) continue;
                    if (!initialized)
                    {
                        bounds = renderer.bounds;
                        initialized = true;
                    }

                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }

                if (initialized)
                    return true;
            }

            // Fallback: use the parent partition's bounding box, transformed to world space.
            if (parentPartition != null)
            {
                // The partition box is treated as local to this transform.
                var localBounds = new Bounds(parentPartition.GetBoundingBox().GetCentre(), parentPartition.GetBoundingBox().GetDimensions());
                bounds = CalculateWorldBounds(transform.localToWorldMatrix, localBounds);
                return true;
            }

            bounds = default;
            return false;
        }

        bool TryGetBounds(out Bounds bounds)
        {
            if (boundsComputed)
            {
                bounds = worldBounds;
                return true;
            }

            return CalculateWorldBounds(out bounds);
        }

        /// <summary>
        /// Computes a tight world-space AABB by transforming the 8 corners of a mesh-space AABB
        /// and taking the overall bounds of the transformed corners.
        /// </summary>
        private static Bounds CalculateWorldBounds(Matrix4x4 localToWorldMatrix, Bounds meshBounds)
        {
            Vector3 worldCenter = localToWorldMatrix.MultiplyPoint3x4(meshBounds.center);

            Vector3 meshExtents = meshBounds.extents;

            // Column 0, 1, 2 of localToWorldMatrix (rotation/scale columns)
            Vector3 col0 = new Vector3(localToWorldMatrix.m00, localToWorldMatrix.m10, localToWorldMatrix.m20);
            Vector3 col1 = new Vector3(localToWorldMatrix.m01, localToWorldMatrix.m11, localToWorldMatrix.m21);
            Vector3 col2 = new Vector3(localToWorldMatrix.m02, localToWorldMatrix.m12, localToWorldMatrix.m22);

            // Tight AABB extents: sum of absolute rotation columns * mesh extents
            Vector3 worldHalfExtents = new Vector3(
                Mathf.Abs(col0.x) * meshExtents.x + Mathf.Abs(col1.x) * meshExtents.y + Mathf.Abs(col2.x) * meshExtents.z,
                Mathf.Abs(col0.y) * meshExtents.x + Mathf.Abs(col1.y) * meshExtents.y + Mathf.Abs(col2.y) * meshExtents.z,
                Mathf.Abs(col0.z) * meshExtents.x + Mathf.Abs(col1.z) * meshExtents.y + Mathf.Abs(col2.z) * meshExtents.z
            );

            return new Bounds(worldCenter, worldHalfExtents * 2f);
        }

        /// <summary>
        /// Determines whether a bounding box is significantly thinner in one dimension.
        /// </summary>
        private void DetermineFlatStatus(Vector3 boundingBoxSize)
        {
            // Find the minimum dimension
            float[] dimensions = new float[] { Mathf.Abs(boundingBoxSize.x), Mathf.Abs(boundingBoxSize.y), Mathf.Abs(boundingBoxSize.z) };
            // After sorting ascending, index 0 is the thinnest dimension.
            System.Array.Sort(dimensions);

            float minDim = dimensions[0];
            float midDim = dimensions[1];
            float maxDim = dimensions[2];

            // Flat if the smallest dimension is under 10% of the largest or under 20% of the middle one
            isFlatObject = maxDim > 0.000001f && (minDim / maxDim < 0.1f || minDim / midDim < 0.2f);
        }

        /// <summary>
        /// Checks if the game object's transform has changed since last update.
        /// </summary>
        bool hasTransformChanged()
        {
            return transform.position != lastKnownPosition
                || transform.rotation != lastKnownRotation
                || transform.lossyScale != lastKnownScale;
        }

        /// <summary>
        /// Updates the cached transform values for change detection.
        /// </summary>
        void UpdateCachedTransform()
        {
            lastKnownPosition = transform.position;
            lastKnownRotation = transform.rotation;
            lastKnownScale = transform.lossyScale;
        }

        /// <summary>
        /// Gets whether the streaming model has a viewer camera.
        /// </summary>
        bool TrackedByCamera()
        {
            return streamingModel?.ViewerCamera != null;
        }

        /// <summary>
        /// Unregisters the collider and destroys the bounding-box occlusion mesh.
        /// </summary>
        void ReleaseCollider()
        {
            if (colliderRef != null)
            {
                OcclusionComponentManager.Unregister(colliderRef);
            }

            if (bboxOcclusionMesh != null)
            {
                DestroyImmediate(bboxOcclusionMesh);
                bboxOcclusionMesh = null;
            }
        }

        // Fields
        private bool shadowsEnabled = true;
        private bool wasOnScreen;

        private static readonly RaycastHit[] s_rayHitResults = new RaycastHit[8];

        /// <summary>
        /// Cache for frustum planes per camera to avoid redundant calculations per frame.
        /// </summary>
        internal class FrustumCache
        {
            internal const float BoundsPadding = 1.03f;

            private static readonly Dictionary<Camera, PerCameraPlanes> s_cache = new Dictionary<Camera, PerCameraPlanes>();

            public static void ClearAll()
            {
                s_cache.Clear();
            }

            public Plane[] GetPlanes(Camera viewerCamera)
            {
                // Entries are never removed per camera; only ClearAll empties the cache.
                if (!s_cache.TryGetValue(viewerCamera, out PerCameraPlanes cachedFrustum))
                {
                    cachedFrustum = new PerCameraPlanes();
                    s_cache.Add(viewerCamera, cachedFrustum);
                }
                return cachedFrustum.CalculatePlanes(viewerCamera);
            }

            internal class PerCameraPlanes
            {
                internal int lastPlanesFrame = -1;
                private readonly Plane[] frustumPlanes = new Plane[6];
                internal Plane[] CalculatePlanes(Camera viewerCamera)
                {
                    // One plane array per camera is reused, so callers must not keep it across
                    // frames.
                    if (lastPlanesFrame == Time.frameCount)
                        return frustumPlanes;

                    GeometryUtility.CalculateFrustumPlanes(viewerCamera, frustumPlanes);
                    lastPlanesFrame = Time.frameCount;
                    return frustumPlanes;
                }
            }
        }

        private static FrustumCache s_frustumCache = new FrustumCache();
    }


    public class GlobalTextureCount
    {
        public static int Count { get; internal set; }
    }

}
