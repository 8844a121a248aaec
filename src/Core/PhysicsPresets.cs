using System.Collections.Generic;

namespace ElteRel.Core
{
    /// <summary>
    /// Built-in physics profiles, each starting from <see cref="PhysicsProfile.Defaults"/>.
    /// </summary>
    public static class PhysicsPresets
    {
        /// <summary>
        /// Names double as lookup keys. Find and IsPresetName ignore case, so a user profile named
        /// "default" collides with this one.
        /// </summary>
        public const string DefaultName = "Default";
        public const string LowFrictionName = "Low Friction";
        public const string HighBounceName = "High Bounce";
        public const string HeavyBallsName = "Heavy Balls";
        public const string ZeroFrictionName = "Zero Friction";
        public const string SuperStickyName = "Super Sticky";
        public const string CustomName = "Custom";

        /// <summary>Native library defaults.</summary>
        public static PhysicsProfile Default { get { return PhysicsProfile.Defaults(); } }

        /// <summary>Slick felt: light rolling friction, slippier skids.</summary>
        public static PhysicsProfile LowFriction
        {
            get
            {
                // Each getter builds a fresh profile, so callers may edit the result freely. Every
                // access also re-queries the native library through Defaults.
                PhysicsProfile p = PhysicsProfile.Defaults();
                p.name = LowFrictionName;
                p.rollingFriction = 0.008f;
                p.slidingFriction = 0.1f;
                return p;
            }
        }

        /// <summary>Bouncier balls and cushions, everything else native default.</summary>
        public static PhysicsProfile HighBounce
        {
            get
            {
                PhysicsProfile p = PhysicsProfile.Defaults();
                p.name = HighBounceName;
                p.ballRestitution = 1f;
                p.cushionRestitution = 0.92f;
                return p;
            }
        }

        /// <summary>Object balls at 1.5 times the default mass (0.255 kg vs 0.17 kg).</summary>
        public static PhysicsProfile HeavyBalls
        {
            get
            {
                PhysicsProfile p = PhysicsProfile.Defaults();
                p.name = HeavyBallsName;
                p.objectBallMass = 0.255f;
                return p;
            }
        }

        /// <summary>No rolling resistance and near-frictionless sliding: balls keep
        /// rolling until a rail, ball or pocket.</summary>
        public static PhysicsProfile ZeroFriction
        {
            get
            {
                PhysicsProfile p = PhysicsProfile.Defaults();
                p.name = ZeroFrictionName;
                p.rollingFriction = 0f;
                p.slidingFriction = 0f; // floored to PhysicsProfile.MinSlidingFriction when applied
                p.cushionRestitution = 1f;
                return p;
            }
        }

        /// <summary>Tacky cloth: stops fast, rails kill speed.</summary>
        public static PhysicsProfile SuperSticky
        {
            get
            {
                PhysicsProfile p = PhysicsProfile.Defaults();
                p.name = SuperStickyName;
                p.rollingFriction = 0.4f;
                p.slidingFriction = 0.9f;
                p.cushionRestitution = 0.3f;
                return p;
            }
        }

        /// <summary>All built-ins in UI order, Default first.</summary>
        public static IReadOnlyList<PhysicsProfile> All
        {
            get
            {
                // A new array and six new profiles are built per access, so every Find or
                // IsPresetName call runs Defaults six times.
                return new PhysicsProfile[]
                {
                    Default, LowFriction, HighBounce, HeavyBalls, ZeroFriction, SuperSticky
                };
            }
        }

        /// <summary>True for a built-in or the reserved "Custom" name.</summary>
        public static bool IsPresetName(string name)
        {
            foreach (PhysicsProfile p in All)
            {
                if (string.Equals(p.name, name, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            // "Custom" is reserved but has no built-in profile, so Find("Custom") returns null.
            return string.Equals(name, CustomName, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The built-in with this name, or null. Case-insensitive.</summary>
        public static PhysicsProfile Find(string name)
        {
            foreach (PhysicsProfile p in All)
            {
                if (string.Equals(p.name, name, System.StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }
    }
}
