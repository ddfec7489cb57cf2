// Stand-in for the Unity player: the input script (-input FILE) that stands for the person at the keyboard and mouse.
//
// Format: one action per line, "FRAME COMMAND ARGUMENTS". Frames count from 1. A '#' line is a comment; blank lines
// are skipped. TEXT may be written in double quotes when it has spaces. Text matching ignores case and rich-text tags.
//
//   FRAME click TEXT            press the GUI button, toggle, selection-grid or toolbar item whose text contains TEXT
//                               (the first such control that frame's OnGUI shows)
//   FRAME slider TEXT VALUE     set the first slider shown after a label containing TEXT to VALUE; TEXT may be #N for the
//                               N-th slider of the frame (the GUI dump numbers them)
//   FRAME field TEXT VALUE...   set the first text field shown after a label containing TEXT (or #N) to the rest of the line
//   FRAME key KEY [FRAMES]      hold the key KEY (a KeyCode name: Space, Escape, Tab, LeftArrow, LeftShift, A, ...) for
//                               FRAMES frames (default 1): GetKeyDown on the first, GetKeyUp on the frame after the last
//   FRAME mouse X Y             move the pointer to screen pixel X, Y (origin bottom-left, as Input.mousePosition)
//   FRAME button N [FRAMES]     hold mouse button N (0 left, 1 right, 2 middle) for FRAMES frames (default 1)
//   FRAME scroll DY             turn the scroll wheel DY notches in that frame
//
// Example:
//   10 click "Käynnistä simuloitu reitinseuranta"
//   40 click Saatto-1
//   41 slider "Määränpää itä" 250
//   42 click "Suunnittele valitun veneen reitti"
//   50 key Escape
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Selronor.Player
{
    internal sealed class InputScript
    {
        sealed class Line { public int Frame; public string Command; public List<string> Args; public string Rest; public int Number; }
        readonly List<Line> lines = new List<Line>();
        readonly Dictionary<KeyCode, int> keyUntil = new Dictionary<KeyCode, int>();
        readonly int[] buttonUntil = { 0, 0, 0 };

        internal static InputScript Read(string path)
        {
            var script = new InputScript();
            int number = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                number++;
                var text = raw.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                var tokens = Tokens(text, out var rests);
                if (tokens.Count < 2 || !int.TryParse(tokens[0], out int frame) || frame < 1)
                    throw new FormatException(path + ":" + number + ": expected \"FRAME COMMAND ...\"");
                script.lines.Add(new Line { Frame = frame, Command = tokens[1].ToLowerInvariant(), Args = tokens.Skip(2).ToList(), Rest = rests.Count > 3 ? rests[3] : "", Number = number });
            }
            foreach (var l in script.lines) script.Check(l, path);
            return script;
        }

        /// <summary>Splits a line into words (double quotes group words); rests[i] is the raw text from word i on.</summary>
        static List<string> Tokens(string text, out List<string> rests)
        {
            var tokens = new List<string>(); rests = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i >= text.Length) break;
                rests.Add(text.Substring(i));
                var sb = new StringBuilder();
                if (text[i] == '"') { i++; while (i < text.Length && text[i] != '"') sb.Append(text[i++]); i++; }
                else while (i < text.Length && !char.IsWhiteSpace(text[i])) sb.Append(text[i++]);
                tokens.Add(sb.ToString());
            }
            return tokens;
        }

        void Check(Line l, string path)
        {
            string where = path + ":" + l.Number + ": ";
            switch (l.Command)
            {
                case "click": if (l.Args.Count < 1) throw new FormatException(where + "click TEXT"); break;
                case "slider": if (l.Args.Count < 2 || !float.TryParse(l.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw new FormatException(where + "slider TEXT VALUE"); break;
                case "field": if (l.Args.Count < 1) throw new FormatException(where + "field TEXT VALUE"); break;
                case "key": if (l.Args.Count < 1 || !Enum.TryParse<KeyCode>(l.Args[0], true, out _)) throw new FormatException(where + "key KEYCODE [FRAMES]"); break;
                case "mouse": if (l.Args.Count < 2) throw new FormatException(where + "mouse X Y"); break;
                case "button": if (l.Args.Count < 1 || !int.TryParse(l.Args[0], out int b) || b < 0 || b > 2) throw new FormatException(where + "button 0|1|2 [FRAMES]"); break;
                case "scroll": if (l.Args.Count < 1) throw new FormatException(where + "scroll DY"); break;
                default: throw new FormatException(where + "unknown command '" + l.Command + "'");
            }
        }

        static int Count(List<string> args, int index) => args.Count > index && int.TryParse(args[index], out int n) && n > 0 ? n : 1;
        static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Sets the engine's input state for this frame, before the frame runs.</summary>
        internal void Apply(int frame)
        {
            Input.pressed.Clear(); Input.released.Clear();
            for (int b = 0; b < 3; b++) { Input.mousePressed[b] = false; Input.mouseReleased[b] = false; }
            Input.mouseScrollDelta = Vector2.zero;
            foreach (var k in keyUntil.Where(p => p.Value < frame).Select(p => p.Key).ToArray()) { keyUntil.Remove(k); Input.held.Remove(k); Input.released.Add(k); }
            for (int b = 0; b < 3; b++) if (Input.mouseHeld[b] && buttonUntil[b] < frame) { Input.mouseHeld[b] = false; Input.mouseReleased[b] = true; }

            foreach (var l in lines.Where(l => l.Frame == frame))
            {
                switch (l.Command)
                {
                    case "click": Imgui.actions.Add(new Imgui.Action { Kind = "click", Target = l.Args[0] }); break;
                    case "slider": Imgui.actions.Add(new Imgui.Action { Kind = "slider", Target = l.Args[0], Value = l.Args[1] }); break;
                    case "field":
                        var value = l.Args.Count > 1 ? (l.Rest.StartsWith("\"") && l.Args.Count == 2 ? l.Args[1] : l.Rest) : "";
                        Imgui.actions.Add(new Imgui.Action { Kind = "field", Target = l.Args[0], Value = value });
                        break;
                    case "key":
                        var key = Enum.Parse<KeyCode>(l.Args[0], true);
                        if (!Input.held.Contains(key)) Input.pressed.Add(key);
                        Input.held.Add(key); keyUntil[key] = frame + Count(l.Args, 1) - 1;
                        break;
                    case "mouse": Input.mousePosition = new Vector3(Number(l.Args[0]), Number(l.Args[1]), 0); break;
                    case "button":
                        int button = int.Parse(l.Args[0]);
                        if (!Input.mouseHeld[button]) Input.mousePressed[button] = true;
                        Input.mouseHeld[button] = true; buttonUntil[button] = frame + Count(l.Args, 1) - 1;
                        break;
                    case "scroll": Input.mouseScrollDelta = new Vector2(0, Number(l.Args[0])); break;
                }
            }
        }
    }
}
