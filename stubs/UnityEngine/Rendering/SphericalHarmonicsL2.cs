// Stand-in for Unity's UnityEngine.Rendering.SphericalHarmonicsL2, written from the game's callers: nine
// coefficients per colour channel; AddAmbientLight raises the constant term.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// The 27 coefficients sit in one inline float array, red at 0–8, green at 9–17 and blue at
    /// 18–26; the indexer takes rgb * 9 + coefficient, so (1, 2) reads slot 11.
    /// </summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        [InlineArray(27)]
        private struct Coefficients { private float m_First; }

        private Coefficients m_Coefficients;

        public float this[int rgb, int coefficient]
        {
            get => m_Coefficients[rgb * 9 + coefficient];
            set => m_Coefficients[rgb * 9 + coefficient] = value;
        }

        public void AddAmbientLight(Color color)
        {
            m_Coefficients[0] += color.r;
            m_Coefficients[9] += color.g;
            m_Coefficients[18] += color.b;
        }

        public void Clear() { m_Coefficients = default; }

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if (m_Coefficients[i] != other.m_Coefficients[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 other && Equals(other);
        public override int GetHashCode()
        {
            var h = new HashCode();
            for (int i = 0; i < 27; i++) h.Add(m_Coefficients[i]);
            return h.ToHashCode();
        }

        public static bool operator ==(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => lhs.Equals(rhs);
        public static bool operator !=(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => !lhs.Equals(rhs);
    }
}
