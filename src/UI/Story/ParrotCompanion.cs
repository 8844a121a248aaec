/*
 * Adds a parrot to a portrait: a chatter tag that pops up with a call, plus feathers that fall
 * from the portrait and fade. Attach adds the component and builds the tag and random source, then
 * React and the idle timer in Update both go through ShowTag and Feather. Update drives everything
 * on unscaled time: it fades and wobbles the tag, moves and removes feathers, and fires an idle
 * call or feather at random intervals. The gameplay-animations setting gates the feathers and the
 * wobble but never the tag itself.
 */
using System;
using System.Collections.Generic;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI.Story
{
    /// <summary>
    /// A parrot companion on a portrait: it shows a chatter tag when it reacts
    /// and, with gameplay animations on, sheds feathers that drift and fade.
    /// Now and then it squawks or sheds a feather on its own.
    /// </summary>
    public sealed class ParrotCompanion : MonoBehaviour
    {
        static readonly string[] IdleCalls = { "Squawk!", "Rrrawk!", "Ahoy!", "Squawk?" };
        static readonly Color[] FeatherColours =
        {
            new Color(0.86f, 0.14f, 0.10f),
            new Color(0.15f, 0.32f, 0.85f),
            new Color(0.98f, 0.78f, 0.20f)
        };

        /// <summary>
        /// A tagAge of −1 means no tag is showing; otherwise it counts the seconds since the tag
        /// appeared, up to tagSeconds.
        /// </summary>
        RectTransform tag;
        Text tagText;
        CanvasGroup tagGroup;
        float tagAge = -1f, tagSeconds;
        /// <summary>
        /// Unscaled time at which the next idle squawk or feather may happen.
        /// </summary>
        float nextIdle;
        System.Random rng;

        /// <summary>
        /// Feathers are value tuples, so Update writes each one back after changing its age.
        /// </summary>
        readonly List<(RectTransform rect, Image image, Vector2 origin,
            Vector2 drift, float age, float life, float spin)> feathers
            = new List<(RectTransform, Image, Vector2, Vector2, float, float, float)>();

        /// <summary>What the parrot called last, and how often it has reacted.</summary>
        public string LastCall { get; private set; } = "";
        public int Reactions { get; private set; }

        /// <summary>
        /// Attach is where Build runs, so the tag, the random source and the idle schedule exist
        /// only on components created this way.
        /// </summary>
        public static ParrotCompanion Attach(RectTransform portrait)
        {
            var c = portrait.gameObject.AddComponent<ParrotCompanion>();
            c.Build(portrait);
            return c;
        }

        void Build(RectTransform root)
        {
            // Seeded from the portrait's instance ID, so each portrait has its own sequence.
            rng = new System.Random(root.GetInstanceID());
            // A chatter tag pinned near the portrait's top right corner.
            var badge = UiKit.Panel("ParrotTag", root,
                                    new Color(0.98f, 0.94f, 0.82f, 0.97f),
                                    radius: 10, raycast: false);
            badge.raycastTarget = false;
            tag = badge.rectTransform;
            // Anchored at 86% across and 90% up the portrait, with a bottom-centre pivot so the
            // tag sits above that point.
            tag.anchorMin = tag.anchorMax = new Vector2(0.86f, 0.9f);
            tag.pivot = new Vector2(0.5f, 0f);
            tag.sizeDelta = new Vector2(118f, 34f);
            var outline = badge.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.78f, 0.58f, 0.28f, 0.95f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            tagText = UiKit.Label("Call", tag, "", 17, TextAnchor.MiddleCenter,
                                  new Color(0.62f, 0.12f, 0.08f), FontStyle.Bold);
            tagText.raycastTarget = false;
            UiKit.Stretch(tagText.rectTransform, 2f);
            tagGroup = badge.gameObject.AddComponent<CanvasGroup>();
            // Hidden until the first call.
            tagGroup.alpha = 0f;
            tagGroup.blocksRaycasts = false;
            // The first idle action comes 6 to 12 seconds after building.
            nextIdle = Time.unscaledTime + 6f + (float)rng.NextDouble() * 6f;
        }

        // Read each time, so a change to the setting takes effect at once.
        static bool Animate => PlayerDataService.Data.gameplayAnimations;

        /// <summary>Makes the parrot call out and, when animations are on,
        /// shed feathers.</summary>
        public void React(string call, int featherCount = 3)
        {
            // Counted and recorded even when no feathers are shed.
            Reactions++;
            LastCall = call;
            ShowTag(call, 1.6f);
            if (Animate)
                for (int i = 0; i < featherCount; i++) Feather();
        }

        void ShowTag(string call, float seconds)
        {
            // Does nothing if the tag was never built or has been destroyed.
            if (!tag) return;
            tagText.text = call;
            // Resetting the age restarts the fade, so a new call replaces one still showing.
            tagAge = 0f;
            tagSeconds = seconds;
            // Moves the tag above feathers spawned earlier under the same parent.
            tag.SetAsLastSibling();
        }

        void Feather()
        {
            var parrot = (RectTransform)transform;
            var img = UiKit.Panel("Feather", parrot,
                                  FeatherColours[rng.Next(FeatherColours.Length)],
                                  radius: 4, raycast: false);
            img.raycastTarget = false;
            var r = img.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(7f, 20f);
            // From near the top right of the portrait, drifting down and
            // sideways as it fades.
            var size = parrot.rect.size;
            // The anchors are at the centre, so this is an offset from it: 25–50% of the width to
            // the right and 30–45% of the height up.
            var origin = new Vector2(size.x * (0.25f + 0.25f * (float)rng.NextDouble()),
                                     size.y * (0.30f + 0.15f * (float)rng.NextDouble()));
            // Sideways drift of ±30, and a fall of 35–55% of the height over the feather's life.
            var drift = new Vector2(((float)rng.NextDouble() - 0.5f) * 60f,
                                    -size.y * (0.35f + 0.20f * (float)rng.NextDouble()));
            r.anchoredPosition = origin;
            // Life of 1.6–2.4 seconds and a spin of ±200 degrees per second.
            feathers.Add((r, img, origin, drift, 0f,
                          1.6f + (float)rng.NextDouble() * 0.8f,
                          ((float)rng.NextDouble() - 0.5f) * 400f));
        }

        void Update()
        {
            // Unscaled time keeps the parrot moving while the game's time scale is changed or
            // paused.
            float dt = Time.unscaledDeltaTime;
            if (tagAge >= 0f)
            {
                tagAge += dt;
                // Fades in over 0.15 s and out over the last 0.3 s. With tagSeconds 1.6, at 1.45 s
                // the alpha is (1.6 − 1.45) / 0.3 = 0.5.
                float fade = tagAge < 0.15f ? tagAge / 0.15f
                    : tagAge > tagSeconds - 0.3f
                        ? Mathf.Clamp01((tagSeconds - tagAge) / 0.3f) : 1f;
                tagGroup.alpha = fade;
                // A hop and a wobble with the call.
                float hop = Animate ? 1f + 0.25f * Mathf.Exp(-tagAge * 8f)
                    * Mathf.Sin(tagAge * 30f) : 1f;
                tag.localScale = Vector3.one * hop;
                tag.localRotation = Quaternion.Euler(0f, 0f,
                    Animate ? Mathf.Sin(tagAge * 14f) * 5f * Mathf.Exp(-tagAge * 3f) : 0f);
                if (tagAge >= tagSeconds)
                {
                    tagAge = -1f;
                    tagGroup.alpha = 0f;
                }
            }

            // Walks backwards so RemoveAt doesn't skip the next feather.
            for (int i = feathers.Count - 1; i >= 0; i--)
            {
                var f = feathers[i];
                f.age += dt;
                // Unity's == also treats a destroyed RectTransform as null, so feathers destroyed
                // elsewhere are dropped.
                if (f.rect == null || f.age >= f.life)
                {
                    if (f.rect != null) Destroy(f.rect.gameObject);
                    feathers.RemoveAt(i);
                    continue;
                }
                float t = f.age / f.life;
                f.rect.anchoredPosition = f.origin + new Vector2(
                    f.drift.x * t + Mathf.Sin(f.age * 5f) * 10f, f.drift.y * t);
                f.rect.localRotation = Quaternion.Euler(0f, 0f,
                    f.spin * f.age + Mathf.Sin(f.age * 6f) * 25f);
                var col = f.image.color;
                // 1 − t² keeps the feather nearly opaque at first, then fades it quickly near the
                // end.
                col.a = 1f - t * t;
                f.image.color = col;
                feathers[i] = f;
            }

            // And it squawks or sheds a feather on its own now and then.
            if (Time.unscaledTime >= nextIdle)
            {
                // The next idle check comes 11 to 20 seconds later, whether or not anything
                // happens now.
                nextIdle = Time.unscaledTime + 11f + (float)rng.NextDouble() * 9f;
                // Idle actions are skipped while a tag is showing or when animations are off.
                if (tagAge < 0f && Animate)
                {
                    if (rng.NextDouble() < 0.5)
                        ShowTag(IdleCalls[rng.Next(IdleCalls.Length)], 1.2f);
                    else
                        Feather();
                }
            }
        }

        void OnDestroy()
        {
            // Feathers still in the list are destroyed with the parrot.
            foreach (var f in feathers)
                if (f.rect) Destroy(f.rect.gameObject);
            feathers.Clear();
        }
    }
}
