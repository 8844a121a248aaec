/*
 * Builds and updates a small currency readout. Create makes the panel, adds a gold chip, then
 * optionally a separator and a gems chip, and a warning label that sits outside the row layout,
 * and fills them all once. While enabled, the bar listens to PlayerDataService.Changed and
 * rewrites every text from PlayerDataService.Data.
 */
namespace ElteRel.UI
{
    using ElteRel.Progression;
    using UnityEngine;
    using UnityEngine.UI;

    // Gold and, optionally, premium readout, top-right by default.
    // With Wallet.Unlimited the figures read ∞.

    public class CurrencyBar : MonoBehaviour
    {
        public Text goldText;
        public Text premiumText;
        public Text warningText;

        // anchor/offset place the bar, pivoted by the anchor; without showPremium only the
        // GOLD chip shows.
        public static CurrencyBar Create(Transform parent, Vector2? anchor = null, Vector2? offset = null, bool showPremium = false)
        {
            // The default corner is the top right; because the pivot equals the anchor, the offset
            // counts from that corner, so (-40, -40) moves the bar 40 px in from both edges.
            Vector2 a = anchor ?? new Vector2(1f, 1f);
            Vector2 o = offset ?? new Vector2(-40f, -40f);

            Image bar = UiKit.Panel("CurrencyBar", parent, new Color(0.04f, 0.045f, 0.050f, 0.86f), 26);
            RectTransform rt = bar.rectTransform;
            rt.anchorMin = rt.anchorMax = a;
            rt.pivot = a;
            rt.anchoredPosition = o;
            // 380 px wide with both chips, 210 with gold alone; 56 px tall.
            rt.sizeDelta = new Vector2(showPremium ? 380f : 210f, 56f);
            bar.gameObject.AddComponent<Outline>().effectColor = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.30f);

            // On an active object AddComponent runs OnEnable at once, which subscribes and calls
            // Refresh before any Text is assigned; Refresh's null checks allow for that.
            CurrencyBar cb = bar.gameObject.AddComponent<CurrencyBar>();
            HorizontalLayoutGroup hl = UiKit.Row(bar, 10f, 0, TextAnchor.MiddleCenter);
            hl.padding = new RectOffset(18, 18, 8, 8);

            cb.goldText = Chip(bar.transform, "Gold", CurrencyIcons.Coin);
            if (showPremium)
            {
                Image sep = UiKit.Panel("Sep", bar.transform, new Color(1f, 1f, 1f, 0.15f));
                UiKit.Size(sep, 30f, 1.5f);
                cb.premiumText = Chip(bar.transform, "Gems", CurrencyIcons.Gem);
            }

            cb.warningText = UiKit.Label("Warning", rt, "", 16, TextAnchor.UpperRight, new Color(1f, 0.72f, 0.55f), FontStyle.Italic);
            // ignoreLayout stops the row from sizing or placing the label, so only the Anchor call
            // positions it.
            cb.warningText.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            UiKit.Anchor(cb.warningText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(-300f, -48f), new Vector2(0f, -6f));

            cb.Refresh();
            return cb;
        }

        private static Text Chip(Transform parent, string name, Sprite sprite)
        {
            Image icon = UiKit.Panel(name + "Icon", parent, Color.white);
            icon.sprite = sprite;
            icon.type = Image.Type.Simple;
            icon.preserveAspect = true;
            UiKit.Size(icon, 34f, 34f);
            Shadow sh = icon.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.55f);
            sh.effectDistance = new Vector2(1f, -2f);
            Text t = UiKit.Label(name, parent, "0", 24, TextAnchor.MiddleLeft, UiKit.Cream, FontStyle.Bold);
            UiKit.Size(t, 40f, 130f, 1f);
            return t;
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps a disabled or destroyed bar
            // from receiving changes; the immediate Refresh catches changes made while it was
            // disabled.
            PlayerDataService.Changed += Refresh;
            Refresh();
        }
        private void OnDisable() { PlayerDataService.Changed -= Refresh; }

        public void Refresh()
        {
            PlayerData d = PlayerDataService.Data;
            // N0 adds thousands separators and no decimals in the current culture, e.g. 12345
            // becomes 12,345 in English.
            string gold = Wallet.Unlimited ? "∞" : d.gold.ToString("N0");
            string premium = Wallet.Unlimited ? "∞" : d.premium.ToString("N0");
            // Rich-text tags set the currency name smaller and tinted after the figure.
            if (goldText) goldText.text = gold + " <size=16><color=#C9B98A>Gold</color></size>";
            if (premiumText) premiumText.text = premium + " <size=16><color=#B9A3E0>Gems</color></size>";
            // A null warning clears the label.
            if (warningText) warningText.text = PlayerDataService.LoadWarning ?? "";
        }
    }
}
