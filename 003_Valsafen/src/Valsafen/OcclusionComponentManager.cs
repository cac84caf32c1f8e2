namespace Valsafen
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using Object = UnityEngine.Object;
    using Unity.Collections;
    using Unity.Mathematics;

    /// <summary>
    /// Maps collider instance IDs to their StreamingOcclusionCullingObject and
    /// queues world-space targets for priority rays.
    /// </summary>
    public class OcclusionComponentManager : IOcclusionComponentManager
    {
        private readonly HashSet<int> pendingColliderIDs = new HashSet<int>();

        /// <summary>
        /// The map is static and shared by all managers and objects. Registering the same ID again
        /// replaces its entry.
        /// </summary>
        private static readonly Dictionary<int, StreamingOcclusionCullingObject> ColliderIDToComponent = new Dictionary<int, StreamingOcclusionCullingObject>();

        public static void Register(Collider collider, StreamingOcclusionCullingObject component)
        {
            if (collider == null)
                return;
            ColliderIDToComponent[collider.GetInstanceID()] = component;
        }

        public static void Unregister(Collider collider)
        {
            if (collider == null)
                return;
            ColliderIDToComponent.Remove(collider.GetInstanceID());
        }

        /// <summary>
        /// Queue a world-space position to be hit by a priority ray on the next
        /// OcclusionCulling cycle. Used to shoot guaranteed rays at coverage targets
        /// so that hidden objects still get discovered regardless of depth.
        /// </summary>
        internal const int MaxPriorityPerFrame = 100;
        /// <summary>
        /// At most 200 targets are held; requests beyond that are dropped, not queued.
        /// </summary>
        private static readonly Queue<Vector3> PriorityTargetQueue = new Queue<Vector3>(200);

        public static void RequestTargetedRay(Vector3 worldPosition)
        {
            if (PriorityTargetQueue.Count < 200)
            {
                PriorityTargetQueue.Enqueue(worldPosition);
            }
        }

        /// <summary>
        /// Dequeue up to MaxPriorityPerFrame targets into the provided NativeArray.
        /// If more than MaxPriorityPerFrame entries remain afterwards, the queue is cleared.
        /// Returns the number of positions written.
        /// </summary>
        public static int DequeueTargets(NativeArray<float3> buffer)
        {
            int count = 0;
            // The write count is bounded by both the buffer length and the per-frame cap, so a
            // smaller buffer is never overrun.
            int maxCount = Mathf.Min(buffer.Length, MaxPriorityPerFrame);
            while (PriorityTargetQueue.Count > 0 && count < maxCount)
            {
                buffer[count] = PriorityTargetQueue.Dequeue();
                count++;
            }

            // Discard any remaining stale entries so they don't pile up
            if (PriorityTargetQueue.Count > MaxPriorityPerFrame)
            {
                PriorityTargetQueue.Clear();
            }

            return count;
        }

        public bool Add(int colliderInstanceID)
        {
            // Returns false for an ID that is already pending, so callers can handle each collider
            // only once per clear.
            return this.pendingColliderIDs.Add(colliderInstanceID);
        }

        public void ClearIfNeeded()
        {
            this.pendingColliderIDs.Clear();
        }

        /// <summary>
        /// Looks up the StreamingOcclusionCullingObject for a given collider instance ID.
        /// Returns null if not found (e.g., collider already destroyed or not a streaming object).
        /// </summary>
        public StreamingOcclusionCullingObject GetOcclusionObject(int colliderInstanceID)
        {
            if (ColliderIDToComponent.TryGetValue(colliderInstanceID, out var component))
            {
                return component;
            }

            return null;
        }
    }
}
