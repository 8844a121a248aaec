using System;
using System.Collections.Generic;
using ElteRel.Fx;
using ElteRel.Game.Stage;
using UnityEngine;

namespace ElteRel.Story
{
    /// <summary>What a friend-match table looks like and, optionally, who hosts it.</summary>
    [Serializable]
    public sealed class CharacterMap
    {
        /// <summary>
        /// Resolve falls back to the Basic Table for an id this device doesn't know, so a renamed
        /// id silently turns into the Basic Table for the other player.
        /// </summary>
        [Tooltip("Stable id, sent to the other player. Never rename a shipped id.")] public string id = "";
        public string displayName = "";
        /// <summary>
        /// This is a StoryCharacter id and need not match the map id. Kage's and Anchor's tables
        /// use "ninja" and "pirate".
        /// </summary>
        [Tooltip("The hosting character (a StoryCharacter id), or empty for none.")] public string hostCharacterId = "";
        [Tooltip("One line under the name in the picker.")] public string tagline = "";
        [Tooltip("Surroundings (StageEnvironments id), or empty for the plain carpet.")] public string environment = "";
        [Tooltip("The table and cloth (TableThemes id).")] public string tableTheme = "classic";
        [Tooltip("The carpet everyone sees (an ItemCatalog carpet id): never each player's own.")] public string carpet = "carpet.classic_burgundy";
        [Tooltip("The arena's hazard (StageHazards id) and strength, used only if enabled for friend matches below.")]
        public string hazard = "";
        [Min(0)] public int hazardLevel;
        /// <summary>
        /// When this is off, Stage() sends an empty hazard and level 0, whatever hazard and
        /// hazardLevel hold.
        /// </summary>
        [Tooltip("Run the hazard in friend matches. Only for purely cosmetic effects, or ones driven entirely by the host's authoritative game; gameplay hazards that each device would run on its own stay off.")] public bool hazardInFriendMatches;
        [Tooltip("What the host says as the match begins (one line is picked); none for the Basic Table.")] public List<DialogueLine> welcome = new();
        [Tooltip("Optional theme music (a Resources path to an AudioClip); empty = the game's own music.")] public string music = "";

        [Tooltip("The story chapter this character belongs to (kept for reference; friend tables are all open from the start, separately from Story Mode).")] public string unlockChapterId = "";

        public bool HasHost => !string.IsNullOrEmpty(hostCharacterId);

        /// <summary>This map as a MatchStage (the match callbacks use plain dependency-free data).</summary>
        public MatchStage Stage() => new MatchStage
        {
            environment = environment ?? "",
            tableTheme = tableTheme ?? "",
            carpet = carpet ?? "",
            hazard = hazardInFriendMatches ? hazard ?? "" : "",
            hazardLevel = hazardInFriendMatches ? hazardLevel : 0
        };
    }

    public static class MapCatalog
    {
        public const string BasicId = "basic";
        public const string MrPoolId = "mrpool";
        public const string ReruruId = "reruru";
        public const string HolsterId = "holster";
        public const string KageId = "kage";
        public const string AnchorId = "anchor";

        /// <summary>
        /// This list is built lazily by All and dropped by ResetStatics, so Register calls made
        /// before a reset are lost.
        /// </summary>
        static List<CharacterMap> maps;

        const string PrefsKey = "ElteRel.FriendMap";

        /// <summary>The built-in maps: the Basic Table first (no host), then the host characters' tables.
        /// Friend tables are all open from the start (no story unlocks, which only ever applied to the
        /// after-match table challenge): this set is when the local game sends a map id to a friend.</summary>
        public static IReadOnlyList<CharacterMap> All => maps ?? (maps = Defaults());

        static DialogueLine L(string text, CharacterPose pose = CharacterPose.Casual)
            => new DialogueLine(text, pose, EmoteId.None);

