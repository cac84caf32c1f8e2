// Stand-in for Unity's Camera and GeometryUtility: a perspective camera with Unity's matrices (the camera
// looks down its +Z; worldToCameraMatrix flips Z so view space looks down -Z, as OpenGL does) and the
// frustum-plane tests built on them.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; } = 60f;
        public float aspect { get; } = 16f / 9f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;

        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        /// <summary>x and y in 0..1 across the view (bottom left is 0, 0); z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector3 ndc = projectionMatrix.MultiplyPoint(view);
            return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, -view.z);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Fills planes with left, right, bottom, top, near, far; their normals point into the frustum.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 worldToProjection = camera.projectionMatrix * camera.worldToCameraMatrix;
            // A point is inside when -w <= x, y, z <= w in clip space; each bound is a plane on row 3 +/- row i.
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                var n = new Vector3(
                    worldToProjection[3, 0] + sign * worldToProjection[row, 0],
                    worldToProjection[3, 1] + sign * worldToProjection[row, 1],
                    worldToProjection[3, 2] + sign * worldToProjection[row, 2]);
                float d = worldToProjection[3, 3] + sign * worldToProjection[row, 3];
                float length = n.magnitude;
                planes[i] = new Plane { normal = n / length, distance = d / length };
            }
        }

        /// <summary>False only when the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) + reach < 0f)
                    return false;
            }
            return true;
        }
    }
}
