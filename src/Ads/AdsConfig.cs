/*
 * Chooses between test and live ad ids. Live ids are used only when LiveBuild is on and the app,
 * banner and interstitial live ids all pass Valid; otherwise each id getter returns its test id.
 * The rewarded unit is checked separately, so live ids can be in use while RewardedUnitId returns
 * null. The class also holds banner size in dp and the spacing and reward constants for ads.
 */
namespace ElteRel.Ads
{
    /// <summary>Ad ids, banner geometry and ad pacing.</summary>
    public static class AdsConfig
    {
        public const string TestAndroidAppId = "ca-app-pub-3940256099942544~3347511713";
        public const string TestBannerUnitId = "ca-app-pub-3940256099942544/6300978111";
        public const string TestInterstitialUnitId = "ca-app-pub-3940256099942544/1033173712";
        public const string TestRewardedUnitId = "ca-app-pub-3940256099942544/5224354917";
        public const string LiveAndroidAppId = "ca-app-pub-YOUR_PUBLISHER_ID~YOUR_APP_ID";
        public const string LiveBannerUnitId = "ca-app-pub-YOUR_PUBLISHER_ID/YOUR_BANNER_UNIT_ID";
        public const string LiveInterstitialUnitId = "ca-app-pub-YOUR_PUBLISHER_ID/YOUR_INTERSTITIAL_UNIT_ID";
        public const string LiveRewardedUnitId = "";
        public const bool LiveBuild = false;

        public const float BannerWidthDp = 320f;
        public const float BannerHeightDp = 50f;
        public const float BannerClearanceDp = 16f;

        public const float InterstitialDelaySeconds = 0.6f;
        public const int RewardedGold = 500;
        public const float InterstitialMinGapSeconds = 180f;
        public const float RewardedMinGapSeconds = 2f;

        public static bool LiveIdsComplete
        {
            get
            {
                // The live rewarded id is not checked here, so it never stops the switch to live
                // ids.
                return Valid(LiveAndroidAppId, '~') && Valid(LiveBannerUnitId, '/') && Valid(LiveInterstitialUnitId, '/');
            }
        }

        public static bool UseLiveIds { get { return LiveBuild && LiveIdsComplete; } }

        public static string AndroidAppId { get { return UseLiveIds ? LiveAndroidAppId : TestAndroidAppId; } }

        /// <summary>
        /// Lets a caller ask for live ids without the LiveBuild switch, but still falls back to the
        /// test app id when any live id fails Valid.
        /// </summary>
        public static string AndroidAppIdFor(bool live)
        {
            if (!live || !LiveIdsComplete) return TestAndroidAppId;
            return LiveAndroidAppId;
        }

        /// <summary>A rewarded unit exists: always for test ids, for live ids only once one is set.</summary>
        public static bool RewardedAvailable
        {
            get { return !UseLiveIds || Valid(LiveRewardedUnitId, '/'); }
        }

        public static string BannerUnitId { get { return UseLiveIds ? LiveBannerUnitId : TestBannerUnitId; } }

        public static string InterstitialUnitId { get { return UseLiveIds ? LiveInterstitialUnitId : TestInterstitialUnitId; } }

        /// <summary>Null when no rewarded unit is available.</summary>
        public static string RewardedUnitId
        {
            get
            {
                if (!RewardedAvailable) return null;
                return UseLiveIds ? LiveRewardedUnitId : TestRewardedUnitId;
            }
        }

        public static bool UsingTestIds
        {
            // Tests the resolved app id against the test prefix instead of reading UseLiveIds.
            get { return AndroidAppId.StartsWith("ca-app-pub-3940256099942544"); }
        }

        public static string Describe()
        {
            if (!UseLiveIds) return "AdMob TEST ids (development: test ads only, never paid)";
            return "AdMob LIVE ids (production build)";
        }

        /// <summary>
        /// The ca-app-pub- prefix fills indexes 0 to 10, so a separator index above 11 leaves at
        /// least one character between prefix and separator; null or empty ids fail.
        /// </summary>
        private static bool Valid(string id, char separator)
        {
            return !string.IsNullOrEmpty(id) && id.StartsWith("ca-app-pub-") && id.IndexOf(separator) > 11;
        }
    }
}