        /// <summary>
        /// The Basic Table must stay in this list. Basic, Resolve and LastPicked all fall back to
        /// it by id.
        /// </summary>
        static List<CharacterMap> Defaults() => new List<CharacterMap>
        {
            new CharacterMap
            {
                id = BasicId, displayName = "Basic Table",
                tagline = "A clean club table. No host, no frills.",
                tableTheme = "classic", carpet = "carpet.classic_burgundy"
            },
            new CharacterMap
            {
                id = MrPoolId, displayName = "Mr. Pool's Table", hostCharacterId = MrPoolId,
                tagline = "His private club: mahogany, gold and a royal carpet.",
                environment = "royal_club", tableTheme = "royal",
                welcome = { L("Welcome to my club. Do mind the carpet.", CharacterPose.Playful),
                            L("My table, your game. Play it properly.") },
                unlockChapterId = "chapter.mrpool"
            },
            new CharacterMap
            {
                id = ReruruId, displayName = "Reruru's Table", hostCharacterId = ReruruId,
                tagline = "Her enchanted garden: pumpkins, mushrooms and starlight.",
                environment = "witch_garden", tableTheme = "witch",
                hazard = "tree_maze", hazardLevel = 3, hazardInFriendMatches = true,
                welcome = { L("Welcome to my garden! Don't step on the pumpkins!", CharacterPose.Playful),
                            L("Hehe, I set up the best table. Obviously.") },
                unlockChapterId = "chapter.reruru"
            },
            new CharacterMap      // his chapter's saloon, gunmetal, and dust devils
            {
                id = HolsterId, displayName = "Holster's Table", hostCharacterId = HolsterId,
                tagline = "His saloon: walnut, engraved gunmetal and lantern light.",
                environment = "desert_town", tableTheme = "frontier",
                hazard = "desert_dust", hazardLevel = 3, hazardInFriendMatches = true,
                welcome = { L("Welcome to my saloon. Play clean."), L("Table's ready. Don't keep it waiting.", CharacterPose.Playful) },
                unlockChapterId = "chapter.holster"
            },
            new CharacterMap      // Kage's moonlit courtyard: silver stone, purple and black, a real full moon, drifting kunai
            {
                id = KageId, displayName = "Kage's Table", hostCharacterId = "ninja",
                tagline = "His moonlit courtyard: dark silver, purple and black, a full moon.",
                environment = "moonlit_courtyard", tableTheme = "shinobi",
                hazard = "kunai", hazardLevel = 1, hazardInFriendMatches = false,
                welcome = { L("My courtyard. Silence. Focus.", CharacterPose.Thinking), L("Play well. I'm watching.") },
                unlockChapterId = "chapter.ninja"
            },
            new CharacterMap      // Captain Anchor's harbour: a sunset cove with a ship at anchor, brass and ship's-deck wood
            {
                id = AnchorId, displayName = "Captain Anchor's Table", hostCharacterId = "pirate",
                tagline = "His sunset harbour: a ship's-deck table, brass and gold anchors.",
                environment = "pirate_harbour", tableTheme = "nautical",
                hazard = "pirate_ship", hazardLevel = 1, hazardInFriendMatches = false,
                welcome = { L("Ahoy! Welcome aboard my harbour."), L("Table's shipshape. Play fair, sail true.", CharacterPose.Playful) },
                unlockChapterId = "chapter.pirate"
            }
        };

        /// <summary>Adds (or replaces by id) a map, the way a pack mod can once host-character tables
        /// ship as downloadable content.</summary>
        public static void Register(CharacterMap map)
        {
            if (map == null || string.IsNullOrEmpty(map.id)) return;
            // The cast relies on All always being the List built by Defaults.
            var list = (List<CharacterMap>)All;
            int i = list.FindIndex(m => m.id == map.id);
            // Replacing keeps the map's position in the picker, and new ids go to the end.
            if (i >= 0) list[i] = map; else list.Add(map);
        }

        public static CharacterMap Basic => Get(BasicId);

        /// <summary>
        /// Null or empty returns null. Otherwise this returns the first map with a matching id,
        /// compared exactly and case-sensitively.
        /// </summary>
        public static CharacterMap Get(string id)
            => string.IsNullOrEmpty(id) ? null : ((List<CharacterMap>)All).Find(m => m.id == id);

        /// <summary>A map if this device can show it, else the Basic Table.</summary>
        public static CharacterMap Resolve(string id)
        {
            var map = Get(id);
            // An unknown id (for example one sent by a peer with a pack this device lacks) gets
            // the Basic Table rather than null.
            if (map == null) return Basic;
            // A map is playable only if its scrolling backdrop and its table theme both exist here
            // (environment/theme ids can be switched or retired between versions).
            if (!string.IsNullOrEmpty(map.environment) && !StageEnvironments.Has(map.environment)) return Basic;
            if (!string.IsNullOrEmpty(map.tableTheme) && TableThemes.Get(map.tableTheme) == null) return Basic;
            return map;
        }

        /// <summary>
        /// This checks that the map is still registered under its id. A map replaced by Register
        /// under the same id still counts.
        /// </summary>
        public static bool Available(CharacterMap m) => m != null && Get(m.id) != null; // no story locks

        /// <summary>Reason shown on a locked entry.</summary>
        public static string LockedNote(CharacterMap m)
            => "Not available in this version";

        /// <summary>The host character for the intro/taunt voice, or null.</summary>
        public static StoryCharacter Host(CharacterMap m)
            => m == null || !m.HasHost ? null : StoryCatalog.Current.Character(m.hostCharacterId);

        public static string LastPicked
        {
            get
            {
                // With nothing saved this defaults to the Basic Table.
                var id = PlayerPrefs.GetString(PrefsKey, BasicId);
                var m = Get(id);
                // A stored id that is no longer registered reads back as the Basic Table.
                return m != null && Available(m) ? id : BasicId;
            }
            // Unknown or null ids are saved as the Basic Table, so the stored value always named a
            // registered map when it was written.
            set => PlayerPrefs.SetString(PrefsKey, Get(value) != null ? value : BasicId);
        }

        /// <summary>Re-read after a save switch or reset.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => maps = null;

        /// <summary>Hand MatchStage the network-side resolver (done by call, not a constructor, so the
        /// data type stays free of any wiring and fires before the first scene loads).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook() => MatchStage.OnlineStage = OnlineStage;

        /// <summary>The network-chosen map, as this device should set it up (null off the net): the
        /// Reruru hazard only arrives if both sides run this code (a co-op match pairs same-version play).</summary>
        public static MatchStage OnlineStage()
        {
            var session = Net.NetSession.Instance;
            // Returning null when there is no session or no chosen map lets MatchStage keep its
            // local setup.
            if (!session || string.IsNullOrEmpty(session.MapId)) return null;
            // Resolve means each device builds the stage from its own catalogue, falling back to
            // the Basic Table when it can't show the chosen map.
            return Resolve(session.MapId).Stage();
        }
    }
}
