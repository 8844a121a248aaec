using System;
using System.Collections.Generic;
using ElteRel.Fx;
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Stage;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Story
{
    /// <summary>
    /// Chapter/level unlocking and first-completion rewards over
    /// <see cref="PlayerData"/>'s story fields (one file: progress decides, data
    /// stores, the catalog describes).
    ///
    /// A chapter unlocks after the tutorial; every chapter has an escalating ladder
    /// of levels, later levels open one at a time, and a level first completed
    /// (wins only) grants its gold / gems / item.
    /// </summary>
    public static class StoryProgress
    {
        private static StoryCatalog Catalog => StoryCatalog.Current;

        /// <summary>The story opens after the lesson (graduated or skipped).</summary>
        public static bool TutorialDone =>
            PlayerDataService.Data.tutorialState == TutorialProgress.Completed ||
            PlayerDataService.Data.tutorialState == TutorialProgress.Skipped;

        public static bool IsCleared(string levelId)
        {
            // A null or empty id never counts as cleared.
            return !string.IsNullOrEmpty(levelId) && PlayerDataService.Data.storyCleared.Contains(levelId);
        }

        /// <summary>The chapter is open (after the tutorial).</summary>
        public static bool ChapterUnlocked(StoryChapter chapter)
        {
            // Only the tutorial gates a chapter here. requiresChapterId matters only for
            // OpenedUnderOldRule and CharacterMet.
            return chapter != null && TutorialDone;
        }

        /// <summary>Would the chapter be open under the older rule: no previous chapter, or enough of the previous chapter's levels cleared.</summary>
        public static bool OpenedUnderOldRule(StoryChapter chapter)
        {
            if (chapter == null || !TutorialDone) return false;
            if (string.IsNullOrEmpty(chapter.requiresChapterId)) return true;
            StoryChapter before = Catalog.Chapter(chapter.requiresChapterId);
            // A previous chapter id that names no chapter keeps this false.
            return before != null && ClearedCount(before) >= LevelsNeeded(chapter, before);
        }

        /// <summary>
        /// The player has met the chapter's character: after the tutorial, a chapter
        /// with no previous one, one with any level cleared, or one open under the
        /// older rule.
        /// </summary>
        public static bool CharacterMet(StoryChapter chapter)
        {
            return chapter != null && TutorialDone &&
                   (string.IsNullOrEmpty(chapter.requiresChapterId) ||
                    ClearedCount(chapter) > 0 || OpenedUnderOldRule(chapter));
        }

        /// <summary>How many of the previous chapter's levels a chapter needs (at most all of them).</summary>
        public static int LevelsNeeded(StoryChapter chapter, StoryChapter before)
        {
            // With requiredLevels 4 and a previous chapter of 3 levels, 3 are needed. With no
            // previous chapter, 0 are needed.
            return Mathf.Clamp(chapter.requiredLevels, 0, before != null ? before.levels.Count : 0);
        }

        /// <summary>All the chapter's levels cleared (a completed chapter).</summary>
        public static bool ChapterComplete(StoryChapter chapter)
        {
            // Optional side-matches count here. A chapter with no levels is never complete.
            return chapter != null && chapter.levels.Count > 0 && ClearedCount(chapter) == chapter.levels.Count;
        }

        /// <summary>
        /// The chapter's MAIN LADDER complete: every level that is not an optional
        /// side-match is cleared.  This — not <see cref="ChapterComplete"/> — decides
        /// which chapter <see cref="CurrentChapter"/> returns.
        /// </summary>
        public static bool MainComplete(StoryChapter chapter)
        {
            // A chapter with no levels is never main-complete. Null entries are skipped below.
            if (chapter == null || chapter.levels.Count == 0) return false;
            for (int i = 0; i < chapter.levels.Count; i++)
            {
                StoryLevel level = chapter.levels[i];
                if (level != null && !StoryStandards.IsOptional(level) && !IsCleared(level.id))
                    return false;
            }
            return true;
        }

        /// <summary>Cleared levels on the main ladder (optional side-matches excluded) — the count the station cards show.</summary>
        public static int MainClearedCount(StoryChapter chapter)
        {
            int n = 0;
            if (chapter != null)
                for (int i = 0; i < chapter.levels.Count; i++)
                    if (chapter.levels[i] != null && !StoryStandards.IsOptional(chapter.levels[i]) && IsCleared(chapter.levels[i].id)) n++;
            return n;
        }

        /// <summary>The chapter to send the player back to: the first one whose main ladder is unfinished; the last chapter once all are (a champion's return).</summary>
        public static StoryChapter CurrentChapter()
        {
            StoryChapter lastMet = null;
            foreach (StoryChapter chapter in Catalog.chapters)
            {
                // Locked chapters are skipped, so before the tutorial every chapter falls through
                // to the fallback below.
                if (chapter == null || !ChapterUnlocked(chapter)) continue;
                if (!MainComplete(chapter)) return chapter;
                lastMet = chapter;
            }
            // When no chapter is unlocked this is the first chapter, and null only when the
            // catalog has none.
            return lastMet ?? (Catalog.chapters.Count > 0 ? Catalog.chapters[0] : null);
        }

        /// <summary>First level open; later ones open after the previous is cleared; the chapter must be unlocked (the tutorial).</summary>
        public static bool IsUnlocked(StoryChapter chapter, StoryLevel level)
        {
            if (chapter == null || level == null || !ChapterUnlocked(chapter)) return false;
            // A level not in this chapter has index -1 and stays locked. Optional levels still
            // gate the level after them.
            int idx = chapter.levels.IndexOf(level);
            return idx == 0 || (idx > 0 && IsCleared(chapter.levels[idx - 1].id));
        }

        public static int ClearedCount(StoryChapter chapter)
        {
            int n = 0;
            if (chapter != null)
                for (int i = 0; i < chapter.levels.Count; i++)
                    if (IsCleared(chapter.levels[i].id)) n++;
            return n;
        }

        /// <summary>The level to surface in UI: the first uncleared one (null if it is locked), else the final one.</summary>
        public static StoryLevel NextLevel(StoryChapter chapter)
        {
            if (chapter == null || chapter.levels.Count == 0) return null;
            for (int i = 0; i < chapter.levels.Count; i++)
            {
                StoryLevel level = chapter.levels[i];
                if (IsCleared(level.id)) continue;
                // Levels open one at a time, so the first uncleared level being locked means the
                // chapter itself is locked.
                return IsUnlocked(chapter, level) ? level : null;
            }
            // Everything cleared: the last level is offered for replay.
            return chapter.levels[chapter.levels.Count - 1];
        }

        // --- the menu's one-shot flow ---

        public static bool Seen(string key)
        {
            return PlayerDataService.Data.storySeen.Contains(key);
        }

        public static void MarkSeen(string key)
        {
            // The early return avoids a write for a known key. The key is checked again against
            // the data being changed.
            if (string.IsNullOrEmpty(key) || Seen(key)) return;
            PlayerDataService.Mutate(d => { if (!d.storySeen.Contains(key)) d.storySeen.Add(key); return true; });
        }

        public static string IntroKey(StoryChapter chapter)
        {
            // A null chapter yields the bare key "intro:".
            return "intro:" + (chapter?.id);
        }

        /// <summary>First completion of a chapter's last level unlocks its character's avatar pack (cosmetics).</summary>
        public static event Action<string> PackUnlocked;

        /// <summary>
        /// First completion of a level: stamps the result (wins only reach here),
        /// grants the reward once, and reports it.  Repeat clears grant nothing (the
        /// record still shows).
        /// </summary>
        public static StoryReward Complete(StoryChapter chapter, StoryLevel level)
        {
            // Locked levels return default: FirstTime false, nothing granted.
            if (chapter == null || level == null || !IsUnlocked(chapter, level))
                return default;

            int idx = chapter.levels.IndexOf(level);
            StoryLevel next = idx >= 0 && idx + 1 < chapter.levels.Count ? chapter.levels[idx + 1] : null;
            // These two are set inside the change below and read after it.
            bool first = false;
            string pack = null;
            ItemCatalog catalog = ItemCatalog.Current;

            PlayerDataService.Mutate(d =>
            {
                // The cleared check runs against the data being changed, so a repeat clear changes
                // nothing and grants nothing.
                if (d.storyCleared.Contains(level.id)) return false;
                d.storyCleared.Add(level.id);
                first = true;
                if (level.rewardGold > 0)
                {
                    // Capped adds: gold and gems stop at 1,000,000,000, and lifetime gold at 2^62
                    // - 1.
                    d.gold = Wallet.SaturatingAdd(d.gold, level.rewardGold, 1000000000L);
                    d.lifetimeGoldEarned = Wallet.SaturatingAdd(d.lifetimeGoldEarned, level.rewardGold, 4611686018427387903L);
                }
                if (level.rewardGems > 0) d.premium = Wallet.SaturatingAdd(d.premium, level.rewardGems, 1000000000L);
                // An id that matches none of the item types in the switch grants nothing.
                GrantItem(d, catalog, level.rewardItemId);
                // The pack comes only with the first clear of the chapter's last level. An owned
                // pack is not re-added, so pack stays null and no event is raised.
                if (next == null && !string.IsNullOrEmpty(chapter.characterId) &&
                    !d.pfpPacks.Contains(chapter.characterId))
                {
                    d.pfpPacks.Add(chapter.characterId);
                    pack = chapter.characterId;
                }
                return true;
            });

            // A repeat clear reports all zeros, with FirstTime false and no next level.
            if (!first) return new StoryReward(false, 0, 0, null, null, false);

            bool chapterDone = next == null;
            // The event is raised after the data change, and only for a pack added just now.
            if (pack != null) PackUnlocked?.Invoke(pack);
            return new StoryReward(true, level.rewardGold, level.rewardGems, level.rewardItemId,
                                   next, chapterDone, pack);
        }

        private static void GrantItem(PlayerData d, ItemCatalog catalog, string id)
        {
            // Dispatch is on the item's runtime type. Every owned list is kept free of duplicates.
            switch (catalog.Item(id))
            {
                case CueDefinition cue:
                    if (!d.ownedCues.Contains(cue.id)) d.ownedCues.Add(cue.id);
                    // The signature ability comes with the cue (one item, one layer).
                    if (!string.IsNullOrEmpty(cue.abilityId) && !d.unlockedAbilities.Contains(cue.abilityId))
                        d.unlockedAbilities.Add(cue.abilityId);
                    break;
                case ChalkDefinition chalk:
                    if (!d.ownedChalk.Contains(chalk.id)) d.ownedChalk.Add(chalk.id);
                    break;
                case CarpetDefinition carpet:
                    if (!d.ownedCarpets.Contains(carpet.id)) d.ownedCarpets.Add(carpet.id);
                    break;
                case ClothDefinition cloth:
                    if (!d.ownedCloths.Contains(cloth.id)) d.ownedCloths.Add(cloth.id);
                    break;
                case AimWheelDefinition wheel:
                    if (!d.ownedWheels.Contains(wheel.id)) d.ownedWheels.Add(wheel.id);
                    break;
                case TableDefinition table:
                    if (!d.ownedTables.Contains(table.id)) d.ownedTables.Add(table.id);
                    break;
            }
        }

        // --- launching ---

        /// <summary>The story level currently being played (match-scoped tag: an abandoned story match cannot credit anything).</summary>
        public static (StoryChapter chapter, StoryLevel level) Playing
        {
            get
            {
                // The tag is the level id set by OpponentFor. No opponent, or an empty tag, means
                // no story level is playing.
                string tag = BotOpponent.Current?.Tag;
                return string.IsNullOrEmpty(tag) ? (null, null) : Catalog.Level(tag);
            }
        }

        public static BotOpponent OpponentFor(StoryChapter chapter, StoryLevel level)
        {
            StoryCharacter character = Catalog.Character(chapter.characterId);
            // The overrides below go on the copy, so the level's own profile keeps its values.
            DifficultyProfile profile = level.skill.Clone();
            profile.level = level.label;
            profile.displayName = $"Level {level.number}";

            // An unknown character still plays, as "Mr Pool" with no cue id. A null policy gives
            // null Abilities.
            return new BotOpponent
            {
                Name = character?.displayName ?? "Mr Pool",
                CueId = character?.signatureCueId ?? "",
                Profile = profile,
                Abilities = level.abilities?.Clone(),
                Tag = level.id,
                CharacterId = chapter.characterId ?? "",
                Stage = StageFor(chapter, level),
                CueAbility = level.characterAbility,
            };
        }

        /// <summary>A match's stage: the chapter's surroundings/room/hazard (the level only sets the hazard's strength), or null for the normal room.</summary>
        public static MatchStage StageFor(StoryChapter chapter, StoryLevel level)
        {
            MatchStage stage = chapter != null ? chapter.stage : null;
            // A stage that sets no environment, table theme or hazard means the normal room, even
            // when the level sets a hazardLevel.
            if (stage == null || (string.IsNullOrEmpty(stage.environment)
                                  && string.IsNullOrEmpty(stage.tableTheme)
                                  && string.IsNullOrEmpty(stage.hazard)))
                return null;
            // A copy, so the per-level hazardLevel never writes into the chapter's shared stage.
            MatchStage s = stage.Clone();
            s.hazardLevel = level != null ? level.hazardLevel : 0;
            return s;
        }

        /// <summary>The seen key of a level's afterword.</summary>
        public static string AfterwordKey(StoryLevel level)
        {
            // A null level yields the bare key "after:".
            return "after:" + level?.id;
        }

        /// <summary>Every cleared level whose commentator line is still owed, with its chapter and speaker.</summary>
        public static List<(StoryChapter chapter, StoryLevel level, StoryCharacter speaker)> PendingAfterwords()
        {
            var result = new List<(StoryChapter, StoryLevel, StoryCharacter)>();
            foreach (StoryChapter chapter in Catalog.chapters)
            {
                // Chapters with no commentator, or one naming an unknown character, owe nothing.
                if (chapter == null || string.IsNullOrEmpty(chapter.commentatorId)) continue;
                StoryCharacter speaker = Catalog.Character(chapter.commentatorId);
                if (speaker == null) continue;
                foreach (StoryLevel level in chapter.levels)
                    if (level != null && level.afterword.Count > 0 && IsCleared(level.id) && !Seen(AfterwordKey(level)))
                        result.Add((chapter, level, speaker));
            }
            return result;
        }

        public static bool Play(StoryChapter chapter, StoryLevel level)
        {
            // A null chapter or level fails the unlock check before either is used.
            if (!IsUnlocked(chapter, level)) return false;
            GameSession.StartStoryMatch(OpponentFor(chapter, level), level.label);
            return true;
        }

        // --- testing: play any level of a chapter directly, timer burst ---

        /// <summary>True only in dev mode.</summary>
        public static bool DevTestingAllowed => DevMode.IsActive;

        /// <summary>The running match is a dev test.</summary>
        public static bool IsDevTest => BotOpponent.Current != null && BotOpponent.Current.DevTest;

        /// <summary>
        /// Play ANY level of a chapter as a dev test (QA and playfeel hunting — dev
        /// mode only).  Grants nothing.
        /// </summary>
        public static bool PlayForTest(StoryChapter chapter, StoryLevel level)
        {
            // Unlocking is bypassed, but the level must belong to this chapter.
            if (!DevTestingAllowed || chapter == null || level == null || !chapter.levels.Contains(level)) return false;
            BotOpponent opponent = OpponentFor(chapter, level);
            opponent.DevTest = true;
            // The flag is copied at launch, so toggling it later leaves a running match unchanged.
            opponent.FastAbilities = DevFastAbilities;
            GameSession.StartStoryMatch(opponent, level.label);
            return true;
        }

        /// <summary>Dev tests only: the character's abilities fire immediately.</summary>
        public static bool DevFastAbilities { get; set; }

        /// <summary>
        /// What a win at <paramref name="level"/> grants (first completion only), for the
        /// screens to preview the specific reward.
        /// </summary>
        public static StoryReward PreviewReward(StoryChapter chapter, StoryLevel level)
        {
            // Cleared and locked state are not checked. FirstTime is always true and the pack
            // always null, even for the last level.
            if (chapter == null || level == null) return default;
            int idx = chapter.levels.IndexOf(level);
            StoryLevel next = idx >= 0 && idx + 1 < chapter.levels.Count ? chapter.levels[idx + 1] : null;
            return new StoryReward(true, level.rewardGold, level.rewardGems, level.rewardItemId,
                                   next, next == null, null);
        }
    }
}
