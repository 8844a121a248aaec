using ElteRel.Core;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// The cue stick: it points along the shot direction and pulls back against the cue
    /// ball to show the power. The aiming guide (line + ghost ball) follows the
    /// first-contact prediction. Purely visual overlay: it never touches the simulation.
    /// </summary>
    public class CueView : MonoBehaviour
    {
        [Tooltip("How far the butt is raised above horizontal (degrees).")]
        [Range(0f, 15f)] public float buttElevation = 4f;
        [Tooltip("Forward stroke duration (s) at full power; softer shots stroke slower.")]
        [Range(0.02f, 0.5f)] public float strokeSeconds = 0.07f;
        [Tooltip("Follow-through after contact (s) before the cue is put away.")]
        [Range(0f, 1f)] public float followThroughSeconds = 0.22f;
        [Tooltip("Optional: replaces the 3D cue with a flat sprite (pivot should be at the tip end).")]
        public Sprite cueSprite;

        // Overlay draw order (same band as table spots/markers).
        public const int AimOrder = 5;
        public const int CueOrder = 10;

        Transform cue;          // rotated about the cue ball
        Transform stickPivot;   // lifts the butt end above the table
        Renderer stickRenderer;
        Transform cueShadow;    // soft contact shadow thrown by the pulled-back stick
        SpriteRenderer cueShadowRenderer;
        CueModel.Palette palette = CueModel.Palette.Default;
        LineRenderer aimLine;
        SpriteRenderer ghostBall;
        Material cueMaterial;
        Texture2D cueTexture;
        Mesh cueMesh;
        SpriteRenderer crystal;
        SpriteRenderer aura;
        Color auraColor;
        float cueLength;
        float overlayHeight;
        float stickHeight;
        float ballRadius;
        bool built;

        bool striking;
        float strikeTime;
        float strikeFrom;
        float strikeDuration;
        Vector2 strikeBall;
        Vector2 strikeDir;
        System.Action onContact;
        bool contactFired;

        /// <summary>True while the forward stroke plays, ball contact through follow-through.</summary>
        public bool IsStriking => striking;

        /// <summary>The stick renderer (3D mesh or flat sprite).</summary>
        public Renderer StickRenderer => stickRenderer;

        public bool IsShowing => built && cue.gameObject.activeSelf;
        public bool IsBuilt => built;

        /// <summary>The transform rotated about the cue ball.</summary>
        public Transform CuePivot => cue;

        /// <summary>
        /// Runs once: later calls are ignored, so settings changed after the first Build never
        /// reach the cue. It builds the hierarchy Cue (rotated) → Tilt (butt lift) → Stick.
        /// </summary>
        public void Build(PoolSettings s)
        {
            if (built) return;
            built = true;
            ballRadius = s.ballRadius;
            // Example: ballRadius 0.028 and railHeight 0.04 give max(0.056, 0.04) + 0.01 = 0.066,
            // so the overlay sits at z = -0.066.
            overlayHeight = Mathf.Max(2f * s.ballRadius, s.railHeight) + 0.01f; // above balls and rails
            cueLength = s.cueLength;
            cue = new GameObject("Cue").transform;
            cue.SetParent(transform, false);
            stickPivot = new GameObject("Tilt").transform;
            stickPivot.SetParent(cue, false);
            stickHeight = s.ballRadius * 1.6f; // roughly mid-height of the 3D stick; keeps the contact shadow consistent

            if (cueSprite)
            {
                var r = PlaceholderSprites.CreateRenderer("Stick", stickPivot, cueSprite, s.cueColor, CueOrder);
                r.transform.localPosition = new Vector3(-s.cueLength * 0.5f, 0f, 0f);
                // Stretches the sprite to the cue length and to the mean of the tip and butt
                // widths.
                r.transform.localScale = new Vector3(s.cueLength, (s.cueTipWidth + s.cueButtWidth) * 0.5f, 1f);
                stickRenderer = r;
            }
            else
            {
                // A procedural cue model, rendered lit with a generated texture.
                var body = new GameObject("Stick");
                body.transform.SetParent(stickPivot, false);
                cueMesh = CueModel.BuildMesh(s.cueLength, s.cueTipWidth * 0.5f, s.cueButtWidth * 0.5f);
                body.AddComponent<MeshFilter>().sharedMesh = cueMesh;
                var mr = body.AddComponent<MeshRenderer>();
                cueTexture = CueModel.BuildTexture();
                cueMaterial = PoolMaterials.Opaque(s.cueMaterial, 0.55f);
                cueMaterial.mainTexture = cueTexture; // full texture tint (alpha already baked into the image)
                cueMaterial.color = Color.white;
                mr.sharedMaterial = cueMaterial;
                // The mesh casts and receives no shadows; contact shading comes from a
                // sprite shadow below.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                stickRenderer = mr;
            }
            // Contact shadow cast by the (pulled-back) stick: a soft dark sprite on the
            // table under where the stick crosses it.
            cueShadow = new GameObject("CueShadow").transform;
            cueShadow.SetParent(transform, false);
            cueShadowRenderer = PlaceholderSprites.CreateRenderer("Stick",
                cueShadow, PlaceholderSprites.SoftDisc, Color.black, -6);
            cueShadowRenderer.transform.localPosition = new Vector3(-s.cueLength * 0.5f, 0f, 0f);
            cueShadowRenderer.transform.localScale = new Vector3(s.cueLength * 1.05f,
                (s.cueTipWidth + s.cueButtWidth) * 1.6f, 1f);

            var lineObj = new GameObject("AimLine");
            lineObj.transform.SetParent(transform, false);
            aimLine = lineObj.AddComponent<LineRenderer>();
            aimLine.useWorldSpace = false;
            aimLine.positionCount = 2;
            aimLine.widthMultiplier = s.ballRadius * 0.12f;
            aimLine.numCapVertices = 2;
            aimLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            aimLine.receiveShadows = false;
            aimLine.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.DontSave };
            aimLine.startColor = aimLine.endColor = s.aimLineColor;
            aimLine.sortingOrder = AimOrder;

            ghostBall = PlaceholderSprites.CreateRenderer("GhostBall", transform,
                PlaceholderSprites.Ring, s.aimLineColor, AimOrder);
            ghostBall.transform.localScale = Vector3.one * (s.ballRadius * 2f);

            // Everything starts hidden until Show or Strike places the cue.
            HideNow();
        }

        void OnDestroy()
        {
            // Only the generated mesh, texture and material are owned here. The sprite cue leaves
            // all three null, and the null check skips them.
            foreach (Object o in new Object[] { cueMaterial, cueTexture, cueMesh })
                if (o) DestroySafe(o);
        }

        // ----- colored-cue model: soft emission aura + crown crystal ---------------
        public CueModel.Palette CurrentPalette => palette;

        /// <summary>The optional crown crystal renderer (null unless a wizard-type palette).</summary>
        public SpriteRenderer Crystal => crystal;

        /// <summary>The soft emission aura renderer (null until first used); enabled only when overdrawn.</summary>
        public SpriteRenderer Aura => aura && aura.enabled ? aura : null;

        /// <summary>
        /// Overdraw a cosmetic emission aura around the stick (a transparent color
        /// hides it).
        /// </summary>
        public void SetAura(Color color)
        {
            // Calls before Build are ignored. The aura is created on the first call, even when
            // that call hides it.
            if (!built || !stickPivot) return;
            if (!aura)
            {
                aura = PlaceholderSprites.CreateRenderer("Aura", stickPivot,
                    PlaceholderSprites.SoftDisc, Color.clear, CueOrder);
                aura.transform.localPosition = new Vector3(-cueLength * 0.5f, 0f, 0.004f);
                aura.transform.localScale = new Vector3(cueLength * 1.08f, ballRadius * 1.6f, 1f);
            }
            auraColor = color;
            // Any alpha at or below 0.001 counts as transparent and disables the aura.
            aura.enabled = color.a > 0.001f;
        }

        void LateUpdate()
        {
            if (aura && aura.enabled)
            {
                // Alpha pulses between 70% and 100% of the set color. Unscaled time keeps it
                // animating while the game is paused.
                float pulse = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 6f);
                Color c = auraColor;
                c.a *= pulse;
                aura.color = c;
            }
            if (crystal && crystal.enabled)
                crystal.transform.localRotation =
                    Quaternion.Euler(0f, 0f, Time.unscaledTime * 40f);
        }

        /// <summary>Rearm the cue with the equipped palette (texture + crown). No-op when unchanged.</summary>
        public void SetPalette(CueModel.Palette p)
        {
            // Only the procedural cue has a material to retexture, so sprite cues keep their look.
            // An unchanged palette rebuilds nothing.
            if (!built || cueSprite || !cueMaterial || palette.SameAs(p)) return;
            palette = p;
            var old = cueTexture;
            cueTexture = CueModel.BuildTexture(p);
            cueMaterial.mainTexture = cueTexture; // full tint (alpha baked into the image)
            // The old texture is destroyed only after the material points at the new one.
            if (old) DestroySafe(old);
            bool wizard = p.Style == CueStyle.WizardStaff;
            // The crystal is created on the first wizard palette and then kept; later palettes
            // only toggle it.
            if (wizard && !crystal)
            {
                crystal = PlaceholderSprites.CreateRenderer("Crystal", stickPivot,
                    CueModel.CrystalSprite, Color.white, CueOrder + 1);
                // Sits past the butt end: one cue length plus 0.7 ball radii behind the pivot.
                crystal.transform.localPosition = new Vector3(-cueLength - ballRadius * 0.7f, 0f, -0.002f);
                crystal.transform.localScale = Vector3.one * (ballRadius * 2.1f);
            }
            if (crystal) crystal.enabled = wizard;
        }

        // ----- aiming guide ---------------------------------------------------------

        public void Show(Vector2 cueBall, Vector2 direction, float ballRadius,
                         float pullBack, Vector2 contact, bool showGhost, bool drawAimGuide = true)
        {
            // Ignored during a strike, so aiming input cannot override the stroke animation.
            if (!built || striking) return;
            PlaceCue(cueBall, direction, pullBack);
            float z = -overlayHeight;
            aimLine.SetPosition(0, new Vector3(cueBall.x, cueBall.y, z));
            aimLine.SetPosition(1, new Vector3(contact.x, contact.y, z));
            // The line and ghost ball are still positioned when hidden, so re-enabling them needs
            // no new Show.
            aimLine.enabled = drawAimGuide && !SuppressAimAids;
            ghostBall.transform.localPosition = new Vector3(contact.x, contact.y, z);
            ghostBall.gameObject.SetActive(showGhost && drawAimGuide && !SuppressAimAids);
        }

        /// <summary>Replay / review mode: show only the stick, no aiming guide.</summary>
        public bool SuppressAimAids { get; set; }

        /// <summary>
        /// Animates the stick driving through to the cue ball over a short stroke
        /// (scaled by shot power), then a brief follow-through. <paramref name="contact"/>
        /// fires exactly once, at the moment the cue tip meets the ball.
        /// </summary>
        public void Strike(Vector2 cueBall, Vector2 direction, float pullBack, float power, System.Action contact)
        {
            // Without a built cue there is nothing to animate, so the contact callback runs at
            // once and the shot still happens.
            if (!built) { contact?.Invoke(); return; }
            striking = true;
            contactFired = false;
            onContact = contact;
            strikeBall = cueBall;
            strikeDir = direction.normalized;
            strikeFrom = pullBack;
            strikeTime = 0f;
            // At strokeSeconds 0.07: full power takes 0.07 s, power 0.5 takes 0.112 s, and zero
            // power takes 0.154 s.
            strikeDuration = strokeSeconds * Mathf.Lerp(2.2f, 1f, Mathf.Clamp01(power));
            aimLine.enabled = false;
            ghostBall.gameObject.SetActive(false);
            PlaceCue(cueBall, strikeDir, pullBack);
        }

        void Update()
        {
            if (!striking) return;
            // Scaled time: the stroke slows with timeScale and stalls at timeScale 0.
            strikeTime += Time.deltaTime;
            // PlaceCue stands the cue off by 1.3 radii plus pullBack. A pullBack of -0.3 radii
            // leaves it exactly 1.0 radius from the center, on the ball's surface.
            float contact = -0.3f * ballRadius;
            float d;
            if (strikeTime < strikeDuration)
            {
                // Forward stroke: ease-in (accelerates like a real stoke hitting the ball).
                float t = strikeTime / strikeDuration;
                // Quadratic ease-in: the stick covers a quarter of the distance in the first half
                // of the stroke.
                d = Mathf.Lerp(strikeFrom, contact, t * t);
            }
            else
            {
                // This is reached on every frame of the follow-through; FireContact's flag keeps
                // the callback to one call.
                FireContact();
                // Follow-through: stick carried slightly past the cue ball, then eased out.
                float t = Mathf.Clamp01((strikeTime - strikeDuration)
                    / Mathf.Max(followThroughSeconds, 0.001f));
                // The follow-through ends 0.9 radii inside the standoff, 0.4 radii from the ball's
                // center.
                d = contact - 0.6f * ballRadius * Mathf.Sin(t * Mathf.PI * 0.5f);
                if (t >= 1f)
                {
                    striking = false;
                    HideNow();
                    return;
                }
            }
            PlaceCue(strikeBall, strikeDir, d);
        }

        void FireContact()
        {
            if (contactFired) return;
            contactFired = true;
            // The callback is cleared before it runs, so a re-entrant Strike or a second trigger
            // cannot fire it twice.
            var cb = onContact;
            onContact = null;
            cb?.Invoke();
        }

        void PlaceCue(Vector2 cueBall, Vector2 direction, float pullBack)
        {
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // 1.3 radii of standoff plus pullBack, measured back along the aim direction.
            Vector2 pos = cueBall - direction * (ballRadius * 1.3f + pullBack);
            cue.localPosition = new Vector3(pos.x, pos.y, -overlayHeight);
            cue.localRotation = Quaternion.Euler(0f, 0f, angle);
            // The butt rises above horizontal; the tip stays on the aim line (sprite cues skip the
            // tilt because their sprite would leave a gap between tip and ball).
            stickPivot.localRotation = Quaternion.Euler(0f,
                cueSprite ? 0f : -buttElevation, 0f);
            cue.gameObject.SetActive(true);
            // Contact shadow: the ball's shadow offset sets the light depth (the stick is
            // above the ball) and the aim direction sets the cast side.
            cueShadow.gameObject.SetActive(true);
            // The ball shadow offset is scaled by the stick's height, so the stick shadow falls
            // further out than a ball's.
            Vector2 posXY = pos + TableLighting.ShadowOffset * stickHeight;
            cueShadow.localPosition = new Vector3(posXY.x, posXY.y, -0.0004f);
            cueShadow.localRotation = cue.localRotation;
            // A 0.2 alpha floor keeps the stick shadow visible when table shadows are faint.
            cueShadowRenderer.color = new Color(0f, 0f, 0f,
                Mathf.Max(0.2f, TableLighting.SpriteShadowOpacity * 0.8f));
        }

        public void Hide()
        {
            // Ignored during a strike; Update hides the cue once the follow-through ends.
            if (!built || striking) return;
            HideNow();
        }

        void HideNow()
        {
            cue.gameObject.SetActive(false);
            cueShadow.gameObject.SetActive(false);
            aimLine.enabled = false;
            ghostBall.gameObject.SetActive(false);
        }

        static void DestroySafe(Object o)
        {
            // Object.Destroy is not allowed outside play mode, so the editor path destroys
            // immediately.
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }
    }
}
