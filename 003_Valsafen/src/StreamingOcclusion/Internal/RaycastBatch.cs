namespace StreamingOcclusion.Internal
{
    internal partial class RaycastBatch
    {
        /// <summary>
        /// Reads the finished hits of this slot: each collider hit for the first time since the last clear
        /// tells its occlusion object, if it has one; then the manager clears its pending set if it needs to.
        /// </summary>
        private void ProcessHits()
        {
            for (int i = 0; i < raycastHits.Length; i++)
            {
                int colliderID = raycastHits[i].colliderInstanceID;
                // An empty hit has no collider.
                if (colliderID == 0 || !componentManager.Add(colliderID))
                {
                    continue;
                }

                var occlusionObject = componentManager.GetOcclusionObject(colliderID);
                if (occlusionObject != null)
                {
                    occlusionObject.OnRayCastHit();
                }
            }

            componentManager.ClearIfNeeded();
        }
    }
}
