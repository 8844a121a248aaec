/*
 * Runs the story-mode opponent during a pool match. TryCreate builds a stretched UI host holding
 * the character portrait, plus a duel badge when a duel layer exists, from the level currently
 * being played. Start hooks game, ability and board-event notifications, and each handler turns
 * its event into a dialogue cue through React. Lines either go straight to the portrait or wait in
 * a queue that Update drains while the portrait is silent; priority cues, new racks and game over
 * clear that queue. GameOver records or previews the level result and gives the overlay a results
 * text and an optional next-level action, while LateUpdate shortens the power meter once and
 * refits the portrait into the gap between the spin control and the meter.
 */
using ElteRel.Game;
using ElteRel.Game.Abilities;
using ElteRel.Game.Stage;
using ElteRel.Progression;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// Story mode's in-match character: shows the opponent's portrait, speaks lines for match
    /// events and shots, and reports the level's result when the match ends.
    /// </summary>
    public class StoryMatchDirector : MonoBehaviour
    {
        /// <summary>How tall a story match's power meter may be.</summary>
        public const float PowerMeterStoryHeight = 230f;

        /// <summary>
        /// Uniform scale that ShortenPowerMeter applies to the spin control a single time.
        /// </summary>
        public const float SpinStoryScale = 1.12f;

        /// <summary>
        /// Seat indices: seat 0 is compared with the shot's player and the winner, and seat 1 with
        /// the owner of abilities and board effects.
        /// </summary>
        private const int PlayerSeat = 0;
        private const int CharacterSeat = 1;

        private PoolGameManager game;
        private MatchOverlay overlay;
        private MatchAbilities abilities;
        private DialoguePicker picker;
        /// <summary>
        /// Lines waiting for the portrait to fall silent; Update speaks one per idle frame, and
        /// OnRack, GameOver and priority reactions clear it.
        /// </summary>
        private readonly System.Collections.Generic.Queue<DialogueLine> queue =
            new System.Collections.Generic.Queue<DialogueLine>();
        /// <summary>
        /// Set once the meter has been resized, so later LateUpdates skip the scene search and the
        /// rescale.
        /// </summary>
        private bool powerShortened;
        /// <summary>
        /// Box used by the last Layout; an identical box means nothing is recomputed.
        /// </summary>
        private Rect laidOut;
        /// <summary>
        /// Shot count at which the thinking remark was last tried; starting at -1 makes the first
        /// check differ from any real count.
        /// </summary>
        private int thoughtOnShot = -1;
        /// <summary>
        /// Shot count of the last insurance-payout remark, which limits that remark to once per
        /// shot.
        /// </summary>
        private int savedShot = -1;

        public StoryChapter Chapter { get; private set; }
        public StoryLevel Level { get; private set; }
        public StoryCharacter Character { get; private set; }
        public CharacterPortrait Portrait { get; private set; }
        /// <summary>
        /// Null until the match ends; a Dev Test win stores an all-empty reward instead of a real
        /// one.
        /// </summary>
        public StoryReward? LastReward { get; private set; }
        /// <summary>Remarks spoken this match.</summary>
        public int Remarks { get; private set; }
        /// <summary>The cue behind the most recent line, whether it reached the screen or not.</summary>
        public DialogueCue? LastCue { get; private set; }
        /// <summary>The duel layer, when one was created for this level.</summary>
        public StoryDuelDirector Duel { get; private set; }
        /// <summary>The duel's status chip on the portrait, when there is a duel.</summary>
        public Text DuelBadge { get; private set; }
        /// <summary>
        /// Taken from StoryProgress at creation; it adds " · TEST" to the caption and makes a win
        /// preview its reward instead of saving it.
        /// </summary>
        public bool DevTest { get; private set; }

        /// <summary>
        /// Returns null when there is no game, no chapter or level being played, or the chapter's
        /// character is missing from the catalog. All fields are filled right after AddComponent,
        /// before Unity calls Start, so Start can subscribe through the game.
        /// </summary>
        public static StoryMatchDirector TryCreate(RectTransform root, PoolGameManager game, MatchOverlay overlay)
        {
            var (chapter, level) = StoryProgress.Playing;
            if (!game || chapter == null || level == null)
            {
                return null;
            }
            var character = StoryCatalog.Current.Character(chapter.characterId);
            if (character == null)
            {
                return null;
            }

            // The host sits on the UI layer, and SetParent with false keeps its local layout
            // values relative to root.
            var host = new GameObject("StoryMatchDirector", typeof(RectTransform));
            host.layer = LayerMask.NameToLayer("UI");
            host.transform.SetParent(root, false);
            UiKit.Stretch(host.transform as RectTransform);
            var director = host.AddComponent<StoryMatchDirector>();
            director.Chapter = chapter;
            director.Level = level;
            director.Character = character;
            director.game = game;
            director.overlay = overlay;
            // The picker reads unscaled time, so its clock keeps running when Time.timeScale
            // changes.
            director.picker = new DialoguePicker(character, () => Time.unscaledTime);
            director.DevTest = StoryProgress.IsDevTest;
            // The caption reads like "NAME · LV 3", with " · TEST" added in Dev Test.
            director.Portrait = CharacterPortrait.Create(
                host.transform, character, faceLeft: true,
                caption: character.displayName.ToUpperInvariant() + $" · LV {level.number}"
                    + (director.DevTest ? " · TEST" : ""));
            director.Portrait.Crop(character.portraitCrop);
            // Create may return null; the badge is built only when a duel object exists.
            director.Duel = StoryDuelDirector.Create(director, game, level);
            if (director.Duel)
            {
                director.BuildDuelBadge();
            }
            return director;
        }

        /// <summary>
        /// The chip spans 8%–92% of the portrait's width and sits 34 to 56 units above its bottom
        /// edge, 22 units tall. Neither the chip nor its label takes raycasts, so clicks pass
        /// through, and the label best-fits between sizes 8 and 13.
        /// </summary>
        private void BuildDuelBadge()
        {
            var chip = UiKit.Panel("DuelBadge", Portrait.transform,
                new Color(0.12f, 0.07f, 0.03f, 0.92f), radius: 8);
            chip.raycastTarget = false;
            var rect = chip.rectTransform;
            rect.anchorMin = new Vector2(0.08f, 0f);
            rect.anchorMax = new Vector2(0.92f, 0f);
            rect.offsetMin = new Vector2(0f, 34f);
            rect.offsetMax = new Vector2(0f, 56f);
            chip.gameObject.AddComponent<Outline>().effectColor = new Color(0.86f, 0.64f, 0.3f, 0.8f);
            DuelBadge = UiKit.Label("Text", chip.transform, "", 13, TextAnchor.MiddleCenter,
                UiKit.Cream, FontStyle.Bold);
            DuelBadge.raycastTarget = false;
            DuelBadge.resizeTextForBestFit = true;
            DuelBadge.resizeTextMinSize = 8;
            DuelBadge.resizeTextMaxSize = 13;
            UiKit.Stretch(DuelBadge.rectTransform, 2f);
        }

        /// <summary>Sets the duel chip's words; a ready chip pulses gold.</summary>
        public void SetDuelBadge(string text, bool ready)
        {
            if (!DuelBadge)
            {
                return;
            }
            DuelBadge.text = text;
            // A ready chip's pulse swings between 0.5 and 1.0, so its green runs from about 0.51
            // to 0.92. The colour only animates if the caller keeps calling this every frame.
            float pulse = ready ? 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f) : 1f;
            DuelBadge.color = ready ? new Color(1f, 0.82f * pulse + 0.1f, 0.4f) : UiKit.Cream;
        }

        private void Start()
        {
            // The abilities component is optional; without it, the three ability subscriptions are
            // skipped.
            abilities = game ? game.GetComponent<MatchAbilities>() : null;
            if (game)
            {
                game.ShotCompleted += OnShot;
                game.RackReset += OnRack;
            }
            if (abilities)
            {
                abilities.Notified += OnAbility;
                abilities.SmokeStarted += OnSmoke;
                abilities.AnchorLanded += OnAnchor;
            }
            // These events are static and fire for every match, so each handler checks that the
            // sender belongs to this game.
            KunaiInterceptor.Thrown += OnKunai;
            PirateShipEvent.Arrived += OnShipArrived;
            PirateShipEvent.Cleared += OnShipCleared;
            PirateShipEvent.Escaped += OnShipEscaped;
            GoldenInsurance.Insured += OnInsured;
            GoldenInsurance.Saved += OnInsuranceSaved;
            // Queues the introduction and greeting for the first rack.
            OnRack();
        }

        /// <summary>
        /// Looked up on each access; it is null when the portrait has no parrot, and the ?. calls
        /// then do nothing.
        /// </summary>
        private ParrotCompanion Parrot => Portrait ? Portrait.GetComponent<ParrotCompanion>() : null;

        private void OnAnchor(AnchorDrop a)
        {
            // Reacts only to an anchor dropped by the character's seat.
            if (a == null || a.Owner != CharacterSeat)
            {
                return;
            }
            React(DialogueCue.CharacterAnchorDrop, priority: true);
            Parrot?.React("Anchor's down!", 2);
        }

        private bool Ours(PirateShipEvent ship)
        {
            return ship && ship.game == game;
        }

        private void OnShipArrived(PirateShipEvent ship)
        {
            // Arrival speaks only for challenge ships, but clear and escape speak for any ship of
            // this game.
            if (!Ours(ship) || !ship.Settings.challenge)
            {
                return;
            }
            React(DialogueCue.ShipEventStarts, priority: true);
            Parrot?.React("Ship ahoy!", 2);
        }

        private void OnShipCleared(PirateShipEvent ship)
        {
            if (!Ours(ship))
            {
                return;
            }
            React(DialogueCue.ShipChallengeCleared, priority: true);
            Parrot?.React("Rrrawk! Bravo!", 4);
        }

        private void OnShipEscaped(PirateShipEvent ship)
        {
            if (!Ours(ship))
            {
                return;
            }
            React(DialogueCue.ShipChallengeFailed);
        }

        private void OnSmoke(SmokeCloud s)
        {
            if (s == null || s.Owner != CharacterSeat)
            {
                return;
            }
            Portrait.Throw();
            React(DialogueCue.CharacterSmokeBomb, priority: true);
        }

        private void OnKunai(KunaiInterceptor volley)
        {
            if (!volley || volley.game != game)
            {
                return;
            }
            Portrait.Throw();
            React(DialogueCue.CharacterKunai);
        }

        private void OnDestroy()
        {
            if (game)
            {
                game.ShotCompleted -= OnShot;
                game.RackReset -= OnRack;
            }
            if (abilities)
            {
                abilities.Notified -= OnAbility;
                abilities.SmokeStarted -= OnSmoke;
                abilities.AnchorLanded -= OnAnchor;
            }
            KunaiInterceptor.Thrown -= OnKunai;
            PirateShipEvent.Arrived -= OnShipArrived;
            PirateShipEvent.Cleared -= OnShipCleared;
            PirateShipEvent.Escaped -= OnShipEscaped;
            GoldenInsurance.Insured -= OnInsured;
            GoldenInsurance.Saved -= OnInsuranceSaved;
        }

        private void OnInsured(GoldenInsurance g)
        {
            if (!g || g.game != game)
            {
                return;
            }
            React(DialogueCue.CharacterInsurance, priority: true);
        }

        private void OnInsuranceSaved(GoldenInsurance g)
        {
            // The guard gives at most one payout remark per shot, even if several payouts are
            // reported during that shot.
            if (!g || g.game != game || savedShot == game.ShotCount)
            {
                return;
            }
            savedShot = game.ShotCount;
            React(DialogueCue.InsurancePaidOut);
        }

        /// <summary>
        /// A new rack drops pending lines. The level introduction is queued only while nothing has
        /// been spoken yet (Remarks is 0), so later racks get only the greeting.
        /// </summary>
        private void OnRack()
        {
            queue.Clear();
            if (Remarks == 0)
            {
                foreach (var line in Level.introduction)
                {
                    queue.Enqueue(line);
                }
            }
            // The greeting is picked with priority but queued instead of spoken, so it plays after
            // any introduction lines.
            if (picker.TryPick(DialogueCue.MatchStart, priority: true, out var greeting))
            {
                queue.Enqueue(greeting);
            }
        }

        /// <summary>Say the active character's remark for a cue, when the picker offers one.</summary>
        public bool React(DialogueCue cue, bool priority = false)
        {
            // When the picker declines, nothing is spoken, the queue is untouched, and LastCue
            // keeps its old value.
            if (!picker.TryPick(cue, priority, out var line))
            {
                return false;
            }
            LastCue = cue;
            // Both kinds of line are spoken at once; only a priority line also discards queued
            // lines, whereas after a normal line the queue resumes once it ends.
            if (priority)
            {
                queue.Clear();
            }
            Speak(line);
            return true;
        }

        private void Speak(DialogueLine line)
        {
            // Lines longer than 40 characters stay up 0.03 s longer per extra character, with at
            // most 80 extra counted. For example, 100 characters add 1.8 s, and 150 or more add
            // 2.4 s. A null text adds nothing.
            var seconds = Character.remarkSeconds + Mathf.Clamp((line.text?.Length ?? 0) - 40, 0, 80) * 0.03f;
            Portrait.Say(line, seconds);
            // Remarks counts every line shown, including queued ones, and OnRack relies on it.
            picker.MarkSpoken();
            Remarks++;
            // Emotes play only for lines that carry one and when the overlay has its effects
            // component.
            if (line.emote != ElteRel.Fx.EmoteId.None && overlay && overlay.Fx)
            {
                overlay.Fx.PlayCharacterEmote(line.emote, 1);
            }
        }

        /// <summary>
        /// Which cue a settled shot earns, or none. Only what the player can see happened: balls that
        /// left the table are always visible, and a ball in hand states at once that someone fouled.
        /// </summary>
        public static DialogueCue? Classify(ShotRecord rec, ShotOutcome outcome, bool byPlayer)
        {
            // The cue ball (ball 0) never counts as potted; cushionCarom turns true if any potted
            // object ball had touched a cushion.
            int potted = 0;
            bool cushionCarom = false;
            foreach (var p in rec.Pocketed)
            {
                if (p.Ball == 0)
                {
                    continue;
                }
                potted++;
                if (rec.BallsThatHitCushion.Contains(p.Ball))
                {
                    cushionCarom = true;
                }
            }
            // Foul means a scratch, no ball contacted (FirstContactBall below 0), or ball in hand
            // awarded.
            bool foul = rec.CueBallPocketed || rec.FirstContactBall < 0 || outcome.BallInHand;

            // For the player, checks run in order, so the first match wins. Potting two balls
            // while also scratching still gives PlayerScratch.
            if (byPlayer)
            {
                if (rec.CueBallPocketed)
                {
                    return DialogueCue.PlayerScratch;
                }
                if (rec.FirstContactBall < 0)
                {
                    return DialogueCue.PlayerMissedEverything;
                }
                if (outcome.BallInHand)
                {
                    return DialogueCue.PlayerFoul;
                }
                // Two or more balls, or one ball after a cushion, makes a great shot.
                if (potted >= 2 || (potted == 1 && cushionCarom))
                {
                    return DialogueCue.PlayerGreatShot;
                }
                if (potted == 1)
                {
                    return DialogueCue.PlayerPot;
                }
                return DialogueCue.PlayerMissed;
            }

            // The character's fouls all map to one cue, and a character shot that pots nothing
            // returns null, so its plain misses stay silent. One ball potted off a cushion gives
            // CharacterGreatShot.
            if (foul)
            {
                return DialogueCue.CharacterMistake;
            }
            if (potted >= 2 || (potted == 1 && cushionCarom))
            {
                return DialogueCue.CharacterGreatShot;
            }
            return potted == 1 ? DialogueCue.CharacterPot : (DialogueCue?)null;
        }

        private void OnShot(ShotRecord rec, ShotOutcome outcome)
        {
            // A shot that ends the game goes only to GameOver, and break shots earn no remark.
            if (outcome.GameOver)
            {
                GameOver(outcome.Winner);
                return;
            }
            if (rec.IsBreak)
            {
                return;
            }

            bool byPlayer = rec.Shot.Player == PlayerSeat;
            var cue = Classify(rec, outcome, byPlayer);
            if (cue != null)
            {
                React(cue.Value);
            }
            // The parrot echoes great shots and scratches.
            if (cue == DialogueCue.PlayerGreatShot)
            {
                Parrot?.React("Squawk! Nice!", 3);
            }
            else if (cue == DialogueCue.CharacterGreatShot)
            {
                Parrot?.React("Pieces of eight!", 3);
            }
            else if (cue == DialogueCue.PlayerScratch)
            {
                Parrot?.React("Splash!", 1);
            }
        }

        private void OnAbility(AbilityEvent e)
        {
            switch (e.Kind)
            {
                // Only events for the character's seat are handled; a blocked shot interrupts with
                // priority.
                case AbilityEventKind.Blocked when e.Player == CharacterSeat:
                    React(DialogueCue.ShieldBlocked, priority: true);
                    break;
                case AbilityEventKind.ShieldRaised when e.Player == CharacterSeat:
                    React(DialogueCue.CharacterShield);
                    break;
                // Smoke bombs and anchor drops are left out here because OnSmoke and OnAnchor
                // already voice them. An event with no ability still counts.
                case AbilityEventKind.Armed when e.Player == CharacterSeat
                    && (e.Ability == null || (e.Ability.board != Progression.BoardEffect.SmokeBomb
                    && e.Ability.board != Progression.BoardEffect.AnchorDrop)):
                case AbilityEventKind.Broken when e.Player == CharacterSeat:
                case AbilityEventKind.Cursed when e.Player == CharacterSeat:
                    React(DialogueCue.CharacterAbility);
                    break;
            }
        }

        private void GameOver(int winner)
        {
            // Pending lines are cleared and the win or loss line interrupts. The victory and
            // finale lines queued next play after it.
            bool playerWon = winner == PlayerSeat;
            queue.Clear();
            React(playerWon ? DialogueCue.PlayerWins : DialogueCue.CharacterWins, priority: true);
            string text;
            System.Action next = null;
            // A Dev Test win is never saved.
            if (playerWon && DevTest)
            {
                // The reward a real win would give is only previewed, for the results text.
                var would = StoryProgress.PreviewReward(Chapter, Level);
                LastReward = new StoryReward(false, 0, 0, null, null, false, null);
                foreach (var line in Level.victory)
                {
                    queue.Enqueue(line);
                }
                var itemName = string.IsNullOrEmpty(would.ItemId)
                    ? null : ItemCatalog.Current.Item(would.ItemId)?.displayName;
                text = $"<color=#FF8A7A>DEV TEST</color> · Level {Level.number} won. Nothing saved."
                    + $"  <size=16><color=#C9C2A8>A real first win gives: {Level.RewardText(itemName)}</color></size>";
                var levels = Chapter.levels;
                // The next level is the following entry in the chapter's list; a level that is
                // missing or last gives no next action. Unlike a real win, this path does not
                // check that the next level is unlocked.
                int testIndex = levels.IndexOf(Level);
                StoryLevel testNext = testIndex >= 0 && testIndex + 1 < levels.Count
                    ? levels[testIndex + 1] : null;
                if (testNext != null)
                {
                    var chapter = Chapter;
                    next = () => StoryProgress.PlayForTest(chapter, testNext);
                }
            }
            else if (playerWon)
            {
                // Complete records the win and returns the reward. FirstTime picks between the
                // reward text and the already-collected text, and ChapterComplete adds the chapter
                // finale after the victory lines.
                var reward = StoryProgress.Complete(Chapter, Level);
                LastReward = reward;
                foreach (var line in Level.victory)
                {
                    queue.Enqueue(line);
                }
                if (reward.ChapterComplete)
                {
                    foreach (var line in Chapter.finale)
                    {
                        queue.Enqueue(line);
                    }
                }
                var itemName = string.IsNullOrEmpty(reward.ItemId)
                    ? null : ItemCatalog.Current.Item(reward.ItemId)?.displayName;
                text = reward.FirstTime
                    ? $"Level {Level.number} cleared!  +{Level.RewardText(itemName)}"
                        + (reward.Unlocked != null ? $"  ·  Level {reward.Unlocked.number} unlocked" : "")
                        + (reward.PfpPack != null
                            ? $"  ·  <color=#F2C46B>{Character.displayName} profile pictures unlocked!</color> <size=15>(Profile → choose one)</size>"
                            : "")
                    : $"Level {Level.number} cleared again.  <size=16><color=#C9C2A8>Its reward was already collected.</color></size>";
                var levels = Chapter.levels;
                int index = levels.IndexOf(Level);
                var after = index >= 0 && index + 1 < levels.Count ? levels[index + 1] : null;
                // A next-level action is offered only when that level is unlocked after this
                // result.
                if (after != null && StoryProgress.IsUnlocked(Chapter, after))
                {
                    var chapter = Chapter;
                    next = () => StoryProgress.Play(chapter, after);
                }
            }
            else
            {
                text = $"{Character.displayName} wins this one.  <size=16><color=#C9C2A8>Play Again to"
                    + $" retry Level {Level.number}.</color></size>";
            }
            // Without an overlay or results panel, the text and next action are dropped; for a
            // loss, next stays null.
            if (overlay && overlay.Results)
            {
                overlay.Results.SetStory(text, next);
            }
        }

        private void Update()
        {
            if (!game || !Portrait)
            {
                return;
            }
            // Queued lines take precedence, and the early return delays the thinking check and the
            // pose change until a later frame.
            if (!Portrait.Speaking && queue.Count > 0)
            {
                Speak(queue.Dequeue());
                return;
            }
            // The character thinks while the game is in its aiming state on a non-human turn, and
            // the remark is tried at most once per shot count.
            bool thinking = game.State == GameState.Aiming && !game.IsHumanTurn;
            if (thinking && thoughtOnShot != game.ShotCount)
            {
                thoughtOnShot = game.ShotCount;
                React(DialogueCue.CharacterThinking);
            }
            // The pose changes only between lines, so a speaking pose is never overridden.
            if (!Portrait.Speaking)
            {
                var pose = thinking ? CharacterPose.Thinking : CharacterPose.Casual;
                if (Portrait.Pose != pose)
                {
                    Portrait.SetPose(pose);
                }
            }
        }

        private void LateUpdate()
        {
            // The meter is shortened before Layout measures it, so the first layout already uses
            // the shorter meter.
            ShortenPowerMeter();
            Layout();
        }

        private void ShortenPowerMeter()
        {
            if (powerShortened)
            {
                return;
            }
            var hud = FindAnyObjectByType<PoolHud>();
            if (!hud || !hud.Power)
            {
                return;
            }
            var rect = hud.Power.transform as RectTransform;
            // Sets the bottom offset 230 units below the top edge; with equal vertical anchors,
            // the meter is 230 tall and keeps its top in place.
            rect.offsetMin = new Vector2(rect.offsetMin.x, rect.offsetMax.y - PowerMeterStoryHeight);
            if (overlay && overlay.Spin)
            {
                overlay.Spin.transform.localScale = Vector3.one * SpinStoryScale;
            }
            powerShortened = true;
        }

        /// <summary>Bounds of a control's visible graphics in the given space.</summary>
        private static bool Covers(Component control, RectTransform space, out Rect area)
        {
            // Graphics that are disabled or nearly transparent (alpha at or below 0.01) are
            // ignored, as is an inactive control. The result is the union of the remaining
            // corners, converted into space, and false means nothing visible was found.
            area = default;
            if (!control || !control.gameObject.activeInHierarchy)
            {
                return false;
            }
            bool any = false;
            var corners = new Vector3[4];
            float l = float.MaxValue, b = float.MaxValue, r = float.MinValue, t = float.MinValue;
            foreach (var graphic in control.GetComponentsInChildren<UnityEngine.UI.Graphic>())
            {
                if (!graphic.enabled || graphic.color.a <= 0.01f)
                {
                    continue;
                }
                graphic.rectTransform.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    var p = space.InverseTransformPoint(c);
                    l = Mathf.Min(l, p.x);
                    b = Mathf.Min(b, p.y);
                    r = Mathf.Max(r, p.x);
                    t = Mathf.Max(t, p.y);
                    any = true;
                }
            }
            if (any)
            {
                area = Rect.MinMaxRect(l, b, r, t);
            }
            return any;
        }

        /// <summary>
        /// Fit the portrait and its speech bubble into the gap between the spin control and the
        /// power meter, measured from those controls' drawn bounds and redone only when the gap changes.
        /// </summary>
        private void Layout()
        {
            var root = transform as RectTransform;
            var hud = FindAnyObjectByType<PoolHud>();
            // Layout waits until both the power meter and the spin control show something visible.
            if (!hud || !overlay || !Covers(hud.Power, root, out var legend)
                    || !Covers(overlay.Spin, root, out var spinArea))
            {
                return;
            }
            const float gap = 10f;
            // The width both controls share; the spin control's own when that is too narrow.
            float left = Mathf.Max(legend.xMin, spinArea.xMin);
            float right = Mathf.Min(legend.xMax, spinArea.xMax);
            // For example, a meter at x 20–120 and a spin control at 100–220 share only 20 units,
            // so the box takes the spin control's 100–220.
            if (right - left < 60f)
            {
                left = spinArea.xMin;
                right = spinArea.xMax;
            }
            // The box runs from 10 units above the spin control's top to 10 units below the
            // meter's bottom. Its height can come out small or negative, which is why the height
            // is floored at 80.
            var box = Rect.MinMaxRect(left, spinArea.yMax + gap, right, legend.yMin - gap);
            if (box == laidOut)
            {
                return;
            }
            laidOut = box;
            float height = Mathf.Max(80f, box.height);
            // The bubble takes 32% of the height, clamped to 56–120. For a height of 300, the
            // bubble is 96 tall and the portrait is 300 − 96 − BubbleGap − 4, narrowed to 0.95 of
            // that plus 20 but never wider than the box.
            float bubbleHeight = Mathf.Clamp(height * 0.32f, 56f, 120f);
            float portraitHeight = Mathf.Max(60f, height - bubbleHeight - Portrait.BubbleGap - 4f);
            float portraitWidth = Mathf.Min(box.width, portraitHeight * 0.95f + 20f);
            var rect = Portrait.transform as RectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(portraitWidth, portraitHeight);
            var center = root.rect.center;
            // The anchor is the root's centre, so positions are offsets from the centre. The
            // bottom-centre pivot seats the portrait on the box's bottom edge, centred
            // horizontally.
            rect.anchoredPosition = new Vector2(box.center.x - center.x, box.yMin - center.y);
            // The bubble extends past the portrait by half the leftover width on each side, so it
            // spans the whole box. A 200-wide box and a 140-wide portrait give 30 on each side.
            float spill = (box.width - portraitWidth) * 0.5f;
            Portrait.Bubble.offsetMin = new Vector2(-spill, Portrait.Bubble.offsetMin.y);
            Portrait.Bubble.offsetMax = new Vector2(spill, Portrait.Bubble.offsetMax.y);
            Portrait.SetBubbleHeight(bubbleHeight);
        }
    }
}
