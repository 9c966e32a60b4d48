/*
 * Estimates unit prices. Seen holds the last price paid for each Pricing.Key; otherwise the list
 * price is scaled by the learned ratio kept in the mod's preferences. Remember records shop prices
 * and moves the ratio, fed by a Harmony postfix that runs each time the buy window updates its
 * price.
 */
using System;
using System.Collections.Generic;
using CMS.Containers;
using CMS.Data;
using CMS.UI.Windows;
using UnityEngine;

namespace PartsEstimate
{
    /// <summary>
    /// What things cost.
    ///
    /// A price the shop has charged before is used as it is.  Otherwise the price is
    /// the part's own list price times the learned ratio of shop prices to list prices.
    /// </summary>
    internal static class Pricing
    {
        /// <summary>
        /// The last unit price paid per item key; it is held only in memory for the session.
        /// </summary>
        private static readonly Dictionary<string, int> Seen = new Dictionary<string, int>(StringComparer.Ordinal);

        internal static string Key(string id, bool tire, bool rim, int width, int profile, int size, int et)
        {
            if (!tire && !rim) return id;
            // Examples: tyre "id|t205/55/16", rim "id|r16/35". When both flags are set, the tyre
            // form wins.
            return tire ? $"{id}|t{width}/{profile}/{size}" : $"{id}|r{size}/{et}";
        }

        /// <summary>The list price of one, or 0 where there is none.</summary>
        internal static int ListPrice(string id, bool tire, bool rim, int width, int profile, int size, int et)
        {
            try
            {
                // Tyres and rims take their price from the sizing helpers, not from the part
                // property.
                if (tire) return Helper.GetTirePrice(id, width, profile, size);
                if (rim) return Helper.GetRimPrice(id, size, et);
                PartProperty pp = Game.Property(id);
                return pp == null ? 0 : pp.Price;
            }
            catch { return 0; }
        }

        /// <summary>What one should cost off the shop.  Where the shop has charged for
        /// such a part before, that price is told back.</summary>
        internal static (int Unit, bool Seen) Unit(string id, bool tire, bool rim, int w, int p, int s, int et)
        {
            // A price already paid is returned unscaled, with Seen set to true.
            if (Seen.TryGetValue(Key(id, tire, rim, w, p, s, et), out int bought)) return (bought, true);
            int list = ListPrice(id, tire, rim, w, p, s, et);
            // Example: list 1000 and ratio 0.85 give 850. The result is at least 1, and a missing
            // list price gives (0, false).
            return list <= 0 ? (0, false) : (Mathf.Max(1, Mathf.RoundToInt(list * EstimateMod.LearnedRatio.Value)), false);
        }

        internal static (int Unit, bool Seen) Unit(string id, ShopListItemDataEx ex)
        {
            return Unit(id, ex != null && ex.Tire, ex != null && ex.Rim,
                ex != null ? ex.Width : 0, ex != null ? ex.Profile : 0, ex != null ? ex.Size : 0, ex != null ? ex.ET : 0);
        }

        internal static (int Unit, bool Seen) Unit(EstItem it)
        {
            return Unit(it.Id, it.Tire, it.Rim, it.W, it.P, it.S, it.Et);
        }

        internal static (int Unit, bool Seen) Unit(string id)
        {
            return Unit(id, false, false, 0, 0, 0, 0);
        }

        internal static void Remember(EstItem it, int unit, string source)
        {
            // Prices of zero or less and items without an id are not recorded.
            if (unit <= 0 || string.IsNullOrEmpty(it.Id)) return;
            int prev; Seen.TryGetValue(it.Key, out prev);
            Seen[it.Key] = unit;

            int list = ListPrice(it.Id, it.Tire, it.Rim, it.W, it.P, it.S, it.Et);
            // The ratio is learned only from plain parts with a list price.
            if (list > 0 && !it.Tire && !it.Rim)
            {
                float r = (float)unit / list;
                // Ratios outside 0.3 to 1.6 are ignored, and changes under 0.005 are not saved.
                // For example, paying 90 on a list price of 100 gives a ratio of 0.9.
                if (r > 0.3f && r < 1.6f && Math.Abs(r - EstimateMod.LearnedRatio.Value) > 0.005f)
                {
                    EstimateMod.LearnedRatio.Value = r;
                    MelonLoader.MelonPreferences.Save();
                }
            }
            // The log line is written only when the stored price changes.
            if (prev != unit)
                EstimateMod.Log.Msg($"Shop price {it.Key}: {unit} each from {source} (list {list}, ratio {EstimateMod.LearnedRatio.Value:0.###})");
        }

        /// <summary>Read what a buy window came to and learn from it.</summary>
        internal static void LearnFromBuyWindow(ShopBuyWindow w)
        {
            EstItem it = EstItem.FromBuyWindow(w);
            if (it == null) return;
            float total = w.currentPrice;
            if (total <= 0f) return;
            int list = ListPrice(it.Id, it.Tire, it.Rim, it.W, it.P, it.S, it.Et);
            // Example: list 100, quantity 4, total 90. The unit price of 22.5 gives a ratio of
            // 0.225, which is out of range, while 90 / 100 = 0.9 is in range, so the total is
            // taken as the price of one.
            float unit = total / it.Qty;
            if (list > 0 && it.Qty > 1)
            {
                float asEach = unit / list, asLine = total / list;
                if (!(asEach > 0.3f && asEach < 1.6f) && asLine > 0.3f && asLine < 1.6f) unit = total;
            }
            Remember(it, Mathf.Max(1, Mathf.RoundToInt(unit)),
                $"buy screen x{it.Qty}, discount {w.currentDiscount}");
        }
    }

    /// <summary>
    /// Harmony runs the postfix after every UpdatePrice call; an exception is logged and not passed
    /// on to the game.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ShopBuyWindow), "UpdatePrice")]
    internal static class BuyWindowPricePatch
    {
        private static void Postfix(ShopBuyWindow __instance)
        {
            try { Pricing.LearnFromBuyWindow(__instance); }
            catch (Exception e) { EstimateMod.Log.Warning("Reading the buy screen price failed: " + e.Message); }
        }
    }
}
