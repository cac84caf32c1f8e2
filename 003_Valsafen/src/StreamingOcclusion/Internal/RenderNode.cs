namespace StreamingOcclusion.Internal
{
    using System;
    using UnityEngine;
    using Valsafen;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Holds one value; callers read it through Get().
    /// </summary>
    internal sealed class Ref<T>
    {
        private readonly T value;

        internal Ref(T value)
        {
            this.value = value;
        }

        public T Get()
        {
            return this.value;
        }
    }

    internal sealed class MeshSlot
    {
        public Mesh Mesh;
    }

    /// <summary>
    /// The loaded render data of one cell: its mesh, its material and, for an instanced cell, the instance
    /// matrices relative to the model. Dispose releases the mesh and the material.
    /// </summary>
    internal sealed class RenderNode : IDisposable
    {
        private static readonly object countLock = new object();

        /// <summary>The instance matrices; null when the cell is not instanced.</summary>
        public readonly Ref<Matrix4x4[]> Instances;
        public readonly Ref<Material> Material;
        public readonly Ref<MeshSlot> MeshSlot;
        private readonly OcclusionCell cell;
        private bool disposed;

        internal RenderNode(OcclusionCell cell, Mesh mesh, Material material, Matrix4x4[] instances)
        {
            this.cell = cell;
            this.MeshSlot = new Ref<MeshSlot>(new MeshSlot { Mesh = mesh });
            this.Material = new Ref<Material>(material);
            this.Instances = instances == null ? null : new Ref<Matrix4x4[]>(instances);
            lock (countLock)
            {
                // The count follows the materials the loaded nodes hold; the model format has no textures,
                // so GlobalTextureCount stays as it is.
                GlobalMaterialCount.Count++;
                cell.LoadedCount++;
            }
        }

        public void Dispose()
        {
            lock (countLock)
            {
                if (this.disposed)
                {
                    return;
                }

                this.disposed = true;
                GlobalMaterialCount.Count--;
                this.cell.LoadedCount--;
            }

            Object.Destroy(this.MeshSlot.Get().Mesh);
            Object.Destroy(this.Material.Get());
        }
    }
}
