// Stand-in for Unity.Mathematics (float2, float3, half, bool3 and the math functions that are called).
using System;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
    }

    /// <summary>
    /// Only a constructor, the Vector3 conversion and scaling by a float exist in this stub;
    /// Unity's float3 also has the other arithmetic and comparison operators, swizzles and
    /// conversions.
    /// </summary>
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static float3 operator *(float3 a, float d) => new float3(a.x * d, a.y * d, a.z * d);
    }

    public struct bool3
    {
        public bool x, y, z;
        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
    }

    // IEEE 754 binary16, round to nearest even.
    public struct half
    {
        public ushort value;

        public half(float f) { value = FromFloat(f); }

        static unsafe ushort FromFloat(float f)
        {
            uint b = *(uint*)&f, sign = (b >> 16) & 0x8000;
            int exp = (int)((b >> 23) & 0xFF) - 127 + 15;
            uint man = b & 0x7FFFFF;
            if (((b >> 23) & 0xFF) == 0xFF) return (ushort)(sign | 0x7C00 | (man != 0 ? 0x200u : 0));
            if (exp >= 31) return (ushort)(sign | 0x7C00);
            if (exp <= 0)
            {
                if (exp < -10) return (ushort)sign;
                man |= 0x800000;
                int shift = 14 - exp;
                uint h = man >> shift, rem = man & ((1u << shift) - 1), halfway = 1u << (shift - 1);
                if (rem > halfway || (rem == halfway && (h & 1) != 0)) h++;
                return (ushort)(sign | h);
            }
            uint r = (uint)exp << 10 | man >> 13, low = man & 0x1FFF;
            if (low > 0x1000 || (low == 0x1000 && (r & 1) != 0)) r++;
            return (ushort)(sign | r);
        }

        internal static unsafe float ToFloat(ushort h)
        {
            uint sign = (uint)(h & 0x8000) << 16, exp = (uint)(h >> 10) & 0x1F, man = (uint)h & 0x3FF, b;
            if (exp == 0x1F) b = sign | 0x7F800000 | man << 13;
            else if (exp != 0) b = sign | (exp + 112) << 23 | man << 13;
            else if (man == 0) b = sign;
            else
            {
                int e = -1;
                do { man <<= 1; e++; } while ((man & 0x400) == 0);
                b = sign | (uint)(112 - e) << 23 | (man & 0x3FF) << 13;
            }
            return *(float*)&b;
        }

    }

    public static class math
    {
        public static float3 normalize(float3 v) => v * (1f / (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z));
        public static float3 normalizesafe(float3 v, float3 defaultvalue = default) => v.x * v.x + v.y * v.y + v.z * v.z > 1.17549435e-38f ? normalize(v) : defaultvalue;
        public static float round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int min(int a, int b) => a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float3 select(float3 a, float3 b, bool3 c) => new float3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);
    }
}
