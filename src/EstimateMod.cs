/*
 * Runs as a MelonLoader mod that turns hotkeys into an estimate report, an estimate (cart) panel
 * and an engine builder, with one Ui object drawing them in OnGUI. OnInitializeMelon creates the
 * preferences, parses the key names, installs the engine builder's input pause and loads the saved
 * estimates. Each OnUpdate handles key presses, then rebuilds the open report every 1.5 s and the
 * cart every 0.4 s while it is visible. All state lives in static fields, so the panels, the
 * report and the cart read and change the same values. AddReportToEstimate copies every report
 * line into the car's estimate and onto the game's shopping list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS.UI;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(PartsEstimate.EstimateMod), "Parts Estimate", "1.0.0", "PartsEstimate")]

namespace PartsEstimate
{
    public sealed class EstimateMod : MelonMod
    {
        /// <summary>
        /// Assigned first thing in OnInitializeMelon, before any ParseKey call, because ParseKey
        /// writes its warnings through it.
        /// </summary>
        internal static MelonLogger.Instance Log;
        internal static MelonPreferences_Entry<string> ReportKeyName;
        internal static MelonPreferences_Entry<string> AddKeyName;
        internal static MelonPreferences_Entry<string> CartKeyName;
        internal static MelonPreferences_Entry<string> JobKeyName;
        internal static MelonPreferences_Entry<string> EngineKeyName;
        internal static MelonPreferences_Entry<string> Currency;
        internal static MelonPreferences_Entry<string> SelectedJob;
        /// <summary>
        /// Default used only until OnInitializeMelon replaces it with the parsed EngineBuilderKey
        /// preference.
        /// </summary>
        internal static KeyCode EngineKey = KeyCode.F11;
        internal static MelonPreferences_Entry<bool> ShowCartInShop;
        internal static MelonPreferences_Entry<bool> AutoReportAfterTests;
        internal static MelonPreferences_Entry<bool> ShowUnfoundCount;
        internal static MelonPreferences_Entry<float> WornBelow;
        internal static MelonPreferences_Entry<float> Scale;
        internal static MelonPreferences_Entry<float> LearnedRatio;
        internal static MelonPreferences_Entry<float> CartX;
        internal static MelonPreferences_Entry<float> CartY;
        internal static MelonPreferences_Entry<float> ReportX;
        internal static MelonPreferences_Entry<float> ReportY;

        /// <summary>
        /// These defaults hold until OnInitializeMelon parses the preference strings; a bad name
        /// there keeps the same default.
        /// </summary>
        internal static KeyCode ReportKey = KeyCode.F7;
        internal static KeyCode AddKey = KeyCode.F6;
        internal static KeyCode CartKey = KeyCode.F8;
        internal static KeyCode JobKey = KeyCode.F9;

        /// <summary>
        /// CartForced shows the panel anywhere, even outside the shop; CartHidden only hides the
        /// panel that the shop shows by itself, and it is cleared once no shop window is open.
        /// </summary>
        internal static bool CartForced;
        internal static bool CartHidden;
        /// <summary>
        /// Rebuilt from Cart.Build every 0.4 s while visible; if a build throws, it is replaced by
        /// an empty cart carrying the error text.
        /// </summary>
        internal static Cart CartNow = new Cart();
        internal static bool CartFolded;
        internal static bool ReportFolded;

        /// <summary>
        /// Null means the report window is closed; the report key toggles between null and a
        /// freshly built report.
        /// </summary>
        internal static Report OpenReport;
        /// <summary>
        /// Toast text stays up until ToastUntil, which SetToast puts 6 s ahead in unscaled time.
        /// </summary>
        internal static string Toast;
        internal static float ToastUntil;
        static float nextCartRefresh;
        /// <summary>
        /// While true, OnUpdate calls WatchForReturnFromTrack every frame; that method clears it
        /// once it has shown a report.
        /// </summary>
        internal static bool TrackReportPending;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            var cat = MelonPreferences.CreateCategory("PartsEstimate", "Parts Estimate");
            ReportKeyName = cat.CreateEntry("ReportKey", "F7", "Open/close the estimate report for the car you're working on");
            AddKeyName = cat.CreateEntry("AddToListKey", "F6", "While the report is open: put its parts on that car's estimate");
            CartKeyName = cat.CreateEntry("CartKey", "F8", "Show/hide the estimate panel outside the shop");
            JobKeyName = cat.CreateEntry("SwitchJobKey", "F9", "Switch to the next car / job (or Off). If you use Garage Calculator, give one of them another key (e.g. its Hotkey = Numlock)");
            EngineKeyName = cat.CreateEntry("EngineBuilderKey", "F11", "Open/close the engine builder (buy every missing part of the engine on the engine stand)");
            // An empty string stands for Off, with no car or job selected.
            SelectedJob = cat.CreateEntry("SelectedJob", "", "The car/job purchases are counted to (set in game with < > or F9; empty = Off)");
            ShowCartInShop = cat.CreateEntry("ShowCartInShop", true, "Show the panel automatically while the shop or shopping list is open");
            AutoReportAfterTests = cat.CreateEntry("AutoReportAfterTests", true, "Open the report by itself when the path test or test track finishes");
            ShowUnfoundCount = cat.CreateEntry("ShowUnfoundCount", true, "Customer jobs: say how many job parts are still to find (never which ones)");
            WornBelow = cat.CreateEntry("WornBelow", 0.3f, "Your own cars: examined parts below this condition (0-1) go on the report");
            Currency = cat.CreateEntry("Currency", "$", "Money symbol");
            Scale = cat.CreateEntry("Scale", 1f, "Panel size multiplier (panels already grow above 1080p)");
            LearnedRatio = cat.CreateEntry("LearnedPriceRatio", 1f, "Learned from the shop: shop price / list price (your skill discount). Updated automatically.");
            // The default of -1 for these four position entries means the panel uses its default
            // spot.
            CartX = cat.CreateEntry("CartX", -1f, "Estimate panel left edge (-1 = default)");
            CartY = cat.CreateEntry("CartY", -1f, "Estimate panel top edge (-1 = default)");
            ReportX = cat.CreateEntry("ReportX", -1f, "Report panel left edge (-1 = default)");
            ReportY = cat.CreateEntry("ReportY", -1f, "Report panel top edge (-1 = default)");

            // Unknown names and "None" fall back to the default shown here, with a warning.
            ReportKey = ParseKey(ReportKeyName.Value, KeyCode.F7);
            AddKey = ParseKey(AddKeyName.Value, KeyCode.F6);
            CartKey = ParseKey(CartKeyName.Value, KeyCode.F8);
            JobKey = ParseKey(JobKeyName.Value, KeyCode.F9);
            EngineKey = ParseKey(EngineKeyName.Value, KeyCode.F11);

            // While the engine builder is open the clicks go to it instead of the
            // garage behind it (which would open a part, or worse remove the
            // engine) and the car's WASD/steering games stop too.
            try
            {
                // The count that Apply returns goes into the log; if Apply throws, only a warning
                // is written and the mod keeps running without the pause.
                Log.Msg($"Engine builder ({EngineKey}): paused {EngineInputBlock.Apply(HarmonyInstance)} game inputs while it's open");
            }
            catch (Exception e) { Log.Warning("Engine builder input pause unavailable: " + e.Message); }

            // If Garage Calculator also uses this game's keys, don't steal them.
            try
            {
                // Reads another mod's preference entry; when that mod's entry doesn't exist, gc is
                // null and nothing is checked, and any exception here is swallowed.
                var gc = MelonPreferences.GetEntry<string>("GarageCalculator", "Hotkey");
                if (gc != null)
                {
                    // The fallback is None, so an unreadable Garage Calculator key logs a warning
                    // and then skips the clash check.
                    var gcKey = ParseKey(gc.Value, KeyCode.None);
                    if (gcKey != KeyCode.None &&
                        (gcKey == ReportKey || gcKey == AddKey || gcKey == CartKey || gcKey == JobKey))
                        Log.Warning($"{gcKey} is also Garage Calculator's hotkey - change one of them in MelonPreferences.cfg");
                }
            } catch { }

            // Loaded after the keys are parsed; the log line below reports the final keys.
            Estimates.Load();
            Log.Msg($"{ReportKey} = estimate report, {AddKey} = add report to estimate, {CartKey} = panel, {JobKey} = switch car/job");
        }

        /// <summary>
        /// Parses case-insensitively, so "f7" gives F7; "None" is rejected like an unknown name, so
        /// a preference can never turn a hotkey off: "Foo" gives the fallback plus a warning.
        /// </summary>
        static KeyCode ParseKey(string name, KeyCode fallback)
        {
            if (Enum.TryParse(name, true, out KeyCode k) && k != KeyCode.None) return k;
            Log.Warning($"Unknown key '{name}', using {fallback}");
            return fallback;
        }

        public override void OnUpdate()
        {
            try
            {
                // A second press closes the report; the first builds one for the car the game
                // reports as current, with no reason text.
                if (Input.GetKeyDown(ReportKey))
                {
                    if (OpenReport != null) OpenReport = null;
                    else ShowReport(Game.CurrentCar(), "");
                }
                if (Input.GetKeyDown(CartKey))
                {
                    // Inside the shop, when the panel is not forced, the key only hides or shows
                    // the panel the shop opens by itself; anywhere else it toggles forced mode,
                    // and forcing it on also clears the hidden flag.
                    if (InShop() && !CartForced) CartHidden = !CartHidden;
                    else { CartForced = !CartForced; if (CartForced) CartHidden = false; }
                }
                if (Input.GetKeyDown(JobKey))
                {
                    // The target list is refreshed before cycling so the switch goes to a car or
                    // job that exists now; the panel is then forced open so the new choice can be
                    // seen.
                    Estimates.RefreshTargets();
                    Estimates.Cycle(+1);
                    if (!CartVisible()) { CartForced = true; CartHidden = false; }
                }
                // The add key does nothing unless a report is open.
                if (OpenReport != null && Input.GetKeyDown(AddKey)) AddReportToEstimate(OpenReport);
                if (Input.GetKeyDown(EngineKey)) EngineBuilder.Toggle();
                // Called every frame, not just on the toggle, and inside the same try so its
                // exceptions end up as a key handling warning.
                EngineBuilder.Update();
            }
            catch (Exception e) { Log.Warning("Key handling failed: " + e.Message); }

            // Runs outside the try, every frame, with whether the mouse is over one of the mod's
            // panels.
            ClickShield.Set(ui.MouseOverPanel());
            if (TrackReportPending) WatchForReturnFromTrack();
            RefreshOpenReport();
            // Leaving the shop clears the hide, so the next shop visit shows the panel again.
            if (CartHidden && !InShop()) CartHidden = false;

            // Unscaled time keeps the refresh going while the game's time scale is changed or
            // paused.
            if (CartVisible() && Time.unscaledTime >= nextCartRefresh)
            {
                nextCartRefresh = Time.unscaledTime + 0.4f;
                try { CartNow = Cart.Build(); }
                catch (Exception e) { CartNow = new Cart { Error = e.Message }; }
            }
        }

        /// <summary>
        /// Setting the time to zero makes the next OnUpdate rebuild the cart, if it is visible.
        /// </summary>
        internal static void RefreshSoon() { nextCartRefresh = 0f; }

        // A test drive could finish with the report window shut or with another
        // car's report open, so after a few frames of the track being gone look
        // for the car that came back.
        static float trackReportAt = -1f;

        /// <summary>
        /// The garage window counts as shopping too, so the panel also appears there.
        /// </summary>
        internal static bool InShop()
            => Game.WindowOpen(WindowID.ShopMenu) || Game.WindowOpen(WindowID.ShoppingList)
               || Game.WindowOpen(WindowID.Garage);
        /// <summary>
        /// Forced beats everything; otherwise the ShowCartInShop preference and the hide flag can
        /// suppress it, and it shows only while a shop window is open.
        /// </summary>
        internal static bool CartVisible()
        {
            if (CartForced) return true;
            if (!ShowCartInShop.Value || CartHidden) return false;
            return InShop();
        }

        /// <summary>
        /// Inside the shop the panel would show itself again at once, so closing also sets the hide
        /// flag.
        /// </summary>
        internal static void CloseCart()
        {
            CartForced = false;
            if (InShop()) CartHidden = true;
        }

        /// <summary>
        /// Rounds to two decimals before clamping to 0.5-2, so 1.95 + 0.1 becomes 2.05 and then 2;
        /// the preferences file is saved at once.
        /// </summary>
        internal static void ChangeScale(float delta)
        {
            Scale.Value = Mathf.Clamp(
                (float)Math.Round(Scale.Value + delta, 2), 0.5f, 2f);
            MelonPreferences.Save();
        }

        /// <summary>
        /// A null car gives a placeholder report with no Car, which RefreshOpenReport never
        /// rebuilds; a failed build logs the full exception and shows just its message.
        /// </summary>
        internal static void ShowReport(CarLoader car, string reason)
        {
            if (car == null)
            {
                OpenReport = new Report { Title = "No car", Error = "Look at a car (or sit in it) and press " + ReportKey + " again." };
                return;
            }
            try { OpenReport = Report.Build(car, reason); }
            catch (Exception e)
            {
                Log.Error("Building the report failed: " + e);
                OpenReport = new Report { Title = "Estimate", Error = "Couldn't read this car: " + e.Message };
            }
            // Pushes the first automatic rebuild 1.5 s after the report is shown.
            nextReportRefresh = Time.unscaledTime + ReportRefreshEvery;
        }

        // While the window is open the part states keep changing (examining,
        // buying), so rebuild it now and then and keep its watch list alive.
        const float ReportRefreshEvery = 1.5f;
        static float nextReportRefresh;

        /// <summary>
        /// Placeholder reports have no Car and are left alone, as is any report before its next
        /// refresh time.
        /// </summary>
        static void RefreshOpenReport()
        {
            var r = OpenReport;
            if (r == null || r.Car == null || Time.unscaledTime < nextReportRefresh) return;
            nextReportRefresh = Time.unscaledTime + ReportRefreshEvery;
            try
            {
                // Starts as true so that an exception while checking the car counts as the car
                // being gone.
                bool gone = true;
                try { gone = r.Car.gameObject == null || !r.Car.IsCarLoaded(); } catch { }
                if (gone) return; // keep the last numbers rather than zeroing them
                var fresh = Report.Build(r.Car, r.Reason, quiet: true);
                // The fresh report replaces the window only if it still holds the report that was
                // rebuilt, so a report closed or swapped meanwhile is not brought back.
                if (ReferenceEquals(OpenReport, r)) OpenReport = fresh;
            }
            catch (Exception e)
            {
                Log.Warning("Refreshing the report failed: " + e.Message);
                // After a failure the next try waits 10 s instead of 1.5 s.
                nextReportRefresh = Time.unscaledTime + 10f;
            }
        }

        // The test track opens a second garage scene.  While it's there the
        // report window that was open stays hidden behind it, which is why a
        // path test used to need a second press of the hotkey.
        static void WatchForReturnFromTrack()
        {
            try
            {
                // While the track scene exists the wait is reset, so the 3 s count starts only
                // after it is gone.
                if (TrackManager.Instance != null) { trackReportAt = -1f; return; }
                var gs = GameScript.Get();
                if (gs == null) return;
                // Example: the track disappears at t = 100, the wait is set to 103, and from the
                // first frame at or after 103 the last loaded car's report opens once.
                if (trackReportAt < 0f) { trackReportAt = Time.unscaledTime + 3f; return; }
                if (Time.unscaledTime < trackReportAt) return;

                // Cleared before showing, so the report opens once; an exception earlier in this
                // method leaves the flag set and it is tried again next frame.
                TrackReportPending = false;
                trackReportAt = -1f;
                var car = gs.GetLastCarLoader();
                if (car != null) ShowReport(car, "Test track done");
            }
            catch { }
        }

        // ---------- adding a report to the estimate ----------

        internal static void AddReportToEstimate(Report r)
        {
            // An empty key means the report has no car to add to, so nothing is added anywhere.
            if (string.IsNullOrEmpty(r.Key))
            {
                SetToast("No car to add to.");
                return;
            }
            var est = Estimates.GetOrCreate(r.Key, r.Title);
            var items = new List<EstItem>();
            int filled = 0, skipped = 0;
            foreach (var g in r.Groups)
                foreach (var l in g.Lines)
                {
                    var item = new EstItem { Id = l.Id, Qty = l.Qty };
                    items.Add(item);
                    // Per line, filled counts the units the estimate took, and skipped the rest of
                    // the line's quantity: Qty 2 with 0 added adds 2 to skipped.
                    int added = Estimates.AddAtLeast(est, item);
                    filled += added;
                    skipped += l.Qty - added;
                }
            // Saved first, then targets refreshed and this estimate selected, so the panel
            // switches to the car just added.
            Estimates.Save();
            Estimates.RefreshTargets();
            Estimates.Select(r.Key, false);

            // Also put it on the shopping list itself so the shop looks for it,
            // the same way they do one at a time from the cart.
            var (listAdded, listHad) = Game.AddToShoppingList(items);

            // A negative listAdded means the shopping list could not be reached here.
            var estimateNote = filled == 0 ? "estimate already had them" : $"{filled} added to the estimate";
            var listNote = listAdded < 0 ? "shopping list not available here" :
                               listAdded == 0 ? "shopping list already had them" : $"{listAdded} put on the shopping list";
            SetToast(r.Title + ": " + estimateNote + " · " + listNote);
            Log.Msg($"Report -> estimate {r.Key}: added {filled}, already there {skipped}; shopping list: added {listAdded}, already there {listHad}");
            // Makes the cart pick up the new items on the next frame instead of up to 0.4 s later.
            RefreshSoon();
        }

        internal static void SetToast(string text)
        {
            Toast = text;
            ToastUntil = Time.unscaledTime + 6f;
        }

        public override void OnLateUpdate()
        {
            // LateUpdate runs after every Update of the frame, so the cursor is freed after the
            // game's own per-frame code has run.
            if (EngineBuilder.IsOpen) EngineBuilder.FreeCursor();
        }

        /// <summary>
        /// One Ui instance draws every panel; OnGUI can run several times a frame, and each call
        /// draws again.
        /// </summary>
        readonly Ui ui = new Ui();
        public override void OnGUI() => ui.Draw();
    }
}
