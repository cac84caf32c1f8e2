/*
 * Runs one time-sliced occlusion raycast pass per frame. Update skips repeated calls within a
 * frame, records whether the camera has stayed still, and waits until the shared Halton buffer is
 * filled. It then moves round-robin through four slots, creating a slot's RaycastBatch on first
 * use and rescheduling it, so each batch's jobs have the frames since its last turn to finish. All
 * batches draw from one Halton buffer sized raysPerFrame times timeSlicing.
 */
namespace Valsafen
{
    using UnityEngine;
    using StreamingOcclusion.Internal;

    public class StreamingOcclusionCulling
    {
        private readonly int slotCount = 4;
        private readonly HaltonVectorBuffer haltonRays;
        private readonly int raysPerFrame;
        private readonly LayerMask rayCastLayerMask;
        private readonly int totalRayCount;
        private readonly IOcclusionComponentManager cullingComponentManager;
        private int currentSlot;
        private RaycastBatch[] raycastBatches;
        private readonly int timeSlicing;


        private int lastCheckedFrame = -1;
        private Vector3 lastCameraPosition;
        private Quaternion lastCameraRotation;
        private Camera lastCamera;

        public StreamingOcclusionCulling(int timeSlicing, int rayPerFrame, LayerMask rayCastMask, IOcclusionComponentManager colliderIDChecker)
        {
            this.raysPerFrame = rayPerFrame;
            this.rayCastLayerMask = rayCastMask;
            // This is the size of the Halton sample pool: 100 rays per frame with 4 slices gives
            // 400 points.
            this.totalRayCount = rayPerFrame * timeSlicing;
            this.cullingComponentManager = colliderIDChecker;
            this.timeSlicing = timeSlicing;


            this.haltonRays = new HaltonVectorBuffer(this.totalRayCount, Utility.ComputeBatchSize(this.totalRayCount));

            this.raycastBatches = new RaycastBatch[this.slotCount];
        }


        public void OnCameraChanged(Camera newCamera)
        {
            this.lastCamera = newCamera;
            // Resetting the guard lets Update run again even within the same frame.
            this.lastCheckedFrame = -1;
        }

        public void Update(Camera camera)
        {
            if (Time.frameCount == this.lastCheckedFrame)
            {
                return;
            }
            this.lastCheckedFrame = Time.frameCount;



            // CameraStatic: compare current camera against last frame
            float posDelta = (camera.transform.position - this.lastCameraPosition).sqrMagnitude;
            float angleDelta = Quaternion.Angle(camera.transform.rotation, this.lastCameraRotation);
            // The camera counts as static when it has moved less than 0.001 units (squared
            // distance below 1e-6) and turned less than 0.1 degrees since the last Update.
            bool cameraStatic = posDelta < 0.000001f && angleDelta < 0.1f;
            this.lastCameraPosition = camera.transform.position;
            this.lastCameraRotation = camera.transform.rotation;
            StreamingOcclusionCullingObject.SetCameraStatic(cameraStatic);

            if (!this.haltonRays.IsSetupComplete())
            {
                return;
            }

            // currentSlot starts at 0, so the first batch goes into slot 1; the slot chosen holds
            // the batch scheduled four Updates earlier.
            this.currentSlot = (this.currentSlot + 1) % this.slotCount;

            var oldestJobBatch = this.raycastBatches[this.currentSlot];
            if (oldestJobBatch == null)
            {
                // The batch size comes from the whole Halton pool, not from this batch's ray
                // count.
                oldestJobBatch = new RaycastBatch(this.haltonRays, this.raysPerFrame, this.rayCastLayerMask, Utility.ComputeBatchSize(this.totalRayCount), this.cullingComponentManager);
                oldestJobBatch.AllocateBuffers();
                this.raycastBatches[this.currentSlot] = oldestJobBatch;
            }

            oldestJobBatch.ScheduleRaycasts(camera);

            // The timer is given the length of a full cycle, deltaTime scaled by the number of
            // slices, because each screen sample is revisited only once per cycle. Objects still
            // count their occlusion duration down by the unscaled deltaTime.
            OcclusionTimer.Advance(Time.deltaTime * this.timeSlicing);
        }

        public void OnDestroy()
        {
            // Batches are disposed first, which finishes the jobs that read the Halton points,
            // before the Halton buffer is freed.
            for (int i = 0; i < this.slotCount; i++)
            {
                var batch = this.raycastBatches[i];
                if (batch != null)
                {
                    batch.DisposeBuffers();
                }
            }

            this.haltonRays.Dispose();
        }
    }
}
