// Stand-in for the Unity engine (not Unity's code): rendering, sprites and the sprite renderer, written from the game's calls.
namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    // A rectangle of a texture with a pivot (given normalised, kept in pixels), a size in world units and a 9-slice border.
    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        // Centred on the pivot: a unit-pivot sprite of 200x100 pixels at 100 per unit spans 2x1 units.
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var centre = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(centre, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (!texture) return null;
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rectangle lies outside the texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                border = border,
            };
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        Sprite current;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public SpriteDrawMode drawMode { get; set; } = SpriteDrawMode.Simple;
        public Vector2 size { get; set; }

        // In Simple mode a new sprite sets the size to the sprite's own.
        public Sprite sprite
        {
            get => current;
            set
            {
                current = value;
                if (value && drawMode == SpriteDrawMode.Simple) size = new Vector2(value.rect.width, value.rect.height) / value.pixelsPerUnit;
            }
        }
    }
}
