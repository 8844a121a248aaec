/*
 * Applies 8-Ball rules on top of OfficialRules, keeping each seat's solids or stripes assignment
 * in a two-slot array where 0 marks the open table. At shot start, Snapshot records whether the
 * shooter is already on the 8 and whether an open-table 8 is playable; Judge reads those flags
 * rather than the post-shot table. Break shots go to JudgeBreak, which can attach a RuleDecision
 * for the opponent or the breaker. ApplyDecision then spots the 8, re-racks, or accepts the table.
 * Groups survive network sync through ImportNetState and are deep-copied into forecast clones so
 * previews never reassign the live game.
 */
using System.Collections.Generic;
using ElteRel.Core;

namespace ElteRel.Game.Rules
{
    /// <summary>8-Ball.
    ///
    /// A break that neither pockets a ball nor drives enough balls to a cushion is an
    /// illegal break; the opponent chooses - accept the table, or re-rack with either
    /// player breaking. An 8 pocketed on the break lets the breaker (or, after a
    /// scratch, the opponent) choose to spot it or re-rack. Until a player first
    /// pockets a clean numbered ball the TABLE IS OPEN: either group is legal first
    /// contact, and pocketing solid(s) or stripe(s) claims that group for the shooter.
    ///
    /// Groups are stored per seat - 0 = the match host, 1 = the invited opponent -
    /// and travel with the synced rules state.
    ///
    /// Calling the 8: where the ruleset requires calls or calls the 8, a pocketed 8
    /// wins only if it was called and went into the called pocket; any other 8 down
    /// loses the game.</summary>
    public sealed class EightBallRules : OfficialRules
    {
        /// <summary>
        /// Decision kind identifiers: JudgeBreak stamps them on the RuleDecision and ApplyDecision
        /// switches on them, so each string must match in both places.
        /// </summary>
        const string EightOnBreak = "eight-on-break";
        const string EightOnBreakScratch = "eight-on-break-scratch";
        const string IllegalBreak = "illegal-break";

        /// <summary>
        /// Both are set in Snapshot before the balls move. Example: a shooter with one stripe left
        /// who pockets that stripe and the 8 together has onEightAtStart false, so Judge rules
        /// "pocketed the 8 before clearing their group", even though the group is gone afterwards.
        /// </summary>
        bool onEightAtStart, openEightAtStart;        // captured at shot start (Snapshot)
        /// <summary>
        /// Set by JudgeBreak so that accepting an illegal break in ApplyDecision can still give
        /// ball in hand behind the head string.
        /// </summary>
        bool scratchedOnIllegalBreak;
        // Index 0 = the match host, 1 = the invited opponent.
        int[] groups = new int[2];

        public EightBallRules(MatchOptions options, GameMode mode)
            : base(RulesetCatalog.Get(RulesetId.EightBall), options, mode) { }

        /// <summary>
        /// OnNewRack calls this last, after the base counters are reset; clearing the groups
        /// reopens the table for the new rack.
        /// </summary>
        protected override void ResetGame()
        {
            groups[0] = groups[1] = 0;
            onEightAtStart = openEightAtStart = false;
            scratchedOnIllegalBreak = false;
        }

        /// <summary>
        /// Scans balls 1–15 for any still-active member of the group. OpenTableEightAllowed uses
        /// it, and so does the win message that names which group was already cleared.
        /// </summary>
        static bool GroupGone(PoolGameManager g, BallGroup group)
        {
            for (int b = 1; b <= 15; b++)
                if (GroupOfBall(b) == group && g.IsBallActive(b)) return false;
            return true;
        }

        /// <summary>True when the 8 may be played with the table OPEN: one group is
        /// already all down. While the table is open and both groups are live the 8 is
        /// not a legal first target.</summary>
        public bool OpenTableEightAllowed(PoolGameManager g)
            => !breakPending && TableOpen && (GroupGone(g, BallGroup.Solids) || GroupGone(g, BallGroup.Stripes));

