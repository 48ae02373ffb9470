// The host's typed commands: what a player's mouse, keyboard and scene buttons would do in Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Brarinix.Agents;
using Brarinix.Build;
using Brarinix.Core.Resources;
using Brarinix.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace Brarinix.Host
{
    /// <summary>
    /// Holds no state of its own: each command works on the scene through PlayerLoop's object list
    /// and the Input System's current mouse and keyboard, and every command that needs time
    /// advances the simulation with RunFrames.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Length of one simulated frame. "run" turns seconds into frames by rounding up: "run 0.1"
        /// gives 3 frames and "run 0.05" gives 2.
        /// </summary>
        public const float FrameSeconds = 1f / 30f;

        /// <summary>
        /// Stops early once a quit has been requested, so a long run ends within a frame of
        /// something asking to quit. A count of zero or less runs nothing.
        /// </summary>
        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames && !PlayerLoop.QuitRequested; i++) PlayerLoop.RunFrame(FrameSeconds);
        }

        /// <summary>Runs one command line; false when the host should stop.</summary>
        public static bool Execute(string line)
        {
            // Removing empty entries lets any number of spaces separate words. Blank lines and
            // lines whose first word starts with '#' do nothing and keep the host running.
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            try
            {
                // A missing argument throws IndexOutOfRangeException and a bad number throws
                // FormatException. Both land in the catch below and are printed, so one bad line
                // does not end the session.
                switch (parts[0])
                {
                    case "run": RunFrames(Mathf.CeilToInt(float.Parse(parts[1], CultureInfo.InvariantCulture) / FrameSeconds)); break;
                    case "call": Call(parts[1], parts.Skip(2).ToArray()); break;
                    case "click": Click(string.Join(" ", parts.Skip(1))); break;
                    case "pick": Pick(parts[1], int.Parse(parts[2])); break;
                    // An unknown key name throws, so it is reported instead of silently pressing
                    // nothing.
                    case "key": Press(Keyboard.current.FindKey(parts[1]) ?? throw new ArgumentException($"unknown key {parts[1]}")); break;
                    // The two guarded "mouse" cases are tried first. Any other second word falls
                    // through to the plain case, which reads it as a button name followed by a
                    // cell, e.g. "mouse left 3 4".
                    case "mouse" when parts[1] == "wheel": Wheel(float.Parse(parts[2], CultureInfo.InvariantCulture)); break;
                    // Expects four integers: from x, from y, to x, to y.
                    case "mouse" when parts[1] == "drag": Drag(parts.Skip(2).Select(int.Parse).ToArray()); break;
                    case "mouse": Mouse(parts[1], int.Parse(parts[2]), int.Parse(parts[3])); break;
                    case "show": Console.Write(Show()); break;
                    case "map": Console.Write(Map()); break;
                    case "quit": return false;
                    default: Console.WriteLine($"unknown command: {parts[0]} (run, call, click, pick, key, mouse, show, map, quit)"); break;
                }
            }
            catch (Exception e)
            {
                // Reflection wraps an exception thrown inside the invoked method in a
                // TargetInvocationException. Unwrapping it prints the game's own error rather than
                // the wrapper.
                var inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                Console.WriteLine($"[error] {inner.GetType().Name}: {inner.Message}");
            }
            // Also returns false when a command's frames requested quitting, not only after
            // "quit".
            return !PlayerLoop.QuitRequested;
        }

        /// <summary>
        /// Components of every game object that PlayerLoop lists, in that order, skipping null
        /// entries and objects inactive in the hierarchy.
        /// </summary>
        private static IEnumerable<Component> ActiveComponents() =>
            PlayerLoop.AllGameObjects().Where(g => g != null && g.activeInHierarchy).SelectMany(g => g.GetComponents<Component>());

        /// <summary>
        /// The target is "Type.Method", split at the last dot. "CrewManager.TickDay" calls TickDay
        /// on the first active component whose simple type name is CrewManager.
        /// </summary>
        private static void Call(string target, string[] args)
        {
            int dot = target.LastIndexOf('.');
            string typeName = target.Substring(0, dot), methodName = target.Substring(dot + 1);
            var component = ActiveComponents().FirstOrDefault(c => c.GetType().Name == typeName)
                ?? throw new ArgumentException($"no active {typeName}");
            // Takes the first public instance method with that name that can accept this many
            // arguments: it must need no more than were given and take at least as many. For
            // example, m(int a, int b = 2) fits one or two arguments. Overloads are not ranked, so
            // when several fit, the first one reflection returns is used.
            var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Count(p => !p.IsOptional) <= args.Length && m.GetParameters().Length >= args.Length)
                ?? throw new ArgumentException($"no method {methodName}({args.Length} args) on {typeName}");
            var ps = method.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                values[i] = i < args.Length ? Convert(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
            var result = method.Invoke(component, values);
            // Non-void results are echoed through ToString as "=> value". Void calls print
            // nothing.
            if (method.ReturnType != typeof(void)) Console.WriteLine($"=> {result}");
        }

        private static object Convert(string s, Type t)
        {
            // "null" becomes null only for reference types. For value types the word goes on to
            // the parsers below, which normally fail on it.
            if (s == "null" && !t.IsValueType) return null;
            // An empty string cannot be typed as a word after splitting, so the two-character word
            // "" stands for it.
            if (t == typeof(string)) return s == "\"\"" ? "" : s;
            // Enum names match without regard to case.
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(Vector3Int) || t == typeof(Vector3) || t == typeof(Vector2))
            {
                // Vectors are written as floats separated by commas, with no spaces, e.g. "3,4" or
                // "1.5,2,0". Vector3Int truncates toward zero and ignores any z, so "2.7,-1.2"
                // becomes (2,-1,0). Vector3 uses a third value when one is given, otherwise 0.
                var v = s.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                if (t == typeof(Vector3Int)) return new Vector3Int((int)v[0], (int)v[1], 0);
                if (t == typeof(Vector2)) return new Vector2(v[0], v[1]);
                return new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0f);
            }
            // Any other type goes through ChangeType with the invariant culture, so decimals are
            // written with '.'.
            return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        private static void Click(string name)
        {
            // "Name#N" picks the N-th (from 1) of several objects so named.
            int index = 1, hash = name.LastIndexOf('#');
            // If TryParse fails it sets index to 0, so the else branch puts it back to 1. "Save#2"
            // becomes name "Save" with index 2, while "A#b" keeps the whole name with index 1.
            // Because of hash > 0, a name that starts with '#' is used whole.
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out index)) name = name.Substring(0, hash);
            else index = 1;
            bool Clickable(GameObject g) => g != null && g.activeInHierarchy && (g.GetComponent<Button>() != null || g.GetComponent<Toggle>() != null);
            var all = PlayerLoop.AllGameObjects().Where(Clickable).ToList();
            // Object names are tried first. Only when no N-th match exists is the text of the
            // first TMP_Text found among the object's children compared instead, so a button can
            // be clicked either by its object name or by its label.
            var go = all.Where(g => g.name == name).Skip(index - 1).FirstOrDefault()
                ?? all.Where(g => g.GetComponentInChildren<TMP_Text>()?.text == name).Skip(index - 1).FirstOrDefault()
                ?? throw new ArgumentException($"no active button or toggle {name}");
            // Button and Toggle both derive from Selectable, so this check covers either kind, and
            // a disabled control refuses the click.
            if (!go.GetComponent<Selectable>().interactable) throw new ArgumentException($"{name} is not interactable");
            var toggle = go.GetComponent<Toggle>();
            // Toggles flip isOn, which raises their change event. Buttons have their onClick
            // listeners invoked directly. No frame runs, so any follow-up work in Update happens
            // on the next run.
            if (toggle != null) toggle.isOn = !toggle.isOn;
            else go.GetComponent<Button>().onClick.Invoke();
        }

        private static void Pick(string name, int index)
        {
            var dd = ActiveComponents().OfType<TMP_Dropdown>().FirstOrDefault(d => d.gameObject.name == name)
                ?? throw new ArgumentException($"no active dropdown {name}");
            // The index is the 0-based option number that "show" prints.
            dd.value = index;
        }

        /// <summary>
        /// Holds the press for one frame and the release for the next, so code that checks for
        /// per-frame presses and releases sees each of them once. The whole press takes two frames.
        /// </summary>
        private static void Press(ButtonControl control)
        {
            control.SetPressed(true);
            RunFrames(1);
            control.SetPressed(false);
            RunFrames(1);
        }

        private static void PointAt(int x, int y)
        {
            var cam = Camera.main ?? throw new InvalidOperationException("no camera in this scene");
            // The cell's centre (x + 0.5, y + 0.5) is projected by the main camera to screen
            // pixels, and that becomes the mouse position.
            var screen = cam.WorldToScreenPoint(new Vector3(x + 0.5f, y + 0.5f, 0f));
            UnityEngine.InputSystem.Mouse.current.position.SetValue(new Vector2(screen.x, screen.y));
        }

        private static void Wheel(float amount)
        {
            var scroll = UnityEngine.InputSystem.Mouse.current.scroll;
            // The scroll is held for exactly one frame and then cleared, so one wheel command is
            // read once rather than on every later frame.
            scroll.SetValue(new Vector2(0f, amount));
            RunFrames(1);
            scroll.SetValue(Vector2.zero);
        }

        /// <summary>Middle-button drag from one cell to another, a frame a step.</summary>
        private static void Drag(int[] c)
        {
            // The button goes down over the first cell, stays held while the pointer jumps to the
            // second cell in the next frame, and is released in the third. No positions in between
            // are visited.
            var middle = UnityEngine.InputSystem.Mouse.current.middleButton;
            PointAt(c[0], c[1]);
            middle.SetPressed(true);
            RunFrames(1);
            PointAt(c[2], c[3]);
            RunFrames(1);
            middle.SetPressed(false);
            RunFrames(1);
        }

        private static void Mouse(string button, int x, int y)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // The pointer moves before the button name is checked, so an unknown name still leaves
            // the pointer moved.
            PointAt(x, y);
            Press(button switch
            {
                "left" => mouse.leftButton,
                "right" => mouse.rightButton,
                "middle" => mouse.middleButton,
                _ => throw new ArgumentException($"unknown mouse button {button}")
            });
        }

        /// <summary>
        /// Builds a text snapshot: every non-empty TMP text as "object: text", the main camera's
        /// position and size, visible tooltips, mission pins, and each dropdown's options with the
        /// selected one in brackets, e.g. "0 A | [1 B]".
        /// </summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            foreach (var text in ActiveComponents().OfType<TMP_Text>())
                if (!string.IsNullOrEmpty(text.text))
                    sb.AppendLine($"{text.gameObject.name}: {text.text}");
            if (Camera.main != null)
                sb.AppendLine($"camera: {Camera.main.transform.position.x:0.##},{Camera.main.transform.position.y:0.##} size {Camera.main.orthographicSize:0.#}");
            // Only tooltips whose "root" child is active are listed. The root's position is read
            // as a screen point and turned back into a world point, then floored to the cell under
            // it.
            foreach (var tip in ActiveComponents().OfType<TooltipUI>().Select(t => t.transform.Find("root")).Where(r => r != null && r.gameObject.activeInHierarchy))
            {
                var world = Camera.main.ScreenToWorldPoint(tip.position);
                sb.AppendLine($"tooltip: at {tip.position.x:0},{tip.position.y:0}, over cell {Mathf.FloorToInt(world.x)},{Mathf.FloorToInt(world.y)}");
            }
            int pin = 0;
            // Pins are numbered from 1 in PlayerLoop's object order, which is also the order Click
            // counts in, so a printed "missionPin(Clone)#2" can be passed straight to click.
            foreach (var b in ActiveComponents().OfType<Button>().Where(b => b.name == "missionPin(Clone)"))
                sb.AppendLine($"{b.name}#{++pin}: at {b.transform.localPosition.x:0},{b.transform.localPosition.y:0}");
            foreach (var dd in ActiveComponents().OfType<TMP_Dropdown>().Where(d => d.options.Count > 0))
                sb.AppendLine($"{dd.gameObject.name}: {string.Join(" | ", dd.options.Select((o, i) => i == dd.value ? $"[{i} {o.text}]" : $"{i} {o.text}"))}");
            return sb.ToString();
        }

        /// <summary>
        /// Listed from top to bottom: Map walks this array in reverse, so the layers listed earlier
        /// overwrite the later ones in the same cell, and a blueprint hides the object under it,
        /// which in turn hides the floor.
        /// </summary>
        private static readonly string[] MapLayers = { "blueprintTilemap", "objectTilemap", "powerTilemap", "waterTilemap", "wasteTilemap", "floorTilemap" };

        // Tinted layers drawn over the map: the overlay, then the zones (one tilemap per kind).
        private static readonly string[] TintLayers = { "overlayTilemap", "tmCargo", "tmRestricted", "tmFood", "tmDorm", "tmDining", "tmWork", "tmClean", "tmMuster" };

        /// <summary>
        /// For each name, the Tilemap of the first active object with that name. Names that are
        /// missing or inactive drop out, and the order of the names is kept.
        /// </summary>
        private static List<Tilemap> ActiveTilemaps(string[] names) =>
            names.Select(n => PlayerLoop.AllGameObjects().FirstOrDefault(g => g != null && g.activeInHierarchy && g.name == n)?.GetComponent<Tilemap>())
                .Where(t => t != null).ToList();

        /// <summary>The active tilemaps as one character a cell, pawns and stacks on top, over the built area;
        /// below it the overlay and zones, a letter for each layer and colour.</summary>
        public static string Map()
        {
            var maps = ActiveTilemaps(MapLayers);
            // Holds one character per cell. Cells without an entry print as spaces.
            var marks = new Dictionary<Vector3Int, char>();
            foreach (var tm in Enumerable.Reverse(maps))
                foreach (var cell in tm.Cells)
                    if (tm.GetTile(cell) is TileBase tile) marks[cell] = Glyph(tile.name);
            // A stack shows as '$' only on an empty cell, floor or scaffold, so a wall or device
            // on the same cell keeps its own glyph.
            foreach (var stack in ActiveComponents().OfType<ResourceStack>())
                if (!marks.TryGetValue(stack.Cell, out var under) || under == '.' || under == ',')
                    marks[stack.Cell] = '$';
            // Pawns are drawn last, so they always stay visible, at the floor of their position. A
            // pawn in mid-step shows in whichever cell its position lies in. Pawns away on a
            // mission are inactive and are not drawn.
            foreach (var pawn in ActiveComponents().OfType<PawnAgent>())
                marks[new Vector3Int(Mathf.FloorToInt(pawn.transform.position.x), Mathf.FloorToInt(pawn.transform.position.y), 0)] = '@';
            if (marks.Count == 0) return "(empty map)\n";

            // The bounds are padded by one cell on every side, so the marks from x 0 to 9 print as
            // columns -1 to 10 with a blank border.
            int minX = marks.Keys.Min(c => c.x) - 1, maxX = marks.Keys.Max(c => c.x) + 1;
            int minY = marks.Keys.Min(c => c.y) - 1, maxY = marks.Keys.Max(c => c.y) + 1;
            var sb = new StringBuilder($"map x {minX}..{maxX}, y {maxY}..{minY} (top row first)\n");
            void Rows(Dictionary<Vector3Int, char> m)
            {
                // Rows run from the largest y down to the smallest, so the printed map has y
                // growing upward, the same way the world does.
                for (int y = maxY; y >= minY; y--)
                {
                    for (int x = minX; x <= maxX; x++)
                        sb.Append(m.TryGetValue(new Vector3Int(x, y, 0), out var ch) ? ch : ' ');
                    sb.AppendLine();
                }
            }
            Rows(marks);
            sb.AppendLine("legend: . floor  , scaffold  # wall  D/d door sealed/open  x blueprint  H hydroponics  E engine  C command core  B bed  o device  - wire  ~ pipe  = waste pipe  $ stack  @ pawn");

            // Each distinct pair of layer and final colour gets the next letter, a, b, c and so
            // on, in the order it is first seen.
            var tints = new Dictionary<Vector3Int, char>();
            var kinds = new List<string>();
            foreach (var tm in ActiveTilemaps(TintLayers))
                foreach (var cell in tm.Cells)
                {
                    // The drawn tint is the cell colour times the tilemap colour. Fully
                    // transparent cells are skipped.
                    var c = tm.GetColor(cell) * tm.color;
                    if (c.a <= 0f) continue;
                    // Colours are rounded to two decimals in the key, so tints that differ only
                    // slightly share one letter.
                    string kind = $"{tm.name} {c.r:0.##},{c.g:0.##},{c.b:0.##},{c.a:0.##}";
                    if (!kinds.Contains(kind)) kinds.Add(kind);
                    // A later layer in TintLayers overwrites an earlier one in the same cell, so a
                    // zone's letter hides the overlay's letter there.
                    tints[cell] = (char)('a' + kinds.IndexOf(kind));
                }
            // When there is no tint at all, only the main map and its legend are returned.
            if (tints.Count == 0) return sb.ToString();
            sb.AppendLine("overlay and zones:");
            Rows(tints);
            sb.AppendLine("legend: " + string.Join("  ", kinds.Select((k, i) => $"{(char)('a' + i)} {k}")));
            return sb.ToString();
        }

        private static char Glyph(string tile)
        {
            // Prefix tests run first, so any tile name in these families maps by its start.
            // "DoorClosed" and "DoorOpen" are checked before the exact "Door" below. Remaining
            // names must match exactly, and anything unknown is drawn as 'o'.
            if (tile.StartsWith("DoorClosed")) return 'D';
            if (tile.StartsWith("DoorOpen")) return 'd';
            if (tile.StartsWith("Wall")) return '#';
            if (tile.StartsWith("Wire")) return '-';
            if (tile.StartsWith("SupplyPipe")) return '~';
            if (tile.StartsWith("WastePipe")) return '=';
            return tile switch
            {
                "Floor" => '.',
                "Scaffold" => ',',
                "Door" => 'D',
                "Blueprint" => 'x',
                "Hydro" => 'H',
                "Engine" => 'E',
                "Command" => 'C',
                "Bed" => 'B',
                _ => 'o'
            };
        }
    }
}
