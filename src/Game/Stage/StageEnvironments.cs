using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// Stage environment registry. An environment is a themed table room: stage
    /// scenery, carpet, backdrop. A missing or throwing builder falls back to the
    /// plain room (StageDirector), so an unregistered id never breaks a match.
    /// </summary>
    public static class StageEnvironments
    {
        public const string WitchGarden = "witch_garden";
        public const string DesertTown = "desert_town";
        public const string MoonlitCourtyard = "moonlit_courtyard";
        public const string RoyalClub = "royal_club";
        public const string PirateHarbour = "pirate_harbour";

        static Dictionary<string, Func<PoolGameManager, Transform, Component>> builders;

        /// <summary>
        /// Built on first use and rebuilt after ResetStatics, so ids added through Register last
        /// only until the next reset.
        /// </summary>
        static Dictionary<string, Func<PoolGameManager, Transform, Component>> All => builders ?? (builders = new Dictionary<string, Func<PoolGameManager, Transform, Component>>
        {
            [WitchGarden] = WitchGardenView.Create,
            [DesertTown] = DesertTownView.Create,
            [MoonlitCourtyard] = MoonlitCourtyardView.Create,
            [RoyalClub] = RoyalClubView.Create,
            [PirateHarbour] = PirateHarbourView.Create,
        });

        public static void Register(string id, Func<PoolGameManager, Transform, Component> builder)
        {
            // A null or empty id or a null builder is ignored; an existing id, built-in ones
            // included, is replaced.
            if (!string.IsNullOrEmpty(id) && builder != null) All[id] = builder;
        }

        public static bool Has(string id) => !string.IsNullOrEmpty(id) && All.ContainsKey(id);

        /// <summary>
        /// Returns null for an unknown id. A throwing builder is not caught here; StageDirector
        /// catches it.
        /// </summary>
        public static Component Create(string id, PoolGameManager game, Transform parent)
            => Has(id) ? All[id](game, parent) : null;

        /// <summary>
        /// SubsystemRegistration runs on entering play mode before any scene loads; with domain
        /// reload off the static dictionary would otherwise keep builders from the previous
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => builders = null;
    }

    /// <summary>
    /// Stage hazard registry (see StageEnvironments.Register). A hazard is only
    /// attached for a level above zero.
    /// </summary>
    public static class StageHazards
    {
        static Dictionary<string, Func<PoolGameManager, int, Component>> builders;

        static Dictionary<string, Func<PoolGameManager, int, Component>> All => builders ?? (builders = new Dictionary<string, Func<PoolGameManager, int, Component>>
        {
            ["tree_maze"] = (game, level) => level <= 0 ? null : TreeMaze.Attach(game, level),
            ["desert_dust"] = (game, level) => level <= 0 ? null : DesertDust.Attach(game, level),
            ["kunai"] = (game, level) => level <= 0 ? null : KunaiInterceptor.Attach(game, level),
            ["pirate_ship"] = (game, level) => level <= 0 ? null : PirateShipEvent.Attach(game, level),
            ["golden_insurance"] = (game, level) => level <= 0 ? null : GoldenInsurance.Attach(game, level),
        });

        public static void Register(string id, Func<PoolGameManager, int, Component> builder)
        {
            if (!string.IsNullOrEmpty(id) && builder != null) All[id] = builder;
        }

        public static Component Create(string id, PoolGameManager game, int level)
        {
            // Exceptions from a hazard builder propagate to the caller; StageDirector does not
            // catch them.
            if (string.IsNullOrEmpty(id) || !All.TryGetValue(id, out var build)) return null;
            return build(game, level);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => builders = null;
    }

    /// <summary>
    /// Installs the active match's stage onto the table: the themed room
    /// (StageEnvironments) and the room hazard (StageHazards), both from the id the
    /// match was created with (MatchStage.For, online definition included).
    /// Unknown ids fall back to the plain green room.
    /// </summary>
    public sealed class StageDirector : MonoBehaviour
    {
        public PoolGameManager game;
        CarpetView carpet;

        public MatchStage Stage { get; private set; }
        public Component Environment { get; private set; }
        public Component Hazard { get; private set; }

        public event Action<string> Notice;

        public static StageDirector TryCreate(PoolGameManager game, CarpetView carpet)
        {
            if (!game) return null;
            // The first non-null wins: the match's own stage, then the current bot opponent's,
            // then the online provider. With none, no director is added.
            var id = MatchStage.For(game) ?? Abilities.BotOpponent.Current?.Stage ?? MatchStage.OnlineStage?.Invoke();
            if (id == null) return null;
            var d = game.gameObject.AddComponent<StageDirector>();
            d.game = game;
            d.Stage = id;
            d.carpet = carpet;
            return d;
        }

        IEnumerator Start()
        {
            if (!game) yield break;
            // Wait for the table to be fully built.
            while (!game.IsInitialized) yield return null;
            // Re-read once the table is ready; if the match has no stage now, the director removes
            // itself and installs neither room nor hazard.
            Stage = MatchStage.For(game);
            if (Stage == null)
            {
                Destroy(this);
                yield break;
            }
            if (StageEnvironments.Has(Stage.environment))
            {
                // Includes inactive children; without a TableView the room hangs off the game
                // object.
                var table = game.GetComponentInChildren<TableView>(true);
                try
                {
                    Environment = StageEnvironments.Create(Stage.environment, game, table ? table.transform : game.transform);
                }
                catch (Exception e)
                {
                    // A broken theme must never eat the match: the plain room stays.
                    Debug.LogWarning($"[ElteRel] Stage environment '{Stage.environment}' failed to load ({e.Message}); showing the plain room.");
                    if (Environment) Destroy(Environment.gameObject);
                    Environment = null;
                }
                // The carpet is hidden only when a room was actually built, so a missing or failed
                // theme keeps it.
                if (Environment && carpet) carpet.gameObject.SetActive(false);
            }
            // Installed whether or not a room was built.
            Hazard = StageHazards.Create(Stage.hazard, game, Stage.hazardLevel);
            // Only these four hazard types have their messages relayed; any other hazard's
            // messages never reach Notice.
            if (Hazard is TreeMaze maze) maze.Notice += m => Notice?.Invoke(m);
            if (Hazard is KunaiInterceptor kunai) kunai.Notice += m => Notice?.Invoke(m);
            if (Hazard is PirateShipEvent ship) ship.Notice += m => Notice?.Invoke(m);
            if (Hazard is GoldenInsurance insurance) insurance.Notice += m => Notice?.Invoke(m);
        }
    }
}