        /// <summary>
        /// With calls required, every shot after the break is called. Otherwise a call is needed
        /// only when CallEightBall is set and the shooter is on the 8, either with a cleared group
        /// or with an open table where one group is already down.
        /// </summary>
        public override bool CallRequired(PoolGameManager g, int player)
        {
            if (Info.CallsRequired) return !breakPending;
            // Otherwise only a shot on the 8 is called, where the ruleset calls the 8.
            return Info.CallEightBall && !breakPending && (GroupCleared(g, player) || OpenTableEightAllowed(g));
        }

        // ---- groups ----
        public bool TableOpen => groups[0] == 0;

        /// <summary>
        /// Any seat other than 0 or 1 gives None, so callers can pass unchecked indices.
        /// </summary>
        public override BallGroup GroupOf(int player)
        {
            if (player < 0 || player >= 2) return BallGroup.None;
            return (BallGroup)groups[player];
        }

        /// <summary>
        /// Only Solid and Stripe kinds from BallCatalog map to a group; every other kind gives
        /// None, and the scans over 1–15 skip those balls.
        /// </summary>
        public static BallGroup GroupOfBall(int ball)
        {
            switch (BallCatalog.KindOf(ball))
            {
                case BallKind.Solid: return BallGroup.Solids;
                case BallKind.Stripe: return BallGroup.Stripes;
                default: return BallGroup.None;
            }
        }

        /// <summary>
        /// Display text used in messages, objectives and the win line.
        /// </summary>
        public static string GroupLabel(BallGroup g)
        {
            switch (g)
            {
                case BallGroup.Solids: return "SOLIDS (1–7)";
                case BallGroup.Stripes: return "STRIPES (9–15)";
                default: return "Groups not assigned";
            }
        }

        /// <summary>
        /// Anything other than Solids, None included, maps to Solids, so callers pass only a group
        /// that has just been claimed.
        /// </summary>
        static BallGroup Other(BallGroup g) => g == BallGroup.Solids ? BallGroup.Stripes : BallGroup.Solids;

        /// <summary>
        /// Works like GroupGone but for the player's assigned group. It returns false while groups
        /// are unassigned, so an open table never counts as cleared.
        /// </summary>
        public bool GroupCleared(PoolGameManager g, int player)
        {
            BallGroup group = GroupOf(player);
            if (group == BallGroup.None) return false;
            for (int b = 1; b <= 15; b++)
                if (GroupOfBall(b) == group && g.IsBallActive(b)) return false;
            return true;
        }

        /// <summary>
        /// The score is the number of the player's group balls no longer on the table. Example:
        /// stripes with 9, 11 and 12 down scores 3.
        /// </summary>
        public override int Score(int player)
        {
            BallGroup group = GroupOf(player);
            // Returns 0 before groups are assigned, or when the held game reference tests false.
            if (group == BallGroup.None || !game) return 0;
            int n = 0;
            for (int b = 1; b <= 15; b++)
                if (GroupOfBall(b) == group && !game.IsBallActive(b)) n++;
            return n;
        }

        /// <summary>
        /// The winner of a finished game gets one more than the group count. Example: a winner with
        /// all seven group balls down reports 8.
        /// </summary>
        public override int BallsPotted(int p) => Score(p) + (IsGameOver && Winner == p ? 1 : 0);

        // ---- judgement ----
        protected override void Snapshot(PoolGameManager g, ShotRecord shot)
        {
            // Runs from OnShotStarted and from the forecast dry run, so the flags always describe
            // the table before the shot.
            onEightAtStart = GroupCleared(g, shot.Shot.Player);
            openEightAtStart = OpenTableEightAllowed(g);
        }

        /// <summary>
        /// Judges first contact from the snapshot flags, not from the current table. Numbers
        /// outside 1–15 are never legal. On an open table any ball is legal except the 8, which
        /// becomes legal once a group is gone. A shooter on the 8 must hit the 8. Otherwise the
        /// ball must belong to the shooter's group.
        /// </summary>
        bool LegalFirst(int player, int ball, bool onEight, bool openEight)
        {
            if (ball < 1 || ball > 15) return false;
            if (TableOpen) return ball != 8 || openEight;       // 8 only on an open table once one group is down
            if (onEight) return ball == 8;
            return GroupOfBall(ball) == GroupOf(player);
        }

