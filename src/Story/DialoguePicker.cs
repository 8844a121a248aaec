using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Story
{
    /// <summary>
    /// Picks what a host character says for a cue, without repeating the last few lines and without
    /// talking over themselves. Time comes in as a function so the matches can use their turn
    /// clock while menus use unscaled time.
    /// </summary>
    public sealed class DialoguePicker
    {
        readonly StoryCharacter character;
        readonly Dictionary<DialogueCue, List<int>> recent = new();
        readonly System.Random rng;
        readonly Func<float> clock;
        /// <summary>
        /// Starting at negative infinity makes SinceLast infinite, so the first non-priority cue is
        /// never held back by the cooldown.
        /// </summary>
        float lastRemark = float.NegativeInfinity;

        public DialoguePicker(StoryCharacter character, Func<float> clock, int seed = 0)
        {
            this.character = character;
            this.clock = clock;
            rng = seed != 0 ? new System.Random(seed) : new System.Random();
        }

        public float SinceLast => clock() - lastRemark;

        /// <summary>Picks a line for the cue, or returns false if this character has nothing for it
        /// (or is catching their own breath, for non-priority cues).</summary>
        public bool TryPick(DialogueCue cue, bool priority, out DialogueLine line)
        {
            line = default;
            // A null character or a cue with no set or no lines returns false without touching
            // history or the clock.
            var set = character?.Set(cue);
            if (set == null || set.lines.Count == 0) return false;
            if (!priority)
            {
                if (SinceLast < character.remarkCooldown) return false; // don't talk over each other
                // A chance of 1 or more skips the roll. Otherwise, for example, a chance of 0.25
                // lets about one in four non-priority calls through.
                if (set.chance < 1f && rng.NextDouble() >= set.chance) return false;
            }
            if (!recent.TryGetValue(cue, out var used)) recent[cue] = used = new List<int>();
            // The history keeps at most three indices and always leaves at least one line free.
            // One line gives a window of 0, so that line repeats. Two lines strictly alternate.
            // Five lines exclude the last three and pick from two.
            int window = Math.Min(3, set.lines.Count - 1);
            var candidates = new List<int>();
            for (int i = 0; i < set.lines.Count; i++)
                if (!used.Contains(i)) candidates.Add(i);
            // This only happens when every current index is in the history, for example after the
            // set shrank. The history is then cleared so a line can still be picked.
            if (candidates.Count == 0)
            {
                used.Clear();
                for (int i = 0; i < set.lines.Count; i++) candidates.Add(i);
            }
            int pick = candidates[rng.Next(candidates.Count)];
            used.Add(pick);
            while (used.Count > window) used.RemoveAt(0);
            line = set.lines[pick];
            // Priority picks restart the cooldown too, so they quiet the next non-priority remark.
            lastRemark = clock();
            return true;
        }

        /// <summary>
        /// Use this for lines spoken outside TryPick so they still count toward the cooldown.
        /// </summary>
        public void MarkSpoken() => lastRemark = clock();
    }
}
