using System;
using System.Text;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game;
using UnityEngine;

namespace ElteRel.Progression
{
    /// <summary>Tutorial state values stored in PlayerData.tutorialState.</summary>
    public static class TutorialProgress
    {
        public const int NotStarted = 0;
        public const int InProgress = 1;
        public const int Completed = 2;
        public const int Skipped = 3;

        /// <summary>
        /// Completed and Skipped never auto-start. Out-of-range values are reset to NotStarted by
        /// Normalize.
        /// </summary>
        public static bool ShouldAutoStart(int state) => state == NotStarted || state == InProgress;
    }

    /// <summary>A consumable item id with its stack count.</summary>
    [Serializable]
    public struct ItemCount
    {
        public string id;
        public int count;

        public ItemCount(string id, int count)
        {
            this.id = id;
            this.count = count;
        }
    }

    /// <summary>Serialized as the player's whole local profile.</summary>
    [Serializable]
    public sealed class PlayerData
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// Normalize clamps both gold and premium into 0..MaxBalance, and Redeem caps gold at it.
        /// </summary>
        public const long MaxBalance = 1000000000L;
        /// <summary>
        /// Normalize uses the literals 30, 64, 256, 200 and 20 for these limits, so changing a
        /// value here does not change the trimming there.
        /// </summary>
        public const int MaxSavedProfiles = 30;
        public const int RewardHistory = 64;
        public const int StatsHistory = 256;
        public const int MaxNameLength = 20;
        public const string DefaultName = "Player";

        public int version = CurrentVersion;

        public long gold;
        /// <summary>Premium currency counter.</summary>
        public long premium;

        public List<string> ownedCues = new();
        public string equippedCue = "";
        public List<string> ownedChalk = new();
        public string equippedChalk = "";
        /// <summary>Consumable items, one count per id.</summary>
        public List<ItemCount> consumables = new();
        public List<string> unlockedAbilities = new();
        /// <summary>The carpets the player owns. An empty equipped id means the
        /// default carpet.</summary>
        public List<string> ownedCarpets = new();
        public string equippedCarpet = "";
        /// <summary>The play-surface cloths the player owns.</summary>
        public List<string> ownedCloths = new();
        public string equippedCloth = "";
        /// <summary>The wheel sets the player owns.</summary>
        public List<string> ownedWheels = new();
        public string equippedWheel = "";
        /// <summary>The tables the player owns.</summary>
        public List<string> ownedTables = new();
        public string equippedTable = "";

        /// <summary>Story packs the player has cleared.</summary>
        public List<string> storyCleared = new();
        /// <summary>Story packs whose one-time intro card has been shown. Kept
        /// apart from storyCleared deliberately.</summary>
        public List<string> storySeen = new();
        /// <summary>Profile-picture packs the player has downloaded.</summary>
        public List<string> pfpPacks = new();
        public string pfp = "";                    // active profile-picture id

        /// <summary>User profiles saved from the cue screen, at most 30.</summary>
        public List<PhysicsProfile> savedProfiles = new();
        /// <summary>The preset physics currently use; null = no saved preset
        /// is selected.</summary>
        public PhysicsProfile appliedProfile;

        /// <summary>IDs of local AI prize matches already converted into Gold.
        /// This is not an online authority ledger; it is kept bounded to stop a
        /// completed match from being settled again after restart/retries.</summary>
        public List<string> rewardedMatches = new();
        /// <summary>Number of unique local matches that paid Gold.</summary>
        public int matchesRewarded;
        /// <summary>Lifetime Gold issued by local match redemptions.</summary>
        public long lifetimeGoldEarned;

        /// <summary>Opt-in double-tap smart shot. Off by default.</summary>
        public bool doubleTapSmartShot;

        // Display preferences, stored with the player's profile.
        public bool gameplayAnimations = true;
        public bool emoteAnimations = true;

        // Tutorial progression. `tutorialStep` stores the index
        // of the first unfinished teaching step.
        public int tutorialState;                    // TutorialProgress.*
        public int tutorialStep;                     // 0-based
        public bool ballInHandHintDismissed;

