/*
 * Masks blocked words in chat text by turning their characters into '*', keeping the text's length
 * and separators. The static constructor parses the embedded list once into whole-word sets and a
 * stem list. Mask splits text into runs of word characters, normalises each run with Normal and
 * tests it with Blocked, which also tries a repeat-collapsed form. A second pass joins
 * neighbouring single-character words and tests the joined string. HasBlockedWord reuses Mask and
 * compares the result with the input.
 */
using System.Collections.Generic;
using System.Text;

namespace ElteRel.Social
{
    /// <summary>
    /// Masks profanity in outgoing chat, before messaging or history.
    ///
    /// The word list is embedded below as plain text so it stays readable: "word"
    /// blocks a whole word, "*stem" blocks any word containing the stem. Matching is
    /// forgiving - case-insensitive, common look-alike characters (0=o 1=i 3=e 4=a
    /// @=a 5=s $=s 7=t), repeated letters ("fuuuck") and spaced-out letters
    /// ("f u c k") all count.
    /// </summary>
    public static class ChatFilter
    {
        /// <summary>
        /// One entry per line. Blank lines and lines starting with '#' are skipped, and a leading
        /// '*' marks a stem.
        /// </summary>
        private const string Words =
            "\n" +
            "# Words the chat filter masks (and usernames may not contain).\n" +
            "# Kept identical to the copy in Assets/Scripts/Social/ChatFilter.cs (TestBlockedWordsMatchGame checks).\n" +
            "#\n" +
            "#   word    blocked as a whole word (\"ass\" masks \"ass\" and \"a s s\", not \"class\")\n" +
            "#   *stem   blocked inside any word (\"*fuck\" also masks \"motherfucker\")\n" +
            "#\n" +
            "# Matching ignores case, common look-alikes (0=o 1=i 3=e 4=a 5=s 7=t @=a $=s),\n" +
            "# stretched letters (\"fuuuck\") and spaced-out letters (\"f u c k\", \"f.u.c.k\").\n" +
            "# Keep stems long enough not to hit ordinary words (no \"*ass\": class, pass, assist).\n" +
            "\n" +
            "*fuck\nfuk\nfuker\nfukin\n*fck\n*shit\n*bitch\n*whore\n*slut\n" +
            "*nigger\n*nigga\n*faggot\n*fagot\n*asshole\n*arsehole\n*dickhead\n*motherf\n" +
            "*wanker\n*cocksuck\nretard\nretards\nretarded\n*pussies\n*bastard\n*porn\n*hentai\n" +
            "nazi\nnazis\nass\nasses\narse\ndick\ndicks\ncock\ncocks\ncunt\ncunts\ncunty\n" +
            "twat\ntwats\nprick\npricks\npussy\nwank\nwanking\nbollocks\nbellend\n" +
            "tits\ntitties\nboobs\ncum\njizz\ndildo\nfag\nfags\nrape\nraped\nrapist\nraping\nkys\n" +
            "chink\nchinks\nspic\nspics\nkike\nkikes\nwetback\ntranny\ndyke\ndykes\npaki\npakis\ncoon\ncoons\n" +
            "# Common Hindi / Urdu abuse\n" +
            "*madarchod\n*maderchod\n*behenchod\n*bhenchod\n*benchod\n*chutiya\n*chutia\n*bhosd\n" +
            "lauda\nlavda\nrandi\ngandu\ngaandu\nchod\n";

        private static readonly HashSet<string> whole = new HashSet<string>();
        /// <summary>
        /// Holds only whole entries with no doubled letter. A collapsed word never has a doubled
        /// letter, so no other entry could equal it.
        /// </summary>
        private static readonly HashSet<string> wholeCollapsed = new HashSet<string>();
        private static readonly List<string> stems = new List<string>();

        static ChatFilter()
        {
            string[] lines = Words.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim().ToLowerInvariant();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("*")) stems.Add(line.Substring(1));
                else
                {
                    whole.Add(line);
                    if (Collapse(line) == line) wholeCollapsed.Add(line);
                }
            }
        }

        /// <summary>
        /// '@' and '$' stay inside a word so that Normal can read them as a and s. Any other
        /// punctuation or a space ends the word.
        /// </summary>
        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '@' || c == '$';

        /// <summary>
        /// Maps one character to exactly one character, so the offsets Mask records stay valid for
        /// the original text.
        /// </summary>
        private static char Normal(char c)
        {
            switch (c)
            {
                case '0': return 'o';
                case '1': return 'i';
                case '3': return 'e';
                case '4':
                case '@': return 'a';
                case '$':
                case '5': return 's';
                case '7': return 't';
                default: return char.ToLowerInvariant(c);
            }
        }

        /// <summary>
        /// Drops each character that equals the one before it: "fuuuck" gives "fuck", and an empty
        /// string stays empty.
        /// </summary>
        private static string Collapse(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
                if (i == 0 || s[i] != s[i - 1]) b.Append(s[i]);
            return b.ToString();
        }

        /// <summary>
        /// Expects normalised text. Returns true on a whole-word match, a match of the collapsed
        /// form, or a stem found in the word or its collapsed form. Stems with a doubled letter
        /// skip the collapsed check, since such a stem cannot occur in collapsed text.
        /// </summary>
        private static bool Blocked(string word)
        {
            if (word.Length == 0) return false;
            string collapsed = Collapse(word);
            if (whole.Contains(word) || wholeCollapsed.Contains(collapsed)) return true;
            foreach (string stem in stems)
            {
                if (word.Contains(stem) || (Collapse(stem) == stem && collapsed.Contains(stem)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null is treated as empty and reports false. Any difference from the input means at least
        /// one word was masked.
        /// </summary>
        public static bool HasBlockedWord(string text) => Mask(text) != (text ?? "");

        public static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Each entry holds the word's start offset and exclusive end offset in text, plus its
            // normalised form.
            List<(int start, int end, string norm)> words = new List<(int, int, string)>();
            for (int i = 0; i < text.Length;)
            {
                if (!IsWordChar(text[i])) { i++; continue; }
                int start = i;
                var norm = new StringBuilder();
                while (i < text.Length && IsWordChar(text[i])) norm.Append(Normal(text[i++]));
                words.Add((start, i, norm.ToString()));
            }

            bool[] mask = new bool[words.Count];
            bool any = false;
            for (int i = 0; i < words.Count; i++)
                if (Blocked(words[i].norm)) { mask[i] = any = true; }

            // Spaced-out letters: "f u c k" and "f.u.c.k" are single characters here
            // (punctuation is a word boundary) - join runs of three or more and re-check.
            for (int i = 0; i < words.Count;)
            {
                // A run is the longest sequence of consecutive one-character words, whatever
                // separators lie between them; "a s s" is three words that join to "ass". Runs
                // shorter than three are not checked.
                int j = i;
                var run = new StringBuilder();
                while (j < words.Count && words[j].norm.Length == 1) run.Append(words[j++].norm);
                if (j - i >= 3 && Blocked(run.ToString()))
                    for (int k = i; k < j; k++) mask[k] = any = true;
                // A word longer than one character (j == i) advances the scan by one; otherwise
                // the scan jumps past the whole run. A blocked run masks every letter in it,
                // including letters outside the matched word.
                i = j == i ? i + 1 : j;
            }

            // When nothing matched, the input comes back unchanged.
            if (!any) return text;
            var chars = text.ToCharArray();
            for (int i = 0; i < words.Count; i++)
                if (mask[i])
                    for (int k = words[i].start; k < words[i].end; k++) chars[k] = '*';
            return new string(chars);
        }
    }
}
