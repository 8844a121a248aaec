/*
 * Describes one tunable physics setting: its display text, a hard range, a "normal" range, and
 * delegates that read and write the value on a PhysicsProfile. The group and id decide when a
 * change takes effect, and TimingText turns that into a note for the player.
 */
using System;
using UnityEngine;

namespace ElteRel.Core {
  public sealed class PhysicsSettingDef {
    readonly Func<PhysicsProfile, float> get;
    readonly Action<PhysicsProfile, float> set;
    readonly Func<float, string> format;

    public PhysicsSettingDef(string id, string label, string unit, SettingGroup group, float min, float max, Func<PhysicsProfile, float> get, Action<PhysicsProfile, float> set, Func<float, string> format, string help, float normalMin = float.NaN, float normalMax = float.NaN) {
      Id = id; Label = label; Unit = unit; Group = group; Min = min; Max = max;
      // A NaN bound falls back to the hard range, so IsExtreme is then false for any value Write
      // can store.
      NormalMin = float.IsNaN(normalMin) ? min : normalMin;
      NormalMax = float.IsNaN(normalMax) ? max : normalMax;
      this.get = get; this.set = set; this.format = format; Help = help;
      // The Visual and Shot groups take precedence over the id. Only the two friction ids apply
      // immediately; every other setting applies at the next contact.
      Timing = group == SettingGroup.Visual ? SettingTiming.Visual : group == SettingGroup.Shot ? SettingTiming.NextShot : id == "rollingFriction" || id == "slidingFriction" ? SettingTiming.Immediate : SettingTiming.NextContact;
    }

    public readonly string Id, Label, Unit, Help;
    public readonly SettingGroup Group;
    public readonly SettingTiming Timing;
    public readonly float Min, Max, NormalMin, NormalMax;
    public string TimingText => Timing == SettingTiming.Immediate ? "applies to moving balls from the next physics step" : Timing == SettingTiming.NextContact ? (Id.Contains("Mass") ? "applies at the next collision (current speeds are kept)" : "applies at the next contact") : Timing == SettingTiming.NextShot ? "applies from the next shot" : "visual only: the guide is redrawn at once";
    public float Read(PhysicsProfile p) => get(p);

    public void Write(PhysicsProfile p, float value, PhysicsProfile defaults) {
      // A NaN or infinite value falls back to the defaults' value, or to Min when there are no
      // defaults; that value is clamped too.
      if (!float.IsFinite(value)) value = defaults != null ? get(defaults) : Min;
      set(p, Mathf.Clamp(value, Min, Max));
    }

    public string Format(float value) => format(value);
    /// <summary>
    /// The small margin keeps a value that equals a bound, up to rounding, from counting as
    /// extreme.
    /// </summary>
    public bool IsExtreme(float value) => value < NormalMin - 1e-6f || value > NormalMax + 1e-6f;
  }
}
