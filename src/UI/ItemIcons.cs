using System;
using System.Collections.Generic;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.UI
{
    /// <summary>
    /// Icons and colours for the ability bar, drawn in code: a coloured glyph with a dark rim for
    /// each defensive item, and one colour per ability look, the same hues its shot effect uses.
    /// </summary>
    public static class ItemIcons
    {
        const int Size = 64;

        static readonly Dictionary<DefensiveKind, Texture2D> defensive = new Dictionary<DefensiveKind, Texture2D>();

        /// <summary>Shield: a blue shield. Breaker: an orange shield split by a crack. Curse: a purple
        /// seal, a ring crossed out. Reset: a green arrow coming round.</summary>
        public static Texture Defensive(DefensiveKind kind)
        {
            if (defensive.TryGetValue(kind, out var cached) && cached) return cached;
            Texture2D tex = kind switch
            {
                DefensiveKind.AbilityShield => Draw("Shield", new Color(0.45f, 0.72f, 1f), Shield),
                DefensiveKind.AbilityBreaker => Draw("Breaker", new Color(1f, 0.62f, 0.30f),
                    p => Mathf.Max(Shield(p), -Crack(p))),
                DefensiveKind.SealingCurse => Draw("Curse", new Color(0.76f, 0.52f, 1f), Seal),
                _ => Draw("Reset", new Color(0.50f, 0.90f, 0.60f), Arrow),
            };
            defensive[kind] = tex;
            return tex;
        }

        public static Color AbilityColor(AbilityVisual visual) => visual switch
        {
            AbilityVisual.Lightning => new Color(0.55f, 0.85f, 1f),
            AbilityVisual.Fire => new Color(1f, 0.5f, 0.15f),
            AbilityVisual.TimeStop => new Color(0.72f, 0.92f, 1f),
            AbilityVisual.Focus => new Color(0.95f, 0.77f, 0.42f),
            AbilityVisual.Spin => new Color(0.72f, 0.55f, 1f),
            AbilityVisual.Power => new Color(1f, 0.8f, 0.35f),
            AbilityVisual.Void => new Color(0.55f, 0.35f, 0.95f),
            AbilityVisual.Poison => new Color(0.4f, 0.9f, 0.4f),
            AbilityVisual.Sand => new Color(0.95f, 0.76f, 0.45f),
            AbilityVisual.Smoke => new Color(0.7f, 0.72f, 0.78f),
            AbilityVisual.Anchor => new Color(0.95f, 0.75f, 0.35f),
            _ => new Color(0.8f, 0.8f, 0.8f),
        };

        // ------------------------------------------------------------------
        // Shapes: signed distances in a [-1, 1] square with +y up, negative inside
        // ------------------------------------------------------------------

        /// <summary>Two large circles meet in a point at the bottom; the top is cut flat.</summary>
        static float Shield(Vector2 p)
        {
            float lens = Mathf.Max((p - new Vector2(0.9f, 0.3f)).magnitude - 1.5f, (p - new Vector2(-0.9f, 0.3f)).magnitude - 1.5f);
            return Mathf.Max(lens, p.y - 0.72f);
        }

        /// <summary>A zigzag line from the top edge to the point, 0.07 either side.</summary>
        static float Crack(Vector2 p)
        {
            var a = new Vector2(0.12f, 0.9f);
            var b = new Vector2(-0.14f, 0.25f);
            var c = new Vector2(0.14f, -0.15f);
            var d = new Vector2(-0.04f, -1f);
            return Mathf.Min(Segment(p, a, b), Mathf.Min(Segment(p, b, c), Segment(p, c, d))) - 0.07f;
        }

        /// <summary>A ring with a cross over it.</summary>
        static float Seal(Vector2 p)
        {
            float ring = Mathf.Abs(p.magnitude - 0.66f) - 0.12f;
            float cross = Mathf.Min(Segment(p, new Vector2(-0.5f, -0.5f), new Vector2(0.5f, 0.5f)),
                Segment(p, new Vector2(-0.5f, 0.5f), new Vector2(0.5f, -0.5f))) - 0.11f;
            return Mathf.Min(ring, cross);
        }

        /// <summary>Three quarters of a ring, open at the top right, with an arrowhead on its upper end.</summary>
        static float Arrow(Vector2 p)
        {
            float ring = Mathf.Abs(p.magnitude - 0.58f) - 0.12f;
            // The gap runs from 10° to 80°, measured from +x; `into` is the distance into it along the
            // ring, negative outside it.
            float angle = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
            float into = Mathf.Min(angle - 10f, 80f - angle) * Mathf.Deg2Rad * p.magnitude;
            float arc = Mathf.Max(ring, into);
            // The head points along the ring, clockwise, at its 80° end.
            var tip = new Vector2(0.58f * Mathf.Cos(62f * Mathf.Deg2Rad), 0.58f * Mathf.Sin(62f * Mathf.Deg2Rad));
            var baseCentre = new Vector2(0.58f * Mathf.Cos(100f * Mathf.Deg2Rad), 0.58f * Mathf.Sin(100f * Mathf.Deg2Rad));
            var along = (tip - baseCentre).normalized;
            var across = new Vector2(-along.y, along.x);
            float head = Triangle(p, tip, baseCentre + across * 0.3f, baseCentre - across * 0.3f);
            return Mathf.Min(arc, head);
        }

        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Vector2.Dot(ab, ab));
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>Distance to a filled triangle: the largest signed distance to its three edges
        /// (close enough for a glyph this size).</summary>
        static float Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float Edge(Vector2 from, Vector2 to, Vector2 inside)
            {
                var n = new Vector2(to.y - from.y, from.x - to.x).normalized;
                if (Vector2.Dot(inside - from, n) > 0f) n = -n;
                return Vector2.Dot(p - from, n);
            }
            return Mathf.Max(Edge(a, b, c), Mathf.Max(Edge(b, c, a), Edge(c, a, b)));
        }

        /// <summary>Fills the shape with `color`, a darker rim 0.12 wide inside its edge, and a
        /// one-pixel antialiased outline.</summary>
        static Texture2D Draw(string name, Color color, Func<Vector2, float> sdf)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "ItemIcon_" + name;
            tex.hideFlags = HideFlags.DontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var rim = new Color(color.r * 0.35f, color.g * 0.35f, color.b * 0.35f);
            // One pixel in shape space.
            float px = 2f / Size;
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    var p = new Vector2((x + 0.5f) / Size * 2f - 1f, (y + 0.5f) / Size * 2f - 1f);
                    float d = sdf(p);
                    float cover = Mathf.Clamp01(0.5f - d / px);
                    float body = Mathf.Clamp01(0.5f - (d + 0.12f) / px);
                    var c = Color.Lerp(rim, color, body);
                    c.a = cover;
                    pixels[y * Size + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => defensive.Clear();
    }
}
