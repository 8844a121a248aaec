using UnityEngine;
using UnityEngine.Rendering;

namespace ElteRel.Game
{
    /// <summary>
    /// Table lighting: one directional key light with a readable sprite shadow, a flat
    /// ambient color, and a cube map of a dim room around the light.
    ///
    /// Balls are shaded per-pixel, so the highlight follows the reflection of the lamp
    /// across the ball while it rolls and turns. A diffuse light probe cannot do that: a
    /// probe is a flat light on every surface, so there is no moving dot.
    ///
    /// Everything that must agree, the key light, ball shaders, sprite shadows, ambient
    /// and that cube map, is derived from the same azimuth/elevation, which is what keeps
    /// shadows consistent. The cube map is also what the cloth's reflection probes sample,
    /// so the felt shows reflections of the lamp and the room.
    ///
    /// Attach to the table root (a child of PoolGameManager keeps world positions intact).
    /// </summary>
    [DisallowMultipleComponent]
    public class TableLighting : MonoBehaviour
    {
        [Header("Key light")]
        [Tooltip("Direction the light comes FROM, in degrees on the table plane: " +
                 "0 = right (+x), 90 = top (+y). 125 = top-left.")]
        [Range(0f, 360f)] public float azimuth = 125f;
        [Tooltip("Height of the light above the felt in degrees: 90 = straight overhead. " +
                 "Lower = longer shadows.")]
        [Range(30f, 90f)] public float elevation = 54f;
        public Color lightColor = new Color(1f, 0.97f, 0.9f);
        [Range(0f, 3f)] public float intensity = 0.9f;

        [Header("Shadows")]
        public LightShadows shadows = LightShadows.Soft;
        [Tooltip("0 = invisible, 1 = black. Keep it soft so ball numbers stay readable in shadow.")]
        [Range(0f, 1f)] public float shadowStrength = 0.72f;
        public LightShadowResolution shadowResolution = LightShadowResolution.FromQualitySettings;
        [Range(0f, 2f)] public float shadowBias = 0.02f;
        [Range(0f, 3f)] public float shadowNormalBias = 0.15f;
        [Tooltip("Opacity of the soft sprite shadows under the balls and the cue. They are " +
                 "the shadows people see: the real-time ones (phones: small and hard) only " +
                 "add a little.")]
        [Range(0f, 1f)] public float spriteShadowOpacity = 0.55f;

        [Header("Ambient + reflections")]
        [Tooltip("Flat fill light on every surface (lights the shadowed side of the balls).")]
        public Color ambientColor = new Color(0.36f, 0.36f, 0.39f);
        [Range(0f, 2f)] public float reflectionIntensity = 1f;
        [Tooltip("Brightness of the lamp the balls reflect (sits in the key light's direction).")]
        [Range(0f, 20f)] public float lampBrightness = 8f;
        [Tooltip("Brightness of the dim room around the lamp.")]
        [Range(0f, 1f)] public float roomBrightness = 0.12f;

        [Tooltip("Frame of reference for the light directions (the table origin). Defaults to the parent transform.")]
        public PoolGameManager game;
        [Tooltip("The key light. Created as a child if empty.")]
        public Light keyLight;

        /// <summary>Direction of cast shadows on the table plane (toward the shadow casters).
        /// TableView and PoolBall build their soft shadow sprites from it.</summary>
        public static Vector2 ShadowOffset { get; private set; } = HorizontalShadowOffset(125f, 62f);
        /// <summary>Whether real-time shadows are cast this session (for the sprite shadows).</summary>
        public static bool RealtimeShadows { get; private set; }
        /// <summary>
        /// Used until the first Apply copies spriteShadowOpacity here.
        /// </summary>
        public static float SpriteShadowOpacity { get; private set; } = 0.4f;

        private Cubemap environment;

        private void Awake() => Apply();

        private void OnValidate()
        {
            // Only in play mode, so inspector edits relight live without creating lights or cube
            // maps in edit mode.
            if (Application.isPlaying && isActiveAndEnabled) Apply();
        }

        private void OnDestroy()
        {
            // The cube map is created at runtime with DontSave, so nothing else destroys it.
            if (environment) DestroySafe(environment);
        }

        public void Apply()
        {
            // With neither a game nor a parent, table space is taken as world space.
            var frame = game ? game.transform : transform.parent;
            var toLightLocal = DirectionToLight(azimuth, elevation);
            // The key light direction is given in table space; the frame of reference says
            // where the table now points. Everything lit (ball shader, ambient, cube map)
            // sees the same direction.
            Vector3 toLight = frame ? frame.TransformDirection(toLightLocal) : toLightLocal;
            Vector3 up = frame ? frame.up : Vector3.up;

            if (!keyLight)
            {
                keyLight = new GameObject("Key Light").AddComponent<Light>();
                keyLight.transform.SetParent(transform, false);
            }
            keyLight.type = LightType.Directional;
            // The light's forward must point from the lamp toward the table, the opposite of
            // toLight.
            keyLight.transform.rotation = Quaternion.LookRotation(-toLight, up);
            keyLight.color = lightColor;
            keyLight.intensity = intensity;
            keyLight.renderMode = LightRenderMode.ForcePixel; // it is the sun: every object is lit
            keyLight.shadows = shadows;
            keyLight.shadowStrength = shadowStrength;
            keyLight.shadowResolution = shadowResolution;
            keyLight.shadowBias = shadowBias;
            keyLight.shadowNormalBias = shadowNormalBias;
            // RenderSettings.sun must be this light so everything keyed to the sun follows the
            // same direction.
            RenderSettings.sun = keyLight;

            // Ambient = flat fill only. No ambient probe: it would add a second, wrong
            // specular term on top of the ball shader's moving reflection.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambientColor;
            // A new SphericalHarmonicsL2 is all zero, so after adding the flat color the probe has
            // no directional term.
            var zero = new SphericalHarmonicsL2();
            zero.AddAmbientLight(ambientColor);
            RenderSettings.ambientProbe = zero;

            // Cube map centered on the table: the felt's reflection probes sample it,
            // so whatever the cloth reflects is this room.
            if (environment) DestroySafe(environment);
            // The table's up is its -z axis, so the room's "above" is -forward.
            environment = BuildEnvironment(toLight, frame ? -frame.forward : Vector3.back);
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = environment;
            RenderSettings.reflectionIntensity = reflectionIntensity;

            ShadowOffset = HorizontalShadowOffset(azimuth, elevation);
            // Real-time shadows need both the light's setting and the quality level to allow them.
            RealtimeShadows = shadows != LightShadows.None && QualitySettings.shadows != ShadowQuality.Disable;
            SpriteShadowOpacity = spriteShadowOpacity;
        }

