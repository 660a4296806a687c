// Stand-in for Unity's UnityEngine.Gradient, written from the game's callers: colour and alpha keys, blended
// linearly by Evaluate (renderers store the gradient; nothing is drawn).
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        GradientColorKey[] m_ColorKeys =
        {
            new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f),
        };

        GradientAlphaKey[] m_AlphaKeys =
        {
            new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f),
        };

        public Gradient() { }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = Sorted(value);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = Sorted(colorKeys);
            m_AlphaKeys = Sorted(alphaKeys);
        }

        static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var copy = keys == null ? new GradientColorKey[0] : (GradientColorKey[])keys.Clone();
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var copy = keys == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])keys.Clone();
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        /// <summary>
        /// Keys are always blended linearly, which matches Unity's default Blend mode. This stub
        /// has no gradient mode, so Unity's Fixed stepping and PerceptualBlend cannot be selected.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                if (time <= m_ColorKeys[0].time) c = m_ColorKeys[0].color;
                else if (time >= m_ColorKeys[n - 1].time) c = m_ColorKeys[n - 1].color;
                else
                {
                    int i = 0;
                    while (time > m_ColorKeys[i + 1].time) i++;
                    GradientColorKey k0 = m_ColorKeys[i], k1 = m_ColorKeys[i + 1];
                    float t = k1.time > k0.time ? (time - k0.time) / (k1.time - k0.time) : 1f;
                    c = Color.Lerp(k0.color, k1.color, t);
                }
            }
            float a = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                if (time <= m_AlphaKeys[0].time) a = m_AlphaKeys[0].alpha;
                else if (time >= m_AlphaKeys[m - 1].time) a = m_AlphaKeys[m - 1].alpha;
                else
                {
                    int i = 0;
                    while (time > m_AlphaKeys[i + 1].time) i++;
                    GradientAlphaKey k0 = m_AlphaKeys[i], k1 = m_AlphaKeys[i + 1];
                    float t = k1.time > k0.time ? (time - k0.time) / (k1.time - k0.time) : 1f;
                    a = Mathf.Lerp(k0.alpha, k1.alpha, t);
                }
            }
            c.a = a;
            return c;
        }

        public bool Equals(Gradient other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++)
                if (m_ColorKeys[i].color != other.m_ColorKeys[i].color || m_ColorKeys[i].time != other.m_ColorKeys[i].time) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++)
                if (m_AlphaKeys[i].alpha != other.m_AlphaKeys[i].alpha || m_AlphaKeys[i].time != other.m_AlphaKeys[i].time) return false;
            return true;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length * 31 + m_AlphaKeys.Length;
    }
}
