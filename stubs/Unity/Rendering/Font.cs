// Stand-in for the Unity engine (not Unity's code): rendering, fonts with simple glyph metrics, written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Fonts here only answer glyph metric and font name queries, and no glyph texture is ever
    /// built, unlike Unity's dynamic fonts, which draw each requested character into a texture.
    /// </summary>
    public struct CharacterInfo
    {
        public int index;
        public int advance;
        public int minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }

    // No glyph is rasterised. Metrics are simple and consistent: every character advances 0.55 of the size;
    // capitals and digits stand 0.7 of the size above the baseline, small letters 0.5, descenders drop 0.2.
    // UVs place each character code in a 16x16 grid of a notional atlas.
    public class Font : Object
    {
        readonly HashSet<(char, int, FontStyle)> requested = new HashSet<(char, int, FontStyle)>();
        Material fontMaterial;
        static string[] installed;

        public Font() { }

        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; } = 16;
        /// <summary>
        /// Derived from the size rather than read from the font file as Unity does: a size of 16
        /// gives RoundToInt(18.4), so 18.
        /// </summary>
        public int lineHeight => Mathf.RoundToInt(fontSize * 1.15f);
        public bool dynamic => true;

        /// <summary>
        /// The material gets the GUI text shader but no texture, unlike Unity, whose font material
        /// samples the font's glyph texture.
        /// </summary>
        public Material material =>
            fontMaterial ? fontMaterial : fontMaterial = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            new Font(fontname) { fontSize = size > 0 ? size : 16 };

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (characters == null) return;
            if (size <= 0) size = fontSize;
            foreach (char ch in characters) requested.Add((ch, size, style));
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, 0, FontStyle.Normal);

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);

        // True only for a character requested at this size and style, as with a dynamic font's texture.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = fontSize;
            info = default;
            if (!requested.Contains((ch, size, style))) return false;
            info.index = ch;
            info.advance = Mathf.RoundToInt(size * 0.55f);
            if (!char.IsWhiteSpace(ch))
            {
                int side = Mathf.RoundToInt(size * 0.05f);
                info.minX = side;
                info.maxX = info.advance - side;
                info.maxY = Mathf.RoundToInt(size * (char.IsLower(ch) && "bdfhklt".IndexOf(ch) < 0 ? 0.5f : 0.7f));
                info.minY = "gjpqy".IndexOf(ch) >= 0 ? -Mathf.RoundToInt(size * 0.2f) : 0;
            }
            float u = (ch % 16) / 16f, v = (ch / 16 % 16) / 16f, cell = 1f / 16f;
            info.uvBottomLeft = new Vector2(u, v);
            info.uvBottomRight = new Vector2(u + cell, v);
            info.uvTopLeft = new Vector2(u, v + cell);
            info.uvTopRight = new Vector2(u + cell, v + cell);
            return true;
        }

        // The family names of the TrueType and OpenType fonts in the system's font folders.
        public static string[] GetOSInstalledFontNames()
        {
            if (installed != null) return (string[])installed.Clone();
            var names = new SortedSet<string>(StringComparer.Ordinal);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Neither /Library/Fonts nor /System/Library/Fonts is searched, unlike Unity on macOS,
            // which lists the fonts in those folders.
            var dirs = new List<string> { "/usr/share/fonts", "/usr/local/share/fonts" };
            if (!string.IsNullOrEmpty(home)) { dirs.Add(Path.Combine(home, ".fonts")); dirs.Add(Path.Combine(home, ".local", "share", "fonts")); }
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(windows)) dirs.Add(windows);
            foreach (var dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories); }
                catch (Exception) { continue; }
                foreach (var file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                    try { foreach (var n in FamilyNames(file)) names.Add(n); }
                    catch (Exception) { }
                }
            }
            installed = new string[names.Count];
            names.CopyTo(installed);
            return (string[])installed.Clone();
        }

        // Reads the family name (name id 1) from each face's 'name' table.
        static IEnumerable<string> FamilyNames(string file)
        {
            var result = new List<string>();
            using var r = new BinaryReader(File.OpenRead(file));
            var faces = new List<long> { 0 };
            if (Tag(r) == "ttcf")
            {
                r.BaseStream.Position = 8;
                uint count = U32(r);
                faces.Clear();
                for (uint i = 0; i < count && i < 64; i++) faces.Add(U32(r));
            }
            foreach (long face in faces)
            {
                r.BaseStream.Position = face + 4;
                int tables = U16(r);
                r.BaseStream.Position = face + 12;
                long nameTable = -1;
                for (int i = 0; i < tables; i++)
                {
                    string tag = Tag(r);
                    U32(r);
                    uint offset = U32(r);
                    U32(r);
                    if (tag == "name") { nameTable = offset; break; }
                }
                if (nameTable < 0) continue;
                r.BaseStream.Position = nameTable + 2;
                int records = U16(r), strings = U16(r);
                string best = null;
                int bestRank = int.MaxValue;
                for (int i = 0; i < records; i++)
                {
                    int platform = U16(r), encoding = U16(r), language = U16(r), nameId = U16(r), length = U16(r), offset = U16(r);
                    if (nameId != 1) continue;
                    int rank = platform == 3 && language == 0x409 ? 0 : platform == 3 ? 1 : platform == 1 && encoding == 0 ? 2 : -1;
                    if (rank < 0 || rank >= bestRank) continue;
                    long back = r.BaseStream.Position;
                    r.BaseStream.Position = nameTable + strings + offset;
                    byte[] bytes = r.ReadBytes(length);
                    r.BaseStream.Position = back;
                    best = (platform == 3 ? Encoding.BigEndianUnicode : Encoding.ASCII).GetString(bytes).Trim();
                    bestRank = rank;
                }
                if (!string.IsNullOrEmpty(best)) result.Add(best);
            }
            return result;
        }

        static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
        static int U16(BinaryReader r) { var b = r.ReadBytes(2); return b[0] << 8 | b[1]; }
        static uint U32(BinaryReader r) { var b = r.ReadBytes(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
    }
}
