// The start's stand-in for a window (see README): lines typed on the console become input, and
// "screen" prints what is on screen. Commands:
//   click <label>          clicks the visible button whose label contains the text
//   type <text>            types into the text field that was clicked last, then ends the edit
//   press <key>            presses and releases a key (e, g, escape, space, f12, ...)
//   hold <key> / release <key>
//   look <dx> <dy>         moves the mouse
//   mouse                  clicks the left mouse button
//   screen                 prints the texts on screen, and who is shown speaking (push-to-talk)
//   quit
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Player
{
    internal static class ConsoleInput
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static InputField field;

        internal static void Start()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Enqueue(line.Trim());
            }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>Runs the lines typed since the last frame.</summary>
        internal static void Apply()
        {
            while (lines.TryDequeue(out string line))
            {
                int space = line.IndexOf(' ');
                string verb = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                switch (verb)
                {
                    case "click": Click(rest); break;
                    case "type":
                        if (field == null) System.Console.WriteLine("Click a text field first.");
                        else { field.text = rest; field.Submit(); }
                        break;
                    case "press": KeyControl key = Key(rest); key?.Press(); key?.Release(); break;
                    case "hold": Key(rest)?.Press(); break;
                    case "release": Key(rest)?.Release(); break;
                    case "look":
                        string[] d = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (d.Length == 2 && float.TryParse(d[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                            && float.TryParse(d[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
                            Mouse.current.delta.MoveBy(new Vector2(dx, dy));
                        else System.Console.WriteLine("Usage: look <dx> <dy>, e.g. look 20 -5.5");
                        break;
                    case "mouse": Mouse.current.leftButton.Press(); Mouse.current.leftButton.Release(); break;
                    case "screen": Screen(); break;
                    case "quit": Application.Quit(); break;
                    case "": break;
                    default: System.Console.WriteLine("Unknown command: " + verb); break;
                }
            }
        }

        static KeyControl Key(string name)
        {
            FieldInfo f = typeof(Keyboard).GetField(name.ToLowerInvariant() + "Key");
            if (f == null) System.Console.WriteLine("No key " + name);
            return (KeyControl)f?.GetValue(Keyboard.current);
        }

        static void Click(string label)
        {
            foreach (Selectable s in UnityEngine.Object.FindObjectsByType<Selectable>())
            {
                // A text field is matched by the text it shows or by its placeholder.
                Text t = s is InputField input ? (input.textComponent.text.Contains(label, StringComparison.OrdinalIgnoreCase) ? input.textComponent : input.placeholder as Text) : s.GetComponentInChildren<Text>();
                if (t == null || !t.text.Contains(label, StringComparison.OrdinalIgnoreCase)) continue;
                if (s is Button b) b.Click();
                else if (s is InputField input2) field = input2;
                System.Console.WriteLine("Clicked " + t.text);
                return;
            }
            System.Console.WriteLine("Nothing to click labelled " + label);
        }

        static void Screen()
        {
            foreach (Text t in UnityEngine.Object.FindObjectsByType<Text>())
                if (t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text)) System.Console.WriteLine("| " + t.text.Replace("\n", "\n| "));
            // No renderer draws the green name tag and the moving mouth, so they are told here.
            foreach (ValviRo.Avatar.PlayerAvatar p in ValviRo.Avatar.PlayerAvatar.All)
                if (p.Rig != null && p.Rig.Speaking) System.Console.WriteLine("(speaking: " + p.PlayerName + ")");
            System.Console.WriteLine("--");
        }
    }
}
