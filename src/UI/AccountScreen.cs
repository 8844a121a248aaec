/*
 * Builds and runs a modal account overlay with a log-in and sign-up form, a one-tap guest route,
 * and a page for the account already in use. Create builds the whole hierarchy once and leaves it
 * hidden. Open shows it and picks the mode, going to the account page whenever AccountClient
 * reports a login. Submit and PlayAsGuest call AccountClient asynchronously and copy the resulting
 * name into PlayerDataService, while the shared working flag blocks a second request. Say writes
 * every status line and mirrors it into the inbuilt keyboard, and Close raises Closed.
 */
using System;
using ElteRel.Net;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ElteRel.UI {
    /// <summary>
    /// Log in / sign up with a username and a password, or play at once as a guest. Plus the
    /// screen for an account you're already using. An account is optional.
    /// </summary>
    public class AccountScreen : MonoBehaviour {
        /// <summary>
        /// Chooses which panel Show reveals: LogIn and SignUp share the form, and SignUp adds the
        /// confirm field, while Account shows the account page instead.
        /// </summary>
        public enum Mode { LogIn, SignUp, Account }

        /// <summary>
        /// Shown twice: under the guest button on the form, and on the account page while playing
        /// as a guest.
        /// </summary>
        public const string GuestWarning =
            "Guest = no password, so nothing is saved to an account: log out, clear the app's data or reinstall and this guest (name and friends) is gone for good.";

        /// <summary>
        /// False until Build has assigned root, and it reflects root's own active flag only.
        /// </summary>
        public bool IsOpen => root && root.gameObject.activeSelf;
        public Mode Current { get; private set; }
        public InputField UsernameInput { get; private set; }
        public InputField PasswordInput { get; private set; }
        public InputField ConfirmInput { get; private set; }
        public Button SubmitButton { get; private set; }
        public Button OfflineButton { get; private set; }
        public Button GuestButton { get; private set; }
        public Text MessageText { get; private set; }
        /// <summary>The inbuilt keyboard registered for this screen's fields.</summary>
        public PoolKeyboard Keyboard { get; private set; }
        public Button KeyboardButton { get; private set; }
        /// <summary>
        /// Raised only by Close, and only when the screen was open, so closing an already hidden
        /// screen does not fire it again.
        /// </summary>
        public event Action Closed;

        private RectTransform root, form, account, guestRow;
        private Text title, help, accountText;
        private Button logInTab, signUpTab, logOutButton, keepNameButton;
        /// <summary>
        /// Set while a sign-up, log-in or guest request is awaited; Submit and PlayAsGuest return
        /// at once while it is true.
        /// </summary>
        private bool working;

        public static AccountScreen Create(Transform canvas) {
            // Layer 5 is Unity's built-in UI layer.
            var go = new GameObject("AccountScreen", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(canvas, false);
            UiKit.Stretch(go.transform as RectTransform);
            var c = go.AddComponent<Canvas>();
            // A nested Canvas with its own sorting order of 40 draws the overlay above sibling UI
            // regardless of hierarchy order.
            c.overrideSorting = true;
            c.sortingOrder = 40;
            go.AddComponent<GraphicRaycaster>();
            var screen = go.AddComponent<AccountScreen>();
            // Build must run before root is deactivated, because root is only assigned inside
            // Build.
            screen.Build();
            screen.root.gameObject.SetActive(false);
            return screen;
        }

        /// <summary>Opens it: the form for `mode` when logged out, the account page when logged in.</summary>
        public void Open(Mode mode = Mode.LogIn) {
            root.gameObject.SetActive(true);
            // The mode is chosen from the login state: Open(Mode.SignUp) while logged in shows
            // Account, and Open(Mode.Account) while logged out falls back to LogIn.
            Show(AccountClient.LoggedIn ? Mode.Account : mode == Mode.Account ? Mode.LogIn : mode);
        }

        public void Close() {
            // This guard keeps Closed from firing for a screen that is already hidden.
            if (!IsOpen) return;
            if (Keyboard) Keyboard.Hide();
            root.gameObject.SetActive(false);
            Closed?.Invoke();
        }

        /// <summary>
        /// Resets the whole view for a mode: it hides the keyboard, clears the message, swaps form
        /// and account page, and updates tabs, captions and help text. It also always blanks both
        /// password fields.
        /// </summary>
        public void Show(Mode mode) {
            Current = mode;
            if (Keyboard) Keyboard.Hide();
            MessageText.text = "";
            MessageText.color = UiKit.Cream;
            bool needsForm = mode != Mode.Account;
            form.gameObject.SetActive(needsForm);
            account.gameObject.SetActive(!needsForm);

            UiKit.SetSelected(logInTab, mode == Mode.LogIn);
            UiKit.SetSelected(signUpTab, mode == Mode.SignUp);
            ConfirmInput.gameObject.SetActive(mode == Mode.SignUp);
            title.text = mode == Mode.SignUp ? "Create Account" : mode == Mode.Account ? "Your Account" : "Log In";
            UiKit.SetCaption(SubmitButton, mode == Mode.SignUp ? "Sign Up" : "Log In");
            help.text = mode == Mode.SignUp
                ? "Choose a username: 3-16 letters, numbers or _ (no spaces). Nobody else can have it, and friends find you by it. Passwords are 6-64 characters."
                : "Already have an account? Log in with your username and password. New here? Choose Sign Up.";
            UiKit.SetCaption(OfflineButton, mode == Mode.Account ? "Continue" : "Play Offline");
            // The guest row appears only on the form and only while nobody is logged in.
            if (guestRow) guestRow.gameObject.SetActive(needsForm && !AccountClient.LoggedIn);
            // Any mode change cancels a pending second tap on guest log-out.
            logOutArmedUntil = -1f;

            bool guest = AccountClient.IsGuest;
            if (logOutButton) UiKit.SetCaption(logOutButton, guest ? "Log Out (deletes guest)" : "Log Out");
            if (keepNameButton) keepNameButton.gameObject.SetActive(guest);
            if (mode == Mode.Account) {
                accountText.text = guest
                    ? "Playing as guest <b>" + AccountClient.Username + "</b>.\n" + GuestWarning
                    + "\nSign up with a username and password to keep a name you can log back into."
                    : "Logged in as <b>" + AccountClient.Username + "</b>.\nFriends can find you by this username.";
            } else if (string.IsNullOrEmpty(UsernameInput.text) && !guest) {
                // The username is prefilled only into an empty field and never for a guest, so
                // typed text is kept and a guest name is not offered for logging in.
                UsernameInput.text = AccountClient.Username;
            }
            // Passwords never survive a mode switch, in either direction.
            PasswordInput.text = "";
            ConfirmInput.text = "";
        }

        public Button ChangePictureButton { get; private set; }

        void Build() {
            // The dim panel is the root and catches raycasts, so clicks do not reach the UI behind
            // the overlay.
            var dim = UiKit.Panel("Dim", transform, new Color(0.01f, 0.012f, 0.014f, 0.9f), raycast: true);
            root = dim.rectTransform;
            UiKit.Stretch(root);

            var card = UiKit.CardPanel("Card", root);
            UiKit.FitToScreen(card.rectTransform, 20f);
            // Centres a card of 1040 by 880 units, from offsets of ±520 and ±440 around the
            // middle.
            UiKit.Anchor(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-520f, -440f), new Vector2(520f, 440f));
            var cr = card.transform;

            UiKit.Anchor(UiKit.Label("Eyebrow", cr, "P O O L S H A R P   A C C O U N T", 18, color: UiKit.Gold,
                style: FontStyle.Bold).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(48f, -60f), new Vector2(-48f, -30f));
            title = UiKit.Heading("Title", cr, "Log In", 52);
            UiKit.Anchor(title.rectTransform, new Vector2(0, 1), new Vector2(0.6f, 1),
                new Vector2(44f, -130f), new Vector2(0f, -56f));
            // the two tabs
            var tabs = UiKit.Rect("Tabs", cr);
            UiKit.Anchor(tabs, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-460f, -124f), new Vector2(-48f, -66f));
            var tabsrow = UiKit.Row(tabs, 8f, 0, TextAnchor.MiddleLeft); tabsrow.childForceExpandWidth = true;
            logInTab = UiKit.Button("LogInTab", tabs, "Log In", () => Show(Mode.LogIn), UiKit.ButtonStyle.Plate, fontSize: 22, height: 54);
            UiKit.Size(logInTab, 54f, 0f);
            signUpTab = UiKit.Button("SignUpTab", tabs, "Sign Up", () => Show(Mode.SignUp), UiKit.ButtonStyle.Plate, fontSize: 22, height: 54);
            UiKit.Size(signUpTab, 54f, 0f);
            help = UiKit.Label("Help", cr, "", 19, color: UiKit.Muted);
            help.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(help.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(48f, -206f), new Vector2(-48f, -144f));

            form = UiKit.Rect("Form", cr);
            // The form and the account page use the same anchors and area; Show only ever
            // activates one of them.
            UiKit.Anchor(form, new Vector2(0, 0), new Vector2(1, 1), new Vector2(48f, 250f), new Vector2(-48f, -216f));
            var col = UiKit.Column(form, 14f, 0, TextAnchor.UpperLeft, true); col.childForceExpandHeight = false;
            UsernameInput = UiKit.Input("Username", form, "Username");
            PasswordInput = UiKit.Input("Password", form, "Password", 64);
            ConfirmInput = UiKit.Input("Confirm", form, "Repeat the password", 64);
            foreach (var f in new[] { PasswordInput, ConfirmInput }) {
                f.contentType = InputField.ContentType.Password;
                f.asteriskChar = '•';
            }
            // Returning '\0' rejects the typed character. The c < 128 test also drops non-ASCII
            // letters and digits, so typing é or a space inserts nothing, while the || lets an
            // underscore through on its own.
            UsernameInput.onValidateInput += (_, _, c) =>
                char.IsLetterOrDigit(c) && c < 128 || c == '_' ? c : '\0'; // letters, digits and _ only: no spaces
            // Enter in the password field submits when logging in, but on sign-up moves to the
            // confirm field instead.
            PasswordInput.onSubmit.AddListener(_ => {
                if (Current == Mode.LogIn) Submit(); else ConfirmInput.ActivateInputField();
            });
            ConfirmInput.onSubmit.AddListener(_ => Submit());
            SubmitButton = UiKit.Button("Submit", form, "Log In", Submit, UiKit.ButtonStyle.Primary, fontSize: 26, height: 66);
            // An in-game keyboard button, always there rather than only while a field is focused.
            KeyboardButton = UiKit.Button("InbuiltKeyboard", form, "Open inbuilt keyboard",
                () => Keyboard.OpenInbuilt(), UiKit.ButtonStyle.Ghost, fontSize: 19, height: 44);

            account = UiKit.Rect("Account", cr);
            UiKit.Anchor(account, new Vector2(0, 0), new Vector2(1, 1), new Vector2(48f, 250f), new Vector2(-48f, -216f));
            accountText = UiKit.Label("Who", account, "", 24, color: UiKit.Cream);
            accountText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(accountText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, -190f), new Vector2(-370f, -10f));
            ChangePictureButton = PfpPicker.AccountBadge(account, new Vector2(1, 1), new Vector2(-354f, -110f), 100f, () => (Transform)transform, out _);
            // LogOut needs two taps for a guest and one for a named account.
            logOutButton = UiKit.Button("LogOut", account, "Log Out", LogOut, UiKit.ButtonStyle.Danger, fontSize: 22, height: 58);
            UiKit.Anchor(logOutButton.transform as RectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0f, -268f), new Vector2(330f, -210f));
            keepNameButton = UiKit.Button("KeepName", account, "Sign Up to Keep a Name", () => Show(Mode.SignUp), UiKit.ButtonStyle.Primary, fontSize: 22, height: 58);
            UiKit.Anchor(keepNameButton.transform as RectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(350f, -268f), new Vector2(740f, -210f));

            MessageText = UiKit.Label("Message", cr, "", 20, TextAnchor.MiddleLeft, UiKit.Cream);
            MessageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(MessageText.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(48f, 192f), new Vector2(-48f, 246f));

            // Play Offline only closes the screen; Show recaptions it Continue on the account
            // page.
            OfflineButton = UiKit.Button("PlayOffline", cr, "Play Offline", Close, UiKit.ButtonStyle.Ghost, fontSize: 21, height: 56);
            UiKit.Anchor(OfflineButton.transform as RectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-300f, 128f), new Vector2(-48f, 184f));
            var note = UiKit.Label("Note", cr, "Bot games, Practice and the Shop work without an account.", 17, TextAnchor.MiddleLeft, UiKit.Muted);
            UiKit.Anchor(note.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(48f, 128f), new Vector2(-320f, 184f));

            // The guest route: one button, no fields.
            guestRow = UiKit.Rect("Guest", cr);
            UiKit.Anchor(guestRow, new Vector2(0, 0), new Vector2(1, 0), new Vector2(48f, 26f), new Vector2(-48f, 112f));
            UiKit.Anchor(UiKit.Panel("Rule", guestRow, new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, .25f)).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0f, -1f), new Vector2(0f, 1f));
            GuestButton = UiKit.Button("PlayAsGuest", guestRow, "Play Instantly as Guest", PlayAsGuest, UiKit.ButtonStyle.Plate, fontSize: 22, height: 62);
            UiKit.Anchor(GuestButton.transform as RectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0f, 4f), new Vector2(360f, 66f));
            var warn = UiKit.Label("GuestWarning", guestRow,
                GuestWarning, 16, TextAnchor.MiddleLeft, new Color(1f, .82f, .6f));
            warn.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiKit.Anchor(warn.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(376f, 0f), new Vector2(0f, 76f));

            // The inbuilt keyboard overlay for the three fields.
            Keyboard = PoolKeyboard.Create(root, card.rectTransform, Submit);
            Keyboard.Register(UsernameInput, "Username");
            Keyboard.Register(PasswordInput, "Password");
            Keyboard.Register(ConfirmInput, "Repeat password");
        }

        /// <summary>
        /// Validates before any network call. AccountClient.Check gets the trimmed username and the
        /// untrimmed password, so spaces inside a password count, and a null result means valid.
        /// Sign-up then also needs the confirm field to match exactly.
        /// </summary>
        async void Submit() {
            // The keyboard overlay can call this in any mode, so the account page and a pending
            // request are both refused here.
            if (working || Current == Mode.Account) return;
            string u = UsernameInput.text.Trim(), p = PasswordInput.text;
            string err = AccountClient.Check(u, p);
            if (err == null && Current == Mode.SignUp && p != ConfirmInput.text) err = "The two passwords don't match.";
            if (err != null) { Say(err, true); return; }

            working = true;
            UiKit.SetInteractable(SubmitButton, false);
            Say(Current == Mode.SignUp ? "Creating your account…" : "Logging in…", false);
            // A non-null string from either call is the error to show; null means success.
            err = Current == Mode.SignUp ? await AccountClient.SignUpAsync(u, p) : await AccountClient.LogInAsync(u, p);
            working = false;
            // The component may have been destroyed during the await, and Unity's bool check on
            // this is then false, so no destroyed UI is touched.
            if (!this) return;
            UiKit.SetInteractable(SubmitButton, true);
            if (err != null) { Say(err, true); return; }
            // The account's name becomes the player's display name.
            string who = AccountClient.Username;
            PlayerDataService.Mutate(d => { d.displayName = who; return true; });
            // Passwords are cleared after a successful call, before closing.
            PasswordInput.text = ConfirmInput.text = "";
            Close();
        }

        /// <summary>
        /// Asks AccountClient for a guest account and judges the result by the name rather than the
        /// error. No name at all is a failure, reported with err or a fallback. A name together
        /// with an error is an offline guest: the name is stored, but the screen stays open so the
        /// message can be read. A name with no error closes the screen.
        /// </summary>
        async void PlayAsGuest() {
            if (working) return;
            working = true;
            UiKit.SetInteractable(GuestButton, false);
            // Both entry buttons are disabled so neither route can start while the guest request
            // runs.
            UiKit.SetInteractable(SubmitButton, false);
            Say("Making your guest account…", false);
            string err = await AccountClient.GuestSignUpAsync();
            working = false;
            if (!this) return;
            UiKit.SetInteractable(GuestButton, true);
            UiKit.SetInteractable(SubmitButton, true);
            // Prefers the logged-in username and falls back to GuestName, which is what an offline
            // guest gets.
            string who = AccountClient.LoggedIn ? AccountClient.Username : AccountClient.GuestName;
            if (string.IsNullOrEmpty(who)) { Say(err ?? "Couldn't make a guest account. Try again.", true); return; }
            PlayerDataService.Mutate(d => { d.displayName = who; return true; });
            if (err != null) Say("You're " + who + " (offline guest): " + err + " Friends and online play start once you're connected. Tap Play Offline to go on.", true);
            else Close();
        }

        /// <summary>
        /// Unscaled-time deadline for the second log-out tap; -1 means not armed.
        /// </summary>
        float logOutArmedUntil = -1f;
        void LogOut() {
            // A guest has no password, so logging out deletes it: say so, and ask once.
            if (AccountClient.IsGuest && Time.unscaledTime > logOutArmedUntil) {
                logOutArmedUntil = Time.unscaledTime + 4f;
                UiKit.SetCaption(logOutButton, "Tap again: delete guest");
                Say("Logging out deletes this guest for good (it has no password). Tap again to confirm.", true);
                return;
            }
            AccountClient.LogOut();
            // Show(LogIn) also restores the log-out caption and disarms the window before the
            // message is written.
            Show(Mode.LogIn);
            Say("Logged out.", false);
        }

        void Say(string text, bool error) {
            MessageText.text = text;
            // Errors are drawn in a light red; other messages go back to the default cream.
            MessageText.color = error ? new Color(1f, .6f, .5f) : UiKit.Cream;
            if (Keyboard) Keyboard.SetMessage(text, error); // keep the overlay in step with the message line
        }

        // Tab moves between the fields
        void Update() {
            // Tab handling runs only while the screen is shown.
            if (!IsOpen) return;
            // While the inbuilt keyboard is open, it handles the keys.
            if (Keyboard && Keyboard.IsOpen) return;
            // The fully qualified name is needed because the Keyboard property shadows the Input
            // System's Keyboard type inside this class.
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k != null && k.tabKey.wasPressedThisFrame) {
                // Tab cycles Username, Password, then Confirm on sign-up; from any other state,
                // such as nothing focused, Confirm, or Password when logging in, it returns to
                // Username.
                if (UsernameInput.isFocused) PasswordInput.ActivateInputField();
                else if (PasswordInput.isFocused && Current == Mode.SignUp) ConfirmInput.ActivateInputField();
                else UsernameInput.ActivateInputField();
            }
        }
    }
}
