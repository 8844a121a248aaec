using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Links out of the game: gold text that opens its address in the browser (or the mail or chat
    /// app the address names) when clicked. The game's own pages are the ones ShareInvite sends
    /// to friends: the desktop version's page and the store page.
    /// </summary>
    public static class SiteLinks
    {
        /// <summary>The game's pages side by side, in an object named "SiteLinks" for the caller to place.</summary>
        public static RectTransform Row(Transform parent, int fontSize, TextAnchor alignment)
        {
            var row = UiKit.Rect("SiteLinks", parent);
            UiKit.Row(row, 14f, 0, alignment);
            HomeLink(row, fontSize, alignment);
            UiKit.Label("Dot", row, "·", fontSize, TextAnchor.MiddleCenter, UiKit.Muted);
            Link(row, "Get it on Google Play", ShareInvite.PlayStoreUrl, fontSize, alignment);
            return row;
        }

        /// <summary>The link to the game's home page, where the desktop version is played.</summary>
        public static Text HomeLink(Transform parent, int fontSize, TextAnchor alignment)
        {
            return Link(parent, "ElteRel on the web", ShareInvite.DesktopUrl, fontSize, alignment);
        }

        /// <summary>One link, `text` opening `url`.</summary>
        public static Text Link(Transform parent, string text, string url, int fontSize, TextAnchor alignment)
        {
            var label = UiKit.Label("Link", parent, text, fontSize, alignment, UiKit.Gold);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.raycastTarget = true;
            var button = label.gameObject.AddComponent<Button>();
            button.targetGraphic = label;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => Open(url));
            var fx = label.gameObject.AddComponent<MenuButtonFx>();
            fx.label = label;
            fx.labelColor = UiKit.Gold;
            fx.hoverLabelColor = UiTheme.BrassLight;
            fx.pressScale = 0.97f;
            return label;
        }

        /// <summary>Opens an address with the system's handler for it.</summary>
        public static void Open(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            Application.OpenURL(url);
        }
    }
}
