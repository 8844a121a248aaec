// The console: the stand-in's screen and input. One command a line; tests call Run the same way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandIn;

namespace ElteRel.Player
{
    public sealed class Commands
    {
        readonly TextWriter output;

        public Commands(TextWriter output) { this.output = output; }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Runs one console line. Unknown commands and bad arguments are answered, never thrown.</summary>
        public void Run(string line)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (verb)
                {
                    case "tree": Tree(rest); break;
                    case "click": Click(rest); break;
                    case "type": Type(words[0], rest.Substring(words[0].Length).Trim()); break;
                    case "slide": Slide(words[0], float.Parse(words[1], Inv)); break;
                    case "toggle": Toggle(rest); break;
                    case "key": Key(rest); break;
                    case "pointer": InputDriver.SetPointer(Point(words, 0)); Engine.Frame(); break;
                    case "down": InputDriver.SetMouseButton(true); Engine.Frame(); break;
                    case "up": InputDriver.SetMouseButton(false); Engine.Frame(); break;
                    case "drag": Drag(Point(words, 0), Point(words, 2), words.Length > 4 ? float.Parse(words[4], Inv) : 0.3f); break;
                    case "wait": Engine.Run(float.Parse(rest, Inv), realTime: true); break;
                    case "frames": Engine.Frames(int.Parse(rest, Inv)); break;
                    case "session": Session(words); break;
                    case "quit": Application.Quit(); break;
                    default: Say("unknown command: " + verb); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException
                || e is ArgumentException)
            {
                Say("bad arguments: " + line);
            }
            output.Flush();
        }

        void Say(string text) => output.WriteLine(text);

        static Vector2 Point(string[] w, int at) => new Vector2(float.Parse(w[at], Inv), float.Parse(w[at + 1], Inv));

        // ------------------------------------------------------------------ session

        /// <summary>
        /// Asks GameSession for a match as the menu does (until the menu asks): practice, bot LEVEL, two,
        /// story CHAPTER LEVEL (numbers from 1).
        /// </summary>
        void Session(string[] w)
        {
            // The scene up now starts first, as it would have before a player could ask.
            Engine.Frame();
            switch (w[0])
            {
                case "practice": ElteRel.Game.GameSession.StartGame(ElteRel.Game.GameMode.Practice); break;
                case "two": ElteRel.Game.GameSession.StartGame(ElteRel.Game.GameMode.TwoPlayer); break;
                case "bot":
                    ElteRel.Game.GameSession.StartBotMatch((ElteRel.Game.Difficulty)Enum.Parse(typeof(ElteRel.Game.Difficulty), w[1], true));
                    break;
                case "story":
                    var chapter = ElteRel.Story.StoryCatalog.Current.chapters[int.Parse(w[1], Inv) - 1];
                    var level = chapter.levels[int.Parse(w[2], Inv) - 1];
                    ElteRel.Game.GameSession.StartStoryMatch(ElteRel.Story.StoryProgress.OpponentFor(chapter, level), level.label);
                    break;
                default: Say("unknown session: " + w[0]); return;
            }
            // The load completes over the next frame; the new scene starts in the one after.
            Engine.Frames(3);
        }

        // ------------------------------------------------------------------ tree

        void Tree(string name)
        {
            var roots = new List<GameObject>();
            foreach (var root in Engine.Roots())
            {
                if (string.IsNullOrEmpty(name)) { if (root.activeSelf) roots.Add(root); }
                else Find(root.transform, name, roots);
            }
            if (roots.Count == 0) { Say(string.IsNullOrEmpty(name) ? "(empty scene)" : "no active object named " + name); return; }
            foreach (var go in roots) Print(go.transform, 0);
        }

        static void Find(Transform t, string name, List<GameObject> found)
        {
            if (!t.gameObject.activeSelf) return;
            if (t.name == name) { found.Add(t.gameObject); return; }
            for (int i = 0; i < t.childCount; i++) Find(t.GetChild(i), name, found);
        }

        void Print(Transform t, int depth)
        {
            var sb = new StringBuilder();
            sb.Append(' ', depth * 2).Append(t.name);
            Describe(t, sb);
            Say(sb.ToString());
            for (int i = 0; i < t.childCount; i++)
                if (t.GetChild(i).gameObject.activeSelf) Print(t.GetChild(i), depth + 1);
        }

