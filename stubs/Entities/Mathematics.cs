// Stand-in for Unity.Mathematics: float2, float3 and the math functions that the plug-in uses.
namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
        /// <summary>
        /// Returns one bool for the whole vector, where the == and != of Unity.Mathematics give a
        /// bool2 with one result per component.
        /// </summary>
        public static bool operator ==(float2 a, float2 b) => a.Equals(b);
        public static bool operator !=(float2 a, float2 b) => !a.Equals(b);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// As with float2, this gives a single bool, where Unity.Mathematics gives a bool3.
        /// </summary>
        public static bool operator ==(float3 a, float3 b) => a.Equals(b);
        public static bool operator !=(float3 a, float3 b) => !a.Equals(b);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is float3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public static class math
    {
        public static float length(float2 v) => MathF.Sqrt(v.x * v.x + v.y * v.y);
        public static float length(float3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float degrees(float radians) => radians * (180f / MathF.PI);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
    }
}
