using System.Collections.Generic;
using System.Linq;
using ElteRel.Core;

namespace ElteRel.Game
{
    // A "called shot" names the ball AND the pocket. Made the SAME SHOT, the ball counts; made any other way,
    // even the right ball across the table, it does not.
    [System.Serializable]
    public struct CalledShot
    {
        /// <summary>The called ball, or -1 for "no call".</summary>
        public int Ball;
        /// <summary>The called pocket, or -1 for "no call".</summary>
        public int Pocket;
        /// <summary>
        /// A declared safety; IsSet is always false while this is true.
        /// </summary>
        public bool Safety;

        /// <summary>
        /// -1 rather than the struct default, whose Ball 0 and Pocket 0 would name the cue ball and
        /// a real pocket.
        /// </summary>
        public static CalledShot None => new CalledShot { Ball = -1, Pocket = -1 };
        public static CalledShot DeclareSafety => new CalledShot { Ball = -1, Pocket = -1, Safety = true };
        public static CalledShot Of(int ball, int pocket) => new CalledShot { Ball = ball, Pocket = pocket };

        /// <summary>
        /// Ball must be above 0, so the cue ball can never be called. Pocket 0 is a valid pocket.
        /// </summary>
        public bool IsSet => Ball > 0 && Pocket >= 0 && !Safety;

        /// <summary>True when this shot made the called ball into the called pocket.</summary>
        public bool MadeIn(ShotRecord shot)
        {
            if (!IsSet)
                return false;
            // Only the first record of the called ball is checked. That ball dropping into another
            // pocket returns false at once.
            foreach (var p in shot.Pocketed)
                if (p.Ball == Ball)
                    return p.Pocket == Pocket;
            return false;
        }

        public override string ToString() => Safety ? "safety"
            : !IsSet ? "no call"
            : $"{Ball} -> pocket {Pocket}";

        /// <summary>
        /// Indices 0..2 are the bottom row and 3..5 the top. Any other value reads "no pocket".
        /// </summary>
        public static string PocketName(int pocket) => pocket switch
        {
            0 => "bottom-left pocket",
            1 => "bottom side pocket",
            2 => "bottom-right pocket",
            3 => "top-left pocket",
            4 => "top side pocket",
            5 => "top-right pocket",
            _ => "no pocket"
        };
    }

    /// <summary>One answer the human can give a rule decision (a foul's next play, a scratch's placement).</summary>
    public sealed class DecisionOption
    {
        public readonly string Id;
        public readonly string Label;
        /// <summary>Optional second line: what choosing this option costs or does, spelled out.</summary>
        public readonly string Detail;

        /// <summary>
        /// Detail defaults to an empty string, not null, so it can be shown without a check.
        /// </summary>
        public DecisionOption(string id, string label, string detail = "")
        {
            Id = id;
            Label = label;
            Detail = detail;
        }
    }

    /// <summary>
    /// A rule question put to one player, with every legal answer named.
    /// </summary>
    public sealed class RuleDecision
    {
        public readonly int Player;
        public readonly string Prompt;
        public readonly DecisionOption[] Options;
        public readonly string Kind;

        public RuleDecision(int player, string kind, string prompt, params DecisionOption[] options)
        {
            Player = player; Kind = kind; Prompt = prompt;
            // A null params array becomes empty, so Has and callers can iterate without a null
            // check.
            Options = options ?? System.Array.Empty<DecisionOption>();
        }

        public bool Has(string id)
        {
            // Ids compare by exact ordinal string equality.
            foreach (var o in Options) if (o.Id == id) return true;
            return false;
        }
    }

    public static class PoolPlayers
    {
        /// <summary>
        /// Seat indices used as player numbers throughout, for example ShotOutcome.Winner and
        /// RuleDecision.Player.
        /// </summary>
        public const int Human = 0;
        public const int Bot = 1;
        public const string BotName = "Mr Pool";
        /// <summary>The bot seat's name: the current story opponent's, else the stock bot's.</summary>
        public static string BotSeatName => Abilities.BotOpponent.Current?.Name ?? BotName;
    }

