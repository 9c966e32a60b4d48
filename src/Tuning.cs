/*
 * Maps a stock part ID to a performance part ID, caching every answer for the session.
 * PerformanceFor checks two dictionaries first: FromSlots holds tuned IDs learned from installed
 * parts through Learn and LearnCar, and PerfFor holds those same entries plus the result of every
 * earlier lookup, including null. Only on a miss does it check for a "B" variant or scan the
 * candidate list. Candidates builds that list once the game's part data is loaded. If the data is
 * not loaded yet, the lookup returns null without caching, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PartsEstimate
{
    /// <summary>
    /// Finds the performance version of a stock part. It looks first at the tuned IDs
    /// that installed parts report, then at a "B" variant sold in a tuning shop, and
    /// last at the best-rated tuning part the game accepts for the stock part.
    /// </summary>
    internal static class Tuning
    {
        /// <summary>
        /// Stays null until the part data is loaded; once built, the list is reused as it is for
        /// the rest of the session.
        /// </summary>
        private static List<(string id, PartProperty prop)> tuned;
        private static int lookups;
        private static int learned;
        /// <summary>
        /// A key stored with a null value means "no performance part". TryGetValue still finds it,
        /// so that stock ID is never searched again.
        /// </summary>
        private static readonly Dictionary<string, string> PerfFor = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> FromSlots = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the car's native pointer, so each car object is read only once.
        /// </summary>
        private static readonly HashSet<IntPtr> CarsLearned = new HashSet<IntPtr>();

        /// <summary>Remembers the tuned ID an installed part points to, when that part has a price.</summary>
        internal static void Learn(PartScript ps)
        {
            try
            {
                string id = ps.GetID();
                string tunedId = ps.GetTunedID();
                // The first tuned ID learned for a stock ID wins. Later installed parts cannot
                // replace it.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(tunedId) || tunedId == id || FromSlots.ContainsKey(id)) return;
                PartProperty prop = Game.Property(tunedId);
                if (prop == null || prop.Price <= 0) return;
                FromSlots[id] = tunedId;
                PerfFor[id] = tunedId;
                // Only the first 15 learned slots are logged, to keep the log short.
                if (learned++ < 15)
                    EstimateMod.Log.Msg(string.Format("Performance slot: {0} -> {1} (installed tuned: {2})", id, tunedId, ps.IsTuned()));
            }
            catch { }
        }

        /// <summary>Learns from every part of a car, once per car.</summary>
        internal static void LearnCar(CarLoader car)
        {
            if (car == null) return;
            try
            {
                // The car is marked as learned before its parts are read.
                if (!CarsLearned.Add(car.Pointer)) return;
                var parts = car.GetPartScriptCache();
                if (parts == null || parts.Length == 0)
                {
                    // An empty cache is filled once and then read again.
                    car.CachePartScripts();
                    parts = car.GetPartScriptCache();
                }
                if (parts == null) return;
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] != null) Learn(parts[i]);
            }
            catch { }
        }

        /// <summary>Priced parts from the tuning shops, or, when there are none, priced
        /// parts with a tuning or brakes value. Built once the game's part data is loaded.</summary>
        private static List<(string id, PartProperty prop)> Candidates()
        {
            if (tuned != null) return tuned;
            GameInventory gi = GameInventory.Instance;
            if (gi == null) return null;
            // If reading a loaded flag throws, the build carries on as if the data were loaded.
            try { if (!gi.PartPropertyListLoaded) return null; } catch { }
            try { if (!gi.TuningDataLoaded) return null; } catch { }

            var fromShops = new List<(string id, PartProperty prop)>();
            var withValue = new List<(string id, PartProperty prop)>();
            try
            {
                var en = gi.partPropertyList.GetEnumerator();
                while (en.MoveNext())
                {
                    var kv = en.Current;
                    string id = kv.Key;
                    PartProperty prop = kv.Value;
                    if (prop == null || string.IsNullOrEmpty(id) || prop.Price <= 0) continue;
                    string shop = (prop.ShopName ?? "").ToLowerInvariant();
                    bool tuningBody = false;
                    if (prop.IsBody)
                    {
                        try { tuningBody = Helper.BodyPartIsTuning(id); } catch { }
                    }
                    // A shop name matches when it contains "tun" after lowercasing. Tuning-shop
                    // parts and tuning body parts go to the first list, and other parts with a
                    // tuning or brakes value go to the second.
                    if (shop.Contains("tun") || tuningBody) fromShops.Add((id, prop));
                    else if (prop.TuningValue > 0f || prop.BrakesValue > 0f) withValue.Add((id, prop));
                }
            }
            catch (Exception e) { EstimateMod.Log.Warning("Couldn't list performance parts: " + e.Message); }

            // The second list is used only when no part came from a tuning shop.
            tuned = fromShops.Count > 0 ? fromShops : withValue;
            EstimateMod.Log.Msg(string.Format("Performance candidates: {0} from the tuning shops, {1} others with a tuning value; using {2}. e.g. ",
                    fromShops.Count, withValue.Count, fromShops.Count > 0 ? "tuning shops" : "tuning value")
                + string.Join(", ", tuned.Take(4).Select(x => string.Format("{0} ({1}, {2:0.##})", x.id, x.prop.ShopName, x.prop.TuningValue))));
            return tuned;
        }

        /// <summary>The performance part to buy instead of a stock part, or null when there is none.</summary>
        internal static string PerformanceFor(string stockId)
        {
            if (string.IsNullOrEmpty(stockId)) return null;
            if (FromSlots.TryGetValue(stockId, out string slot)) return slot;
            if (PerfFor.TryGetValue(stockId, out string known)) return known;

            var candidates = Candidates();
            GameInventory gi = GameInventory.Instance;
            if (candidates == null || gi == null) return null;

            PartProperty stock = Game.Property(stockId);
            // Body parts never get a performance version, and that null result is cached.
            if (stock == null || stock.IsBody)
            {
                PerfFor[stockId] = null;
                return null;
            }

            // For stock ID "abc", "abcB" is chosen when it has a price and its shop name contains
            // "tun" in any case.
            PartProperty bVersion = Game.Property(stockId + "B");
            if (bVersion != null && bVersion.Price > 0
                && (bVersion.ShopName ?? "").IndexOf("tun", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PerfFor[stockId] = stockId + "B";
                if (lookups++ < 40)
                    EstimateMod.Log.Msg("Performance version of " + stockId + ": " + stockId + "B (tuning shop)");
                return stockId + "B";
            }

            var matches = new List<(string id, PartProperty prop)>();
            foreach (var c in candidates)
            {
                if (c.id == stockId || c.prop.IsBody) continue;
                bool fits = false;
                try { fits = gi.IsTuning(c.id, stockId, false); } catch { }
                if (fits) matches.Add(c);
            }
            // With more than three fitting parts, only IDs that contain the stock ID's core are
            // kept. This filter can leave none, and then the result is null.
            if (matches.Count > 3)
            {
                string core = BodyCore(stockId);
                matches = matches.Where(x => x.id.IndexOf(core, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            // The highest of TuningValue and BrakesValue ranks each match. On a tie, the earlier
            // candidate wins, because OrderByDescending keeps the original order.
            string perf = matches.OrderByDescending(x => Math.Max(x.prop.TuningValue, x.prop.BrakesValue))
                                 .Select(x => x.id).FirstOrDefault();
            // The result is cached here even when it is null.
            PerfFor[stockId] = perf;
            if (lookups++ < 40)
                EstimateMod.Log.Msg("Performance version of " + stockId + ": " + (perf ?? "none")
                    + (matches.Count > 1
                        ? string.Format(" (of {0}: {1})", matches.Count, string.Join(", ", matches.Take(4).Select(x => x.id)))
                        : ""));
            return perf;
        }

        /// <summary>The part of an ID after its first dash, or the whole ID.</summary>
        private static string BodyCore(string id)
        {
            int dash = id.IndexOf('-');
            // For example, "abc-def" gives "def". "abc" has no dash and "abc-" ends with one, so
            // both are returned unchanged.
            if (dash < 0 || dash >= id.Length - 1) return id;
            return id.Substring(dash + 1);
        }
    }
}
