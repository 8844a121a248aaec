using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ElteRel.Core {
  // Scene-independent: the desktop window is kept within a minimum size and an aspect
  // band, re-checked once a drag of the window edge has settled.
  public sealed class DisplaySetup : MonoBehaviour {
    public const int MinWidth = 640, MinHeight = 360; // width >= 16:9 at the height floor: the menu's natural minimum
    /// <summary>
    /// The aspect band runs from 5:4 to 21:9.
    /// </summary>
    public const float MinAspect = 1.25f, MaxAspect = 2.3333333f;
    public const int DefaultWidth = 1600, DefaultHeight = 900;
    public const float SettleSeconds = 0.4f;
    const string FittedKey = "ElteRel.WindowFitted";

    public static readonly Vector2 DesignResolution = new Vector2(1920f, 1080f);

    public static DisplaySetup Instance { get; private set; }
    Vector2Int lastSize;
    float changedAt = -1f;

    public const float UiScale = 1.3f;
    Vector2Int windowedSize = new Vector2Int(DefaultWidth, DefaultHeight); // the size to restore when leaving fullscreen

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() {
      if (Application.isMobilePlatform) LandscapeOnly();
      // Applies the canvas fit to every scene loaded later.
      SceneManager.sceneLoaded += (_, __) => FitCanvases(); // sub-canvas siblings, and scenes loaded later
      if (Instance) return;
      var go = new GameObject("DisplaySetup");
      DontDestroyOnLoad(go);
      go.AddComponent<DisplaySetup>();
    }

    public static void LandscapeOnly() {
      Screen.autorotateToPortrait = false;
      Screen.autorotateToPortraitUpsideDown = false;
      Screen.autorotateToLandscapeLeft = true;
      Screen.autorotateToLandscapeRight = true;
      // Turns a portrait start to landscape before autorotation is handed back, limited to the
      // landscape sides.
      if (Screen.orientation == ScreenOrientation.Portrait || Screen.orientation == ScreenOrientation.PortraitUpsideDown)
        Screen.orientation = ScreenOrientation.LandscapeLeft;
      Screen.orientation = ScreenOrientation.AutoRotation;
    }

    // Idempotent.
    public static void FitCanvases() {
      foreach (var scaler in FindObjectsByType<CanvasScaler>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Fit(scaler);
    }

    public static void Fit(CanvasScaler scaler) {
      if (!scaler || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return; // pixel-literal canvases stay 1:1
      // Expand keeps the whole reference area visible and never crops it.
      scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
      scaler.referenceResolution = CanvasReference;
    }

    /// <summary>
    /// 1920x1080 / 1.3 ≈ 1477x831, so the UI draws 1.3 times larger than at the design size.
    /// </summary>
    public static Vector2 CanvasReference => DesignResolution / UiScale;

    // One constant both for the scalers and for everything that measures the layout back
    // out of pixels, so the two can never disagree about the canvas.
    public static float CanvasScale {
      get {
        var r = CanvasReference;
        // This matches Expand's choice of the smaller ratio, giving 1.3 at 1920x1080. The floor
        // keeps a zero-sized window from producing zero.
        return Mathf.Max(1e-4f, Mathf.Min(Screen.width / r.x, Screen.height / r.y));
      }
    }

    void Awake() {
      // Only one instance is kept; any later copy destroys itself.
      if (Instance && Instance != this) {
        Destroy(gameObject);
        return;
      }
      Instance = this;
      lastSize = new Vector2Int(Screen.width, Screen.height);
      if (Screen.fullScreenMode == FullScreenMode.Windowed) windowedSize = lastSize; // a -screen-width boot is our size
      FitFirstWindow();
    }

    // Honours a -screen-* flag when one is present; otherwise, once per install, fits a
    // windowed first boot to the display. The marker is saved first.
    void FitFirstWindow() {
      if (Application.isMobilePlatform || Application.isBatchMode || Application.isEditor || HasCommandLineSize()) return;
      if (PlayerPrefs.GetInt(FittedKey, 0) == 1) return;
      PlayerPrefs.SetInt(FittedKey, 1);
      PlayerPrefs.Save();
      // A fullscreen first boot also uses up the one-time fit, because the marker is already
      // saved.
      if (Screen.fullScreenMode != FullScreenMode.Windowed) return;
      var target = FirstWindowSize(Screen.currentResolution.width, Screen.currentResolution.height);
      if (target.x == Screen.width && target.y == Screen.height) return; // the window already has that size
      Screen.SetResolution(target.x, target.y, FullScreenMode.Windowed);
      // Updating lastSize here means Update won't treat this resize as a drag.
      windowedSize = lastSize = target;
    }

    // The window a first-time player opens to: a 16:9 window filling about 85% of the display, through
    // the same clamp the drag rule uses, so the minimum window and aspect band still hold. No display to
    // measure (-batchmode) returns the DefaultWidth/DefaultHeight a fresh install already opens at.
    public static Vector2Int FirstWindowSize(int displayWidth, int displayHeight) {
      if (displayWidth <= 0 || displayHeight <= 0) return new Vector2Int(DefaultWidth, DefaultHeight);
      // On a 1920x1080 display this gives 1600x900. On a 1366x768 display it gives 1161x653.
      float width = Mathf.Min(DefaultWidth, displayWidth * 0.85f, displayHeight * 0.85f * 16f / 9f);
      return ClampWindow(Mathf.RoundToInt(width), Mathf.RoundToInt(width * 9f / 16f), displayWidth, displayHeight);
    }

    // Detected by flag name.
    static bool HasCommandLineSize() {
      foreach (var arg in System.Environment.GetCommandLineArgs())
        if (arg == "-screen-width" || arg == "-screen-height" || arg == "-screen-fullscreen") return true;
      return false;
    }
    void OnDestroy() {
      if (Instance == this) Instance = null;
    }

    public static bool IsFullscreen => Screen.fullScreenMode != FullScreenMode.Windowed;

    public void SetFullscreen(bool on) {
      if (Application.isMobilePlatform || on == IsFullscreen) return;
      if (on) {
        // Remembers the windowed size before it is replaced by the display size.
        windowedSize = new Vector2Int(Screen.width, Screen.height);
        var dm = Screen.mainWindowDisplayInfo; // the display the window is on, not necessarily the primary
        int w = dm.width > 0 ? dm.width : Screen.currentResolution.width, h = dm.height > 0 ? dm.height : Screen.currentResolution.height;
        Screen.SetResolution(w, h, FullScreenMode.FullScreenWindow); // the refresh rate is Unity's to choose
      } else {
        // The saved size is clamped again because the display may have changed since.
        var s = ClampWindow(windowedSize.x, windowedSize.y, Screen.currentResolution.width, Screen.currentResolution.height);
        Screen.SetResolution(s.x, s.y, FullScreenMode.Windowed);
      }
    }

    public void ToggleFullscreen() => SetFullscreen(!IsFullscreen);

    void Update() {
      if (Application.isMobilePlatform || Application.isBatchMode || Application.isEditor) return;
      if (F11PressedThisFrame()) ToggleFullscreen();
      if (Screen.fullScreenMode != FullScreenMode.Windowed) return; // fullscreen sizes are the monitor's
      var size = new Vector2Int(Screen.width, Screen.height);
      // Clamping waits until the size has held for SettleSeconds, so it doesn't fight a drag in
      // progress.
      if (size != lastSize) { // still being dragged
        lastSize = size;
        changedAt = Time.unscaledTime;
        return;
      }
      // A negative changedAt means no resize is pending.
      if (changedAt < 0f || Time.unscaledTime - changedAt < SettleSeconds) return;
      changedAt = -1f;
      var clamped = ClampWindow(size.x, size.y, Screen.currentResolution.width, Screen.currentResolution.height);
      if (clamped != size) {
        Debug.Log($"[ElteRel] Window {size.x}x{size.y} adjusted to {clamped.x}x{clamped.y} (min {MinWidth}x{MinHeight}, aspect {MinAspect:0.##}..{MaxAspect:0.##})");
        Screen.SetResolution(clamped.x, clamped.y, FullScreenMode.Windowed);
        lastSize = clamped;
      }
      // Becomes the size restored when leaving fullscreen.
      windowedSize = clamped;
    }

    public static Vector2Int ClampWindow(int width, int height, int displayWidth, int displayHeight) {
      if (displayWidth <= 0) displayWidth = 3840; // -batchmode reports no display
      if (displayHeight <= 0) displayHeight = 2160;
      // Width is clamped to between 640 and the display width. Height is only floored here.
      float w = Mathf.Clamp(width, MinWidth, Mathf.Max(MinWidth, displayWidth)), h = Mathf.Max(height, MinHeight);
      // Aspect is corrected through height alone: 640x600 becomes 640x512, and 2000x640 becomes
      // 2000x857.
      if (w / h < MinAspect) h = w / MinAspect;
      if (w / h > MaxAspect) h = w / MaxAspect;
      // A window taller than the display takes the display height, and its width is pulled back
      // into the aspect band.
      if (h > displayHeight) {
        h = displayHeight;
        w = Mathf.Clamp(w, h * MinAspect, h * MaxAspect);
      }
      if (h < MinHeight) { // minimum display < 640x360: the minimum window stands
        h = MinHeight;
        w = Mathf.Max(w, h * MinAspect);
      }
      return new Vector2Int(Mathf.RoundToInt(w), Mathf.RoundToInt(h));
    }

    // Input System, not Input.GetKeyDown: this project's active handler is InputSystemOnly,
    // where the legacy API throws rather than returning false.
    static bool F11PressedThisFrame() => Keyboard.current != null && Keyboard.current.f11Key.wasPressedThisFrame;

    /// <summary>
    /// Clears the instance when play starts without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Instance = null;
  }
}
