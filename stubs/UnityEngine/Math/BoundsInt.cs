// Stand-in for Unity's UnityEngine.BoundsInt, written from the game's callers: an integer box by corner and size.
using System;

namespace UnityEngine
{
    public struct BoundsInt : IEquatable<BoundsInt>
    {
        Vector3Int m_Position;
        Vector3Int m_Size;

        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ)
        {
            m_Position = new Vector3Int(xMin, yMin, zMin);
            m_Size = new Vector3Int(sizeX, sizeY, sizeZ);
        }

        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            m_Position = position;
            m_Size = size;
        }

        public Vector3Int position { get => m_Position; set => m_Position = value; }
        public Vector3Int size { get => m_Size; set => m_Size = value; }

        public int x { get => m_Position.x; set => m_Position.x = value; }
        public int y { get => m_Position.y; set => m_Position.y = value; }
        public int z { get => m_Position.z; set => m_Position.z = value; }

        /// <summary>
        /// These are read-only here; Unity gives xMin to zMax setters too.
        /// </summary>
        public int xMin => Math.Min(m_Position.x, m_Position.x + m_Size.x);
        public int yMin => Math.Min(m_Position.y, m_Position.y + m_Size.y);
        public int zMin => Math.Min(m_Position.z, m_Position.z + m_Size.z);
        public int xMax => Math.Max(m_Position.x, m_Position.x + m_Size.x);
        public int yMax => Math.Max(m_Position.y, m_Position.y + m_Size.y);
        public int zMax => Math.Max(m_Position.z, m_Position.z + m_Size.z);

        public Vector3Int min => new Vector3Int(xMin, yMin, zMin);
        public Vector3Int max => new Vector3Int(xMax, yMax, zMax);
        public Vector3 center => new Vector3(x + m_Size.x / 2f, y + m_Size.y / 2f, z + m_Size.z / 2f);

        public bool Contains(Vector3Int position) =>
            position.x >= xMin && position.y >= yMin && position.z >= zMin &&
            position.x < xMax && position.y < yMax && position.z < zMax;

        public bool Equals(BoundsInt other) => m_Position == other.m_Position && m_Size == other.m_Size;
        public override bool Equals(object other) => other is BoundsInt b && Equals(b);
        public override int GetHashCode() => m_Position.GetHashCode() ^ (m_Size.GetHashCode() << 2);
        public override string ToString() => "Position: " + m_Position + ", Size: " + m_Size;
    }
}
