/*
 * Holds the whole story mode as one Unity ScriptableObject: a list of characters and a list of
 * chapters, with each chapter owning its levels, and each level carrying a bot skill profile, an
 * ability policy, dialogue and rewards. The static Current property loads the catalog once from
 * Resources, or builds it in code with CreateDefault if no asset is found. It then runs
 * StoryStandards.Apply, sanitizes each level's skill profile and caches the result. Character,
 * Chapter and Level look entries up by scanning the lists in order. The private builders assemble
 * the five built-in characters and chapters through long positional argument lists, so argument
 * order matters when a level is tuned.
 */
using System;
using System.Collections.Generic;
using ElteRel.Fx;
using ElteRel.Game;
using ElteRel.Game.Stage;
using UnityEngine;
using Difficulty = ElteRel.Game.Difficulty;

namespace ElteRel.Story
{
    /// <summary>
    /// The story: characters, chapters, levels, dialogue. One asset
    /// (Resources/ElteRelStory) holds it all in the editor; edit or extend
    /// the catalog there without code changes. Missing asset: the built-in
    /// story.
    /// </summary>
    [CreateAssetMenu(menuName = "ElteRel/Story Catalog", fileName = "ElteRelStory")]
    public sealed class StoryCatalog : ScriptableObject
    {
        /// <summary>
        /// String ids that join the data together: a chapter's characterId, requiresChapterId and
        /// commentatorId hold these values, and every lookup below compares them with ==. That
        /// makes them case-sensitive, and they must match exactly. An asset edited in the inspector
        /// can use any ids it likes; these constants name only the ones the built-in builders use.
        /// </summary>
        public static class Ids
        {
            /// <summary>
            /// Character ids and chapter ids are separate strings; the chapter id adds a "chapter."
            /// prefix. So Chapter("mrpool") finds nothing, while Chapter(Ids.MrPoolChapter) finds
            /// the built-in chapter. Character lookups take the short form.
            /// </summary>
            public const string MrPool = "mrpool";
            public const string MrPoolChapter = "chapter.mrpool";
            /// <summary>
            /// The Reruru chapter names the Mr Pool chapter id as its requiresChapterId. Each later
            /// chapter names the one before it in the same way.
            /// </summary>
            public const string Reruru = "reruru";
            public const string ReruruChapter = "chapter.reruru";
            public const string Holster = "holster";
            public const string HolsterChapter = "chapter.holster";
            /// <summary>
            /// The id stays "ninja" although the character built from it is displayed as Kage. Its
            /// level ids and portrait folder use the same word.
            /// </summary>
            public const string Ninja = "ninja";
            public const string NinjaChapter = "chapter.ninja";
            /// <summary>
            /// Same pattern as the ninja id: the stored id is "pirate" while the display name set
            /// in Pirate() is Captain Anchor.
            /// </summary>
            public const string Pirate = "pirate";
            public const string PirateChapter = "chapter.pirate";
            /// <summary>
            /// Level ids are the character id, a dot and the number: MrPoolLevel(3) yields
            /// "mrpool.3". n is not checked, so MrPoolLevel(0) or MrPoolLevel(7) build ids that no
            /// built-in level carries, and Level() returns (null, null) for them.
            /// </summary>
            public static string MrPoolLevel(int n) => "mrpool." + n;
            /// <summary>
            /// Same scheme as MrPoolLevel: ReruruLevel(6) yields "reruru.6", the id of the last
            /// Reruru level, whose rewardItemId is "cue.wizard_stick".
            /// </summary>
            public static string ReruruLevel(int n) => "reruru." + n;
            public static string HolsterLevel(int n) => "holster." + n;
            /// <summary>
            /// NinjaLevel(2) yields "ninja.2", not a Kage-based string, because it is built from
            /// the character id rather than the display name.
            /// </summary>
            public static string NinjaLevel(int n) => "ninja." + n;
            public static string PirateLevel(int n) => "pirate." + n;
        }

        /// <summary>
        /// The path is relative to a Resources folder and has no file extension, which is the form
        /// Resources.Load expects. It equals the fileName in the CreateAssetMenu attribute. An
        /// asset created from that menu, saved under any Resources folder and left with its default
        /// name, is therefore the one Current picks up.
        /// </summary>
        public const string ResourcePath = "ElteRelStory";
        /// <summary>
        /// Backing field for Current. It holds either the loaded asset or a built-in instance.
        /// ResetStatics clears it, and the setter can replace it.
        /// </summary>
        private static StoryCatalog current;
        /// <summary>
        /// Lazily built shared catalog. The first get pays for the Resources load (or
        /// CreateDefault), the standards step and the sanitize pass. Later gets return the cached
        /// object at once. Whatever code first touches Current triggers that work at that moment.
        /// </summary>
        public static StoryCatalog Current
        {
            get
            {
                // Unity's bool conversion on UnityEngine.Object is false both for null and for a
                // destroyed object. A catalog destroyed elsewhere is therefore reloaded here
                // rather than returned.
                if (current)
                {
                    return current;
                }
                // Resources.Load<T> returns null when no asset exists at this path in any
                // Resources folder, or when the asset there is not a StoryCatalog.
                current = Resources.Load<StoryCatalog>(ResourcePath);
                if (!current)
                {
                    // The fallback is built fresh in memory whenever this branch runs, and nothing
                    // is saved to disk. Because of the cache, that normally happens once per play
                    // session.
                    current = CreateDefault();
                }
                // Runs on both paths, so a loaded asset and the built-in catalog go through the
                // same standards step before anyone reads them. A catalog from CreateDefault has
                // already passed through Apply inside that method and meets it again here.
                StoryStandards.Apply(current);
                // Second pass over every chapter and level, done only when the cache is filled; a
                // catalog given through the setter skips it. Levels without a skill profile are
                // left as they are.
                foreach (StoryChapter ch in current.chapters)
                {
                    foreach (StoryLevel lv in ch.levels)
                    {
                        if (lv.skill != null)
                        {
                            // Sanitize is called on the profile object the level holds, so the
                            // cached catalog keeps the sanitized values for as long as it stays
                            // cached.
                            lv.skill.Sanitize();
                        }
                    }
                }
                return current;
            }
            // Setting bypasses both Apply and the sanitize pass, so a catalog assigned here is
            // used exactly as given. Assigning null makes the next get load from Resources again.
            set => current = value;
        }

        /// <summary>
        /// Character() returns the first non-null entry with a matching id. A later entry with a
        /// duplicate id is never returned, and null entries are skipped.
        /// </summary>
        public List<StoryCharacter> characters = new List<StoryCharacter>();
        /// <summary>
        /// Order matters here: Level() walks chapters in list order. CreateDefault adds them in the
        /// same order as the requiresChapterId chain the built-in chapters declare.
        /// </summary>
        public List<StoryChapter> chapters = new List<StoryChapter>();

        /// <summary>
        /// List.Find scans from the front and returns the first match, or null when none matches.
        /// Callers must handle null before reading fields, for example when a chapter's
        /// commentatorId names a character that is not in the list.
        /// </summary>
        public StoryCharacter Character(string id) =>
            characters.Find(c => c != null && c.id == id);

        /// <summary>
        /// Same first-match rule as Character. Pass a chapter id such as Ids.ReruruChapter
        /// ("chapter.reruru"), not a character id.
        /// </summary>
        public StoryChapter Chapter(string id) =>
            chapters.Find(c => c != null && c.id == id);

        /// <summary>
        /// Returns the level together with the chapter that owns it, so a caller gets the chapter's
        /// stage, commentator and finale alongside the level. Example: Level("holster.2") walks Mr
        /// Pool's six levels, then Reruru's six, then reaches the second entry in Holster's chapter
        /// and returns (Holster's chapter, that level). Cost grows with the total level count
        /// across all chapters.
        /// </summary>
        public (StoryChapter chapter, StoryLevel level) Level(string id)
        {
            foreach (StoryChapter ch in chapters)
            {
                foreach (StoryLevel lv in ch.levels)
                {
                    // Null level entries are skipped. The first match wins, so if two chapters
                    // held the same level id, the earlier chapter's level would be returned.
                    if (lv != null && lv.id == id)
                    {
                        return (ch, lv);
                    }
                }
            }
            // Both parts are null when nothing matches. Test the level, or the chapter, before
            // using either.
            return (null, null);
        }

        /// <summary>
        /// Unity runs SubsystemRegistration methods when play mode starts, before the first scene
        /// loads. Clearing the cache there means that when domain reload is turned off in the
        /// editor, a new play session loads the catalog again instead of reusing the previous
        /// session's object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => current = null;

        /// <summary>
        /// Builds all five built-in characters and chapters in memory. It is public, so a caller
        /// can get a fresh built-in copy no matter what Current holds, and each call creates a new
        /// instance.
        /// </summary>
        public static StoryCatalog CreateDefault()
        {
            StoryCatalog c = CreateInstance<StoryCatalog>();
            // The name marks this in-memory instance in the editor and in logs. A catalog loaded
            // from Resources keeps its asset name instead.
            c.name = "ElteRelStory (built-in)";
            // DontSave keeps this instance out of saved scenes and assets. It also stops
            // Resources.UnloadUnusedAssets from unloading it while the static cache is its only
            // reference.
            c.hideFlags = HideFlags.DontSave;
            // Characters in Unlock order: Mr Pool, Reruru, Holster, Kage, Captain Anchor.
            c.characters.Add(MrPool());
            // Each character is added just before its chapter. The resulting chapter order is Mr
            // Pool, Reruru, Holster, Ninja, Pirate, which is also the order in which each
            // chapter's requiresChapterId names the one before it.
            c.chapters.Add(MrPoolChapter());
            c.characters.Add(Reruru());
            c.chapters.Add(ReruruChapter());
            c.characters.Add(Holster());
            c.chapters.Add(HolsterChapter());
            c.characters.Add(Ninja());
            c.chapters.Add(NinjaChapter());
            c.characters.Add(Pirate());
            c.chapters.Add(PirateChapter());
            // Applied here as well, so a caller that uses CreateDefault directly, without going
            // through Current, still gets a catalog that has passed the standards step.
            StoryStandards.Apply(c);
            return c;
        }

        // ---- Fluent builders. ----

        private static DialogueLine L(string text, CharacterPose pose = CharacterPose.Casual,
            EmoteId emote = EmoteId.None) => new DialogueLine(text, pose, emote);

        /// <summary>
        /// Builds one DialogueSet for a cue. The params array is copied into a new List, so each
        /// set owns its lines. Chance values in this file run from 0.15 (the Pirate's
        /// CharacterThinking) to 1 (MatchStart, both win cues, ShieldBlocked and several
        /// character-specific events).
        /// </summary>
        private static DialogueSet S(DialogueCue cue, float chance,
            params DialogueLine[] lines) =>
            new DialogueSet {cue = cue, chance = chance, lines = new List<DialogueLine>(lines)};

