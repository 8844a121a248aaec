/*
 * Holds the game's shop and ability catalog as a Unity ScriptableObject: lists of cues, chalk,
 * consumables, abilities, carpets, cloths, aim wheels and tables, with lookup, validation and
 * new-account helpers. Current loads the asset from Resources once. If the asset's stored
 * contentVersion is below CurrentContentVersion, Current runs Upgrade, then logs any Validate
 * problems. If no asset exists, it falls back to a built-in instance made by CreateDefault and
 * Fill. Fill and Upgrade share the same private definition factories and the static
 * DefaultCarpets, DefaultCloths, DefaultWheels and CharacterSets builders, so a new default item
 * must reach both paths. Shop items share one id space, abilities have their own, and cues refer
 * to abilities by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>All sellable items. Loaded from Resources/ElteRelCatalog.asset when present (an asset in your
    /// project REPLACES the built-in defaults below, so add new items to both or regenerate the asset), otherwise
    /// the built-in list is used. Edit in the Inspector: Project window > Create > ElteRel > Item Catalog.</summary>
    [CreateAssetMenu(menuName = "ElteRel/Item Catalog", fileName = "ElteRelCatalog")]
    public sealed class ItemCatalog : ScriptableObject
    {
        /// <summary>
        /// Path handed to Resources.Load without an extension, so the asset must be named
        /// ElteRelCatalog and sit at the root of a Resources folder. It matches the CreateAssetMenu
        /// fileName above.
        /// </summary>
        public const string ResourcePath = "ElteRelCatalog";

        /// <summary>Version of the built-in default content (abilities + skin decor). Persisted in the asset; bump
        /// it when shipping new defaults and branch on the loaded value in <see cref="Upgrade"/> so players who keep
        /// an already-saved asset still get the refreshed built-in content.</summary>
        public const int CurrentContentVersion = 17;

        /// <summary>Reruru's final-level unlock for the Wizard Stick cue, by level key.</summary>
        public const string WizardStickUnlockLevel = "reruru.6";

        /// <summary>Holster's final-level unlock for the Holster's Cue, by level key.</summary>
        public const string HolsterCueUnlockLevel = "holster.6";

        /// <summary>Kage's final-level unlock for the Kage's Cue, by level key.</summary>
        public const string NinjaCueUnlockLevel = "ninja.6";

        /// <summary>Captain Anchor's final-level unlock for the Captain Anchor's Cue, by level key.</summary>
        public const string AnchorCueUnlockLevel = "pirate.6";

        /// <summary>Identifiers of the built-in items and abilities.</summary>
        public static class Ids
        {
            /// <summary>
            /// Each constant must equal the id string used by the matching built-in definition
            /// below. Cue, Item, ApplyDecor and Upgrade's existence checks all match on these exact
            /// strings.
            /// </summary>
            public const string BalancedCue = "cue.balanced";
            public const string PowerCue = "cue.power";
            public const string PrecisionCue = "cue.precision";
            public const string SpinCue = "cue.spin";
            public const string ChronoCue = "cue.chrono";
            public const string ThunderCue = "cue.thunder";
            public const string DragonCue = "cue.dragon";
            public const string SpaceCue = "cue.space";
            public const string WizardStick = "cue.wizard_stick";
            public const string HolsterCue = "cue.holster";
            public const string NinjaCue = "cue.ninja";
            public const string AnchorCue = "cue.anchor";
            public const string StandardChalk = "chalk.standard";
            public const string PrecisionChalk = "chalk.precision";
            public const string PowerChalk = "chalk.power";
            public const string ArcaneChalk = "chalk.arcane";
            /// <summary>
            /// Validate finds consumables for each DefensiveKind by their effect, not by these ids.
            /// </summary>
            public const string Shield = "item.ability_shield";
            public const string Breaker = "item.ability_breaker";
            public const string Curse = "item.sealing_curse";
            /// <summary>
            /// The Cooldown Reset description names Dragon's Wrath as non-resettable, which matches
            /// resettable = false in DragonsWrathDefinition.
            /// </summary>
            public const string CooldownReset = "item.cooldown_reset";
            /// <summary>
            /// Carpet, cloth and wheel ids equal the literals written in DefaultCarpets,
            /// DefaultCloths and DefaultWheels.
            /// </summary>
            public const string ClassicBurgundy = "carpet.classic_burgundy";
            public const string RoyalEmerald = "carpet.royal_emerald";
            public const string MidnightSapphire = "carpet.midnight_sapphire";
            public const string DragonsWrathCarpet = "carpet.dragons_wrath";
            public const string TigersInstinct = "carpet.tigers_instinct";
            public const string ClassicGreenCloth = "cloth.classic_green";
            public const string CrimsonCloth = "cloth.crimson";
            public const string RoyalBlueCloth = "cloth.royal_blue";
            public const string OnyxCloth = "cloth.onyx";
            public const string WalnutWheel = "wheel.walnut";
            public const string MaplePearlWheel = "wheel.maple_pearl";
            public const string RosewoodWheel = "wheel.rosewood";
            public const string EbonyGoldWheel = "wheel.ebony_gold";
            /// <summary>
            /// The Power Shot, Spin Control and Thunder Breaker definitions in Fill write these ids
            /// as literals, while cues refer to them through the constants. If a constant changes
            /// alone, the cue's abilityId no longer matches and Validate reports an unknown
            /// ability.
            /// </summary>
            public const string PowerShot = "ability.power_shot";
            public const string PrecisionAim = "ability.precision_aim";
            public const string SpinControl = "ability.spin_control";
            public const string ThunderBreaker = "ability.thunder_breaker";
            public const string TimeFreeze = "ability.time_freeze";
            public const string DragonsWrath = "ability.dragons_wrath";
            public const string BlackHole = "ability.black_hole";
            public const string PoisonTrail = "ability.poison_trail";
            public const string DesertDrift = "ability.desert_drift";
            public const string SmokeBomb = "ability.smoke_bomb";
            public const string AnchorDrop = "ability.anchor_drop";
        }

        /// <summary>Identifiers of the character set items (tables, cloths, carpets).</summary>
        public static class SetIds
        {
            /// <summary>
            /// Same strings as the literals in CharacterSets; AddCharacterSets compares on them to
            /// skip entries an asset already holds.
            /// </summary>
            public const string ClassicTable = "table.classic";
            public const string WitchTable = "table.witch";
            public const string GunslingerTable = "table.gunslinger";
            public const string MidnightGardenCloth = "cloth.midnight_garden";
            public const string GunslingerCloth = "cloth.gunslinger";
            public const string WitchGarden = "carpet.witch_garden";
            public const string GunslingerSaloon = "carpet.gunslinger_saloon";
        }

        /// <summary>Content version stored in this asset (upgraded on load; see <see cref="Upgrade"/>).</summary>
        [Tooltip("Content version this asset holds (upgraded automatically; don't edit).")]
        public int contentVersion;

        /// <summary>
        /// CreateAccountDefaults copies this unchanged into a new account's defaults; Fill resets
        /// it to 0.
        /// </summary>
        [Tooltip("Gold a brand-new account starts with.")]
        [Min(0)] public int startingGold;

        /// <summary>
        /// All lists except abilities form one id space: Validate reports an id that appears in two
        /// of them, and Item searches them in a fixed order.
        /// </summary>
        public List<CueDefinition> cues = new List<CueDefinition>();
        public List<ChalkDefinition> chalk = new List<ChalkDefinition>();
        public List<ConsumableDefinition> consumables = new List<ConsumableDefinition>();
        /// <summary>
        /// Abilities are not shop items. Cues point at them through abilityId, and Validate checks
        /// every such reference against this list.
        /// </summary>
        public List<AbilityDefinition> abilities = new List<AbilityDefinition>();
        public List<CarpetDefinition> carpets = new List<CarpetDefinition>();
        public List<ClothDefinition> cloths = new List<ClothDefinition>();
        public List<AimWheelDefinition> wheels = new List<AimWheelDefinition>();
        /// <summary>
        /// Table-related members treat a null list as empty, and AddCharacterSets creates it when
        /// missing.
        /// </summary>
        public List<TableDefinition> tables = new List<TableDefinition>();

        /// <summary>
        /// The Range attribute only limits Inspector editing; CreateAccountDefaults also raises
        /// anything below 1 to 1, and Fill resets the value to 99.
        /// </summary>
        [Tooltip("Max quantity of any one consumable in the inventory.")]
        [Range(1, 999)] public int maxConsumableStack = 99;

        /// <summary>The loaded catalog. If the Resources asset exists but is stale (older version), its content is
        /// upgraded in place so new default items appear.</summary>
        public static ItemCatalog Current
        {
            // Returns the cached instance when there is one. Otherwise it loads, upgrades and
            // validates the asset once and caches the result, so later reads skip all of this.
            get
            {
                // UnityEngine.Object's bool conversion treats a destroyed object as false, so a
                // destroyed catalog is reloaded rather than returned.
                if (current) return current;
                // Yields null when no asset is found at ResourcePath, which leads to the built-in
                // fallback below.
                current = Resources.Load<ItemCatalog>(ResourcePath);
                // Upgrade must run before Validate so that content newer versions add, such as an
                // ability a cue now points to, is present when references are checked. The upgrade
                // changes only the in-memory object.
                if (current && current.contentVersion < CurrentContentVersion) current.Upgrade();
                // Problems only produce a warning; the loaded catalog is still used as it is.
                if (current && !current.Validate(out var problems))
                    Debug.LogWarning("[ElteRel] Item catalog problems (fix them in " + ResourcePath + ".asset):\n  " + string.Join("\n  ", problems));
                // The built-in fallback is used when no asset was found, and it is not passed
                // through Validate here.
                if (!current) current = CreateDefault();
                return current;
            }
            // Assigning installs a catalog of the caller's choosing; assigning null makes the next
            // read load from Resources again.
            set => current = value;
        }
        /// <summary>
        /// Static cache behind Current; only the setter and ResetStatics change it.
        /// </summary>
        private static ItemCatalog current;

        /// <summary>
        /// Runs at SubsystemRegistration, before the first scene loads in play mode. It drops a
        /// catalog cached by an earlier play session when the domain is not reloaded, so the asset
        /// is read fresh each session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => current = null;

        /// <summary>
        /// Public form that collects messages into a new list and returns true only when no message
        /// was added.
        /// </summary>
        public bool Validate(out List<string> problems)
        {
            var list = new List<string>();
            var issues = Validate(list);
            problems = list;
            // problems is always assigned, even when empty, so callers can read it without a null
            // check.
            return issues;
        }

        /// <summary>
        /// Records every problem instead of stopping at the first, so one call reports the whole
        /// catalog.
        /// </summary>
        private bool Validate(List<string> problems)
        {
            // One set spans all shop lists, so the same id in, say, cues and carpets is reported
            // as a duplicate even though each list alone looks fine.
            var ids = new HashSet<string>();
            // Checks a single shop entry; the list name is used only in messages.
            void Item(ShopItem i, string list)
            {
                // A null entry is reported and skipped because none of its fields can be read.
                if (i == null) { problems.Add(list + ": empty entry"); return; }
                // A blank id is never added to the set, so several blank ids each report "no id"
                // and never "duplicate".
                if (string.IsNullOrWhiteSpace(i.id)) problems.Add(list + ": an item has no id");
                else if (!ids.Add(i.id)) problems.Add("duplicate id '" + i.id + "'");
                // A price of 0 is allowed (free and starter items rely on it); only negative
                // prices are reported.
                if (i.price < 0) problems.Add("'" + i.id + "' has a negative price");
                if (string.IsNullOrWhiteSpace(i.displayName)) problems.Add("'" + i.id + "' has no name");
            }

            // Lists are walked in the same order Item searches them, so a duplicate is reported at
            // its second appearance in that order.
            foreach (var c in cues) Item(c, "cues");
            foreach (var c in chalk) Item(c, "chalk");
            foreach (var c in consumables) Item(c, "consumables");
            foreach (var c in carpets) Item(c, "carpets");
            foreach (var c in cloths) Item(c, "cloths");
            foreach (var w in wheels) Item(w, "wheels");
            // A null tables list is walked as an empty one.
            foreach (var t in tables ?? new List<TableDefinition>()) Item(t, "tables");
            // Cue and chalk always need an entry flagged starter and priced 0, even when their
            // lists are empty. The four categories below are checked only when they have entries.
            if (cues.Find(c => c != null && c.starter && c.price == 0) == null) problems.Add("no free starter cue");
            if (chalk.Find(c => c != null && c.starter && c.price == 0) == null) problems.Add("no free starter chalk");
            if (carpets.Count > 0 && carpets.Find(c => c != null && c.starter && c.price == 0) == null) problems.Add("no free starter carpet");
            if (cloths.Count > 0 && cloths.Find(c => c != null && c.starter && c.price == 0) == null) problems.Add("no free starter table cloth");
            if (wheels.Count > 0 && wheels.Find(c => c != null && c.starter && c.price == 0) == null) problems.Add("no free starter aim wheel");
            // Tables also count as empty when the list is null.
            if (tables != null && tables.Count > 0 && tables.Find(c => c != null && c.starter && c.price == 0) == null) problems.Add("no free starter table");

            // Abilities get their own set, so an ability may share an id string with a shop item
            // without a duplicate being reported.
            var abilityIds = new HashSet<string>();
            foreach (var a in abilities)
            {
                // Null entries and blank ids give the same message and are skipped for the later
                // checks.
                if (a == null || string.IsNullOrWhiteSpace(a.id)) { problems.Add("an ability has no id"); continue; }
                if (!abilityIds.Add(a.id)) problems.Add("duplicate ability id '" + a.id + "'");
                // Only Timed abilities must have a positive duration; other activation kinds are
                // not checked for one.
                if (a.activation == AbilityActivation.Timed && a.durationSeconds <= 0f) problems.Add("timed ability '" + a.id + "' has no duration");
            }
            // Runs after the ability loop because it reads abilityIds. An empty abilityId is
            // allowed, but a non-empty one must name an ability collected above.
            foreach (var c in cues)
                if (c != null && !string.IsNullOrEmpty(c.abilityId) && !abilityIds.Contains(c.abilityId))
                    problems.Add("cue '" + c.id + "' uses unknown ability '" + c.abilityId + "'");
            // Every DefensiveKind value needs a consumable whose effect matches, so adding a value
            // to that enum without a consumable makes validation fail.
            foreach (DefensiveKind kind in Enum.GetValues(typeof(DefensiveKind)))
                if (Consumable(kind) == null) problems.Add("no consumable for " + kind);
            return problems.Count == 0;
        }

        /// <summary>
        /// Each lookup returns the first entry whose id matches, or null. String == is an ordinal,
        /// case-sensitive comparison.
        /// </summary>
        public CueDefinition Cue(string id) => cues.Find(c => c.id == id);
        public ChalkDefinition Chalk(string id) => chalk.Find(c => c.id == id);
        public ConsumableDefinition Consumable(string id) => consumables.Find(c => c.id == id);
        /// <summary>
        /// Carpet, Cloth, Wheel, Table and Ability return null at once for a null or empty id and
        /// skip null entries.
        /// </summary>
        public CarpetDefinition Carpet(string id) => string.IsNullOrEmpty(id) ? null : carpets.Find(c => c != null && c.id == id);
        public ClothDefinition Cloth(string id) => string.IsNullOrEmpty(id) ? null : cloths.Find(c => c != null && c.id == id);
        public AimWheelDefinition Wheel(string id) => string.IsNullOrEmpty(id) ? null : wheels.Find(c => c != null && c.id == id);
        public TableDefinition Table(string id) => !string.IsNullOrEmpty(id) && tables != null ? tables.Find(c => c != null && c.id == id) : null;
        /// <summary>
        /// Matches on effect rather than id; if several consumables share an effect, the first in
        /// list order wins.
        /// </summary>
        public ConsumableDefinition Consumable(DefensiveKind kind) => consumables.Find(c => c.effect == kind);
        public AbilityDefinition Ability(string id) => string.IsNullOrEmpty(id) ? null : abilities.Find(a => a.id == id);

        /// <summary>
        /// Searches cue, chalk, consumable, carpet, cloth, wheel, then table and returns the first
        /// hit, so with a repeated id the earlier category wins. Abilities are never returned. The
        /// casts give the ?? chain a common ShopItem type.
        /// </summary>
        public ShopItem Item(string id) => (ShopItem)Cue(id) ?? Chalk(id) ?? (ShopItem)Consumable(id) ?? Carpet(id) ?? Cloth(id) ?? (ShopItem)Wheel(id) ?? Table(id);

        /// <summary>
        /// Each starter property picks the first entry flagged starter, else the first entry of the
        /// list, else null. Only the flag matters here, while Validate also wants that starter
        /// priced 0. In the built-in catalog this is Balanced Cue.
        /// </summary>
        public CueDefinition StarterCue => cues.Find(c => c.starter) ?? (cues.Count > 0 ? cues[0] : null);
        public ChalkDefinition StarterChalk => chalk.Find(c => c.starter) ?? (chalk.Count > 0 ? chalk[0] : null);
        public CarpetDefinition StarterCarpet => carpets.Find(c => c != null && c.starter) ?? (carpets.Count > 0 ? carpets[0] : null);
        public ClothDefinition StarterCloth => cloths.Find(c => c != null && c.starter) ?? (cloths.Count > 0 ? cloths[0] : null);
        public AimWheelDefinition StarterWheel => wheels.Find(c => c != null && c.starter) ?? (wheels.Count > 0 ? wheels[0] : null);
        /// <summary>
        /// A null tables list yields null.
        /// </summary>
        public TableDefinition StarterTable => tables?.Find(c => c != null && c.starter) ?? (tables != null && tables.Count > 0 ? tables[0] : null);

        /// <summary>
        /// Builds a new account's starting values from the starter properties. With the built-in
        /// catalog this gives cue.balanced, chalk.standard, carpet.classic_burgundy,
        /// cloth.classic_green, wheel.walnut and table.classic, 0 gold, a stack cap of 99 and the
        /// starter ability ability.power_shot.
        /// </summary>
        public PlayerDataDefaults CreateAccountDefaults()
        {
            // Each starter id becomes an empty string when its category has no entry to pick.
            var defaults = new PlayerDataDefaults
            {
                starterCue = StarterCue?.id ?? "",
                starterChalk = StarterChalk?.id ?? "",
                starterCarpet = StarterCarpet?.id ?? "",
                starterCloth = StarterCloth?.id ?? "",
                starterWheel = StarterWheel?.id ?? "",
                starterTable = StarterTable?.id ?? "",
                startingGold = startingGold,
                maxStack = Mathf.Max(1, maxConsumableStack),
            };
            // Every cue flagged starter contributes its ability, not just the one StarterCue
            // returned, and cues without an ability add nothing.
            foreach (var cue in cues)
                if (cue.starter && !string.IsNullOrEmpty(cue.abilityId)) defaults.starterAbilities.Add(cue.abilityId);
            return defaults;
        }

        /// <summary>
        /// Adds the cue's and the chalk's stats, then clamps each bonus between 0 and its cap, so
        /// no equipment combination exceeds the caps below or goes negative. A null cue or chalk
        /// contributes default stats.
        /// </summary>
        public static ShotStats Combine(CueDefinition cue, ChalkDefinition chalkItem)
        {
            var total = (cue?.stats ?? default) + (chalkItem?.stats ?? default);
            // For example, a combined powerBonus of 0.15 comes back as 0.12, and a negative sum
            // comes back as 0.
            total.powerBonus = Mathf.Clamp(total.powerBonus, 0f, MaxPowerBonus);
            total.spinBonus = Mathf.Clamp(total.spinBonus, 0f, MaxSpinBonus);
            total.guideBonus = Mathf.Clamp(total.guideBonus, 0f, MaxGuideBonus);
            return total;
        }

        /// <summary>
        /// Caps applied by Combine. The built-in bonuses stay under them: Power Cue 0.06 plus Power
        /// Chalk 0.04 is 0.10 power, Spin Cue 0.20 plus Precision Chalk 0.15 is 0.35 spin, and the
        /// Mr. Pool Cue's 0.25 guide has no chalk guide bonus to add.
        /// </summary>
        public const float MaxPowerBonus = 0.12f;
        public const float MaxSpinBonus = 0.40f;
        public const float MaxGuideBonus = 0.60f;

        /// <summary>Tournament green, used by the Classic Green cloth.</summary>
        public static readonly Color ClassicGreen = new Color(0.035f, 0.335f, 0.185f);

        // -------------------------------------------------------------------------
        // Built-in defaults
        // -------------------------------------------------------------------------

        public static ItemCatalog CreateDefault()
        {
            // CreateInstance makes an in-memory object that has no asset file behind it.
            var catalog = CreateInstance<ItemCatalog>();
            catalog.name = "ElteRelCatalog (built-in)";
            // DontSave keeps Unity from saving this object into a scene or asset and from
            // unloading it as unused, so the cached fallback survives scene changes.
            catalog.hideFlags = HideFlags.DontSave;
            // Fill stamps the current contentVersion, so Current never runs Upgrade on this
            // instance.
            catalog.Fill();
            return catalog;
        }

        /// <summary>Populates this instance with the built-in item list.</summary>
        public void Fill()
        {
            // Every list is emptied first, so calling Fill on an asset discards all Inspector
            // edits and custom items in it.
            cues.Clear();
            chalk.Clear();
            consumables.Clear();
            abilities.Clear();
            carpets.Clear();
            cloths.Clear();
            wheels.Clear();
            tables.Clear();
            startingGold = 0;
            maxConsumableStack = 99;
            // The content counts as fully current, since everything Upgrade would add is built
            // directly below.
            contentVersion = CurrentContentVersion;

            // Power Shot's powerMultiplier of 1.25 is the +25% in its text. A multiplier of 1
            // leaves that channel unchanged, which is why every effect sets all of them
            // explicitly.
            abilities.Add(new AbilityDefinition
            {
                id = "ability.power_shot", displayName = "Power Shot",
                description = "+25% shot speed for one shot (never above the speed cap).",
                activation = AbilityActivation.NextShot, cooldownTurns = 3,
                effects = new AbilityEffects { powerMultiplier = 1.25f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Power }
            });
            // Has the same values as PrecisionAimDefinition, which Upgrade uses to refresh older
            // assets; a change to one should go into the other.
            abilities.Add(new AbilityDefinition
            {
                id = Ids.PrecisionAim, displayName = "Precision Aim",
                description = "Doubles your aiming guide length and shows one additional rebound for your entire turn. Expires after you take your shot.",
                activation = AbilityActivation.NextShot, cooldownTurns = 2,
                effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 2f, guideExtraRebounds = 1, presentationSpeed = 1f, visual = AbilityVisual.Focus }
            });
            // spinMultiplier 1.5 is the +50% in the description.
            abilities.Add(new AbilityDefinition
            {
                id = "ability.spin_control", displayName = "Spin Control",
                description = "+50% draw, follow and english from the same cue-tip offset for one shot.",
                activation = AbilityActivation.NextShot, cooldownTurns = 2, requiresSpin = true,
                effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1.5f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Spin }
            });
            // powerMultiplier 1.2 is the +20% in the description.
            abilities.Add(new AbilityDefinition
            {
                id = "ability.thunder_breaker", displayName = "Thunder Breaker",
                description = "+20% shot speed with a lightning strike effect. The lightning is visual only.",
                activation = AbilityActivation.NextShot, cooldownTurns = 4,
                effects = new AbilityEffects { powerMultiplier = 1.2f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Lightning }
            });
            // The remaining abilities come from the factories Upgrade also uses, so both paths
            // build the same definitions.
            abilities.Add(TimeFreezeDefinition());
            abilities.Add(DragonsWrathDefinition());
            abilities.Add(BlackHoleDefinition());
            abilities.Add(PoisonTrailDefinition());
            abilities.Add(DesertDriftDefinition());
            abilities.Add(SmokeBombDefinition());
            abilities.Add(AnchorDropDefinition());

            // Cues
            var maple = new Color(0.90f, 0.78f, 0.56f);
            // Shared wood and metal colours reused by several cue skins below.
            var walnut = new Color(0.33f, 0.13f, 0.08f);
            var nickel = new Color(0.82f, 0.83f, 0.86f);
            var ebony = new Color(0.20f, 0.20f, 0.22f);
            // The only cue flagged starter. Its price stays at the field default, and Validate
            // needs a starter cue priced 0. Its Power Shot also becomes a starter ability in
            // CreateAccountDefaults.
            cues.Add(new CueDefinition
            {
                id = Ids.BalancedCue, displayName = "Balanced Cue", starter = true, rarity = Rarity.Common,
                description = "A dependable maple house cue. Standard performance.",
                abilityId = Ids.PowerShot,
                skin = new CueSkin { shaft = maple, forearm = walnut, points = maple, wrap = ebony, sleeve = walnut, rings = nickel }
            });
            // Cue stats feed Combine; here only powerBonus (0.06) is set.
            cues.Add(new CueDefinition
            {
                id = Ids.PowerCue, displayName = "Power Cue", price = 1200, rarity = Rarity.Rare,
                description = "Stiff ebony butt for a firmer break.",
                abilityId = Ids.PowerShot, stats = new ShotStats { powerBonus = 0.06f },
                skin = new CueSkin { shaft = maple, forearm = new Color(0.08f, 0.08f, 0.09f), points = new Color(0.85f, 0.16f, 0.12f), wrap = new Color(0.55f, 0.08f, 0.06f), sleeve = new Color(0.08f, 0.08f, 0.09f), rings = new Color(0.90f, 0.75f, 0.30f) }
            });
            // The literal display name equals MrPoolCueName. Upgrade's version-10 step gives that
            // same name and description to older assets still called Precision Cue.
            cues.Add(new CueDefinition
            {
                id = Ids.PrecisionCue, displayName = "Mr. Pool Cue", price = 1200, rarity = Rarity.Rare,
                description = MrPoolCueDescription,
                abilityId = Ids.PrecisionAim, stats = new ShotStats { guideBonus = 0.25f },
                skin = new CueSkin { shaft = new Color(0.93f, 0.86f, 0.70f), forearm = new Color(0.12f, 0.20f, 0.36f), points = new Color(0.86f, 0.88f, 0.92f), wrap = new Color(0.10f, 0.14f, 0.24f), sleeve = new Color(0.12f, 0.20f, 0.36f), rings = nickel }
            });
            cues.Add(new CueDefinition
            {
                id = Ids.SpinCue, displayName = "Spin Cue", price = 1500, rarity = Rarity.Rare,
                description = "Soft tip that grips the cue ball.",
                abilityId = Ids.SpinControl, stats = new ShotStats { spinBonus = 0.20f },
                skin = new CueSkin { shaft = maple, forearm = new Color(0.10f, 0.32f, 0.22f), points = new Color(0.95f, 0.85f, 0.45f), wrap = new Color(0.05f, 0.18f, 0.12f), sleeve = new Color(0.10f, 0.32f, 0.22f), rings = new Color(0.95f, 0.85f, 0.45f) }
            });
            // Premium-priced at ChronoCueGems (75). ChronoCueDescription states the same price in
            // text, so the two change together.
            cues.Add(new CueDefinition
            {
                id = Ids.ChronoCue, displayName = "Chrono Cue", currency = Currency.Premium,
                price = ChronoCueGems, rarity = Rarity.Mythic, description = ChronoCueDescription, abilityId = Ids.TimeFreeze,
                skin = new CueSkin { shaft = new Color(0.88f, 0.80f, 0.62f), forearm = new Color(0.24f, 0.18f, 0.12f), points = new Color(0.78f, 0.60f, 0.30f), wrap = new Color(0.15f, 0.12f, 0.10f), sleeve = new Color(0.30f, 0.50f, 0.62f), rings = new Color(0.78f, 0.60f, 0.30f), glow = 0.30f }
            });
            cues.Add(new CueDefinition
            {
                id = Ids.ThunderCue, displayName = "Thunder Cue", price = 3500, rarity = Rarity.Epic,
                description = "Storm-blue with crackling inlays.", abilityId = Ids.ThunderBreaker,
                skin = new CueSkin { shaft = new Color(0.86f, 0.84f, 0.80f), forearm = new Color(0.06f, 0.10f, 0.24f), points = new Color(0.45f, 0.80f, 1.00f), wrap = new Color(0.08f, 0.10f, 0.18f), sleeve = new Color(0.06f, 0.10f, 0.24f), rings = new Color(0.98f, 0.92f, 0.40f), glow = 0.9f }
            });
            cues.Add(new CueDefinition
            {
                id = Ids.DragonCue, displayName = "Dragon Cue", price = 4500, rarity = Rarity.Legendary,
                description = "Scaled crimson butt with ember inlays.", abilityId = Ids.DragonsWrath,
                skin = new CueSkin { shaft = new Color(0.90f, 0.80f, 0.60f), forearm = new Color(0.36f, 0.04f, 0.03f), points = new Color(1.00f, 0.55f, 0.12f), wrap = new Color(0.12f, 0.03f, 0.02f), sleeve = new Color(0.36f, 0.04f, 0.03f), rings = new Color(1.00f, 0.75f, 0.20f), glow = 1.1f }
            });
            {
                // These cues come from factories shared with Upgrade, which adds them to older
                // assets that lack them.
                cues.Add(SpaceCueDefinition());
                cues.Add(WizardStickDefinition());
                cues.Add(HolsterCueDefinition());
                cues.Add(NinjaCueDefinition());
                cues.Add(AnchorCueDefinition());
                // ApplyDecor looks cues up by id, so it must run after every listed cue, Space Cue
                // included, has been added. With onlyUnset left false, it overwrites each listed
                // cue's decor.
                ApplyDecor();
            }

            // Chalk
            chalk.Add(new ChalkDefinition { id = Ids.StandardChalk, displayName = "Standard Chalk", starter = true, rarity = Rarity.Common, description = "Classic blue chalk. Normal performance.", color = new Color(0.22f, 0.48f, 0.86f) });
            // The Standard Chalk entry above is the starter chalk that Validate requires. The
            // others add spinBonus 0.15 or powerBonus 0.04 through Combine, and Arcane Chalk sets
            // only a cosmetic effect.
            chalk.Add(new ChalkDefinition { id = Ids.PrecisionChalk, displayName = "Precision Chalk", price = 600, rarity = Rarity.Rare, description = "Finer grit for better tip grip.", color = new Color(0.25f, 0.75f, 0.55f), stats = new ShotStats { spinBonus = 0.15f } });
            chalk.Add(new ChalkDefinition { id = Ids.PowerChalk, displayName = "Power Chalk", price = 800, rarity = Rarity.Rare, description = "Firm contact for a little extra pace.", color = new Color(0.88f, 0.30f, 0.20f), stats = new ShotStats { powerBonus = 0.04f } });
            chalk.Add(new ChalkDefinition { id = Ids.ArcaneChalk, displayName = "Arcane Chalk", price = 1000, rarity = Rarity.Epic, description = "Leaves a violet trail behind your cue ball. Cosmetic only.", color = new Color(0.62f, 0.35f, 0.95f), effect = ChalkEffect.ArcaneTrail });

            // Consumables (the four shop items)
            consumables.Add(new ConsumableDefinition { id = Ids.Shield, displayName = "Ability Shield", price = 500, rarity = Rarity.Rare, effect = DefensiveKind.AbilityShield, description = "Raise it during a match: blocks the next opponent ability aimed at you (Sealing Curse, Ability Breaker). Used up only when it blocks something. One raised at a time." });
            // Each consumable sets a distinct DefensiveKind effect; Validate fails if any value of
            // that enum has no consumable.
            consumables.Add(new ConsumableDefinition { id = Ids.Breaker, displayName = "Ability Breaker", price = 800, rarity = Rarity.Rare, effect = DefensiveKind.AbilityBreaker, description = "Cancels the opponent's armed ability before it fires. Can't stop an ability that is already running." });
            consumables.Add(new ConsumableDefinition { id = Ids.Curse, displayName = "Sealing Curse", price = 1200, rarity = Rarity.Epic, effect = DefensiveKind.SealingCurse, description = "The opponent can't use abilities during their next turn. Aiming, shooting and physics are untouched." });
            consumables.Add(new ConsumableDefinition { id = Ids.CooldownReset, displayName = "Cooldown Reset", price = 900, rarity = Rarity.Rare, effect = DefensiveKind.CooldownReset, description = "Makes your ability ready again once (not for abilities marked as non-resettable, e.g. Dragon's Wrath)." });

            // The static builders return fresh lists, and Upgrade uses the same builders for older
            // assets.
            carpets.AddRange(DefaultCarpets());
            cloths.AddRange(DefaultCloths());
            wheels.AddRange(DefaultWheels());
            // Character sets are added last. Tables were emptied above, so Classic Walnut becomes
            // the first and starter table, and the set cloths and carpets follow the default ones.
            AddCharacterSets();
        }

        /// <summary>The character equipment sets: tables, cloths and carpets.</summary>
        public static (List<TableDefinition> tables, List<ClothDefinition> cloths, List<CarpetDefinition> carpets) CharacterSets()
        {
            // Builds new lists on every call, so each catalog that takes them gets its own
            // instances.
            var tables = new List<TableDefinition>();
            // The starter table has an empty theme; the other two name a theme string and are
            // Premium-priced.
            tables.Add(new TableDefinition
            {
                id = "table.classic", displayName = "Classic Walnut", starter = true, rarity = Rarity.Common,
                theme = "", description = "Lacquered walnut rails with brass caps and pearl sights, as on every club table. Cosmetic only."
            });
            tables.Add(new TableDefinition
            {
                id = "table.witch", displayName = "Witch's Table", currency = Currency.Premium, price = 13, rarity = Rarity.Legendary,
                theme = "witch",
                description = "Reruru's enchanted table: violet-black wood, gold caps and sights, gold runes and stars between them. Cosmetic only: same size, pockets and physics."
            });
            // Premium prices for tables and set items are written as literals, not through the gem
            // constants.
            tables.Add(new TableDefinition
            {
                id = "table.gunslinger", displayName = "Gunslinger's Table", currency = Currency.Premium, price = 18, rarity = Rarity.Mythic,
                theme = "frontier",
                description = "Holster's masterpiece: near-black walnut, engraved gunmetal with silver beads and rivets, embossed oxblood leather, sheriff-star corner guards. Cosmetic only: same size, pockets and physics."
            });
            var cloths = new List<ClothDefinition>();
            // Priced through PremiumCarpetGems (10), unlike the literal prices of the other set
            // items.
            cloths.Add(new ClothDefinition
            {
                id = "cloth.midnight_garden", displayName = "Midnight Garden", currency = Currency.Premium,
                price = PremiumCarpetGems, rarity = Rarity.Legendary, pattern = ClothPattern.Starry,
                color = new Color(0.17f, 0.09f, 0.30f), patternStrength = 2.2f,
                description = "Reruru's midnight-violet cloth woven with faint stars and a ring of runes. Cosmetic only."
            });
            cloths.Add(new ClothDefinition
            {
                id = "cloth.gunslinger", displayName = "Gunslinger Red & Black", currency = Currency.Premium,
                price = 15, rarity = Rarity.Mythic, pattern = ClothPattern.Showdown,
                color = new Color(0.40f, 0.045f, 0.055f), patternStrength = 9f,
                description = "Holster's crimson cloth with a black border band, a black pinstripe frame and a sheriff-star outline. Cosmetic only."
            });
            // Both set carpets name an environment string besides their colours; the default
            // carpets set none.
            var carpets = new List<CarpetDefinition>();
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.witch_garden", displayName = "Witch's Garden", currency = Currency.Premium,
                price = 15, rarity = Rarity.Legendary, environment = "witch_garden",
                pattern = CarpetPattern.Damask, baseColor = new Color(0.10f, 0.06f, 0.14f),
                patternColor = new Color(0.08f, 0.15f, 0.10f), trimColor = new Color(0.95f, 0.75f, 0.36f),
                description = "Reruru's whole garden around your table: moss and violet light, twisted trees, friendly pumpkins and glowing mushrooms. Cosmetic only."
            });
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.gunslinger_saloon", displayName = "Gunslinger's Saloon", currency = Currency.Premium,
                price = 20, rarity = Rarity.Mythic, environment = "desert_town",
                pattern = CarpetPattern.Lattice, baseColor = new Color(0.25f, 0.12f, 0.13f),
                patternColor = new Color(0.15f, 0.09f, 0.06f), trimColor = new Color(0.60f, 0.44f, 0.23f),
                description = "Holster's private saloon around your table: a custom Western carpet with his family crest, walnut walls with silver stars, leather chairs and lanterns. Cosmetic only."
            });
            // Tuple order is tables, cloths, carpets, which the deconstruction in AddCharacterSets
            // relies on.
            return (tables, cloths, carpets);
        }

        /// <summary>
        /// Merges CharacterSets into this catalog, adding only ids not already in the same list. An
        /// asset's edited versions are kept, and a second call adds nothing.
        /// </summary>
        private void AddCharacterSets()
        {
            // The locals shadow the fields, which is why the fields are reached through this.
            var (tables, cloths, carpets) = CharacterSets();
            // An older asset may have no tables list, so it is created before the Table lookups
            // and Add calls below.
            if (this.tables == null) this.tables = new List<TableDefinition>();
            // Table(t.id) searches this.tables, not the local list, so each check also sees
            // entries added earlier in the loop.
            foreach (var t in tables) if (Table(t.id) == null) this.tables.Add(t);
            foreach (var c in cloths) if (Cloth(c.id) == null) this.cloths.Add(c);
            foreach (var c in carpets) if (Carpet(c.id) == null) this.carpets.Add(c);
        }

        /// <summary>
        /// Builds the four built-in aim wheels: Walnut Classic is flagged starter, and the rest
        /// carry gold prices up to 2500.
        /// </summary>
        public static List<AimWheelDefinition> DefaultWheels()
        {
            var wheels = new List<AimWheelDefinition>();
            wheels.Add(new AimWheelDefinition
            {
                id = "wheel.walnut", displayName = "Walnut Classic", starter = true, rarity = Rarity.Common,
                description = "Oiled walnut with ivory diamond sights and brass bands, like the rail of a club table. Cosmetic only.",
                wood = new Color(0.36f, 0.20f, 0.10f), inlay = new Color(0.94f, 0.91f, 0.82f), cap = new Color(0.86f, 0.68f, 0.36f), gloss = 0.35f
            });
            wheels.Add(new AimWheelDefinition
            {
                id = "wheel.maple_pearl", displayName = "Maple & Pearl", price = 1000, rarity = Rarity.Rare,
                description = "Pale bird's-eye maple, the wood of a fine cue shaft, with mother-of-pearl sights and polished steel bands. Cosmetic only.",
                wood = new Color(0.86f, 0.72f, 0.50f), inlay = new Color(0.85f, 0.92f, 0.95f), cap = new Color(0.78f, 0.80f, 0.84f), gloss = 0.5f
            });
            wheels.Add(new AimWheelDefinition
            {
                id = "wheel.rosewood", displayName = "Crimson Rosewood", price = 1500, rarity = Rarity.Rare,
                description = "Deep red rosewood from a cue's forearm, with ivory sights and brass bands. Cosmetic only.",
                wood = new Color(0.42f, 0.09f, 0.07f), inlay = new Color(0.95f, 0.90f, 0.78f), cap = new Color(0.88f, 0.66f, 0.30f), gloss = 0.55f
            });
            wheels.Add(new AimWheelDefinition
            {
                id = "wheel.ebony_gold", displayName = "Ebony & Gold", price = 2500, rarity = Rarity.Epic,
                description = "Piano-lacquered ebony with gold sights and gold bands, as on a tournament cue's butt. Cosmetic only.",
                wood = new Color(0.07f, 0.06f, 0.06f), inlay = new Color(1.00f, 0.82f, 0.38f), cap = new Color(0.98f, 0.78f, 0.32f), gloss = 0.85f
            });
            return wheels;
        }

        /// <summary>
        /// Built-in cloths; Classic Green is the starter and uses the shared ClassicGreen colour.
        /// </summary>
        public static List<ClothDefinition> DefaultCloths()
        {
            var cloths = new List<ClothDefinition>();
            cloths.Add(new ClothDefinition { id = "cloth.classic_green", displayName = "Classic Green", starter = true, rarity = Rarity.Common, description = "Tournament-green worsted cloth, as on every championship table. Cosmetic only.", pattern = ClothPattern.Plain, color = ClassicGreen });
            cloths.Add(new ClothDefinition { id = "cloth.crimson", displayName = "Crimson Diamond", price = 1500, rarity = Rarity.Rare, description = "Deep crimson cloth with a fine diamond lattice woven into the nap. Cosmetic only.", pattern = ClothPattern.Diamond, color = new Color(0.50f, 0.06f, 0.08f) });
            cloths.Add(new ClothDefinition { id = "cloth.royal_blue", displayName = "Royal Blue", price = 1500, rarity = Rarity.Rare, description = "Electric tournament blue with pinstripes down the table and a rope band along the cushions. Cosmetic only.", pattern = ClothPattern.Pinstripe, color = new Color(0.05f, 0.24f, 0.56f) });
            // Among these, only Onyx sets patternStrength; the others keep the field default.
            cloths.Add(new ClothDefinition { id = "cloth.onyx", displayName = "Onyx Black", price = 3000, rarity = Rarity.Epic, description = "Charcoal-black cloth with a silvered compass medallion around the centre spot and a scrolled border. Cosmetic only.", pattern = ClothPattern.Medallion, color = new Color(0.05f, 0.054f, 0.062f), patternStrength = 6f });
            return cloths;
        }

        /// <summary>
        /// Built-in carpets, used by Fill and by Upgrade's version-6 step to add any that an older
        /// asset lacks.
        /// </summary>
        public static List<CarpetDefinition> DefaultCarpets()
        {
            var carpets = new List<CarpetDefinition>();
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.classic_burgundy", displayName = "Classic Burgundy", starter = true, rarity = Rarity.Common,
                description = "Rich burgundy club carpet with damask medallions and a gold inlay border. Cosmetic only.",
                pattern = CarpetPattern.Damask, baseColor = new Color(0.36f, 0.055f, 0.075f), patternColor = new Color(0.25f, 0.035f, 0.05f), trimColor = new Color(0.83f, 0.65f, 0.32f)
            });
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.royal_emerald", displayName = "Royal Emerald", price = 1500, rarity = Rarity.Rare,
                description = "Deep emerald pile with a fine gold lattice, as laid in the grand billiard halls. Cosmetic only.",
                pattern = CarpetPattern.Lattice, baseColor = new Color(0.04f, 0.20f, 0.13f), patternColor = new Color(0.025f, 0.12f, 0.08f), trimColor = new Color(0.86f, 0.70f, 0.36f)
            });
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.midnight_sapphire", displayName = "Midnight Sapphire", price = 2500, rarity = Rarity.Epic,
                description = "Night-blue damask with silver inlay, for a cooler room. Cosmetic only.",
                pattern = CarpetPattern.Damask, baseColor = new Color(0.05f, 0.08f, 0.20f), patternColor = new Color(0.03f, 0.05f, 0.13f), trimColor = new Color(0.78f, 0.80f, 0.86f)
            });
            // Premium carpets are priced with PremiumCarpetGems, but their descriptions state 10
            // Gems in text, so changing the constant needs the text changed too.
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.dragons_wrath", displayName = "Dragon's Wrath", currency = Currency.Premium, price = PremiumCarpetGems, rarity = Rarity.Legendary,
                description = "Black-crimson carpet woven with coiled dragons and gold flame scrollwork. Purchase: 10 Gems, once. Cosmetic only.",
                pattern = CarpetPattern.Dragon, baseColor = new Color(0.07f, 0.02f, 0.025f), patternColor = new Color(0.50f, 0.06f, 0.05f), trimColor = new Color(0.90f, 0.66f, 0.26f)
            });
            carpets.Add(new CarpetDefinition
            {
                id = "carpet.tigers_instinct", displayName = "Tiger's Instinct", currency = Currency.Premium, price = PremiumCarpetGems, rarity = Rarity.Legendary,
                description = "Burnt-orange pile with black tiger stripes and a dark bronze border. Purchase: 10 Gems, once. Cosmetic only.",
                pattern = CarpetPattern.Tiger, baseColor = new Color(0.62f, 0.27f, 0.06f), patternColor = new Color(0.05f, 0.035f, 0.03f), trimColor = new Color(0.78f, 0.55f, 0.24f)
            });
            return carpets;
        }

        /// <summary>Reruru's Wizard Stick, unlocked by her last story level; carries Poison Trail.</summary>
        private static CueDefinition WizardStickDefinition()
        {
            // Priced 0 but not flagged starter, and gated by unlockLevelId =
            // WizardStickUnlockLevel. Validate's free-starter check ignores it because it only
            // counts starter cues.
            return new CueDefinition
            {
                id = "cue.wizard_stick", displayName = "Wizard Stick", price = 0, rarity = Rarity.Legendary,
                description = "Reruru's staff, turned into a proper cue: deep purple with gold bands and stars, and a star crystal at the top. It strikes like any cue. Defeat Reruru in her last story level to unlock it.",
                abilityId = Ids.PoisonTrail, unlockLevelId = WizardStickUnlockLevel, lockedNote = "Defeat Reruru to unlock",
                skin = new CueSkin { style = CueStyle.WizardStaff, shaft = new Color(0.86f, 0.80f, 0.70f), forearm = new Color(0.20f, 0.07f, 0.34f), points = new Color(0.98f, 0.80f, 0.36f), wrap = new Color(0.12f, 0.04f, 0.20f), sleeve = new Color(0.26f, 0.09f, 0.42f), rings = new Color(0.98f, 0.80f, 0.36f), glow = 0.6f }
            };
        }

        /// <summary>Holster's Cue, unlocked by his last story level; carries Desert Drift.</summary>
        private static CueDefinition HolsterCueDefinition()
        {
            // Same unlock pattern as the Wizard Stick, keyed by HolsterCueUnlockLevel, with the
            // Frontier skin style and Desert Drift.
            return new CueDefinition
            {
                id = "cue.holster", displayName = "Holster's Cue", price = 0, rarity = Rarity.Legendary,
                description = "The fastest cue in the West: a dark polished-metal butt with brushed-silver bands, antique-gold star inlays and engraved scrollwork over a black leather grip. It plays like any fine cue. Defeat Holster in his last story level to unlock it.",
                abilityId = Ids.DesertDrift, unlockLevelId = HolsterCueUnlockLevel, lockedNote = "Defeat Holster to unlock",
                skin = new CueSkin { style = CueStyle.Frontier, shaft = new Color(0.90f, 0.82f, 0.66f), forearm = new Color(0.13f, 0.13f, 0.15f), points = new Color(0.84f, 0.66f, 0.32f), wrap = new Color(0.07f, 0.05f, 0.04f), sleeve = new Color(0.18f, 0.18f, 0.20f), rings = new Color(0.80f, 0.82f, 0.86f), glow = 0.15f }
            };
        }

        /// <summary>Kage's Cue, unlocked by his last story level; carries Smoke Bomb.</summary>
        private static CueDefinition NinjaCueDefinition()
        {
            // Unlock keyed by NinjaCueUnlockLevel; carries Smoke Bomb through Ids.SmokeBomb and
            // uses the Shinobi skin style.
            return new CueDefinition
            {
                id = "cue.ninja", displayName = "Kage's Cue", price = 0, rarity = Rarity.Legendary,
                description = "Forged like a kunai: a dark gunmetal butt with long blade-shaped silver inlays and engraved wave lines, a black silk diamond-wrap grip and a silver ring pommel. It plays like any fine cue. Defeat Kage in his last story level to unlock it.",
                abilityId = Ids.SmokeBomb, unlockLevelId = NinjaCueUnlockLevel, lockedNote = "Defeat Kage to unlock",
                skin = new CueSkin { style = CueStyle.Shinobi, shaft = new Color(0.88f, 0.84f, 0.76f), forearm = new Color(0.11f, 0.12f, 0.14f), points = new Color(0.78f, 0.80f, 0.85f), wrap = new Color(0.05f, 0.05f, 0.07f), sleeve = new Color(0.06f, 0.09f, 0.20f), rings = new Color(0.80f, 0.82f, 0.87f), glow = 0.1f }
            };
        }

        /// <summary>
        /// Shared by Fill and Upgrade. Upgrade's version-13 step also reads just its description
        /// when it restores entryLoss.
        /// </summary>
        private static AbilityDefinition DesertDriftDefinition()
        {
            // DesertDriftSettings.Default supplies the sand tuning, including the entryLoss that
            // the version-13 upgrade restores on assets where it is zero or less.
            return new AbilityDefinition
            {
                id = Ids.DesertDrift, displayName = "Desert Drift",
                description = "When your next shot is over, a wave of desert sand rolls across the table and settles in a few patches for your opponent's next turn. A ball that rolls into sand loses 80% of its speed at once, and keeps slowing while it's in it. The sand blows away when the turn comes back to you; nothing else about the table changes.",
                activation = AbilityActivation.NextShot, cooldownTurns = 6,
                board = BoardEffect.DesertDrift, drift = DesertDriftSettings.Default,
                effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Sand }
            };
        }

        /// <summary>
        /// Shared by Fill and Upgrade's version-15 step.
        /// </summary>
        private static AbilityDefinition SmokeBombDefinition()
        {
            // Uses BoardEffect.SmokeBomb with SmokeBombSettings.Default; all multipliers of 1
            // leave the shot itself unchanged.
            return new AbilityDefinition
            {
                id = Ids.SmokeBomb, displayName = "Smoke Bomb",
                description = "When your next shot is over and the table passes to your opponent, a smoke bomb bursts over it: thick smoke hides the balls, the pockets and the aiming guide for their whole turn, then clears when the turn comes back to you. It is only smoke: no ball moves, nothing on the table changes, and every rule stays the same.",
                activation = AbilityActivation.NextShot, cooldownTurns = 4,
                board = BoardEffect.SmokeBomb, smoke = SmokeBombSettings.Default,
                effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Smoke }
            };
        }

        /// <summary>Anchor Drop: a tap while your cue ball is rolling drops a heavy anchor onto it, stops it
        /// dead, and lets you drag a new direction before releasing one soft shove; the SAME shot then carries
        /// on and is judged normally (no second strike, no extra turn).</summary>
        private static AbilityDefinition AnchorDropDefinition()
        {
            // Targeted, with a 3-turn cooldown. Upgrade replaces any saved Anchor Drop with this
            // definition on every upgrade, so Inspector changes to it in an asset are lost then.
            return new AbilityDefinition
            {
                id = Ids.AnchorDrop, displayName = "Anchor Drop",
                description = "While your cue ball is rolling, tap Anchor Drop: a heavy anchor drops onto it and stops it right where it is. Aim a new direction from there and release the anchor -- the cue ball goes on (at a little less than the speed it had) and the SAME shot carries on and is judged normally. Once per shot; never a second shot or an extra turn. The other balls carry on as they were.",
                activation = AbilityActivation.Targeted, cooldownTurns = 3,
                board = BoardEffect.AnchorDrop, anchor = AnchorDropSettings.Default,
                effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Anchor }
            };
        }

        /// <summary>Captain Anchor's Cue, unlocked by his last story level; carries Anchor Drop.</summary>
        private static CueDefinition AnchorCueDefinition()
        {
            // Unlock keyed by AnchorCueUnlockLevel; Upgrade's version-16 step adds it to older
            // assets together with Anchor Drop.
            return new CueDefinition
            {
                id = Ids.AnchorCue, displayName = "Captain Anchor's Cue", price = 0, rarity = Rarity.Legendary,
                description = "A captain's cue: dark polished wood with gold anchor engravings, a nautical rope-wrapped grip, antique-brass bands and a carved brass butt cap. It plays like any fine cue. Defeat Captain Anchor in his last story level to unlock it.",
                abilityId = Ids.AnchorDrop, unlockLevelId = AnchorCueUnlockLevel, lockedNote = "Defeat Captain Anchor to unlock",
                skin = new CueSkin { style = CueStyle.Nautical, shaft = new Color(0.90f, 0.82f, 0.66f), forearm = new Color(0.17f, 0.09f, 0.05f), points = new Color(0.88f, 0.68f, 0.30f), wrap = new Color(0.62f, 0.50f, 0.32f), sleeve = new Color(0.12f, 0.06f, 0.035f), rings = new Color(0.80f, 0.60f, 0.28f), glow = 0.12f }
            };
        }

        /// <summary>Applies each built-in cue's decor. With <paramref name="onlyUnset"/>, only cues still on the
        /// default Points decor are changed, so an explicitly chosen style is kept.</summary>
        private void ApplyDecor(bool onlyUnset = false)
        {
            (string id, CueDecor decor)[] decors =
            {
                (Ids.BalancedCue, CueDecor.Points), (Ids.PowerCue, CueDecor.SharpPoints), (Ids.PrecisionCue, CueDecor.Diamonds),
                (Ids.SpinCue, CueDecor.Spiral), (Ids.ChronoCue, CueDecor.Clockwork), (Ids.ThunderCue, CueDecor.Lightning),
                (Ids.DragonCue, CueDecor.Scales), (Ids.SpaceCue, CueDecor.Cosmos)
            };
            // Balanced Cue maps to Points, the default decor, so its entry changes something only
            // when another decor was set and onlyUnset is false.
            foreach (var (id, decor) in decors)
            {
                // Cues missing from the catalog are skipped.
                var cue = Cue(id);
                // With onlyUnset, a cue that already has another decor keeps it. Example: an
                // upgraded asset's Space Cue was added still on Points and so gets Cosmos, while a
                // Power Cue set to Spiral stays Spiral.
                if (cue != null && (!onlyUnset || cue.skin.decor == CueDecor.Points)) cue.skin.decor = decor;
            }
        }

        /// <summary>
        /// Used as the gem price of the premium carpets and Midnight Garden, and also as the
        /// cooldownTurns of Time Freeze and Black Hole. Changing it changes those prices and both
        /// cooldowns.
        /// </summary>
        public const int PremiumCarpetGems = 10;

        /// <summary>
        /// Space Cue's gem price; SpaceCueDescription repeats the number in text.
        /// </summary>
        public const int SpecialCueGems = 35;
        /// <summary>
        /// Chrono Cue's gem price; ChronoCueDescription repeats the number in text.
        /// </summary>
        public const int ChronoCueGems = 75;
        /// <summary>
        /// Name that Upgrade's version-10 step gives the renamed cue; the built-in definition
        /// writes the same string as a literal.
        /// </summary>
        public const string MrPoolCueName = "Mr. Pool Cue";
        private const string MrPoolCueDescription = "Mr Pool's own cue: a low-deflection shaft and a longer sight line. Yours for good when you beat him at Level 6 of Story Mode, or buy it here.";
        private const string ChronoCueDescription = "Inlaid with clockwork brass. Its Time Freeze is the rarest power in the game. Purchase: 75 Gems, once. Activation: free.";
        private const string SpaceCueDescription = "Midnight shaft scattered with stars. Bends space itself. Purchase: 35 Gems, once. Activation: free.";

        private static CueDefinition SpaceCueDefinition()
        {
            return new CueDefinition
            {
                id = Ids.SpaceCue, displayName = "Space Cue", currency = Currency.Premium, price = SpecialCueGems, rarity = Rarity.Legendary,
                description = SpaceCueDescription, abilityId = Ids.BlackHole,
                skin = new CueSkin { shaft = new Color(0.82f, 0.80f, 0.86f), forearm = new Color(0.05f, 0.04f, 0.12f), points = new Color(0.62f, 0.40f, 1.00f), wrap = new Color(0.08f, 0.06f, 0.16f), sleeve = new Color(0.05f, 0.04f, 0.12f), rings = new Color(0.50f, 0.85f, 1.00f), glow = 1.0f }
            };
        }

        /// <summary>
        /// Only Upgrade calls this, and it must stay equal to the Precision Aim block in Fill.
        /// </summary>
        private static AbilityDefinition PrecisionAimDefinition() => new AbilityDefinition
        {
            id = Ids.PrecisionAim, displayName = "Precision Aim",
            description = "Doubles your aiming guide length and shows one additional rebound for your entire turn. Expires after you take your shot.",
            activation = AbilityActivation.NextShot, cooldownTurns = 2,
            effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 2f, guideExtraRebounds = 1, presentationSpeed = 1f, visual = AbilityVisual.Focus }
        };

        /// <summary>
        /// Timed with a 6-second duration, which satisfies Validate's positive-duration rule;
        /// cooldownTurns resolves to 10. Only Time Freeze sets anytime, and only it and Black Hole
        /// set cooldownCarriesOver.
        /// </summary>
        private static AbilityDefinition TimeFreezeDefinition() => new AbilityDefinition
        {
            id = Ids.TimeFreeze, displayName = "Time Freeze",
            description = "Stops every ball dead -- yours and your opponent's, all momentum gone -- and freezes the board for 6 s. Then your turn is over: your opponent plays next, with every ball where it stopped. Use it at any moment of a match, even in the opponent's turn or while balls are moving.",
            activation = AbilityActivation.Timed, durationSeconds = 6f, cooldownTurns = PremiumCarpetGems, cooldownCarriesOver = true, anytime = true,
            board = BoardEffect.FreezeBoard,
            effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.TimeStop }
        };

        /// <summary>
        /// resettable = false is the exception the Cooldown Reset description names, and
        /// powerMultiplier 1.3 is the +30% in the text.
        /// </summary>
        private static AbilityDefinition DragonsWrathDefinition() => new AbilityDefinition
        {
            id = Ids.DragonsWrath, displayName = "Dragon's Wrath", resettable = false,
            description = "+30% shot speed (never above the speed cap) and a large fire field ahead of the cue ball. Balls that run through the fire are pushed away from its heart and knocked off line.",
            activation = AbilityActivation.NextShot, cooldownTurns = 5,
            board = BoardEffect.FireField, fire = FireFieldSettings.Default,
            effects = new AbilityEffects { powerMultiplier = 1.3f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Fire }
        };

        /// <summary>
        /// Targeted, with no duration set, and a 10-turn cooldown through PremiumCarpetGems.
        /// </summary>
        private static AbilityDefinition BlackHoleDefinition() => new AbilityDefinition
        {
            id = Ids.BlackHole, displayName = "Black Hole",
            description = "Teleports your cue ball. Click a free spot on the table to open a black hole there: it pulls the cue ball in. Then click another free spot: the cue ball comes out there, at rest, and you aim and shoot from it as normal. Your turn continues; it isn't a shot or a foul.",
            activation = AbilityActivation.Targeted, cooldownTurns = PremiumCarpetGems, cooldownCarriesOver = true,
            board = BoardEffect.BlackHole,
            effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Void }
        };

        /// <summary>
        /// A 7-turn cooldown, the longest here after the two 10-turn abilities.
        /// </summary>
        private static AbilityDefinition PoisonTrailDefinition() => new AbilityDefinition
        {
            id = Ids.PoisonTrail, displayName = "Poison Trail",
            description = "Your next shot's cue ball leaves a glowing green trail on the cloth. If your opponent's cue ball touches it during their next turn, the ball turns poison-green and they lose a turn: that shot ends their turn, or if it was ending anyway, their next turn is skipped (no foul, no ball in hand). Your own cue ball is never affected; the trail works once.",
            activation = AbilityActivation.NextShot, cooldownTurns = 7,
            board = BoardEffect.PoisonTrail, poison = PoisonTrailSettings.Default,
            effects = new AbilityEffects { powerMultiplier = 1f, spinMultiplier = 1f, guideMultiplier = 1f, presentationSpeed = 1f, visual = AbilityVisual.Poison }
        };

        /// <summary>Brings an asset saved with older built-in content up to <see cref="CurrentContentVersion"/>.</summary>
        public void Upgrade()
        {
            // Each step checks the version loaded from the asset, and contentVersion is raised
            // only at the end. So every step above that version runs in this one call, and the
            // steps run in textual order, not version order, which matters where two steps touch
            // the same item.
            if (contentVersion < 2)
            {
                // ReplaceAbility swaps in a fresh definition outright, so any tuning saved in the
                // asset for these abilities is lost.
                ReplaceAbility(PrecisionAimDefinition());
                ReplaceAbility(TimeFreezeDefinition());
                ReplaceAbility(DragonsWrathDefinition());
                ReplaceAbility(BlackHoleDefinition());
                // A Space Cue added here still has the Points decor; for this old an asset, the
                // version-12 step's ApplyDecor(true) later gives it Cosmos.
                if (Cue(Ids.SpaceCue) == null) cues.Add(SpaceCueDefinition());
            }
            // For an asset below 2, Time Freeze and Black Hole are rebuilt several times; each
            // rebuild produces the same definition, so the end result is the same.
            if (contentVersion < 4) ReplaceAbility(TimeFreezeDefinition());
            if (contentVersion < 5) ReplaceAbility(BlackHoleDefinition());
            // Adds only carpets whose id is missing; existing ones keep their saved values.
            if (contentVersion < 6)
                foreach (var carpet in DefaultCarpets())
                    if (Carpet(carpet.id) == null) carpets.Add(carpet);
            // This version-3 step comes after the version-6 one, so for an asset below 3 both run
            // in that order.
            if (contentVersion < 3)
            {
                ReplaceAbility(TimeFreezeDefinition());
                ReplaceAbility(BlackHoleDefinition());
                // Chrono and Space are only adjusted when present; this step does not add them.
                var chrono = Cue(Ids.ChronoCue);
                if (chrono != null)
                {
                    chrono.rarity = Rarity.Mythic;
                    chrono.currency = Currency.Premium;
                    chrono.price = ChronoCueGems;
                    chrono.description = ChronoCueDescription;
                }
                var space = Cue(Ids.SpaceCue);
                if (space != null)
                {
                    space.currency = Currency.Premium;
                    space.price = SpecialCueGems;
                    space.description = SpaceCueDescription;
                }
            }
            // Sets both cues to SpecialCueGems (35). For an asset below 7 the version-14 step runs
            // afterwards and puts Chrono back to ChronoCueGems (75), so the end result is Chrono
            // 75 and Space 35.
            if (contentVersion < 7)
            {
                foreach (var (id, description) in new[] { (Ids.ChronoCue, ChronoCueDescription), (Ids.SpaceCue, SpaceCueDescription) })
                {
                    var cue = Cue(id);
                    // A cue that is not present is skipped.
                    if (cue == null) continue;
                    cue.currency = Currency.Premium;
                    cue.price = SpecialCueGems;
                    cue.description = description;
                }
            }
            if (contentVersion < 8)
            {
                // Older assets may have a null cloths list, which is created before the defaults
                // are added.
                if (cloths == null) cloths = new List<ClothDefinition>();
                foreach (var cloth in DefaultCloths())
                    if (Cloth(cloth.id) == null) cloths.Add(cloth);
            }
            if (contentVersion < 11)
            {
                // Each addition is guarded by an id check, so entries already present are left
                // untouched.
                if (Ability(Ids.PoisonTrail) == null) abilities.Add(PoisonTrailDefinition());
                if (Cue(Ids.WizardStick) == null) cues.Add(WizardStickDefinition());
            }
            // For assets below 8, the version-8 step above has already created the cloths list,
            // which AddCharacterSets adds to. This step also overwrites Chrono Cue's currency,
            // price and description.
            if (contentVersion < 14)
            {
                AddCharacterSets();
                var chrono = Cue(Ids.ChronoCue);
                if (chrono != null)
                {
                    chrono.currency = Currency.Premium;
                    chrono.price = ChronoCueGems;
                    chrono.description = ChronoCueDescription;
                }
            }
            // Runs before the version-12 step. An asset with no Desert Drift skips this and then
            // gets the full definition, with the default entryLoss, from that step. Only a saved
            // entryLoss of zero or less is replaced; a positive custom value stays.
            if (contentVersion < 13)
            {
                var drift = Ability(Ids.DesertDrift);
                if (drift != null && drift.drift.entryLoss <= 0f)
                {
                    drift.drift.entryLoss = DesertDriftSettings.Default.entryLoss;
                    drift.description = DesertDriftDefinition().description;
                }
            }
            if (contentVersion < 12)
            {
                if (Ability(Ids.DesertDrift) == null) abilities.Add(DesertDriftDefinition());
                if (Cue(Ids.HolsterCue) == null) cues.Add(HolsterCueDefinition());
                // onlyUnset keeps any decor a cue already has; only cues still on Points get their
                // built-in decor.
                ApplyDecor(true);
            }
            if (contentVersion < 10)
            {
                var precision = Cue(Ids.PrecisionCue);
                // Renames only while the name is still "Precision Cue", so a custom name is left
                // alone.
                if (precision != null && precision.displayName == "Precision Cue")
                {
                    precision.displayName = MrPoolCueName;
                    precision.description = MrPoolCueDescription;
                }
            }
            if (contentVersion < 15)
            {
                if (Ability(Ids.SmokeBomb) == null) abilities.Add(SmokeBombDefinition());
                if (Cue(Ids.NinjaCue) == null) cues.Add(NinjaCueDefinition());
            }
            if (contentVersion < 16)
            {
                if (Ability(Ids.AnchorDrop) == null) abilities.Add(AnchorDropDefinition());
                if (Cue(Ids.AnchorCue) == null) cues.Add(AnchorCueDefinition());
            }
            // Every upgrade from any older version replaces Anchor Drop with the current
            // definition, including one the version-16 step just added.
            if (contentVersion < CurrentContentVersion) ReplaceAbility(AnchorDropDefinition());
            // Creates the wheels list if needed, then adds any default wheel whose id is missing.
            if (contentVersion < 9)
            {
                if (wheels == null) wheels = new List<AimWheelDefinition>();
                foreach (var wheel in DefaultWheels())
                    if (Wheel(wheel.id) == null) wheels.Add(wheel);
            }
            // Stamping the version last makes Current skip Upgrade next time; nothing in Upgrade
            // writes the asset to disk.
            contentVersion = CurrentContentVersion;
        }

        /// <summary>
        /// Replaces the first ability with a matching id, skipping null entries, or appends the
        /// ability when none matches. Any later entries with the same id are left as they are.
        /// </summary>
        private void ReplaceAbility(AbilityDefinition ability)
        {
            var index = abilities.FindIndex(x => x != null && x.id == ability.id);
            if (index >= 0) abilities[index] = ability;
            else abilities.Add(ability);
        }
    }
}
