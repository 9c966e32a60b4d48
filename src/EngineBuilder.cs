using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PartsEstimate
{
    /// <summary>
    /// The engine builder window. It shows the parts the engine still needs and buys
    /// them all at once, as stock parts or as their performance versions. While it
    /// is open the cursor stays free, and Escape closes it.
    /// </summary>
    internal static class EngineBuilder
    {
        internal static bool IsOpen;
        internal static Estimates.EnginePlan Plan;
        internal static string Message;          // last bought result
        private static bool savedVisible;
        private static CursorLockMode savedLock;
        private static float nextRefresh;

        internal static void Toggle() { if (IsOpen) Close(); else Open(); }
        internal static void Open()
        {
            IsOpen = true;
            Message = null;
            Plan = Estimates.ReadEngine(true);
            nextRefresh = Time.unscaledTime + 1f;
            // Saved before FreeCursor changes it, so Close can put back the state from before the
            // window opened.
            savedLock = Cursor.lockState;
            savedVisible = Cursor.visible;
            FreeCursor();
        }
        // Puts the cursor back the way it was when the window opened.
        internal static void Close()
        {
            // A second Close would overwrite the cursor with stale saved values; this guard stops
            // that.
            if (!IsOpen) return;
            IsOpen = false;
            Cursor.lockState = savedLock;
            Cursor.visible = savedVisible;
        }
        // Called every frame while the window is open: the cursor stays unlocked and visible.
        internal static void FreeCursor()
        {
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        internal static void Update()
        {
            if (!IsOpen) return;
            FreeCursor();
            // Escape returns before the buy keys are read in the same frame.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // Two buy shortcuts while open: 1 = stock parts, 2 = performance parts
            // (numpad too).
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) Buy(false);
            else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) Buy(true);
            if (Time.unscaledTime >= nextRefresh)   // re-read the plan once a second
            { nextRefresh = Time.unscaledTime + 1f; Plan = Estimates.ReadEngine(false); }
        }

        /// <summary>Buys every part the engine still needs, stock or performance,
        /// straight into the inventory.</summary>
        internal static void Buy(bool performance)
        {
            // A non-empty Error or zero needed parts means nothing is bought.
            var p = Plan; if (p == null || p.Error.Length > 0 || p.Parts == 0) return;
            int cost = performance ? p.PerfTotal : p.StockTotal;
            if (performance && p.PerfParts == 0) return;
            // This checks the plan's own total. Buyer.Buy checks its own total again.
            if (cost > Game.Money())
            { Message = "Not enough cash: short by " + Ui.Money(cost - Game.Money()); return; }
            var es = new Estimate { Key = "engine-builder", CarName = p.Name };
            foreach (var kv in p.Need)
            {
                string id = kv.Key;
                // With no performance version the stock ID is bought. Alt keeps the stock ID when
                // it was swapped.
                if (performance) id = Tuning.PerformanceFor(kv.Key) ?? kv.Key;
                es.ToBuy.Add(new EstItem { Id = id, Qty = kv.Value,
                    Perf = id != kv.Key, Alt = id != kv.Key ? kv.Key : "" });
            }
            EstimateMod.Log.Msg("Engine builder: buying " + (performance ? "performance" : "stock") + " parts for " + p.Name);
            // A temporary estimate under its own key; persist false keeps it from being saved.
            int bought = Buyer.Buy(es, "engine " + p.Name, persist: false);
            // Buyer reports only through the toast, so the window shows that text.
            Message = EstimateMod.Toast;
            Plan = Estimates.ReadEngine(false);
            // The plan is read again first, so "bolt them on!" appears only when nothing is left
            // to buy.
            if (bought > 0 && Plan.Parts == 0) Message += " · bolt them on!";
        }
    }

    /// <summary>
    /// Keeps the game from reacting to input while the engine builder is open. The
    /// InputManager's parameterless Gameplay*/PieMenu* methods that return bool or
    /// float are patched to give false or 0 then.
    /// </summary>
    internal static class EngineInputBlock
    {
        private static readonly string[] Prefixes = { "Gameplay", "PieMenu" };

        internal static int Apply(Harmony harmony)
        {
            int n = 0;
            var boolPre = new HarmonyMethod(typeof(EngineInputBlock).GetMethod(nameof(BoolPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            var floatPre = new HarmonyMethod(typeof(EngineInputBlock).GetMethod(nameof(FloatPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (var m in typeof(InputManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Property getters (special names) and methods with parameters are left alone.
                if (m.GetParameters().Length != 0 || m.IsSpecialName) continue;
                if (!Prefixes.Any(px => m.Name.StartsWith(px, StringComparison.Ordinal))) continue;
                try
                {
                    if (m.ReturnType == typeof(bool)) { harmony.Patch(m, prefix: boolPre); n++; }
                    else if (m.ReturnType == typeof(float)) { harmony.Patch(m, prefix: floatPre); n++; }
                }
                catch (Exception e) { EstimateMod.Log.Warning("Could not pause " + m.Name + ": " + e.Message); }
            }
            return n;
        }

        /// <summary>
        /// A prefix returning false skips the game's method and returns __result. Returning true
        /// runs the method.
        /// </summary>
        private static bool BoolPrefix(ref bool __result)
        { if (!EngineBuilder.IsOpen) return true; __result = false; return false; }
        private static bool FloatPrefix(ref float __result)
        { if (!EngineBuilder.IsOpen) return true; __result = 0f; return false; }
    }
}
