// Stand-in for Unity's physics (Collider, MeshCollider, RaycastHit, RaycastCommand, Physics.BakeMesh). There is
// no physics engine: a ray hits a collider's world-space bounding box, which is enough for occlusion rays.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world-space box the collider fills; an empty box is never hit.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds => sharedMesh == null ? base.bounds : Physics.WorldBounds(transform.localToWorldMatrix, sharedMesh.bounds);
    }

    public struct RaycastHit
    {
        /// <summary>The instance ID of the collider hit; 0 when the ray hit nothing.</summary>
        public int colliderInstanceID;
    }

    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;

        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = -5, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }

        /// <summary>
        /// Casts every command (after dependsOn) against the enabled colliders of active objects on the mask's layers
        /// and writes, at the command's index, the nearest hit or an empty hit. Like Unity, a ray that starts inside
        /// a collider does not hit it. The returned job is already complete.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            dependsOn.Complete();
            var colliders = new List<(Bounds, int, int)>();
            GameObject[] objects;
            lock (GameObject.s_All) objects = GameObject.s_All.ToArray();
            foreach (var go in objects)
            {
                if (!go.activeInHierarchy)
                    continue;
                foreach (var collider in go.GetComponents<Collider>())
                {
                    if (collider.enabled)
                        colliders.Add((collider.bounds, collider.GetInstanceID(), 1 << go.layer));
                }
            }

            for (int i = 0; i < commands.Length; i++)
            {
                var command = commands[i];
                var hit = default(RaycastHit);
                Vector3 dir = command.direction.normalized;
                float nearest = command.distance;
                foreach (var (box, id, layerBit) in colliders)
                {
                    if ((command.layerMask & layerBit) != 0 && Physics.IntersectBox(box, command.from, dir, out float t) && t <= nearest)
                    {
                        nearest = t;
                        hit = new RaycastHit { colliderInstanceID = id };
                    }
                }
                results[i] = hit;
            }
            return default;
        }
    }

    public static class Physics
    {
        /// <summary>Prepares a mesh for use by a MeshCollider; here it recalculates the mesh's bounds, which the colliders use.</summary>
        public static void BakeMesh(int meshID, bool convex)
        {
            var mesh = Mesh.Find(meshID);
            if (mesh == null)
                throw new ArgumentException("No mesh with instance ID " + meshID + ".", nameof(meshID));
            mesh.RecalculateBounds();
            mesh.isBakedForPhysics = true;
        }

        /// <summary>The tight world box of a local box under a transform.</summary>
        internal static Bounds WorldBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 e = local.extents;
            var worldExtents = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(local.center), worldExtents * 2f);
        }

        /// <summary>Where a ray from outside enters a box (slab test); a flat box can be hit, an empty one cannot.</summary>
        internal static bool IntersectBox(Bounds box, Vector3 origin, Vector3 dir, out float distance)
        {
            distance = 0f;
            Vector3 lo = box.min, hi = box.max;
            if (box.extents.sqrMagnitude == 0f)
                return false;

            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                float min = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
                float max = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < min || o > max)
                        return false;
                    continue;
                }

                float t1 = (min - o) / d, t2 = (max - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                enter = Math.Max(enter, t1);
                exit = Math.Min(exit, t2);
            }

            if (enter < 0f || enter > exit)
                return false;
            distance = enter;
            return true;
        }
    }
}
