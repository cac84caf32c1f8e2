namespace Valsafen
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Streams a model into the scene.
    /// </summary>
    public class StreamControllerImplementation : MonoBehaviour
    {
        /// <summary>
        /// Lets unloaded partitions stand in for themselves with a box collider, grown by the padding.
        /// </summary>
        [Serializable]
        public struct BoundingBoxOnlyConfig
        {
            public bool useBboxOnlyPartitions;
            public float bboxOnlyPartitionPadding;
        }

        [SerializeField]
        private BoundingBoxOnlyConfig boundingBoxOnlyConfig;
    }
}
