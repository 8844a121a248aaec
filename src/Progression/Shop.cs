/*
 * Sells and equips items by reading ItemCatalog.Current and writing the player's save through
 * PlayerDataService. Ownership and equip queries read the saved data directly. Each equipped
 * carpet, cloth, wheel and table slot resolves to the catalog's starter item when the saved choice
 * is unknown or not owned. Buy runs a fixed series of rejections, then spends and grants inside a
 * single Mutate that re-checks duplicates and the stack cap. Equip only writes the slot after an
 * ownership check. Every outcome comes back as a PurchaseResult carrying a message and the current
 * balance of the relevant currency.
 */
using System;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>
    /// The purchase service. A purchase spends its currency and grants the item together
    /// in one PlayerDataService.Mutate (one save); if that fails nothing changes.
    /// </summary>
    public static class Shop
    {
        /// <summary>
        /// Set for the whole of Buy and cleared in its finally block, so every return or exception
        /// resets it. A Buy entered while it is set returns Busy without touching the save.
        /// </summary>
        static bool busy;

        /// <summary>
        /// Reads ItemCatalog.Current on every access, so each call sees whichever catalog is
        /// current at that moment.
        /// </summary>
        public static ItemCatalog Catalog => ItemCatalog.Current;

        /// <summary>True when the player already has the item (cues, chalk: one copy each;
        /// consumables: any positive count).</summary>
        public static bool Owns(string itemId)
        {
            var d = PlayerDataService.Data;
            var item = Catalog.Item(itemId);
            // Ids the catalog does not resolve count as not owned.
            if (item == null) return false;
            switch (item.Kind)
            {
                case ItemKind.Cue: return d.ownedCues.Contains(itemId);
                case ItemKind.Chalk: return d.ownedChalk.Contains(itemId);
                case ItemKind.Carpet: return d.ownedCarpets.Contains(itemId);
                case ItemKind.Cloth: return d.ownedCloths.Contains(itemId);
                case ItemKind.Wheel: return d.ownedWheels.Contains(itemId);
                case ItemKind.Table: return d.ownedTables.Contains(itemId);
                // Consumables, and any kind not listed above, count as owned while their stock
                // count is above zero.
                default: return d.Count(itemId) > 0;
            }
        }

        /// <summary>
        /// True while an item's story unlock is still missing: the item is not owned and
        /// its story level has not been cleared yet.
        /// </summary>
        public static bool IsLocked(ShopItem item)
        {
            // All four must hold. An item with no unlock level is never locked, and one already
            // owned stays unlocked even if its level is missing from storyCleared.
            return item != null
                   && !string.IsNullOrEmpty(item.unlockLevelId)
                   && !PlayerDataService.Data.storyCleared.Contains(item.unlockLevelId)
                   && !Owns(item.id);
        }

        public static bool IsLocked(string itemId) => IsLocked(Catalog.Item(itemId));

        /// <summary>True when the item is the one equipped in its slot right now.</summary>
        public static bool IsEquipped(string itemId)
        {
            var d = PlayerDataService.Data;
            // Null or empty ids never match. Cue and chalk compare the saved ids directly, while
            // the other four slots compare the resolved item, so the starter carpet counts as
            // equipped whenever the saved carpet is unknown or unowned.
            return !string.IsNullOrEmpty(itemId) && (d.equippedCue == itemId
                || d.equippedChalk == itemId || EquippedCarpet()?.id == itemId
                || EquippedCloth()?.id == itemId || EquippedWheel()?.id == itemId
                || EquippedTable()?.id == itemId);
        }

        /// <summary>
        /// The carpet actually laid out: the equipped one if owned (starters always
        /// count), else the catalog's starter carpet.
        /// </summary>
        public static CarpetDefinition EquippedCarpet()
        {
            var d = PlayerDataService.Data;
            var c = Catalog.Carpet(d.equippedCarpet);
            // A saved id that names a non-starter carpet missing from ownedCarpets yields
            // StarterCarpet, as does an id the catalog returns null for. A starter carpet is
            // accepted without being in the owned list. The cloth, wheel and table lookups below
            // follow the same rule.
            return (c != null && (d.ownedCarpets.Contains(c.id) || c.starter))
                ? c
                : Catalog.StarterCarpet;
        }

        /// <summary>The cloth actually laid out: the equipped one if owned (starters
        /// always count), else the catalog's starter cloth.</summary>
        public static ClothDefinition EquippedCloth()
        {
            var d = PlayerDataService.Data;
            var c = Catalog.Cloth(d.equippedCloth);
            return (c != null && (d.ownedCloths.Contains(c.id) || c.starter))
                ? c
                : Catalog.StarterCloth;
        }

        /// <summary>The wheel actually strung: the equipped one if owned (starters
        /// always count), else the catalog's starter wheel.</summary>
        public static AimWheelDefinition EquippedWheel()
        {
            var d = PlayerDataService.Data;
            var c = Catalog.Wheel(d.equippedWheel);
            return (c != null && (d.ownedWheels.Contains(c.id) || c.starter))
                ? c
                : Catalog.StarterWheel;
        }

        /// <summary>The table actually used: the equipped one if owned (starters always
        /// count), else the catalog's starter table.</summary>
        public static TableDefinition EquippedTable()
        {
            var d = PlayerDataService.Data;
            var c = Catalog.Table(d.equippedTable);
            return (c != null && (d.ownedTables.Contains(c.id) || c.starter))
                ? c
                : Catalog.StarterTable;
        }

        /// <summary>
        /// Buys an item for its currency. The purchase only commits (owned/stocked, funds
        /// spent) through one Mutate; if that fails nothing changes.
        /// </summary>
        public static PurchaseResult Buy(string itemId)
        {
            // Busy reports the gold balance, since no item has been looked up yet.
            if (busy) return new PurchaseResult(PurchaseStatus.Busy, "Purchase in progress", Wallet.Balance(Currency.Gold));
            busy = true;
            try
            {
                var item = Catalog.Item(itemId);
                if (item == null) return Fail(PurchaseStatus.UnknownItem, "That item doesn't exist.", Currency.Gold);
                // Only a starter priced at 0 or less is refused here; a starter with a positive
                // price goes on through the remaining checks.
                if (item.starter && item.price <= 0)
                    return Fail(PurchaseStatus.NotForSale, item.displayName + " is free and already yours.", item.currency);
                if (IsLocked(item))
                    return Fail(PurchaseStatus.NotForSale,
                                item.displayName + " is locked: " + (string.IsNullOrEmpty(item.lockedNote) ? "beat its story level first" : item.lockedNote) + ".",
                                item.currency);
                // Reached only when IsLocked is false, which for an unowned item means its level
                // is cleared. Non-consumables with an unlock level are still refused, so the shop
                // never sells them, while consumables with one become buyable once the level is
                // cleared.
                if (!string.IsNullOrEmpty(item.unlockLevelId) && item.Kind != ItemKind.Consumable && !Owns(itemId))
                    return Fail(PurchaseStatus.NotForSale, item.displayName + " comes from Story Mode, not the shop.", item.currency);

                // Consumables skip this check and are limited by the stack cap instead.
                if (item.Kind != ItemKind.Consumable && Owns(itemId))
                    return Fail(PurchaseStatus.AlreadyOwned, "You already own " + item.displayName + ".", item.currency);

                int maxStack = Catalog.maxConsumableStack;
                // With maxConsumableStack 5, a player holding 5 is refused here and one holding 4
                // may buy one more.
                if (item.Kind == ItemKind.Consumable && PlayerDataService.Data.Count(itemId) >= maxStack)
                    return Fail(PurchaseStatus.InventoryFull, $"You can hold at most {maxStack} {item.displayName}.", item.currency);

                if (!Wallet.CanAfford(item.currency, item.price))
                {
                    // A price of 500 against a balance of 320 gives "you need 180 more".
                    long missing = item.price - Wallet.Balance(item.currency);
                    return Fail(PurchaseStatus.InsufficientFunds,
                                $"Not enough {CurrencyName(item.currency)}: you need {missing:N0} more.",
                                item.currency);
                }

                // One Mutate, one save: spend + grant together.
                bool committed = PlayerDataService.Mutate(d =>
                {
                    // Spending comes before the grant checks, so a false return after TrySpend
                    // relies on Mutate discarding the whole change, as the class summary states.
                    if (!Wallet.TrySpend(d, item.currency, item.price)) return false;
                    switch (item)
                    {
                        case CueDefinition cue:
                            // Ownership is re-checked on the data Mutate hands in, so a second
                            // copy is never added even if the earlier Owns check has gone out of
                            // date.
                            if (d.ownedCues.Contains(cue.id)) return false;
                            d.ownedCues.Add(cue.id);
                            // The cue's ability comes with it.
                            if (!string.IsNullOrEmpty(cue.abilityId) && !d.unlockedAbilities.Contains(cue.abilityId))
                                d.unlockedAbilities.Add(cue.abilityId);
                            break;
                        case ChalkDefinition chalk:
                            if (d.ownedChalk.Contains(chalk.id)) return false;
                            d.ownedChalk.Add(chalk.id);
                            break;
                        case CarpetDefinition carpet:
                            if (d.ownedCarpets.Contains(carpet.id)) return false;
                            d.ownedCarpets.Add(carpet.id);
                            break;
                        case ClothDefinition cloth:
                            if (d.ownedCloths.Contains(cloth.id)) return false;
                            d.ownedCloths.Add(cloth.id);
                            break;
                        case AimWheelDefinition wheel:
                            if (d.ownedWheels.Contains(wheel.id)) return false;
                            d.ownedWheels.Add(wheel.id);
                            break;
                        case TableDefinition table:
                            if (d.ownedTables.Contains(table.id)) return false;
                            d.ownedTables.Add(table.id);
                            break;
                        case ConsumableDefinition consumable:
                            int count = d.Count(consumable.id);
                            if (count >= maxStack) return false; // earned since the check above
                            d.SetCount(consumable.id, count + 1);
                            break;
                        // An item subclass without a case here is not granted, and its false
                        // return surfaces as SaveFailed below.
                        default:
                            return false;
                    }
                    return true;
                });

                // Covers a failed save and any false from the lambda above, such as a refused
                // spend or a duplicate found inside.
                if (!committed)
                    return Fail(PurchaseStatus.SaveFailed, "The purchase didn't go through. You were not charged.", item.currency);

                // The consumable count is read after the commit, so it includes this purchase. A
                // cue gets the ability sentence only when the catalog resolves its abilityId;
                // otherwise, and for every other kind, nothing is appended.
                string extra;
                if (item is ConsumableDefinition)
                    extra = $" You have {PlayerDataService.Data.Count(itemId)}.";
                else if (item is CueDefinition cue && Catalog.Ability(cue.abilityId) is { } ability)
                    extra = $" {ability.displayName} is yours: activation is free.";
                else
                    extra = "";
                // Wallet.Unlimited only changes the wording here; otherwise the message quotes the
                // catalog price.
                string paid = Wallet.Unlimited
                    ? "free (DEV MODE)"
                    : $"for {item.price:N0} {CurrencyName(item.currency)}";
                return new PurchaseResult(PurchaseStatus.Purchased,
                                          "Bought " + item.displayName + " " + paid + "." + extra,
                                          Wallet.Balance(item.currency));
            }
            finally { busy = false; }
        }

        /// <summary>Equips an owned item. Returns fail if not owned.</summary>
        public static PurchaseResult Equip(string itemId)
        {
            var item = Catalog.Item(itemId);
            if (item == null || item.Kind == ItemKind.Consumable)
                return Fail(PurchaseStatus.UnknownItem, "That item can't be equipped.", Currency.Gold);
            // Owns does not look at the starter flag, so a starter item has to be in its owned
            // list to pass here.
            if (!Owns(itemId))
                return Fail(PurchaseStatus.NotOwned, "Buy " + item.displayName + " first.", item.currency);

            bool committed = PlayerDataService.Mutate(d =>
            {
                // Consumables were excluded above, so the final else puts every kind not named,
                // chalk among them, into the chalk slot.
                if (item.Kind == ItemKind.Cue) d.equippedCue = itemId;
                else if (item.Kind == ItemKind.Carpet) d.equippedCarpet = itemId;
                else if (item.Kind == ItemKind.Cloth) d.equippedCloth = itemId;
                else if (item.Kind == ItemKind.Wheel) d.equippedWheel = itemId;
                else if (item.Kind == ItemKind.Table) d.equippedTable = itemId;
                else d.equippedChalk = itemId;
                return true;
            });
            // A successful equip reports the gold balance whatever the item's currency.
            return committed
                ? new PurchaseResult(PurchaseStatus.Equipped, item.displayName + " equipped.", Wallet.Balance(Currency.Gold))
                : Fail(PurchaseStatus.SaveFailed, "Couldn't equip that item.", item.currency);
        }

        /// <summary>
        /// Reads the balance at the moment of failure, so the caller can show it unchanged.
        /// </summary>
        static PurchaseResult Fail(PurchaseStatus status, string message, Currency c)
            => new PurchaseResult(status, message, Wallet.Balance(c));

        /// <summary>
        /// Every currency except Premium is shown as Gold.
        /// </summary>
        public static string CurrencyName(Currency c)
            => c switch
            {
                Currency.Premium => "Gems",
                _ => "Gold",
            };
    }
}
