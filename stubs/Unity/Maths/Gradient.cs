// Stand-in for the Unity engine (not Unity's code): gradients, written from the game's calls and Gradient's documented behaviour.
using System;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // A new gradient is opaque white. Blend mode interpolates between the keys around t; Fixed mode takes
    // the first key at or after t. Before the first key and after the last the end keys hold.
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set
            {
                m_Color = value != null ? (GradientColorKey[])value.Clone() : new GradientColorKey[0];
                Array.Sort(m_Color, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set
            {
                m_Alpha = value != null ? (GradientAlphaKey[])value.Clone() : new GradientAlphaKey[0];
                Array.Sort(m_Alpha, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_Color.Length;
            if (n > 0)
            {
                int i = Find(n, j => m_Color[j].time, time);
                if (i == 0 || i == n || mode == GradientMode.Fixed) c = m_Color[Math.Min(i, n - 1)].color;
                else
                {
                    GradientColorKey a = m_Color[i - 1], b = m_Color[i];
                    c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                }
            }
            int m = m_Alpha.Length;
            float alpha = 1f;
            if (m > 0)
            {
                int i = Find(m, j => m_Alpha[j].time, time);
                if (i == 0 || i == m || mode == GradientMode.Fixed) alpha = m_Alpha[Math.Min(i, m - 1)].alpha;
                else
                {
                    GradientAlphaKey a = m_Alpha[i - 1], b = m_Alpha[i];
                    alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                }
            }
            c.a = alpha;
            return c;
        }

        // The index of the first key whose time is at or after t (count when none is).
        static int Find(int count, Func<int, float> timeOf, float t)
        {
            int i = 0;
            while (i < count && timeOf(i) < t) i++;
            return i;
        }
    }
}
