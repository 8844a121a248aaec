/*
 * Holds static descriptions of each ruleset and the options collected for one match.
 * RulesetCatalog builds its dictionary on the first Get, from the eight-ball and practice entries.
 * It then keeps handing out those same RulesetInfo objects, so their public mutable fields are
 * shared by every reader. RulesetInfo is plain data with two derived labels and a ball-list
 * formatter, and the eight-ball guide text is assembled from that entry's own rule fields.
 * MatchOptions.Default reads the catalogue to fill in the target score.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ElteRel.Game.Rules
{
    /// <summary>Describes a ruleset for the pre-match screen, the rules guide and the
    /// defaults. It carries no logic.</summary>
    public sealed class RulesetInfo
    {
        /// <summary>
        /// The key under which Build stores the entry.
        /// </summary>
        public RulesetId Id;
        public string Name;
        public string Tagline;
        public RuleStatus Status;
        public string StatusText;
        public string Source;
        /// <summary>
        /// Starts empty rather than null, which BallList relies on before it sorts.
        /// </summary>
        public int[] Balls = System.Array.Empty<int>();
        public RackPattern Rack;
        /// <summary>
        /// Defaults to -1; the eight-ball entry sets it to 8 and practice keeps the default.
        /// </summary>
        public int MoneyBall = -1;
        /// <summary>
        /// These are separate flags: eight-ball clears CallsRequired and sets CallEightBall,
        /// matching its text that only the 8 needs a called pocket.
        /// </summary>
        public bool CallsRequired;
        public bool CallEightBall;
        /// <summary>
        /// All three ball-in-hand zones default to Anywhere; eight-ball overrides one of them, the
        /// break scratch, to Kitchen.
        /// </summary>
        public BallInHandZone FoulBallInHand = BallInHandZone.Anywhere;
        public BallInHandZone ScratchBallInHand = BallInHandZone.Anywhere;
        public BallInHandZone BreakScratchBallInHand = BallInHandZone.Anywhere;
        /// <summary>
        /// Defaults to true, and neither catalogue entry changes it.
        /// </summary>
        public bool AlternateBreak = true;
        /// <summary>
        /// SafetyAllowed, LowestBallFirst, BreakCueBallToRail, MoneyBallOnBreakWins, ThreeFoulLoss
        /// and PushOut stay false in both entries.
        /// </summary>
        public bool SafetyAllowed;
        public bool LowestBallFirst;
        /// <summary>
        /// Eight-ball sets 4, and its quick rules and break section read that value back.
        /// </summary>
        public int BreakMinBallsToRail;
        public bool BreakCueBallToRail;
        public bool IllegalBreakIsFoul;
        public bool MoneyBallOnBreakWins;
        public bool ThreeFoulLoss;
        public bool PushOut;
        /// <summary>
        /// Neither entry sets the penalty or target-score fields, so they stay 0, and
        /// MatchOptions.Default therefore gets a TargetScore of 0 for both.
        /// </summary>
        public int FoulPenaltyPoints;
        public int ThirdFoulPenaltyPoints;
        public int BreakViolationPenaltyPoints;
        public int DefaultTargetScore;
        public int MinTargetScore;
        public int MaxTargetScore;
        /// <summary>
        /// Eight-ball sets it; practice leaves it false.
        /// </summary>
        public bool ShowsGroups;
        /// <summary>
        /// Starts empty; only eight-ball supplies notes.
        /// </summary>
        public string[] Notes = System.Array.Empty<string>();
        /// <summary>
        /// Every status except NotImplemented counts as playable.
        /// </summary>
        public bool Playable => Status != RuleStatus.NotImplemented;
        /// <summary>
        /// An explicit StatusText wins over the status-based label. Eight-ball sets one and shows
        /// it, while practice is Unofficial with no text and falls through to that status's label.
        /// </summary>
        public string StatusLabel => !string.IsNullOrEmpty(StatusText) ? StatusText
            : Status == RuleStatus.Complete ? "Official rules"
            : Status == RuleStatus.Partial ? "Partial rules"
            : Status == RuleStatus.Unofficial ? "ElteRel mode"
            : "Not available yet";
        /// <summary>How the table's balls read, for the loadout card. Falls back to
        /// "the cue ball only" when there are no object balls.</summary>
        public string BallList()
        {
            if (Balls.Length == 0)
            {
                return "the cue ball only";
            }
            // Sorting first makes the order of Balls irrelevant. The range form is used when the
            // span equals the count minus one. For 1 to 15, 15 − 1 = 14 equals 15 − 1, giving
            // "1–15". For {5, 1, 3}, sorted to 1, 3, 5, the span 4 is not 2, giving "1, 3, 5".
            int[] sorted = Balls.OrderBy(x => x).ToArray();
            bool consecutive = sorted.Last() - sorted.First() == sorted.Length - 1;
            return consecutive
                ? $"{sorted.First()}–{sorted.Last()}"
                : string.Join(", ", sorted);
        }
        /// <summary>Short rule lines, and the prose sections of the rules guide.</summary>
        public List<string> QuickRules = new();
        public List<GuideSection> Sections = new();
    }

    /// <summary>A rules-guide section: a title and its prose.</summary>
    public sealed class GuideSection
    {
        /// <summary>
        /// Title and Body are set once in the constructor and can't change afterwards.
        /// </summary>
        public readonly string Title;
        public readonly string Body;
        public GuideSection(string title, string body) { Title = title; Body = body; }
    }

    /// <summary>The catalogue of rulesets the implementation and the UI both read, so the
    /// two never drift apart.</summary>
    public static class RulesetCatalog
    {
        /// <summary>
        /// Null until the first Get, which builds it through ??= and reuses it afterwards.
        /// </summary>
        static Dictionary<RulesetId, RulesetInfo> all;
        // The standard fouls, shared by the rulesets' foul sections.
        const string StandardFouls = "the cue ball goes into a pocket (a scratch); the cue ball misses every ball; " +
            "the first ball the cue ball touches is not a legal one; or no ball goes into a pocket and no ball " +
            "(cue ball or object ball) touches a cushion after the cue ball's first contact";
        /// <summary>
        /// An id with no entry returns null, which MatchOptions.Default tolerates with ?. and ??.
        /// </summary>
        public static RulesetInfo Get(RulesetId id) => (all ??= Build()).TryGetValue(id, out RulesetInfo info) ? info : null;
        /// <summary>
        /// Any zone other than Anywhere or Kitchen falls to the where-it-stopped wording. The
        /// eight-ball guide sections call this, so their text follows that entry's zone fields.
        /// </summary>
        static string Zone(BallInHandZone z) => z switch
        {
            BallInHandZone.Anywhere => "with the cue ball in hand anywhere on the table",
            BallInHandZone.Kitchen => "with the cue ball in hand behind the head string (the \"kitchen\", the quarter of the table you break from)",
            _ => "with the cue ball where it stopped",
        };
        static Dictionary<RulesetId, RulesetInfo> Build()
        {
            var d = new Dictionary<RulesetId, RulesetInfo>();
            // Entries are keyed by their own Id, so a later entry with the same Id would replace
            // an earlier one.
            foreach (RulesetInfo r in new[] { EightBall(), Practice() }) d[r.Id] = r;
            return d;
        }
        /// <summary>
        /// The entry is built in two steps. The initializer sets the rule fields first, and then
        /// the quick rules and guide sections are appended, because their text reads
        /// r.BreakMinBallsToRail and r's ball-in-hand zones, which must already be set.
        /// </summary>
        static RulesetInfo EightBall()
        {
            var r = new RulesetInfo
            {
                Id = RulesetId.EightBall, Name = "Eight-Ball", Tagline = "Pot your group (solids or stripes), then the 8.",
                Status = RuleStatus.Complete, StatusText = "WPA rules, mobile calls (call the 8)",
                Source = "WPA Rules of Play (effective 2025-09-15): 4. 8-Ball and the General Rules, adapted for a mobile game: " +
                    "only the 8 is called, and groups go to the first player who legally pockets a solid or stripe after the break.",
                Balls = Range(1, 15), Rack = RackPattern.EightBall, MoneyBall = 8,
                CallsRequired = false, CallEightBall = true, SafetyAllowed = false,
                BreakMinBallsToRail = 4, IllegalBreakIsFoul = false,
                FoulBallInHand = BallInHandZone.Anywhere, ScratchBallInHand = BallInHandZone.Anywhere,
                BreakScratchBallInHand = BallInHandZone.Kitchen,
                ShowsGroups = true,
                Notes = new[] { "Calls (mobile adaptation of WPA 1.7 / 4.6, where every shot is called): only the 8 is called. When " +
                    "your shot may pocket the 8, tap the pocket you call before you can take the cue (Change pocket picks another). The 8 in " +
                    "any other pocket loses (WPA 4.8 c). Your own group balls count in any pocket.",
                    "Groups (WPA 4.4 assigns the group of the called ball): after the break, the ball you played for decides your group when " +
                    "it drops on a legal shot (the first ball the cue ball hit, standing in for the call), even if a ball of the other group " +
                    "drops too. If it stays up, the first solid or stripe to drop decides.",
                    "House rule, stricter than WPA (1.7 says other balls pocketed are irrelevant): once the groups are set, pocketing any " +
                    "of your opponent's balls is a foul, even if one of your own drops on the same shot. Your opponent gets ball in hand, and " +
                    "their ball stays down (4.7: no object ball is spotted) and counts for them. On an open table it isn't a foul, because " +
                    "nobody owns a group yet.",
                    "Open table: the 8 may not be the first ball the cue ball touches, unless a whole group is already down (WPA 4.4): then " +
                    "the shooter may play the 8, and pocketing it legally wins.",
                    "Who breaks first is a coin toss (in place of the lag, WPA 1.2); after that the break alternates " +
                    "(WPA 1.3), Continue Match included. Online the host tosses the coin.",
                    "Ball in hand: once you put the cue ball down on a legal spot it stays there for that shot (WPA 1.6 lets you adjust it " +
                    "until you shoot; on a phone a release is the decision).",
                    "Not checked because the simulation can't produce them: jump and scoop shots, balls driven off the table, touched balls, " +
                    "double hits and push shots (the cue strike is one instantaneous impulse; no cue-ball contact is ever prolonged or " +
                    "repeated), no foot on the floor, slow play. Shooting while balls move, out of turn or before the cue ball is legally " +
                    "placed can't happen: the game refuses the shot. Stalemate and unsportsmanlike conduct are referee judgments and aren't applied.",
                },
            };
            // With BreakMinBallsToRail at 4, the second line reads "drive at least 4 balls to a
            // cushion".
            r.QuickRules.AddRange(new[]
            {
                "Balls: solids 1–7, stripes 9–15, and the black 8.",
                $"Break from behind the head string. Pot a ball or drive at least {r.BreakMinBallsToRail} balls to a cushion.",
                "After the break, the first player to legally pot a solid or a stripe gets that group; the opponent gets the other.",
                "Hit one of YOUR balls first, then pot one or send any ball to a cushion.",
                "Pot one of your balls to keep shooting. Pocketing an opponent's ball is a foul, even with one of yours (it stays down and counts for them).",
                "Fouls give your opponent ball in hand anywhere: touch and drag the cue ball to place it.",
                "Clear your group, then pot the 8 in the pocket you call to win.",
                "Pot the 8 early, on a foul (a scratch included) or in another pocket and you lose.",
            });
            // Zone(r.BreakScratchBallInHand) is Kitchen here and yields the behind-the-head-string
            // wording. Zone(r.FoulBallInHand) is Anywhere and yields the anywhere-on-the-table
            // wording. StandardFouls is spliced into the fouls section.
            r.Sections.AddRange(new GuideSection[]
            {
                new("Objective", "Pocket all seven balls of your group, then legally pocket the 8-ball. The first player to do that wins the match."),
                new("Balls used", "The white cue ball (it belongs to nobody) and fifteen numbered balls. SOLIDS are 1–7 (one solid colour). STRIPES are 9–15 (white " +
                    "with a coloured band). The 8 is black and belongs to nobody: it's the last ball. The rack is a triangle with the 8 in the middle and one solid and " +
                    "one stripe in the back corners."),
                new("The break", $"The breaker plays from behind the head string. A legal break must pocket a ball or drive at least {r.BreakMinBallsToRail} object balls " +
                    "to cushions. If it doesn't, the opponent chooses: play the table as it is, re-rack and break, or have the breaker break again. If the 8 drops on the break, " +
                    "the breaker chooses to re-spot it and keep shooting or to re-rack and break again (if the breaker also scratched, the opponent makes that choice). " +
                    $"A scratch on a legal break is a foul: balls stay down, the table stays open, and the opponent shoots {Zone(r.BreakScratchBallInHand)}. " +
                    "Balls pocketed on the break don't decide the groups."),
                new("Legal shots", "The cue ball must first touch a ball of your group (on an open table: any ball except the 8, unless a whole group is already " +
                    "down; once your own group is gone: the 8). Then a ball must be pocketed, or any ball must touch a cushion. Only the 8 is called: tap its pocket before the shot."),
                new("Turns", "You keep shooting while you legally pocket at least one ball of your own group (on an open table: any solid or stripe, which also " +
                    "gives you that group). If you pocket nothing of yours, pocket one of your opponent's balls, or foul, your turn ends. The turn only changes after every " +
                    "ball has stopped."),
                new("Fouls and penalties", "A foul is any of these: " + StandardFouls + "; or, once the groups are " +
                    "set, one of your opponent's balls goes into a pocket (a house rule, stricter than WPA; your own ball dropping too doesn't excuse it). After a foul " +
                    "the opponent shoots " + Zone(r.FoulBallInHand) + " (after a scratch on the break: behind the head string). A foul never keeps your turn, even if one " +
                    "of your balls dropped. A foul while the 8 goes down loses the game."),
                new("Scoring", $"Balls don't score points. The winner of each game gets one match point; the results panel shows the series score (wins against this " +
                    "opponent in this mode) and the overall session score."),
                new("Illegally pocketed balls", "Object balls that drop on a foul stay pocketed and don't give you the turn. Your opponent's balls that you pocket are a " +
                    "foul and stay down (they count as cleared for them). The 8 is different: pocketing it before your group is cleared, or on a foul, loses the game. (On " +
                    "the break it is re-spotted or the table re-racked, as described above.)"),
                new("Winning and losing", "You win by legally pocketing the 8, in the pocket you called, after your whole group is down. You lose if you pocket the 8 " +
                    "before your group is cleared (including on the same shot as your last group ball), on a foul such as a scratch, or in a pocket you didn't call. None of this " +
                    "applies to the break (see The break)."),
                new("Special rules", "SOLIDS vs STRIPES: after the break the table is \"open\". The first player to pocket a solid or a stripe on a legal shot gets that group " +
                    "immediately and the opponent gets the other; if a shot drops balls of both groups, the ball you played for (the first one the cue ball hit) decides, and if " +
                    "that one stayed up, the first ball to drop does. Why the 8 last: it's the money ball, so pocketing it any earlier is a loss. After a scratch your opponent " +
                    "gets ball in hand. On screen, your group appears beside your name as SOLIDS (1–7) or STRIPES (9–15), with your seven balls shown and the pocketed ones dimmed; " +
                    "before that it reads \"Groups not assigned\". The 8 is never part of a group and appears on its own once your group is cleared."),
            });
            // This same object is stored by Build and returned by every later Get for this id.
            return r;
        }
        /// <summary>
        /// QuickRules and Sections inside this initializer are collection initializers, so they add
        /// to the lists the field initializers already created instead of replacing them. Rack is
        /// Settings, which RackLayout.Apply treats as leaving the table as it is.
        /// </summary>
        static RulesetInfo Practice() => new()
        {
            Id = RulesetId.Practice, Name = "Practice", Tagline = "No rules: shoot freely.", Status = RuleStatus.Unofficial,
            Source = "ElteRel practice table (no competitive rules).",
            Balls = Range(1, 15), Rack = RackPattern.Settings,
            QuickRules = { "One player, no turns, no fouls, no score.", "A pocketed cue ball comes back to the head spot.", "Reset re-racks the table." },
            Sections = { new("How it works", "Aim and shoot as you like: there are no fouls, penalties or forced turn changes. A scratched cue ball is put back " +
                "on the head spot. Practice uses the standard physics unless you chose a Physics Lab configuration with \"Use in Practice\".") },
        };
        /// <summary>
        /// Inclusive at both ends: Range(1, 15) gives the fifteen values 1 through 15, and Range(5,
        /// 4) gives an empty array.
        /// </summary>
        static int[] Range(int from, int to)
        {
            int[] values = new int[to - from + 1];
            for (int i = 0; i < values.Length; i++) values[i] = from + i;
            return values;
        }
    }

    /// <summary>What the pre-match screen collected about a single match.</summary>
    [System.Serializable]
    public struct MatchOptions
    {
        public RulesetId Ruleset;
        public int TargetScore;
        /// <summary>Seeds the match's random stream, so the same seed replays the same match.</summary>
        public int Seed;
        public int FirstBreaker;
        public Difficulty Difficulty;
        public string Player1Name;
        public string Player2Name;
        /// <summary>In a vs-bot match, which side the human plays: 0 = Player 1, 1 = Player 2.</summary>
        public int LocalPlayer;
        public FriendDifficulty FriendLevel;
        public string OnlineMatchId;
        /// <summary>
        /// The target score comes from the catalogue, or is 0 when the id has no entry. Seed is
        /// fixed at 1. The names, FirstBreaker, LocalPlayer, FriendLevel and OnlineMatchId keep
        /// their default values, so LocalPlayer is 0.
        /// </summary>
        public static MatchOptions Default(RulesetId id, Difficulty difficulty = Difficulty.Normal)
        {
            RulesetInfo r = RulesetCatalog.Get(id);
            return new MatchOptions { Ruleset = id, TargetScore = r?.DefaultTargetScore ?? 0, Seed = 1, Difficulty = difficulty };
        }
    }
}
