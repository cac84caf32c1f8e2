/*
 * Holds the Halton sample buffer and the per-slot raycast batches for screen-space occlusion rays.
 * HaltonVectorBuffer fills its points once in a background job. Each time a RaycastBatch is
 * scheduled, it first finishes its own previous jobs, then chains a matrix-inverse job, a
 * command-setup job and a batched raycast, each waiting on the one before. Batches share the
 * buffer's SampleOffset, and each scheduling advances it past the samples it used. AllocateBuffers
 * must run before ScheduleRaycasts, and DisposeBuffers and Dispose finish outstanding jobs before
 * freeing native memory.
 */
namespace StreamingOcclusion.Internal
{
    using System;
    using UnityEngine;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Jobs;
    using Valsafen;

    /// <summary>
    /// Holds the Halton sample points used to spread occlusion rays over the screen.
    /// </summary>
    internal class HaltonVectorBuffer : IDisposable
    {
        public NativeArray<float2> HaltonVectors;
        public int SampleCount;
        /// <summary>
        /// This is the Halton index where the next scheduled batch starts; every RaycastBatch given
        /// this buffer advances it.
        /// </summary>
        public int SampleOffset;
        public JobHandle VectorSetupHandle;
        private bool setupComplete;

        internal HaltonVectorBuffer(int sampleCount, int batchSize)
        {
            SampleCount = sampleCount;
            HaltonVectors = new NativeArray<float2>(SampleCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            SampleOffset = 0;

            var setupJob = new HaltonVectorSetup { HaltonVectors = HaltonVectors };
            // The job runs in the background. IsSetupComplete polls this handle, and the batches'
            // matrix jobs depend on it, so no ray reads an unfilled point.
            VectorSetupHandle = setupJob.Schedule(SampleCount, batchSize);
        }

        internal bool IsSetupComplete()
        {
            if (setupComplete)
            {
                return true;
            }

            // This polls without blocking and latches the result, so later calls skip the handle.
            if (VectorSetupHandle.IsCompleted)
            {
                setupComplete = true;
            }

            return setupComplete;
        }

        public void Dispose()
        {
            // The job writes HaltonVectors, so it must finish before the array is freed.
            VectorSetupHandle.Complete();
            if (HaltonVectors.IsCreated)
            {
                HaltonVectors.Dispose();
            }
        }
    }

    /// <summary>
    /// One slot of occlusion raycasts: builds the ray commands for a camera and schedules them.
    /// </summary>
    internal partial class RaycastBatch
    {
        private NativeArray<RaycastHit> raycastHits;
        private NativeArray<RaycastCommand> raycastCommands;
        private NativeArray<float3> priorityTargets;
        private JobHandle setupJobHandle;
        private JobHandle raycastJobHandle;
        private readonly int rayCount;
        private readonly int batchSize;
        private readonly IOcclusionComponentManager componentManager;
        private readonly LayerMask layerMask;
        private readonly HaltonVectorBuffer haltonBuffer;
        private NativeArray<float4x4> inverseViewProjection;
        private JobHandle matrixJobHandle;

        internal RaycastBatch(HaltonVectorBuffer haltonBuffer, int rayCount, LayerMask layerMask, int batchSize, IOcclusionComponentManager componentManager)
        {
            this.haltonBuffer = haltonBuffer;
            this.rayCount = rayCount;
            this.layerMask = layerMask;
            this.batchSize = batchSize;
            this.componentManager = componentManager;
        }

        internal void AllocateBuffers()
        {
            raycastHits = new NativeArray<RaycastHit>(rayCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            raycastCommands = new NativeArray<RaycastCommand>(rayCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            inverseViewProjection = new NativeArray<float4x4>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            // The capacity is the per-frame priority cap in OcclusionComponentManager, or the batch's
            // ray count if that is smaller, so priority targets never outnumber the rays.
            priorityTargets = new NativeArray<float3>(Mathf.Min(OcclusionComponentManager.MaxPriorityPerFrame, rayCount), Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        internal void ScheduleRaycasts(Camera camera)
        {
            // Returns without doing anything until AllocateBuffers has run.
            if (!raycastHits.IsCreated)
            {
                return;
            }

            // Completing the raycast handle also completes the setup job it depends on, so this
            // batch's previous hits, priorityTargets and matrix array can be read and overwritten
            // below.
            matrixJobHandle.Complete();
            raycastJobHandle.Complete();
            ProcessHits();

            // Priority rays take the first priorityCount command slots; the remaining slots sample
            // the Halton pattern.
            int priorityCount = OcclusionComponentManager.DequeueTargets(priorityTargets);

            Matrix4x4 viewMatrix = camera.worldToCameraMatrix;
            Matrix4x4 projectionMatrix = camera.projectionMatrix;

            var inverseJob = new MatrixInverseJob
            {
                ProjectionMatrix = projectionMatrix,
                ViewMatrix = viewMatrix,
                InverseViewProjectionMatrix = inverseViewProjection
            };
            matrixJobHandle = inverseJob.Schedule(haltonBuffer.VectorSetupHandle);

            var setupJob = new RaycastSetupJob
            {
                HaltonVectors = haltonBuffer.HaltonVectors,
                Commands = raycastCommands,
                InverseViewProjectionMatrix = inverseViewProjection,
                CameraPosition = camera.transform.position,
                FarClipPlane = camera.farClipPlane,
                LayerMask = layerMask,
                HaltonBaseIndex = haltonBuffer.SampleOffset,
                TotalRayCount = haltonBuffer.SampleCount,
                PriorityTargets = priorityTargets,
                PriorityCount = priorityCount
            };
            // Each job waits on the one before it: Halton fill, matrix inverse, command setup,
            // then the raycasts scheduled below.
            setupJobHandle = setupJob.Schedule(rayCount, batchSize, matrixJobHandle);

            // Priority rays use no Halton samples, so only the other rays advance the offset. With
            // 100 rays, 10 priority targets and 400 samples, an offset of 320 becomes 410 and is
            // reset to 0.
            haltonBuffer.SampleOffset += rayCount - priorityCount;
            if (haltonBuffer.SampleOffset >= haltonBuffer.SampleCount)
            {
                haltonBuffer.SampleOffset = 0;
            }

            raycastJobHandle = RaycastCommand.ScheduleBatch(raycastCommands, raycastHits, batchSize, setupJobHandle);
        }

        internal void DisposeBuffers()
        {
            // Jobs may still be reading or writing these arrays, so every handle finishes before
            // any array is freed.
            setupJobHandle.Complete();
            raycastJobHandle.Complete();
            matrixJobHandle.Complete();

            if (raycastCommands.IsCreated)
            {
                raycastCommands.Dispose();
            }

            if (raycastHits.IsCreated)
            {
                raycastHits.Dispose();
            }

            if (inverseViewProjection.IsCreated)
            {
                inverseViewProjection.Dispose();
            }

            if (priorityTargets.IsCreated)
            {
                priorityTargets.Dispose();
            }
        }
    }
}
