/*
 * Provides two interchangeable item sources and one player's match-time ability state.
 * SavedInventory counts and takes consumables through PlayerDataService. KitInventory does the
 * same against an in-memory dictionary. PlayerAbilities receives either one as its IItemSource.
 * Its counters and flags have internal setters, so they change only from inside this assembly, and
 * its Status property folds them into one indicator in a fixed priority order.
 */
using System.Collections.Generic;
using ElteRel.Progression;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ElteRel.Game.Abilities
{
    /// <summary>The player's saved inventory, consumed through the persistence layer
    /// so an item used in a match is gone everywhere, including after a quit.</summary>
    public sealed class SavedInventory : IItemSource
    {
        /// <summary>
        /// A null item counts as zero without touching the save data.
        /// </summary>
        public int Count(ConsumableDefinition item) =>
            item != null ? PlayerDataService.Data.Count(item.id) : 0;
        public bool Consume(ConsumableDefinition item)
        {
            if (item == null)
            {
                return false;
            }
            // The count is read and lowered inside the Mutate callback, so both steps act on the
            // same data object. The callback yields false and writes nothing when none are left,
            // and yields true after taking one.
            return PlayerDataService.Mutate(d =>
            {
                int count = d.Count(item.id);
                if (count <= 0)
                {
                    return false;
                }
                d.SetCount(item.id, count - 1);
                return true;
            });
        }
    }

    /// <summary>An in-memory inventory for the self-tests and the training suite,
    /// which must not read or write anyone's save data.</summary>
    public sealed class KitInventory : IItemSource
    {
        /// <summary>
        /// Counts are keyed by item id, so two definitions that share an id share one count.
        /// </summary>
        readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        /// <summary>
        /// Returns this so calls chain. A null item is ignored, and a negative n is clamped to 0,
        /// so Add never lowers a count: Add(x, 3) then Add(x, -2) leaves 3.
        /// </summary>
        public KitInventory Add(ConsumableDefinition item, int n)
        {
            if (item != null)
            {
                counts[item.id] = Count(item) + Mathf.Max(0, n);
            }
            return this;
        }
        public int Count(ConsumableDefinition item) =>
            item != null && counts.TryGetValue(item.id, out int n) ? n : 0;
        public bool Consume(ConsumableDefinition item)
        {
            // Count returns 0 for a null item or an id never added, so both cases end here before
            // the dictionary indexer below could throw.
            if (Count(item) <= 0)
            {
                return false;
            }
            counts[item.id]--;
            return true;
        }
    }

    /// <summary>One player's runtime ability and item state for a match.</summary>
    public sealed class PlayerAbilities
    {
        public readonly int Index;
        public readonly string Name;
        public readonly AbilityDefinition Ability;
        public readonly ShotStats Stats;
        public readonly bool AbilitiesEnabled;
        public readonly bool ItemsEnabled;
        public readonly IItemSource Items;

        public int CooldownShots { get; internal set; }
        public int Uses { get; internal set; }
        /// <summary>Training only: the settings window's unlimited toggle.</summary>
        public bool Unlimited { get; set; }
        /// <summary>
        /// Unlimited, or a missing ability, starts no cooldown; otherwise the count is the
        /// ability's cooldownTurns, so a value of 3 there gives CooldownShots 3.
        /// </summary>
        internal void StartCooldown() => CooldownShots = Unlimited || Ability == null ? 0 : Ability.cooldownTurns;
        public bool Armed { get; internal set; }
        public float ActiveSecondsLeft { get; internal set; }
        public bool Sealed { get; internal set; }
        public bool SealPending { get; internal set; }
        public bool ShieldRaised { get; internal set; }
        internal readonly Dictionary<DefensiveKind, int> itemUses = new Dictionary<DefensiveKind, int>();

        public PlayerAbilities(int index, string name, AbilityDefinition ability, ShotStats stats,
            bool abilitiesEnabled = true, bool itemsEnabled = false, IItemSource items = null)
        {
            Index = index; Name = name; Ability = ability; Stats = stats;
            // Items count as enabled only when a source was given, whatever itemsEnabled says.
            AbilitiesEnabled = abilitiesEnabled; ItemsEnabled = itemsEnabled && items != null;
            Items = items;
        }

        public int ItemUses(DefensiveKind kind) =>
            itemUses.TryGetValue(kind, out int n) ? n : 0;

        /// <summary>The panel's indicator: what to show beside the player's name.</summary>
        public AbilityStatus Status
        {
            // The first matching check wins, so an active ability outranks Armed, which outranks
            // Sealed. Unlimited reports Ready before the use cap and the cooldown are looked at. A
            // maxUsesPerMatch of 0 or less sets no cap; with a cap of 2 and Uses 2 the result is
            // UsedUp even while a cooldown is still running.
            get
            {
                if (!AbilitiesEnabled)
                {
                    return AbilityStatus.Disabled;
                }
                if (Ability == null)
                {
                    return AbilityStatus.None;
                }
                if (ActiveSecondsLeft > 0f)
                {
                    return AbilityStatus.Active;
                }
                if (Armed)
                {
                    return AbilityStatus.Armed;
                }
                if (Sealed)
                {
                    return AbilityStatus.Sealed;
                }
                if (Unlimited)
                {
                    return AbilityStatus.Ready;
                }
                if (Ability.maxUsesPerMatch > 0 && Uses >= Ability.maxUsesPerMatch)
                {
                    return AbilityStatus.UsedUp;
                }
                if (CooldownShots > 0)
                {
                    return AbilityStatus.Cooldown;
                }
                return AbilityStatus.Ready;
            }
        }
    }
}