        // Daily missions.
        public string dailyDay = "";
        public List<DailyTask> dailyTasks = new();
        public bool dailyRewardClaimed;              // legacy field; unused
        public int dailySeed;                        // legacy field; unused

        /// <summary>
        /// Friendly wins paid today, one entry per win, keyed by the opponent's
        /// lowercased name. Other friends keep their own allowance. The day
        /// rolls over on its own.
        /// </summary>
        public string friendRewardDay = "";
        /// <summary>
        /// Normalize keeps only the newest 200 entries.
        /// </summary>
        public List<string> friendRewardWins = new();

        /// <summary>Lifetime results, one bucket per Mr Pool difficulty.</summary>
        public List<DifficultyStats> stats = new();
        /// <summary>Match ids already counted, so a result re-fired by a menu navigation can't double-record.</summary>
        public List<string> recordedMatches = new();

        /// <summary>
        /// Returns a detached empty bucket for a missing difficulty, so changes reach the list only
        /// through SetStats.
        /// </summary>
        public DifficultyStats StatsFor(int difficulty)
        {
            foreach (var s in stats) if (s.difficulty == difficulty) return s;
            return new DifficultyStats { difficulty = difficulty };
        }

        /// <summary>
        /// Replaces the first bucket with the same difficulty, or appends one.
        /// </summary>
        public void SetStats(DifficultyStats value)
        {
            for (int i = 0; i < stats.Count; i++)
                if (stats[i].difficulty == value.difficulty) { stats[i] = value; return; }
            stats.Add(value);
        }

        /// <summary>Display name. Empty/unset → "Player".</summary>
        public string displayName = DefaultName;

        public int TotalWins
        {
            get { int t = 0; foreach (var s in stats) t += s.won; return t; }
        }
        public int TotalPlayed
        {
            get { int t = 0; foreach (var s in stats) t += s.played; return t; }
        }

        /// <summary>
        /// Every currency other than Premium reads the gold balance.
        /// </summary>
        public long Balance(Currency c) => c != Currency.Premium ? gold : premium;

        public int Count(string itemId)
        {
            // Returns the first row's count. Normalize merges repeated ids into one row.
            foreach (var e in consumables) if (e.id == itemId) return e.count;
            return 0;
        }

        /// <summary>
        /// A count of zero or less removes the row. This method applies no upper limit; maxStack is
        /// enforced only in Normalize.
        /// </summary>
        public void SetCount(string itemId, int count)
        {
            for (int i = 0; i < consumables.Count; i++)
                if (consumables[i].id == itemId)
                {
                    if (count <= 0) consumables.RemoveAt(i);
                    else consumables[i] = new ItemCount(itemId, count);
                    return;
                }
            if (count > 0) consumables.Add(new ItemCount(itemId, count));
        }

