/*
 * Makes runtime copies of a PoolSettings asset for production, practice and isolated uses. One
 * practice clone and the asset it came from are cached in static fields. ForPractice builds or
 * reuses that clone and applies the saved profile, and UseInPractice stores a new profile and
 * reapplies it onto the existing clone. The other factories resolve the practice clone back to its
 * source, so practice tweaks never leak into their copies. Fingerprint serialises the physics
 * values into a comparable string.
 */
using ElteRel.Physics;
using ElteRel.Progression;
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ElteRel.Core
{
    /// Unsaved clones of the authored settings. A clone is never an asset and never writes to the source asset.
    public static class RuntimeSettings
    {
        /// <summary>
        /// The asset the current practice clone was made from; together with practice it forms the
        /// cache ForPractice checks.
        /// </summary>
        static PoolSettings source;
        static PoolSettings practice;

        public static PoolSettings CreateProduction(PoolSettings asset)
        {
            // If handed the practice clone, copies its source instead, so profile changes are not
            // carried over; a null asset gives a fresh default instance.
            var source = asset && asset == practice && RuntimeSettings.source ? RuntimeSettings.source : asset;
            var s = source ? UnityEngine.Object.Instantiate(source) : UnityEngine.ScriptableObject.CreateInstance<PoolSettings>();
            s.name = "PoolSettings (production)";
            s.hideFlags = HideFlags.DontSave;
            s.EnsureNativeDefaults(false);
            return s;
        }
        /// The settings practice play uses: an unsaved clone of the asset with the saved PhysicsProfile applied, if any.
        /// Recreated on asset switch. Outside Play Mode this returns the asset unchanged.
        public static PoolSettings ForPractice(PoolSettings asset)
        {
            if (!asset || !Application.isPlaying) return asset;
            if (asset == practice) return practice;
            // Repeated calls with the same asset return the same clone instead of building a new
            // one.
            if (practice && source == asset) return practice;
            if (practice) UnityEngine.Object.Destroy(practice);
            source = asset;
            practice = UnityEngine.Object.Instantiate(asset);
            practice.name = asset.name + " (practice)";
            practice.hideFlags = HideFlags.DontSave;
            practice.EnsureNativeDefaults(false);
            var p = PlayerDataService.Data.appliedProfile;
            // BaseShotSpeed here reads the asset, not a clone, so the profile scales from the
            // authored speed.
            if (p != null) p.ApplyTo(practice, BaseShotSpeed(asset));
            return practice;
        }
        /// The authored asset's max shot speed, also when given the practice clone.
        public static float BaseShotSpeed(PoolSettings s)
        {
            if (s && s == practice && source) return source.maxShotSpeed;
            // A missing settings object falls back to 7.
            return s ? s.maxShotSpeed : 7f;
        }
        public static PoolSettings CreateIsolated(PoolSettings asset, PhysicsProfile profile, string label)
        {
            // Computed before source is resolved, from the authored speed even when the practice
            // clone is passed in.
            var baseSpeed = asset ? BaseShotSpeed(asset) : 7f;
            var source = asset && asset == practice && RuntimeSettings.source ? RuntimeSettings.source : asset;
            var s = source ? UnityEngine.Object.Instantiate(source) : UnityEngine.ScriptableObject.CreateInstance<PoolSettings>();
            s.name = "PoolSettings (" + label + ")";
            s.hideFlags = HideFlags.DontSave;
            s.EnsureNativeDefaults(false);
            profile?.ApplyTo(s, baseSpeed);
            return s;
        }
        /// <summary>
        /// Returns a copy, so edits by the caller do not change the stored player data.
        /// </summary>
        public static PhysicsProfile PracticeProfile => PlayerDataService.Data.appliedProfile?.Clone();
        public static bool UseInPractice(PhysicsProfile profile)
        {
            PhysicsProfile owned = null;
            if (profile != null)
            {
                owned = profile.Clone();
                owned.Sanitize(null);
                // A profile that matches the defaults within .0001 and is named Default is stored
                // as null, meaning no profile.
                if (owned.SameValues(PhysicsProfile.Defaults(), 0.0001f) && owned.name == "Default") owned = null;
            }
            var ok = PlayerDataService.Mutate(d => { d.appliedProfile = owned; return true; });
            // Only reapplies when the save succeeded and a practice clone exists; otherwise the
            // clone is rebuilt on the next ForPractice.
            if (ok && practice && source)
            {
                // Keep the object identity, but reset every value to the source before applying the new profile.
                PhysicsProfile.From(source, source.maxShotSpeed, "Default").ApplyTo(practice, source.maxShotSpeed);
                owned?.ApplyTo(practice, source.maxShotSpeed);
            }
            return ok;
        }
        /// Deterministic settings signature: invariant round-trip float values, never a display name.
        public static string Fingerprint(PoolSettings s)
        {
            if (!s) return "none";
            var c = CultureInfo.InvariantCulture; var p = s.physics; var t = s.table; var sb = new StringBuilder();
            // The R format with the invariant culture gives the same text on every locale and
            // round-trips each float exactly; every value ends with a pipe.
            void F(float v) => sb.Append(v.ToString("R", c)).Append('|');
            // Field order is part of the signature, so reordering or adding fields changes every
            // fingerprint.
            F(p.ballRestitution); F(p.cushionRestitution); F(p.rollingFriction); F(p.gravity); F(p.restSpeed);
            F(p.staticFrictionThreshold); F(p.maxSpeed); F(p.maxSubstepDistance); sb.Append(p.maxSubsteps).Append('|');
            F(p.overlapSlop); F(p.pocketRattleSpeed); F(p.slidingFriction); F(p.spinFriction); F(p.cushionFriction);
            F(t.length); F(t.width); F(t.cornerPocketMouthRadius); F(t.cornerPocketCaptureRadius); F(t.cornerPocketOffset);
            F(t.sidePocketMouthRadius); F(t.sidePocketCaptureRadius); F(t.sidePocketOffset);
            F(s.ballRadius); F(s.ballMass); F(s.cueBallMass); F(s.maxShotSpeed); F(s.minShotSpeed); F(s.maxDragDistance);
            F(s.powerCurveExponent); F(s.spinStrength); F(s.fixedTimeStep); F(s.simulationSpeed);
            return sb.ToString();
        }
        /// <summary>
        /// Clears the cache at the start of each play session, so references from an earlier
        /// session are not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { source = null; practice = null; }
    }
}