        /// <summary>
        /// A live query for aiming aids that uses the current table. During a break any active ball
        /// is a legal first contact.
        /// </summary>
        public override bool IsLegalFirstContact(PoolGameManager g, int player, int ball)
            => g.IsBallActive(ball)
            && (breakPending || LegalFirst(player, ball, GroupCleared(g, player), OpenTableEightAllowed(g)));

        /// <summary>
        /// Checks run in a fixed order, and the first one that settles the shot returns: break, the
        /// standard foul, the opponent-ball foul, then any 8 down (this always ends the game), a
        /// foul, an open-table group claim, and finally the shooter's own balls.
        /// </summary>
        protected override ShotOutcome Judge(PoolGameManager g, ShotRecord s)
        {
            int shooter = s.Shot.Player, opp = Opp(shooter);
            var pots = s.PocketedObjectBalls;
            bool eightDown = pots.Contains(8);

            if (s.IsBreak) return JudgeBreak(s, shooter, opp, pots, eightDown);

            // Uses the flags captured in Snapshot, so a group cleared during this shot does not
            // make the 8 a legal first contact.
            Foul foul = StandardFoul(s, b => LegalFirst(shooter, b, onEightAtStart, openEightAtStart));
            // No ball belongs to the opponent while the table is open, so pocketing balls on an
            // open table can never be an opponent-ball foul.
            List<int> bonus = TableOpen ? new List<int>() : BallsOfGroup(pots, GroupOf(opp));
            // The opponent-ball foul applies only when no standard foul was found, so a scratch
            // that also drops an opponent's ball is reported as a scratch.
            if (foul == Foul.None && bonus.Count > 0) foul = Foul.OpponentBall;

            if (eightDown)
            {
                // A win on the open table requires that the 8 was already playable at shot start
                // and was the first ball hit.
                bool claimed = TableOpen && openEightAtStart && s.FirstContactBall == 8;
                bool clearedNow = onEightAtStart || claimed;
                bool needsCall = Info.CallsRequired || Info.CallEightBall;
                bool called = s.Call.IsSet && s.Call.Ball == 8;
                // Without a call requirement any pocket counts. Example: the 8 is called for one
                // pocket but drops in another; called is true, rightPocket is false, and the
                // opponent wins.
                bool rightPocket = !needsCall || (called && s.PocketOf(8) == s.Call.Pocket);
                if (foul == Foul.None && clearedNow && rightPocket)
                    return GameWon(shooter, (claimed ? $"{Who(shooter)} claimed the cleared {GroupLabel(GroupGone(g, BallGroup.Solids) ? BallGroup.Solids : BallGroup.Stripes)} on the open table" : $"{Who(shooter)} cleared {GroupLabel(GroupOf(shooter))}")
                        + $" and pocketed the 8{(needsCall ? $" in the called {CalledShot.PocketName(s.Call.Pocket)}" : "")}. {Who(shooter)} wins!");
                // The foul is recorded even though the game ends, so forecasts and the HUD can
                // still see it.
                LastFoul = foul;
                // The reasons are checked in priority order: a foul first, then an uncleared
                // group, then the wrong pocket, then a missing call.
                string why = foul != Foul.None ? $"pocketed the 8 on a foul ({Describe(foul, s)})"
                    : !clearedNow ? "pocketed the 8 before clearing their group"
                    : called ? $"pocketed the 8 in the {CalledShot.PocketName(s.PocketOf(8))}, but called the {CalledShot.PocketName(s.Call.Pocket)}"
                    : "pocketed the 8 without calling a pocket";
                return GameWon(opp, $"{Who(shooter)} {why}. {Who(opp)} wins!");
            }

            // The opponent's pocketed balls stay inactive, so Score already credits them to the
            // opponent; the extra text only reports it.
            if (foul != Foul.None)
                return FoulOutcome(foul, s, Info.FoulBallInHand,
                    TableOpen ? "The table is still open." :
                    bonus.Count > 0 ? $"{Capital(Join(bonus))} {(bonus.Count == 1 ? "stays" : "stay")} down and {(bonus.Count == 1 ? "counts" : "count")} for {Who(opp)}." : null);

            if (TableOpen)
            {
                // Returns -1 when no solid or stripe went down; pocketing only the 8 is handled
                // above and never reaches this point.
                int decider = GroupDecidingBall(s);
                if (decider < 0) return TurnOver($"{Who(shooter)} didn't pocket a solid or a stripe. The table is still open.");
                BallGroup mine = GroupOfBall((int)decider);
                // Both seats are written together, so TableOpen, which reads seat 0 alone, turns
                // false for both players at once.
                groups[shooter] = (int)mine;
                groups[opp] = (int)Other(mine);
                // On the claiming shot, balls of the other group that also drop are not a foul;
                // they are only mentioned and stay down.
                var others = BallsOfGroup(pots, Other(mine));
                string also = others.Count > 0 ? $" ({Join(others)} went down too and stays down)"
                    : pots.Count > 1 ? $" ({pots.Count} balls down)" : "";
                return KeepShooting($"{Who(shooter)} pocketed the {decider}: {Who(shooter)} is {GroupLabel(mine)}, {Who(opp)} is {GroupLabel(Other(mine))}{also}. {Who(shooter)} shoots again.");
            }

            var own = OwnBallsPocketed(s, shooter);
            if (own.Count > 0)
                return KeepShooting(GroupCleared(g, shooter) ? $"{Who(shooter)} cleared {GroupLabel(GroupOf(shooter))}: now the 8." : $"{Who(shooter)} pocketed {Join(own)} - shoot again.");
            // A called safety changes only the message; both branches pass the turn.
            if (s.Call.Safety && Info.SafetyAllowed) return TurnOver($"{Who(shooter)} played a safety.");
            return TurnOver($"{Who(shooter)} didn't pocket a ball. {Who(opp)} to shoot.");
        }

