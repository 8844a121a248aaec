// Stand-in for the Unity engine (not Unity's code): uGUI graphics (Graphic, Image, RawImage, Text, effects, masks), written from the game's calls.
using System;
using System.Text;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        // What the renderer side holds from CrossFadeColor/CrossFadeAlpha: it tints the drawing and never
        // changes the Graphic's own color.
        [NonSerialized] Color m_CrossFade = Color.white;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        /// <summary>
        /// When no material is set, this getter returns null; uGUI's Graphic.material returns the
        /// default UI material instead.
        /// </summary>
        public virtual Material material { get => m_Material; set => m_Material = value; }

        public RectTransform rectTransform => EnsureRectTransform();

        // The nearest enabled Canvas at or above the graphic (found for inactive graphics too).
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        /// <summary>
        /// These dirty calls do nothing in this stub. In uGUI they register the graphic with the
        /// canvas update registry, so that its layout, mesh or material is rebuilt.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }

        // Applied at once; the duration is not waited for.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            Color c = m_CrossFade;
            if (useRGB) { c.r = targetColor.r; c.g = targetColor.g; c.b = targetColor.b; }
            if (useAlpha) c.a = targetColor.a;
            m_CrossFade = c;
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) =>
            CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;

        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin90 { BottomLeft = 0, TopLeft = 1, TopRight = 2, BottomRight = 3 }
        public enum Origin180 { Bottom = 0, Left = 1, Top = 2, Right = 3 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public bool fillCenter { get => m_FillCenter; set => m_FillCenter = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        // Sprite pixels per canvas unit.
        public float pixelsPerUnit
        {
            get
            {
                var s = overrideSprite;
                float spritePpu = s != null ? s.pixelsPerUnit : 100f;
                var c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePpu / Mathf.Max(1e-4f, reference);
            }
        }

        public override void SetNativeSize()
        {
            var s = overrideSprite;
            if (s == null) return;
            float ppu = Mathf.Max(1e-4f, pixelsPerUnit);
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
        }

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
        public float preferredWidth => PreferredSize().x;
        public float preferredHeight => PreferredSize().y;

        // A simple or filled image prefers its sprite's size; a sliced or tiled one its borders.
        Vector2 PreferredSize()
        {
            var s = overrideSprite;
            if (s == null) return Vector2.zero;
            float ppu = Mathf.Max(1e-4f, pixelsPerUnit);
            if (m_Type == Type.Sliced || m_Type == Type.Tiled)
            {
                Vector4 b = s.border;
                float m = Mathf.Max(1e-4f, m_PixelsPerUnitMultiplier);
                return new Vector2((b.x + b.z) / (ppu * m), (b.y + b.w) / (ppu * m));
            }
            return new Vector2(s.rect.width / ppu, s.rect.height / ppu);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }

        /// <summary>
        /// uGUI rounds each side of the native size to a whole number of pixels. This stub keeps
        /// the unrounded product, so a 100-pixel texture with a uvRect width of 0.333 gives 33.3
        /// here, not 33.
        /// </summary>
        public override void SetNativeSize()
        {
            if (m_Texture == null) return;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(m_Texture.width * m_UVRect.width, m_Texture.height * m_UVRect.height);
        }
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] bool m_BestFit;
        [SerializeField] int m_MinSize = 10;
        [SerializeField] int m_MaxSize = 40;
        [SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] bool m_RichText = true;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] protected string m_Text = "";

        [NonSerialized] TextGenerator m_TextCache, m_TextCacheForLayout;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public FontStyle fontStyle { get => m_FontStyle; set => m_FontStyle = value; }
        public bool resizeTextForBestFit { get => m_BestFit; set => m_BestFit = value; }
        public int resizeTextMinSize { get => m_MinSize; set => m_MinSize = value; }
        public int resizeTextMaxSize { get => m_MaxSize; set => m_MaxSize = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set => m_HorizontalOverflow = value; }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => m_VerticalOverflow = value; }
        public float lineSpacing { get => m_LineSpacing; set => m_LineSpacing = value; }

        public TextGenerator cachedTextGenerator => m_TextCache ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => m_TextCacheForLayout ??= new TextGenerator();

        // Generator pixels per layout unit: the canvas's scale.
        public float pixelsPerUnit
        {
            // This is always the canvas scale factor. uGUI's Text uses that only for dynamic
            // fonts; for a font that is not dynamic it divides the font's own size by fontSize.
            get
            {
                var c = canvas;
                return c != null ? c.scaleFactor : 1f;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var rt = rectTransform;
            return new TextGenerationSettings
            {
                generationExtents = extents,
                font = m_Font,
                fontSize = m_FontSize,
                fontStyle = m_FontStyle,
                resizeTextForBestFit = m_BestFit,
                resizeTextMinSize = m_MinSize,
                resizeTextMaxSize = m_MaxSize,
                textAnchor = m_Alignment,
                scaleFactor = pixelsPerUnit,
                color = color,
                pivot = rt.pivot,
                richText = m_RichText,
                lineSpacing = m_LineSpacing,
                horizontalOverflow = m_HorizontalOverflow,
                verticalOverflow = m_VerticalOverflow,
                updateBounds = false,
                generateOutOfBounds = false
            };
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        // The width of the longest line, unwrapped.
        public virtual float preferredWidth
        {
            get
            {
                var settings = GetGenerationSettings(Vector2.zero);
                return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, settings) / Mathf.Max(1e-4f, pixelsPerUnit);
            }
        }

        // The height of the text wrapped to the rect's width.
        public virtual float preferredHeight
        {
            get
            {
                var settings = GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0f));
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, settings) / Mathf.Max(1e-4f, pixelsPerUnit);
            }
        }

        public override void SetNativeSize() { }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    /// <summary>
    /// Shadow and Outline only hold their settings here, and nothing draws them. In uGUI they add
    /// offset copies of the graphic's vertices to its mesh.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set => m_UseGraphicAlpha = value; }

        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set => m_EffectDistance = new Vector2(Mathf.Clamp(value.x, -600f, 600f), Mathf.Clamp(value.y, -600f, 600f));
        }
    }

    public class Outline : Shadow { }

    /// <summary>
    /// Neither Mask nor RectMask2D clips anything in this stub. In uGUI, Mask clips its children
    /// through the stencil buffer and RectMask2D clips them to its rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
        public RectTransform rectTransform => EnsureRectTransform();
        public Graphic graphic => GetComponent<Graphic>();

        public virtual bool MaskEnabled() => IsActive() && graphic != null;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => EnsureRectTransform();
    }
}

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    // Text measured with simple metrics: every visible character is 0.55 of the font size wide, a line is
    // 1.15 of the size high (times the line spacing), and wrapping breaks at spaces to the extents' width.
    // Sizes are in the settings' scale (generator pixels), as uGUI's generator reports them.
    public sealed class TextGenerator
    {
        public const float CharWidth = 0.55f, LineHeight = 1.15f;

        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }

        public int lineCount { get; private set; }
        public int characterCount { get; private set; }
        public int fontSizeUsedForBestFit { get; private set; }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float size = FontSize(settings);
            float widest = 0f;
            foreach (var line in Visible(str, settings.richText).Split('\n'))
                widest = Mathf.Max(widest, Width(line, size));
            return widest * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float size = FontSize(settings);
            int lines = CountLines(Visible(str, settings.richText), size, WrapWidth(settings));
            return lines * size * LineHeight * LineSpacing(settings) * Scale(settings);
        }

        /// <summary>
        /// Populate builds no vertices, characters or line lists here, unlike uGUI's generator. It
        /// only records the counts and the best-fit size from the simple metrics.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            string visible = Visible(str, settings.richText);
            int size = settings.fontSize > 0 ? settings.fontSize : 14;
            float wrap = WrapWidth(settings);
            if (settings.resizeTextForBestFit)
            {
                int max = Mathf.Max(settings.resizeTextMinSize, settings.resizeTextMaxSize);
                size = settings.resizeTextMinSize;
                for (int s = max; s >= settings.resizeTextMinSize; s--)
                {
                    if (Fits(visible, s, wrap, settings)) { size = s; break; }
                }
            }
            fontSizeUsedForBestFit = size;
            lineCount = CountLines(visible, size, wrap);
            characterCount = visible.Replace("\n", "").Length;
            return true;
        }

        static bool Fits(string visible, int size, float wrap, TextGenerationSettings settings)
        {
            float height = CountLines(visible, size, wrap) * size * LineHeight * LineSpacing(settings);
            if (settings.generationExtents.y > 0f && height > settings.generationExtents.y) return false;
            if (settings.horizontalOverflow == HorizontalWrapMode.Overflow && settings.generationExtents.x > 0f)
            {
                foreach (var line in visible.Split('\n'))
                    if (Width(line, size) > settings.generationExtents.x) return false;
            }
            return true;
        }

        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0f ? s.scaleFactor : 1f;
        static float FontSize(TextGenerationSettings s) => s.fontSize > 0 ? s.fontSize : 14f;
        static float LineSpacing(TextGenerationSettings s) => s.lineSpacing > 0f ? s.lineSpacing : 1f;

        static float WrapWidth(TextGenerationSettings s) =>
            s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0f ? s.generationExtents.x : float.PositiveInfinity;

        internal static float Width(string line, float size) => Chars(line) * size * CharWidth;

        static int Chars(string s)
        {
            int n = 0;
            foreach (char c in s)
                if (c != '\u200B' && c != '\r') n++;
            return n;
        }

        // Lines after wrapping each paragraph greedily at spaces; a word wider than the line is broken.
        internal static int CountLines(string visible, float size, float wrapWidth)
        {
            int lines = 0;
            float cw = size * CharWidth;
            foreach (var paragraph in visible.Split('\n'))
            {
                lines++;
                if (float.IsPositiveInfinity(wrapWidth) || Width(paragraph, size) <= wrapWidth) continue;
                int perLine = Mathf.Max(1, Mathf.FloorToInt(wrapWidth / cw + 1e-4f));
                int used = 0;
                foreach (var word in paragraph.Split(' '))
                {
                    int len = Chars(word);
                    int need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) { lines++; used = 0; }
                    while (len > perLine) { lines++; len -= perLine; }
                    used = len;
                }
            }
            return lines;
        }

        static readonly string[] Tags = { "b", "i", "color", "size", "material", "quad" };

        // The text without the rich-text tags uGUI understands.
        internal static string Visible(string str, bool richText)
        {
            if (string.IsNullOrEmpty(str)) return "";
            if (!richText || str.IndexOf('<') < 0) return str;
            var sb = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '<')
                {
                    int close = str.IndexOf('>', i + 1);
                    if (close > i && IsTag(str.Substring(i + 1, close - i - 1))) { i = close; continue; }
                }
                sb.Append(str[i]);
            }
            return sb.ToString();
        }

        static bool IsTag(string inner)
        {
            string name = inner.StartsWith("/") ? inner.Substring(1) : inner;
            int cut = name.IndexOfAny(new[] { '=', ' ' });
            if (cut >= 0) name = name.Substring(0, cut);
            foreach (var t in Tags)
                if (string.Equals(name, t, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
