/*
 * Shows afterword lines for cleared levels over the current screen, one line per click, on its own
 * sorting canvas. Create builds the hidden overlay, and OpenPending fills a queue from
 * StoryProgress, marks those afterwords seen, shows the overlay and calls NextLine. NextLine
 * dequeues one line, rebuilds the portrait only when the speaking mentor changes, and updates the
 * heading and button caption. The Next button, the Skip button and Escape all lead to Close, which
 * empties the queue and hides the overlay.
 */
using System.Collections.Generic;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// The story's afterword scene, back at the Hall: each cleared level adds
    /// its afterword lines to the queue, a character portrait speaks them in
    /// turn, and the scene closes when the queue is empty. The card is fitted
    /// to the screen.
    /// </summary>
    public class StoryAfterword : MonoBehaviour
    {
        /// <summary>
        /// False before Build or once root has been destroyed.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        public CharacterPortrait Portrait { get; private set; }
        public Button NextButton { get; private set; }
        public Button SkipButton { get; private set; }
        public Text Heading { get; private set; }
        public string Line => Portrait ? Portrait.Line : "";
        /// <summary>
        /// Lines shown since creation; never reset.
        /// </summary>
        public int Shown { get; private set; }

        RectTransform root, card;
        readonly Queue<(StoryLevel level, StoryCharacter mentor, StoryCharacter source,
                        DialogueLine line)> queue = new();
        /// <summary>
        /// The mentor whose portrait is on screen, so consecutive lines from the same mentor reuse
        /// it.
        /// </summary>
        StoryCharacter showing;

        public static StoryAfterword Create(Transform canvas)
        {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("StoryAfterword", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch((RectTransform)go.transform);
            var c = go.AddComponent<Canvas>();
            // Its own canvas with sorting order 26 draws it above canvases with a lower order.
            c.overrideSorting = true;
            c.sortingOrder = 26;
            go.AddComponent<GraphicRaycaster>();
            var sc = go.AddComponent<StoryAfterword>();
            sc.Build();
            sc.root.gameObject.SetActive(false);
            return sc;
        }

        /// <summary>Queues the afterword lines of every unseen cleared level,
        /// marks them seen and opens. Returns false when there's nothing new
        /// to hear.</summary>
        public bool OpenPending()
        {
            var pending = StoryProgress.PendingAfterwords();
            // With nothing pending, the queue and visibility stay untouched.
            if (pending.Count == 0) return false;
            queue.Clear();
            foreach (var (chapter, level, mentor) in pending)
            {
                // The chapter's character names the level in the heading and may be null, in which
                // case the heading falls back to "STORY".
                var source = StoryCatalog.Current.Character(chapter.characterId);
                foreach (var line in level.afterword)
                    queue.Enqueue((level, mentor, source, line));
                // Marked seen as soon as it is queued, so skipping or closing still counts it as
                // heard.
                StoryProgress.MarkSeen(StoryProgress.AfterwordKey(level));
            }
            root.gameObject.SetActive(true);
            NextLine();
            return true;
        }

        /// <summary>Show the queue's next line, switching the face on screen
        /// when it goes to another character. Empty queue closes the scene.</summary>
        public void NextLine()
        {
            if (queue.Count == 0) { Close(); return; }
            var (level, mentor, source, line) = queue.Dequeue();
            // A new portrait is built only when the mentor changes. Lines from two levels with the
            // same mentor keep one portrait.
            if (showing != mentor)
            {
                if (Portrait) Destroy(Portrait.gameObject);
                // The portrait is anchored to the card's right side, with its speech bubble placed
                // to its left through negative offsets.
                Portrait = CharacterPortrait.Create(card, mentor,
                    caption: mentor.displayName.ToUpperInvariant(),
                    subtitle: mentor.title);
                Portrait.Crop(mentor.portraitCrop);
                UiKit.Anchor((RectTransform)Portrait.transform, new Vector2(1f, 0f), new Vector2(1f, 1f),
                             new Vector2(-330f, 40f), new Vector2(-40f, -70f));
                UiKit.Anchor(Portrait.Bubble, new Vector2(0f, 0.25f), new Vector2(0f, 0.9f),
                             new Vector2(-560f, 0f), new Vector2(-36f, 0f));
                Portrait.LineText.resizeTextMaxSize = 26;
                Portrait.LineText.resizeTextMinSize = 15;
                showing = mentor;
            }
            Heading.text = string.Format("BACK AT THE HALL  ·  AFTER {0} LEVEL {1}",
                (source?.displayName ?? "STORY").ToUpperInvariant(), level.number);
            Portrait.Say(line, 3600f);
            Shown++;
            // The last line shows "Done". Pressing it calls NextLine again, which finds the queue
            // empty and closes.
            UiKit.SetCaption(NextButton, queue.Count == 0 ? "Done" : "Next ▶");
        }

        public void Close()
        {
            // Portrait and showing are kept, so reopening with the same mentor reuses the
            // portrait.
            queue.Clear();
            if (root) root.gameObject.SetActive(false);
        }

        void Update()
        {
            if (IsOpen && ElteRel.Input.PointerInput.EscapePressedThisFrame())
                Close();
        }

        void Build()
        {
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.80f));
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var cardPanel = UiKit.CardPanel("Card", root);
            card = cardPanel.rectTransform;
            UiKit.FitToScreen(card, 20f);
            // A 1120×520 card centred on the overlay.
            UiKit.Anchor(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                         new Vector2(-560f, -260f), new Vector2(560f, 260f));

            Heading = UiKit.Label("Heading", card, "", 18, TextAnchor.UpperLeft,
                                  UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(Heading.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                         new Vector2(40f, -60f), new Vector2(-40f, -26f));

            // Next advances through NextLine, and Skip closes at once, dropping the remaining
            // lines.
            NextButton = UiKit.Button("Next", card, "Next ▶", () => NextLine(),
                UiKit.ButtonStyle.Primary, 24, 64f);
            UiKit.Anchor((RectTransform)NextButton.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                         new Vector2(40f, 36f), new Vector2(300f, 100f));
            SkipButton = UiKit.Button("Skip", card, "Skip", () => Close(),
                UiKit.ButtonStyle.Ghost, 22, 64f);
            UiKit.Anchor((RectTransform)SkipButton.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                         new Vector2(320f, 36f), new Vector2(480f, 100f));
        }
    }
}
