using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Abilities;
using ElteRel.Game.Rules;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Gold rewards, aiming-guide length and pocket assist for friend matches. Standard means no
    /// difficulty was chosen and pays the flat Hard reward.
    /// </summary>
    public static class FriendDifficultyRules
    {
        public const int EasyWin = 100;
        public const int MediumWin = 300;
        public const int HardWin = 1000;
        public const float MinWinShare = 0.7f;
        public const int PaidWinsPerOpponentPerDay = 5;

        public const int MinWinnerShots           = 3;
        public const string PrefsKey              = "ElteRel.FriendDifficulty";
        /// <summary>
        /// Values 0 to 3 are cast straight to FriendDifficulty. Anything else, such as a corrupted
        /// pref, reads as Standard.
        /// </summary>
        public static FriendDifficulty Sanitize(int value)
            => value < 0 || value > 3 ? FriendDifficulty.Standard : (FriendDifficulty)value;
        public static readonly FriendDifficulty[] Choices =
        {
            FriendDifficulty.Easy,
            FriendDifficulty.Medium,
            FriendDifficulty.Hard
        };

        public static bool IsChosen(FriendDifficulty d) => d != FriendDifficulty.Standard;

        public static string Name(FriendDifficulty d)
            => d switch
            {
                FriendDifficulty.Easy   => "Easy",
                FriendDifficulty.Medium => "Medium",
                FriendDifficulty.Hard   => "Hard",
                _                       => "Standard"
            };

        public static string Describe(FriendDifficulty d)
            => d switch
            {
                FriendDifficulty.Easy =>
                    "Longest aiming guide, and pockets gently help a ball that is already rolling in.",
                FriendDifficulty.Medium =>
                    "A longer aiming guide showing more of the exact path: rebounds, contacts and the pocket.",
                FriendDifficulty.Hard => "The standard game: standard guide, no assistance.",
                _ => "The standard game."
            };

        /// <summary>The largest win reward of a difficulty.</summary>
        public static int MaxWin(FriendDifficulty d)
            => d switch
            {
                FriendDifficulty.Easy => EasyWin,
                FriendDifficulty.Medium => MediumWin,
                FriendDifficulty.Hard => HardWin,
                _ => HardWin
            };
        /// <summary>The smallest win reward of a chosen difficulty; the fixed reward otherwise.</summary>
        public static int MinWin(FriendDifficulty d)
            => IsChosen(d) ? Mathf.RoundToInt(MaxWin(d) * MinWinShare) : MaxWin(d);

        /// <summary>
        /// Only a chosen difficulty scales with opponentBallsLeft, clamped to 0..7. Hard with 0
        /// left pays 700, with 3 left 1000 * (0.7 + 0.3 * 3/7) = 829, and with 7 or more 1000.
        /// Medium ranges 210..300 and Easy 70..100.
        /// </summary>
        public static int WinReward(FriendDifficulty d, int opponentBallsLeft)
        {
            // Standard ignores the ball count.
            if (!IsChosen(d)) return MaxWin(d);
            float done = Mathf.Clamp(opponentBallsLeft, 0, 7) / 7f;
            return Mathf.RoundToInt(MaxWin(d) * Mathf.Lerp(MinWinShare, 1f, done));
        }

        public static string RewardText(FriendDifficulty d)
            => IsChosen(d)
                ? string.Format("Win: {0:N0}–{1:N0} Gold", MinWin(d), MaxWin(d))
                : string.Format("Win: {0:N0} Gold", MaxWin(d));

        /// <summary>
        /// Raises the guide to at least 1.8 (Easy) or 1.5 (Medium) and never shortens a standard
        /// value that is already longer.
        /// </summary>
        public static float GuideDetail(FriendDifficulty d, float standard)
            => d switch
            {
                FriendDifficulty.Easy   => Mathf.Max(standard, 1.8f),
                FriendDifficulty.Medium => Mathf.Max(standard, 1.5f),
                _                       => standard
            };

        /// <summary>
        /// Only Easy gets assist; every other difficulty gets the struct's default settings.
        /// </summary>
        public static PocketAssistSettings Assist(FriendDifficulty d)
            => d == FriendDifficulty.Easy ? PocketAssistSettings.Easy : default;
        public static FriendDifficulty LastPicked
        {
            get
            {
                // Defaults to Hard when nothing has been saved yet.
                FriendDifficulty d = Sanitize(PlayerPrefs.GetInt(PrefsKey, (int)FriendDifficulty.Hard));
                // Standard is not offered; a saved Standard reads as Hard.
                return IsChosen(d) ? d : FriendDifficulty.Hard;
            }
            set
            {
                // Standard is never written, so the pref only ever holds a chosen difficulty.
                if (!IsChosen(value))
                    return;
                PlayerPrefs.SetInt(PrefsKey, (int)value);
                // Writes to disk now, so the pick survives a crash or kill.
                PlayerPrefs.Save();
            }
        }
    }

    /// <summary>
    /// Static hand-off of the requested match across a scene load. The game manager reads and
    /// clears it once the game scene is up.
    /// </summary>
    public static class GameSession
    {
        public const string MenuScene = "MainMenu";
        public const string GameScene = "Main";
        public const string MenuScenePath = "Assets/Scenes/MainMenu.unity";
        public const string GameScenePath = "Assets/Scenes/Main.unity";
        public const string LabScene = "Lab";
        public const string LabScenePath = "Assets/Scenes/Lab.unity";

        /// <summary>When true, scene loads run in the background where possible.</summary>
        public static bool AsyncLoads = true;

        private static GameMode? requested;
        private static ElteRel.Game.Rules.MatchOptions? requestedOptions;
        private static PhysicsProfile experiment;
        private static bool? automated;
        /// <summary>set only by StartStoryMatch while it launches; never a public way to skip the break toss.</summary>
        private static bool startingStory;
        public static Difficulty SelectedDifficulty { get; set; } = Difficulty.Normal;

        /// <summary>the requested match's complete options; consumed on load like <see cref="TryConsumeRequestedMode"/>.</summary>
        public static ElteRel.Game.Rules.MatchOptions? RequestedOptions => requestedOptions;

        /// <summary>True while a harness runs unattended (a named scenario, a smoke pass, temp-data hygiene),
        /// so boot-time matches do not trigger UI-only tutorials that nobody is watching.</summary>
        public static bool AutomatedRun
        {
            // Command-line detection runs once and is cached; an explicit set overrides it from
            // then on.
            get => automated ?? (automated = DetectAutomation()).Value;
            set => automated = value;
        }

        private static bool DetectAutomation()
        {
            foreach (var a in Environment.GetCommandLineArgs())
                if (a == "-runTests" || a == "-smoke" || a == "-elterelTempData")
                    return true;
            return false;
        }

        /// <summary>Who breaks in a brand-new match. Unattended runs keep the deterministic seat 0;
        /// in play the toss is a coin flip.</summary>
        public static int FirstBreakerForNewMatch()
            => AutomatedRun ? 0 : UnityEngine.Random.Range(0, 2);

        /// <summary>Fires just before a scene load starts: (scene, human-readable context).</summary>
        public static event Action<string, string> SceneLoading;
        /// <summary>0..1 while a background load runs; -1 when idle. The loading scene's bar reads this.</summary>
        public static float LoadProgress => SceneLoadRunner.Progress;
        public static bool IsLoading => SceneLoadRunner.Running;

        /// <summary>Scene transition through the single place that also raises <see cref="SceneLoading"/>.</summary>
        private static void Load(string scene, string context, bool background = true)
        {
            // A throwing listener is logged and does not stop the load.
            try { SceneLoading?.Invoke(scene, context); } catch (Exception ex) { Debug.LogException(ex); }
            // Background only while playing and when the runner takes the load; otherwise a synchronous load.
            if (background && AsyncLoads && Application.isPlaying && SceneLoadRunner.Start(scene)) return;
            UnityEngine.SceneManagement.SceneManager.LoadScene(scene, UnityEngine.SceneManagement.LoadSceneMode.Single);
        }

        /// <summary>A human-readable description of a match, for the scene-load event.</summary>
        private static string MatchContext(GameMode mode, Difficulty difficulty)
        {
            var bot = BotOpponent.Current;
            // A bot with a CharacterId is a story opponent. Its level lookup may come back null,
            // and then only the name is shown.
            if (mode == GameMode.VersusBot && bot != null && !string.IsNullOrEmpty(bot.CharacterId))
            {
                var level = Story.StoryCatalog.Current.Level(bot.Tag).Item2;
                return level != null
                    ? $"Story  ·  {bot.Name}, Level {level.number}: {level.title}"
                    : $"Story  ·  {bot.Name}";
            }
            return mode switch
            {
                GameMode.VersusBot => $"Eight-Ball vs Mr. Pool  ·  {difficulty}",
                GameMode.TwoPlayer => "Eight-Ball  ·  two players",
                GameMode.Online => "Online match",
                GameMode.Experiment => "ElteRel Labs experiment",
                _ => "Practice"
            };
        }

        /// <summary>Start any match through one API: the ruleset comes from the options, and a ruleset
        /// that is not playable is refused.</summary>
        public static void StartMatch(GameMode opponent, ElteRel.Game.Rules.MatchOptions options)
        {
            // Validation runs before any state changes, so a refused ruleset leaves the previous
            // request untouched.
            var info = ElteRel.Game.Rules.RulesetCatalog.Get(options.Ruleset);
            if (info == null || !info.Playable)
                throw new InvalidOperationException(options.Ruleset + " is not available yet.");
            // Drops any earlier experiment profile so it cannot leak into this match.
            experiment = null;
            requested = opponent;
            requestedOptions = options;
            if (!startingStory) BotOpponent.Current = null;   // free play unless StartStoryMatch set it
            Load(GameScene, MatchContext(opponent, options.Difficulty));
        }

        /// <summary>StartBotMatch wearing a character's hat: the identity rides in, under the player's
        /// difficulty label.</summary>
        public static void StartStoryMatch(BotOpponent opponent, Difficulty label)
        {
            BotOpponent.Current = opponent;
            SelectedDifficulty = label;
            var options =
                ElteRel.Game.Rules.MatchOptions.Default(ElteRel.Game.Rules.RulesetId.EightBall, label);
            // Range's upper bound is exclusive, so the seed is 1..int.MaxValue-1 and never 0.
            options.Seed = UnityEngine.Random.Range(1, int.MaxValue);
            options.FirstBreaker = FirstBreakerForNewMatch();   // a new fight is a new toss
            // StartMatch reads this flag to keep the story opponent. The finally clears it even if
            // StartMatch throws, so a later free-play start still resets BotOpponent.Current.
            startingStory = true;
            try { StartMatch(GameMode.VersusBot, options); }
            finally { startingStory = false; }
        }

        /// <summary>Read-and-clear the options staged by StartMatch.</summary>
        public static bool TryConsumeOptions(out ElteRel.Game.Rules.MatchOptions options)
        {
            // Yields a default MatchOptions and false when nothing is staged.
            options = requestedOptions.GetValueOrDefault();
            var had = requestedOptions.HasValue;
            requestedOptions = null;
            return had;
        }
        public static GameMode? RequestedMode => requested;
        public static PhysicsProfile ExperimentProfile => experiment;

        public static void StartExperiment(PhysicsProfile profile)
        {
            BotOpponent.Current = null;   // experiments play the stock bot
            // A null profile falls back to the defaults. The stored profile is sanitized before
            // the match can read it.
            experiment = profile?.Clone() ?? PhysicsProfile.Defaults();
            experiment.Sanitize();
            requested = GameMode.Experiment;
            requestedOptions = null;
            Load(GameScene, MatchContext(GameMode.Experiment, Difficulty.Normal));
        }

        public static void OpenLab()
        {
            requested = null;
            // Background-loaded like every other flow.
            Load(LabScene, "ElteRel Labs");
        }

        public static void StartGame(GameMode mode)
        {
            // Reruns with the last experiment profile; StartExperiment substitutes the defaults if
            // there is none.
            if (mode == GameMode.Experiment) { StartExperiment(experiment); return; }
            experiment = null;
            requestedOptions = null;
            requested = mode;
            BotOpponent.Current = null;   // the stock bot plays
            Load(GameScene, MatchContext(mode, SelectedDifficulty));
        }

        /// <summary>Start a fresh match against the built-in Eight-Ball bot.</summary>
        public static void StartBotMatch(Difficulty difficulty)
        {
            var options = ElteRel.Game.Rules.MatchOptions.Default(
                ElteRel.Game.Rules.RulesetId.EightBall, difficulty);
            options.Seed = UnityEngine.Random.Range(1, int.MaxValue);
            options.FirstBreaker = FirstBreakerForNewMatch();   // a new fight is a new toss
            StartMatch(GameMode.VersusBot, options);
        }

        /// <summary>Start a fresh online match at the server-decided difficulty.</summary>
        public static void StartOnlineMatch(ElteRel.Game.Rules.MatchOptions options, int gameNumber)
        {
            // Ruleset and difficulty are forced whatever the caller passed in.
            options.Ruleset = ElteRel.Game.Rules.RulesetId.EightBall;
            options.Difficulty = Difficulty.Normal;
            experiment = null;
            BotOpponent.Current = null;
            requested = GameMode.Online; requestedOptions = options; OnlineGameNumber = gameNumber;
            // Unlike the other flows, the online match scene loads synchronously.
            Load(GameScene, MatchContext(GameMode.Online, Difficulty.Normal), background: false);
        }
        /// <summary>Server-issued sequence of a match this client just rebuilt; 0 when not in an online match.</summary>
        public static int OnlineGameNumber { get; private set; }

        public static void ReturnToMenu()
        {
            requested = null;
            requestedOptions = null;
            experiment = null;
            // The menu is background-loaded, so the switch shows a progress bar instead of a freeze.
            Load(MenuScene, "Main menu");
        }

        /// <summary>
        /// Read-and-clear the requested mode. Called once by the game manager when the scene loads.
        /// </summary>
        public static bool TryConsumeRequestedMode(out GameMode mode)
        {
            // Yields default(GameMode) and false when nothing is staged; a second call after a hit
            // returns false.
            mode = requested.GetValueOrDefault();
            bool had = requested.HasValue;
            requested = null;
            return had;
        }

        /// <summary>Edited profiles live in the Lab after their run so a new run keeps them.</summary>
        public static void UpdateExperiment(PhysicsProfile profile)
        { if (profile != null && experiment != null) experiment = profile.Clone(); }

        public static PhysicsProfile ActiveExperiment => experiment;

        /// <summary>
        /// Runs before scene load so a play session without a domain reload does not inherit the
        /// last session's request.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            requested = null;
            requestedOptions = null;
            experiment = null;
        }

        /// <summary>
        /// Single background scene load at a time, with its progress for the loading bar.
        /// </summary>
        private static class SceneLoadRunner
        {
            /// <summary>
            /// Null while idle. Unity holds progress at 0.9 until activation, so Progress divides
            /// by 0.9: a raw 0.45 reads 0.5.
            /// </summary>
            private static AsyncOperation op;
            private static string loading;

            /// <summary>0..1 while running; -1 when idle (bars ignore negative values).</summary>
            public static float Progress => op == null ? -1f
                : op.isDone ? 1f : Mathf.Clamp01(op.progress / 0.9f);
            public static bool Running => op != null && !op.isDone;

            /// <summary>True when a background load is (now or already) in flight.</summary>
            public static bool Start(string scene)
            {
                // A repeat request for the scene already loading joins it. A different scene
                // returns false, and Load then loads that scene synchronously.
                if (op != null && !op.isDone) return loading == scene;   // one load at a time
                op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(scene,
                    UnityEngine.SceneManagement.LoadSceneMode.Single);
                // LoadSceneAsync returns null for a scene it cannot load.
                if (op == null) return false;                            // scene unknown: caller stays sync
                loading = scene;
                // Clearing on completion makes Progress read -1 again and frees the runner for the
                // next load.
                op.completed += _ => { op = null; loading = null; };     // bar reads -1
                return true;
            }

            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
            private static void ResetStatics()
            {
                op = null;
                loading = null;
            }
        }

    }

}
