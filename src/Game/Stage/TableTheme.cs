/*
 * Keeps the named table looks that stages can choose, each pairing a cloth definition with frame
 * colours and style flags. The registry is a dictionary keyed by theme id, which the All property
 * fills lazily on first use with six built-in themes. Register, Get and For all go through All, so
 * whichever is called first builds the defaults before doing its own work. For resolves the
 * current match's stage through MatchStage.For and looks up that stage's tableTheme id.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// A full table look a stage can use: cloth on the baize plus the frame's
    /// wood, leather, metal and sight colors.
    /// </summary>
    public sealed class TableTheme
    {
        /// <summary>
        /// Key the theme is stored under; Register ignores a theme whose id is null or empty.
        /// </summary>
        public string id;
        public ClothDefinition cloth;
        public TableTextures.FrameLook frame;
    }

    /// <summary>
    /// Lookups use the default string comparer, so ids are matched ordinally and case-sensitively.
    /// </summary>
    public static class TableThemes
    {
        /// <summary>
        /// These ids are the values a MatchStage's tableTheme field can name.
        /// </summary>
        public const string Witch = "witch";
        public const string Frontier = "frontier";

        private static Dictionary<string, TableTheme> themes;

        private static Dictionary<string, TableTheme> All
        {
            get
            {
                if (themes != null)
                    return themes;
                // The field is set before the Register calls below. Those calls read All again,
                // and that inner read finds themes non-null and returns the dictionary being
                // filled instead of recursing.
                themes = new Dictionary<string, TableTheme>();
                Register(WitchTable());
                Register(FrontierTable());
                Register(ShinobiTable());
                Register(NauticalTable());
                // Classic green: the original cloth + frame.
                Register(new TableTheme
                {
                    id = Classic,
                    cloth = ItemCatalog.DefaultCloths().Find(c => c.id == "cloth.classic_green"),
                    frame = TableTextures.FrameLook.Classic
                });
                // The classic entry just above reuses the catalog's default cloth with id
                // cloth.classic_green, so its cloth is null if no default cloth has that id.
                Register(RoyalTable());
                return themes;
            }
        }

        /// <summary>
        /// Adds a theme, or replaces the one with the same id. Null themes and
        /// themes without an id are ignored.
        /// </summary>
        public static void Register(TableTheme theme)
        {
            if (theme == null || string.IsNullOrEmpty(theme.id)) return;
            // Because this goes through All, a Register made before any lookup still lands after
            // the built-ins and overrides a built-in with the same id.
            All[theme.id] = theme;
        }

        /// <summary>
        /// The theme by id; null for empty/unknown.
        /// </summary>
        public static TableTheme Get(string id)
        {
            return !string.IsNullOrEmpty(id) && All.TryGetValue(id, out TableTheme theme)
                ? theme
                : null;
        }

        /// <summary>
        /// The stage's theme for the match in progress; null for local matches.
        /// </summary>
        public static TableTheme For(PoolGameManager game)
        {
            // For a local match MatchStage.For gives null, the ?. yields a null id, and Get
            // returns null; an empty tableTheme also ends in null.
            return Get(MatchStage.For(game)?.tableTheme);
        }

        /// <summary>
        /// Each builder returns a fresh instance whose cloth id starts with stage.cloth., which
        /// keeps it distinct from catalog ids such as cloth.classic_green.
        /// </summary>
        private static TableTheme WitchTable()
        {
            return new TableTheme
            {
                id = Witch,
                cloth = new ClothDefinition
                {
                    id = "stage.cloth.witch",
                    displayName = "Midnight Garden",
                    pattern = ClothPattern.Starry,
                    color = new Color(0.17f, 0.09f, 0.3f),
                    patternStrength = 2.2f
                },
                frame = new TableTextures.FrameLook
                {
                    Wood = new Color(0.2f, 0.11f, 0.2f),
                    Metal = new Color(0.95f, 0.75f, 0.36f),
                    Sight = new Color(1f, 0.86f, 0.5f),
                    CapLeather = new Color(0.12f, 0.05f, 0.17f),
                    Runes = true
                }
            };
        }

        /// <summary>
        /// Frontier is the only builder here that sets the frame's Leather colour; the others leave
        /// it at its default.
        /// </summary>
        private static TableTheme FrontierTable()
        {
            return new TableTheme
            {
                id = Frontier,
                cloth = new ClothDefinition
                {
                    id = "stage.cloth.frontier",
                    displayName = "Gunslinger Red & Black",
                    pattern = ClothPattern.Showdown,
                    color = new Color(0.4f, 0.045f, 0.055f),
                    patternStrength = 9f
                },
                frame = new TableTextures.FrameLook
                {
                    Wood = new Color(0.149f, 0.09f, 0.059f),
                    Metal = new Color(0.161f, 0.176f, 0.196f),
                    Leather = new Color(0.196f, 0.098f, 0.106f),
                    CapLeather = new Color(0.09f, 0.098f, 0.106f),
                    Sight = new Color(0.78f, 0.8f, 0.84f),
                    Gunslinger = true
                }
            };
        }

        /// <summary>
        /// Declared apart from Witch and Frontier, but used the same way as theme ids.
        /// </summary>
        public const string Shinobi = "shinobi";
        public const string Nautical = "nautical";
        public const string Classic = "classic";
        public const string Royal = "royal";

        private static TableTheme NauticalTable()
        {
            // The captain's deck: a wooden plank cloth.
            return new TableTheme
            {
                id = Nautical,
                cloth = new ClothDefinition
                {
                    id = "stage.cloth.nautical",
                    displayName = "Captain's Deck",
                    pattern = ClothPattern.Planks,
                    color = new Color(0.36f, 0.225f, 0.13f),
                    patternStrength = 6.5f
                },
                frame = new TableTextures.FrameLook
                {
                    Wood = new Color(0.17f, 0.09f, 0.05f),
                    Metal = new Color(0.82f, 0.62f, 0.3f),
                    Sight = new Color(0.9f, 0.74f, 0.42f),
                    CapLeather = new Color(0.08f, 0.05f, 0.03f),
                    Nautical = true
                }
            };
        }

        /// <summary>
        /// Royal keeps the catalog's classic green as its base colour and differs from the classic
        /// theme by its Medallion pattern and frame colours. It sets none of the frame style flags
        /// the other builders set.
        /// </summary>
        private static TableTheme RoyalTable()
        {
            return new TableTheme
            {
                id = Royal,
                cloth = new ClothDefinition
                {
                    id = "stage.cloth.royal",
                    displayName = "Royal Tournament Green",
                    pattern = ClothPattern.Medallion,
                    color = ItemCatalog.ClassicGreen,
                    patternStrength = 1.4f
                },
                frame = new TableTextures.FrameLook
                {
                    Wood = new Color(0.30f, 0.10f, 0.06f),
                    Metal = new Color(0.9f, 0.72f, 0.36f),
                    Sight = new Color(0.96f, 0.93f, 0.84f),
                    CapLeather = new Color(0.05f, 0.035f, 0.03f)
                }
            };
        }

        /// <summary>
        /// Like the Witch, Frontier and Nautical builders, this one turns on a single frame flag
        /// that matches the theme.
        /// </summary>
        private static TableTheme ShinobiTable()
        {
            return new TableTheme
            {
                id = Shinobi,
                cloth = new ClothDefinition
                {
                    id = "stage.cloth.shinobi",
                    displayName = "Shadow Indigo",
                    pattern = ClothPattern.Shinobi,
                    color = new Color(0.14f, 0.07f, 0.32f),
                    patternStrength = 7f
                },
                frame = new TableTextures.FrameLook
                {
                    Wood = new Color(0.07f, 0.075f, 0.085f),
                    Metal = new Color(0.20f, 0.215f, 0.235f),
                    CapLeather = new Color(0.06f, 0.065f, 0.075f),
                    Sight = new Color(0.80f, 0.82f, 0.86f),
                    Shinobi = true
                }
            };
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clearing the cache also drops themes added through Register at runtime; the next
            // access rebuilds only the built-ins.
            themes = null;
        }
    }
}
