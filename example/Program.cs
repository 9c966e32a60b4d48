/*
 * Runs the mod without the game, from a script. Main passes each stdin line to Host.Run and prints
 * what it returns. Host fills the world from a garage file and loads the mod, then turns commands
 * into frames, window changes or world edits. Each frame calls OnUpdate and OnLateUpdate, then
 * calls OnGUI once per mouse event and a last time for a Repaint, and keeps what was drawn in
 * drawn. The click, drag and scroll commands look up a button or label in that list and aim at its
 * centre, so they act on what the previous frame showed; at the end of input MelonHost.Quit writes
 * the preferences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using CMS.Containers;
using CMS.Data;
using CMS.UI;
using CMS.UI.Windows;
using MelonLoader;
using UnityEngine;

namespace PartsEstimate.Example
{
    /// <summary>
    /// The host's part: builds the game's world from a garage file, loads the mod as MelonLoader
    /// does and runs frames (Update, LateUpdate, OnGUI for mouse events and a Repaint) from commands.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each Frame adds this to Time.unscaledTime, and wait turns seconds into a frame count
        /// with it.
        /// </summary>
        public const float FrameSeconds = 0.1f;
        public readonly MelonMod Mod;
        /// <summary>
        /// What the Repaint of the last frame drew, in drawing order; Find and ScreenText read it,
        /// and every Frame replaces it.
        /// </summary>
        private List<GUI.Drawn> drawn = new List<GUI.Drawn>();

        /// <summary>
        /// The world is filled before the mod is loaded and initialised, and one frame runs at once
        /// so drawn holds a screen before the first command.
        /// </summary>
        public Host(string garageFile)
        {
            World.Load(garageFile);
            Mod = MelonHost.Load(Assembly.Load("PartsEstimate"));
            Frame();
        }

        /// <summary>The pointer where GUI reads it: screen pixels from the top left.</summary>
        private static Vector2 Pointer => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        /// <summary>
        /// Mouse events are optional; with none, the frame still gets its Repaint pass.
        /// </summary>
        private void Frame(params Event[] mouse)
        {
            Time.unscaledTime += FrameSeconds;
            // The game locks and hides the cursor outside its windows.
            bool menu = World.Windows.open.Count > 0;
            Cursor.lockState = menu ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = menu;
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            // The Repaint comes last, so drawn shows the state after the mouse events; Pointer is
            // read here, so a PointAt made before Frame is what it sees.
            foreach (Event e in mouse.Append(new Event(EventType.Repaint, Pointer)))
            {
                Event.current = e;
                GUI.BeginPass();
                Mod.OnGUI();
            }
            // Taken after the loop, so it holds what the Repaint pass left in GUI.Pass.
            drawn = GUI.Pass.ToList();
            // Cleared so code run outside OnGUI sees no event.
            Event.current = null;
            // A key added by the key command is therefore down for exactly one frame.
            Input.Down.Clear();
        }

        /// <summary>
        /// Only entries of that kind with a text are searched. An exact, ordinal match wins over a
        /// prefix match, and each tries the drawing order first: with "Buy all" drawn before "Buy",
        /// "click Buy" takes "Buy". With only "Buy all (3)", it takes that. Null when neither
        /// matches.
        /// </summary>
        private GUI.Drawn Find(string kind, string text)
        {
            var all = drawn.Where(d => d.Kind == kind && d.Text != null).ToList();
            return all.FirstOrDefault(d => d.Text == text) ?? all.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.Ordinal));
        }

        private static Vector2 Centre(GUI.Drawn d) => new Vector2(d.Rect.x + d.Rect.width / 2f, d.Rect.y + d.Rect.height / 2f);

        /// <summary>
        /// The inverse of Pointer: the GUI point (100, 80) is stored as mousePosition (100,
        /// Screen.height − 80), so Pointer reads (100, 80) back.
        /// </summary>
        private static void PointAt(Vector2 p) { Input.mousePosition = new Vector3(p.x, Screen.height - p.y, 0f); }

        /// <summary>
        /// The wheel amount rides in delta.y; other events get a zero delta.
        /// </summary>
        private static Event Mouse(EventType type, Vector2 at, float wheel = 0f) => new Event(type, at) { delta = new Vector2(0f, wheel) };

        /// <summary>Runs one command line; returns what it prints.</summary>
        public string Run(string line)
        {
            // A '#' anywhere starts a comment, so a drawn text holding '#' can't be named in a
            // command.
            int hash = line.IndexOf('#');
            string cmd = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            // Empty entries are dropped, so the words in a tolerate extra spaces, while Text works
            // on cmd and keeps the spacing inside a label.
            string[] a = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            // A drawn text as typed, spaces kept: what follows the command word, less the last words.
            string Text(int numbers)
            {
                string t = cmd.Substring(a[0].Length).Trim();
                // For "drag Front brake pad 10 -5", t is "Front brake pad 10 -5", and numbers = 2
                // cuts it to "Front brake pad". With fewer words than numbers, LastIndexOf gives
                // −1 and Substring throws ArgumentOutOfRangeException, which Main reports.
                for (int i = 0; i < numbers; i++) t = t.Substring(0, t.LastIndexOf(' ')).TrimEnd();
                return t;
            }
            // A missing word throws IndexOutOfRangeException and a non-number throws
            // FormatException; Main catches both and goes on.
            int N(int i) => int.Parse(a[i], CultureInfo.InvariantCulture);
            switch (a[0])
            {
                case "key":
                    // Key names ignore case ("key f1"); an unknown name throws ArgumentException.
                    Input.Down.Add(Enum.Parse<KeyCode>(a[1], true));
                    Frame();
                    return "";
                case "wait":
                    // Seconds are rounded to frames with at least one: "wait 1" runs 10 frames,
                    // and "wait 0.01" rounds to 0 and still runs 1.
                    for (int i = 0, n = Math.Max(1, (int)Math.Round(float.Parse(a[1], CultureInfo.InvariantCulture) / FrameSeconds)); i < n; i++) Frame();
                    return "";
                case "click":
                {
                    GUI.Drawn b = Find("button", Text(0));
                    if (b == null) return $"no button '{Text(0)}' on the screen\n";
                    Vector2 c = Centre(b);
                    PointAt(c);
                    // Down and up come in one frame at the button's centre. The pointer is moved
                    // first, so the Repaint of that frame sees it there too.
                    Frame(Mouse(EventType.MouseDown, c), Mouse(EventType.MouseUp, c));
                    Frame();   // the panels show what the click changed
                    return "";
                }
                case "drag":
                case "scroll":
                {
                    // A drag ends in two numbers (dx, dy in GUI pixels), a scroll in one (the
                    // wheel amount); these are cut off the label text.
                    int tail = a[0] == "drag" ? 2 : 1;
                    string text = Text(tail);
                    GUI.Drawn l = Find("label", text);
                    if (l == null) return $"no label '{text}' on the screen\n";
                    Vector2 c = Centre(l);
                    PointAt(c);
                    if (a[0] == "scroll") { Frame(Mouse(EventType.ScrollWheel, c, N(a.Length - 1))); return ""; }
                    // The target is the label's centre offset by dx, dy; y grows downward, as in
                    // GUI.
                    Vector2 to = new Vector2(c.x + N(a.Length - 2), c.y + N(a.Length - 1));
                    Frame(Mouse(EventType.MouseDown, c), Mouse(EventType.MouseDrag, to));
                    PointAt(to);
                    // The drag spans two frames. Down and drag come while the pointer is still at
                    // the start, then the pointer moves and the up comes in the next frame.
                    Frame(Mouse(EventType.MouseUp, to));
                    return "";
                }
                case "screen": return ScreenText();
                // Only the set of open windows changes; no frame runs, so the cursor and screen
                // follow on the next command that runs frames.
                case "open": World.Windows.open.Add(Enum.Parse<WindowID>(a[1], true)); return "";
                case "close": World.Windows.open.Remove(Enum.Parse<WindowID>(a[1], true)); return "";
                // "none" clears the pointed car; a number picks car n of the garage file counting
                // from 1, and 0 or a number past the end also gives null through CarAt.
                case "point": World.Game.pointed = a[1] == "none" ? null : World.CarAt(N(1)); return "";
                case "buywindow":
                {
                    ShopBuyWindow w = World.ShopBuy;
                    // Words: id, amount, price, then optionally "tire width profile size" or "rim
                    // size et". "buywindow x 4 100 tire 205 55 16" sets width 205, profile 55,
                    // size 16 and ET 0. Any other fifth word leaves the group None and all sizes
                    // 0.
                    w.itemID = a[1]; w.currentAmount = N(2); w.currentPrice = float.Parse(a[3], CultureInfo.InvariantCulture);
                    bool tire = a.Length > 4 && a[4] == "tire", rim = a.Length > 4 && a[4] == "rim";
                    w.specialGroup = tire ? SpecialGroup.Tire : rim ? SpecialGroup.Rim : SpecialGroup.None;
                    w.currentWidth = tire ? N(5) : 0;
                    w.currentProfile = tire ? N(6) : 0;
                    w.currentSize = tire ? N(7) : rim ? N(5) : 0;
                    w.currentET = rim ? N(6) : 0;
                    // The window is marked open before UpdatePrice runs, so code reached from
                    // UpdatePrice sees it as active.
                    World.Windows.open.Add(WindowID.ShopBuy);
                    w.UpdatePrice();
                    return "";
                }
                case "pathtest":
                    World.PathTest.connected = World.CarAt(N(1));
                    World.PathTestWindow.UpdateCommand(PathTestDescType.Result);
                    return "";
                case "track":
                    // Entering the track: a fresh TrackManager.Instance, then DoneTest on the test
                    // track.
                    TrackManager.Instance = new TrackManager();
                    World.TestTrack.DoneTest();
                    return "";
                case "garage":
                    // Leaving the track: destroyed and set to null, as LoadJson also leaves it.
                    UnityEngine.Object.Destroy(TrackManager.Instance);
                    TrackManager.Instance = null;
                    return "";
                case "endjob":
                {
                    // N(1) is parsed again for each job; a non-number throws FormatException
                    // before any lookup.
                    Job job = World.Orders.Jobs.FirstOrDefault(j => j.id == N(1));
                    if (job == null) return $"no job {a[1]}\n";
                    World.Game.EndJob(job);
                    return "";
                }
                case "input":
                {
                    // What the reads return while their keys (E, W, Tab) are held.
                    Input.Held.UnionWith(new[] { KeyCode.E, KeyCode.W, KeyCode.Tab });
                    string s = $"GameplayInteract {World.Input.GameplayInteract()} · GameplayMoveVertical {World.Input.GameplayMoveVertical()} · PieMenuOpen {World.Input.PieMenuOpen()}\n";
                    // Released again so later frames don't see these keys held.
                    Input.Held.Clear();
                    return s;
                }
                case "state": return State();
                default: return $"unknown command '{a[0]}'\n";
            }
        }

        /// <summary>What the last frame drew, in drawing order (panel by panel, top to bottom),
        /// the things drawn at one height on one line.</summary>
        public string ScreenText()
        {
            // Entries with an empty text are skipped except buttons; disabled buttons get " (off)"
            // and textures are shown in angle brackets.
            var sb = new StringBuilder();
            // NaN compares false with every y, so the first entry always starts a line.
            float rowY = float.NaN;
            foreach (GUI.Drawn d in drawn.Where(d => !string.IsNullOrEmpty(d.Text) || d.Kind == "button"))
            {
                // The check is against the y of the first entry on the line, not the previous one.
                // Entries at y 100, 102 and 103 share a line joined by "  |  ", and one at 130
                // starts the next.
                if (Math.Abs(d.Rect.y - rowY) < 4f) sb.Append("  |  ");
                else { if (sb.Length > 0) sb.AppendLine(); rowY = d.Rect.y; }
                sb.Append(d.Kind == "button" ? "[" + d.Text + (d.Enabled ? "" : " (off)") + "]" : d.Kind == "texture" ? "<" + d.Text + ">" : d.Text);
            }
            return sb.Length > 0 ? sb.AppendLine().ToString() : "";
        }

        /// <summary>
        /// Prints money, then each inventory with equal id, condition and quality counted together
        /// ("2× filter (0.5, q1)"). Shopping-list lines add a tire size "205/55 R16", a rim "16\"
        /// ET35" or a plate name. Last come the cursor state and whether any enabled input module
        /// sits on the current EventSystem.
        /// </summary>
        public static string State()
        {
            var sb = new StringBuilder();
            sb.AppendLine("money " + GlobalData.PlayerMoney.ToString(CultureInfo.InvariantCulture));
            foreach (Inventory inv in World.Inventories)
                sb.AppendLine("inventory " + inv.gameObject.name + ": " + string.Join(", ", inv.items
                    .GroupBy(i => (i.ID, i.Condition, i.Quality)).Select(g => $"{g.Count()}× {g.Key.ID} ({g.Key.Condition:0.##}, q{g.Key.Quality})")));
            sb.AppendLine("shopping list: " + string.Join(", ", World.ShopList.items.Select(i =>
            {
                ShopListItemDataEx ex = i.AdditionalData;
                string size = ex == null ? "" : ex.Tire ? $" {ex.Width}/{ex.Profile} R{ex.Size}" : ex.Rim ? $" {ex.Size}\" ET{ex.ET}"
                    : ex.LicensePlate ? " plate " + ex.LicensePlateName : "";
                return $"{i.Amount}× {i.ID}{size}";
            })));
            sb.AppendLine($"cursor {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}");
            bool takes = UnityEngine.EventSystems.EventSystem.current.GetComponents<UnityEngine.EventSystems.BaseInputModule>().Any(m => m.enabled);
            sb.AppendLine("game UI takes clicks: " + (takes ? "yes" : "no"));
            return sb.ToString();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Exit code 2 when not given exactly one garage file.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- GARAGE.json < COMMANDS.txt");
                return 2;
            }
            var host = new Host(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines and lines starting with '#' are skipped without being echoed.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                // Only format, argument and index errors are reported and skipped; any other
                // exception ends the run before MelonHost.Quit.
                try { Console.Write(host.Run(line)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                { Console.WriteLine("can't read that command: " + e.Message); }
            }
            // Reached only when stdin ends; this is where the preferences file gets written.
            MelonHost.Quit();
            return 0;
        }
    }
}
