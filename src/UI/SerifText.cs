using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.UI
{
    // UI text in a real serif face: the first installed face from a list of
    // preferred serif fonts is loaded from the OS and assigned to the Text on
    // the same object. Remove the component for a quick old-look test.
    [RequireComponent(typeof(Text))]
    public class SerifText : MonoBehaviour
    {
        static readonly string[] Faces =
        {
            "Georgia", "Palatino Linotype", "Book Antiqua", "Constantia",
            "Cambria", "Times New Roman", "DejaVu Serif", "Times"
        };
        static Font serif;
        static bool searched;

        void Awake()
        {
            Apply();
        }

        public void Apply()
        {
            var font = Serif;
            // With no face found, the Text keeps the font it already had.
            if (font) GetComponent<Text>().font = font;
        }

        public static Font Serif
        {
            get
            {
                // The search runs once for all instances. If no listed face is installed, the null
                // result is kept and never retried.
                if (searched) return serif;
                searched = true;
                var installed = new HashSet<string>(Font.GetOSInstalledFontNames());
                // List order is the priority; the first installed face wins.
                foreach (var face in Faces)
                {
                    if (!installed.Contains(face)) continue;
                    serif = Font.CreateDynamicFontFromOSFont(face, 64);
                    break;
                }
                return serif;
            }
        }
    }
}
