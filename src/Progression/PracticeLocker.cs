/*
 * Keeps one static item id per practice slot and resolves each slot on every read by asking the
 * current catalog for that id, falling back to the account's local loadout or equipped item when
 * the catalog returns null. Choose fills exactly one slot, picked by the item's runtime type, and
 * raises Changed; Reset empties all six slots. IsChosen compares against the resolved item, not
 * the stored id, so it also reports the account's own item as chosen when no practice pick is set.
 */
using System;

namespace ElteRel.Progression
{
    /// <summary>
    /// The practice game's loadout: picks that override the account's
    /// cue, chalk, carpet, cloth, aim wheel and table. An unset pick falls
    /// back to the account's own.
    /// </summary>
    public static class PracticeLocker
    {
        public static string CueId { get; private set; }
        public static string ChalkId { get; private set; }
        public static string CarpetId { get; private set; }
        public static string ClothId { get; private set; }
        public static string WheelId { get; private set; }
        public static string TableId { get; private set; }

        private static ItemCatalog Catalog => ItemCatalog.Current;

        public static Loadout Loadout()
        {
            var base_ = Progression.Loadout.Local();
            var cue = Catalog.Cue(CueId) ?? base_.Cue;
            var chalk = Catalog.Chalk(ChalkId) ?? base_.Chalk;
            // The ability is looked up again from whichever cue wins, so a practice cue brings its
            // own ability rather than the account loadout's.
            var ability = cue != null && !string.IsNullOrEmpty(cue.abilityId) ? Catalog.Ability(cue.abilityId) : null;
            return new Loadout(cue, chalk, ability);
        }

        public static CarpetDefinition Carpet() => Catalog.Carpet(CarpetId) ?? Shop.EquippedCarpet();
        public static ClothDefinition Cloth() => Catalog.Cloth(ClothId) ?? Shop.EquippedCloth();
        public static AimWheelDefinition Wheel() => Catalog.Wheel(WheelId) ?? Shop.EquippedWheel();
        public static TableDefinition Table() => Catalog.Table(TableId) ?? Shop.EquippedTable();

        public static bool IsChosen(ShopItem item)
        {
            // Each branch resolves with fallback, so with no practice chalk set the account's
            // equipped chalk counts as chosen.
            return item switch
            {
                CueDefinition c => Loadout().Cue?.id == c.id,
                ChalkDefinition c2 => Loadout().Chalk?.id == c2.id,
                CarpetDefinition c => Carpet()?.id == c.id,
                ClothDefinition c => Cloth()?.id == c.id,
                AimWheelDefinition c => Wheel()?.id == c.id,
                TableDefinition c => Table()?.id == c.id,
                _ => false,
            };
        }

        public static bool Choose(ShopItem item)
        {
            switch (item)
            {
                // Only the id is stored; the item is resolved against the catalog on each read, so
                // the result follows whatever the current catalog returns for it.
                case CueDefinition c: CueId = c.id; break;
                case ChalkDefinition c: ChalkId = c.id; break;
                case CarpetDefinition c: CarpetId = c.id; break;
                case ClothDefinition c: ClothId = c.id; break;
                case AimWheelDefinition c: WheelId = c.id; break;
                case TableDefinition c: TableId = c.id; break;
                // Any other item type changes nothing and raises no event.
                default: return false;
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>Back to the account's own loadout.</summary>
        public static void Reset()
        {
            CueId = ChalkId = CarpetId = ClothId = WheelId = TableId = null;
            Changed?.Invoke();
        }

        public static event Action Changed;

        /// <summary>
        /// Clears picks and subscribers left in these static fields by an earlier run, since
        /// statics can survive between play sessions in the editor.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            CueId = ChalkId = CarpetId = ClothId = WheelId = TableId = null;
            Changed = null;
        }
    }
}
