using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// One-tap mute that works everywhere: it sets the global AudioListener volume, which
    /// silences menus, drill, tutorial and match alike, with nothing to wire per screen.
    /// The choice is remembered.
    /// </summary>
    public sealed class QuickMuteButton : MonoBehaviour
    {
        /// <summary>
        /// Renaming the key forgets every player's stored choice.
        /// </summary>
        const string Key = "ElteRel.QuickMute";

        public static bool Muted
        {
            // No stored value means unmuted.
            get => PlayerPrefs.GetInt(Key, 0) != 0;
            // Saved at once so the choice survives the app being killed.
            set { PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public Button Button { get; private set; }
        public Image Cross { get; private set; }

        /// <summary>A round button near the bottom-left of the design canvas.</summary>
        public static QuickMuteButton Create(RectTransform canvas)
        {
            var back = UiKit.Panel("SoundButton", canvas, new Color(0.06f, 0.065f, 0.07f, 0.92f), raycast: true, radius: 40);
            back.sprite = UiKit.Circle;
            UiKit.Anchor(back.rectTransform, Vector2.zero, Vector2.zero, new Vector2(122f, 144f), new Vector2(182f, 204f));
            var ring = back.gameObject.AddComponent<Outline>();
            ring.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
            ring.effectDistance = new Vector2(2f, -2f);

            // The app's own music glyph, tinted cream.
            var note = UiKit.Rect("Note", back.transform).gameObject.AddComponent<RawImage>();
            note.texture = UiTheme.MusicIcon;
            note.color = UiKit.Cream;
            note.raycastTarget = false;
            UiKit.Stretch(note.rectTransform, 14f);

            // A diagonal cross over the note reads as "crossed out" at a glance.
            var xRect = UiKit.Rect("Cross", back.transform);
            UiKit.Stretch(xRect, 12f);
            foreach (float angle in new[] { 45f, -45f })
            {
                var bar = UiKit.Panel("Bar", xRect, UiKit.Danger, raycast: false, radius: 3);
                bar.raycastTarget = false;
                bar.rectTransform.anchorMin = bar.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                bar.rectTransform.sizeDelta = new Vector2(46f, 6f);
                bar.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
            }

            var mute = back.gameObject.AddComponent<QuickMuteButton>();
            // The clear Image on the cross container only serves as a handle, so toggling its
            // GameObject shows or hides both bars together.
            mute.Cross = xRect.gameObject.AddComponent<Image>();
            mute.Cross.color = Color.clear;
            mute.Cross.raycastTarget = false;
            mute.Button = back.gameObject.AddComponent<Button>();
            mute.Button.targetGraphic = back;
            mute.Button.onClick.AddListener(mute.Toggle);
            // Restores the stored mute as soon as the button exists.
            mute.Apply();
            return mute;
        }

        public void Toggle()
        {
            Muted = !Muted;
            Apply();
        }

        void Apply()
        {
            AudioListener.volume = Muted ? 0f : 1f;
            // Cross is still null when OnEnable runs inside AddComponent, before Create assigns
            // it.
            if (Cross) Cross.gameObject.SetActive(Muted);
        }

        void OnEnable() => Apply();
        /// <summary>
        /// Destroying the button restores full volume but keeps the stored flag, so the next Create
        /// mutes again.
        /// </summary>
        void OnDestroy() => AudioListener.volume = 1f;
    }
}
