// Stand-in for the Unity engine (not Unity's code): rendering, the screen, written from the game's calls.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public string name;
    }

    // The screen is a 1920x1080 display shown full-screen until SetResolution changes it. A full-screen
    // resolution becomes the display's own (currentResolution); a windowed one leaves the display as it was.
    public static class Screen
    {
        static int w = 1920, h = 1080, displayW = 1920, displayH = 1080, refresh = 60;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        public static int width => w;
        public static int height => h;
        /// <summary>
        /// Fixed at 96 in this stub, whereas Unity reports the display's DPI, or 0 when it cannot
        /// tell.
        /// </summary>
        public static float dpi => 96f;
        /// <summary>
        /// Always the whole screen here; on devices with notches or rounded corners Unity gives a
        /// smaller safe area.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, w, h);

        public static Resolution currentResolution => new Resolution { width = displayW, height = displayH, refreshRate = refresh };
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = displayW, height = displayH, name = "Display" };

        public static FullScreenMode fullScreenMode
        {
            get => mode;
            set => SetResolution(w, h, value);
        }

        public static bool fullScreen
        {
            get => mode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;

        public static void SetResolution(int width, int height, bool fullscreen) =>
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            if (preferredRefreshRate > 0) refresh = preferredRefreshRate;
            SetResolution(width, height, fullscreen);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            if (preferredRefreshRate > 0) refresh = preferredRefreshRate;
            SetResolution(width, height, fullscreenMode);
        }

        /// <summary>
        /// Width, height and mode change at once in this stub, while Unity applies a resolution
        /// change when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            w = Mathf.Max(1, width);
            h = Mathf.Max(1, height);
            mode = fullscreenMode;
            if (mode != FullScreenMode.Windowed) { displayW = w; displayH = h; }
        }
    }
}