    /// <summary>
    /// Multipliers applied to a shot.
    /// </summary>
    public struct ShotModifiers
    {
        /// <summary>Multiplier on shot speed.</summary>
        public float Power;
        /// <summary>Multiplier on off-centre spin / English.</summary>
        public float Spin;

        /// <summary>
        /// The identity is (1, 1); the struct default would zero both power and spin.
        /// </summary>
        public static ShotModifiers None => new ShotModifiers { Power = 1f, Spin = 1f };

        /// <summary>
        /// Combines modifiers by multiplying each field: power 1.2 and 0.5 give 0.6.
        /// </summary>
        public static ShotModifiers operator *(ShotModifiers a, ShotModifiers b) =>
            new ShotModifiers { Power = a.Power * b.Power, Spin = a.Spin * b.Spin };
    }

    public readonly struct CollisionInfo
    {
        public readonly CollisionKind Kind;
        public readonly int Ball;          // ball involved (or -1)
        public readonly int Other;         // second ball for ball/ball (or -1)
        public readonly float Speed;       // projectile/moving-ball speed at impact
        public readonly UnityEngine.Vector2 Position;

        public CollisionInfo(CollisionKind kind, int ball, int other, float speed, UnityEngine.Vector2 position)
        { Kind = kind; Ball = ball; Other = other; Speed = speed; Position = position; }
    }

    public readonly struct BallPocketedInfo
    {
        public readonly int Ball;          // 0 = cue
        public readonly int Pocket;
        public readonly float Speed;
        public BallPocketedInfo(int ball, int pocket, float speed) { Ball = ball; Pocket = pocket; Speed = speed; }
    }

    public readonly struct ShotInfo
    {
        public readonly int Player;
        public readonly UnityEngine.Vector2 Direction;   // normalized aim direction
        public readonly float Power;                     // 0..1
        public readonly UnityEngine.Vector2 Velocity;    // applied cue velocity
        public readonly ElteRel.Physics.ShotSpin Spin; // side and vertical English, (0,0) by default

        public ShotInfo(int player, UnityEngine.Vector2 direction, float power, UnityEngine.Vector2 velocity,
                        ElteRel.Physics.ShotSpin spin = default)
        {
            Player = player; Direction = direction; Power = power; Velocity = velocity; Spin = spin;
        }
    }

    /// <summary>
    /// Mutable record of a single simulated shot — first contact, cushion hits and pocketed balls —
    /// handed to the rules to judge.
    /// </summary>
    public sealed class ShotRecord
    {
        public ShotInfo Shot;
        /// <summary>Balls pocketed this shot, in order, with where each one dropped.</summary>
        public readonly System.Collections.Generic.List<BallPocketedInfo> Pocketed =
            new System.Collections.Generic.List<BallPocketedInfo>();
        /// <summary>The object ball the cue touched FIRST, or -1 if it touched nothing.</summary>
        public int FirstContactBall = -1;
        public bool CueBallPocketed;
        /// <summary>Balls that hit a cushion this shot.</summary>
        public readonly System.Collections.Generic.HashSet<int> BallsThatHitCushion =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Counts object-ball cushion hits too, not only the cue ball's.
        /// </summary>
        public int CushionHitsAfterFirstContact;
        /// <summary>Ball-to-ball contacts.</summary>
        public int BallCollisions;
        /// <summary>The player's declared shot (<see cref="CalledShot.None"/> when none was called).</summary>
        public CalledShot Call = CalledShot.None;
        /// <summary>The lowest ball on the table when the shot started, or -1.</summary>
        public int LowestBallAtStart = -1;
        /// <summary>True once an adapter has classified this simulation.</summary>
        public bool Judged { get; private set; }
        /// <summary>Rules adapter classification. This is the authoritative replay/network value.</summary>
        public ShotOutcome Outcome { get; private set; }

