namespace Valsafen
{
    /// <summary>
    /// What the raycast batches need from the collider registry: a pending set of the colliders hit since
    /// the last clear, and the occlusion object of a collider.
    /// </summary>
    public interface IOcclusionComponentManager
    {
        bool Add(int colliderInstanceID);

        void ClearIfNeeded();

        StreamingOcclusionCullingObject GetOcclusionObject(int colliderInstanceID);
    }
}