        /// <summary>Unit vector toward the light in table space (+x right, +y along the felt, -z up).</summary>
        public static Vector3 DirectionToLight(float azimuthDeg, float elevationDeg)
        {
            // Example: azimuth 125, elevation 54 gives roughly (-0.337, 0.482, -0.809). The z is
            // negative because -z is up.
            float az = azimuthDeg * Mathf.Deg2Rad, el = elevationDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(el) * Mathf.Cos(az), Mathf.Cos(el) * Mathf.Sin(az),
                               -Mathf.Sin(el));
        }

        /// <summary>Horizontal shadow offset per unit of height: points away from the
        /// light, zero at/near 90 degrees.</summary>
        private static Vector2 HorizontalShadowOffset(float azimuthDeg, float elevationDeg)
        {
            float az = azimuthDeg * Mathf.Deg2Rad;
            // The 1° floor keeps tan above zero. Near 90° tan blows up, and past 1e4 the offset is
            // forced to zero. Example: elevation 45 gives tan 1, so the shadow shifts one unit per
            // unit of height. At 54° it shifts about 0.73.
            float tan = Mathf.Tan(Mathf.Clamp(elevationDeg, 1f, 90f) * Mathf.Deg2Rad);
            return tan > 1e4f ? Vector2.zero : -new Vector2(Mathf.Cos(az), Mathf.Sin(az)) / tan;
        }

        /// <summary>The "room": a dim interior with a smooth highlight in the key light's
        /// direction. The highlight travels across the ball surface as the ball rolls and
        /// turns, because the ball shader shades per pixel instead of using a baked probe.</summary>
        private Cubemap BuildEnvironment(Vector3 toLight, Vector3 up)
        {
            // Faces are 64 px with a mip chain, so rough surfaces get blurred mips.
            const int size = 64;
            var cube = new Cubemap(size, TextureFormat.RGBAHalf, true)
            {
                name = "TableEnvironment", hideFlags = HideFlags.DontSave,
            };
            var pixels = new Color[size * size];
            const float lobeHalf = 5f * Mathf.Deg2Rad; // the lamp reads brightest head-on
            const float rimHalf = 13f * Mathf.Deg2Rad; // rim reads dim, never dark
            // The test compares dot products, so the angles become cosines. cos 13° < cos 5°, so
            // the ramp runs from 0 at the rim to 1 head-on.
            float covRim = Mathf.Cos(rimHalf), covLobe = Mathf.Cos(lobeHalf);
            for (int face = 0; face < 6; face++)
            {
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        var dir = CubeDirection((CubemapFace)face, x, y, size);
                        // interior: darker below, brighter above
                        float h = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.3f, 1f, Vector3.Dot(dir, up)));
                        Color c = Color.white * (roomBrightness * (0.25f + 0.75f * h));
                        // the lamp, rim to head-on
                        float lamp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(covRim, covLobe, Vector3.Dot(dir, toLight)));
                        c += lightColor * (lamp * lampBrightness);
                        // Scaling lightColor multiplies its alpha too, so alpha is reset to 1.
                        c.a = 1f;
                        // The buffer is shared across faces; every entry is overwritten for each
                        // face.
                        pixels[y * size + x] = c;
                    }
                cube.SetPixels(pixels, (CubemapFace)face);
            }
            // Dropping the CPU copy saves memory, but SetPixels no longer works afterwards, so
            // changes rebuild the cube map.
            cube.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return cube;
        }

        /// <summary>Unit direction of a cube map pixel, per the Unity cube map convention
        /// (https://docs.unity3d.com/Manual/CubemapsOnOtherPlatforms.html).</summary>
        private static Vector3 CubeDirection(CubemapFace face, int x, int y, int size)
        {
            // Samples pixel centers, so u and v stay strictly inside (-1, 1). v is flipped so row
            // 0 is the top edge.
            float u = (x + 0.5f) / size * 2f - 1f;
            float v = 1f - (y + 0.5f) / size * 2f;
            switch (face)
            {
                case CubemapFace.PositiveX: return new Vector3(1f, v, -u).normalized;
                case CubemapFace.NegativeX: return new Vector3(-1f, v, u).normalized;
                case CubemapFace.PositiveY: return new Vector3(u, 1f, -v).normalized;
                case CubemapFace.NegativeY: return new Vector3(u, -1f, v).normalized;
                case CubemapFace.PositiveZ: return new Vector3(u, v, 1f).normalized;
                default: return new Vector3(-u, v, -1f).normalized;
            }
        }

        private static void DestroySafe(Object o)
        {
            // Destroy is only allowed in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }
    }
}