        // Everything below describes HOW the shot ran, not whether it scored.

        /// <summary>True for a break shot.</summary>
        public bool IsBreak;
        /// <summary>True for a push-out.</summary>
        public bool PushOut;
        /// <summary>Which ball-in-hand zone the cue ball started from;
        /// <see cref="BallInHandZone.None"/> when it was not in hand.</summary>
        public BallInHandZone CueBallFrom;

        /// <summary>True when the cue ball crossed the head string before its first contact.</summary>
        public bool CueCrossedHeadStringBeforeContact;

        /// <summary>Cushion hits by the cue ball alone; <see cref="CushionHitsAfterFirstContact"/> also
        /// counts object balls (and so misses cushions the cue ball took before its first contact).</summary>
        public int CueCushionHits;

        /// <summary>Records the outcome once; later calls are ignored.</summary>
        public void MarkJudged(ShotOutcome outcome)
        {
            // Once set, Outcome cannot be overwritten, so the first verdict is the one replays and
            // the network see.
            if (Judged) return;
            Judged = true;
            Outcome = outcome;
        }
        public bool WasPocketed(int ball)
        {
            foreach (var p in Pocketed)
                if (p.Ball == ball) return true;
            return false;
        }
        public bool RecordPocket(BallPocketedInfo p)
        {
            // A repeat pocket event for the same ball is dropped and returns false. Each ball
            // appears at most once, so PocketOf and MadeIn see a single entry.
            if (WasPocketed(p.Ball)) return false;
            Pocketed.Add(p);
            if (p.Ball == 0) CueBallPocketed = true;
            return true;
        }
        /// <summary>
        /// Builds a new list on each read, in pocketing order and without the cue ball. The
        /// Contains check still dedupes entries added to Pocketed directly.
        /// </summary>
        public List<int> PocketedObjectBalls
        {
            get
            {
                var list = new List<int>();
                foreach (var p in Pocketed)
                    if (p.Ball != 0 && !list.Contains(p.Ball)) list.Add(p.Ball);
                return list;
            }
        }
        /// <summary>Pocket that <paramref name="ball"/> dropped into, or -1 if it wasn't pocketed.</summary>
        public int PocketOf(int ball)
        {
            foreach (var p in Pocketed)
                if (p.Ball == ball) return p.Pocket;
            return -1;
        }
        public bool AnyObjectBallPocketed
        {
            get
            {
                foreach (var p in Pocketed)
                    if (p.Ball != 0) return true;
                return false;
            }
        }
    }

    /// <summary>What an evaluator decided about a shot. Produced once the cue ball goes to rest.</summary>
    public struct ShotOutcome
    {
        /// <summary>True when play passes to the other player.</summary>
        public bool SwitchTurn;
        /// <summary>The cue ball must be re-spotted.</summary>
        public bool RespotCueBall;
        /// <summary>The striker may ALSO place the cue ball; <see cref="BallInHandZone"/> narrows it.</summary>
        public bool BallInHand;
        public BallInHandZone BallInHandZone;
        /// <summary>
        /// When set, the application puts a question to a player before play goes on.
        /// </summary>
        public RuleDecision Decision;
        /// <summary>Re-rack the object balls.</summary>
        public bool Rerack;
        /// <summary>True when this shot ended the game outright.</summary>
        public bool GameOver;
        /// <summary>Winning player index when <see cref="GameOver"/> is true, or -1.</summary>
        public int Winner;
        /// <summary>Optional one-line description surfaced to the HUD/log.</summary>
        public string Message;

        /// <summary>
        /// Winner is set to -1 because the default 0 would name the human seat as winner.
        /// </summary>
        public static ShotOutcome Continue(string message = null)
            => new ShotOutcome { Winner = -1, Message = message };
    }
}
