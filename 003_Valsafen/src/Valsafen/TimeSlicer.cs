/*
 * Defines the jobs behind occlusion raycasting and the batch size they share. HaltonVectorSetup
 * fills a Halton point set once, and MatrixInverseJob produces the inverse view-projection matrix.
 * RaycastSetupJob reads both to turn sample points into world-space ray commands, placing
 * priority-target rays before the sampled ones.
 */
namespace Valsafen
{
    using System;
    using UnityEngine;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Jobs;

    public static class Utility
    {
        internal static int ComputeBatchSize(int count)
        {
            // One worker is left free, but at least two are assumed: on 8 cores, 400 items give
            // ceil(400 / 7) = 58 per batch.
            float workerCount = Mathf.Max(2, Environment.ProcessorCount - 1);
            return Mathf.CeilToInt(count / workerCount);
        }
    }

    /// <summary>
    /// Fills the buffer with 2D Halton points (bases 2 and 3).
    /// </summary>
    public struct HaltonVectorSetup : IJobParallelFor
    {
        [WriteOnly]
        public NativeArray<float2> HaltonVectors;

        public void Execute(int index)
        {
            HaltonVectors[index] = new float2(RadicalInverse(index, 2), RadicalInverse(index, 3));
        }

        private float RadicalInverse(int index, int radix)
        {
            float result = 0f;
            float inverseRadix = 1f / radix;
            float fraction = inverseRadix;
            // Starting at index + 1 skips the point (0, 0). Index 2 gives 3, which becomes 0.75 in
            // base 2 and 1/9 in base 3.
            int value = index + 1;
            while (value > 0)
            {
                result += fraction * (value % radix);
                value /= radix;
                fraction *= inverseRadix;
            }
            return result;
        }
    }

    public struct MatrixInverseJob : IJob
    {
        public float4x4 ProjectionMatrix;
        public float4x4 ViewMatrix;

        [WriteOnly]
        public NativeArray<float4x4> InverseViewProjectionMatrix;

        public void Execute()
        {
            // Projection times view maps world space to clip space; its inverse carries clip
            // points back to world space.
            float4x4 viewProjection = math.mul(ProjectionMatrix, ViewMatrix);
            InverseViewProjectionMatrix[0] = math.inverse(viewProjection);
        }
    }

    /// <summary>
    /// Builds one raycast command per index: priority targets first, then Halton points on the screen.
    /// </summary>
    public struct RaycastSetupJob : IJobParallelFor
    {
        [ReadOnly]
        public NativeArray<float2> HaltonVectors;

        [WriteOnly]
        public NativeArray<RaycastCommand> Commands;

        [ReadOnly]
        public NativeArray<float4x4> InverseViewProjectionMatrix;

        public float3 CameraPosition;
        public float FarClipPlane;
        public LayerMask LayerMask;
        public int HaltonBaseIndex;
        public int TotalRayCount;

        [ReadOnly]
        public NativeArray<float3> PriorityTargets;

        public int PriorityCount;

        private const float ViewportOverscan = ViewportOffset - 0.5f;
        private const float ViewportScale = 1.2f;
        private const float ViewportOffset = 0.6f;

        public void Execute(int index)
        {
            float3 direction;
            if (index < PriorityCount)
            {
                direction = math.normalize(PriorityTargets[index] - CameraPosition);
            }
            else
            {
                int sampleIndex = index - PriorityCount;
                // The modulo wraps samples that run past the end of the pool.
                int haltonIndex = (HaltonBaseIndex + sampleIndex) % TotalRayCount;
                float2 sample = HaltonVectors[haltonIndex];
                // This maps [0, 1) to [-0.6, 0.6), which doubles to NDC [-1.2, 1.2), so rays reach
                // past each screen edge.
                float viewportX = sample.x * ViewportScale - ViewportOffset;
                float viewportY = sample.y * ViewportScale - ViewportOffset;
                // Depth -1 is the near plane in the OpenGL-style clip space of
                // Camera.projectionMatrix; the divide by w below completes the perspective step.
                float4 clipPoint = new float4(viewportX * 2f, viewportY * 2f, -1f, 1f);
                float4 worldPoint = math.mul(InverseViewProjectionMatrix[0], clipPoint);
                float inverseW = 1f / worldPoint.w;
                direction = math.normalize(new float3(worldPoint.x * inverseW, worldPoint.y * inverseW, worldPoint.z * inverseW) - CameraPosition);
            }

            // Each ray reaches to the far clip plane and records at most one hit.
            Commands[index] = new RaycastCommand(CameraPosition, direction, FarClipPlane, LayerMask, 1);
        }
    }
}