        /// <summary>The numbered ball that names the group to claim: the called ball (or,
        /// without a call, the first ball hit) if it went down and is a solid or a stripe,
        /// otherwise the first solid or stripe pocketed.</summary>
        public static int GroupDecidingBall(ShotRecord s)
        {
            // A safety call has no target ball, so the first ball hit decides instead. Example:
            // the 3 is called but misses while the 12 drops; the fallback returns the first solid
            // or stripe pocketed, here the 12.
            int c = s.Call.IsSet && !s.Call.Safety ? s.Call.Ball : s.FirstContactBall;
            if (GroupOfBall(c) != BallGroup.None && s.WasPocketed(c)) return c;
            return FirstGroupBallPocketed(s);
        }

        /// <summary>
        /// Keeps the input order, and returns an empty list for None.
        /// </summary>
        static List<int> BallsOfGroup(List<int> balls, BallGroup group)
        {
            var o = new List<int>();
            foreach (int b in balls) if (group != BallGroup.None && GroupOfBall(b) == group) o.Add(b);
            return o;
        }

        /// <summary>The first solid or stripe that went into a pocket, or -1.</summary>
        public static int FirstGroupBallPocketed(ShotRecord s)
        {
            // Walks Pocketed in its recorded order, so the earliest solid or stripe to drop wins.
            foreach (var b in s.Pocketed)
                if (GroupOfBall(b.Ball) != BallGroup.None) return b.Ball;
            return -1;
        }

        /// <summary>
        /// The shooter's group balls pocketed this shot; the list is empty while groups are
        /// unassigned.
        /// </summary>
        List<int> OwnBallsPocketed(ShotRecord s, int shooter)
        {
            var o = new List<int>();
            BallGroup mine = GroupOf(shooter);
            foreach (int b in s.PocketedObjectBalls)
                if (mine != BallGroup.None && GroupOfBall(b) == mine) o.Add(b);
            return o;
        }

