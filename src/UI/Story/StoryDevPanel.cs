/*
 * Builds a developer toolbox on the story screen and does so only when StoryProgress allows dev
 * testing. TryCreate adds the component to the screen's object and copies its chapter and
 * character before Build runs. Build creates a toggle button, a hidden frame holding rows of
 * buttons, and a flat list of dialogue lines. Every button is stored in a keyed dictionary that is
 * exposed read-only. Each handler writes its outcome into one shared info label. The Showdown
 * overlay is created on first use and destroyed together with this component.
 */
using System;
using System.Collections.Generic;
using ElteRel.Game.Abilities;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// The in-screen developer toolbox: a red DEV button on the story
    /// screen (dev profile only) opening a panel that can play any level as
    /// a test run, fire a Showdown sweep for any difficulty, force any
    /// character pose, step through every line of the character's
    /// dialogue, preview rewards, get a character's signature cue into
    /// Practice, or unlock it in the dev save.
    /// </summary>
    public class StoryDevPanel : MonoBehaviour
    {
        StoryScreen screen;
        MainMenu menu;
        StoryChapter chapter;
        StoryCharacter character;
        RectTransform panel;
        Text info;
        DuelOverlay duel;
        /// <summary>
        /// Holds the character's non-null dialogue sets followed by every level's introduction and
        /// victory lines. It is filled once in Build and cycled by NextLine.
        /// </summary>
        readonly List<DialogueLine> allLines = new List<DialogueLine>();
        /// <summary>
        /// Starts at -1 so that the first NextLine call lands on index 0.
        /// </summary>
        int lineIndex = -1;
        /// <summary>
        /// Keys are "toggle", "line", "rewards", "ability", "unlock" and "fast", plus a row key
        /// with a 1-based index such as "test1" or "duel6". A repeated key overwrites the earlier
        /// button.
        /// </summary>
        readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();

        /// <summary>
        /// Uses Unity's object truth test, so this is false before Build has run or after the panel
        /// has been destroyed.
        /// </summary>
        public bool IsOpen => panel && panel.gameObject.activeSelf;
        public IReadOnlyDictionary<string, Button> Buttons => buttons;

        /// <summary>
        /// Returns null and adds nothing when dev testing is off or the screen is missing or
        /// destroyed. Chapter and character are captured once here, so later changes on the screen
        /// are not seen.
        /// </summary>
        public static StoryDevPanel TryCreate(StoryScreen screen, RectTransform card, MainMenu menu)
        {
            if (!StoryProgress.DevTestingAllowed || !screen)
            {
                return null;
            }
            var panel = screen.gameObject.AddComponent<StoryDevPanel>();
            panel.screen = screen;
            panel.menu = menu;
            panel.chapter = screen.Chapter;
            panel.character = screen.Character;
            // Must follow the field assignments above, because Build reads chapter and character.
            panel.Build(card);
            return panel;
        }

        void Build(RectTransform card)
        {
            var toggle = UiKit.Button("DevTools", card, "DEV ▸", Toggle, UiKit.ButtonStyle.Danger,
                16, 40f);
            // Both anchors sit at the card's top-right corner, so the offsets give a box 170 wide
            // (-210 to -40) and 40 tall (-140 to -100).
            UiKit.Anchor((RectTransform)toggle.transform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-210f, -140f), new Vector2(-40f, -100f));
            buttons["toggle"] = toggle;

            var frame = UiKit.Panel("DevPanel", card, new Color(0.12f, 0.03f, 0.03f, 0.97f), 14, true);
            panel = frame.rectTransform;
            // Spans the left 62% of the card at full height, leaving 40 clear on the left, 24 at
            // the bottom and 226 at the top for the toggle area.
            UiKit.Anchor(panel, new Vector2(0f, 0f), new Vector2(0.62f, 1f),
                new Vector2(40f, 24f), new Vector2(0f, -226f));
            frame.gameObject.AddComponent<Outline>().effectColor =
                new Color(1f, 0.4f, 0.35f, 0.8f);

            var content = UiKit.Rect("Rows", panel);
            UiKit.Stretch(content, 14f);
            var column = UiKit.Column(content, 8f, 0, TextAnchor.UpperLeft, true);
            // The column sizes its children's heights but does not stretch them, so each row keeps
            // the height that UiKit.Size gave it.
            column.childControlHeight = true;
            column.childForceExpandHeight = false;

            UiKit.Size(UiKit.Label("Title", content,
                "DEVELOPER TOOLS · " + chapter.title
                + "  (dev save only; test runs never save progress or rewards)",
                16, TextAnchor.MiddleLeft, new Color(1f, 0.6f, 0.55f), FontStyle.Bold), height: 26f);

            // Shows at most 6 buttons, fewer if the chapter has fewer levels. Each button runs its
            // level through the menu when one exists, and otherwise through StoryProgress
            // directly.
            Row(content, "Test level", 6, i => $"L{i + 1}", i =>
            {
                if (menu)
                {
                    menu.PlayStoryTest(chapter, chapter.levels[i]);
                }
                else
                {
                    StoryProgress.PlayForTest(chapter, chapter.levels[i]);
                }
            }, chapter.levels.Count, "test");
            // Always makes 6 buttons and passes a 1-based difficulty level, so the first button
            // calls RunDuel(1).
            Row(content, "Showdown QTE", 6, i => $"L{i + 1}",
                i => RunDuel(i + 1), 6, "duel");
            // Indexes 0 to 3 are cast to CharacterPose, and the enum name becomes the caption.
            Row(content, "Poses", 4,
                i => ((CharacterPose)i).ToString(), i => Pose((CharacterPose)i),
                4, "pose");

            var misc = UiKit.Rect("Misc", content);
            UiKit.Size(misc, 46f);
            var miscLayout = UiKit.Row(misc, 8f, 0, TextAnchor.MiddleLeft);
            miscLayout.childControlWidth = miscLayout.childControlHeight = true;
            miscLayout.childForceExpandWidth = true;
            buttons["line"] = UiKit.Button("NextLine", misc, "Next line ▶", NextLine,
                UiKit.ButtonStyle.Plate, 16, 42f);
            buttons["rewards"] = UiKit.Button("Rewards", misc, "Preview rewards", PreviewRewards,
                UiKit.ButtonStyle.Plate, 16, 42f);
            buttons["ability"] = UiKit.Button("Ability", misc, "Cue ability in Practice",
                TryAbility, UiKit.ButtonStyle.Plate, 16, 42f);
            buttons["unlock"] = UiKit.Button("Unlock", misc, "Unlock cue (dev save) + Shop",
                UnlockCue, UiKit.ButtonStyle.Plate, 16, 42f);
            buttons["fast"] = UiKit.Button("FastAbilities", misc, FastCaption, ToggleFast,
                UiKit.ButtonStyle.Plate, 16, 42f);

            info = UiKit.Label("Info", content, "", 15, TextAnchor.UpperLeft, UiKit.Cream);
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Size(info, height: 150f);

            // Null dialogue sets are skipped, but the level lists are added without a null check.
            foreach (var set in character.dialogue)
            {
                if (set != null)
                {
                    allLines.AddRange(set.lines);
                }
            }
            foreach (var level in chapter.levels)
            {
                allLines.AddRange(level.introduction);
                allLines.AddRange(level.victory);
            }
            // The panel starts hidden and only the toggle button shows it.
            panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes min(max, count) buttons after a fixed label. For example, a chapter with 4 levels
        /// and a max of 6 gives buttons test1 to test4.
        /// </summary>
        void Row(Transform parent, string label, int max, Func<int, string> caption,
            Action<int> click, int count, string key)
        {
            var row = UiKit.Rect(label, parent);
            UiKit.Size(row, 44f);
            var layout = UiKit.Row(row, 6f, 0, TextAnchor.MiddleLeft);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            // Gives the row label a fixed width of 130, so the buttons share the rest of the row.
            UiKit.Size(UiKit.Label("Label", row, label, 15, TextAnchor.MiddleLeft,
                UiKit.Gold, FontStyle.Bold), -1f, 130f, 0f, -1f);
            for (var i = 0; i < Mathf.Min(max, count); i++)
            {
                // Copies the loop variable so that each click lambda keeps its own index rather
                // than the loop's final value.
                var index = i;
                buttons[key + (i + 1)] = UiKit.Button(key + (i + 1), row, caption(i),
                    () => click(index),
                    UiKit.ButtonStyle.Plate, 15, 40f);
            }
        }

        public void Toggle()
        {
            panel.gameObject.SetActive(!panel.gameObject.activeSelf);
        }

        /// <summary>Plays a Showdown sweep for a level's difficulty and
        /// reports the outcome in the info text.</summary>
        public void RunDuel(int level)
        {
            if (!duel)
            {
                // Created on first use under the screen and reused afterwards. OnDestroy removes
                // it.
                duel = DuelOverlay.Create(screen.transform, 150);
            }
            var settings = DuelSettings.ForLevel(level);
            settings.enabled = true;
            // An unseeded Random gives each preview a different zone centre and character stop.
            var random = new System.Random();
            var center = DuelJudge.ZoneCenter(random);
            var stop = DuelJudge.CharacterStop(settings, center, random);
            // The trailing 0 sits where StoryDuelDirector passes the current player, so the player
            // holds the turn in previews. The tutorial shows for levels 1 and 2, and Winner 0 is
            // reported as the player.
            duel.Run(settings, character.displayName, center, stop, 0, 1, 0,
                tutorial: level <= 2,
                result => info.text = $"Showdown L{level}: "
                    + (result.Tie ? "tie (turn stays)"
                        : result.Winner == 0 ? "YOU won"
                        : character.displayName + " won")
                    + $" -- you {result.PlayerError:0.000} off, "
                    + $"{character.displayName} {result.CharacterError:0.000} off "
                    + $"(AI error σ {settings.aiError:0.000}, "
                    + $"fumble {settings.aiMissChance:P0}, "
                    + $"sweep {settings.sweepSeconds:0.00}s).");
        }

        /// <summary>
        /// Re-read on every access so that the caption follows the current flag.
        /// </summary>
        static string FastCaption => StoryProgress.DevFastAbilities
            ? "Fast abilities: ON"
            : "Fast abilities: off";

        /// <summary>Test runs make the character's abilities arrive quickly
        /// so they can be evaluated. Toggle-able, dev saves only.</summary>
        public void ToggleFast()
        {
            // Outside dev mode the click does nothing at all, not even a message.
            if (!ElteRel.Progression.DevMode.IsActive)
            {
                return;
            }
            StoryProgress.DevFastAbilities = !StoryProgress.DevFastAbilities;
            // The caption lives in a child Text, so it is updated in place rather than rebuilding
            // the button.
            var text = buttons["fast"].GetComponentInChildren<Text>();
            if (text)
            {
                text.text = FastCaption;
            }
            info.text = StoryProgress.DevFastAbilities
                ? "Test runs now bring the character's abilities round fast: "
                    + "Smoke Bomb and Anchor Drop every 2 turns, a kunai volley "
                    + "after every turn of yours (Levels with kunai), the pirate "
                    + "ship on every turn of yours (Levels 2-6). Real story "
                    + "matches are never affected."
                : "Test runs use the level's normal ability timing.";
        }

        void Pose(CharacterPose pose)
        {
            screen.Portrait.SetPose(pose, animate: true);
            info.text = $"Pose: {pose} → Resources/{character.PoseResource(pose)}.png";
        }

        void NextLine()
        {
            if (allLines.Count == 0)
            {
                return;
            }
            // Wraps back to the start after the last line; with 5 lines, index 4 moves to 0.
            lineIndex = (lineIndex + 1) % allLines.Count;
            var line = allLines[lineIndex];
            // A 3600-second duration keeps the line on screen until the next click replaces it.
            screen.Portrait.Say(line, 3600f);
            // The emote suffix is added only when the line's emote is not None.
            info.text = $"Line {lineIndex + 1}/{allLines.Count} · pose {line.pose}"
                + (line.emote != ElteRel.Fx.EmoteId.None ? $" · emote {line.emote}" : "");
        }

        void PreviewRewards()
        {
            var lines = new List<string>();
            foreach (var level in chapter.levels)
            {
                // An empty reward id gives a null item, so RewardText receives a null display
                // name.
                var item = string.IsNullOrEmpty(level.rewardItemId)
                    ? null
                    : Progression.ItemCatalog.Current.Item(level.rewardItemId);
                lines.Add($"L{level.number} {level.title}: "
                    + level.RewardText(item?.displayName)
                    + (StoryProgress.IsCleared(level.id) ? " (collected in this save)" : ""));
            }
            info.text = "First-win rewards (preview only, nothing granted):\n"
                + string.Join("\n", lines);
        }

        void TryAbility()
        {
            var cue = ElteRel.Progression.ItemCatalog.Current.Cue(character.signatureCueId);
            // Needs both the signature cue and the menu, because Practice is started through the
            // menu. Otherwise nothing happens.
            if (cue == null || !menu)
            {
                return;
            }
            // The cue is chosen before the screen closes and Practice starts, so Practice starts
            // with it.
            ElteRel.Progression.PracticeLocker.Choose(cue);
            screen.Close();
            menu.PlayPractice();
        }

        void UnlockCue()
        {
            var cue = ElteRel.Progression.ItemCatalog.Current.Cue(character.signatureCueId);
            // Unlocking requires dev mode as well as a known cue.
            if (cue == null || !ElteRel.Progression.DevMode.IsActive)
            {
                return;
            }
            ElteRel.Progression.PlayerDataService.Mutate(data =>
            {
                // Both adds are guarded, so repeated clicks leave no duplicate ids.
                if (!data.ownedCues.Contains(cue.id))
                {
                    data.ownedCues.Add(cue.id);
                }
                if (!string.IsNullOrEmpty(cue.abilityId)
                    && !data.unlockedAbilities.Contains(cue.abilityId))
                {
                    data.unlockedAbilities.Add(cue.abilityId);
                }
                return true;
            });
            info.text = cue.displayName
                + " unlocked in the developer save (Shop → Reset dev inventory undoes it).";
            // Without a menu the unlock still happens, but no Shop is opened. PreviewCue runs only
            // if a Shop exists after OpenShop.
            if (menu)
            {
                screen.Close();
                menu.OpenShop();
                if (menu.Shop)
                {
                    menu.Shop.PreviewCue(cue.id);
                }
            }
        }

        void OnDestroy()
        {
            // The overlay is parented under the screen rather than this component, so it is
            // destroyed explicitly here.
            if (duel)
            {
                Destroy(duel.gameObject);
            }
        }
    }
}
