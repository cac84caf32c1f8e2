namespace StreamingOcclusion.Internal
{
    using UnityEngine;
    using Unity.Jobs;

    /// <summary>
    /// Bakes a mesh for a MeshCollider off the main thread.
    /// </summary>
    internal struct PhysicsMeshBakeJob : IJob
    {
        private readonly int meshInstanceId;

        public PhysicsMeshBakeJob(int meshInstanceId)
        {
            this.meshInstanceId = meshInstanceId;
        }

        public void Execute()
        {
            Physics.BakeMesh(this.meshInstanceId, false);
        }
    }
}
