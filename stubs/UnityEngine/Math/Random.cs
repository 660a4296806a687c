// Stand-in for Unity's UnityEngine.Random, written from the game's callers: one global xorshift128 generator;
// InitState(seed) makes the following sequence repeat. Range(int,int) excludes the maximum, Range(float,float)
// includes it, value is in [0, 1] inclusive.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static uint s0, s1, s2, s3;
        static readonly object gate = new object();

        static Random()
        {
            InitState((int)DateTime.UtcNow.Ticks ^ Environment.ProcessId);
        }

        public static void InitState(int seed)
        {
            lock (gate)
            {
                s0 = (uint)seed;
                s1 = 1812433253u * (s0 ^ (s0 >> 30)) + 1u;
                s2 = 1812433253u * (s1 ^ (s1 >> 30)) + 2u;
                s3 = 1812433253u * (s2 ^ (s2 >> 30)) + 3u;
            }
        }

        static uint NextUInt()
        {
            lock (gate)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        // 23 random bits over 2^23 - 1: both 0 and 1 can come up.
        static float NextFloat() => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float value => NextFloat();

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat();
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + (long)(NextUInt() % (ulong)((long)maxExclusive - minInclusive)));
            if (minInclusive > maxExclusive)
                return (int)(minInclusive - (long)(NextUInt() % (ulong)((long)minInclusive - maxExclusive)));
            return minInclusive;
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                // uniform on the sphere: uniform height and uniform angle around it
                float z = Range(-1f, 1f);
                float a = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                float r = (float)Math.Pow(NextFloat(), 1.0 / 3.0);
                return dir * r;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(NextFloat());
                return new Vector2(r * (float)Math.Cos(a), r * (float)Math.Sin(a));
            }
        }

        // A uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                double u1 = NextFloat(), u2 = NextFloat() * 2.0 * Math.PI, u3 = NextFloat() * 2.0 * Math.PI;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return Quaternion.Normalize(new Quaternion(
                    (float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)),
                    (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3))));
            }
        }
    }
}
