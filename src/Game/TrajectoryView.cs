using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// The single trajectory drawer. It draws a shot prediction's paths as faded lines, together
    /// with the ghost ball, the contact point, the follow-through and the pocket mark.
    /// </summary>
    public class TrajectoryView : MonoBehaviour
    {
        /// <summary>Renderer sorting order of the guide lines.</summary>
        public const int GuideOrder = 5;

        /// <summary>Change of direction, in degrees, above which a corner counts as a rebound.</summary>
        const float ReboundAngle = 20f;
        const float FeltLift = 0.002f;
        const float FadeStart = 0.55f;

        /// <summary>Multiplier applied once, at build, to the line widths and the dot size.</summary>
        public const float Boldness = 1.6f;

        public float LengthMultiplier { get; set; } = 1f;

        [Header("Colours")]
        public Color cuePathColor = new Color(1f, 1f, 1f, 1.00f);
        public Color scratchColor = new Color(1f, 0.42f, 0.36f, 1f);
        public Color targetPathColor = new Color(1f, 0.85f, 0.42f, 1f);
        public Color cueAfterColor = new Color(0.97f, 0.96f, 0.91f, 0.6f);
        public Color contactColor = new Color(1f, 0.8f, 0.4f, 1f);
        public Color pocketMarkColor = new Color(1f, 0.8f, 0.4f, 0.85f);
        [Tooltip("Opacity of the soft dark edge under every line, for contrast on the cloth.")]
        [Range(0f, 1f)] public float edgeShadeAlpha = 0.16f;
        [Tooltip("Opacity of the ghost ball's fill.")]
        [Range(0f, 0.5f)] public float ghostFillAlpha = 0.12f;

        [Header("Sizes (fractions of the ball radius)")]
        [Range(0.05f, 0.8f)] public float cueLineWidth = 0.6f;
        [Range(0.05f, 0.8f)] public float targetLineWidth = 0.66f;
        [Range(0.05f, 0.8f)] public float dotDiameter = 0.4f;
        [Range(0.3f, 3f)] public float dotSpacing = 0.9f;
        [Header("Reliability limits")]
        [Tooltip("Cushion rebounds drawn for the cue ball before it reaches a ball.")]
        [Range(0, 3)] public int maxCueRebounds = 1;
        [Tooltip("Cushion rebounds drawn for the object ball.")]
        [Range(0, 3)] public int maxTargetRebounds = 1;
        [Tooltip("Path drawn after the last shown rebound (m); it fades out.")]
        [Min(0.05f)] public float reboundTail = 0.45f;
        [Tooltip("Longest cue-ball path drawn before contact (m).")]
        [Min(0.1f)] public float maxCueLength = 2.6f;
        [Tooltip("Longest object-ball path drawn (m) when it doesn't drop; a path into a pocket is drawn to the pocket.")]
        [Min(0.1f)] public float maxTargetLength = 0.9f;
        [Tooltip("A follow-through shorter than this (m) is not drawn.")]
        [Min(0f)] public float minCueAfterLength = 0.04f;

        /// <summary>How many cushion bounces may be drawn beyond the standing reliability limits.
        /// The total is clamped to 4.</summary>
        public int ExtraRebounds { get; set; }

        /// <summary>
        /// No settings means detail 1. LengthMultiplier is floored at 0.1 and the product is kept
        /// in [0.25, 6]. Example: guideDetail 1 with LengthMultiplier 3 gives 3.
        /// </summary>
        public float EffectiveDetail => Mathf.Clamp((settings ? settings.guideDetail : 1f) * Mathf.Max(0.1f, LengthMultiplier), 0.25f, 6f);

        /// <summary>
        /// Detail scales the rebound limit up to twice. Example: maxCueRebounds 1 at detail 3 gives
        /// 2, plus ExtraRebounds, capped at 4. At detail 0.5, 0.5 rounds to 0.
        /// </summary>
        int CueRebounds => Mathf.Clamp(Mathf.RoundToInt(maxCueRebounds * Mathf.Min(EffectiveDetail, 2f)) + ExtraRebounds, 0, 4);
        int TargetRebounds => Mathf.Clamp(Mathf.RoundToInt(maxTargetRebounds * Mathf.Min(EffectiveDetail, 2f)) + ExtraRebounds, 0, 4);

        // -------------------------------------------------------------------------------------

        LineRenderer cuePath, cueShade, targetPath, targetShade;
        // Dot symbols, not circle outlines: a contact point is a point, and the ghost's
        // position is already picked out by the collision ring.
        SpriteRenderer ghostFill, ghostRing, contactDot, pocketMark;
        readonly List<SpriteRenderer> dots = new List<SpriteRenderer>();
        Material lineMaterial;
        PoolSettings settings;
        float radius, feltZ, overlayZ;
        bool built;

        // Change detection: an unchanged prediction is not redrawn.
        int shownVersion = -1;
        float shownDetail = -1f;
        int shownExtra = -1;

        public bool IsVisible { get; private set; }
        public ShotPrediction Shown { get; private set; }
        public LineRenderer CuePathLine => cuePath;
        public LineRenderer TargetPathLine => targetPath;

        /// <summary>The cue ball's drawn path for the current line (excludes the follow-through).</summary>
        public IReadOnlyList<Vector2> DrawnCuePath => drawnCue;
        public IReadOnlyList<Vector2> DrawnTargetPath => drawnTarget;

        /// <summary>True while the ghost ball and contact point are drawn.</summary>
        public bool GhostVisible => built && ghostRing.gameObject.activeSelf;

        /// <summary>The ghost ball's centre on the felt plane (meaningful while it is drawn).</summary>
        public Vector2 GhostPosition => built ? (Vector2)ghostRing.transform.localPosition : Vector2.zero;

        public bool Suppressed { get; set; }

        // -------------------------------------------------------------------------------------

        /// <summary>Procedural textures that outlive the guide's GameObjects: reused by every
        /// instance, and owned by this class rather than by whichever object first used them.</summary>
        static class GuideTextures
        {
            static Texture2D lineProfile;
            static Sprite disc, ring;

            /// <summary>Soft profile across the line: a barely there core, a soft wide
            /// shoulder and a slightly firmer rim. V runs across the width (clamped to the ends).</summary>
            public static Texture2D LineProfile => lineProfile ? lineProfile : lineProfile = BuildLineProfile();

            public static Sprite Disc => disc ? disc : disc =
                BuildRound("GuideDisc", 128, (d, aa) => 1f - Smooth(1f - aa, 1f, d));

            /// <summary>White ring along the disc's edge.</summary>
            public static Sprite Ring => ring ? ring : ring =
                BuildRound("GuideRing", 128, (d, aa) => Smooth(0.86f - aa, 0.86f, d) * (1f - Smooth(1f - aa, 1f, d)));

            static Texture2D BuildLineProfile()
            {
                const int width = 4, length = 64;
                var t = new Texture2D(width, length, TextureFormat.RGBA32, false) // generated, not read from disk
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.DontSave, name = "GuideLineProfile"
                };
                var pixels = new Color32[width * length];
                for (int i = 0; i < length; i++)
                {
                    // Example for i = 0 of 64: |0.5/64 − 0.5| × 2 ≈ 0.98, near the edge.
                    float c = Mathf.Abs((i + 0.5f) / length - 0.5f) * 2f; // 0 on the axis, 1 at the edges
                    float a = 0.30f;                                      // barely there core
                    float shoulder = 0.22f * (1f - Smooth(0f, 0.4f, c));  // soft, wide
                    float d = (c - 0.8f) / 0.1f;
                    float rim = 0.5f * Mathf.Exp(-d * d);                 // slightly firmer border
                    float fade = 1f - Smooth(0.88f, 1f, c);               // vanish just inside the edge
                    byte b = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(a + shoulder + rim) * fade);
                    for (int j = 0; j < width; j++) pixels[i * width + j] = new Color32(255, 255, 255, b);
                }
                t.SetPixels32(pixels);
                // Dropping the CPU copy saves memory; the pixels cannot be read back afterwards.
                t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return t;
            }

            /// <summary>Rounded white disc/ring with mip-mapped, antialiased edges.</summary>
            static Sprite BuildRound(string name, int size, System.Func<float, float, float> alpha)
            {
                var t = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
                    hideFlags = HideFlags.DontSave, name = name
                };
                // The antialiasing band is two pixels: 2/64 ≈ 0.031 of the radius for a 128
                // texture.
                float radius = size * 0.5f, aa = 2f / radius;
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float d = new Vector2(x + 0.5f - radius, y + 0.5f - radius).magnitude / radius;
                        pixels[y * size + x] = new Color32(255, 255, 255,
                            (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(alpha(d, aa))));
                    }
                }
                t.SetPixels32(pixels);
                t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                // Pixels per unit equals size, so the sprite is one unit across and its scale
                // equals its world diameter.
                var sprite = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
                sprite.name = name;
                sprite.hideFlags = HideFlags.DontSave;
                return sprite;
            }

            static float Smooth(float edge0, float edge1, float x)
            {
                float u = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
                return u * u * (3f - 2f * u);
            }
        }

        // Scratch for the line vertices, reused every upload (Unity copies them in).
        Vector3[] positions = new Vector3[64];

        /// <summary>Builds the guide lines (cue + target paths with their shades), the ghost
        /// ball, the contact point and the pocket mark. <paramref name="s"/> supplies the ball
        /// radius; a later call only takes the new settings.</summary>
        public void Build(PoolSettings s)
        {
            // The guard keeps Boldness from compounding on the widths. A later call does not
            // change the radius, the sizes or the sprites.
            if (built)
            {
                // Already built at the old size: keep the sprites, take the new one.
                if (s) settings = s;
                return;
            }
            built = true;
            settings = s;
            // On the first call s must be non-null, because its radius and rail height are read
            // directly.
            radius = s.ballRadius;
            // One intensity knob, applied once here.
            cueLineWidth *= Boldness;
            targetLineWidth *= Boldness;
            dotDiameter *= Boldness;
            // Example: 0.9 radii becomes 1.125 radii between dots.
            dotSpacing *= 1.25f; // bigger dots need breathing room
            feltZ = -0.002f;                                                   // just above the cloth
            // Example: radius 0.028 and rail height 0.04 give -(0.056 + 0.006) = -0.062.
            overlayZ = -(Mathf.Max(2f * s.ballRadius, s.railHeight) + 0.006f); // reads above the rails
            lineMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                hideFlags = HideFlags.DontSave, name = "GuideLine", mainTexture = GuideTextures.LineProfile
            };
            // Each shade is one sorting order below its line, so it draws underneath.
            cueShade = Line("CuePathEdge", GuideOrder - 1);
            cuePath = Line("CuePath", GuideOrder);
            targetShade = Line("TargetPathEdge", GuideOrder - 1);
            targetPath = Line("TargetPath", GuideOrder);
            ghostFill = MakeSprite("GhostFill", GuideTextures.Disc, GuideOrder - 1, radius * 2f);
            ghostRing = MakeSprite("GhostBall", GuideTextures.Ring, GuideOrder, radius * 2f);
            contactDot = MakeSprite("ContactPoint", GuideTextures.Disc, GuideOrder + 1, radius * 0.38f);
            pocketMark = MakeSprite("PocketMark", GuideTextures.Ring, GuideOrder, radius * 3.4f);
            Hide();
        }

        void OnDestroy()
        {
            if (lineMaterial)
            {
                // Destroy is only allowed in play mode; in the editor the material is removed at
                // once.
                if (Application.isPlaying) Destroy(lineMaterial); else DestroyImmediate(lineMaterial);
            }
        }

        /// <summary>One of the two renderers behind every drawn path: a thin white line with a
        /// texture-mapped profile (see <see cref="GuideTextures.LineProfile"/>), faded over
        /// its length. The shade under it, a second and wider renderer on the same points, keeps
        /// every path readable on the green felt.</summary>
        LineRenderer Line(string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.sharedMaterial = lineMaterial;
            // U runs along the path and V across its width, matching the profile texture's rows.
            lr.textureMode = LineTextureMode.Stretch; // one profile band per path, whatever its length
            // Lines face their transform's Z, so they lie flat in the table plane.
            lr.alignment = LineAlignment.TransformZ;
            lr.numCapVertices = 8;       // rounded ends
            lr.numCornerVertices = 6;    // rounded corners
            lr.sortingOrder = order;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.positionCount = 0;
            return lr;
        }

        SpriteRenderer MakeSprite(string name, Sprite sprite, int order, float size)
        {
            var sr = PlaceholderSprites.CreateRenderer(name, transform, sprite, Color.white, order);
            sr.transform.localScale = Vector3.one * size;
            sr.gameObject.SetActive(false);
            return sr;
        }

        /// <summary>Draws everything in one prediction. Idempotent — see <see cref="Shown"/>.</summary>
        public void Show(ShotPrediction p, IReadOnlyList<PocketInfo> pockets)
        {
            if (!built || p == null || p.CuePath.Count == 0 || Suppressed) { Hide(); return; }

            float detail = EffectiveDetail;
            // A redraw is skipped only when the same object, version, detail and extra rebounds
            // are still on screen. Hide resets IsVisible, which forces the next Show to redraw.
            if (IsVisible && ReferenceEquals(p, Shown) && p.Version == shownVersion
                && Mathf.Approximately(detail, shownDetail) && shownExtra == ExtraRebounds)
                return;

            bool cuePocketsHere = p.CuePocketed && !p.HitBall;

            // Cue ball. A cue ball pocketed without hitting a ball is drawn in the scratch
            // colour, and there is then no object-ball line or ghost ball at all.
            bool cueTruncated = BuildDisplayPath(p.CuePath, drawnCue, CueRebounds, maxCueLength * detail, radius);
            // A cue path cut short by the budget does not reach the object ball on screen, so the
            // ghost, contact and object-ball line are hidden.
            bool contactVisible = p.HitBall && !cueTruncated;
            // The line stops one radius short, at the ghost ball's edge, instead of running
            // through it.
            if (contactVisible) TrimEnd(drawnCue, radius); // end the line at the ghost ball's edge

            var scratch = cuePocketsHere;
            SetLine(cuePath, cueShade, drawnCue, scratch ? scratchColor : cuePathColor, cueLineWidth, cueTruncated);
            SetActive(ghostRing, contactVisible);
            SetActive(ghostFill, contactVisible);
            // The contact dot needs an object-ball path to point toward.
            SetActive(contactDot, contactVisible && p.TargetPath.Count > 0);

            if (contactVisible)
            {
                Place(ghostRing, p.ContactPosition, feltZ, WithAlpha(cuePathColor, cuePathColor.a * 0.75f));
                Place(ghostFill, p.ContactPosition, feltZ, WithAlpha(cuePathColor, ghostFillAlpha));

                if (p.TargetPath.Count > 0)
                {
                    // The dot sits at the contact point, one radius from the ghost ball's
                    // centre toward the object ball's path.
                    var toTarget = p.TargetPath[0] - p.ContactPosition;
                    // When the first object-ball point equals the ghost centre, the dot stays on
                    // the centre instead of normalising a zero vector.
                    var contact = p.ContactPosition + (toTarget.sqrMagnitude > 1e-12f
                        ? toTarget.normalized * radius : Vector2.zero);
                    Place(contactDot, contact, overlayZ, contactColor);
                }
            }

            // Object ball.
            bool targetTruncated = false;
            // A pocketed object ball gets no length cap so it reaches the pocket; the rebound
            // limit still applies.
            if (contactVisible) targetTruncated = BuildDisplayPath(
                p.TargetPath, drawnTarget, TargetRebounds, p.TargetPocketed ? float.MaxValue : maxTargetLength * detail, radius);
            else drawnTarget.Clear();
            // A drop counts only if the drawn path was not cut. Such a line is drawn without
            // fading, right into the pocket.
            var targetDrop = contactVisible && p.TargetPocketed && !targetTruncated;
            SetLine(targetPath, targetShade, drawnTarget, targetPathColor, targetLineWidth, !targetDrop);

            // Cue-ball follow-through: dotted, and suppressed for negligible motion.
            if (contactVisible) BuildDisplayPath(p.CueAfterPath, drawnAfter, 1, float.MaxValue, radius);
            else drawnAfter.Clear();
            var cuePocketedHere = contactVisible && p.CuePocketed;
            // The follow-through turns scratch-coloured when the cue ball drops after contact.
            SetDots(drawnAfter, cuePocketedHere ? scratchColor : cueAfterColor);

            // Pocket mark, only where the path shown reaches a pocket.
            int markedPocket = targetDrop ? p.TargetPocket : cuePocketsHere && !cueTruncated ? p.CuePocket : cuePocketedHere ? p.CuePocket : -1;
            // Out-of-range or missing pocket data hides the mark instead of throwing.
            bool havePocket = markedPocket >= 0 && pockets != null && markedPocket < pockets.Count;
            SetActive(pocketMark, havePocket);
            if (havePocket)
                Place(pocketMark, pockets[markedPocket].Position, overlayZ, targetDrop ? pocketMarkColor : scratchColor);

            // These are recorded only after a full draw, so an early Hide leaves nothing marked as
            // shown.
            Shown = p;
            shownVersion = p.Version;
            shownDetail = detail;
            shownExtra = ExtraRebounds;
            IsVisible = true;
        }

        public void Hide()
        {
            if (!built) return;
            foreach (var lr in new[] { cuePath, cueShade, targetPath, targetShade }) lr.positionCount = 0;
            SetActive(ghostRing, false);
            SetActive(ghostFill, false);
            SetActive(contactDot, false);
            SetActive(pocketMark, false);
            foreach (var d in dots) SetActive(d, false);
            drawnCue.Clear();
            drawnTarget.Clear();
            drawnAfter.Clear();
            Shown = null;
            shownVersion = -1;
            IsVisible = false;
        }

        // -------------------------------------------------------------------------------------
        // Geometry
        // -------------------------------------------------------------------------------------

        // Scratch and drawn paths, reused on every show.
        readonly List<Vector2> simplified = new List<Vector2>();
        readonly List<Vector2> drawnCue = new List<Vector2>();
        readonly List<Vector2> drawnTarget = new List<Vector2>();
        readonly List<Vector2> drawnAfter = new List<Vector2>();

        /// <summary>The path to draw: drops duplicate and straight-through points, counts changes
        /// of direction above <see cref="ReboundAngle"/> as rebounds, limits the rebounds and the
        /// length (the last allowed rebound gets a fixed tail), then clips the path to the cloth
        /// and trims its start.</summary>
        /// <param name="maxRebounds">Rebound bounces drawn before the path is truncated.</param>
        /// <param name="maxLength">Drawn length before truncating (metres).</param>
        /// <param name="startTrim">Metres trimmed off the start.</param>
        /// <returns>Whether the path was truncated at the budget rather than ending naturally.</returns>
        bool BuildDisplayPath(List<Vector2> source, List<Vector2> dst, int maxRebounds, float maxLength, float startTrim)
        {
            dst.Clear();
            if (source == null || source.Count < 2) return false;

            simplified.Clear();
            simplified.Add(source[0]);
            for (int i = 1; i < source.Count; i++)
            {
                var p = source[i];
                var last = simplified[simplified.Count - 1];
                // Points closer than 1e-5 m (1e-10 squared) to the last kept point are duplicates.
                if ((p - last).sqrMagnitude < 1e-10f) continue;
                // A point that carries on in the same direction replaces the previous one.
                if (simplified.Count >= 2)
                {
                    var prev = simplified[simplified.Count - 2];
                    // A dot product of 0.99995 is about a 0.57° turn. Points that bend less than
                    // that merge, so near-straight physics steps don't count as corners.
                    if (Vector2.Dot((last - prev).normalized, (p - last).normalized) > 0.99995f)
                    { simplified[simplified.Count - 1] = p; continue; }
                }
                simplified.Add(p);
            }

            bool truncated = false;
            int rebounds = 0;
            // cos 20° ≈ 0.94; a turn sharper than this counts as a rebound.
            float drawnLength = 0f, reboundBudget = float.MaxValue, cosReboundAngle = Mathf.Cos(ReboundAngle * Mathf.Deg2Rad);
            dst.Add(simplified[0]);

            for (int i = 1; i < simplified.Count; i++)
            {
                var a = simplified[i - 1];
                var b = simplified[i];

                if (i >= 2)
                {
                    // Direction of travel changes at interior points only.
                    var din = (a - simplified[i - 2]).normalized;
                    var dout = (b - a).normalized;
                    if (Vector2.Dot(din, dout) < cosReboundAngle)
                    {
                        rebounds++;
                        // Rebounds past the limit stop the path at that corner. With maxRebounds 0
                        // the path therefore ends exactly at the first bounce, with no tail.
                        if (rebounds > maxRebounds) { truncated = true; break; }
                        // The last allowed rebound starts a separate tail budget. At detail 1 that
                        // is 0.45 m after the bounce, and any remaining maxLength still caps it.
                        if (rebounds == maxRebounds) reboundBudget = reboundTail * Mathf.Clamp(EffectiveDetail, 0.5f, 2f);
                    }
                }

                var seg = (b - a).magnitude;
                var budget = Mathf.Min(maxLength - drawnLength, reboundBudget);
                // The budget is always positive here, because both budgets only shrink by segments
                // shorter than themselves. A path that ends exactly on the budget still counts as
                // truncated.
                if (seg >= budget)
                {
                    dst.Add(a + (b - a) * (budget / seg));
                    truncated = true;
                    break;
                }

                drawnLength += seg;
                // The tail counts down only once it has started; before that it stays at
                // float.MaxValue.
                if (reboundBudget < float.MaxValue) reboundBudget -= seg;
                dst.Add(b);
            }

            // Clipping runs after the budgets, so a clipped path is never longer than the budget
            // allows. Trimming last starts the line at the ball's edge.
            ClipToCloth(dst);
            TrimStart(dst, startTrim);
            return truncated;
        }

        /// <summary>Clips the path to the cloth: a segment that leaves cuts where it exits, and
        /// everything after that crossing is dropped — so an overshoot past the rim resolves to
        /// one crossing on the rim rather than a point floating just outside it.</summary>
        void ClipToCloth(List<Vector2> path)
        {
            // The cloth spans (0,0) to (length, width); settings is set by Build, so Show must
            // follow Build.
            var table = settings.table;
            var cloth = new Rect(0f, 0f, table.length, table.width);
            for (int i = 1; i < path.Count; i++)
            {
                if (cloth.Contains(path[i])) continue;
                // The previous point is on the cloth, so the crossing replaces this point.
                // Otherwise this point is dropped too. A path whose first point is off the cloth
                // keeps one point, and TrimStart then clears it.
                if (cloth.Contains(path[i - 1]) && SegmentExit(path[i - 1], path[i], cloth, out var exit))
                    path[i] = exit;
                else i--; // begins off the cloth: drop this point and anything after it
                path.RemoveRange(i + 1, path.Count - i - 1);
                return;
            }
        }

        /// <summary>Where the segment a->b first leaves <paramref name="r"/>, clamped to
        /// [a, b]. False when that exit lies behind a.</summary>
        static bool SegmentExit(Vector2 a, Vector2 b, Rect r, out Vector2 exit)
        {
            var d = b - a;
            float t = 1f;
            // Slab test on each axis. Example: a.x = 1.5, b.x = 2.5, cloth length 2 gives t = 0.5,
            // so the exit is at x = 2.
            if (d.x > 0f) t = Mathf.Min(t, (r.xMax - a.x) / d.x);
            if (d.x < 0f) t = Mathf.Min(t, (r.xMin - a.x) / d.x);
            if (d.y > 0f) t = Mathf.Min(t, (r.yMax - a.y) / d.y);
            if (d.y < 0f) t = Mathf.Min(t, (r.yMin - a.y) / d.y);
            exit = a + d * Mathf.Clamp01(t);
            // t is negative only when a already lies outside the rectangle.
            return t >= 0f;
        }

        static void TrimEnd(List<Vector2> path, float trim)
        {
            // Reversing lets the start trim serve the end as well.
            path.Reverse();
            TrimStart(path, trim);
            path.Reverse();
        }

        static void TrimStart(List<Vector2> path, float trim)
        {
            while (path.Count >= 2 && trim > 0f)
            {
                float seg = (path[1] - path[0]).magnitude;
                // A partial trim slides the first point along its segment. Fewer than two points
                // left means nothing to draw.
                if (seg > trim) { path[0] += (path[1] - path[0]) * (trim / seg); return; }
                trim -= seg;
                path.RemoveAt(0);
            }
            if (path.Count < 2) path.Clear();
        }

        // -------------------------------------------------------------------------------------
        // Rendering
        // -------------------------------------------------------------------------------------

        void SetLine(LineRenderer line, LineRenderer shade, List<Vector2> points, Color color, float widthFraction, bool fade)
        {
            if (points.Count < 2) { line.positionCount = 0; shade.positionCount = 0; return; }

            // Grows to the next power of two, for example 65 points into 128, and is kept for
            // later uploads.
            if (positions.Length < points.Count) positions = new Vector3[Mathf.NextPowerOfTwo(points.Count)];
            for (int i = 0; i < points.Count; i++) positions[i] = new Vector3(points[i].x, points[i].y, feltZ);

            line.positionCount = points.Count;
            line.SetPositions(positions);
            // Example: radius 0.028 × (0.6 × 1.6) ≈ 0.027 m wide; the shade is 1.35× that.
            line.widthMultiplier = radius * widthFraction;
            line.colorGradient = Fade(color, color.a, fade);

            // Edge shade: the same polyline, a little wider and drawn immediately
            // beneath, in a soft black. It gives the white line a border on every kind of felt.
            shade.positionCount = points.Count;
            shade.SetPositions(positions);
            shade.widthMultiplier = radius * widthFraction * 1.35f;
            // The shade follows the line's alpha, so a 0.6-alpha line gets 0.16 × 0.6 = 0.096.
            shade.colorGradient = Fade(Color.black, edgeShadeAlpha * color.a, fade);
        }

        static Gradient Fade(Color color, float alpha, bool fade)
        {
            return new Gradient
            {
                colorKeys = new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                alphaKeys = fade
                    ? new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, FadeStart), new GradientAlphaKey(0f, 1f) }
                    : new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f) },
            };
        }

        /// <summary>The dotted follow-through, faded along its length.</summary>
        void SetDots(List<Vector2> path, Color color)
        {
            int used = 0;
            float total = 0f;
            for (int i = 1; i < path.Count; i++) total += (path[i] - path[i - 1]).magnitude;

            if (path.Count >= 2 && total >= minCueAfterLength)
            {
                float step = radius * dotSpacing;
                float next = step * 0.5f;      // first dot half a spacing in, clear of the contact point
                float walked = 0f;
                for (int i = 1; i < path.Count; i++)
                {
                    var a = path[i - 1];
                    var b = path[i];
                    float seg = (b - a).magnitude;
                    // The length guard keeps a zero-length segment from dividing by zero.
                    while (next <= walked + seg && seg > 1e-6f)
                    {
                        var p = a + (b - a) * ((next - walked) / seg);
                        // Dots fade from full to a quarter. A dot halfway along gets 1 − 0.75 ×
                        // 0.5 = 0.625.
                        float fade = 1f - 0.75f * Mathf.Clamp01(next / total);
                        Place(Dot(used++), p, feltZ, WithAlpha(color, color.a * fade));
                        next += step;
                    }
                    walked += seg;
                }
            }

            // Pooled dots beyond this path's count are hidden, not destroyed.
            for (int i = used; i < dots.Count; i++) SetActive(dots[i], false);
        }

        SpriteRenderer Dot(int index)
        {
            // The pool only grows; dots are created at the current radius and dotDiameter.
            while (dots.Count <= index)
                dots.Add(MakeSprite("FollowDot", GuideTextures.Disc, GuideOrder, radius * dotDiameter));
            var d = dots[index];
            SetActive(d, true);
            return d;
        }

        static void Place(SpriteRenderer sr, Vector2 at, float z, Color color)
        {
            sr.transform.localPosition = new Vector3(at.x, at.y, z);
            sr.color = color;
        }

        static void SetActive(SpriteRenderer sr, bool active)
        {
            if (sr.gameObject.activeSelf != active) sr.gameObject.SetActive(active);
        }

        static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    }
}
