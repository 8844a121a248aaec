/*
 * Builds, once, a still miniature pool table under this object's transform. It uses the game's
 * table helpers for the cloth, cushion, rail, racked balls and cue, then adds lights and fog and
 * frames the view camera on it. Build runs from Awake and is guarded by a flag, and it creates
 * default settings and takes the main camera when none are assigned. Table space puts the cloth
 * top at z = 0 with negative z above it, and the camera's up vector follows that. Each frame,
 * Update sways the camera a little around its target, while OnDestroy frees the three textures
 * that were created.
 */
using UnityEngine;
using UnityEngine.UI;
using ElteRel.Core;
using ElteRel.Game;

namespace ElteRel.UI
{
    /// <summary>
    /// The main menu's live backdrop: a miniature table — felt, cushion, wooden rail, a racked
    /// triangle beside a waiting cue ball and a cue — seen through a camera that sways lazily
    /// around its target, behind darkening overlays and the menu column. It builds the pieces
    /// with the game's own table code but runs no physics, input or shots.
    /// </summary>
    public class MenuBackdrop : MonoBehaviour
    {
        public PoolSettings settings;
        public Camera viewCamera;

        [Tooltip("Full-screen image darkened towards the left, behind the menu column.")]
        public RawImage leftShade;
        [Tooltip("Full-screen image darkened towards the edges.")]
        public RawImage vignette;

        [Header("Composition (table space, metres)")]
        public Vector2 rackApex = new Vector2(0.20f, 0.28f);
        public Vector2 cueBall = new Vector2(-0.16f, -0.08f);
        /// <summary>
        /// Y of the cushion's inner edge; the cloth runs 2 m down from here and the cushion and
        /// rail extend beyond it.
        /// </summary>
        public float railY = 0.78f;
        /// <summary>
        /// Negative z lies above the cloth. SetUpCamera turns this point, relative to the target,
        /// into the sway radius.
        /// </summary>
        public Vector3 cameraPosition = new Vector3(-0.42f, -0.62f, -0.3f);
        public Vector3 cameraTarget = new Vector3(0.02f, 0.3f, 0f);
        [Range(10f, 80f)] public float fieldOfView = 38f;

        [Header("Light and mood")]
        public Color backgroundColor = new Color(0.022f, 0.022f, 0.026f);
        public Color lampColor = new Color(1f, 0.89f, 0.74f);
        [Range(0f, 8f)] public float lampIntensity = 3f;
        [Range(0f, 3f)] public float fogDensity = 0.35f;
        [Tooltip("Degrees the camera sways around its target (0 = still).")]
        [Range(0f, 5f)] public float drift = 1.2f;

        /// <summary>
        /// Camera position minus target, taken in SetUpCamera; Update rotates this vector each
        /// frame. It stays zero when there is no camera, in which case Update does nothing.
        /// </summary>
        private Vector3 baseOffset;
        private Texture2D shadeTexture, vignetteTexture, woodTexture;
        private bool built;

        private void Awake() => Build();

        /// <summary>
        /// A second call does nothing, so the table is never built twice.
        /// </summary>
        public void Build()
        {
            if (built) return;
            built = true;
            if (!settings)
            {
                settings = ScriptableObject.CreateInstance<PoolSettings>();
                settings.EnsureNativeDefaults(false);
            }
            if (!viewCamera) viewCamera = Camera.main;
            BuildCloth();
            BuildRail();
            BuildBalls();
            BuildCue();
            BuildLights();
            SetUpCamera();
            FillGradients();
        }

        private void OnDestroy()
        {
            foreach (var t in new Texture[] { shadeTexture, vignetteTexture, woodTexture })
                if (t) DestroySafe(t);
        }

        private static void DestroySafe(Object o)
        {
            // Destroy is not allowed outside play mode, so edit-mode cleanup destroys immediately.
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }

        private void Update()
        {
            if (!viewCamera || drift <= 0f) return;
            // Unscaled time keeps the sway going when the time scale is 0.
            float ph = Time.unscaledTime;
            // Two slow sines at different rates: a swing around the table normal of up to drift
            // degrees, about 57 s per cycle, and a tilt of 0.4 × drift, about 90 s per cycle. With
            // drift 1.2 that is ±1.2° and ±0.48°.
            var q = Quaternion.AngleAxis(Mathf.Sin(ph * 0.11f) * drift, Vector3.back)
                  * Quaternion.AngleAxis(Mathf.Sin(ph * 0.07f) * drift * 0.4f, Vector3.right);
            viewCamera.transform.position = transform.TransformPoint(cameraTarget + q * baseOffset);
            // −forward is the up vector because the table's "up" is negative z.
            viewCamera.transform.LookAt(transform.TransformPoint(cameraTarget), -transform.forward);
        }

        // -- table pieces ---------------------------------------------------