        /// <summary>What a player would read of an object: its text and controls, or its place in the world.</summary>
        static void Describe(Transform t, StringBuilder sb)
        {
            var go = t.gameObject;
            var text = go.GetComponent<Text>();
            if (text && text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append("  \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            var input = go.GetComponent<InputField>();
            if (input) sb.Append("  [input \"").Append(input.text).Append("\"").Append(input.IsInteractable() ? "" : ", disabled").Append(']');
            var button = go.GetComponent<Button>();
            if (button) sb.Append(button.IsInteractable() ? "  [button]" : "  [button, disabled]");
            var toggle = go.GetComponent<Toggle>();
            if (toggle) sb.Append("  [toggle ").Append(toggle.isOn ? "on" : "off").Append(toggle.IsInteractable() ? "" : ", disabled").Append(']');
            var slider = go.GetComponent<Slider>();
            if (slider) sb.Append(string.Format(Inv, "  [slider {0:0.###} ({1:0.###}..{2:0.###})]", slider.value, slider.minValue, slider.maxValue));
            if (!(t is RectTransform))
            {
                var p = t.position;
                sb.Append(string.Format(Inv, "  @ ({0:0.###}, {1:0.###}, {2:0.###})", p.x, p.y, p.z));
                // Where it shows on the screen, in the pixels the pointer commands take.
                var cam = Camera.main;
                if (cam && !t.IsChildOf(cam.transform))
                {
                    var s = cam.WorldToScreenPoint(p);
                    sb.Append(string.Format(Inv, "  screen ({0:0}, {1:0})", s.x, s.y));
                }
            }
        }

        // ------------------------------------------------------------------ pointer on UI

        /// <summary>
        /// A click on the front-most active Selectable whose object name or caption is the text: the one a pointer at
        /// its centre would reach, else the last drawn.
        /// </summary>
        void Click(string what)
        {
            var target = FindSelectable<Selectable>(what);
            if (!target) return;
            var data = Pointer(target);
            ExecuteEvents.ExecuteHierarchy(target.gameObject, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(target.gameObject, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.ExecuteHierarchy(target.gameObject, data, ExecuteEvents.pointerClickHandler);
            Engine.Frame();
        }

        T FindSelectable<T>(string what) where T : Selectable
        {
            var candidates = new List<T>();
            foreach (var root in Engine.Roots()) Collect(root.transform, what, candidates);
            if (candidates.Count == 0) { Say("nothing active named or captioned " + what); return null; }
            for (int i = candidates.Count - 1; i >= 0; i--)
                if (Reaches(candidates[i])) return candidates[i];
            Say("(" + what + " is covered; clicking it anyway)");
            return candidates[candidates.Count - 1];
        }

        static void Collect<T>(Transform t, string what, List<T> found) where T : Selectable
        {
            if (!t.gameObject.activeSelf) return;
            var s = t.GetComponent<T>();
            // PARENT/NAME tells apart controls of one name in different rows.
            if (s && s.enabled && (t.name == what || Caption(s) == what || (t.parent && t.parent.name + "/" + t.name == what)))
                found.Add(s);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), what, found);
        }

        static string Caption(Component c)
        {
            var text = c.GetComponentInChildren<Text>();
            return text ? text.text : null;
        }

        static Vector2 Centre(Component c)
        {
            var rt = c.transform as RectTransform;
            if (!rt) return Vector2.zero;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        static bool Reaches(Component c)
        {
            var system = EventSystem.current;
            if (!system) return false;
            var hits = new List<RaycastResult>();
            system.RaycastAll(new PointerEventData(system) { position = Centre(c) }, hits);
            return hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(c.transform);
        }

        static PointerEventData Pointer(Component c)
        {
            var data = new PointerEventData(EventSystem.current) { position = Centre(c), button = PointerEventData.InputButton.Left, clickCount = 1 };
            data.pressPosition = data.position;
            data.pointerPress = c.gameObject;
            data.eligibleForClick = true;
            return data;
        }

        void Drag(Vector2 from, Vector2 to, float seconds)
        {
            InputDriver.SetPointer(from);
            Engine.Frame();
            InputDriver.SetMouseButton(true);
            Engine.Frame();
            int steps = Math.Max(1, (int)Math.Ceiling(seconds * 60f));
            for (int i = 1; i <= steps; i++)
            {
                InputDriver.SetPointer(Vector2.Lerp(from, to, i / (float)steps));
                Engine.Frame();
            }
            InputDriver.SetMouseButton(false);
            Engine.Frame();
        }

        // ------------------------------------------------------------------ controls by name

        void Type(string name, string text)
        {
            var field = FindNamed<InputField>(name);
            if (!field) return;
            field.text = text;
            field.onEndEdit.Invoke(field.text);
            field.onSubmit.Invoke(field.text);
            Engine.Frame();
        }

        void Slide(string name, float value)
        {
            var slider = FindNamed<Slider>(name);
            if (!slider) return;
            slider.value = value;
            Engine.Frame();
        }

        void Toggle(string name)
        {
            var toggle = FindSelectable<Toggle>(name);
            if (!toggle) return;
            toggle.isOn = !toggle.isOn;
            Engine.Frame();
        }

        T FindNamed<T>(string name) where T : Selectable
        {
            var s = FindSelectable<T>(name);
            if (!s || s.IsInteractable()) return s;
            Say(name + " is not interactable");
            return null;
        }

        void Key(string name)
        {
            var key = InputDriver.KeyFromName(name);
            if (key == null) { Say("unknown key: " + name); return; }
            InputDriver.SetKey(key.Value, true);
            Engine.Frame();
            InputDriver.SetKey(key.Value, false);
            Engine.Frame();
        }
    }
}
