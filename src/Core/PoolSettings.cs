using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Core
{
    /// <summary>
    /// Every gameplay constant in one place. Simulation values default to the native
    /// library (<see cref="PoolPhysicsNative.DefaultParams"/>); visual values are
    /// editable placeholders.
    ///
    /// Create one: Project window > right-click > Create > ElteRel > Pool Settings.
    /// </summary>
    [CreateAssetMenu(menuName = "ElteRel/Pool Settings", fileName = "PoolSettings")]
    public class PoolSettings : ScriptableObject
    {
        /// <summary>
        /// EnsureNativeDefaults with force, and the context menu, overwrite both fields entirely.
        /// </summary>
        [Header("Native-backed (defaults come from the C++ library)")]
        public PoolTableConfig table;
        public PoolPhysicsParams physics;

        /// <summary>
        /// These flags are serialized with the asset, so defaults load once per asset rather than
        /// once per session.
        /// </summary>
        [SerializeField, HideInInspector] private bool nativeDefaultsLoaded;
        /// <summary>
        /// Version 2 means sliding, spin and cushion friction came from the current native
        /// defaults. MigratePhysics acts on anything lower.
        /// </summary>
        [SerializeField, HideInInspector] private int physicsApiVersion; // 0 = unset; 2 = current
        public bool NativeDefaultsLoaded { get { return nativeDefaultsLoaded; } }

        [Header("3D look")]
        [Tooltip("Template for every ball (Standard shader, Smoothness ~0.9). Each ball gets its own instance carrying its generated number/stripe texture. Empty = built-in default.")]
        public Material ballMaterial;
        [Tooltip("Felt material (Standard, low Smoothness). Tinted with clothColor. Empty = built-in default.")]
        public Material clothMaterial;
        [Tooltip("Rail + cushion material: Standard with Rendering Mode = Cutout. Its texture (generated) is transparent over the playing surface and pockets. Empty = built-in default.")]
        public Material railMaterial;
        [Tooltip("Cue stick material (Standard, Smoothness ~0.55); gets the generated cue texture. Empty = built-in default.")]
        public Material cueMaterial;

        /// <summary>
        /// Scales the pocket openings by <paramref name="scale"/>; <paramref name="mouthEase"/> and
        /// <paramref name="captureEase"/> widen the mouth and capture radii a little further.
        /// </summary>
        public static PoolTableConfig ScalePockets(PoolTableConfig t, float scale, float mouthEase = 1f, float captureEase = 1f)
        {
            // Example with the constants below: mouth radius is scaled by 1.4 × 1.06 = 1.484,
            // capture radius by 1.4 × 1.15 = 1.61, and offsets by 1.4 only.
            t.cornerPocketMouthRadius *= scale * mouthEase;
            t.cornerPocketCaptureRadius *= scale * captureEase;
            t.cornerPocketOffset *= scale;
            t.sidePocketMouthRadius *= scale * mouthEase;
            t.sidePocketCaptureRadius *= scale * captureEase;
            t.sidePocketOffset *= scale;
            return t;
        }

        public const float PocketScale = 1.40f;
        public const float PocketMouthEase = 1.06f;
        public const float PocketCaptureEase = 1.15f;

        /// <summary>Loads the table and physics defaults from the native library (once, or
        /// again when <paramref name="force"/> is set); returns false if the native library
        /// did not verify. Pocket radii are scaled up (see <see cref="PocketScale"/>).</summary>
        public bool EnsureNativeDefaults(bool force = false)
        {
            // An already-loaded asset only gets the migration check. It returns true without
            // verifying the native library.
            if (nativeDefaultsLoaded && !force)
            {
                MigratePhysics();
                return true;
            }
            if (!PoolPhysicsNative.TryVerify(out string problem))
            {
                // On failure the error is logged, and the existing table and physics stay
                // untouched.
                Debug.LogError(problem);
                return false;
            }
            // Scaling is applied to the fresh native table, never to the current one, so repeated
            // forced loads do not compound. Any hand edits are lost.
            table = ScalePockets(PoolPhysicsNative.DefaultTable(), PocketScale, PocketMouthEase, PocketCaptureEase);
            physics = PoolPhysicsNative.DefaultParams();
            nativeDefaultsLoaded = true;
            // Freshly loaded native params are already current, so no migration is needed
            // afterwards.
            physicsApiVersion = 2;
            return true;
        }

        /// <summary>
        /// One-time migration for assets saved with an older physics version: refreshes the
        /// sliding, spin and cushion friction from the native defaults once.
        /// Returns true when the values were refreshed.
        /// </summary>
        public bool MigratePhysics()
        {
            // An asset that never loaded defaults is not migrated; EnsureNativeDefaults loads the
            // full set for it instead.
            if (!nativeDefaultsLoaded || physicsApiVersion >= 2) return false;
            if (!PoolPhysicsNative.TryVerify(out string problem)) return false;
            PoolPhysicsParams native = PoolPhysicsNative.DefaultParams();
            if (physicsApiVersion < 2)
            {
                // Only these three fields are replaced. Other physics values a user tuned survive
                // the migration.
                physics.slidingFriction = native.slidingFriction;
                physics.spinFriction = native.spinFriction;
                physics.cushionFriction = native.cushionFriction;
            }
            // This is reached only after native verification, so a failed check leaves the version
            // unchanged and the migration retries on the next call.
            physicsApiVersion = 2;
            return true;
        }

        [ContextMenu("Reset table + physics to native defaults")]
        private void ResetNativeDefaults() { EnsureNativeDefaults(force: true); }

        /// <summary>Display colour for a ball number, with fallback.</summary>
        public Color ColorOf(int ballNumber)
        {
            // A null array or an out-of-range number yields magenta instead of throwing.
            if (ballColors == null || ballNumber < 0 || ballNumber >= ballColors.Length) return Color.magenta;
            return ballColors[ballNumber];
        }

        /// <summary>Mass used by the native solver for a ball (0 is the cue ball).</summary>
        public float MassOf(int ballNumber) { return ballNumber == 0 ? cueBallMass : ballMass; }

        // Balls -------------------------------------------------------------
        [Header("Balls")]
        [Tooltip("Ball radius in metres. 0.0441 (88 mm): about 1.55x the 57.15 mm regulation ball (0.028575) so the balls read well on a phone and a PC screen. The pockets are scaled with it (PocketScale) and made a little more forgiving.")]
        public float ballRadius = 0.0441f;
        [Tooltip("Object ball mass in kg.")]
        public float ballMass = 0.17f;
        [Tooltip("Cue ball mass in kg.")]
        public float cueBallMass = 0.17f;
        [Tooltip("Extra spacing between racked balls (m).")]
        public float rackGap = 0.0005f;
        /// <summary>
        /// Ball number for each rack slot, apex first, row by row.
        /// </summary>
        [Tooltip("Ball number for each rack slot, apex first, row by row.")]
        public int[] rackOrder = BallCatalog.DefaultRackOrder();

        // Shot --------------------------------------------------------------
        [Header("Shot")]
        [Tooltip("Cue-ball speed (m/s) at full power. Also capped by physics.maxSpeed.")]
        public float maxShotSpeed = 7f;
        [Tooltip("Shots weaker than this (m/s) are treated as an accidental tap and cancelled.")]
        public float minShotSpeed = 0.05f;
        [Tooltip("Pull-back distance (m, table space) that reaches full power.")]
        public float maxDragDistance = 0.35f;
        [Tooltip("Ease-in exponent for drag -> power (CarromSharp used 1.6). 1 = linear.")]
        public float powerCurveExponent = 1.6f;
        [Tooltip("How much spin a given cue-tip offset produces (0 = every shot is natural roll, 1 = realistic, 1.5 = max). Needs physics.slidingFriction > 0.")]
        [Range(0f, 1.5f)]
        public float spinStrength = 1f;

        // Aiming guide ------------------------------------------------------
        [Header("Aiming guide (visual only)")]
        [Tooltip("Scales how far the guide draws paths and how many cushion rebounds it shows. Never changes the physics.")]
        [Range(0.5f, 2f)]
        public float guideDetail = 1f;

        // Simulation --------------------------------------------------------
        [Header("Simulation")]
        [Tooltip("Fixed physics step (s). Smaller = more accurate, more native calls.")]
        public float fixedTimeStep = 1f / 120f;
        /// <summary>
        /// Example: 16 steps of 1/120 s cover about 0.133 s of simulation per rendered frame at
        /// speed 1. Anything beyond that is dropped.
        /// </summary>
        [Tooltip("Cap on physics steps per rendered frame (prevents a death spiral after a hitch).")]
        public int maxStepsPerFrame = 16;
        [Tooltip("Playback speed multiplier for the simulation.")]
        public float simulationSpeed = 1f;

        // Placeholder visuals -----------------------------------------------
        [Header("Placeholder visuals")]
        public Color clothColor = new Color(0.035f, 0.335f, 0.185f);
        public Color railColor = new Color(0.33f, 0.18f, 0.08f);
        public Color pocketColor = new Color(0.02f, 0.02f, 0.02f);
        public Color markingColor = new Color(1f, 1f, 1f, 0.35f);
        /// <summary>
        /// This is indexed by ball number through ColorOf, with 0 being the cue ball.
        /// </summary>
        public Color[] ballColors = BallCatalog.DefaultColors();
        [Tooltip("Cushion+rail thickness drawn around the playing surface (m).")]
        public float railWidth = 0.14f;
        public float cueLength = 1.45f;
        public float cueTipWidth = 0.013f;
        public float cueButtWidth = 0.03f;
        public Color cueColor = new Color(0.86f, 0.72f, 0.48f);
        public Color aimLineColor = new Color(1f, 1f, 1f, 0.6f);
        [Tooltip("Height (m) of the rail tops above the felt; they cast the rail shadows. Ball diameter is 2 x ballRadius (0.088).")]
        public float railHeight = 0.058f;

        [Tooltip("Width (m) of the green cushion strip along the inside edge of the rails.")]
        public float cushionWidth = 0.045f;

        [Tooltip("Opacity of the soft contact shadow directly beneath each ball.")]
        [Range(0f, 1f)]
        public float contactShadowOpacity = 0.55f;
    }
}
