using System;
using System.Collections.Generic;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Story
{
    /// <summary>One choosable profile picture (empty id = the classic monogram).</summary>
    public sealed class PfpOption
    {
        public string Id;
        public string Name;
        public StoryCharacter Character;   // null for the Basic pictures
        public CharacterPose Pose;
        public bool Framed;                // character "special" icons (round crest)

        public bool IsBasic => Character == null;
    }

    /// <summary>
    /// Profile pictures: the four basic circles plus each story character's photo pack (pose set +
    /// special icon). Ids: "" = monogram, "basic:{icon}", "char:{characterId}:{icon}" where icon is a CharacterPose name or "special".
    /// </summary>
    public static class PfpCatalog
    {
        /// <summary>
        /// BasicOptions reads the display name from index 6, so every entry must keep the
        /// six-character "basic:" prefix.
        /// </summary>
        public static readonly string[] Basics = { "basic:eight", "basic:cue", "basic:star", "basic:crown" };

        /// <summary>
        /// For example, Playful becomes "playful", the icon part of "char:{id}:playful".
        /// </summary>
        public static string PoseKey(CharacterPose p) => p.ToString().ToLowerInvariant();

        /// <summary>The pack a character's photos unlock as (poses the status strip shows, plus their special icon).</summary>
        public static List<PfpOption> Pack(StoryCharacter c)
        {
            var list = new List<PfpOption>();
            if (c == null) return list;
            // Poses without a resource are skipped. Poses sharing a resource path are listed once,
            // under the first pose in enum order.
            var seen = new HashSet<string>();
            foreach (CharacterPose pose in Enum.GetValues(typeof(CharacterPose)))
            {
                var rp = c.PoseResource(pose);
                if (string.IsNullOrEmpty(rp) || !seen.Add(rp)) continue;
                list.Add(new PfpOption { Id = $"char:{c.id}:{PoseKey(pose)}", Name = $"{c.displayName} · {Describe(pose)}", Character = c, Pose = pose });
            }
            // The special icon is always added, so even a character with no pose art has a
            // one-entry pack.
            list.Add(new PfpOption { Id = $"char:{c.id}:special", Name = $"{c.displayName} · Special", Character = c, Pose = CharacterPose.Casual, Framed = true });
            return list;
        }

        static string Describe(CharacterPose p) => p switch
        {
            CharacterPose.Playful => "Confident",
            CharacterPose.Thinking => "Thoughtful",
            CharacterPose.Upset => "Sulking",
            _ => "Classic"
        };

        public static List<PfpOption> BasicOptions()
        {
            var list = new List<PfpOption>();
            // For example, "basic:eight" becomes "Eight".
            foreach (var b in Basics) list.Add(new PfpOption { Id = b, Name = Char.ToUpperInvariant(b[6]) + b.Substring(7) });
            return list;
        }

        public static PfpOption Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (id.StartsWith("basic:")) return BasicOptions().Find(o => o.Id == id);
            var parts = id.Split(':');
            // The middle part is the character id. An unknown character gives an empty pack, so
            // Find returns null.
            if (parts.Length != 3) return null;
            return Pack(StoryCatalog.Current.Character(parts[1])).Find(o => o.Id == id);
        }

        public static bool PackUnlocked(string characterId)
            => PlayerDataService.Data.pfpPacks.Contains(characterId);

        /// <summary>True for the monogram, a basic, or a pack this device has unlocked.</summary>
        public static bool Available(string id)
        {
            if (string.IsNullOrEmpty(id)) return true;
            var o = Find(id);
            // Basics need no unlock. A character picture needs its whole pack unlocked.
            return o != null && (o.IsBasic || PackUnlocked(o.Character.id));
        }

        /// <summary>Character pages plus their packs (shown in the shop and locker).</summary>
        public static List<(StoryChapter chapter, StoryCharacter character)> Characters()
        {
            var list = new List<(StoryChapter, StoryCharacter)>();
            foreach (var ch in StoryCatalog.Current.chapters)
            {
                // Null chapters and chapters whose character isn't in the catalogue are left out.
                var c = ch != null ? StoryCatalog.Current.Character(ch.characterId) : null;
                if (c != null) list.Add((ch, c));
            }
            return list;
        }

        /// <summary>Grants any completed character's pack (save/mod changes can move chapters around).</summary>
        public static int Reconcile()
        {
            var missing = new List<string>();
            foreach (var (chapter, character) in Characters())
                if (StoryProgress.ChapterComplete(chapter) && !PackUnlocked(character.id)) missing.Add(character.id);
            if (missing.Count == 0) return 0;
            // Contains is checked again inside Mutate so no id is added twice. The count returned
            // is the one gathered before the write.
            PlayerDataService.Mutate(d => { foreach (var id in missing) if (!d.pfpPacks.Contains(id)) d.pfpPacks.Add(id); return true; });
            return missing.Count;
        }

        /// <summary>Saves the profile picture; false if it isn't available.</summary>
        public static bool Equip(string id)
        {
            // Null is treated as the empty id, which is the monogram and is always available.
            id ??= "";
            if (!Available(id)) return false;
            return PlayerDataService.Mutate(d => { d.pfp = id; return true; });
        }

        /// <summary>Centred square crop of a character's portrait source for previews.</summary>
        public static Rect SquareCrop(StoryCharacter c, Texture2D tex)
        {
            // portraitCrop is in normalised texture coordinates. The maths converts to pixels so
            // the result is square on screen for non-square textures. Without a texture both sizes
            // count as 1.
            var src = c.portraitCrop;
            float tw = tex ? tex.width : 1f, th = tex ? tex.height : 1f;
            // For example, on a 1000×500 texture with a crop of (0.2, 0, 0.6, 1), the crop is
            // 600×500 px. The square side is 430 px and the result is (0.285, 0.14, 0.43, 0.86).
            float sidePx = Mathf.Min(src.width * tw, src.height * th) * 0.86f;
            float cx = src.center.x * tw, bottom = src.yMax * th;
            // The square is centred horizontally on the crop and shares its yMax edge.
            var r = new Rect((cx - sidePx * 0.5f) / tw, (bottom - sidePx) / th, sidePx / tw, sidePx / th);
            // Clamping keeps the rectangle inside 0..1 without shrinking it.
            r.x = Mathf.Clamp(r.x, 0f, 1f - r.width);
            r.y = Mathf.Clamp(r.y, 0f, 1f - r.height);
            return r;
        }
    }
}
