/*
 * Builds a static preview of a map inside a given rect: a room backdrop, a miniature table with
 * rails, cloth and six pockets, an optional host portrait, and a dimming "LOCKED" overlay when the
 * map is unavailable. Children are added in paint order, so later ones draw over earlier ones:
 * room, rails with cloth and pockets, host ring, then the lock shade. RoomTexture picks the
 * backdrop and its UV window from the map's environment and falls back to a carpet tile. The
 * backdrop, table pieces, portrait and shade turn raycastTarget off, so they do not catch clicks.
 */
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.Game.Stage;
using ElteRel.Progression;
using ElteRel.Story;
using ElteRel.UI.Story;
using UnityEngine;
using UnityEngine.UI;
namespace ElteRel.UI;

public static class MapPreview
{
    /// <summary>Render a map's room preview inside <paramref name="into"/>.</summary>
    public static void Build(RectTransform into, CharacterMap map, bool available = true)
    {
        // Clips every child to the preview's bounds, so offset or oversized art cannot spill past
        // the rect.
        into.gameObject.AddComponent<RectMask2D>();
        var room = UiKit.Rect("Room", into).gameObject.AddComponent<RawImage>();
        room.raycastTarget = false;
        UiKit.Stretch(room.rectTransform, 0);
        room.texture = RoomTexture(map, out var uv);
        room.uvRect = uv;

        // An unknown theme falls back to "classic"; if that is missing too, theme stays null and
        // the frame look defaults to Classic.
        var theme = TableThemes.Get(map.tableTheme) ?? TableThemes.Get("classic");
        var frame = theme != null ? theme.frame : TableTextures.FrameLook.Classic;
        // Shinobi frames get dark rails; other frames use their Wood colour, or a brown default
        // when Wood is null.
        var rails = frame.Shinobi ? new Color(0.13f, 0.14f, 0.16f)
            : (frame.Wood ?? new Color(0.36f, 0.2f, 0.1f));
        var trim = UiKit.Panel("Rails", into, rails, 6, false);
        trim.raycastTarget = false;
        // The table fills the central 72% of the width and 68% of the height.
        UiKit.Anchor(trim.rectTransform, new Vector2(0.14f, 0.16f), new Vector2(0.86f, 0.84f), Vector2.zero, Vector2.zero);

        var cloth = UiKit.Rect("Cloth", trim.transform).gameObject.AddComponent<RawImage>();
        cloth.raycastTarget = false;
        cloth.texture = (Texture)(theme?.cloth != null ? TableTextures.ClothSwatch(theme.cloth, 256, 128, 1.2f) : null);
        // A RawImage with no texture draws as its plain colour, so the missing swatch becomes a
        // flat classic-green cloth.
        if (!cloth.texture) cloth.color = ItemCatalog.ClassicGreen;
        // Insets the cloth 9 px inside the rails on every side.
        UiKit.Anchor(cloth.rectTransform, Vector2.zero, Vector2.one, new Vector2(9f, 9f), new Vector2(-9f, -9f));

        (float, float)[] sockets = {
            (0f, 0f), (0.5f, 0f), (1f, 0f), (0f, 1f), (0.5f, 1f), (1f, 1f),
        };
        // Each socket is a normalized point on the rails rect: the four corners and the middles of
        // the two long edges. Min and max anchors sit on that point, so offsets of ±7 give a 14×14
        // pocket centred on it.
        foreach (var (x, y) in sockets)
        {
            var pocket = UiKit.Panel("Pocket", trim.transform, new Color(0.02f, 0.02f, 0.02f, 1f), 0, false);
            pocket.sprite = PlaceholderSprites.Circle;
            pocket.raycastTarget = false;
            UiKit.Anchor(pocket.rectTransform, new Vector2(x, y),
                new Vector2(x, y), new Vector2(-7f, -7f), new Vector2(7f, 7f));
            var outline = pocket.gameObject.AddComponent<Outline>();
            outline.effectColor = frame.Metal;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        var host = MapCatalog.Host(map);
        if (host != null)
        {
            var ring = UiKit.Panel("HostRing", into,
                frame.Shinobi ? new Color(0.8f, 0.82f, 0.86f) : new Color(0.9f, 0.72f, 0.36f), 0, false);
            ring.sprite = PlaceholderSprites.Circle;
            ring.raycastTarget = false;
            // Pins the ring to the bottom-left corner as a 62×62 box running from (6,6) to
            // (68,68).
            UiKit.Anchor(ring.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(6f, 6f), new Vector2(68f, 68f));
            var face = UiKit.Panel("Face", ring.transform, Color.white, 0, false);
            face.sprite = PlaceholderSprites.Circle;
            face.raycastTarget = false;
            UiKit.Stretch(face.rectTransform, 3f);
            // Clips the portrait to the circle sprite while the white face still draws as a
            // border.
            face.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            var port = CharacterPortrait.Texture(host, CharacterPose.Casual);
            var img = UiKit.Rect("Img", face.transform).gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            img.texture = port;
            // The square crop is only computed when a portrait texture exists.
            if (port) img.uvRect = PfpCatalog.SquareCrop(host, port);
            UiKit.Stretch(img.rectTransform, 0);
        }

        if (!available)
        {
            var shade = UiKit.Panel("Locked", into, new Color(0f, 0f, 0f, 0.55f), 0, false);
            shade.raycastTarget = false;
            UiKit.Stretch(shade.rectTransform, 0);
            var label = UiKit.Label("LockText", shade.transform, "LOCKED", 22,
                TextAnchor.MiddleCenter, UiKit.Cream, FontStyle.Bold);
            UiKit.Stretch(label.rectTransform, 0);
        }
    }

    private static Texture RoomTexture(CharacterMap map, out Rect uv)
    {
        // uv is an out parameter, so it must be set before any return. The default spans 2.5×1.4
        // texture units for the floor textures. The two panorama cases overwrite it with a
        // sub-window.
        uv = new Rect(0f, 0f, 2.5f, 1.4f);
        switch (map.environment)
        {
            case "witch_garden": return StageArt.Ground;
            case "desert_town": return DesertArt.Floorboards;
            case "royal_club": return RoyalArt.CarpetField;
            case "moonlit_courtyard":
                // Shows a window starting at 5% across and 42% up the panorama, 32% wide and 36%
                // tall.
                uv = new Rect(0.05f, 0.42f, 0.32f, 0.36f);
                return NinjaArt.Panorama(2.54f, 1.27f, 0.12f);
            case "pirate_harbour":
                uv = new Rect(0.62f, 0.55f, 0.36f, 0.4f);
                return PirateArt.Harbour(2.54f, 1.27f, 0.12f);
        }
        // Other environments use the map's carpet or the starter carpet. If neither exists, the
        // room has no texture.
        var carpet = ItemCatalog.Current.Carpet(map.carpet) ?? ItemCatalog.Current.StarterCarpet;
        return carpet != null ? CarpetArt.Tile(carpet) : null;
    }
}
