using ElteRel.Core;
using UnityEngine;

namespace ElteRel.UI
{
    // The loading screen's ball faces: the flat colour of each numbered ball with its white number
    // disc, drawn in code. Shade and Gloss are laid over them, so a face has no lighting of its own.
    public sealed partial class LoadingScreen
    {
        static readonly Color[] BallColours = BallCatalog.DefaultColors();
        static readonly Color Ivory = new Color(.97f, .96f, .91f);

        /// <summary>The disc's radius, as a fraction of the ball's half-size. The label over it is
        /// 0.4 of the ball wide, so the disc is just as wide.</summary>
        const float DiscRadius = .4f;

        /// <summary>A stripe's band covers this much of the half-size either side of the middle.</summary>
        const float StripeHalf = .5f;

        /// <summary>The face of ball <paramref name="number"/> (1–15), built once and cached.
        /// Solids and the 8 are their colour all over; stripes are ivory with a band of colour
        /// across the middle. The number disc sits at <see cref="DiscCentre"/>, where the label goes.</summary>
        static Sprite Face(int number)
        {
            if (faces.TryGetValue(number, out var cached) && cached) return cached;
            var body = number >= 0 && number < BallColours.Length ? BallColours[number] : Color.grey;
            bool stripe = BallCatalog.IsStripe(number);
            var sprite = MakeSprite("LoadingBallFace" + number, Paint(128, (u, v, d) =>
            {
                // Edges are blended over about a pixel: 2/128 of the −1..1 span.
                var c = stripe ? Color.Lerp(body, Ivory, Mathf.Clamp01((Mathf.Abs(v) - StripeHalf) * 64f + .5f)) : body;
                float disc = new Vector2(u - DiscCentre.x, v - DiscCentre.y).magnitude;
                c = Color.Lerp(c, Ivory, Mathf.Clamp01((DiscRadius - disc) * 64f + .5f));
                c.a = 1f;
                return c;
            }), 128);
            faces[number] = sprite;
            return sprite;
        }
    }
}
