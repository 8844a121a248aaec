using System;
using System.Text;
using ElteRel.Net;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    /// <summary>
    /// Builds and shares the ElteRel invite message. When the sender is signed in, their username is
    /// added as the last line of the message.
    /// </summary>
    public static class ShareInvite
    {
        public const string PlayStoreUrl = "https://play.google.com/store/apps/details?id=elterel.game";
        public const string DesktopUrl = "https://games.example/games.html#elterel-release";
        public const string Subject = "Join me on ElteRel!";
        static GameObject chooser;

        /// <summary>
        /// True while the Invite chooser is open — so a caller with its own Escape handling (the in-match
        /// menu) can defer to the chooser instead of closing its parent panel.
        /// </summary>
        public static bool ChooserOpen => chooser && chooser.activeSelf;

        public static string Message(string username)
        {
            var b = new StringBuilder()
                .Append("Hi,\n")
                .Append("I'm playing ElteRel and thought you'd enjoy it too.\n")
                .Append("Download now: ").Append(PlayStoreUrl).Append("\n")
                .Append("Prefer playing on a desktop?\n")
                .Append("Play the desktop version here:\n")
                .Append(DesktopUrl).Append("\n")
                .Append("See you in the game!");
            // A null or whitespace-only username adds no line. Otherwise it is trimmed, so "  ace
            // " becomes a last line "ace".
            if (!string.IsNullOrWhiteSpace(username))
                b.Append('\n').Append(username.Trim());
            return b.ToString();
        }

        /// <summary>The message as sent right now — the signed-in username, or none as a guest.</summary>
        public static string Message() => Message(AccountClient.LoggedIn ? AccountClient.Username : "");

        /// <summary>
        /// EscapeDataString encodes the newlines, '&amp;' and '?' in the message, so the text can't
        /// split the query.
        /// </summary>
        public static string WhatsAppUrl(string message) => "https://wa.me/?text=" + Uri.EscapeDataString(message);
        /// <summary>
        /// Both subject and body are escaped, so an '&amp;' in either can't start a new mailto
        /// field.
        /// </summary>
        public static string MailUrl(string message) => "mailto:?subject=" + Uri.EscapeDataString(Subject) +
                                                       "&body=" + Uri.EscapeDataString(message);

        /// <summary>Opens the chooser — WhatsApp, Email, or Copy. Works the same everywhere.</summary>
        public static void Share(Action<string> notice = null) => OpenChooser(notice);

        static void Copy(Action<string> notice)
        {
            GUIUtility.systemCopyBuffer = Message();
            notice?.Invoke("Invite message copied. Paste it to a friend in any app.");
        }

        /// <summary>
        /// A simple card with the three ways to send the invite and a Cancel. Every option closes it again,
        /// so it never strands the player behind an overlay.
        /// </summary>
        public static void OpenChooser(Action<string> notice = null)
        {
            // Closing any earlier chooser first keeps only one overlay open, so the static field
            // always tracks the one on screen.
            CloseChooser();
            var canvas = UiKit.OverlayCanvas("ShareInvite");
            chooser = canvas.gameObject;
            var dim = UiKit.Panel("Dim", canvas.transform, new Color(0, 0, 0, 0.6f), raycast: true);
            UiKit.Stretch(dim.rectTransform, 0);

            // A boxed card (not a bare scrim) so the dialog reads as a dialog on every screen size.
            var card = UiKit.CardPanel("Card", dim.transform);
            // 600 wide, 580 tall: the three share buttons plus Cancel sit 80 apart, so 64-tall buttons never
            // overlap.
            UiKit.FitToScreen(card.rectTransform);
            // The offsets of ±300 by ±290 around the centre give a 600 by 580 card.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                         new Vector2(-300, -290), new Vector2(300, 290));

            var title = UiKit.Heading("Title", card.transform, "Invite a friend", 42, TextAnchor.MiddleCenter);
            UiKit.Anchor(title.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                         new Vector2(20, -86), new Vector2(-20, -24));
            var sub = UiKit.Label("Subtitle", card.transform, "How do you want to send it?", 21,
                                  TextAnchor.MiddleCenter, UiKit.Muted);
            UiKit.Anchor(sub.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                         new Vector2(20, -124), new Vector2(-20, -90));

            var options = new (string label, Action act)[]
            {
                ("WhatsApp", () => SiteLinks.Open(WhatsAppUrl(Message()))),
                ("Email", () => SiteLinks.Open(MailUrl(Message()))),
                ("Copy Message", () => Copy(notice))
            };
            // The first button spans 146 to 210 below the card top, the next 226 to 290, then 306
            // to 370. That leaves a 16 gap between buttons and keeps them above Cancel, which
            // starts 496 below the top.
            var y = -146;
            foreach (var (label, act) in options)
            {
                var captured = act;
                // The action runs before the chooser closes. Message() is built at click time, so
                // it uses the sign-in state of that moment.
                var b = UiKit.Button(label, card.transform, label, () => { captured(); CloseChooser(); },
                                     UiKit.ButtonStyle.Primary, 24, 64);
                UiKit.Anchor(b.transform as RectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                             new Vector2(-200, y - 64), new Vector2(200, y));
                y -= 80;
            }
            var cancel = UiKit.Button("Cancel", card.transform, "Cancel", CloseChooser,
                                      UiKit.ButtonStyle.Ghost, 22, 56);
            UiKit.Anchor(cancel.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                         new Vector2(-130, 28), new Vector2(130, 84));
        }

        public static void CloseChooser()
        {
            // Destroy takes effect later in the frame, so clearing the field is what makes
            // ChooserOpen report false straight away.
            if (chooser) UnityEngine.Object.Destroy(chooser);
            chooser = null;
        }
    }
}