        static string Capital(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        /// <summary>
        /// One ball gives "the 5"; several give "the 3, 11".
        /// </summary>
        static string Join(List<int> balls) => balls.Count == 1 ? $"the {balls[0]}" : "the " + string.Join(", ", balls);

        // ---- the break ----
        ShotOutcome JudgeBreak(ShotRecord s, int shooter, int opp, List<int> pots, bool eightDown)
        {
            // The break is consumed whatever the result. A re-rack sets it again through
            // OnNewRack.
            breakPending = false;
            bool scratch = s.CueBallPocketed;
            // The 8 is counted in pots, so an 8 on the break always makes the break legal.
            // Example: with a minimum of 4, three balls reaching a cushion and nothing pocketed is
            // illegal.
            bool legal = pots.Count > 0 || s.BallsThatHitCushion.Count >= Info.BreakMinBallsToRail;

            if (eightDown)
            {
                // After a scratch, the opponent makes the 8-on-break choice and the cue ball is
                // respotted.
                if (scratch)
                {
                    LastFoul = Foul.Scratch;
                    var sc = TurnOver($"The 8 dropped on the break, but {Who(shooter)} scratched. {Who(opp)} chooses.");
                    sc.RespotCueBall = true;
                    sc.Decision = new RuleDecision(opp, EightOnBreakScratch,
                        $"The 8 dropped on the break and {Who(shooter)} scratched. What do you want to do?",
                        new DecisionOption("spot", "Spot the 8 and shoot", "Ball in hand behind the head string."),
                        new DecisionOption("rerack", "Re-rack and break", "You break a new rack."));
                    return sc;
                }
                // Without a scratch, the breaker keeps the table and makes the choice.
                var d = KeepShooting($"The 8 dropped on the break. {Who(shooter)} chooses.");
                d.Decision = new RuleDecision(shooter, EightOnBreak, "The 8 dropped on your break. What do you want to do?",
                    new DecisionOption("spot", "Spot the 8 and keep shooting", "The 8 goes back on the foot spot; the table is open."),
                    new DecisionOption("rerack", "Re-rack and break again", ""));
                return d;
            }
            if (!legal)
            {
                // Remembered so that the "accept" option can grant ball in hand behind the head
                // string.
                scratchedOnIllegalBreak = scratch;
                var ill = TurnOver($"Illegal break: no ball pocketed and fewer than {Info.BreakMinBallsToRail} balls reached a cushion. {Who(opp)} chooses.");
                ill.RespotCueBall = scratch;
                ill.Decision = new RuleDecision(opp, IllegalBreak, $"{Who(shooter)}'s break was illegal. What do you want to do?",
                    new DecisionOption("accept", "Play the table as it lies", scratch ? "Ball in hand behind the head string." : ""),
                    new DecisionOption("rerack-self", "Re-rack and break yourself", ""),
                    new DecisionOption("rerack-opponent", $"Re-rack: {Who(shooter)} breaks again", ""));
                return ill;
            }
            // A legal break with a scratch is an ordinary foul, with the ruleset's break
            // ball-in-hand zone.
            if (scratch) return FoulOutcome(Foul.Scratch, s, Info.BreakScratchBallInHand, "Pocketed balls stay down; the table is open.");
            if (pots.Count > 0)
                return KeepShooting($"Legal break: {pots.Count} ball{(pots.Count == 1 ? "" : "s")} down. The table is open - {Who(shooter)} shoots again.");
            return TurnOver($"Legal break, nothing pocketed. The table is open - {Who(opp)} to shoot.");
        }

        /// <summary>
        /// d.Player is the seat that was offered the choice; any option id not handled explicitly
        /// takes the case's spot or accept path.
        /// </summary>
        public override ShotOutcome ApplyDecision(PoolGameManager g, RuleDecision d, string option)
        {
            switch (d.Kind)
            {
                case EightOnBreak:
                    if (option == "rerack") return Rerack(d.Player, $"{Who(d.Player)} re-racks and breaks again.");
                    SpotBall(8);
                    return KeepShooting($"The 8 is spotted. The table is open - {Who(d.Player)} shoots.");
                case EightOnBreakScratch:
                    if (option == "rerack") return Rerack(d.Player, $"{Who(d.Player)} re-racks and breaks.");
                    // The 8 is spotted first, then the chooser gets ball in hand behind the head
                    // string.
                    SpotBall(8);
                    {
                        var sp = KeepShooting($"The 8 is spotted. {Who(d.Player)} has ball in hand behind the head string; the table is open.");
                        sp.BallInHand = true;
                        sp.BallInHandZone = BallInHandZone.Kitchen;
                        return sp;
                    }
                case IllegalBreak:
                    if (option == "rerack-self") return Rerack(d.Player, $"{Who(d.Player)} re-racks and breaks.");
                    // The chooser's opponent, who made the illegal break, breaks again.
                    if (option == "rerack-opponent") return Rerack(Opp(d.Player), $"Re-rack: {Who(Opp(d.Player))} breaks again.");
                    {
                        var o = KeepShooting($"{Who(d.Player)} plays the table as it lies. The table is open.");
                        if (scratchedOnIllegalBreak) { o.BallInHand = true; o.BallInHandZone = BallInHandZone.Kitchen; }
                        return o;
                    }
            }
            // Decision kinds this class does not know simply continue play.
            return KeepShooting(null);
        }

        /// <summary>
        /// OnNewRack reads nextBreaker when the next rack starts, overriding the usual rotation.
        /// </summary>
        ShotOutcome Rerack(int newBreaker, string msg)
        {
            nextBreaker = newBreaker;
            var o = ShotOutcome.Continue(msg);
            o.Rerack = true;
            return o;
        }

        // ---- bot ----
        public override string BotDecision(PoolGameManager g, RuleDecision d)
            => d.Kind == IllegalBreak ? "accept" : "spot";

        /// <summary>
        /// The cases are checked in order: break, open table with the 8 playable, open table, group
        /// cleared, and otherwise the assigned group.
        /// </summary>
        public override string Objective(PoolGameManager g, int player)
        {
            string how = Info.CallEightBall ? " (call its pocket)" : "";
            if (breakPending) return $"Break: pot a ball or drive {Info.BreakMinBallsToRail} balls to cushions.";
            if (TableOpen && OpenTableEightAllowed(g))
                return $"Table open: pot a solid or a stripe - or, as one group is all down, hit the 8 first and pot it{how} to win.";
            if (TableOpen) return "Table open: pot a solid or a stripe (not the 8) to claim that group.";
            if (GroupCleared(g, player)) return "Group cleared: pot the 8" + how + " to win.";
            return "Pot the " + GroupLabel(GroupOf(player)) + ", then the 8.";
        }

        /// <summary>The group's remaining numbers, or the 8 once the group is all
        /// down.</summary>
        public override IReadOnlyList<int> BallsLeftFor(PoolGameManager g, int player)
        {
            // Null signals that no group is assigned yet.
            BallGroup group = GroupOf(player);
            if (group == BallGroup.None) return null;
            var b = new List<int>();
            for (int n = 1; n <= 15; n++) if (GroupOfBall(n) == group && g.IsBallActive(n)) b.Add(n);
            // Once the group is gone, the 8 is listed while it is still on the table.
            if (b.Count == 0 && g.IsBallActive(8)) b.Add(8);
            return b;
        }

        /// <summary>Restores the per-seat groups along with the shared rules state.</summary>
        public override void ImportNetState(PoolGameManager game, NetRulesState s)
        {
            // The base restores the shared fields first; only this class restores the groups.
            base.ImportNetState(game, s);
            groups[0] = s.Group0;
            groups[1] = s.Group1;
        }

        /// <summary>
        /// The base clone is memberwise, so without this copy the clone would share the groups
        /// array and a forecast that claims a group would change the live game.
        /// </summary>
        protected override OfficialRules CloneForForecast()
        {
            var c = (EightBallRules)base.CloneForForecast();
            c.groups = (int[])groups.Clone();
            return c;
        }
    }
}