        private void BuildCloth()
        {
            var mat = PoolMaterials.Opaque(settings.clothMaterial, 0.08f);
            mat.color = settings.clothColor;
            mat.mainTexture = TableTextures.FeltGrain;
            // Spans x −1.5 to 2.5 and y from −2 to railY; with railY 0.78 it is 2.78 m tall and
            // centred at −0.61. The 1 cm slab sits behind z = 0, so its top face is the cloth
            // plane. The felt tiles every 8 cm, which gives 50 × 34.75 repeats.
            var area = new Vector2(4f, railY + 2f);
            mat.mainTextureScale = area / 0.08f;
            var cloth = Box("Cloth", new Vector3(0.5f, (railY - 2f) * 0.5f, 0.005f),
                            new Vector3(area.x, area.y, 0.01f), mat);
            cloth.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void BuildRail()
        {
            float r = settings.ballRadius;
            float cw = settings.cushionWidth;
            // The cushion stands 1.25 ball radii above the cloth and fills y from railY to railY +
            // cushionWidth.
            float ch = r * 1.25f;
            var cushionMat = PoolMaterials.Opaque(settings.clothMaterial, 0.08f);
            cushionMat.color = settings.clothColor * 0.85f;
            cushionMat.mainTexture = TableTextures.FeltGrain;
            Box("Cushion", new Vector3(0.5f, railY + cw * 0.5f, -ch * 0.5f),
                new Vector3(4f, cw, ch), cushionMat);

            var woodMat = PoolMaterials.Opaque(settings.railMaterial, 0.45f);
            woodMat.color = Color.white;
            woodMat.mainTexture = woodTexture = WoodTexture(settings.railColor);
            // The rail is at least a little deeper than the cushion.
            float depth = Mathf.Max(settings.railHeight, ch + 0.006f);
            float front = settings.railWidth;
            // The wooden rail lies directly beyond the cushion, from railY + cushionWidth out to
            // railWidth further.
            Box("Rail", new Vector3(0.5f, railY + cw + front * 0.5f, -depth * 0.5f),
                new Vector3(4f, front, depth), woodMat);

            var inlayMat = PoolMaterials.Opaque(settings.ballMaterial, 0.8f);
            inlayMat.color = new Color(0.93f, 0.91f, 0.86f);
            // Eleven sights, i from −4 to 6, placed from x = −1.27 to 1.905.
            for (int i = -4; i <= 6; i++) // sights every 31.75 cm along the rail
            {
                // Placed 1 mm above the rail's top face so they do not flicker against it; the 45°
                // turn below makes each square a diamond.
                var s = Box("Sight", new Vector3(i * 0.3175f, railY + cw + front * 0.5f, -depth - 0.001f),
                            new Vector3(0.016f, 0.016f, 0.002f), inlayMat);
                s.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                s.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        private void BuildBalls()
        {
            float r = settings.ballRadius;
            // Any order that isn't exactly 15 entries long is replaced by the catalogue default.
            var order = settings.rackOrder != null && settings.rackOrder.Length == 15
                ? settings.rackOrder : BallCatalog.DefaultRackOrder();
            // across is perpendicular to away. rowStep, r√3, is the row spacing of touching balls
            // and ballStep is one diameter. col − row/2 centres each row on the axis, so row 2
            // sits at −1, 0 and +1 steps. k runs 0 to 14 with order[0] at the apex.
            var away = (rackApex - cueBall).normalized;
            var across = new Vector2(-away.y, away.x);
            float rowStep = r * Mathf.Sqrt(3f) + 0.0004f; // a hair of gap so the balls never render as one blur
            float ballStep = 2f * r + 0.0004f;
            int k = 0;
            for (int row = 0; row < 5; row++)
                for (int col = 0; col <= row; col++)
                    AddBall(order[k++], rackApex + away * (rowStep * row) + across * (ballStep * (col - row * 0.5f)));
            AddBall(0, cueBall);
        }

        private void AddBall(int number, Vector2 at)
        {
            var go = new GameObject(number == 0 ? "CueBall" : $"Ball_{number}");
            go.transform.SetParent(transform, false);
            // The centre sits one radius above the cloth plane, so the ball rests on it.
            go.transform.localPosition = new Vector3(at.x, at.y, -settings.ballRadius);
            var view = go.AddComponent<BallView>();
            view.Setup(number, settings.ballRadius, settings.ColorOf(number), settings.ballMaterial,
                       settings.contactShadowOpacity);
        }

        private void BuildCue()
        {
            float r = settings.ballRadius;
            var go = new GameObject("Cue");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = CueModel.BuildMesh(settings.cueLength,
                settings.cueTipWidth * 0.5f, settings.cueButtWidth * 0.5f);
            var mr = go.AddComponent<MeshRenderer>();
            var mat = PoolMaterials.Opaque(settings.cueMaterial, 0.55f);
            mat.mainTexture = CueModel.BuildTexture();
            mat.color = Color.white;
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // Lying in its shot direction (towards the rack), tip at the cue ball.
            var dir = ((Vector2)(Quaternion.Euler(0f, 0f, 1.5f) * (Vector3)(rackApex - cueBall)).normalized);
            var centre = cueBall - dir * (r * 1.6f);
            go.transform.localPosition = new Vector3(centre.x, centre.y, -r * 1.05f);
            // Turns the cue's local x axis onto dir in the table plane, then tilts it 5° about its
            // own y axis.
            go.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg)
                                       * Quaternion.Euler(0f, -5f, 0f);
        }

        private void BuildLights()
        {
            var lighting = new GameObject("Lighting").AddComponent<TableLighting>();
            lighting.transform.SetParent(transform, false);
            lighting.azimuth = 100f;
            lighting.elevation = 68f;
            lighting.intensity = 0.32f;
            lighting.ambientColor = new Color(0.16f, 0.16f, 0.175f);
            lighting.lampBrightness = 7f;
            lighting.roomBrightness = 0.04f;
            // Apply runs after every field is set, so it lights with these values.
            lighting.Apply();

            // A spot 1.15 m above the point 55% of the way from the cue ball to the rack; looking
            // along +z aims it down into the cloth.
            var cat = new GameObject("Lamp").AddComponent<Light>();
            cat.transform.SetParent(transform, false);
            var lampAt = Vector2.Lerp(cueBall, rackApex, 0.55f);
            cat.transform.localPosition = new Vector3(lampAt.x, lampAt.y, -1.15f);
            cat.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            cat.type = LightType.Spot;
            cat.spotAngle = 88f;
            cat.innerSpotAngle = 30f;
            cat.range = 3.5f;
            cat.color = lampColor;
            cat.intensity = lampIntensity;
            cat.shadows = LightShadows.Soft;
            cat.shadowStrength = 0.75f;
            cat.renderMode = LightRenderMode.ForcePixel;

            // These are scene-wide render settings; fog is switched off when the density is 0.
            RenderSettings.fog = fogDensity > 0f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = backgroundColor;
            RenderSettings.fogDensity = fogDensity;
        }

        private void SetUpCamera()
        {
            // With no camera, no framing happens and baseOffset stays zero.
            if (!viewCamera) return;
            viewCamera.orthographic = false;
            viewCamera.fieldOfView = fieldOfView;
            viewCamera.nearClipPlane = 0.02f;
            viewCamera.farClipPlane = 20f;
            viewCamera.clearFlags = CameraClearFlags.SolidColor;
            viewCamera.backgroundColor = backgroundColor;
            // Taken before the camera moves, so Update rotates the same offset SetUpCamera started
            // from.
            baseOffset = cameraPosition - cameraTarget;
            viewCamera.transform.position = transform.TransformPoint(cameraPosition);
            viewCamera.transform.LookAt(transform.TransformPoint(cameraTarget), -transform.forward);
        }

        private MeshRenderer Box(string name, Vector3 centre, Vector3 size, Material material)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            var col = go.GetComponent<Collider>();
            // The primitive's collider is removed, since the backdrop runs no physics.
            if (col) DestroySafe(col);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = centre;
            go.transform.localScale = size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.receiveShadows = true;
            return mr;
        }

        private static Texture2D WoodTexture(Color color)
        {
            // The result is kept in woodTexture so OnDestroy can free it.
            return TableTextures.WoodStrip(color, 1024, 64, 4f, 0.12f);
        }

        private void FillGradients()
        {
            // Behind the menu column: solid over the left third, fading out towards the
            // middle — the menu always sits on near-black.
            if (leftShade)
            {
                // Full 0.94 alpha up to u = 0.28, none past u = 0.66, with a smooth fade between;
                // at u = 0.47 the alpha is 0.47. The texture is only 4 rows high because it varies
                // horizontally.
                shadeTexture = Gradient("MenuShade", 256, 4, (u, v) =>
                {
                    float t = 1f - Smooth(0.28f, 0.66f, u);
                    return 0.94f * t;
                });
                leftShade.texture = shadeTexture;
                // The pixels are white, so this colour alone sets the shade's tint.
                leftShade.color = backgroundColor;
            }
            // Around the whole screen: darkens towards the edges.
            if (vignette)
            {
                vignetteTexture = Gradient("MenuVignette", 128, 72, (u, v) =>
                {
                    // Distance from the centre, scaled by 1.6: 0 at the centre gives no darkening.
                    // The middle of an edge, at 0.8, gives about 0.33, and the corners, near 1.13,
                    // come close to the full 0.65.
                    float dx = (u - 0.5f) * 1.6f, dy = (v - 0.5f) * 1.6f;
                    return 0.65f * Smooth(0.45f, 1.15f, Mathf.Sqrt(dx * dx + dy * dy));
                });
                vignette.texture = vignetteTexture;
                vignette.color = Color.black;
            }
        }

        private static Texture2D Gradient(string name, int w, int h, System.Func<float, float, float> alpha)
        {
            // DontSave keeps the generated texture out of saved scenes; Clamp stops the edges from
            // wrapping round.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
                name = name,
            };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(alpha((x + 0.5f) / w, (y + 0.5f) / h))));
            tex.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is dropped once the texture is uploaded.
            tex.Apply(false, true);
            return tex;
        }

        private static float Smooth(float edge0, float edge1, float x)
        {
            // Hermite smoothstep: 0 at or below edge0, 1 at or above edge1, and 0.5 halfway
            // between.
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }
    }
}
