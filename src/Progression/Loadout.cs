namespace ElteRel.Progression
{
    /// <summary>
    /// The items a player is using for a shot: one cue + one chalk, combined into
    /// a ShotStats, plus the activated ability (if any).
    /// </summary>
    public readonly struct Loadout
    {
        public readonly CueDefinition Cue;
        public readonly ChalkDefinition Chalk;
        public readonly ShotStats Stats;
        public readonly AbilityDefinition Ability; // null = no activated ability this shot

        public Loadout(CueDefinition cue, ChalkDefinition chalk, AbilityDefinition ability)
        {
            Cue = cue;
            Chalk = chalk;
            // Stats are derived once, from the cue and the chalk given here.
            Stats = ItemCatalog.Combine(cue, chalk);
            Ability = ability;
        }

        /// <summary>The local player's shot: equipped cue, chalk, and its ability if unlocked.</summary>
        public static Loadout Local()
        {
            var catalog = ItemCatalog.Current;
            var data = PlayerDataService.Data;
            // An unknown or empty equipped id falls back to the starter item. No ownership check
            // is made here.
            var cue = catalog.Cue(data.equippedCue) ?? catalog.StarterCue;
            var chalk = catalog.Chalk(data.equippedChalk) ?? catalog.StarterChalk;
            // The ability applies only once unlocked. The ?? "" keeps a cue without an ability
            // from passing null to Contains.
            var ability = (cue != null && data.unlockedAbilities.Contains(cue.abilityId ?? ""))
                ? catalog.Ability(cue.abilityId)
                : null;
            return new Loadout(cue, chalk, ability);
        }

        /// <summary>
        /// A remote shooter's loadout, from the item ids their shot request carried.
        /// Unknown ids fall back to the starter items; the ability is only used when it
        /// is the cue's own.
        /// </summary>
        public static Loadout Remote(string cueId, string chalkId, string abilityId)
        {
            var catalog = ItemCatalog.Current;
            var cue = catalog.Cue(cueId) ?? catalog.StarterCue;
            var chalk = catalog.Chalk(chalkId) ?? catalog.StarterChalk;
            // A carried ability id is honoured only when it is the cue's own, so a request can't
            // attach another ability. An empty id means no ability.
            var ability = (cue != null && !string.IsNullOrEmpty(abilityId) && cue.abilityId == abilityId)
                ? catalog.Ability(abilityId)
                : null;
            return new Loadout(cue, chalk, ability);
        }

        /// <summary>A house player's loadout (story opponents): starter items by default.</summary>
        public static Loadout House(string abilityId = null)
        {
            var catalog = ItemCatalog.Current;
            var cue = catalog.StarterCue;
            // A given abilityId overrides the starter cue's own ability. Unlike Local, no unlock
            // is checked.
            return new Loadout(cue, catalog.StarterChalk,
                               catalog.Ability(abilityId ?? cue?.abilityId));
        }
    }
}
