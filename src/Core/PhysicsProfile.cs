using System;
using System.Collections.Generic;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Core
{
    /// <summary>
    /// A player's physics settings: a named, version-tagged bundle of slider values.
    ///
    /// This is plain data (no Unity objects, [Serializable]) so profiles can be saved,
    /// copied and compared cheaply. The values are stored in the same raw units as
    /// <see cref="PoolSettings"/> / <see cref="PoolPhysicsParams"/>.
    /// </summary>
    [Serializable]
    public sealed class PhysicsProfile
    {
        /// <summary>Format revision embedded in every profile.</summary>
        public const int CurrentVersion = 1;

        /// <summary>Maximum profile-name length.</summary>
        public const int MaxNameLength = 32;

        /// <summary>Lower clamp for sliding friction: 0 is a valid player-facing value
        /// ("no grip"), so the value written to the physics is floored at this.</summary>
        public const float MinSlidingFriction = 0.00001f;

        /// <summary>
        /// New profiles start named "Default"; SanitizeName never changes that name, but preset
        /// lookups match it case-insensitively.
        /// </summary>
        public string name = PhysicsPresets.DefaultName;
        /// <summary>
        /// Sanitize overwrites any other value with CurrentVersion and reports it as a change.
        /// </summary>
        public int version = CurrentVersion;

        // Physics -------------------------------------------------------------
        public float ballRestitution = 0.95f;
        public float cushionRestitution = 0.75f;
        public float rollingFriction = 0.02f;   // PoolPhysicsParams.rollingFriction
        public float slidingFriction = 0.2f;    // 0 = effectively frictionless (see MinSlidingFriction)
        public float objectBallMass = 0.17f;    // kg
        public float cueBallMass = 0.17f;       // kg

        // Shot ----------------------------------------------------------------
        public float spinStrength = 1f;         // PoolSettings.spinStrength
        public float shotPower = 1f;            // speed multiplier: PoolSettings.maxShotSpeed = base * shotPower

        // Visual --------------------------------------------------------------
        public float guideDetail = 1f;          // PoolSettings.guideDetail

        /// <summary>
        /// Sanitize, SameValues and ApplyTo's clamping only reach fields listed here. A new slider
        /// field that is missing from this table is neither clamped nor compared.
        /// </summary>
        private static readonly IReadOnlyList<PhysicsSettingDef> definitions =
            BuildDefinitions();

        /// <summary>Every tuning slider, in UI order. Built once.</summary>
        public static IReadOnlyList<PhysicsSettingDef> Definitions { get { return definitions; } }

        /// <summary>Looks a definition up by <see cref="PhysicsSettingDef.Id"/>; null if unknown.</summary>
        public static PhysicsSettingDef Find(string id)
        {
            // This is a linear scan with an ordinal, case-sensitive id match. There are only nine
            // entries.
            for (int i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].Id == id) return definitions[i];
            }
            return null;
        }

        private static IReadOnlyList<PhysicsSettingDef> BuildDefinitions()
        {
            // Masses are stored in kg but their formatters show grams, so 0.17 displays as "170".
            // The shot-power tooltip's 7 m/s matches ApplyTo's fallback base speed.
            return new PhysicsSettingDef[]
            {
                new PhysicsSettingDef("ballRestitution", "Ball bounciness", "e",
                    SettingGroup.Physics, 0f, 1f,
                    p => p.ballRestitution, (p, v) => p.ballRestitution = v,
                    v => v.ToString("0.00"),
                    "Speed kept along the line of centres when two balls collide (0 = they stick together, 1 = perfectly elastic).",
                    normalMin: 0.90f, normalMax: 0.98f),

                new PhysicsSettingDef("cushionRestitution", "Cushion bounce", "e",
                    SettingGroup.Physics, 0f, 1f,
                    p => p.cushionRestitution, (p, v) => p.cushionRestitution = v,
                    v => v.ToString("0.00"),
                    "Speed kept when a ball rebounds off a rail (0 = dead rail, 1 = no loss).",
                    normalMin: 0.65f, normalMax: 0.85f),

                new PhysicsSettingDef("rollingFriction", "Rolling friction", "μ",
                    SettingGroup.Physics, 0f, 0.5f,
                    p => p.rollingFriction, (p, v) => p.rollingFriction = v,
                    v => v.ToString("0.000"),
                    "How quickly a rolling ball slows down (deceleration = μ × g). 0 = frictionless: balls keep rolling until a rail, ball or pocket.",
                    normalMin: 0.008f, normalMax: 0.03f),

                new PhysicsSettingDef("slidingFriction", "Sliding friction", "μ",
                    SettingGroup.Physics, 0f, 1f,
                    p => p.slidingFriction, (p, v) => p.slidingFriction = v,
                    v => v.ToString("0.000"),
                    "Grip while a ball skids: how fast draw, follow and post-impact skid turn into roll. 0 = almost no grip (simulated as 0.00001).",
                    normalMin: 0.15f, normalMax: 0.25f),

                new PhysicsSettingDef("objectBallMass", "Object-ball mass", "g",
                    SettingGroup.Physics, 0.05f, 1f,
                    p => p.objectBallMass, (p, v) => p.objectBallMass = v,
                    v => (v * 1000f).ToString("0"),
                    "Collisions depend on the mass ratio to the cue ball; heavier object balls make the cue ball bounce back.",
                    normalMin: 0.156f, normalMax: 0.17f),

                new PhysicsSettingDef("cueBallMass", "Cue-ball mass", "g",
                    SettingGroup.Physics, 0.05f, 1f,
                    p => p.cueBallMass, (p, v) => p.cueBallMass = v,
                    v => (v * 1000f).ToString("0"),
                    "A heavier cue ball drives through the object ball; a lighter one rebounds.",
                    normalMin: 0.156f, normalMax: 0.17f),

                new PhysicsSettingDef("spinStrength", "Spin strength", "×",
                    SettingGroup.Shot, 0f, 3f,
                    p => p.spinStrength, (p, v) => p.spinStrength = v,
                    v => v.ToString("0.00"),
                    "How much draw, follow and english a cue-tip offset produces (0 = always natural roll).",
                    normalMin: 0.8f, normalMax: 1.2f),

                new PhysicsSettingDef("shotPower", "Shot power", "×",
                    SettingGroup.Shot, 0.25f, 2f,
                    p => p.shotPower, (p, v) => p.shotPower = v,
                    v => v.ToString("0.00"),
                    "Scales the cue-ball speed at full power (1 = 7 m/s). Above 1.43x the Lab raises the speed cap for its own copy so the setting still has an effect.",
                    normalMin: 0.9f, normalMax: 1.1f),

                new PhysicsSettingDef("guideDetail", "Guide detail", "×",
                    SettingGroup.Visual, 0.5f, 2f,
                    p => p.guideDetail, (p, v) => p.guideDetail = v,
                    v => v.ToString("0.00"),
                    "Visual only: length and cushion rebounds drawn by the aiming guide. The physics does not change.",
                    normalMin: float.NaN, normalMax: float.NaN),
            };
        }

        /// <summary>Defaults read from the native library when it verifies.</summary>
        public static PhysicsProfile Defaults()
        {
            // Without a verified native library, the field initialisers remain the defaults.
            // Masses, spin, power and guide detail always come from the initialisers.
            PhysicsProfile profile = new PhysicsProfile { name = PhysicsPresets.DefaultName };
            // This runs on every call, so each preset getter and each argument-less Sanitize
            // queries the native library again.
            if (PoolPhysicsNative.TryVerify(out string _))
            {
                PoolPhysicsParams p = PoolPhysicsNative.DefaultParams();
                profile.ballRestitution = p.ballRestitution;
                profile.cushionRestitution = p.cushionRestitution;
                profile.rollingFriction = p.rollingFriction;
                // A zero or negative native sliding friction is ignored, and the 0.2 initialiser
                // is kept.
                if (p.slidingFriction > 0f) profile.slidingFriction = p.slidingFriction;
            }
            return profile;
        }

        /// <summary>Copy (used for change detection and as the editable working copy).</summary>
        public PhysicsProfile Clone() { return (PhysicsProfile)MemberwiseClone(); }

        /// <summary>Copy with a new name (name passes <see cref="SanitizeName"/>).</summary>
        public PhysicsProfile Renamed(string newName)
        {
            PhysicsProfile copy = Clone();
            copy.name = SanitizeName(newName);
            return copy;
        }

        /// <summary>
        /// Clamps every slider to its definition range, sanitises the name and stamps the
        /// format version. Returns true when anything changed.
        /// </summary>
        public bool Sanitize(PhysicsProfile defaults = null)
        {
            // Pass defaults in when sanitising many profiles, so the native library is not queried
            // once per profile.
            if (defaults is null) defaults = Defaults();
            bool changed = false;
            foreach (PhysicsSettingDef def in definitions)
            {
                // The value is read back through the definition, so the change test compares what
                // Write actually stored.
                float before = def.Read(this);
                def.Write(this, before, defaults);
                // float.Equals treats NaN as equal to NaN, unlike ==, so a NaN that stays NaN is
                // not counted as a change.
                if (!before.Equals(def.Read(this))) changed = true;
            }
            string cleanName = SanitizeName(name);
            if (cleanName != name) { name = cleanName; changed = true; }
            if (version != CurrentVersion) { version = CurrentVersion; changed = true; }
            return changed;
        }

        /// <summary>Trimmed, control-character-free name capped at <see cref="MaxNameLength"/>;
        /// empty or unusable input becomes <c>"Custom"</c>.</summary>
        public static string SanitizeName(string raw)
        {
            // Null, empty and whitespace-only input go straight to "Custom".
            if (string.IsNullOrWhiteSpace(raw)) return "Custom";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(raw.Length);
            string trimmed = raw.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsControl(c)) continue; // also drops stray \r\n from pasted text
                sb.Append(c);
            }
            string result = sb.ToString().Trim();
            // The name is cut to 32 characters and then TrimEnd runs, so a cut never leaves
            // trailing spaces. A name made only of control characters ends empty and becomes
            // "Custom".
            if (result.Length > MaxNameLength) result = result.Substring(0, MaxNameLength).TrimEnd();
            return result.Length == 0 ? "Custom" : result;
        }

        /// <summary>True when every slider value matches <paramref name="other"/> within
        /// <paramref name="tolerance"/>.</summary>
        public bool SameValues(PhysicsProfile other, float tolerance = 0.0001f)
        {
            if (other is null) return false;
            foreach (PhysicsSettingDef def in definitions)
            {
                // Only slider values are compared, so name and version differences are ignored.
                // The tolerance is absolute: 0.0001 kg is 0.1 g of mass.
                if (Mathf.Abs(def.Read(this) - def.Read(other)) > tolerance) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes this profile's values onto <paramref name="target"/>.
        /// </summary>
        /// <param name="baseMaxShotSpeed">
        /// The shot speed at shot power 1. Non-finite/non-positive values fall back to 7.
        /// </param>
        public void ApplyTo(PoolSettings target, float baseMaxShotSpeed)
        {
            // Unity's bool check also treats a destroyed PoolSettings as missing.
            if (!target) return;
            // Sanitising a clone leaves the caller's profile untouched.
            PhysicsProfile s = Clone();
            s.Sanitize();

            target.physics.ballRestitution = s.ballRestitution;
            target.physics.cushionRestitution = s.cushionRestitution;
            target.physics.rollingFriction = s.rollingFriction;
            // Floor at MinSlidingFriction so 0 ("no grip") never reaches the solver.
            target.physics.slidingFriction = Mathf.Max(s.slidingFriction, MinSlidingFriction);
            target.ballMass = s.objectBallMass;
            target.cueBallMass = s.cueBallMass;
            target.spinStrength = s.spinStrength;
            target.guideDetail = s.guideDetail;

            // Shot speed: base * power.
            float baseSpeed = (float.IsFinite(baseMaxShotSpeed) && baseMaxShotSpeed > 0f) ? baseMaxShotSpeed : 7f;
            target.maxShotSpeed = baseSpeed * s.shotPower;
            // PoolPhysicsParams.maxSpeed must at least admit the shot speed or the native solver clamps it away again.
            float nativeCap = PoolPhysicsNative.TryVerify(out string _) ? PoolPhysicsNative.DefaultParams().maxSpeed : 10f;
            // A positive maxSpeed is replaced with max(nativeCap, shot speed), not merely raised,
            // so a higher hand-set cap comes down. With cap 10, 7 m/s leaves it at 10, while 10.5
            // m/s raises it to 10.5. A zero or negative maxSpeed is left as is.
            if (target.physics.maxSpeed > 0f) target.physics.maxSpeed = Mathf.Max(nativeCap, target.maxShotSpeed);
        }

        /// <summary>Captures the current tuning values from a live PoolSettings
        /// (the given shot speed is the power-1 base).</summary>
        public static PhysicsProfile From(PoolSettings s, float baseMaxShotSpeed, string name = null)
        {
            PhysicsProfile profile = new PhysicsProfile { name = SanitizeName(name ?? PhysicsPresets.CustomName) };
            if (!s) return profile;
            profile.ballRestitution = s.physics.ballRestitution;
            profile.cushionRestitution = s.physics.cushionRestitution;
            profile.rollingFriction = s.physics.rollingFriction;
            // The threshold sits just above MinSlidingFriction, so the floor written by ApplyTo
            // reads back as 0 despite float rounding. This keeps the round trip stable.
            profile.slidingFriction = s.physics.slidingFriction <= 1.0001e-05f
                ? 0f // show the player "zero" rather than the internal floor
                : s.physics.slidingFriction;
            profile.objectBallMass = s.ballMass;
            profile.cueBallMass = s.cueBallMass;
            profile.spinStrength = s.spinStrength;
            profile.guideDetail = s.guideDetail;
            // power = current full-power speed over the base; invalid base collapses to power 1
            profile.shotPower = baseMaxShotSpeed > 0f ? s.maxShotSpeed / baseMaxShotSpeed : 1f;
            // This clamps captured values that a PoolSettings can hold outside the slider ranges.
            profile.Sanitize();
            return profile;
        }
    }
}
