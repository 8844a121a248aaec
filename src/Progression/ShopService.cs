using System;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>Fields every shop item shares.</summary>
    [Serializable]
    public abstract class ShopItem
    {
        [Tooltip("Stable unique id; saved in the player's data. Never rename a shipped id.")]
        public string id;
        public string displayName;
        [TextArea(2, 4)] public string description;
        public Currency currency;
        /// <summary>
        /// A starter priced 0 is never sold ("free and already yours").
        /// </summary>
        [Min(0)] public int price;

        // A story level (id) that must be beaten before this item can be had (or bought):
        // the story opponents' signature cues, chalks and wheels. Empty = no story
        // prerequisite. Unlocked items are earned in Story Mode, not in the shop.
        [Tooltip("A story level (id) that must be beaten before this item can be had; empty = none. Such an item can't be bought before.")]
        public string unlockLevelId = "";
        /// <summary>
        /// When this is empty, Buy substitutes "beat its story level first".
        /// </summary>
        [Tooltip("Shown on a locked item (\"Defeat Reruru to unlock\").")] public string lockedNote = "";
        public Rarity rarity;
        /// <summary>
        /// Starters also count as owned when the equipped carpet, cloth, wheel or table is
        /// resolved. Owns itself does not check this flag.
        /// </summary>
        [Tooltip("Owned by every new account (free starter item).")]
        public bool starter;

        public abstract ItemKind Kind { get; }
    }

    /// <summary>Cue items. A cue may also grant an ability (unlocked with ownership).</summary>
    [Serializable]
    public sealed class CueDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Cue;
        public CueSkin skin;
        public ShotStats stats;
        [Tooltip("Ability this cue unlocks and uses in matches (an AbilityDefinition id), or empty.")]
        public string abilityId;
    }

    /// <summary>Chalk items: shot stats plus a cosmetic effect and colour.</summary>
    [Serializable]
    public sealed class ChalkDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Chalk;
        public ShotStats stats;
        [Tooltip("Cosmetic only.")] public ChalkEffect effect;
        public Color color = new Color(0.2f, 0.45f, 0.85f);
    }

    /// <summary>
    /// A carpet equipment: a pattern in a main, a second and a trim colour, or a whole
    /// story environment instead of a carpet.
    /// </summary>
    [Serializable]
    public sealed class CarpetDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Carpet;
        public CarpetPattern pattern;
        [Tooltip("The pile's main colour.")]
        public Color baseColor = new Color(0.36f, 0.06f, 0.08f);
        [Tooltip("The pattern's second colour (medallions, lattice, dragons, stripes).")]
        public Color patternColor = new Color(0.25f, 0.04f, 0.06f);
        [Tooltip("Inlay and border colour (gold, brass, silver).")]
        public Color trimColor = new Color(0.82f, 0.64f, 0.3f);
        [Tooltip("A whole room instead of a carpet: a story character's surroundings (a StageEnvironments id, e.g. the Witch's Garden), or empty for a carpet.")]
        public string environment = "";
    }

    /// <summary>
    /// A cloth equipment, worn per player: a felt colour with a woven motif.
    /// </summary>
    [Serializable]
    public sealed class ClothDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Cloth;
        public ClothPattern pattern;
        [Tooltip("The felt colour.")]
        public Color color = new Color(0.05f, 0.42f, 0.22f);
        [Tooltip("How strongly the woven motif shows (0 = invisible, 1 = default: +10% brightness). Keep it low on light cloth: balls must stay clear.")]
        [Range(0f, 8f)] public float patternStrength = 1f;
    }

    /// <summary>
    /// An aiming wheel, worn per player: its wood, inlays, metal bands and gloss.
    /// </summary>
    [Serializable]
    public sealed class AimWheelDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Wheel;
        [Tooltip("The wheel's wood.")]
        public Color wood = new Color(0.36f, 0.2f, 0.1f);
        [Tooltip("The diamond-sight inlays around it.")]
        public Color inlay = new Color(0.94f, 0.91f, 0.82f);
        [Tooltip("The metal bands at both ends.")]
        public Color cap = new Color(0.86f, 0.68f, 0.36f);
        [Tooltip("Lacquer gloss (0 = matte oiled wood, 1 = piano lacquer).")]
        [Range(0f, 1f)] public float gloss = 0.4f;
    }

    /// <summary>
    /// A table design, worn per player: the table's dress (a theme id), or the classic
    /// walnut table when empty.
    /// </summary>
    [Serializable]
    public sealed class TableDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Table;
        [Tooltip("The table's dress (a TableThemes id: \"witch\", \"frontier\"), or empty for the classic walnut table.")]
        public string theme = "";
    }

    /// <summary>
    /// Consumables: items kept in stock and used up in a match.
    /// </summary>
    [Serializable]
    public sealed class ConsumableDefinition : ShopItem
    {
        public override ItemKind Kind => ItemKind.Consumable;
        public DefensiveKind effect;
        [Tooltip("How many of this item one player may use in one match.")]
        [Min(1)] public int maxUsesPerMatch = 1;
    }
}
