namespace StreamingOcclusion.Internal
{
    using System;
    using UnityEngine;
    using Valsafen;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Holds one value; callers read it through A().
    /// </summary>
    internal sealed class Ref<T>
    {
        private readonly T value;

        internal Ref(T value)
        {
            this.value = value;
        }

        public T A()
        {
            return this.value;
        }
    }

    internal sealed class MeshSlot
    {
        public Mesh bc;
    }

    /// <summary>
    /// The loaded render data of one cell: its mesh, its material and, for an instanced cell, the instance
    /// matrices relative to the model. Dispose releases the mesh and the material.
    /// </summary>
    internal sealed class RenderNode : IDisposable
    {
        private static readonly object countLock = new object();

        /// <summary>The instance matrices; null when the cell is not instanced.</summary>
        public readonly Ref<Matrix4x4[]> Ce;
        public readonly Ref<Material> CE;
        public readonly Ref<MeshSlot> Cd;
        private readonly OcclusionCell cell;
        private bool disposed;

        internal RenderNode(OcclusionCell cell, Mesh mesh, Material material, Matrix4x4[] instances)
        {
            this.cell = cell;
            this.Cd = new Ref<MeshSlot>(new MeshSlot { bc = mesh });
            this.CE = new Ref<Material>(material);
            this.Ce = instances == null ? null : new Ref<Matrix4x4[]>(instances);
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

            Object.Destroy(this.Cd.A().bc);
            Object.Destroy(this.CE.A());
        }
    }
}
