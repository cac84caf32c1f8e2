// Stand-in for Unity.Mathematics: float2, float3, float4 and the column-major float4x4, with math.mul,
// math.inverse, math.normalize and the conversions to and from UnityEngine's Vector3 and Matrix4x4.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;

        public float2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
    }

    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    /// <summary>A 4x4 matrix held as four columns; math.mul(m, v) treats v as a column vector.</summary>
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        public static implicit operator float4x4(Matrix4x4 m) => new float4x4(
            new float4(m.m00, m.m10, m.m20, m.m30), new float4(m.m01, m.m11, m.m21, m.m31),
            new float4(m.m02, m.m12, m.m22, m.m32), new float4(m.m03, m.m13, m.m23, m.m33));

        public static implicit operator Matrix4x4(float4x4 m) => new Matrix4x4
        {
            m00 = m.c0.x, m10 = m.c0.y, m20 = m.c0.z, m30 = m.c0.w,
            m01 = m.c1.x, m11 = m.c1.y, m21 = m.c1.z, m31 = m.c1.w,
            m02 = m.c2.x, m12 = m.c2.y, m22 = m.c2.z, m32 = m.c2.w,
            m03 = m.c3.x, m13 = m.c3.y, m23 = m.c3.z, m33 = m.c3.w,
        };
    }

    public static class math
    {
        public static float4x4 mul(float4x4 a, float4x4 b) => (Matrix4x4)a * (Matrix4x4)b;

        public static float4 mul(float4x4 m, float4 v) => new float4(
            m.c0.x * v.x + m.c1.x * v.y + m.c2.x * v.z + m.c3.x * v.w,
            m.c0.y * v.x + m.c1.y * v.y + m.c2.y * v.z + m.c3.y * v.w,
            m.c0.z * v.x + m.c1.z * v.y + m.c2.z * v.z + m.c3.z * v.w,
            m.c0.w * v.x + m.c1.w * v.y + m.c2.w * v.z + m.c3.w * v.w);

        /// <summary>
        /// A matrix with no inverse gives the zero matrix here, through Matrix4x4.inverse.
        /// Unity.Mathematics divides by the determinant without a check, so there the same matrix
        /// gives infinities or NaNs.
        /// </summary>
        public static float4x4 inverse(float4x4 m) => ((Matrix4x4)m).inverse;

        /// <summary>Like Unity.Mathematics, a zero vector gives NaNs.</summary>
        public static float3 normalize(float3 v)
        {
            float inv = 1f / (float)System.Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            return new float3(v.x * inv, v.y * inv, v.z * inv);
        }
    }
}
