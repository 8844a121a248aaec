using System;
using System.Collections.Concurrent;
using ElteRel.Game;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Ads
{
    /// <summary>
    /// Ad service seam. No ad provider is linked, so this compiles with no native
    /// dependency and every ad call fails soft (reward denied, gameplay untouched).
    /// </summary>
    public class AdManager : MonoBehaviour
    {
        /// <summary>
        /// Completion callbacks may arrive off the main thread; they wait here and run in Update.
        /// </summary>
        private static readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();

        public static AdManager Instance { get; private set; }
        /// <summary>
        /// -999 keeps the first ad unblocked: at startup, now - (-999) already exceeds both gaps.
        /// </summary>
        private static float lastInterstitialAt = -999f;
        private static float lastRewardedClosedAt = -999f;
        /// <summary>True iff a real ad provider is linked; none is today.</summary>
        public static bool Supported { get { return false; } }

        /// <summary>True only while the SDK reported a loaded rewarded ad.</summary>
        public static bool RewardedReady { get { return Instance && Instance.rewardedIsReady; } }

        /// <summary>Fires whenever Showing or RewardedReady changes, so screens can refresh.</summary>
        public static event Action Changed;
        private bool rewardedIsReady;
        public static bool Showing { get; private set; }
        public static int RewardsGranted { get; private set; }

        /// <summary>Whether a banner should be on screen right now.</summary>
        public static bool BannerWanted { get; set; }

        /// <summary>
        /// Creates the host only when a provider is linked, so unsupported builds add no object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (Supported) Ensure();
        }

        /// <summary>
        /// Runs at the start of every play session, so the statics reset even when Domain Reload is
        /// disabled in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            Changed = null;
            lastInterstitialAt = lastRewardedClosedAt = -999f;
            Showing = false;
            BannerWanted = false;
            PreviewDensity = density = 0f;
            RewardsGranted = 0;
            while (mainThread.TryDequeue(out _)) { } // no stale callbacks across a Domain Reload
        }

        public static AdManager Ensure()
        {
            // Unity's bool check also treats a destroyed instance as missing.
            if (Instance) return Instance;
            GameObject host = new GameObject("AdManager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // AddComponent runs Awake at once, which sets Instance before this returns.
            return host.AddComponent<AdManager>();
        }

        /// <summary>Main-thread mailbox for completion callbacks.</summary>
        private static void Post(Action action)
        {
            mainThread.Enqueue(action);
        }

        private void Awake()
        {
            // Keeps a single instance; a second copy destroys its own object.
            if (Instance && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        private void Update()
        {
            while (mainThread.TryDequeue(out Action action))
            {
                // Each callback is isolated, so one exception is logged without dropping the rest
                // of the queue.
                try { action(); } catch (Exception exception) { Debug.LogException(exception); }
            }
            ApplyBannerVisibility();
        }

        private static void RaiseChanged() => Changed?.Invoke();

        // --- Policy (all static + deterministic so the headless tests drive it) ------

        /// <summary>Runs <paramref name="next"/> either after an interstitial closes, or
        /// immediately when none is shown.</summary>
        public static void AfterMatch(Action next)
        {
            // next runs here only when no interstitial took it over; a null next is allowed.
            if (!Instance || !Instance.TryShowInterstitial(next))
                next?.Invoke();
        }

        /// <summary>One completion callback exactly, whichever way it resolves.</summary>
        public static void ShowRewarded(Action<bool> done)
        {
            // Real time ignores Time.timeScale, so a paused game still counts toward the gap.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!Instance || !CanStartRewarded(now) || !Instance.TryShowRewarded(done))
                done?.Invoke(false);
        }

        /// <summary>Rewarded spacing measured from the previous watch's close event.</summary>
        public static bool CanStartRewarded(float now)
        {
            // Example: closed at 100 s and now is 101.5 s, which gives 1.5 < 2, so the ad is
            // refused.
            return !Showing && now - lastRewardedClosedAt >= AdsConfig.RewardedMinGapSeconds;
        }

        /// <summary>Pay exactly once per matching reward — the SDK may call back twice.</summary>
        public static bool GrantRewardOnce(ref bool paid)
        {
            // The caller owns paid and must keep one flag per reward, so a duplicate callback pays
            // nothing.
            if (paid) return false;
            paid = true;
            Wallet.GrantGold(AdsConfig.RewardedGold, "rewarded ad");
            RewardsGranted++;
            return true;
        }

        /// <summary>Gates: spacing cap, no ad already up, and an initialized match must be
        /// an offline game that is over.</summary>
        public static bool InterstitialAllowed(float now)
        {
            if (Showing) return false;
            if ((now - lastInterstitialAt) < AdsConfig.InterstitialMinGapSeconds) return false;
            // With no game found, or one that is not initialized, the interstitial is allowed.
            PoolGameManager game = FindAnyObjectByType<PoolGameManager>();
            if (game && game.IsInitialized
                && (game.Mode == GameMode.Online || game.State != GameState.GameOver)) return false;
            return true;
        }

        /// <summary>Test hook: clears the static frequency caps.</summary>
        public static void ResetGapsForTests()
        {
            lastInterstitialAt = lastRewardedClosedAt = -999f;
            Showing = false;
        }

        // --- Native surface ----------------------------------------------------------

        /// <summary>0 means "use the screen's density" via <see cref="Density"/>. Test hook:
        /// lets the desktop run exercise the banner placement math.</summary>
        public static float PreviewDensity { get; set; }
        private static float density;
        /// <summary>Whether the banner could ever show here: a linked provider, or a
        /// test-only density (<see cref="PreviewDensity"/>).</summary>
        public static bool BannerPossible { get { return Supported || PreviewDensity > 0f; } }

        // --- Banner placement math ----------------------------------------------------

        public static float Density
        {
            get
            {
                // The test override wins over the measured value.
                if (PreviewDensity > 0f) return PreviewDensity;
                if (density > 0f) return density;
                // Screen.dpi is 0 when unknown, which falls back to 160 dpi and density 1; 480 dpi
                // gives 3. The result is cached.
                if (density <= 0f) density = (Screen.dpi > 0 ? Screen.dpi : 160f) / 160f;
                return density;
            }
        }

        /// <summary>The standard 320x50 dp rect, in Unity screen
        /// coordinates (bottom-left origin): horizontally centered, flush to the
        /// device safe area's bottom edge.</summary>
        public static Rect BannerScreenRect
        {
            get
            {
                if (!BannerPossible) return Rect.zero;
                float d = Density;
                Rect safe = Screen.safeArea;
                // At density 3 the banner is 960 x 150 px; x centers on the full screen width, and
                // y sits on the safe area's bottom.
                float width = AdsConfig.BannerWidthDp * d;
                return new Rect((Screen.width * 0.5f) - (width * 0.5f), safe.yMin,
                    width, AdsConfig.BannerHeightDp * d);
            }
        }

        /// <summary>
        /// The bottom inset a page must reserve so its own content clears the banner;
        /// zero where no banner is possible.
        /// </summary>
        public static float BannerClearancePixels
        {
            get
            {
                if (!BannerPossible) return 0f;
                // At density 3 this is 16 * 3 = 48 px.
                return AdsConfig.BannerClearanceDp * Density;
            }
        }

        private void ApplyBannerVisibility() { /* no ad provider linked */ }

        /// <summary>
        /// Returning false makes AfterMatch run next itself and ShowRewarded report false.
        /// </summary>
        private bool TryShowInterstitial(Action next) { return false; }

        private bool TryShowRewarded(Action<bool> done) { return false; }
    }
}
