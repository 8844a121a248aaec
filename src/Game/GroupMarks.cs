/*
 * Draws a soft ring under each ball the current human shooter may still pocket. Every LateUpdate
 * it asks the rules' HUD interface for the current player's group and remaining balls. It does
 * this only while the manager is aiming and accepts human input. It then shows, moves, tints and
 * sizes a per-ball sprite renderer, creating each one on first use and deactivating the rest. All
 * renderers share one ring sprite, which is generated once in code and cached statically.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Rules;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// A soft halo sits just above the cloth under each of the current player's remaining group
    /// balls, so at a glance you know what is legal to pocket and how many. Read from the rules only;
    /// shown for the HUMAN's turn while aiming.
    /// </summary>
    public sealed class GroupMarks : MonoBehaviour
    {
        const int Order = 3;                       // sorting order
        const float FeltLift = 0.0015f;
        const float SizeRadii = 2.9f;
        public static readonly Color SolidsTint  = new Color(1.00f, 0.82f, 0.35f, 0.55f);
        public static readonly Color StripesTint = new Color(0.60f, 0.80f, 1.00f, 0.55f);

        readonly SpriteRenderer[] marks = new SpriteRenderer[16];
        readonly List<int> scratch = new List<int>();
        PoolGameManager game;
        static Sprite halo;

        /// <summary>Balls marked on the last frame.</summary>
        public int Shown { get; private set; }
        /// <summary>
        /// Reflects the last LateUpdate: a ball counts only if its renderer exists and is still
        /// active, and ball 0 or an out-of-range number is never marked.
        /// </summary>
        public bool IsMarked(int ball)
            => ball > 0 && ball < marks.Length && marks[ball] && marks[ball].gameObject.activeSelf;

        /// <summary>
        /// Use this rather than adding the component directly, because game is only assigned here;
        /// without it the null checks keep every mark hidden. The parent is set with
        /// worldPositionStays false, so ball table coordinates can be used as local positions.
        /// </summary>
        public static GroupMarks Create(PoolGameManager game)
        {
            var go = new GameObject("GroupMarks");
            go.transform.SetParent(game.transform, false);
            var marks = go.AddComponent<GroupMarks>();
            marks.game = game;
            return marks;
        }

        void LateUpdate()
        {
            // Cleared every frame, so when any condition below fails, scratch stays empty and
            // every mark is switched off.
            scratch.Clear();
            BallGroup group = BallGroup.None;
            if (game && game.IsInitialized && game.State == GameState.Aiming && game.AcceptsHumanInput
                && game.Rules is IRulesHud hud && hud.Info.ShowsGroups)
            {
                group = hud.GroupOf(game.CurrentPlayer);
                // No group, for example an open table, means no balls to mark.
                var left = group == BallGroup.None ? null : hud.BallsLeftFor(game, game.CurrentPlayer);
                if (left != null) scratch.AddRange(left);
            }
            // Solids tint is also the fallback when the group is None; no mark is shown then
            // anyway.
            Color tint = group == BallGroup.Stripes ? StripesTint : SolidsTint;
            float size = game && game.Settings ? game.Settings.ballRadius * SizeRadii : 0f;

            int shown = 0;
            for (int b = 1; b < marks.Length; b++)
            {
                // Contains short-circuits on an empty list, so game is only dereferenced when the
                // branch above filled scratch.
                bool wanted = scratch.Contains(b) && game.IsBallActive(b);
                if (wanted)
                {
                    var m = Mark(b);
                    Vector2 p = game.GetBall(b).Position;
                    m.transform.localPosition = new Vector3(p.x, p.y, -FeltLift);
                    m.transform.localScale = Vector3.one * size;
                    m.color = b == 8 ? new Color(0.97f, 0.96f, 0.91f, 0.5f) : tint;
                    shown++;
                }
                // Balls that were never wanted have no renderer and are skipped; SetActive is
                // called only when the state changes.
                if (marks[b] && marks[b].gameObject.activeSelf != wanted) marks[b].gameObject.SetActive(wanted);
            }
            Shown = shown;
        }

        SpriteRenderer Mark(int ball)
        {
            if (!marks[ball])
                marks[ball] = PlaceholderSprites.CreateRenderer("GroupMark_" + ball, transform, Halo,
                    Color.white, Order);
            return marks[ball];
        }

        /// <summary>Feathered disc with an empty middle: the ball visibly SITS IN a soft lit pool, and
        /// nothing elsewhere on the cloth is tinted.</summary>
        static Sprite Halo
        {
            get
            {
                if (halo) return halo;
                const int size = 128;
                const float hole = 0.6896551f;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave, name = "GroupHalo",
                };
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Normalised distance from the texture centre: 0 at the middle, 1 at the
                        // midpoint of each edge.
                        float r = new Vector2(x + .5f - size * .5f, y + .5f - size * .5f).magnitude / (size * .5f);
                        // Alpha rises from 0 to 1 between 0.92 and 1.04 times the hole fraction.
                        // The fade term then takes it back to 0 at r = 1, so the centre and the
                        // corners stay transparent.
                        float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hole * .92f, hole * 1.04f, r));
                        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hole * 1.04f, 1f, r));
                        pixels[y * size + x] =
                            new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * rim * fade));
                    }
                tex.SetPixels32(pixels);
                tex.Apply(true, true);
                // A pixels-per-unit value equal to the texture size makes the sprite one unit
                // wide. The localScale of ballRadius * SizeRadii therefore sets the ring's
                // diameter.
                halo = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f), size);
                halo.name = "GroupHalo";
                halo.hideFlags = HideFlags.DontSave;
                return halo;
            }
        }
    }
}
