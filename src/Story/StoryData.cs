/*
 * Serializable story-mode data that the progress code reads. A chapter names its character by id,
 * holds its levels in order and says what opens it. A level carries its dialogue, the character's
 * skill and ability policy, its Showdown settings, its first-completion reward and its hazard
 * strength. A character maps poses to art paths and cues to dialogue sets. StoryReward reports
 * what a completion granted.
 */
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
    /// <summary>One line of dialogue with its pose.</summary>
    [Serializable]
    public struct DialogueLine
    {
        [TextArea(1, 3)] public string text;
        public CharacterPose pose;

        [Tooltip("Optional emote played on the character's side of the table (match reactions only).")]
        public EmoteId emote;

        /// <summary>
        /// The defaults make a one-argument line a casual pose with no emote, so new
        /// DialogueLine("Nice shot") needs no more arguments.
        /// </summary>
        public DialogueLine(string text, CharacterPose pose = CharacterPose.Casual, EmoteId emote = EmoteId.None)
        {
            this.text = text;
            this.pose = pose;
            this.emote = emote;
        }
    }

    /// <summary>
    /// What a character says at a moment of a match.  The vocabulary is deliberately
    /// small; dialogue is conditional on game state.
    /// </summary>
    [Serializable]
    public sealed class DialogueSet
    {
        public DialogueCue cue;
        [Tooltip("Chance this moment gets a remark at all (keeps the character from talking after every shot).")]
        [Range(0f, 1f)] public float chance = 1f;
        /// <summary>
        /// Starts as an empty list, so a new set in code has a list to read or add to rather than
        /// null.
        /// </summary>
        public List<DialogueLine> lines = new List<DialogueLine>();
    }

    /// <summary>
    /// One playable character: portrait + identity + per-moment dialogue.  Art lives
    /// in Resources as three poses plus an optional sulking one.
    /// </summary>
    [Serializable]
    public sealed class StoryCharacter
    {
        public string id = "";
        public string displayName = "";
        [Tooltip("Shown under the name (\"The House Champion\").")]
        public string title = "";
        [TextArea(2, 4)] public string bio = "";

        [Tooltip("Resources paths of the three poses (no extension).")]
        public string casualPose = "";
        [Tooltip("Resources paths of the three poses (no extension).")]
        public string playfulPose = "";
        [Tooltip("Resources paths of the three poses (no extension).")]
        public string thinkingPose = "";
        [Tooltip("Optional sulking pose (Resources path); empty = the casual pose.")]
        public string upsetPose = "";

        [Tooltip("The in-match portrait's crop of the pose canvas (UV, 0..1): head and shoulders.")]
        public Rect portraitCrop = new Rect(0.20f, 0.42f, 0.72f, 0.58f);
        [Tooltip("The Story Mode screen's crop (the big portrait).")]
        public Rect screenCrop = new Rect(0.08f, 0.20f, 0.84f, 0.80f);

        [Tooltip("The cue the character plays with (an ItemCatalog cue id).")]
        public string signatureCueId = "";
        [Tooltip("A companion drawn in every pose that reacts on its own (\"parrot\": Captain Anchor's), or empty.")]
        public string companion = "";

        [Min(0f), Tooltip("Seconds between two match remarks at least.")]
        public float remarkCooldown = 9f;
        [Min(1f), Tooltip("How long a remark stays up (seconds; longer lines get a little more).")]
        public float remarkSeconds = 3.6f;

        public PortraitFrameStyle frameStyle;
        public List<DialogueSet> dialogue = new List<DialogueSet>();

        /// <summary>The pose's art path (an unset sulking pose falls back to the casual pose).</summary>
        public string PoseResource(CharacterPose pose)
        {
            // Playful and Thinking return their field as stored, even when empty. Upset alone
            // falls back, and Casual or any unlisted pose gets casualPose.
            switch (pose)
            {
                case CharacterPose.Playful: return playfulPose;
                case CharacterPose.Thinking: return thinkingPose;
                case CharacterPose.Upset: return string.IsNullOrEmpty(upsetPose) ? casualPose : upsetPose;
                default: return casualPose;
            }
        }

        public DialogueSet Set(DialogueCue cue)
        {
            // List.Find skips null entries and returns the first set with a matching cue. Any
            // later set with the same cue is never reached, and no match gives null.
            return dialogue.Find(d => d != null && d.cue == cue);
        }
    }

    /// <summary>
    /// One authored level of a chapter.  Playtest-tuned numbers and character voice
    /// belong here, not in code.  The skill profile and ability policy feed the match
    /// through <see cref="BotOpponent"/>, the character's skill through
    /// <see cref="DifficultyProfile"/>.
    /// </summary>
    [Serializable]
    public sealed class StoryLevel
    {
        /// <summary>
        /// StoryProgress keys the player's cleared list and the "after:" seen key on this string,
        /// so a renamed id loses that record.
        /// </summary>
        [Tooltip("Stable unique id; saved in the player's progress. Never rename a shipped id.")]
        public string id = "";
        public int number;
        public string title = "";
        [Tooltip("One line on the level card (\"Learning\").")]
        public string tier = "";
        [TextArea(2, 4)] public string objective = "";
        [Tooltip("Shown on the scoreboard and level card (Easy / Normal / Hard); the real skill is below.")]
        public Difficulty label;

        [Tooltip("What the character says before the match.")]
        public List<DialogueLine> introduction = new List<DialogueLine>();
        [Tooltip("What the character says when the player wins this level.")]
        public List<DialogueLine> victory = new List<DialogueLine>();

        [Tooltip("The character's skill this level, and the player's guide. Rewards in here are unused (see below).")]
        public DifficultyProfile skill = new DifficultyProfile();
        public BotAbilityPolicy abilities = BotAbilityPolicy.Classic();
        [Tooltip("The character plays its signature cue's ability in this level (off: the cue's look only, e.g. before the ability is introduced).")]
        public bool characterAbility = true;
        [Tooltip("The character's Showdown (a timing contest for the next turn) in this level; off by default.")]
        public DuelSettings duel = new DuelSettings();

        [Tooltip("An item given on first completion (an ItemCatalog id), or empty.")]
        public string rewardItemId = "";

        [Tooltip("What the chapter's commentator (e.g. Mr Pool) says back on the main menu after the first win.")]
        public List<DialogueLine> afterword = new List<DialogueLine>();

        /// <summary>First-completion reward as displayed (mirrors what granting interprets).</summary>
        public string RewardText(string itemName = null)
        {
            // Each part is added only when positive or non-empty. For example, 1500 gold, 2 gems
            // and an item with no display name give "1,500 Gold + 2 Gems + " followed by the item
            // id, with grouping from the current culture. An empty list gives "No reward".
            var parts = new List<string>();
            if (rewardGold > 0) parts.Add(string.Format("{0:N0} Gold", rewardGold));
            // The plural suffix is dropped only for exactly one gem.
            if (rewardGems > 0) parts.Add(string.Format("{0} Gem{1}", rewardGems, rewardGems == 1 ? "" : "s"));
            // A given display name takes the place of the raw id.
            if (!string.IsNullOrEmpty(rewardItemId)) parts.Add(itemName ?? rewardItemId);
            return parts.Count == 0 ? "No reward" : string.Join(" + ", parts);
        }

        /// <summary>
        /// Complete adds these only when positive and saturates gold and gems at one billion, so a
        /// repeat clear adds nothing.
        /// </summary>
        [Header("First completion only"), Min(0)] public int rewardGold;
        [Min(0)] public int rewardGems;

        [Tooltip("How strong the chapter stage's hazard is in this level (0 = none; see MatchStage.hazardLevel).")]
        [Min(0)] public int hazardLevel;
    }

    /// <summary>One chapter: a character and their escalating levels.</summary>
    [Serializable]
    public sealed class StoryChapter
    {
        public string id = "";
        public string characterId = "";
        public string title = "";
        [TextArea(2, 4)] public string summary = "";
        [Tooltip("The character introduces themself and the chapter (once, after the tutorial).")]
        public List<DialogueLine> introduction = new List<DialogueLine>();
        [Tooltip("Said after the last level is beaten.")]
        public List<DialogueLine> finale = new List<DialogueLine>();
        public List<StoryLevel> levels = new List<StoryLevel>();

        [Tooltip("The chapter before this one (empty: open after the tutorial).")]
        public string requiresChapterId = "";
        [Tooltip("Levels of that chapter the player must beat before this one opens (4 by default; capped at its level count).")]
        [Min(0)] public int requiredLevels = 4;

        [Tooltip("Where the chapter's matches are played: surroundings, table, hazard (empty fields: the normal room).")]
        public MatchStage stage = new MatchStage();

        [Tooltip("The character who comments on the menu after each first win (a StoryCharacter id), or empty.")]
        public string commentatorId = "";
    }

    /// <summary>What a level completion granted (merged by whichever screen asks).</summary>
    public readonly struct StoryReward
    {
        public readonly bool FirstTime;
        public readonly int Gold;
        public readonly int Gems;
        public readonly string ItemId;
        /// <summary>
        /// Complete and PreviewReward leave this null for the chapter's last level and then set
        /// ChapterComplete true.
        /// </summary>
        public readonly StoryLevel Unlocked;   // next level, or null
        public readonly bool ChapterComplete;
        /// <summary>
        /// Complete sets this only when the last level's first completion adds the character's id
        /// to the owned packs. PreviewReward always leaves it null.
        /// </summary>
        public readonly string PfpPack;        // unlocked portrait pack id, or null

        /// <summary>
        /// A default StoryReward has FirstTime false and every other field empty; Complete returns
        /// it for a null or locked level.
        /// </summary>
        public StoryReward(bool firstTime, int gold, int gems, string itemId,
                           StoryLevel unlocked, bool chapterComplete, string pfpPack = null)
        {
            FirstTime = firstTime;
            Gold = gold;
            Gems = gems;
            ItemId = itemId;
            Unlocked = unlocked;
            ChapterComplete = chapterComplete;
            PfpPack = pfpPack;
        }
    }
}