        /// <summary>
        /// The saved preset carrying <paramref name="name"/>, or null. Whole
        /// name only: a preset is never resolved by abbreviation. Comparison
        /// is ordinal and case-insensitive, matching the validator's
        /// uniqueness rule.
        /// </summary>
        public PhysicsProfile FindProfile(string name)
        {
            foreach (var p in savedProfiles)
                if (p != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// Deep copy, so changes to the copy never reach the original.
        /// </summary>
        public PlayerData Clone()
        {
            // Only fields JsonUtility serializes are copied; anything it skips is lost in the
            // copy.
            string json = UnityEngine.JsonUtility.ToJson(this);
            PlayerData copy = UnityEngine.JsonUtility.FromJson<PlayerData>(json);
            // JsonUtility does not round-trip a null class field as null, so
            // restore "no preset" explicitly.
            if (appliedProfile == null) copy.appliedProfile = null;
            return copy;
        }
    }

    /// <summary>The starter inventory every save is repaired towards.</summary>
    public sealed class PlayerDataDefaults
    {
        public long startingGold;
        public string starterCue = "";
        public string starterChalk = "";
        public string starterCarpet = "";
        public string starterCloth = "";
        public string starterWheel = "";
        public string starterTable = "";
        /// <summary>
        /// Filled by the owner after construction. Every id is granted to each save on repair.
        /// </summary>
        public readonly List<string> starterAbilities = new();
        public int maxStack = 99;

        public PlayerData CreateNew()
        {
            // A negative starting balance becomes 0. Normalize then caps it and grants the starter
            // items.
            var data = new PlayerData { gold = Math.Max(0, startingGold) };
            PlayerDataValidator.Normalize(data, this);
            return data;
        }
    }

    /// <summary>
    /// Repairs a decoded save so the profile's invariants hold.
    /// </summary>
    public static class PlayerDataValidator
    {
        /// <summary>
        /// Idempotently repairs a decoded save. Returns true when it changed
        /// anything. Postcondition: inventory/stat/profile invariants hold and
        /// version == CurrentVersion.
        /// </summary>
        public static bool Normalize(PlayerData d, PlayerDataDefaults defaults)
        {
            bool fixedSomething = false;
            // One flag for the whole method. The consumables rebuild below also reads it.
            void Fix() => fixedSomething = true;

            // ---- balances, counters and tutorial state
            if (d.gold < 0 || d.gold > PlayerData.MaxBalance) { d.gold = Math.Clamp(d.gold, 0, PlayerData.MaxBalance); Fix(); }
            if (d.premium < 0 || d.premium > PlayerData.MaxBalance) { d.premium = Math.Clamp(d.premium, 0, PlayerData.MaxBalance); Fix(); }
            if (d.lifetimeGoldEarned < 0) { d.lifetimeGoldEarned = 0; Fix(); }
            if (d.matchesRewarded < 0) { d.matchesRewarded = 0; Fix(); }
            // Unknown tutorial states fall back to NotStarted, which restarts the tutorial.
            if (d.tutorialState < TutorialProgress.NotStarted || d.tutorialState > TutorialProgress.Skipped) { d.tutorialState = 0; Fix(); }
            if (d.tutorialStep < 0) { d.tutorialStep = 0; Fix(); }
            // Null lists from a corrupt or older save are replaced before any loop below touches
            // them.
            d.ownedCues ??= new List<string>();
            d.ownedChalk ??= new List<string>();
            d.consumables ??= new List<ItemCount>();
            d.unlockedAbilities ??= new List<string>();
            d.ownedCarpets ??= new List<string>();
            d.ownedCloths ??= new List<string>();
            d.ownedWheels ??= new List<string>();
            d.ownedTables ??= new List<string>();
            d.storyCleared ??= new List<string>();
            d.storySeen ??= new List<string>();
            d.pfpPacks ??= new List<string>();
            d.pfp ??= "";
            d.savedProfiles ??= new List<PhysicsProfile>();
            d.rewardedMatches ??= new List<string>();
            d.stats ??= new List<DifficultyStats>();
            d.recordedMatches ??= new List<string>();
            d.dailyDay ??= "";
            d.dailyTasks ??= new List<DailyTask>();
            d.friendRewardDay ??= "";
            d.friendRewardWins ??= new List<string>();
            // Drops from the front, so the newest wins are kept.
            while (d.friendRewardWins.Count > 200) { d.friendRewardWins.RemoveAt(0); Fix(); }
            for (int d2 = 0; d2 < d.dailyTasks.Count; d2++)
            {
                DailyTask task = d.dailyTasks[d2];
                // Target is forced into 1..1000 and progress into 0..target; e.g. target 0 with
                // progress 5 becomes 1 of 1.
                int target = Math.Clamp(task.target, 1, 1000);
                int progress = Math.Clamp(task.progress, 0, target);
                bool knownKind = Enum.IsDefined(typeof(DailyTaskKind), task.kind);
                if (target != task.target || progress != task.progress || !knownKind)
                {
                    task.target = target;
                    task.progress = progress;
                    if (!knownKind) task.kind = (int)DailyTaskKind.PlayMatches;
                    d.dailyTasks[d2] = task;
                    Fix();
                }
            }

            var name = SanitizeName(d.displayName);
            if (name != d.displayName) { d.displayName = name; Fix(); }

            // One valid bucket per difficulty, with won never above played.
            var seenStatsDifficulty = new HashSet<int>();
            // Walking backwards keeps RemoveAt from skipping entries. For a repeated difficulty,
            // the bucket nearest the end survives. Only difficulties 0–2 are kept.
            for (int i = d.stats.Count - 1; i >= 0; i--)
            {
                var s = d.stats[i];
                if (s.difficulty < 0 || s.difficulty > 2 ||
                    !seenStatsDifficulty.Add(s.difficulty))
                {
                    d.stats.RemoveAt(i);
                    Fix();
                    continue;
                }
                int played = Math.Max(0, s.played);
                // Won never exceeds played; e.g. played -3 with won 5 becomes 0 of 0.
                int won = Math.Clamp(s.won, 0, played);
                if (played != s.played || won != s.won)
                {
                    s.played = played; s.won = won; d.stats[i] = s;
                    Fix();
                }
            }

            // These simple histories are bounded; dedupe keeps the first
            // occurrence and the oldest entries are trimmed.
            if (Dedupe(d.recordedMatches)) Fix();
            // Trims from the front, so the most recent ids are kept.
            while (d.recordedMatches.Count > 256) { d.recordedMatches.RemoveAt(0); Fix(); }

            // ---- owned items
            if (Dedupe(d.ownedCues)) Fix();
            if (Dedupe(d.ownedChalk)) Fix();
            if (Dedupe(d.unlockedAbilities)) Fix();
            if (Dedupe(d.ownedCarpets)) Fix();
            if (Dedupe(d.ownedCloths)) Fix();
            if (Dedupe(d.ownedWheels)) Fix();
            if (Dedupe(d.ownedTables)) Fix();
            if (Dedupe(d.storyCleared)) Fix();
            if (Dedupe(d.storySeen)) Fix();
            if (Dedupe(d.pfpPacks)) Fix();
            if (Dedupe(d.rewardedMatches)) Fix();
            // Deduped before trimming, so the 64 kept ids are distinct.
            while (d.rewardedMatches.Count > 64) { d.rewardedMatches.RemoveAt(0); Fix(); }

            // A save's own equipped style must be owned by that save, or unlockability
            // is a lie the shop and the inventory can each see differently. An unowned
            // equip falls back to the catalog default, which is always available.
            if (EnsureOwned(d.ownedCues, defaults.starterCue)) Fix();
            if (EnsureOwned(d.ownedChalk, defaults.starterChalk)) Fix();
            if (EnsureOwned(d.ownedCarpets, defaults.starterCarpet)) Fix();
            if (EnsureOwned(d.ownedCloths, defaults.starterCloth)) Fix();
            if (EnsureOwned(d.ownedWheels, defaults.starterWheel)) Fix();
            if (EnsureOwned(d.ownedTables, defaults.starterTable)) Fix();
            foreach (var id in defaults.starterAbilities)
                if (EnsureOwned(d.unlockedAbilities, id)) Fix();
            // An empty cue or chalk is replaced by the starter; it stays empty only when the
            // starter itself is empty.
            if (string.IsNullOrEmpty(d.equippedCue) || !d.ownedCues.Contains(d.equippedCue)) { d.equippedCue = defaults.starterCue ?? ""; Fix(); }
            if (string.IsNullOrEmpty(d.equippedChalk) || !d.ownedChalk.Contains(d.equippedChalk)) { d.equippedChalk = defaults.starterChalk ?? ""; Fix(); }
            // The starter id is accepted as equipped even when unowned, and an empty id is kept
            // only when the starter is empty.
            if (d.equippedCarpet == null || (d.equippedCarpet != (defaults.starterCarpet ?? "") && !d.ownedCarpets.Contains(d.equippedCarpet))) { d.equippedCarpet = defaults.starterCarpet ?? ""; Fix(); }
            if (d.equippedCloth == null || (d.equippedCloth != (defaults.starterCloth ?? "") && !d.ownedCloths.Contains(d.equippedCloth))) { d.equippedCloth = defaults.starterCloth ?? ""; Fix(); }
            if (d.equippedWheel == null || (d.equippedWheel != (defaults.starterWheel ?? "") && !d.ownedWheels.Contains(d.equippedWheel))) { d.equippedWheel = defaults.starterWheel ?? ""; Fix(); }
            if (d.equippedTable == null || (d.equippedTable != (defaults.starterTable ?? "") && !d.ownedTables.Contains(d.equippedTable))) { d.equippedTable = defaults.starterTable ?? ""; Fix(); }

            // Consumables: at most one row per id within its bounded stack.
            var counts = new Dictionary<string, int>();
            foreach (var e in d.consumables)
            {
                // Rows with an empty id are dropped.
                if (string.IsNullOrEmpty(e.id)) { Fix(); continue; }
                counts.TryGetValue(e.id, out int prior);
                // Summed as long, so two large stacks cannot overflow int before the cap.
                long merged = (long)prior + Math.Max(0, e.count);
                if (e.count < 0 || counts.ContainsKey(e.id)) Fix();
                // Each id is capped at maxStack; e.g. rows of 60 and 50 with maxStack 99 merge
                // into one row of 99.
                counts[e.id] = (int)Math.Min(merged, defaults.maxStack);
                if (merged > defaults.maxStack) Fix();
            }
            // Rebuilt when rows were merged or dropped, or when any earlier repair ran. Rows that
            // total zero are left out.
            if (counts.Count != d.consumables.Count || fixedSomething)
            {
                d.consumables.Clear();
                foreach (var kv in counts) if (kv.Value > 0) d.consumables.Add(new ItemCount(kv.Key, kv.Value));
            }

            // ---- saved cue/chalk profile roster
            var profileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sanitize runs before the name check below, so duplicates are judged on the repaired
            // names.
            for (int i = d.savedProfiles.Count - 1; i >= 0; i--)
            {
                var p = d.savedProfiles[i];
                if (p == null) { d.savedProfiles.RemoveAt(i); Fix(); }
                else if (p.Sanitize(null)) Fix();
            }
            for (int i = 0; i < d.savedProfiles.Count; i++)
            {
                var p = d.savedProfiles[i];
                // Names are compared without regard to case, the first occurrence is kept, and i--
                // revisits the shifted slot.
                if (!profileNames.Add(p.name)) { d.savedProfiles.RemoveAt(i--); Fix(); }
            }
            // Removes from the end, so the first 30 profiles are kept.
            while (d.savedProfiles.Count > 30) { d.savedProfiles.RemoveAt(d.savedProfiles.Count - 1); Fix(); }
            // A preset with no name is treated as no preset selected.
            if (d.appliedProfile != null && string.IsNullOrEmpty(d.appliedProfile.name)) { d.appliedProfile = null; Fix(); }
            if (d.appliedProfile != null && d.appliedProfile.Sanitize(null)) Fix();

            // Stamped last, so the version says the save passed every repair above.
            if (d.version != PlayerData.CurrentVersion) { d.version = PlayerData.CurrentVersion; Fix(); }
            return fixedSomething;
        }

        /// <summary>Trim, strip control chars, ≤ 20 characters; empty → "Player".</summary>
        public static string SanitizeName(string raw)
        {
            // Null, empty and all-whitespace input all become the default name.
            if (string.IsNullOrWhiteSpace(raw)) return PlayerData.DefaultName;
            var sb = new StringBuilder(raw.Length);
            string trimmed = raw.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                if (!char.IsControl(ch)) sb.Append(ch);
            }
            string s = sb.ToString().Trim();
            // Cut at 20 UTF-16 code units, then trailing spaces are removed again, so the result
            // can be shorter than 20.
            if (s.Length > 20) s = s.Substring(0, 20).TrimEnd();
            return s.Length == 0 ? PlayerData.DefaultName : s;
        }

        // --- helpers

        private static bool Dedupe(List<string> list)
        {
            var seen = new HashSet<string>();
            // Removes null and empty entries and every later repeat. Matching is ordinal and
            // case-sensitive, unlike saved profile names.
            bool fixedSomething = list.RemoveAll(s =>
                string.IsNullOrEmpty(s) || !seen.Add(s)) > 0;
            return fixedSomething;
        }

        private static bool EnsureOwned(List<string> list, string id)
        {
            if (string.IsNullOrEmpty(id) || list.Contains(id)) return false;
            // Inserted at the front. An empty id grants nothing.
            list.Insert(0, id);
            return true;
        }
    }
}