        /// <summary>
        /// Builds the first character. No upsetPose is set, and none of his lines here ask for
        /// CharacterPose.Upset. The other four characters set upsetPose and use it at least in
        /// their PlayerWins lines.
        /// </summary>
        private static StoryCharacter MrPool()
        {
            // signatureCueId equals the rewardItemId of his level 6, "cue.precision"; every
            // character in this file is paired with its chapter's final reward the same way.
            // portraitCrop is a Rect of x, y, width, height. Every crop in this file keeps x+width
            // and y+height at or below 1; here that is 0.195+0.72=0.915 and 0.42+0.58=1.0.
            StoryCharacter c = new StoryCharacter
            {
                id = Ids.MrPool,
                displayName = "Mr Pool",
                title = "The House Champion",
                bio = "Sharp suit, sharper angles. Mr Pool has run this hall for longer than anyone remembers, and he'd like to see what you've got.",
                casualPose = "Characters/MrPool/MrPool_Shrug",
                playfulPose = "Characters/MrPool/MrPool_Sarcastic",
                thinkingPose = "Characters/MrPool/MrPool_Thinking",
                portraitCrop = new Rect(0.195f, 0.42f, 0.72f, 0.58f),
                signatureCueId = "cue.precision"
            };
            // Set after the initializer. Across the five characters, cooldowns run from 8 to 11
            // and remark durations from 3.2 to 3.6; Mr Pool uses 9 and 3.6.
            c.remarkCooldown = 9f;
            c.remarkSeconds = 3.6f;
            // Each cue appears once in this list. CharacterInsurance and InsurancePaidOut appear
            // only for this character, matching the golden_insurance hazard on his chapter's
            // stage. Lines that omit a pose fall back to Casual through L's default.
            c.dialogue = new List<DialogueSet>
            {
                S(DialogueCue.MatchStart, 1f,
                    L("Rack 'em up. Let's see what you've learned.", CharacterPose.Casual),
                    L("Ready when you are. No pressure.", CharacterPose.Casual),
                    L("Good evening. Shall we begin?", CharacterPose.Casual)),
                S(DialogueCue.PlayerMissedEverything, 0.9f,
                    L("A little ambitious, perhaps?", CharacterPose.Playful, EmoteId.Laugh),
                    L("The balls are the round things, just so you know.", CharacterPose.Playful),
                    L("Well, that wasn't quite the plan, was it?", CharacterPose.Playful),
                    L("Bold. Very bold. Not very accurate, but bold.", CharacterPose.Playful)),
                S(DialogueCue.PlayerMissed, 0.35f,
                    L("The pocket was over there, just so you know.", CharacterPose.Playful),
                    L("Close. Close-ish.", CharacterPose.Playful),
                    L("You might want to rethink that angle.", CharacterPose.Casual),
                    L("Unlucky. Or was it?", CharacterPose.Playful)),
                S(DialogueCue.PlayerFoul, 0.75f,
                    L("A minor setback.", CharacterPose.Casual),
                    L("Ah, a foul. Ball in hand for me, then. Thank you kindly.", CharacterPose.Playful),
                    L("Rules are rules, my friend.", CharacterPose.Casual)),
                S(DialogueCue.PlayerScratch, 0.85f,
                    L("The cue ball wanted a swim, it seems.", CharacterPose.Playful, EmoteId.Surprised),
                    L("Oops. That one's taking a holiday.", CharacterPose.Playful),
                    L("A scratch! Happens to the best of us. Well, not to me.", CharacterPose.Playful)),
                S(DialogueCue.PlayerPot, 0.25f,
                    L("Nicely done."),
                    L("Not bad at all."),
                    L("Hm. You've been practising.", CharacterPose.Thinking)),
                S(DialogueCue.PlayerGreatShot, 0.9f,
                    L("Oh, that's a good one.", CharacterPose.Casual, EmoteId.Respect),
                    L("I see you've been practising.", CharacterPose.Casual, EmoteId.ThumbsUp),
                    L("Now that was proper pool.", CharacterPose.Casual, EmoteId.Respect),
                    L("Fine, I'll admit it. That one was proper pool.", CharacterPose.Playful)),
                S(DialogueCue.CharacterPot, 0.25f,
                    L("And in it goes."),
                    L("Just as planned."),
                    L("Angles. It's all about angles.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterGreatShot, 0.9f,
                    L("A little demonstration.", CharacterPose.Playful, EmoteId.Celebrate),
                    L("Precision makes all the difference.", CharacterPose.Playful),
                    L("Did you catch that? I can do it again.", CharacterPose.Playful)),
                S(DialogueCue.CharacterMistake, 0.5f,
                    L("I meant to do that. Mostly."),
                    L("Even champions have off days.", CharacterPose.Casual, EmoteId.Facepalm),
                    L("Hm. The table's a little quick tonight.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterThinking, 0.2f,
                    L("Let me see...", CharacterPose.Thinking),
                    L("Interesting. Very interesting.", CharacterPose.Thinking),
                    L("Patience. The table always tells you the answer.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterShield, 0.6f,
                    L("Shield up. Just in case."),
                    L("Rule number one: always come prepared.", CharacterPose.Playful)),
                S(DialogueCue.CharacterAbility, 0.7f,
                    L("Time to focus.", CharacterPose.Thinking),
                    L("Let's make this interesting.", CharacterPose.Playful)),
                S(DialogueCue.ShieldBlocked, 1f,
                    L("Nice try. My Shield says no.", CharacterPose.Playful, EmoteId.Laugh),
                    L("Ah ah ah. Not today.", CharacterPose.Playful)),
                S(DialogueCue.CharacterInsurance, 0.85f,
                    L("A little Golden Insurance. One can never be too careful.", CharacterPose.Playful),
                    L("That one's insured. Read the small print.", CharacterPose.Playful),
                    L("Fully covered. Try another.")),
                S(DialogueCue.InsurancePaidOut, 0.9f,
                    L("Insured, my friend. It doesn't drop.", CharacterPose.Playful, EmoteId.Laugh),
                    L("And that is why one buys insurance.", CharacterPose.Casual)),
                S(DialogueCue.PlayerWins, 1f,
                    L("Well played. You've earned that victory.", CharacterPose.Casual, EmoteId.Respect),
                    L("Looks like I underestimated you.", CharacterPose.Thinking),
                    L("Perhaps it's time I passed on a few tricks.")),
                S(DialogueCue.CharacterWins, 1f,
                    L("Good game. Come back when you're ready for another lesson.", CharacterPose.Playful),
                    L("Don't worry. Everyone loses to me at first.", CharacterPose.Playful),
                    L("Chin up. You're getting closer."))
            };
            return c;
        }

        /// <summary>
        /// Positional builder for a DifficultyProfile. Arguments map in order to aim error
        /// (degrees), power error (percent), pot candidates, position play and its weight, safety
        /// play and its weight, cue control, decision noise, hasty chance, think seconds, guide
        /// detail and smart-shot permission. Swapping two floats compiles without complaint, so
        /// keep the order. Description stays empty and the three reward fields are zero; each
        /// level's gold and gems sit on StoryLevel instead. Example: Mr Pool level 1 passes 2.2,
        /// 10, 4, giving 2.2 degrees aim error, 10 percent power error and 4 candidates.
        /// </summary>
        private static DifficultyProfile Skill(Difficulty label, string name, float aim,
            float power, int candidates, bool position, float positionWeight, bool safety,
            float safetyWeight, bool cueControl, float noise, float hasty, float think,
            float guide, bool smartShot) =>
            new DifficultyProfile
            {
                level = label,
                displayName = name,
                description = "",
                botAimErrorDegrees = aim,
                botPowerErrorPercent = power,
                botPotCandidates = candidates,
                botPositionPlay = position,
                botPositionWeight = positionWeight,
                botSafetyPlay = safety,
                botSafetyWeight = safetyWeight,
                botCueControl = cueControl,
                botDecisionNoise = noise,
                botHastyChance = hasty,
                botThinkSeconds = think,
                guideDetail = guide,
                smartShotAllowed = smartShot,
                winRewardMin = 0,
                winRewardMax = 0,
                lossReward = 0
            };

        /// <summary>
        /// Positional builder for the bot's ability policy. In the parameter list, breakerChance
        /// and breakerSmart come before reaction, and curseChance and curseSmart come after it; the
        /// initializer assigns the fields in a different order. breakers and curses default to 1,
        /// and no call in this file overrides them, so every built-in level gets one of each. The
        /// chapter-local Kit functions call this and then set their character-specific fields.
        /// </summary>
        private static Game.Abilities.BotAbilityPolicy Policy(int shields, float shieldChance,
            bool shieldOnThreat, float abilityChance, bool situational, float breakerChance,
            bool breakerSmart, float reaction, float curseChance, bool curseSmart,
            int breakers = 1, int curses = 1) =>
            new Game.Abilities.BotAbilityPolicy
            {
                shields = shields,
                breakers = breakers,
                curses = curses,
                shieldChance = shieldChance,
                shieldOnThreat = shieldOnThreat,
                abilityChance = abilityChance,
                abilitySituational = situational,
                breakerChance = breakerChance,
                breakerSmart = breakerSmart,
                reactionSeconds = reaction,
                curseChance = curseChance,
                curseSmart = curseSmart
            };

        /// <summary>
        /// Six levels labelled Easy, Easy, Normal, Normal, Hard, Hard, with hazardLevel equal to
        /// the level number; every chapter in this file follows that pattern. Skill features switch
        /// on in steps here: position play from level 3, safety play from level 4 and cue control
        /// from level 5.
        /// </summary>
        private static StoryChapter MrPoolChapter()
        {
            // Reading down the levels: aim error 2.2, 1.6, 1, 0.6, 0.35, 0.22; pot candidates 4,
            // 6, 9, 12, 16, 20; decision noise 45, 30, 18, 10, 5, 2; hasty chance 0.35 down to
            // 0.02. Only level 1 allows smart shots, as in every chapter. Gold rises 150, 250,
            // 400, 600, 900, 1500, with 1 and 2 gems on the two optional levels.
            List<StoryLevel> levels = new List<StoryLevel> {
                new StoryLevel // 1
                {
                    // Policy trace for this level: one shield at chance 0.45 with shieldOnThreat
                    // off, abilityChance 0.2, breakerChance 0.15 (not smart), reaction 1.6 and
                    // curseChance 0.05 (not smart). From level 3, abilityChance is 0 with the
                    // situational flag on. From level 4, curseChance is 0 with curseSmart on, the
                    // same switch every chapter makes at level 4. Objective strings are
                    // hand-written text, not derived from these numbers, so retuning a level means
                    // checking its text too.
                    id = Ids.MrPoolLevel(1), number = 1, title = "First Lesson", tier = "Beginner",
                    label = Difficulty.Easy, hazardLevel = 1,
                    objective = "Win a game of Eight-Ball. Mr Pool is taking it easy: he rushes some decisions and forgets his Shield now and then. New: Golden Insurance -- now and then, as his turn ends, he puts a golden shield on one of his balls. It can't be pocketed on your next shot (it still bounces off everything as normal).",
                    introduction = new List<DialogueLine> {
                        L("Welcome to my table. We'll start with the basics."),
                        L("Pot your group, then the 8. Simple. In theory.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("Not bad for a first lesson. Not bad at all."),
                        L("Next time I'll actually try. A little.", CharacterPose.Playful)},
                    skill = Skill(Difficulty.Easy, "Beginner", 2.2f, 10f, 4, false, 0f,
                        false, 0f, false, 45f, 0.35f, 1.1f, 1.5f, true),
                    abilities = Policy(1, 0.45f, false, 0.2f, false, 0.15f, false, 1.6f, 0.05f, false),
                    rewardGold = 150
                },
                new StoryLevel // 2
                {
                    id = Ids.MrPoolLevel(2), number = 2, title = "Finding the Angle",
                    tier = "Learning", label = Difficulty.Easy, hazardLevel = 2,
                    objective = "Win again. Mr Pool picks better shots now and raises his Shield when you hold a Curse or a Breaker. His Golden Insurance comes a little more often.",
                    introduction = new List<DialogueLine> {
                        L("Back for more? Good. I've been thinking about my shots.", CharacterPose.Thinking),
                        L("Fewer silly mistakes this time. From me, anyway.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("You found the angles before I did. Impressive.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Easy, "Learning", 1.6f, 7f, 6, false, 0f,
                        false, 0f, false, 30f, 0.25f, 1f, 1.3f, false),
                    abilities = Policy(1, 0.6f, true, 0.3f, false, 0.25f, false, 1.3f, 0.08f, false),
                    rewardGold = 250
                },
                new StoryLevel // 3
                {
                    id = Ids.MrPoolLevel(3), number = 3, title = "Thinking Ahead",
                    tier = "Intermediate", label = Difficulty.Normal, hazardLevel = 3,
                    objective = "Mr Pool starts playing position: after a pot he tries to leave the cue ball where his next shot is easy. He saves his ability for the moments that matter, and starts insuring the ball that matters most.",
                    introduction = new List<DialogueLine> {
                        L("Pool isn't one shot. It's the next one, and the one after that.", CharacterPose.Thinking),
                        L("Let me show you what I mean.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("You read the table well. I'm starting to take this seriously.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Normal, "Intermediate", 1f, 4f, 9, true, 0.6f,
                        false, 0f, false, 18f, 0.15f, 0.9f, 1.1f, false),
                    abilities = Policy(2, 0.6f, true, 0f, true, 0.4f, true, 1.1f, 0.1f, false),
                    rewardGold = 400
                },
                new StoryLevel // 4
                {
                    id = Ids.MrPoolLevel(4), number = 4, title = "The Safety Game",
                    tier = "Advanced", label = Difficulty.Normal, hazardLevel = 4,
                    objective = "No easy pot? Mr Pool now plays safeties that leave you nothing. He breaks your strong abilities, curses yours when it's ready, and can insure a ball every other turn -- often the one blocking the pocket you need.",
                    introduction = new List<DialogueLine> {
                        L("Sometimes the best shot is the one that leaves you nothing.", CharacterPose.Thinking),
                        L("Consider yourself warned.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("You got out of my traps. Very good.", CharacterPose.Casual),
                        L("Two more, and then we'll see.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Normal, "Advanced", 0.6f, 2.5f, 12, true, 1f,
                        true, 0.8f, false, 10f, 0.08f, 0.8f, 1f, false),
                    abilities = Policy(2, 0.8f, true, 0f, true, 0.55f, true, 1f, 0f, true),
                    rewardGold = 600
                },
                new StoryLevel // 5
                {
                    id = Ids.MrPoolLevel(5), number = 5, title = "Cue Ball on a String",
                    tier = "Extreme Challenge", label = Difficulty.Hard, hazardLevel = 5,
                    objective = "Optional Extreme Challenge. Mr Pool controls the cue ball with follow and stun, weighs every pot and rarely rushes. His Shield is always up when it matters, and his Golden Insurance lands on the right ball nearly every time.",
                    introduction = new List<DialogueLine> {
                        L("Follow, stun, draw. The cue ball goes where I tell it.", CharacterPose.Playful),
                        L("Let's see if you can keep up.")},
                    victory = new List<DialogueLine> {
                        L("Remarkable. Truly. One more step to the top.")},
                    skill = Skill(Difficulty.Hard, "Expert", 0.35f, 1.5f, 16, true, 1.3f,
                        true, 1.1f, true, 5f, 0.04f, 0.7f, 0.8f, false),
                    abilities = Policy(2, 1f, true, 0f, true, 0.7f, true, 0.9f, 0f, true),
                    rewardGold = 900,
                    rewardGems = 1
                },
                new StoryLevel // 6
                {
                    id = Ids.MrPoolLevel(6), number = 6, title = "The Master's Table",
                    tier = "Final Boss", label = Difficulty.Hard, hazardLevel = 6,
                    objective = "Optional Final Boss. Mr Pool at his best: deliberate shots, position play, safeties, his full kit and a well-placed Golden Insurance every other turn. Same physics and rules as you, and he can still miss. Win to earn his cue and picture pack.",
                    introduction = new List<DialogueLine> {
                        L("No more lessons. This is the real Mr Pool.", CharacterPose.Playful),
                        L("Beat me, and my cue is yours.")},
                    victory = new List<DialogueLine> {
                        L("Well played. You've earned that victory.", CharacterPose.Casual),
                        L("The Mr Pool Cue is yours. Look after it.")},
                    skill = Skill(Difficulty.Hard, "Master", 0.22f, 1.5f, 20, true, 1.5f,
                        true, 1.3f, true, 2f, 0.02f, 0.7f, 0.7f, false),
                    abilities = Policy(3, 1f, true, 0f, true, 0.8f, true, 0.8f, 0f, true),
                    rewardGold = 1500,
                    rewardGems = 2,
                    rewardItemId = "cue.precision"
                }};
            // This chapter sets no requiresChapterId and no commentatorId, and its levels carry no
            // afterword. The four later chapters set both and name Mr Pool as commentator. Its
            // stage names only a hazard and leaves environment and tableTheme unset.
            return new StoryChapter
            {
                id = Ids.MrPoolChapter,
                characterId = Ids.MrPool,
                title = "Mr Pool's Table",
                summary = "The house champion and his Golden Insurance. Levels 5 and 6 are optional.",
                introduction = new List<DialogueLine> {
                    L("So. You've learned the basics. Splendid."),
                    L("Allow me to introduce myself: Mr Pool. I run this table.", CharacterPose.Playful),
                    L("Here's the deal. Six games. Each one, I play a little smarter.", CharacterPose.Thinking),
                    L("Lose, and... well, there's always practice.", CharacterPose.Playful),
                    L("Win all six, the last two if you dare, and you'll have earned my cue.", CharacterPose.Casual),
                    L("Level 1 is waiting. Shall we?")},
                stage = new MatchStage {hazard = "golden_insurance"},
                finale = new List<DialogueLine> {
                    L("Six for six. I don't say this often: you're the real thing."),
                    L("Keep the cue. And come back for a game now and then. I'll be practising.", CharacterPose.Playful)},
                levels = levels
            };
        }

        /// <summary>
        /// thinkingPose reuses the casual image, so her Thinking and Casual lines show the same
        /// picture. Unlike Mr Pool she sets upsetPose, a screenCrop and a frame style. Her Upset
        /// lines cover the player's pots and great shots, her own mistakes and her losses.
        /// </summary>
        private static StoryCharacter Reruru()
        {
            // The screenCrop sits alongside portraitCrop and follows the same within-1 rule:
            // 0.03+0.92=0.95 and 0.10+0.88=0.98.
            StoryCharacter c = new StoryCharacter
            {
                id = Ids.Reruru,
                displayName = "Reruru",
                title = "The Starry Witch",
                bio = "A little witch with a big hat and an even bigger ego. Reruru turned her garden into a pool hall, enchanted her cue, and has decided you're her new rival -- whether you like it or not.",
                casualPose = "Characters/Reruru/Reruru_Smug",
                playfulPose = "Characters/Reruru/Reruru_Point",
                thinkingPose = "Characters/Reruru/Reruru_Smug",
                upsetPose = "Characters/Reruru/Reruru_Pout",
                portraitCrop = new Rect(0.13f, 0.36f, 0.70f, 0.448f),
                screenCrop = new Rect(0.03f, 0.10f, 0.92f, 0.88f),
                frameStyle = PortraitFrameStyle.Wizard,
                signatureCueId = "cue.wizard_stick"
            };
            // The shortest remark cooldown of the five characters.
            c.remarkCooldown = 8f;
            c.remarkSeconds = 3.6f;
            // Her list uses only shared cues. Her CharacterAbility lines name her Poison Trail and
            // cue, and there is no trail-specific cue the way Kage and the captain have their own.
            c.dialogue = new List<DialogueSet>
            {
                S(DialogueCue.MatchStart, 1f,
                    L("Hehe, ready to lose? I'll go easy on you. Maybe.", CharacterPose.Playful),
                    L("My garden, my table, my win! Let's go!", CharacterPose.Playful),
                    L("Don't worry, I'll cheer for you after I win.", CharacterPose.Casual)),
                S(DialogueCue.PlayerMissedEverything, 0.9f,
                    L("Did the cue ball run away from you? Hehe!", CharacterPose.Playful, EmoteId.Laugh),
                    L("Whoosh! Nothing at all! That was kind of amazing.", CharacterPose.Playful),
                    L("Need me to cast a hit-the-ball spell for you?", CharacterPose.Playful)),
                S(DialogueCue.PlayerMissed, 0.35f,
                    L("Ooh, so close! ...Not really.", CharacterPose.Playful),
                    L("Hehe, the pocket said no thank you.", CharacterPose.Playful),
                    L("Try again! I believe in you. A tiny bit.", CharacterPose.Casual)),
                S(DialogueCue.PlayerFoul, 0.75f,
                    L("A foul! The table is on MY side today.", CharacterPose.Playful),
                    L("Oopsie! Rules are rules, even in my garden.", CharacterPose.Casual)),
                S(DialogueCue.PlayerScratch, 0.85f,
                    L("Your cue ball went for a swim! Should I get it a towel?",
                        CharacterPose.Playful, EmoteId.Surprised),
                    L("Bloop! Bye-bye, cue ball!", CharacterPose.Playful)),
                S(DialogueCue.PlayerPot, 0.25f,
                    L("Hmph. Lucky.", CharacterPose.Upset),
                    L("Okay, okay, that one was decent.", CharacterPose.Casual),
                    L("Don't get used to it!", CharacterPose.Playful)),
                S(DialogueCue.PlayerGreatShot, 0.9f,
                    L("Wh-what?! How did you do that?!", CharacterPose.Upset, EmoteId.Surprised),
                    L("...Fine. That was really good. Don't tell anyone I said so.", CharacterPose.Upset),
                    L("Hey! That's MY kind of trick shot!", CharacterPose.Playful, EmoteId.ThumbsUp)),
                S(DialogueCue.CharacterPot, 0.25f,
                    L("Hehe, too easy!", CharacterPose.Playful),
                    L("Did you see that? Did you?!", CharacterPose.Playful),
                    L("Magic? Nope. Just talent.", CharacterPose.Casual)),
                S(DialogueCue.CharacterGreatShot, 0.9f,
                    L("Ta-da! Behold my brilliance!", CharacterPose.Playful, EmoteId.Celebrate),
                    L("Two at once! I'm basically a genius.", CharacterPose.Playful),
                    L("Applause is welcome. Loud applause.", CharacterPose.Casual)),
                S(DialogueCue.CharacterMistake, 0.5f,
                    L("Th-that was a warm-up shot!", CharacterPose.Upset),
                    L("The table moved. I saw it.", CharacterPose.Upset, EmoteId.Facepalm),
                    L("Hmph! I meant to do that. Totally.", CharacterPose.Upset)),
                S(DialogueCue.CharacterThinking, 0.2f,
                    L("Hmm... where should my magic go next?", CharacterPose.Thinking),
                    L("Shh! A genius is thinking.", CharacterPose.Thinking),
                    L("Eeny, meeny, miny... that one!", CharacterPose.Thinking)),
                S(DialogueCue.CharacterShield, 0.6f,
                    L("Shield up! No sneaky tricks!", CharacterPose.Playful),
                    L("Nope! You can't touch my turn!", CharacterPose.Playful)),
                S(DialogueCue.CharacterAbility, 0.7f,
                    L("Poison Trail! Don't roll in it. Hehe!", CharacterPose.Playful),
                    L("A little green surprise, just for you!", CharacterPose.Playful),
                    L("Wizard Stick, do your thing!", CharacterPose.Playful)),
                S(DialogueCue.ShieldBlocked, 1f,
                    L("Blocked! Bleh!", CharacterPose.Playful, EmoteId.Laugh),
                    L("Hehe! My Shield is way too strong!", CharacterPose.Playful)),
                S(DialogueCue.PlayerWins, 1f,
                    L("No fair! ...Okay, it was fair. Good game.", CharacterPose.Upset),
                    L("Hmph! Next time I'm winning. Pinky promise.", CharacterPose.Upset),
                    L("You're... pretty good. Don't let it go to your head!", CharacterPose.Casual)),
                S(DialogueCue.CharacterWins, 1f,
                    L("I win! I win! Want a rematch? You can lose again!", CharacterPose.Playful, EmoteId.Celebrate),
                    L("Hehe, don't be sad. Practice makes... almost as good as me!", CharacterPose.Playful),
                    L("Good game! You were almost a challenge.", CharacterPose.Casual))
            };
            return c;
        }

        /// <summary>
        /// Same six-level shape as Mr Pool's chapter, with slightly different skill numbers and a
        /// trail chance added to the ability policy. Position play starts at level 3, safety at 4
        /// and cue control at 5.
        /// </summary>
        private static StoryChapter ReruruChapter()
        {
            // Local wrapper that adds trailChance on top of Policy. Its parameter order puts trail
            // between situational and breaker, so the Kit calls below cannot be read with Policy's
            // order. Trace for level 1: Kit(1, 0.5f, false, 0.35f, false, 0.5f, 0.15f, false,
            // 1.5f, 0.05f, false) gives one shield at 0.5, abilityChance 0.35, trailChance 0.5,
            // breakerChance 0.15, reaction 1.5 and curseChance 0.05.
            Game.Abilities.BotAbilityPolicy Kit(int shields, float shieldChance, bool onThreat,
                float abilityChance, bool situational, float trail, float breaker, bool breakerSmart,
                float reaction, float curse, bool curseSmart)
            {
                Game.Abilities.BotAbilityPolicy p = Policy(shields, shieldChance, onThreat, abilityChance,
                    situational, breaker, breakerSmart, reaction, curse, curseSmart);
                // Set after Policy returns, because Policy has no trail parameter.
                p.trailChance = trail;
                return p;
            }

            // trailChance rises 0.5, 0.55, 0.55, 0.7, 0.85, 1 across the six levels. abilityChance
            // is 0.35 and 0.45 on the first two levels, then 0 with situational on. Gold runs 200,
            // 300, 450, 650, 1000, 2000, with 1 and 3 gems on levels 5 and 6.
            List<StoryLevel> levels = new List<StoryLevel> {
                new StoryLevel // 1
                {
                    // Every Reruru level carries an afterword, a field the first chapter never
                    // sets. The lines are written in Mr Pool's voice, matching the commentatorId
                    // on this chapter.
                    id = Ids.ReruruLevel(1), number = 1, title = "The Garden Gate",
                    tier = "Beginner", label = Difficulty.Easy, hazardLevel = 1,
                    objective = "Meet Reruru in her garden. She rushes some shots and uses her Poison Trail whenever she feels like it: if your cue ball touches the green trail, it is poisoned and you lose a turn. Her garden is waking: two tiny enchanted roots poke out from the rails after the break -- they're solid, so balls bounce off them.",
                    introduction = new List<DialogueLine> {
                        L("Hehe! A visitor! Welcome to my garden!", CharacterPose.Playful),
                        L("I'm Reruru, the greatest witch AND the greatest pool player. Let's play!")},
                    victory = new List<DialogueLine> {
                        L("Hmph! Beginner's luck!", CharacterPose.Upset),
                        L("...But you can come back. If you want. I don't mind.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("Ah, Reruru. Quite the enthusiastic little magician. Don't let her confidence fool you.", CharacterPose.Thinking),
                        L("She'll be back with more tricks. She always is.", CharacterPose.Playful)},
                    skill = Skill(Difficulty.Easy, "Beginner", 2f, 9f, 5, false, 0f,
                        false, 0f, false, 40f, 0.3f, 1f, 1.5f, true),
                    abilities = Kit(1, 0.5f, false, 0.35f, false, 0.5f, 0.15f, false, 1.5f, 0.05f, false),
                    rewardGold = 200
                },
                new StoryLevel // 2
                {
                    id = Ids.ReruruLevel(2), number = 2, title = "Pumpkin Patch",
                    tier = "Learning", label = Difficulty.Easy, hazardLevel = 2,
                    objective = "Reruru is warming up: fewer rushed shots, and she raises her Shield when you hold a Curse or a Breaker. Her Poison Trail comes out more often, and four little roots grow at the rails.",
                    introduction = new List<DialogueLine> {
                        L("You came back! I mean... of course you did. Nobody can resist my garden.", CharacterPose.Playful),
                        L("This time I'm using my good pumpkins. That means I'm serious.", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("Again?! The pumpkins were watching, you know!", CharacterPose.Upset)},
                    afterword = new List<DialogueLine> {
                        L("She's persistent, I'll give her that. Losing doesn't seem to be part of her vocabulary.", CharacterPose.Casual),
                        L("Between you and me, I think she's enjoying having a rival.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Easy, "Learning", 1.5f, 6.5f, 7, false, 0f,
                        false, 0f, false, 28f, 0.22f, 1f, 1.3f, false),
                    abilities = Kit(1, 0.65f, true, 0.45f, false, 0.55f, 0.25f, false, 1.3f, 0.08f, false),
                    rewardGold = 300
                },
                new StoryLevel // 3
                {
                    id = Ids.ReruruLevel(3), number = 3, title = "Whispering Roots",
                    tier = "Intermediate", label = Difficulty.Normal, hazardLevel = 3,
                    objective = "Reruru's roots start to move: they swap sides every few turns, and a glow shows where they'll grow next. Plan your banks around them. She now saves her Poison Trail for when it counts.",
                    introduction = new List<DialogueLine> {
                        L("Do you hear that? My garden likes you! ...Or it wants to trip you. One of those.", CharacterPose.Playful),
                        L("Mind the roots! They're shy, but they're solid.", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("My roots were supposed to help ME!", CharacterPose.Upset),
                        L("Okay. Fine. You're kind of good.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("That girl has a remarkable imagination. Unfortunately, she also enjoys making things unnecessarily complicated.", CharacterPose.Thinking),
                        L("Roots on a pool table. Honestly. Still, you handled them well.", CharacterPose.Playful)},
                    skill = Skill(Difficulty.Normal, "Intermediate", 0.95f, 4f, 10, true, 0.6f,
                        false, 0f, false, 16f, 0.13f, 0.9f, 1.1f, false),
                    abilities = Kit(2, 0.65f, true, 0f, true, 0.55f, 0.4f, true, 1.1f, 0.1f, false),
                    rewardGold = 450
                },
                new StoryLevel // 4
                {
                    id = Ids.ReruruLevel(4), number = 4, title = "The Mushroom Ring",
                    tier = "Advanced", label = Difficulty.Normal, hazardLevel = 4,
                    objective = "Branches reach onto the table: a first, light maze with wide paths. Reruru plays position and safeties now, and lays her trail where it hurts.",
                    introduction = new List<DialogueLine> {
                        L("Round and round the mushroom ring! The roots will dance, so watch closely.", CharacterPose.Playful),
                        L("I practised. A LOT. Okay, I napped a bit too. But mostly practised!", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("No no no! I had a plan! It had sparkles!", CharacterPose.Upset),
                        L("...Good game. There. I said it.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("She's getting serious now. I suggest you pay attention to the table rather than her theatrics.", CharacterPose.Thinking),
                        L("Mind you, the theatrics are rather entertaining.", CharacterPose.Playful)},
                    skill = Skill(Difficulty.Normal, "Advanced", 0.6f, 2.5f, 13, true, 1f,
                        true, 0.8f, false, 9f, 0.07f, 0.8f, 1f, false),
                    abilities = Kit(2, 0.8f, true, 0f, true, 0.7f, 0.55f, true, 1f, 0f, true),
                    rewardGold = 650
                },
                new StoryLevel // 5
                {
                    id = Ids.ReruruLevel(5), number = 5, title = "Real Magic",
                    tier = "Extreme Challenge", label = Difficulty.Hard, hazardLevel = 5,
                    objective = "Optional Extreme Challenge. Reruru reveals her true powers: enchanted branches creep onto the table and make a real maze. Every ball bounces off them, hers too, and there's always a way through. After a few turns the paths get narrower.",
                    introduction = new List<DialogueLine> {
                        L("Hehe! You thought that was all I could do? Now, let me show you my real magic!", CharacterPose.Playful),
                        L("Grow, my lovely trees! Show them the way... or don't!", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("You... you found a way through my maze?!", CharacterPose.Upset),
                        L("Hmph. That was actually really cool. One more. The last one. My best one.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("Well... it appears she's finally stopped holding back.", CharacterPose.Thinking),
                        L("Trees on the table. I've seen a lot, but that's new. Keep your angles sharp.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Hard, "Expert", 0.35f, 1.5f, 16, true, 1.3f,
                        true, 1.1f, true, 5f, 0.04f, 0.7f, 0.85f, false),
                    abilities = Kit(2, 1f, true, 0f, true, 0.85f, 0.7f, true, 0.9f, 0f, true),
                    rewardGold = 1000,
                    rewardGems = 1
                },
                new StoryLevel // 6
                {
                    id = Ids.ReruruLevel(6), number = 6, title = "The Witch's Garden",
                    tier = "Final Boss", label = Difficulty.Hard, hazardLevel = 6,
                    objective = "Optional Final Boss. The maze moves: every two turns the branches shift to a new pattern, and glowing outlines show the next one a turn early. Reruru plays her very best. Win to earn the Wizard Stick and her picture pack.",
                    introduction = new List<DialogueLine> {
                        L("Welcome to my garden! Let's see if you can find your way out!", CharacterPose.Playful),
                        L("Beat me here, and... and you can have my Wizard Stick. But you won't!", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("I lost... in my own garden...", CharacterPose.Upset),
                        L("Fine! Take the Wizard Stick. Look after it, okay? It likes being polished.", CharacterPose.Casual),
                        L("And come back to play. I'll be ready. Super ready!", CharacterPose.Playful)},
                    afterword = new List<DialogueLine> {
                        L("Impressive. You've survived her little magical garden. I suspect she'll be planning her next challenge already.", CharacterPose.Casual),
                        L("And she gave you her Wizard Stick? She must like you. Don't tell her I said that.", CharacterPose.Playful)},
                    skill = Skill(Difficulty.Hard, "Master", 0.22f, 1.5f, 20, true, 1.5f,
                        true, 1.3f, true, 2f, 0.02f, 0.7f, 0.75f, false),
                    abilities = Kit(3, 1f, true, 0f, true, 1f, 0.8f, true, 0.8f, 0f, true),
                    rewardGold = 2000,
                    rewardGems = 3,
                    rewardItemId = "cue.wizard_stick"
                }};
            // requiresChapterId points at Mr Pool's chapter id and commentatorId at his character
            // id, so finding the commentator goes through Character(Ids.MrPool), not Chapter. The
            // stage fills in all three strings: environment, tableTheme and hazard.
            return new StoryChapter
            {
                id = Ids.ReruruChapter,
                characterId = Ids.Reruru,
                title = "Reruru's Garden",
                summary = "Reruru, the Starry Witch: her Poison Trail and a Tree Maze that grows every level. Levels 5 and 6 are optional.",
                introduction = new List<DialogueLine> {
                    L("Hey! You! Yes, you! You're the one who beat Mr Pool, right?", CharacterPose.Playful),
                    L("I'm Reruru, the Starry Witch! This garden is mine, and so is this table.", CharacterPose.Casual),
                    L("Mr Pool is fun, but I'm WAY more fun. And way better. Obviously.", CharacterPose.Playful),
                    L("Six games. Beat me in all six and I'll give you my Wizard Stick. Hehe, as if!", CharacterPose.Playful),
                    L("Ready? Of course you're ready. Let's go!", CharacterPose.Casual)},
                requiresChapterId = Ids.MrPoolChapter,
                commentatorId = Ids.MrPool,
                stage = new MatchStage {environment = "witch_garden", tableTheme = "witch", hazard = "tree_maze"},
                finale = new List<DialogueLine> {
                    L("Six wins... You really are something, you know that?", CharacterPose.Casual),
                    L("Thanks for playing with me. It was the most fun I've had in ages!", CharacterPose.Casual),
                    L("But next time, I'm winning. Hehe!", CharacterPose.Playful)},
                levels = levels
            };
        }

        /// <summary>
        /// Thinking and upset share one image. His list is the only one with DuelChallenge,
        /// DuelCharacterWins and DuelPlayerWins, the cues that pair with the duel settings on his
        /// chapter's levels.
        /// </summary>
        private static StoryCharacter Holster()
        {
            // Frontier frame style. The crops stay within 1: portrait 0.12+0.68=0.80 and
            // 0.43+0.57=1.0, screen 0.04+0.76=0.80 and 0.04+0.94=0.98.
            StoryCharacter c = new StoryCharacter
            {
                id = Ids.Holster,
                displayName = "Holster",
                title = "Fastest Hand in the West",
                bio = "Nobody knows where Holster came from, and nobody has ever seen his eyes. He drifts in with the desert wind, racks up without a word and grins like he already knows how it ends.",
                casualPose = "Characters/Holster/Holster_Grin",
                playfulPose = "Characters/Holster/Holster_ArmsCrossed",
                thinkingPose = "Characters/Holster/Holster_HatTip",
                upsetPose = "Characters/Holster/Holster_HatTip",
                portraitCrop = new Rect(0.12f, 0.43f, 0.68f, 0.57f),
                screenCrop = new Rect(0.04f, 0.04f, 0.76f, 0.94f),
                frameStyle = PortraitFrameStyle.Frontier,
                signatureCueId = "cue.holster"
            };
            // A longer cooldown and shorter remarks than the first two characters.
            c.remarkCooldown = 10f;
            c.remarkSeconds = 3.4f;
            // PlayerPot and CharacterPot sit at 0.22 here, a little below the 0.25 the first two
            // characters use. All three duel cues are at 1.
            c.dialogue = new List<DialogueSet>
            {
                S(DialogueCue.MatchStart, 1f,
                    L("Fastest hand in the West.", CharacterPose.Casual),
                    L("Let's see how quick you really are.", CharacterPose.Playful),
                    L("Your move.")),
                S(DialogueCue.PlayerMissedEverything, 0.8f,
                    L("You blinked.", CharacterPose.Playful),
                    L("The desert has its own rules.", CharacterPose.Playful),
                    L("Heh. Not even close.", CharacterPose.Playful)),
                S(DialogueCue.PlayerMissed, 0.3f,
                    L("That was your chance.", CharacterPose.Playful),
                    L("A little too slow.", CharacterPose.Playful),
                    L("I've seen faster.", CharacterPose.Casual)),
                S(DialogueCue.PlayerFoul, 0.7f,
                    L("Rules are rules. Even out here.", CharacterPose.Casual),
                    L("Careless.", CharacterPose.Playful)),
                S(DialogueCue.PlayerScratch, 0.8f,
                    L("Lost your cue ball in the dust.", CharacterPose.Playful),
                    L("That one rode off into the sunset.", CharacterPose.Playful)),
                S(DialogueCue.PlayerPot, 0.22f,
                    L("Not bad."),
                    L("Hm.", CharacterPose.Thinking)),
                S(DialogueCue.PlayerGreatShot, 0.85f,
                    L("Not bad. Not bad at all.", CharacterPose.Thinking, EmoteId.Respect),
                    L("Heh. Interesting.", CharacterPose.Casual),
                    L("Now that's quick hands.", CharacterPose.Thinking, EmoteId.ThumbsUp)),
                S(DialogueCue.CharacterPot, 0.22f,
                    L("Clean."),
                    L("Easy does it.")),
                S(DialogueCue.CharacterGreatShot, 0.85f,
                    L("Just another day in the West.", CharacterPose.Casual, EmoteId.Celebrate),
                    L("Told you. Fastest hand around.", CharacterPose.Playful)),
                S(DialogueCue.CharacterMistake, 0.45f,
                    L("Dust in my eye.", CharacterPose.Thinking),
                    L("Hm. The wind changed.", CharacterPose.Thinking),
                    L("Even a fast hand slips.", CharacterPose.Casual, EmoteId.Facepalm)),
                S(DialogueCue.CharacterThinking, 0.18f,
                    L("...", CharacterPose.Thinking),
                    L("Patience.", CharacterPose.Thinking),
                    L("Let me see.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterShield, 0.5f,
                    L("Not today."),
                    L("I keep my guard up.", CharacterPose.Playful)),
                S(DialogueCue.CharacterAbility, 0.7f,
                    L("Let's see how you handle the desert.", CharacterPose.Playful),
                    L("Here comes the wind."),
                    L("A little sand never hurt anyone.", CharacterPose.Playful)),
                S(DialogueCue.ShieldBlocked, 1f,
                    L("Too slow.", CharacterPose.Playful, EmoteId.Laugh),
                    L("Heh. Nice try.", CharacterPose.Playful)),
                S(DialogueCue.PlayerWins, 1f,
                    L("Well... guess there's a new sheriff in town.", CharacterPose.Upset, EmoteId.Respect),
                    L("Heh. You've earned that one.", CharacterPose.Upset),
                    L("Not bad. Not bad at all.", CharacterPose.Upset)),
                S(DialogueCue.CharacterWins, 1f,
                    L("Fastest hand in the West. Remember that."),
                    L("Come back when you're quicker.", CharacterPose.Playful),
                    L("Close. Not close enough.", CharacterPose.Playful)),
                S(DialogueCue.DuelChallenge, 1f,
                    L("Care for a little showdown?"),
                    L("Let's see who's quicker.", CharacterPose.Playful),
                    L("Showdown. Right now."),
                    L("High noon. Ready?", CharacterPose.Playful)),
                // Both sides of timer/stop-the-ball duels.
                S(DialogueCue.DuelCharacterWins, 1f,
                    L("Too slow.", CharacterPose.Playful, EmoteId.Laugh),
                    L("You blinked.", CharacterPose.Playful),
                    L("A little too slow.")),
                S(DialogueCue.DuelPlayerWins, 1f,
                    L("Heh. You've got quick hands.", CharacterPose.Thinking, EmoteId.Respect),
                    L("Not bad. Not bad at all.", CharacterPose.Thinking),
                    L("Hm. You're quicker than you look.", CharacterPose.Casual))
            };
            return c;
        }

        /// <summary>
        /// Holster's levels add Desert Drift values to the policy and a duel to each level.
        /// Position play starts at level 2 and safety at level 3, one step earlier than in the
        /// first two chapters.
        /// </summary>
        private static StoryChapter HolsterChapter()
        {
            // Wraps Policy with abilityChance fixed at 0, so this parameter list has no
            // abilityChance slot; drift and strength sit between situational and breaker. Level 1
            // trace: Kit(1, 0.45f, false, false, 0.25f, 0.45f, 0.15f, false, 1.5f, 0.05f, false)
            // gives one shield at 0.45, situational off, driftChance 0.25, driftStrength 0.45,
            // breakerChance 0.15, reaction 1.5 and curseChance 0.05.
            Game.Abilities.BotAbilityPolicy Kit(int shields, float shieldChance, bool onThreat,
                bool situational, float drift, float strength, float breaker, bool breakerSmart,
                float reaction, float curse, bool curseSmart)
            {
                // The literal 0f fills Policy's abilityChance slot.
                Game.Abilities.BotAbilityPolicy p = Policy(shields, shieldChance, onThreat, 0f,
                    situational, breaker, breakerSmart, reaction, curse, curseSmart);
                p.driftChance = drift;
                p.driftStrength = strength;
                return p;
            }

            // driftChance rises 0.25, 0.35, 0.45, 0.6, 0.75, 0.9 and driftStrength 0.45, 0.55,
            // 0.65, 0.75, 0.8, 1. The situational flag stays off until level 5. Gold runs 250,
            // 350, 500, 700, 1100, 2200.
            List<StoryLevel> levels = new List<StoryLevel> {
                new StoryLevel // 1
                {
                    // Every Holster level sets characterAbility and a duel. Level 1 uses a
                    // default-constructed DuelSettings, while levels 2 to 6 call
                    // DuelSettings.ForLevel with their own number, so level 1's duel takes the
                    // type's default values. Levels 2 and 4 have no afterword.
                    id = Ids.HolsterLevel(1), number = 1, title = "The Stranger",
                    tier = "Beginner", label = Difficulty.Easy, hazardLevel = 1,
                    objective = "A stranger in a dark hat is waiting at the table. His shots are decent, but he rushes a few. New: Desert Drift -- now and then, after one of his shots, light sand settles in patches for your turn: balls rolling through it slow down. It blows away when the turn goes back to him.",
                    introduction = new List<DialogueLine> {
                        L("Well, look who wandered into town."),
                        L("Rack 'em. Let's see what you've got.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("Heh. Interesting.", CharacterPose.Thinking),
                        L("Come back tomorrow. I'll be quicker.")},
                    afterword = new List<DialogueLine> {
                        L("A stranger in a cowboy hat, hm? Holster. I've heard the name. Nobody's ever seen his eyes.", CharacterPose.Thinking),
                        L("Don't let the grin fool you. He was only warming up.", CharacterPose.Playful)},
                    skill = Skill(Difficulty.Easy, "Beginner", 1.9f, 9f, 5, false, 0f,
                        false, 0f, false, 38f, 0.28f, 1f, 1.5f, true),
                    abilities = Kit(1, 0.45f, false, false, 0.25f, 0.45f, 0.15f, false, 1.5f, 0.05f, false),
                    characterAbility = true,
                    duel = new DuelSettings(),
                    rewardGold = 250
                },
                new StoryLevel // 2
                {
                    id = Ids.HolsterLevel(2), number = 2, title = "Quick Hands",
                    tier = "Learning", label = Difficulty.Easy, hazardLevel = 2,
                    objective = "Holster aims better, starts playing for position and drifts sand a little more often. New: the Showdown. Every few turns he may challenge you: stop the sliding cue ball in the gold zone closer to its centre than he does, and the next turn is yours.",
                    introduction = new List<DialogueLine> {
                        L("Think you've got quick hands? Prove it.", CharacterPose.Playful),
                        L("Every few turns, we see who's quicker.")},
                    victory = new List<DialogueLine> {
                        L("Not bad. Not bad at all.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Easy, "Learning", 1.4f, 6.5f, 8, true, 0.35f,
                        false, 0f, false, 26f, 0.2f, 1f, 1.3f, false),
                    abilities = Kit(1, 0.6f, true, false, 0.35f, 0.55f, 0.25f, false, 1.3f, 0.08f, false),
                    characterAbility = true,
                    duel = DuelSettings.ForLevel(2),
                    rewardGold = 350
                },
                new StoryLevel // 3
                {
                    id = Ids.HolsterLevel(3), number = 3, title = "The Gunslinger",
                    tier = "Intermediate", label = Difficulty.Normal, hazardLevel = 3,
                    objective = "Holster picks his shots carefully and plays defence when there's no clean pot. He calls his Showdowns when they hurt most, his sand grows heavier, and the desert wind starts kicking up dust around the table.",
                    introduction = new List<DialogueLine> {
                        L("Fastest hand in the West. Remember that.", CharacterPose.Casual),
                        L("The desert's waking up. Hear it?", CharacterPose.Thinking)},
                    victory = new List<DialogueLine> {
                        L("Hm. You're quicker than you look.", CharacterPose.Thinking),
                        L("Don't let it go to your head.", CharacterPose.Playful)},
                    afterword = new List<DialogueLine> {
                        L("He calls those showdowns at the worst possible moment. Deliberately, I suspect.", CharacterPose.Thinking),
                        L("Keep your nerve and your timing. The table will still be there afterwards.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Normal, "Intermediate", 0.9f, 4f, 11, true, 0.7f,
                        true, 0.5f, false, 14f, 0.12f, 0.9f, 1.1f, false),
                    abilities = Kit(2, 0.65f, true, false, 0.45f, 0.65f, 0.4f, true, 1.1f, 0.1f, false),
                    characterAbility = true,
                    duel = DuelSettings.ForLevel(3),
                    rewardGold = 500
                },
                new StoryLevel // 4
                {
                    id = Ids.HolsterLevel(4), number = 4, title = "Desert Veteran",
                    tier = "Advanced", label = Difficulty.Normal, hazardLevel = 4,
                    objective = "Stronger decisions and better cue-ball position. Holster challenges you more often, and the desert gets louder: dust devils and tumbleweeds roll around the room (they never touch the balls). His Desert Drift comes more often.",
                    introduction = new List<DialogueLine> {
                        L("You're getting quicker. Don't get comfortable.", CharacterPose.Playful),
                        L("Out here, the wind picks sides.", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("Heh. You've got quick hands.", CharacterPose.Thinking),
                        L("Two more. Then we'll see.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Normal, "Advanced", 0.58f, 2.5f, 14, true, 1.05f,
                        true, 0.85f, false, 8f, 0.06f, 0.8f, 1f, false),
                    abilities = Kit(2, 0.8f, true, false, 0.6f, 0.75f, 0.55f, true, 1f, 0f, true),
                    characterAbility = true,
                    duel = DuelSettings.ForLevel(4),
                    rewardGold = 700
                },
                new StoryLevel // 5
                {
                    id = Ids.HolsterLevel(5), number = 5, title = "The Desert's Edge",
                    tier = "Extreme Challenge", label = Difficulty.Hard, hazardLevel = 5,
                    objective = "Optional Extreme Challenge. Holster plays seriously now and judges the cue ball's position well. His Desert Drift is at full strength: after one of his shots a wave of sand rolls over the table and settles in patches for your turn, and balls rolling through it slow down sharply.",
                    introduction = new List<DialogueLine> {
                        L("Let's see how you handle the desert.", CharacterPose.Playful),
                        L("When the sand rolls in, roll harder.")},
                    victory = new List<DialogueLine> {
                        L("The desert couldn't stop you. Heh.", CharacterPose.Thinking),
                        L("One more. The last one.")},
                    afterword = new List<DialogueLine> {
                        L("Sand on the cloth! I'd have words with him about that, if I could ever catch his eye.", CharacterPose.Playful),
                        L("Firmer shots through the patches. You've got the idea.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Hard, "Expert", 0.34f, 1.5f, 17, true, 1.35f,
                        true, 1.1f, true, 4.5f, 0.035f, 0.7f, 0.85f, false),
                    abilities = Kit(2, 1f, true, true, 0.75f, 0.8f, 0.7f, true, 0.9f, 0f, true),
                    characterAbility = true,
                    duel = DuelSettings.ForLevel(5),
                    rewardGold = 1100,
                    rewardGems = 1
                },
                new StoryLevel // 6
                {
                    id = Ids.HolsterLevel(6), number = 6, title = "Fastest in the West",
                    tier = "Final Boss", label = Difficulty.Hard, hazardLevel = 6,
                    objective = "Optional Final Boss. Holster at his best: excellent shot selection, strong position, smart Showdowns and a stronger Desert Drift. Same physics and rules as you, and he can still miss. Win to earn Holster's Cue and his picture pack.",
                    introduction = new List<DialogueLine> {
                        L("One last round. Try to keep up.", CharacterPose.Casual),
                        L("Beat me, and my cue rides with you.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("Well... guess there's a new sheriff in town.", CharacterPose.Upset),
                        L("Take the cue. It's yours now. Its sand comes with it.", CharacterPose.Casual),
                        L("But the showdowns stay with me. Heh.", CharacterPose.Playful)},
                    afterword = new List<DialogueLine> {
                        L("You beat Holster? At his own game? I'd tip my hat, if I wore one like his.", CharacterPose.Playful),
                        L("Look after that cue. And mind the sand on my tables.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Hard, "Master", 0.22f, 1.5f, 20, true, 1.5f,
                        true, 1.3f, true, 2f, 0.02f, 0.7f, 0.75f, false),
                    abilities = Kit(3, 1f, true, true, 0.9f, 1f, 0.8f, true, 0.8f, 0f, true),
                    characterAbility = true,
                    duel = DuelSettings.ForLevel(6),
                    rewardGold = 2200,
                    rewardGems = 3,
                    rewardItemId = "cue.holster"
                }};
            // Requires Reruru's chapter and keeps Mr Pool as commentator. The stage names a
            // desert_dust hazard and frontier table theme.
            return new StoryChapter
            {
                id = Ids.HolsterChapter,
                characterId = Ids.Holster,
                title = "Holster's Showdown",
                summary = "Holster, the Fastest Hand in the West: Desert Drift sand and timing Showdowns. Levels 5 and 6 are optional.",
                introduction = new List<DialogueLine> {
                    L("Well, look who wandered into town."),
                    L("Name's Holster. Fastest hand in the West.", CharacterPose.Playful),
                    L("Six games. Every few turns, a showdown: whoever's quicker takes the table.", CharacterPose.Casual),
                    L("Beat me six times and my cue is yours.", CharacterPose.Thinking),
                    L("Your move.")},
                requiresChapterId = Ids.ReruruChapter,
                commentatorId = Ids.MrPool,
                stage = new MatchStage {environment = "desert_town", tableTheme = "frontier", hazard = "desert_dust"},
                finale = new List<DialogueLine> {
                    L("Six for six. Heh. Not bad. Not bad at all.", CharacterPose.Thinking),
                    L("The desert will remember you. So will I.", CharacterPose.Casual),
                    L("Come back for a showdown sometime.", CharacterPose.Playful)},
                levels = levels
            };
        }
        /// <summary>
        /// Character id "ninja", displayed as Kage. Thinking and upset share one image.
        /// CharacterSmokeBomb and CharacterKunai appear in his list only.
        /// </summary>
        private static StoryCharacter Ninja()
        {
            // Shadow frame style. The crops stay within 1: portrait 0.17+0.62=0.79 and
            // 0.39+0.61=1.0, screen 0.03+0.94=0.97 and 0.04+0.95=0.99.
            StoryCharacter c = new StoryCharacter
            {
                id = Ids.Ninja,
                displayName = "Kage",
                title = "The Unseen",
                bio = "Nobody hears him arrive. Kage studies a table the way others study a map: every angle, every route, every mistake you're about to make. He says little. He rarely needs to.",
                casualPose = "Characters/Ninja/Ninja_Confident",
                playfulPose = "Characters/Ninja/Ninja_ArmsCrossed",
                thinkingPose = "Characters/Ninja/Ninja_MaskAdjust",
                upsetPose = "Characters/Ninja/Ninja_MaskAdjust",
                portraitCrop = new Rect(0.17f, 0.39f, 0.62f, 0.61f),
                screenCrop = new Rect(0.03f, 0.04f, 0.94f, 0.95f),
                frameStyle = PortraitFrameStyle.Shadow,
                signatureCueId = "cue.ninja"
            };
            // The longest cooldown and shortest remarks of the five characters.
            c.remarkCooldown = 11f;
            c.remarkSeconds = 3.2f;
            // Most chances are a little lower than the earlier characters', for example
            // CharacterThinking at 0.16. CharacterSmokeBomb is at 1 and CharacterKunai at 0.9.
            c.dialogue = new List<DialogueSet>
            {
                S(DialogueCue.MatchStart, 1f,
                    L("Let's keep this simple.", CharacterPose.Casual),
                    L("Silence. Focus.", CharacterPose.Thinking),
                    L("Your break. Make it count.", CharacterPose.Playful)),
                S(DialogueCue.PlayerMissedEverything, 0.75f,
                    L("You moved too early.", CharacterPose.Playful),
                    L("Breathe first. Then strike.", CharacterPose.Thinking),
                    L("The ball was the other way.", CharacterPose.Casual)),
                S(DialogueCue.PlayerMissed, 0.3f,
                    L("Predictable.", CharacterPose.Playful),
                    L("I already saw that coming.", CharacterPose.Thinking),
                    L("Close isn't in.", CharacterPose.Casual)),
                S(DialogueCue.PlayerFoul, 0.65f,
                    L("One mistake is enough.", CharacterPose.Playful),
                    L("Careless.", CharacterPose.Casual)),
                S(DialogueCue.PlayerScratch, 0.75f,
                    L("The cue ball took the easy way out.", CharacterPose.Casual),
                    L("Rushed.", CharacterPose.Playful)),
                S(DialogueCue.PlayerPot, 0.2f,
                    L("Hm.", CharacterPose.Thinking),
                    L("Clean enough.", CharacterPose.Casual)),
                S(DialogueCue.PlayerGreatShot, 0.85f,
                    L("Interesting move.", CharacterPose.Thinking, EmoteId.Respect),
                    L("You adapted. Good.", CharacterPose.Casual, EmoteId.ThumbsUp),
                    L("Not bad. You're learning.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterPot, 0.2f,
                    L("As planned.", CharacterPose.Casual),
                    L("Quiet and clean.", CharacterPose.Casual)),
                S(DialogueCue.CharacterGreatShot, 0.85f,
                    L("The angle was always there.", CharacterPose.Playful, EmoteId.Celebrate),
                    L("Patience pays.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterMistake, 0.45f,
                    L("Hm. Too much spin.", CharacterPose.Thinking),
                    L("Noted.", CharacterPose.Casual, EmoteId.Facepalm),
                    L("That one's on me.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterThinking, 0.16f,
                    L("...", CharacterPose.Thinking),
                    L("Three routes. One is right.", CharacterPose.Thinking),
                    L("Watching.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterShield, 0.45f,
                    L("I don't leave openings.", CharacterPose.Playful),
                    L("Covered.", CharacterPose.Casual)),
                S(DialogueCue.CharacterAbility, 0.6f,
                    L("Hm.", CharacterPose.Thinking),
                    L("Now.", CharacterPose.Playful)),
                S(DialogueCue.CharacterSmokeBomb, 1f,
                    L("Now you see it.", CharacterPose.Playful),
                    L("Find your way.", CharacterPose.Casual),
                    L("Trust your memory.", CharacterPose.Thinking),
                    L("Silence. Focus.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterKunai, 0.9f,
                    L("That route is closed.", CharacterPose.Playful),
                    L("Try another path.", CharacterPose.Casual),
                    L("I saw where you were going.", CharacterPose.Thinking)),
                S(DialogueCue.ShieldBlocked, 1f,
                    L("Expected.", CharacterPose.Playful, EmoteId.Laugh),
                    L("Not quite.", CharacterPose.Casual)),
                S(DialogueCue.PlayerWins, 1f,
                    L("A clean victory. Respect.", CharacterPose.Upset, EmoteId.Respect),
                    L("You adapted. Good.", CharacterPose.Upset),
                    L("I underestimated you. Once.", CharacterPose.Upset)),
                S(DialogueCue.CharacterWins, 1f,
                    L("One mistake is enough.", CharacterPose.Playful),
                    L("You'll see it next time. Maybe.", CharacterPose.Casual),
                    L("Train your eyes. Then come back.", CharacterPose.Thinking))
            };
            return c;
        }

        /// <summary>
        /// Kage's levels add smoke settings to the policy and set characterAbility on every level;
        /// none sets a duel. Position and safety play both start at level 2.
        /// </summary>
        private static StoryChapter NinjaChapter()
        {
            // The shadow master: his smoke bomb goes off automatically every 4 turns.
            Game.Abilities.BotAbilityPolicy Kit(int shields, float shieldChance, bool onThreat,
                bool situational, int hold, bool strategic, float breaker, bool breakerSmart,
                float reaction, float curse, bool curseSmart)
            {
                // As in Holster's Kit, abilityChance is passed as 0. smokeAuto and a four-turn
                // period are set identically for every level, so only hold and strategic vary.
                Game.Abilities.BotAbilityPolicy p = Policy(shields, shieldChance, onThreat, 0f,
                    situational, breaker, breakerSmart, reaction, curse, curseSmart);
                p.smokeAuto = true;
                // A fixed 4 for every level, unlike the Pirate Kit, which takes its period as a
                // parameter.
                p.smokeEveryTurns = 4;
                // Level 1 passes hold 0 with strategic false; levels 2 to 6 pass hold 2 with
                // strategic true.
                p.smokeHoldTurns = hold;
                p.smokeStrategic = strategic;
                return p;
            }

            // The situational flag is off for levels 1 and 2 and on from level 3. Gold runs 300,
            // 400, 550, 800, 1200, 2400, with 1 and 3 gems on levels 5 and 6.
            List<StoryLevel> levels = new List<StoryLevel> {
                new StoryLevel // 1
                {
                    // This level's skill row is identical to Captain Anchor's level 1. From level
                    // 3 on, the two chapters also share identical skill numbers; level 2 differs
                    // only in safety weight.
                    id = Ids.NinjaLevel(1), number = 1, title = "The Silent One",
                    tier = "Beginner", label = Difficulty.Easy, hazardLevel = 1,
                    objective = "Meet Kage. A plain game of Eight-Ball -- with one trick: every 4 turns he throws a Smoke Bomb that hides the table for your next turn (no guide either). Remember where the balls were before it lands. He makes the odd mistake. And now and then, when one of your balls rolls straight at a pocket, he throws a single kunai across its path -- only if he reacts in time. Every ball bounces off it, his too.",
                    introduction = new List<DialogueLine> {
                        L("You found me. Most don't.", CharacterPose.Casual),
                        L("Let's keep this simple.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("Hm. Not bad.", CharacterPose.Thinking),
                        L("Next time, I stop going easy.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("Kage. I've played him once. I think. It's hard to be sure with all that smoke.", CharacterPose.Thinking),
                        L("Memorise the table before the bomb lands. You'll be fine.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Easy, "Beginner", 1.9f, 9f, 5, false, 0f,
                        false, 0f, false, 36f, 0.26f, 1f, 1.5f, true),
                    abilities = Kit(1, 0.45f, false, false, 0, false, 0.15f, false, 1.5f, 0.05f, false),
                    characterAbility = true,
                    rewardGold = 300
                },
                new StoryLevel // 2
                {
                    id = Ids.NinjaLevel(2), number = 2, title = "Shadow Tactics",
                    tier = "Learning", label = Difficulty.Easy, hazardLevel = 2,
                    objective = "Kage picks better shots, thinks about where the cue ball stops and plays a safety when there's nothing on. His Smoke Bomb is tactical now: he holds it for the turn when you have an easy pot or the lead. His single kunai comes a little more often.",
                    introduction = new List<DialogueLine> {
                        L("You adapted. Good.", CharacterPose.Casual),
                        L("Now I start thinking.", CharacterPose.Thinking)},
                    victory = new List<DialogueLine> {
                        L("You read the smoke well.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Easy, "Learning", 1.35f, 6.5f, 8, true, 0.4f,
                        true, 0.35f, false, 24f, 0.18f, 1f, 1.3f, false),
                    abilities = Kit(1, 0.6f, true, false, 2, true, 0.25f, false, 1.3f, 0.08f, false),
                    characterAbility = true,
                    rewardGold = 400
                },
                new StoryLevel // 3
                {
                    id = Ids.NinjaLevel(3), number = 3, title = "Hidden Steel",
                    tier = "Intermediate", label = Difficulty.Normal, hazardLevel = 3,
                    objective = "Kunai volleys. When one of your balls is rolling straight at a pocket, Kage may throw kunai that land across its path just before the pocket -- it hits the blade instead of dropping. Only now and then, and only if he reacts in time. It stays embedded for two turns: every ball bounces off it, his too. One or two kunai at a time at this level -- from Level 4 he throws more.",
                    introduction = new List<DialogueLine> {
                        L("I already saw that coming.", CharacterPose.Thinking),
                        L("This time, steel.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("You found another path. Good.", CharacterPose.Thinking),
                        L("Don't get comfortable.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("Kunai on the cloth. In my day we left the table alone.", CharacterPose.Playful),
                        L("They're only obstacles. Bank around them, or bounce off them on purpose.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Normal, "Intermediate", 0.9f, 4f, 11, true, 0.7f,
                        true, 0.55f, false, 14f, 0.11f, 0.9f, 1.1f, false),
                    abilities = Kit(2, 0.65f, true, true, 2, true, 0.4f, true, 1.1f, 0.1f, false),
                    characterAbility = true,
                    rewardGold = 550
                },
                new StoryLevel // 4
                {
                    id = Ids.NinjaLevel(4), number = 4, title = "Silent Precision",
                    tier = "Advanced", label = Difficulty.Normal, hazardLevel = 4,
                    objective = "Stronger decisions and better cue-ball position. His kunai come quicker and land truer: two or three at once. Smoke and steel together: look before the smoke falls.",
                    introduction = new List<DialogueLine> {
                        L("Two routes closed. Choose well.", CharacterPose.Playful),
                        L("Silence. Focus.", CharacterPose.Thinking)},
                    victory = new List<DialogueLine> {
                        L("Precise. I respect that.", CharacterPose.Thinking),
                        L("Two more.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Normal, "Advanced", 0.56f, 2.5f, 14, true, 1.05f,
                        true, 0.9f, false, 8f, 0.05f, 0.8f, 1f, false),
                    abilities = Kit(2, 0.8f, true, true, 2, true, 0.55f, true, 1f, 0f, true),
                    characterAbility = true,
                    rewardGold = 800
                },
                new StoryLevel // 5
                {
                    id = Ids.NinjaLevel(5), number = 5, title = "Shadow Master",
                    tier = "Extreme Challenge", label = Difficulty.Hard, hazardLevel = 5,
                    objective = "Optional Extreme Challenge. Kage plays like a professional. He reacts faster to pots he sees coming, throws three or four kunai at once to wall off the pocket, and his Smoke Bomb waits for the worst moment for you. Very few loose shots.",
                    introduction = new List<DialogueLine> {
                        L("Now it's serious.", CharacterPose.Playful),
                        L("Every route you want, I've seen.", CharacterPose.Thinking)},
                    victory = new List<DialogueLine> {
                        L("Not bad. You're learning.", CharacterPose.Thinking),
                        L("One more. The last one.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("Three blades and a smoke bomb, and you still cleared the table? Remarkable.", CharacterPose.Casual),
                        L("He'll give you his best next. Look before the smoke, every time.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Hard, "Expert", 0.33f, 1.5f, 17, true, 1.35f,
                        true, 1.15f, true, 4.5f, 0.03f, 0.7f, 0.85f, false),
                    abilities = Kit(2, 1f, true, true, 2, true, 0.7f, true, 0.9f, 0f, true),
                    characterAbility = true,
                    rewardGold = 1200,
                    rewardGems = 1
                },
                new StoryLevel // 6
                {
                    id = Ids.NinjaLevel(6), number = 6, title = "The Unseen Master",
                    tier = "Final Boss", label = Difficulty.Hard, hazardLevel = 6,
                    objective = "Optional Final Boss. Kage at his best: elite shot selection and position, tight safeties, a barrier of three to five kunai for pots he sees coming -- gaps always left, never all stopped -- and his Smoke Bomb at the perfect moment. Same physics and rules as you, and he can still miss. Win to earn Kage's Cue and his picture pack.",
                    introduction = new List<DialogueLine> {
                        L("No more lessons.", CharacterPose.Playful),
                        L("Beat me, and the cue is yours.", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("A clean victory. Respect.", CharacterPose.Thinking),
                        L("Take the cue. It's light, and it's honest.", CharacterPose.Casual),
                        L("We'll play again. In the dark, maybe.", CharacterPose.Playful)},
                    afterword = new List<DialogueLine> {
                        L("You beat Kage in his own courtyard. I'd shake his hand, if I could ever find him.", CharacterPose.Playful),
                        L("Look after that cue. And keep your eyes open.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Hard, "Master", 0.22f, 1.5f, 20, true, 1.5f,
                        true, 1.3f, true, 2f, 0.02f, 0.7f, 0.75f, false),
                    abilities = Kit(3, 1f, true, true, 2, true, 0.8f, true, 0.8f, 0f, true),
                    characterAbility = true,
                    rewardGold = 2400,
                    rewardGems = 3,
                    rewardItemId = "cue.ninja"
                }};
            // Requires Holster's chapter and keeps Mr Pool as commentator. The stage hazard is
            // named "kunai".
            return new StoryChapter
            {
                id = Ids.NinjaChapter,
                characterId = Ids.Ninja,
                title = "Kage's Courtyard",
                summary = "Kage, the Unseen: his Smoke Bomb and kunai, more of them every level. Levels 5 and 6 are optional.",
                introduction = new List<DialogueLine> {
                    L("You found me. Most don't.", CharacterPose.Casual),
                    L("I'm called Kage. That's enough.", CharacterPose.Thinking),
                    L("Six games. Smoke, then steel.", CharacterPose.Playful),
                    L("Beat all six and my cue is yours.", CharacterPose.Casual),
                    L("Silence. Focus.", CharacterPose.Thinking)},
                requiresChapterId = Ids.HolsterChapter,
                commentatorId = Ids.MrPool,
                stage = new MatchStage {environment = "moonlit_courtyard", tableTheme = "shinobi", hazard = "kunai"},
                finale = new List<DialogueLine> {
                    L("Six for six.", CharacterPose.Thinking),
                    L("You watched, you waited, you struck. That's the whole art.", CharacterPose.Casual),
                    L("Respect.", CharacterPose.Upset)},
                levels = levels
            };
        }

        /// <summary>
        /// The only character here with a companion set. Thinking and upset share one image. His
        /// portrait crop is the narrowest, with width 0.40. His list adds CharacterAnchorDrop and
        /// three ship cues; ShipChallengeFailed is at 0.8 and the other three at 1.
        /// </summary>
        private static StoryCharacter Pirate()
        {
            StoryCharacter c = new StoryCharacter
            {
                id = Ids.Pirate,
                displayName = "Captain Anchor",
                title = "Terror of the Tides",
                bio = "Captain of the fastest ship in the harbour and the loudest parrot on the seven seas. Captain Anchor plays pool the way he sails: boldly, cleverly, and always looking for treasure. He's never met a challenge he didn't like.",
                casualPose = "Characters/Pirate/Pirate_Confident",
                playfulPose = "Characters/Pirate/Pirate_Proud",
                thinkingPose = "Characters/Pirate/Pirate_Mysterious",
                upsetPose = "Characters/Pirate/Pirate_Mysterious",
                portraitCrop = new Rect(0.30f, 0.20f, 0.40f, 0.66f),
                screenCrop = new Rect(0.08f, 0.06f, 0.84f, 0.92f),
                frameStyle = PortraitFrameStyle.Nautical,
                signatureCueId = "cue.anchor",
                companion = "parrot"
            };
            // Same cooldown as Mr Pool, with Holster's remark duration.
            c.remarkCooldown = 9f;
            c.remarkSeconds = 3.4f;
            // CharacterThinking at 0.15 is the lowest chance in the file. CharacterAbility at 0.5
            // is also below the other characters' values.
            c.dialogue = new List<DialogueSet>
            {
                S(DialogueCue.MatchStart, 1f,
                    L("Ahoy! Ready for a proper challenge?", CharacterPose.Casual),
                    L("Let's see if you've got sea legs.", CharacterPose.Playful),
                    L("Every shot is another adventure.", CharacterPose.Casual),
                    L("Rack 'em up, matey. The tide's turning.", CharacterPose.Playful)),
                S(DialogueCue.PlayerMissedEverything, 0.75f,
                    L("You missed the whole ocean!", CharacterPose.Playful, EmoteId.Laugh),
                    L("Steady hands. Breathe like the sea.", CharacterPose.Thinking),
                    L("Even my parrot saw that one going wide.", CharacterPose.Playful)),
                S(DialogueCue.PlayerMissed, 0.35f,
                    L("The tide isn't always in your favour.", CharacterPose.Thinking),
                    L("So close to the treasure!", CharacterPose.Casual),
                    L("Unlucky. The sea can be cruel.", CharacterPose.Casual)),
                S(DialogueCue.PlayerFoul, 0.6f,
                    L("Arrr, that's against the code!", CharacterPose.Playful),
                    L("A foul! The table's mine for a bit.", CharacterPose.Playful)),
                S(DialogueCue.PlayerScratch, 0.7f,
                    L("Man overboard!", CharacterPose.Playful, EmoteId.Laugh),
                    L("Your cue ball went for a swim.", CharacterPose.Casual)),
                S(DialogueCue.PlayerPot, 0.25f,
                    L("Not bad.", CharacterPose.Casual),
                    L("One for your treasure chest.", CharacterPose.Casual),
                    L("Hm. Good aim.", CharacterPose.Thinking)),
                S(DialogueCue.PlayerGreatShot, 0.85f,
                    L("A fine shot! I'll give you that.", CharacterPose.Thinking, EmoteId.Respect),
                    L("Arrr, that was closer than I expected!", CharacterPose.Casual, EmoteId.ThumbsUp),
                    L("Now that's a shot worth a sea shanty.", CharacterPose.Playful)),
                S(DialogueCue.CharacterPot, 0.25f,
                    L("Into the hold!", CharacterPose.Playful),
                    L("Smooth sailing.", CharacterPose.Casual),
                    L("Treasure secured.", CharacterPose.Casual)),
                S(DialogueCue.CharacterGreatShot, 0.85f,
                    L("Ha! Did you see that?", CharacterPose.Playful, EmoteId.Celebrate),
                    L("That's how a captain does it.", CharacterPose.Playful),
                    L("Two for the price of one. Arrr!", CharacterPose.Playful)),
                S(DialogueCue.CharacterMistake, 0.45f,
                    L("The wind caught that one.", CharacterPose.Thinking),
                    L("Blast! Rough waters.", CharacterPose.Casual, EmoteId.Facepalm),
                    L("Even captains run aground sometimes.", CharacterPose.Thinking)),
                S(DialogueCue.CharacterThinking, 0.15f,
                    L("Let me read the currents...", CharacterPose.Thinking),
                    L("X marks the spot. Somewhere.", CharacterPose.Thinking),
                    L("Hmm. Which way to the treasure?", CharacterPose.Thinking)),
                S(DialogueCue.CharacterShield, 0.45f,
                    L("Raise the shields! Er, the Shield.", CharacterPose.Playful),
                    L("Battened down.", CharacterPose.Casual)),
                S(DialogueCue.CharacterAbility, 0.5f,
                    L("All hands on deck!", CharacterPose.Playful),
                    L("Watch this.", CharacterPose.Casual)),
                S(DialogueCue.CharacterAnchorDrop, 1f,
                    L("Drop anchor!", CharacterPose.Playful),
                    L("Anchor's down. Now, which way...", CharacterPose.Thinking),
                    L("Heave ho -- and hold!", CharacterPose.Playful),
                    L("Steady as she goes.", CharacterPose.Thinking)),
                S(DialogueCue.ShipEventStarts, 1f,
                    L("Ship ahoy! Let's see you shoot past her.", CharacterPose.Playful),
                    L("Here comes my crew. Mind the hull!", CharacterPose.Casual),
                    L("Time it right, or she'll close your pocket.", CharacterPose.Thinking),
                    L("My ship's come to watch. Don't disappoint her.", CharacterPose.Playful)),
                S(DialogueCue.ShipChallengeCleared, 1f,
                    L("Ha! You slipped past my ship. Impressive!", CharacterPose.Thinking, EmoteId.Respect),
                    L("The crew's saluting you. Don't let it go to your head.", CharacterPose.Casual),
                    L("A fine bit of timing, that.", CharacterPose.Thinking)),
                S(DialogueCue.ShipChallengeFailed, 0.8f,
                    L("The ship got away. Better luck next tide.", CharacterPose.Casual),
                    L("Arrr, she was too quick for you!", CharacterPose.Playful),
                    L("Watch where she's sailing next time.", CharacterPose.Thinking)),
                S(DialogueCue.ShieldBlocked, 1f,
                    L("Nice try, matey!", CharacterPose.Playful, EmoteId.Laugh),
                    L("Bounced right off the hull.", CharacterPose.Casual)),
                S(DialogueCue.PlayerWins, 1f,
                    L("Well sailed. You've earned your stripes.", CharacterPose.Upset, EmoteId.Respect),
                    L("Arrr... a fair win. I tip my hat to you.", CharacterPose.Upset),
                    L("You've got the makings of a captain.", CharacterPose.Upset)),
                S(DialogueCue.CharacterWins, 1f,
                    L("Victory! Break out the treasure!", CharacterPose.Playful),
                    L("Better luck next voyage, matey.", CharacterPose.Casual),
                    L("The sea favours the bold. Come back bolder.", CharacterPose.Thinking))
            };
            return c;
        }

        /// <summary>
        /// Captain Anchor's levels add anchor settings to the policy and set characterAbility on
        /// every level. Position and safety play both start at level 2, as in Kage's chapter.
        /// </summary>
        private static StoryChapter PirateChapter()
        {
            // The captain: his Anchor Drop is automatic, every few turns.
            Game.Abilities.BotAbilityPolicy Kit(int shields, float shieldChance, bool onThreat,
                bool situational, int every, int hold, bool strategic, float breaker, bool breakerSmart,
                float reaction, float curse, bool curseSmart)
            {
                // Passes 0 for abilityChance, like the Holster and Ninja Kits, then sets
                // anchorAuto and the three anchor fields. Unlike the Ninja's fixed four-turn smoke
                // period, the period here is a parameter.
                Game.Abilities.BotAbilityPolicy p = Policy(shields, shieldChance, onThreat, 0f,
                    situational, breaker, breakerSmart, reaction, curse, curseSmart);
                p.anchorAuto = true;
                // The period is 4 at level 1 and 3 from level 2 on.
                p.anchorEveryTurns = every;
                // hold is 0 for levels 1 to 3. It is 1 for levels 4 to 6, where strategic is also
                // true.
                p.anchorHoldTurns = hold;
                p.anchorStrategic = strategic;
                return p;
            }

            // Gold runs 300, 400, 550, 850, 1250, 2600: equal to Kage's for levels 1 to 3 and the
            // highest of any chapter from level 4. Level 2's safety weight is 0.3 against Kage's
            // 0.35.
            List<StoryLevel> levels = new List<StoryLevel> {
                new StoryLevel // 1
                {
                    // Level 1 kit trace: Kit(1, 0.45f, false, false, 4, 0, false, 0.15f, false,
                    // 1.5f, 0.05f, false) gives one shield at 0.45, situational off, an anchor
                    // every 4 turns with hold 0 and strategic off, breakerChance 0.15, reaction
                    // 1.5 and curseChance 0.05.
                    id = Ids.PirateLevel(1), number = 1, title = "The Rookie Pirate",
                    tier = "Beginner", label = Difficulty.Easy, hazardLevel = 1,
                    objective = "Meet Captain Anchor. A plain game of Eight-Ball with one trick: now and then, while his cue ball is rolling, he drops an anchor on it -- it stops dead, he re-aims and lets it go on in a new direction, all in the same shot. He makes plenty of mistakes. Now and then his little ship sails onto the table on a slow loop: its hull is solid, balls bounce off it, and it never sits on a pocket.",
                    introduction = new List<DialogueLine> {
                        L("Ahoy! Ready for a proper challenge?", CharacterPose.Casual),
                        L("Let's see if you've got sea legs.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("Ha! Not bad for a landlubber.", CharacterPose.Thinking),
                        L("Next time I bring the whole crew.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("Captain Anchor. Charming fellow. His parrot owes me a sandwich.", CharacterPose.Playful),
                        L("When his anchor drops, use it: bank off it, or play round it.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Easy, "Beginner", 1.9f, 9f, 5, false, 0f,
                        false, 0f, false, 36f, 0.26f, 1f, 1.5f, true),
                    abilities = Kit(1, 0.45f, false, false, 4, 0, false, 0.15f, false, 1.5f, 0.05f, false),
                    characterAbility = true,
                    rewardGold = 300
                },
                new StoryLevel // 2
                {
                    id = Ids.PirateLevel(2), number = 2, title = "The Treasure Hunter",
                    tier = "Learning", label = Difficulty.Easy, hazardLevel = 2,
                    objective = "Captain Anchor aims better, thinks about where the cue ball stops, and can drop his anchor every 3 turns to save a shot going wrong. His ship sails onto the table a little more often, and a little bigger.",
                    introduction = new List<DialogueLine> {
                        L("Every shot is another adventure.", CharacterPose.Casual),
                        L("See that ship out there? She's mine.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("You've got an eye for treasure.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Easy, "Learning", 1.35f, 6.5f, 8, true, 0.4f,
                        true, 0.3f, false, 24f, 0.18f, 1f, 1.3f, false),
                    abilities = Kit(1, 0.6f, true, false, 3, 0, false, 0.25f, false, 1.3f, 0.08f, false),
                    characterAbility = true,
                    rewardGold = 400
                },
                new StoryLevel // 3
                {
                    id = Ids.PirateLevel(3), number = 3, title = "Captain's Challenge",
                    tier = "Intermediate", label = Difficulty.Normal, hazardLevel = 3,
                    objective = "The full galleon. Every few turns, at the start of your turn, his ship sails onto the table and cruises slowly round it. Its hull is solid: balls bounce off it. It holds still while balls roll, and it never sits on a pocket. Pot a ball while it sails to win the challenge -- time your shot for when it is out of your way.",
                    introduction = new List<DialogueLine> {
                        L("Here comes my crew. Mind the hull!", CharacterPose.Playful),
                        L("The tide isn't always in your favour.", CharacterPose.Thinking)},
                    victory = new List<DialogueLine> {
                        L("A fine bit of timing, that.", CharacterPose.Thinking),
                        L("Don't get comfortable. The tide always turns.", CharacterPose.Casual)},
                    afterword = new List<DialogueLine> {
                        L("A ship! On my table! In my day we settled for a jukebox.", CharacterPose.Playful),
                        L("Watch where it's sailing and shoot round it -- or bank off its hull on purpose.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Normal, "Intermediate", 0.9f, 4f, 11, true, 0.7f,
                        true, 0.55f, false, 14f, 0.11f, 0.9f, 1.1f, false),
                    abilities = Kit(2, 0.65f, true, true, 3, 0, false, 0.4f, true, 1.1f, 0.1f, false),
                    characterAbility = true,
                    rewardGold = 550
                },
                new StoryLevel // 4
                {
                    id = Ids.PirateLevel(4), number = 4, title = "Master of the Tides",
                    tier = "Advanced", label = Difficulty.Normal, hazardLevel = 4,
                    objective = "Stronger decisions and better position. His ship sails more often, a little quicker and over more of the table, and he saves his Anchor Drop for the turn it helps most.",
                    introduction = new List<DialogueLine> {
                        L("The tide's coming in. Can you swim?", CharacterPose.Playful),
                        L("Let me read the currents...", CharacterPose.Thinking)},
                    victory = new List<DialogueLine> {
                        L("You read the tides well.", CharacterPose.Thinking),
                        L("Two more, and you'll face the captain at his best.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Normal, "Advanced", 0.56f, 2.5f, 14, true, 1.05f,
                        true, 0.9f, false, 8f, 0.05f, 0.8f, 1f, false),
                    abilities = Kit(2, 0.8f, true, true, 3, 1, true, 0.55f, true, 1f, 0f, true),
                    characterAbility = true,
                    rewardGold = 850
                },
                new StoryLevel // 5
                {
                    id = Ids.PirateLevel(5), number = 5, title = "The Ocean's Guardian",
                    tier = "Extreme Challenge", label = Difficulty.Hard, hazardLevel = 5,
                    objective = "Optional Extreme Challenge. Captain Anchor plays like a professional: careful safeties, sharp position, his anchor at the right moment. His ship is a regular challenge now -- it comes every few turns, quicker, and roams most of the table.",
                    introduction = new List<DialogueLine> {
                        L("Now we sail into deep water.", CharacterPose.Thinking),
                        L("Hope you packed a compass.", CharacterPose.Playful)},
                    victory = new List<DialogueLine> {
                        L("Arrr... that was closer than I expected!", CharacterPose.Casual),
                        L("One more. The last voyage.", CharacterPose.Thinking)},
                    afterword = new List<DialogueLine> {
                        L("An anchor, a ship AND a parrot, and you still cleared the table? Remarkable.", CharacterPose.Casual),
                        L("He'll give you everything next. The ship comes every other turn. Keep your nerve.", CharacterPose.Thinking)},
                    skill = Skill(Difficulty.Hard, "Expert", 0.33f, 1.5f, 17, true, 1.35f,
                        true, 1.15f, true, 4.5f, 0.03f, 0.7f, 0.85f, false),
                    abilities = Kit(2, 1f, true, true, 3, 1, true, 0.7f, true, 0.9f, 0f, true),
                    characterAbility = true,
                    rewardGold = 1250,
                    rewardGems = 1
                },
                new StoryLevel // 6
                {
                    id = Ids.PirateLevel(6), number = 6, title = "Captain Anchor",
                    tier = "Final Boss", label = Difficulty.Hard, hazardLevel = 6,
                    objective = "Optional Final Boss. Captain Anchor at his best: elite shot selection and position, tight safeties and a perfectly timed Anchor Drop. His ship can sail every 2 turns, faster and anywhere on the table -- and it stays for his turn, so he plays round it too. Same physics and rules as you, and he can still miss. Win to earn his cue and picture pack.",
                    introduction = new List<DialogueLine> {
                        L("All hands on deck. This is my best.", CharacterPose.Playful),
                        L("Beat me, and my cue sails with you.", CharacterPose.Casual)},
                    victory = new List<DialogueLine> {
                        L("Well sailed. You've earned your stripes.", CharacterPose.Upset),
                        L("Take the cue. She's never let me down.", CharacterPose.Casual),
                        L("Fair winds, Captain. Come back any time.", CharacterPose.Playful)},
                    afterword = new List<DialogueLine> {
                        L("You beat Captain Anchor on his own waters. I'd buy you a drink, if they served anything but seawater.", CharacterPose.Playful),
                        L("Look after that cue. And mind the parrot -- it bites.", CharacterPose.Casual)},
                    skill = Skill(Difficulty.Hard, "Master", 0.22f, 1.5f, 20, true, 1.5f,
                        true, 1.3f, true, 2f, 0.02f, 0.7f, 0.75f, false),
                    abilities = Kit(3, 1f, true, true, 3, 1, true, 0.8f, true, 0.8f, 0f, true),
                    characterAbility = true,
                    rewardGold = 2600,
                    rewardGems = 3,
                    rewardItemId = "cue.anchor"
                }};
            // The last link in the chain: it requires Kage's chapter, and no chapter in this file
            // requires it. Mr Pool again comments.
            return new StoryChapter
            {
                id = Ids.PirateChapter,
                characterId = Ids.Pirate,
                title = "Captain Anchor's Harbour",
                summary = "Captain Anchor: his Anchor Drop and a pirate ship on the table. Levels 5 and 6 are optional.",
                introduction = new List<DialogueLine> {
                    L("Ahoy there!", CharacterPose.Casual),
                    L("Captain Anchor, at your service. And this is my first mate. He's a parrot.", CharacterPose.Playful),
                    L("Six games. My anchor, my ship, my rules -- well, the normal rules.", CharacterPose.Casual),
                    L("Beat all six and my cue is yours.", CharacterPose.Thinking),
                    L("Every shot is another adventure. Ready?", CharacterPose.Playful)},
                requiresChapterId = Ids.NinjaChapter,
                commentatorId = Ids.MrPool,
                stage = new MatchStage {environment = "pirate_harbour", tableTheme = "nautical", hazard = "pirate_ship"},
                finale = new List<DialogueLine> {
                    L("Six for six. Arrr, you're a natural.", CharacterPose.Thinking),
                    L("You'd make a fine captain. Take the cue, and the pictures too.", CharacterPose.Casual),
                    L("Fair winds, friend.", CharacterPose.Upset)},
                levels = levels
            };
        }
    }
}
