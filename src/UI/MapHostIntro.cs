using ElteRel.Audio;
using ElteRel.Game;
using ElteRel.Net;
using ElteRel.Story;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// The host's welcome on a character's table: when a friend match is played on a map with a
    /// host, a card shows the table, names the host and gives one of the host's welcome lines
    /// while the host's theme plays, then fades. A tap sends it away sooner. Other matches show
    /// nothing.
    /// </summary>
    public sealed class MapHostIntro : MonoBehaviour
    {
        public const float ShowSeconds = 5f;
        const float FadeIn = 0.3f;
        const float FadeOut = 0.5f;

        public PoolGameManager game;

        CanvasGroup group;
        float shownAt = -1f;
        float hideAt;

        public static MapHostIntro Create(RectTransform parent, PoolGameManager game)
        {
            var rt = UiKit.Rect("MapHostIntro", parent);
            UiKit.Anchor(rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-340f, -330f), new Vector2(340f, -126f));
            var intro = rt.gameObject.AddComponent<MapHostIntro>();
            intro.game = game;
            intro.group = rt.gameObject.AddComponent<CanvasGroup>();
            intro.group.alpha = 0f;
            return intro;
        }

        /// <summary>The hosted map this match is played on, or null.</summary>
        static CharacterMap HostedMap(PoolGameManager game)
        {
            var session = NetSession.Instance;
            if (!game || game.Mode != GameMode.Online || !session || string.IsNullOrEmpty(session.MapId)) return null;
            var map = MapCatalog.Resolve(session.MapId);
            return map != null && map.HasHost && MapCatalog.Host(map) != null ? map : null;
        }

        void Start()
        {
            var map = HostedMap(game);
            if (map == null)
            {
                gameObject.SetActive(false);
                return;
            }
            var host = MapCatalog.Host(map);
            // One of the host's lines; a map without any still introduces its host.
            string line = map.welcome != null && map.welcome.Count > 0
                ? map.welcome[Random.Range(0, map.welcome.Count)].text : "";
            Build((RectTransform)transform, map, host, line);
            shownAt = Time.unscaledTime;
            hideAt = shownAt + ShowSeconds;
            MusicPlayer.HoldTheme(map.hostCharacterId, ShowSeconds);
        }

        void Build(RectTransform rt, CharacterMap map, StoryCharacter host, string line)
        {
            var card = UiKit.CardPanel("Card", rt);
            UiKit.Stretch(card.rectTransform);
            var rim = card.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
            rim.effectDistance = new Vector2(2f, -2f);
            // The whole card is the dismiss button.
            var dismiss = card.gameObject.AddComponent<Button>();
            dismiss.transition = Selectable.Transition.None;
            dismiss.onClick.AddListener(Dismiss);

            var preview = UiKit.Rect("Preview", card.transform);
            UiKit.Anchor(preview, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(16f, 16f), new Vector2(276f, -16f));
            MapPreview.Build(preview, map);

            var eyebrow = UiKit.Eyebrow("Eyebrow", card.transform, "Welcome to " + map.displayName);
            UiKit.Anchor(eyebrow.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(296f, -44f), new Vector2(-20f, -16f));
            string who = string.IsNullOrEmpty(host.title) ? host.displayName : host.displayName + ", " + host.title;
            var name = UiKit.Heading("Host", card.transform, who, 28);
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 18;
            name.resizeTextMaxSize = 28;
            UiKit.Anchor(name.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(296f, -86f), new Vector2(-20f, -44f));
            var words = UiKit.Label("Line", card.transform, string.IsNullOrEmpty(line) ? map.tagline : "“" + line + "”",
                22, TextAnchor.UpperLeft, UiKit.Cream, FontStyle.Italic);
            words.supportRichText = false;
            UiKit.Anchor(words.rectTransform, Vector2.zero, Vector2.one, new Vector2(296f, 16f), new Vector2(-20f, -96f));
        }

        void Dismiss() => hideAt = Mathf.Min(hideAt, Time.unscaledTime);

        void Update()
        {
            if (shownAt < 0f) return;
            float now = Time.unscaledTime;
            float alpha = Mathf.Min(Mathf.Clamp01((now - shownAt) / FadeIn), Mathf.Clamp01(1f - (now - hideAt) / FadeOut));
            group.alpha = alpha;
            // Gone once faded, so it catches no tap meant for the table.
            group.blocksRaycasts = now < hideAt;
            if (now >= hideAt + FadeOut) gameObject.SetActive(false);
        }
    }
}
