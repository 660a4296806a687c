// Stand-in for Unity's UnityEngine.Vector3Int, written from the game's callers: an integer 3D vector with value equality.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// An integer 3D vector whose equality compares each component exactly; magnitude squares the
    /// components in double before taking the root, while sqrMagnitude stays in int arithmetic.
    /// </summary>
    public struct Vector3Int : IEquatable<Vector3Int>, IFormattable
    {
        int m_X;
        int m_Y;
        int m_Z;

        public Vector3Int(int x, int y, int z) { m_X = x; m_Y = y; m_Z = z; }

        public int x { get => m_X; set => m_X = value; }
        public int y { get => m_Y; set => m_Y = value; }
        public int z { get => m_Z; set => m_Z = value; }

        public void Set(int x, int y, int z) { m_X = x; m_Y = y; m_Z = z; }

        public static Vector3Int zero => new Vector3Int(0, 0, 0);
        public static Vector3Int one => new Vector3Int(1, 1, 1);

        public float magnitude => (float)Math.Sqrt((double)m_X * m_X + (double)m_Y * m_Y + (double)m_Z * m_Z);
        public int sqrMagnitude => m_X * m_X + m_Y * m_Y + m_Z * m_Z;

        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.m_X + b.m_X, a.m_Y + b.m_Y, a.m_Z + b.m_Z);
        public static Vector3Int operator -(Vector3Int a, Vector3Int b) => new Vector3Int(a.m_X - b.m_X, a.m_Y - b.m_Y, a.m_Z - b.m_Z);
        public static Vector3Int operator -(Vector3Int v) => new Vector3Int(-v.m_X, -v.m_Y, -v.m_Z);
        public static Vector3Int operator *(Vector3Int a, int b) => new Vector3Int(a.m_X * b, a.m_Y * b, a.m_Z * b);
        public static bool operator ==(Vector3Int lhs, Vector3Int rhs) => lhs.m_X == rhs.m_X && lhs.m_Y == rhs.m_Y && lhs.m_Z == rhs.m_Z;
        public static bool operator !=(Vector3Int lhs, Vector3Int rhs) => !(lhs == rhs);

        public static implicit operator Vector3(Vector3Int v) => new Vector3(v.m_X, v.m_Y, v.m_Z);

        public bool Equals(Vector3Int other) => this == other;
        public override bool Equals(object other) => other is Vector3Int v && this == v;
        public override int GetHashCode() => m_X.GetHashCode() ^ (m_Y.GetHashCode() << 4) ^ (m_Y.GetHashCode() >> 28) ^ (m_Z.GetHashCode() >> 4) ^ (m_Z.GetHashCode() << 28);

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture.NumberFormat;
            return "(" + m_X.ToString(format, formatProvider) + ", " + m_Y.ToString(format, formatProvider) + ", " + m_Z.ToString(format, formatProvider) + ")";
        }
    }
}
