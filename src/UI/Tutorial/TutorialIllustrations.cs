/*
 * Draws the tutorial's pictures from UI pieces inside a RectTransform area, with every position
 * measured about the area's centre. Each public method lays out one picture from shared helpers:
 * Words makes a label and records its text with the overlay, Place centres a rect by position and
 * size, and Table or TableWithNotes draws a table and returns its cloth, whose centre is the
 * origin for balls. Animated pictures hand a tick to Animate, which adds a Driver to the area so
 * the tick runs each frame with unscaled seconds since drawing. AimScene and Finger create their
 * images once and repose them on every tick. PlacementDemo takes pointer input, converts spots to
 * corner-origin table coordinates for CueBallPlacement, and tells the overlay when a release lands
 * on an allowed spot.
 */
using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Game.Rules;
using ElteRel.Physics;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElteRel.UI.Tutorial
{
    /// <summary>
    /// The pictures in Mr Pool's panel for the Basics, Fouls and Abilities steps, drawn in code into
    /// the area the overlay hands a step (TutorialStep.Illustration), centred on it. Every word a
    /// picture shows is recorded with the overlay; the ball-in-hand demo tells the overlay when the
    /// player has put the ball down. The moving ones run on unscaled time and stop with the step,
    /// whose area the overlay clears.
    /// </summary>
    public static class TutorialIllustrations
    {
        /// <summary>
        /// Width in pixels of the wooden rail on each side. Tables subtract it from their size to
        /// get the cloth's half extents, and PlacementDemo lets a held ball be carried this far
        /// past the cloth's edge.
        /// </summary>
        const float Rail = 10f;

        /// <summary>
        /// Fixed colours for the wood, pockets, cue shaft, cue butt and guide. AimScene treats
        /// GuideColour's alpha as the guide's full opacity when it fades the scene.
        /// </summary>
        static readonly Color Wood = new Color(0.36f, 0.2f, 0.1f);
        static readonly Color PocketColour = new Color(0.02f, 0.02f, 0.02f);
        static readonly Color Shaft = new Color(0.88f, 0.72f, 0.46f);
        static readonly Color Butt = new Color(0.30f, 0.14f, 0.07f);
        static readonly Color GuideColour = new Color(1f, 1f, 1f, 0.75f);

        // ---------- The steps' pictures ----------

        /// <summary>The three kinds of ball: solids 1–7, stripes 9–15 and the 8.</summary>
        public static void Groups(RectTransform area, TutorialOverlay overlay)
        {
            // Each row pairs a caption with the ball numbers drawn to its right.
            var rows = new (string label, int[] balls)[]
            {
                ("SOLIDS  1–7", new[] { 1, 2, 3, 4, 5, 6, 7 }),
                ("STRIPES  9–15", new[] { 9, 10, 11, 12, 13, 14, 15 }),
                ("THE 8  ·  LAST", new[] { 8 }),
            };
            // labelWidth is the caption's column, step is the spacing between ball centres, and
            // size is both the ball diameter and the label height. The block is as wide as the
            // caption plus seven steps, so left centres it: -(170 + 294) / 2 = -232.
            const float labelWidth = 170f, step = 42f, size = 34f;
            float left = -(labelWidth + 7 * step) / 2f;
            float rowHeight = area.rect.height / rows.Length;
            for (int i = 0; i < rows.Length; i++)
            {
                // Row 0 sits one row above centre, row 1 at centre and row 2 one row below. For an
                // area 150 high the rows fall at +50, 0 and -50. This spacing assumes exactly
                // three rows.
                float y = (1 - i) * rowHeight;
                var label = Words(area, overlay, "Group", rows[i].label, 18, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold);
                Place(label, new Vector2(left + labelWidth / 2f, y), new Vector2(labelWidth, size));
                // Each ball is centred half a step into its slot, so the first one stands at left
                // + 170 + 21.
                for (int b = 0; b < rows[i].balls.Length; b++)
                    Ball(area, rows[i].balls[b], new Vector2(left + labelWidth + step * (b + 0.5f), y), size);
            }
        }

        /// <summary>A finger dragged away from the cue ball: the cue points from it through the
        /// ball and the guide runs ahead. The finger swings slowly to and fro.</summary>
        public static void Aim(RectTransform area, TutorialOverlay overlay)
        {
            // A null meter caption builds no meter, so the fill and percentage outputs are
            // discarded.
            var cloth = TableWithNotes(area, overlay, out var half, null, out _, out _,
                "1.  Touch the cue ball.", "2.  Drag away from it.", "3.  The guide shows where the balls will run.");
            // Ball and target positions are fractions of the cloth's half extents, measured from
            // the cloth's centre.
            float r = BallRadius(half);
            var cue = new Vector2(-0.4f * half.x, -0.3f * half.y);
            var target = new Vector2(0.45f * half.x, 0.35f * half.y);
            // The scene is created before the balls, and the finger after them. Later siblings
            // draw on top, so the cue and guide lie under the balls and the finger lies over
            // everything.
            var scene = new AimScene(cloth, r);
            Ball(cloth, 3, target, r * 2f);
            Ball(cloth, 0, cue, r * 2f);
            var finger = new Finger(cloth, "Drag");
            Vector2 toTarget = target - cue;
            Animate(area, t =>
            {
                // The aim swings up to ±14° either side of the line to the target. The period is
                // 2π / 1.1, about 5.7 s.
                var dir = Turn(toTarget.normalized, 14f * Mathf.Sin(t * 1.1f));
                // Reach is the distance minus one diameter, so the ghost ball just touches the
                // target ball. A gap of 5 keeps the cue tip 5 px behind the cue ball.
                scene.Pose(cue, dir, 5f, toTarget.magnitude - 2f * r);
                // The finger stands 0.42 half-widths behind the cue ball, opposite the aim, and
                // its drag line runs back to the ball.
                finger.Show(cue, cue - dir * (0.42f * half.x), 1f);
            });
        }

        /// <summary>The pull and the shot: the finger draws back and the power grows, it lifts,
        /// the cue strikes and the ball runs into the corner pocket. Round and round.</summary>
        public static void Power(RectTransform area, TutorialOverlay overlay)
        {
            var cloth = TableWithNotes(area, overlay, out var half, "POWER", out var fill, out var percent,
                "Further from the ball = a harder shot.", "Lift your finger to shoot.", "Slide back to the ball and lift to cancel.");

            float r = BallRadius(half);
            // Cue ball, object ball and the top right pocket stand in one line.
            var pocket = half;
            var target = new Vector2(0.3f * half.x, 0.25f * half.y);
            var dir = (pocket - target).normalized;
            // The cue ball stands 0.75 half-widths back along the same line. Contact is where its
            // centre will be when it touches the object ball, one diameter short of the target.
            var cue = target - dir * (0.75f * half.x);
            var contact = target - dir * (2f * r);
            // The finger's distance behind the cue ball grows from minPull to maxPull as the power
            // rises.
            float minPull = 0.13f * half.x, maxPull = 0.45f * half.x;

            var scene = new AimScene(cloth, r);
            var objectBall = Ball(cloth, 1, target, r * 2f);
            // A CanvasGroup lets the ball icon and its children fade together.
            var objectFade = objectBall.gameObject.AddComponent<CanvasGroup>();
            var cueBall = Ball(cloth, 0, cue, r * 2f);
            var finger = new Finger(cloth, "Pull");
            // The 3.6 s cycle runs as follows. Power rises over 0–1.3 s and holds until 1.6. The
            // cue strikes over 1.6–1.72 and the finger fades over 1.6–1.75. The cue is hidden from
            // 1.8. The cue ball rolls over 1.72–2.2 and the object ball runs to the pocket over
            // 2.2–2.8. The meter shows zero from 2.8 until the loop restarts.
            const float Loop = 3.6f;
            Animate(area, t =>
            {
                float u = Mathf.Repeat(t, Loop);
                // Ease is a smoothstep curve, so at u = 0.65 the power is 0.5 and the pull sits
                // midway between its limits.
                float power = Ease(Mathf.Clamp01(u / 1.3f));
                float pull = Mathf.Lerp(minPull, maxPull, power);
                // The cue draws back with the power, then strikes through in 0.12 s.
                float gap = u < 1.6f ? 4f + power * 26f : Mathf.Lerp(4f + 26f, 0f, Mathf.Clamp01((u - 1.6f) / 0.12f));
                // An alpha of 0 from 1.8 s hides the cue, guide and ghost while the balls run.
                scene.Pose(cue, dir, gap, (target - cue).magnitude - 2f * r, u < 1.8f ? 1f : 0f);
                finger.Show(cue, cue - dir * pull, 1f - Mathf.Clamp01((u - 1.6f) / 0.15f));

                // The cue ball's roll ends exactly at contact at 2.2 s, the moment the object ball
                // starts moving.
                float roll = EaseOut(Mathf.Clamp01((u - 1.72f) / 0.48f));
                cueBall.anchoredPosition = Vector2.Lerp(cue, contact, roll);
                float sink = Mathf.Clamp01((u - 2.2f) / 0.6f);
                objectBall.anchoredPosition = Vector2.Lerp(target, pocket, EaseOut(sink));
                // The object ball fades over the last 40% of its run, from u = 2.56 to 2.8. Before
                // 2.2 the sink is 0, so each loop starts with the ball back on its spot and fully
                // opaque.
                objectFade.alpha = u < 2.2f ? 1f : 1f - Mathf.Clamp01((sink - 0.6f) / 0.4f);

                // The meter reads zero once the ball has gone down.
                float shown = u < 2.8f ? power : 0f;
                // The fill is anchored at the track's left, so moving its right anchor to the
                // power fraction makes it cover that share of the track.
                fill.anchorMax = new Vector2(shown, 1f);
                percent.text = Mathf.RoundToInt(shown * 100f) + "%";
            });
        }

        /// <summary>The wooden aim wheel in the player's design, with a finger sliding across it
        /// and the cue on a table above turning with it.</summary>
        public static void AimWheel(RectTransform area, TutorialOverlay overlay)
        {
            var size = area.rect.size;
            // The table takes 55% of the area's height at a 2:1 shape. It sits flush with the top,
            // 4 px in.
            float tableHeight = size.y * 0.55f;
            var table = new Vector2(tableHeight * 2f, tableHeight);
            var cloth = Table(area, new Vector2(0f, size.y / 2f - tableHeight / 2f - 4f), table);
            // These are the cloth's half extents inside the rails, matching what Table draws.
            var half = table / 2f - new Vector2(Rail, Rail);
            float r = BallRadius(half);
            var cue = new Vector2(-0.35f * half.x, -0.2f * half.y);
            var target = new Vector2(0.5f * half.x, 0.3f * half.y);
            var scene = new AimScene(cloth, r);
            Ball(cloth, 5, target, r * 2f);
            Ball(cloth, 0, cue, r * 2f);

            // The wheel: the strip between its two nudge marks, as in the match.
            float wheelWidth = Mathf.Min(size.x * 0.6f, 420f);
            var box = UiKit.Panel("Wheel", area, new Color(0.09f, 0.06f, 0.045f, 0.98f), 10, false);
            Place(box, new Vector2(0f, -size.y / 2f + 88f), new Vector2(wheelWidth, 58f));
            var plank = box.gameObject.AddComponent<Outline>();
            plank.effectColor = new Color(UiTheme.Brass.r, UiTheme.Brass.g, UiTheme.Brass.b, 0.55f);
            plank.effectDistance = new Vector2(1.5f, -1.5f);
            // The roller is inset 30 px on each side, which leaves room for the nudge marks, and 6
            // px top and bottom.
            var roller = UiKit.Rect("Roller", box.transform).gameObject.AddComponent<RawImage>();
            roller.raycastTarget = false;
            UiKit.Anchor(roller.rectTransform, Vector2.zero, Vector2.one, new Vector2(30f, 6f), new Vector2(-30f, -6f));
            var skin = Shop.EquippedWheel();
            // With no equipped wheel the roller is a plain brown fill, and the per-frame uvRect
            // update further down is skipped.
            if (skin != null) roller.texture = AimWheelArt.Strip(skin);
            else roller.color = new Color(0.55f, 0.36f, 0.2f);
            // x is an anchor fraction, 0 for the left edge and 1 for the right. Each mark is 25 px
            // wide and stands 3 px in from its edge.
            foreach (var (caption, x) in new[] { ("‹", 0f), ("›", 1f) })
            {
                var nudge = UiKit.Label("Nudge", box.transform, caption, 26, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
                UiKit.Anchor(nudge.rectTransform, new Vector2(x, 0f), new Vector2(x, 1f),
                    new Vector2(x == 0f ? 3f : -28f, 0f), new Vector2(x == 0f ? 28f : -3f, 0f));
            }
            var note = Words(area, overlay, "Note",
                "Slide across the wheel: slowly for tiny turns, quickly to swing the cue round. ‹ › nudge it by 0.1°.",
                17, TextAnchor.MiddleCenter, UiKit.Muted);
            Place(note, new Vector2(0f, -size.y / 2f + 26f), new Vector2(size.x, 40f));

            // With no drag name the finger has no line, and passing null for from in Show skips it
            // as well.
            var finger = new Finger(box.rectTransform, null);
            // The finger's travel is capped at half the wheel less 50 px, which keeps it over the
            // strip.
            float reach = wheelWidth / 2f - 50f;
            Vector2 toTarget = target - cue;
            Animate(area, t =>
            {
                // The finger sweeps ±reach along the wheel with a 4 s period.
                float x = reach * Mathf.Sin(t * Mathf.PI * 2f / 4f);
                // Sliding the width of the strip rolls VisibleGrooves; every PeriodGrooves of roll
                // runs once through the strip's frames.
                float grooves = -x / (wheelWidth - 60f) * AimWheelArt.VisibleGrooves;
                // wheelWidth - 60 is the roller's width. Repeat wraps negative roll into [0, 1) as
                // well, and the modulo keeps a product that rounds up to Frames inside the range
                // of frames.
                int frame = Mathf.FloorToInt(Mathf.Repeat(grooves / AimWheelArt.PeriodGrooves, 1f) * AimWheelArt.Frames) % AimWheelArt.Frames;
                if (skin != null) roller.uvRect = AimWheelArt.FrameRect(frame);
                finger.Show(null, new Vector2(x, 0f), 1f);
                // The cue turns with the finger, reaching ±12° when the finger is at either end of
                // its travel.
                scene.Pose(cue, Turn(toTarget.normalized, 12f * x / reach), 5f, toTarget.magnitude - 2f * r);
            });
        }

        /// <summary>The two players' group chips once the table has been claimed.</summary>
        public static void GroupChip(RectTransform area, TutorialOverlay overlay)
        {
            var size = area.rect.size;
            // Each chip is half the area's width less 20, capped at 340. The chips are centred at
            // ±(width / 2 + 12), which leaves a 24 px gap between them.
            float width = Mathf.Min(size.x / 2f - 20f, 340f);
            Chip(area, overlay, new Vector2(-width / 2f - 12f, 0f), new Vector2(width, Mathf.Min(size.y - 10f, 92f)),
                "YOU", "SOLIDS", new[] { 1, 2, 3, 4, 5, 6, 7 }, true);
            Chip(area, overlay, new Vector2(width / 2f + 12f, 0f), new Vector2(width, Mathf.Min(size.y - 10f, 92f)),
                "OPPONENT", "STRIPES", new[] { 9, 10, 11, 12, 13, 14, 15 }, false);
        }

        /// <summary>The fouls, one to a line: the name the match banner uses and what happened.</summary>
        public static void Fouls(RectTransform area, TutorialOverlay overlay)
        {
            var fouls = new (Foul foul, string what)[]
            {
                (Foul.Scratch, "The cue ball drops into a pocket."),
                (Foul.NoContact, "The cue ball touches no ball at all."),
                (Foul.WrongBallFirst, "The first ball it hits isn't one of yours."),
                (Foul.NoRail, "After the hit nothing drops and no ball reaches a cushion."),
                (Foul.OpponentBall, "Once the groups are set, one of your opponent's balls goes down."),
            };
            var size = area.rect.size;
            // Each foul gets an equal band of the area's height.
            float rowHeight = size.y / fouls.Length;
            float left = -size.x / 2f;
            const float titleWidth = 250f;
            for (int i = 0; i < fouls.Length; i++)
            {
                // Rows are counted down from the top. For an area 250 high, rowHeight is 50 and
                // the row centres are 100, 50, 0, -50 and -100.
                float y = size.y / 2f - rowHeight * (i + 0.5f);
                // A red disc with a "!" stands 16 px in from the left edge of each row.
                var mark = Disc(area, "Mark", UiKit.Danger, UiKit.Circle, new Vector2(left + 16f, y), 26f);
                var bang = UiKit.Label("Bang", mark.transform, "!", 18, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
                UiKit.Stretch(bang.rectTransform);
                var title = Words(area, overlay, "Foul", OfficialRules.ShortName(fouls[i].foul), 19,
                    TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
                Place(title, new Vector2(left + 42f + titleWidth / 2f, y), new Vector2(titleWidth, rowHeight));
                var what = Words(area, overlay, "What", fouls[i].what, 17, TextAnchor.MiddleLeft, UiKit.Muted);
                // The description runs from the end of the title column to the area's right edge.
                // It is centred on the midpoint of that span and sized to its width, size.x / 2 -
                // x0.
                float x0 = left + 42f + titleWidth;
                Place(what, new Vector2((x0 + size.x / 2f) / 2f, y), new Vector2(size.x / 2f - x0, rowHeight));
            }
        }

        /// <summary>Ball in hand to try: a small table where the player picks up the cue ball,
        /// drags it and puts it down. The ring under it says whether the spot is allowed, by the
        /// match's own rule; a ball put down on a good spot completes the demo.</summary>
        public static void BallInHandDemo(RectTransform area, TutorialOverlay overlay)
        {
            var size = area.rect.size;
            // Up to 44 px are kept below the table for the status line.
            float tableHeight = size.y - 44f;
            // The width is capped by both the area's width less 20 and twice the available height,
            // and the height is always half the width. For a 600 × 300 area: tableHeight is 256,
            // the width is min(580, 512) = 512 and the height is 256.
            var table = new Vector2(Mathf.Min(size.x - 20f, tableHeight * 2f), 0f);
            table.y = table.x / 2f;
            var cloth = Table(area, new Vector2(0f, size.y / 2f - table.y / 2f), table);
            var status = UiKit.Label("Status", area, "", 19, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            Place(status, new Vector2(0f, -size.y / 2f + 18f), new Vector2(size.x, 34f));
            // The demo lives on the cloth, which Build makes a raycast target, so presses on the
            // cloth reach its handlers.
            var demo = cloth.gameObject.AddComponent<PlacementDemo>();
            // The half extents passed in exclude the rails, the same as Table's cloth.
            demo.Build(overlay, cloth, table / 2f - new Vector2(Rail, Rail), status);
        }

        /// <summary>The order of the end: the group cleared, the pocket called, the 8 in it.</summary>
        public static void Eight(RectTransform area, TutorialOverlay overlay)
        {
            var size = area.rect.size;
            // There are three equal columns, centred at -third, 0 and +third.
            float third = size.x / 3f;
            // The pictures stand 14 px above the area's centre, and the captions stand below them.
            float picture = 14f;
            var captions = new[] { "1.  Clear your whole group", "2.  Tap the pocket you call", "3.  Pot the 8 in that pocket" };
            for (int i = 0; i < 3; i++)
            {
                var caption = Words(area, overlay, "Stage", captions[i], 17, TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
                Place(caption, new Vector2((i - 1) * third, -size.y / 2f + 20f), new Vector2(third, 34f));
            }
            for (int i = 0; i < 2; i++)
            {
                var arrow = UiKit.Label("Arrow", area, "→", 30, TextAnchor.MiddleCenter, UiKit.Gold, FontStyle.Bold);
                // The two arrows sit halfway between neighbouring columns, at ±third / 2.
                Place(arrow, new Vector2((i - 0.5f) * third, picture), new Vector2(40f, 40f));
            }

            // The group, all down.
            for (int b = 0; b < 7; b++)
            {
                // Seven dimmed balls are spaced 25 px apart and centred on the left column, with
                // offsets from -3 to +3 steps.
                var ball = BallIcons.Create(area, b + 1, 22f, dim: true);
                Place(ball, new Vector2(-third + (b - 3) * 25f, picture), new Vector2(22f, 22f));
            }
            var done = UiKit.Label("Done", area, "✓", 26, TextAnchor.MiddleCenter, UiKit.Success, FontStyle.Bold);
            Place(done, new Vector2(-third, picture + 28f), new Vector2(30f, 30f));

            // The called pocket, with the gold ring the match puts on it.
            Disc(area, "Pocket", PocketColour, UiKit.Circle, new Vector2(0f, picture), 40f);
            // The called pocket's ring is animated below: its alpha pulses between 0.4 and 1.0
            // with a period of about 1.57 s.
            var ring = Disc(area, "Called", UiKit.Gold, UiKit.Ring, new Vector2(0f, picture), 60f);

            Disc(area, "Pocket", PocketColour, UiKit.Circle, new Vector2(third, picture), 40f);
            // The 8 starts 26 px left of the right-hand pocket and 4 px below it.
            var eight = Ball(area, 8, new Vector2(third - 26f, picture - 4f), 32f);
            Animate(area, t =>
            {
                var c = UiKit.Gold;
                c.a = 0.7f + 0.3f * Mathf.Sin(t * 4f);
                ring.color = c;
                // The 8 rolls into the pocket every two seconds.
                float u = Mathf.Repeat(t, 2f);
                // The 8 reaches the pocket's centre in 0.8 s and shrinks to 60% between 0.5 and
                // 0.9 s. It waits there until 2 s, then jumps back to its start.
                float k = EaseOut(Mathf.Clamp01(u / 0.8f));
                eight.anchoredPosition = new Vector2(third - 26f * (1f - k), picture - 4f * (1f - k));
                eight.localScale = Vector3.one * Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((u - 0.5f) / 0.4f));
            });
        }

        /// <summary>Every ability in the catalog with its colour and cooldown, in two columns.</summary>
        public static void Abilities(RectTransform area, TutorialOverlay overlay)
        {
            var abilities = ItemCatalog.Current.abilities;
            var size = area.rect.size;
            // The row count is half the abilities rounded up, and never less than 1 so the
            // division below cannot be by zero. With 5 abilities there are 3 rows. The left column
            // fills first, holding indices 0–2, and the right holds 3–4.
            int rows = Mathf.Max(1, (abilities.Count + 1) / 2);
            // Rows are capped at 46 px, so a short list stays compact at the top.
            float rowHeight = Mathf.Min(46f, size.y / rows);
            float columnWidth = (size.x - 16f) / 2f;
            for (int i = 0; i < abilities.Count; i++)
            {
                var a = abilities[i];
                int column = i / rows, row = i % rows;
                var chip = UiKit.Panel("Ability", area, new Color(1f, 1f, 1f, 0.04f), 10, false);
                // Column 0 is centred at -(columnWidth + 16) / 2 and column 1 at the mirror
                // position, leaving a 16 px gutter.
                Place(chip, new Vector2((column - 0.5f) * (columnWidth + 16f), size.y / 2f - rowHeight * (row + 0.5f)),
                    new Vector2(columnWidth, rowHeight - 6f));
                var rt = chip.rectTransform;
                var dot = Disc(rt, "Colour", ItemIcons.AbilityColor(a.effects.visual), UiKit.Circle, Vector2.zero, 16f);
                // The colour dot is anchored to the chip's middle left, 20 px in.
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                dot.rectTransform.anchoredPosition = new Vector2(20f, 0f);
                var name = Words(rt, overlay, "Name", a.displayName, 18, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
                // The name spans the left 62% of the chip and the cooldown spans from 55% to the
                // right edge. Their opposite alignments keep the overlap from colliding in
                // ordinary cases.
                UiKit.Anchor(name.rectTransform, Vector2.zero, new Vector2(0.62f, 1f), new Vector2(38f, 0f), Vector2.zero);
                // One turn reads "1 shot". Any other count, including 0, takes "shots".
                string cooldown = $"cooldown {a.cooldownTurns} shot{(a.cooldownTurns == 1 ? "" : "s")}";
                var note = Words(rt, overlay, "Cooldown", cooldown, 15, TextAnchor.MiddleRight, UiKit.Muted);
                UiKit.Anchor(note.rectTransform, new Vector2(0.55f, 0f), Vector2.one, Vector2.zero, new Vector2(-12f, 0f));
            }
        }

        // ---------- Pieces ----------

        // A label whose words are recorded as shown by the step.
        static Text Words(Transform parent, TutorialOverlay overlay, string name, string text, int size,
            TextAnchor alignment, Color color, FontStyle style = FontStyle.Normal)
        {
            var label = UiKit.Label(name, parent, text, size, alignment, color, style);
            // When the overlay is missing, the label is still made but its text is not recorded.
            if (overlay) overlay.RecordShownText(text);
            return label;
        }

        // Puts a rect by its centre and size, in its parent's coordinates about the parent's centre.
        static void Place(Component c, Vector2 centre, Vector2 size)
        {
            var rt = (RectTransform)c.transform;
            // Centred anchors and pivot make anchoredPosition the rect's centre relative to its
            // parent's centre, and make sizeDelta its full size.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = centre;
        }

        /// <summary>
        /// A numbered ball icon placed by its centre, with size as its diameter.
        /// </summary>
        static RectTransform Ball(RectTransform parent, int number, Vector2 at, float size)
        {
            var ball = BallIcons.Create(parent, number, size);
            Place(ball, at, new Vector2(size, size));
            return ball;
        }

        /// <summary>
        /// A rectangle-free panel whose sprite is swapped, so it draws as a filled circle or ring
        /// of the given diameter.
        /// </summary>
        static Image Disc(RectTransform parent, string name, Color color, Sprite sprite, Vector2 at, float size)
        {
            var image = UiKit.Panel(name, parent, color, 0, false);
            image.sprite = sprite;
            Place(image, at, new Vector2(size, size));
            return image;
        }

        // A straight bar from one point to another.
        static void Span(Image bar, Vector2 from, Vector2 to, float thickness)
        {
            // The bar is centred on the midpoint, as long as the distance and rotated by the
            // segment's angle. From (0,0) to (0,10), it is 10 long and turned 90°.
            var d = to - from;
            Place(bar, (from + to) * 0.5f, new Vector2(d.magnitude, thickness));
            bar.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        // A table of `size` centred at `centre`: rails, cloth and six pockets. Returns the cloth,
        // whose centre is the origin the balls are placed from.
        static RectTransform Table(RectTransform parent, Vector2 centre, Vector2 size)
        {
            var rails = UiKit.Panel("Table", parent, Wood, 10, false);
            Place(rails, centre, size);
            var cloth = UiKit.Panel("Cloth", rails.transform, ItemCatalog.ClassicGreen, 4, false);
            // The cloth is inset by the rail width on every side.
            Place(cloth, Vector2.zero, size - new Vector2(Rail, Rail) * 2f);
            var half = size / 2f - new Vector2(Rail, Rail);
            foreach (var p in PocketSpots(half))
                Disc(cloth.rectTransform, "Pocket", PocketColour, UiKit.Circle, p, PocketRadius(half) * 2f);
            return cloth.rectTransform;
        }

        // The four corners and the middles of the long sides, about the cloth's centre.
        static IEnumerable<Vector2> PocketSpots(Vector2 half)
        {
            // x takes -1, 0 and 1 while y takes ±1, which gives six spots. x = 0 picks the middles
            // of the top and bottom edges, which are the long sides of these 2:1 tables.
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y += 2)
                    yield return new Vector2(x * half.x, y * half.y);
        }

        // Balls and pockets grow with the table.
        static float BallRadius(Vector2 half) => Mathf.Max(7f, half.y * 0.09f);
        static float PocketRadius(Vector2 half) => BallRadius(half) * 1.3f;

        // A table on the left of the area and a column of notes on its right; with a meter
        // caption, a power meter (its fill and its percentage) heads the column.
        static RectTransform TableWithNotes(RectTransform area, TutorialOverlay overlay, out Vector2 half,
            string meterCaption, out RectTransform meterFill, out Text meterPercent, params string[] lines)
        {
            var size = area.rect.size;
            // The table takes 58% of the area's width, but is held so that its height, half its
            // width, fits within the area's height less 16.
            float width = Mathf.Min(size.x * 0.58f, (size.y - 16f) * 2f);
            var table = new Vector2(width, width / 2f);
            // The table's left edge stands 8 px in from the area's left.
            float x = -size.x / 2f + width / 2f + 8f;
            var cloth = Table(area, new Vector2(x, 0f), table);
            half = table / 2f - new Vector2(Rail, Rail);

            var notes = UiKit.Rect("Notes", area);
            // The notes begin 40 px from the area's left beyond the table's width, 32 px past the
            // table's right edge, and stop 8 px short of every other edge.
            UiKit.Anchor(notes, Vector2.zero, Vector2.one, new Vector2(width + 40f, 8f), new Vector2(-8f, -8f));
            float top = 1f;
            meterFill = null;
            meterPercent = null;
            if (meterCaption != null)
            {
                var eyebrow = Words(notes, overlay, "MeterCaption", meterCaption, 16, TextAnchor.MiddleLeft, UiKit.Gold, FontStyle.Bold);
                UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -24f), Vector2.zero);
                var track = UiKit.Panel("Meter", notes, new Color(0f, 0f, 0f, 0.45f), 5, false);
                UiKit.Anchor(track.rectTransform, new Vector2(0f, 1f), new Vector2(0.78f, 1f), new Vector2(0f, -46f), new Vector2(0f, -32f));
                var fill = UiKit.Panel("Fill", track.transform, UiKit.Gold, 5, false);
                UiKit.Anchor(fill.rectTransform, Vector2.zero, new Vector2(0f, 1f));
                meterFill = fill.rectTransform;
                var percent = UiKit.Label("Percent", notes, "0%", 18, TextAnchor.MiddleRight, UiKit.Gold, FontStyle.Bold);
                UiKit.Anchor(percent.rectTransform, new Vector2(0.78f, 1f), Vector2.one, new Vector2(0f, -52f), new Vector2(0f, -26f));
                meterPercent = percent;
                // The meter takes 60 px at the top of the notes, and the lines share the fraction
                // left below it. The Max guards against a tiny area.
                top = 1f - 60f / Mathf.Max(1f, size.y - 16f);
            }
            for (int i = 0; i < lines.Length; i++)
            {
                var line = Words(notes, overlay, "Line", lines[i], 19, TextAnchor.MiddleLeft, UiKit.Cream);
                // Line i takes an equal band of that fraction, counting down from the top. With 3
                // lines and top = 1 the bands are [2/3, 1], [1/3, 2/3] and [0, 1/3]. With no lines
                // nothing is drawn.
                UiKit.Anchor(line.rectTransform, new Vector2(0f, top * (1f - (i + 1f) / lines.Length)),
                    new Vector2(1f, top * (1f - (float)i / lines.Length)));
            }
            return cloth;
        }

        /// <summary>
        /// Rotates v counter-clockwise by the given degrees using the standard rotation matrix.
        /// </summary>
        static Vector2 Turn(Vector2 v, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// Smoothstep: 0 and 1 map to themselves with flat ends, and 0.5 maps to 0.5.
        /// </summary>
        static float Ease(float t) => t * t * (3f - 2f * t);
        /// <summary>
        /// Cubic ease-out: it starts fast and settles, so 0.5 maps to 0.875.
        /// </summary>
        static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        // Runs `tick` with the seconds since the picture was drawn, once now and then every frame.
        static void Animate(RectTransform area, Action<float> tick)
        {
            // Each call adds its own Driver to the area. Calling tick(0) at once poses the picture
            // before its first Update.
            var driver = area.gameObject.AddComponent<Driver>();
            driver.start = Time.unscaledTime;
            driver.tick = tick;
            tick(0f);
        }

        sealed class Driver : MonoBehaviour
        {
            public Action<float> tick;
            public float start;

            /// <summary>
            /// The tick gets the seconds since Animate ran, on unscaled time, so the animation
            /// keeps moving while the game's timeScale is changed.
            /// </summary>
            void Update() => tick?.Invoke(Time.unscaledTime - start);
        }

        // The cue behind the cue ball and the guide ahead of it, with its ghost ball.
        sealed class AimScene
        {
            /// <summary>
            /// The four images are created once and moved on every Pose.
            /// </summary>
            readonly Image guide, ghost, shaft, butt;
            readonly float r;

            public AimScene(RectTransform cloth, float radius)
            {
                r = radius;
                guide = UiKit.Panel("Guide", cloth, GuideColour, 0, false);
                ghost = Disc(cloth, "Ghost", GuideColour, UiKit.Ring, Vector2.zero, r * 2f);
                shaft = UiKit.Panel("Cue", cloth, Shaft, 0, false);
                butt = UiKit.Panel("Butt", cloth, Butt, 0, false);
            }

            // `reach` is how far ahead the ghost ball stands.
            public void Pose(Vector2 ball, Vector2 dir, float gap, float reach, float alpha = 1f)
            {
                // Reach is held to at least one diameter, so the guide from the ball's edge to the
                // ghost's near edge never gets a negative length.
                reach = Mathf.Max(2f * r, reach);
                Span(guide, ball + dir * r, ball + dir * (reach - r), 2f);
                Place(ghost, ball + dir * reach, new Vector2(r * 2f, r * 2f));
                // The cue tip stands gap pixels beyond the ball's edge. The cue is 12 radii long:
                // the shaft is the front 60% and the thicker butt the rest.
                var tip = ball - dir * (r + gap);
                var length = 12f * r;
                Span(shaft, tip, tip - dir * (length * 0.6f), Mathf.Max(3f, r * 0.5f));
                Span(butt, tip - dir * (length * 0.6f), tip - dir * length, Mathf.Max(4f, r * 0.7f));
                // Each part keeps its own full alpha scaled by alpha, so the guide stays at
                // GuideColour's 0.75 when alpha is 1.
                foreach (var (part, full) in new[] { (guide, GuideColour.a), (ghost, GuideColour.a), (shaft, 1f), (butt, 1f) })
                {
                    var c = part.color;
                    c.a = full * alpha;
                    part.color = c;
                }
            }
        }

        // A fingertip on the screen, with a faint line back to the ball it drags from.
        sealed class Finger
        {
            readonly Image line, pad, rim;

            public Finger(RectTransform parent, string dragName)
            {
                // The drag line is made only when a name is given. It is created first, so it
                // draws under the pad and rim.
                if (dragName != null) line = UiKit.Panel(dragName, parent, new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.5f), 0, false);
                pad = Disc(parent, "Finger", new Color(1f, 1f, 1f, 0.3f), UiKit.Circle, Vector2.zero, 34f);
                rim = Disc(parent, "FingerRim", new Color(1f, 1f, 1f, 0.9f), UiKit.Ring, Vector2.zero, 34f);
            }

            public void Show(Vector2? from, Vector2 at, float alpha)
            {
                // The line is laid only when it exists and a start point is given.
                if (line && from.HasValue) Span(line, from.Value, at, 2f);
                Place(pad, at, new Vector2(34f, 34f));
                Place(rim, at, new Vector2(34f, 34f));
                // Each image's alpha is set relative to its own full value. A missing line is
                // skipped by the check below.
                foreach (var (image, a) in new[] { (pad, 0.3f), (rim, 0.9f), (line, 0.5f) })
                {
                    if (!image) continue;
                    var c = image.color;
                    c.a = a * alpha;
                    image.color = c;
                }
            }
        }

        // One player's chip: who, their group and its balls. The player's own is ringed in gold.
        static void Chip(RectTransform area, TutorialOverlay overlay, Vector2 at, Vector2 size,
            string who, string group, int[] balls, bool own)
        {
            var chip = UiKit.Panel("Chip", area, UiTheme.Leather, 12, false);
            Place(chip, at, size);
            var rim = chip.gameObject.AddComponent<Outline>();
            rim.effectColor = own ? UiKit.Gold : new Color(1f, 1f, 1f, 0.15f);
            rim.effectDistance = new Vector2(1.5f, -1.5f);
            var rt = chip.rectTransform;
            // The name and group share the chip's upper half, one aligned left and one right.
            var name = Words(rt, overlay, "Who", who, 19, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Anchor(name.rectTransform, new Vector2(0f, 0.5f), Vector2.one, new Vector2(16f, 0f), new Vector2(-16f, -4f));
            var kind = Words(rt, overlay, "Group", group, 16, TextAnchor.MiddleRight, UiKit.Gold, FontStyle.Bold);
            UiKit.Anchor(kind.rectTransform, new Vector2(0f, 0.5f), Vector2.one, new Vector2(16f, 0f), new Vector2(-16f, -4f));
            const float ball = 24f, step = 28f;
            for (int i = 0; i < balls.Length; i++)
                Ball(rt, balls[i], new Vector2(-size.x / 2f + 16f + step * i + ball / 2f, -size.y / 4f), ball);
        }

        /// <summary>
        /// The ball-in-hand demo on its table's cloth: press on the cue ball, drag, release. The
        /// hand pinches the ball while it is held; the ring under it is green where
        /// CueBallPlacement allows the ball and red (with the match's reason) where it doesn't. A
        /// ball released on red goes back to where it was.
        /// </summary>
        sealed class PlacementDemo : MonoBehaviour, IPointerDownHandler, IInitializePotentialDragHandler,
            IDragHandler, IPointerUpHandler
        {
            /// <summary>
            /// Durations in seconds of the grab, the let-go and a rejected ball's return.
            /// </summary>
            const float GrabSeconds = 0.18f, LetGoSeconds = 0.3f, ReturnSeconds = 0.2f;

            TutorialOverlay overlay;
            RectTransform cloth, cueBall, shadow;
            Image ring, spotFill, glow;
            PinchHand hand;
            Text status;
            /// <summary>
            /// spot is where the cue ball rests and held is where it is carried. grabOffset keeps
            /// the ball from jumping to the pointer, and returnFrom is where a rejected ball was
            /// let go.
            /// </summary>
            Vector2 half, spot, held, grabOffset, returnFrom;
            float r;
            /// <summary>
            /// A value of -1 marks that animation phase as not running.
            /// </summary>
            float grabAt = -1f, letGoAt = -1f, returnAt = -1f;
            /// <summary>
            /// touched stays true after the first grab, which switches the glow off for good.
            /// </summary>
            bool holding, touched;
            /// <summary>
            /// pockets and others are in table coordinates with the origin at the cloth's bottom
            /// left corner, as CueBallPlacement takes them. recorded keeps each status text from
            /// being recorded more than once.
            /// </summary>
            readonly List<PocketInfo> pockets = new List<PocketInfo>();
            readonly List<Vector2> others = new List<Vector2>();
            readonly HashSet<string> recorded = new HashSet<string>();

            public void Build(TutorialOverlay overlay, RectTransform cloth, Vector2 half, Text status)
            {
                this.overlay = overlay;
                this.cloth = cloth;
                this.half = half;
                this.status = status;
                r = BallRadius(half);
                // Makes presses on the cloth raise the pointer handlers below.
                cloth.GetComponent<Image>().raycastTarget = true;
                foreach (var p in PocketSpots(half))
                {
                    // Adding half moves a centre-origin point to the corner origin.
                    var table = p + half;
                    // Both the mouth and the capture radius are the drawn pocket radius.
                    pockets.Add(new PocketInfo { x = table.x, y = table.y, mouthRadius = PocketRadius(half), captureRadius = PocketRadius(half) });
                }
                var balls = new (int number, Vector2 at)[]
                {
                    (3, new Vector2(0.15f, 0.2f)), (11, new Vector2(0.35f, -0.3f)), (6, new Vector2(-0.1f, 0.55f)),
                    (8, new Vector2(0.55f, 0.35f)), (14, new Vector2(0.62f, -0.05f)),
                };
                foreach (var (number, at) in balls)
                {
                    // Ball spots are fractions of the half extents, drawn about the centre and
                    // stored at the corner origin.
                    var p = Vector2.Scale(at, half);
                    Ball(cloth, number, p, r * 2f);
                    others.Add(p + half);
                }
                spot = held = new Vector2(-0.55f * half.x, -0.25f * half.y);
                // Creation order sets draw order from bottom to top: glow, spot ring, shadow, cue
                // ball, hand.
                glow = Disc(cloth, "Glow", UiKit.Gold, PlaceholderSprites.SoftDisc, spot, r * 4f);
                spotFill = Disc(cloth, "Spot", UiKit.Success, UiKit.Circle, spot, r * 3.4f);
                // The ring is a child of the spot fill, so hiding the fill hides both.
                ring = Disc(spotFill.rectTransform, "Ring", UiKit.Success, UiKit.Ring, Vector2.zero, r * 3.4f);
                spotFill.gameObject.SetActive(false);
                shadow = Disc(cloth, "Shadow", new Color(0f, 0f, 0f, 0.45f), PlaceholderSprites.SoftDisc, spot, r * 2.4f).rectTransform;
                cueBall = Ball(cloth, 0, spot, r * 2f);
                hand = PinchHand.Create(cloth);
                Say("Touch and hold the white ball.");
            }

            void Say(string text)
            {
                status.text = text;
                if (overlay && recorded.Add(text)) overlay.RecordShownText(text);
            }

            /// <summary>
            /// Converts a centre-origin spot to the corner origin and checks it against the full
            /// cloth size, the ball radius, the pockets and the other balls.
            /// </summary>
            PlacementVerdict Check(Vector2 p) => CueBallPlacement.Check(p + half, BallInHandZone.Anywhere,
                half.x * 2f, half.y * 2f, r, 0f, pockets, others);

            /// <summary>
            /// The cloth is pivoted at its centre, so the local point is in the same centre-origin
            /// space as the balls' anchoredPosition.
            /// </summary>
            bool Local(PointerEventData e, out Vector2 p) =>
                RectTransformUtility.ScreenPointToLocalPointInRectangle(cloth, e.position, e.pressEventCamera, out p);

            public void OnPointerDown(PointerEventData e)
            {
                // A hold starts only when the press lands within 2.2 radii of the ball's centre
                // and no hold is already running. A miss changes nothing.
                if (holding || !Local(e, out var p) || (p - spot).magnitude > r * 2.2f) return;
                holding = touched = true;
                // With the ball at (0,0) and a press at (5,3), the offset is (-5,-3). The ball
                // then keeps that offset from the pointer while it is dragged.
                grabOffset = spot - p;
                held = spot;
                grabAt = Time.unscaledTime;
                // A new grab cancels any unfinished let-go or return animation.
                letGoAt = returnAt = -1f;
                Show(held);
            }

            // The held ball follows from the first pixel, not after the drag threshold.
            public void OnInitializePotentialDrag(PointerEventData e) => e.useDragThreshold = false;

            public void OnDrag(PointerEventData e)
            {
                if (!holding || !Local(e, out var p)) return;
                // It can be carried over the rails, which reads as off the table, but no further.
                var limit = half + new Vector2(Rail, Rail);
                p += grabOffset;
                // Each axis is clamped separately, so dragging past a corner slides the ball along
                // the limit.
                held = new Vector2(Mathf.Clamp(p.x, -limit.x, limit.x), Mathf.Clamp(p.y, -limit.y, limit.y));
                Show(held);
            }

            public void OnPointerUp(PointerEventData e)
            {
                if (!holding) return;
                holding = false;
                letGoAt = Time.unscaledTime;
                spotFill.gameObject.SetActive(false);
                // The verdict is taken at release. A valid spot becomes the new rest spot and
                // notifies the overlay, which happens on every valid release. An invalid one
                // leaves spot unchanged and starts the return.
                if (Check(held) == PlacementVerdict.Valid)
                {
                    spot = held;
                    Say("Placed! Now you would aim and shoot from there.");
                    if (overlay) overlay.NotifyDemoDone();
                }
                else
                {
                    returnFrom = held;
                    returnAt = Time.unscaledTime;
                    Say("Red spot: the ball goes back. Try again.");
                }
            }

            // The ring and the reason for the spot the ball is held over.
            void Show(Vector2 p)
            {
                // Runs on press and on each drag, recolouring the ring and updating the status
                // with the verdict's description.
                var verdict = Check(p);
                var colour = verdict == PlacementVerdict.Valid ? UiKit.Success : UiKit.Danger;
                spotFill.gameObject.SetActive(true);
                spotFill.rectTransform.anchoredPosition = p;
                spotFill.color = new Color(colour.r, colour.g, colour.b, 0.3f);
                ring.color = colour;
                Say(CueBallPlacement.Describe(verdict));
            }

            void Update()
            {
                float now = Time.unscaledTime;
                // The ball glows until it is first picked up.
                glow.gameObject.SetActive(!touched);
                // Until the first grab, the glow pulses with an alpha between 0.05 and 0.65.
                if (!touched)
                {
                    var c = UiKit.Gold;
                    c.a = 0.35f + 0.3f * Mathf.Sin(now * 4f);
                    glow.color = c;
                }

                // By default the ball rests at spot with no lift. Lift scales it up by as much as
                // 15% and pushes its shadow down.
                Vector2 at = spot;
                float lift = 0f;
                if (holding)
                {
                    // k runs from 0 to 1 over 0.18 s after the grab and drives both the lift and
                    // the hand's pose.
                    float k = Mathf.Clamp01((now - grabAt) / GrabSeconds);
                    at = held;
                    lift = k;
                    hand.Pose(at, r, k, 1f - k, k);
                }
                else if (letGoAt >= 0f)
                {
                    float k = Mathf.Clamp01((now - letGoAt) / LetGoSeconds);
                    // After a bad release the ball eases from the release point back to spot over
                    // 0.2 s. After a good one spot equals held, so the ball stays put.
                    if (returnAt >= 0f) at = Vector2.Lerp(returnFrom, spot, EaseOut(Mathf.Clamp01((now - returnAt) / ReturnSeconds)));
                    // The hand plays the grab values backwards over 0.3 s at the point of release.
                    hand.Pose(returnAt >= 0f ? returnFrom : spot, r, 1f - k, k, 1f - k);
                    // Once the let-go has finished, both timers are reset and the hand is hidden,
                    // leaving the ball at spot.
                    if (k >= 1f)
                    {
                        letGoAt = returnAt = -1f;
                        hand.Hide();
                    }
                }
                cueBall.anchoredPosition = at;
                cueBall.localScale = Vector3.one * (1f + 0.15f * lift);
                // The shadow sits 3 px right of and 3 px below the ball, dropping 5 px further at
                // full lift.
                shadow.anchoredPosition = at + new Vector2(3f, -3f - 5f * lift);
            }
        }
    }
}
