/*
 * Reads the game's windows, shopping list, cars, jobs, engine stand and inventory, and turns part
 * and slot ids into names and shop item ids. The scene objects it looks up are cached in static
 * fields: the order generator and engine stand are searched for again when the cached object or
 * its gameObject is null. Places is only searched for while its cache is null. Most reads catch
 * exceptions and return null, 0, false or an empty value. Shopping-list amounts are keyed with
 * Pricing.Key, the same key EstItem.Key gives, so an estimate can be compared with the list line
 * by line. ShopId resolves a slot id in this order: the id itself, a stripped id, the car's tuned
 * body version, car-prefixed candidates, and finally a body index that is built once from the
 * inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS.Containers;
using CMS.UI;
using CMS.UI.Helpers;
using CMS.UI.Windows;
using CMS.UI.Windows.Base;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace PartsEstimate
{
    /// <summary>
    /// Reads the game's own state.  Everything here is null safe, because the screens
    /// are created and destroyed whenever, and nothing has to fail because a menu was
    /// not open.
    /// </summary>
    internal static class Game
    {
        /// <summary>
        /// Cached order generator; Orders searches the scene again when this or its gameObject is
        /// null, and clears it when the search throws.
        /// </summary>
        private static OrderGenerator orders;
        /// <summary>
        /// Cached car places; Places fills it while it is null and keeps whatever non-null instance
        /// it got.
        /// </summary>
        private static CarLoaderPlaces places;
        /// <summary>
        /// Cached engine stand; EngineStand searches again when this or its gameObject is null, and
        /// clears it on any exception.
        /// </summary>
        private static EngineStandLogic stand;

        /// <summary>
        /// Any exception from the window manager reads as the window being closed.
        /// </summary>
        internal static bool WindowOpen(WindowID id)
        {
            try
            {
                // A null manager, for example before the UI exists, also gives false.
                WindowManager wm = WindowManager.Instance;
                return wm != null && wm.IsWindowActive(id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the shop list window whether or not it is currently shown, unlike ShopBuy, which
        /// requires its window to be active.
        /// </summary>
        internal static ShopListWindow ShopList()
        {
            try
            {
                WindowManager wm = WindowManager.Instance;
                if (wm == null) return null;
                Window w = wm.GetWindowByID(WindowID.ShopList);
                // TryCast gives null when the window is not a ShopListWindow.
                return w == null ? null : w.TryCast<ShopListWindow>();
            }
            catch { return null; }
        }

        internal static ShopBuyWindow ShopBuy()
        {
            try
            {
                WindowManager wm = WindowManager.Instance;
                // The buy window counts only while it is active, so a hidden one left over from an
                // earlier purchase is not read.
                if (wm == null || !wm.IsWindowActive(WindowID.ShopBuy)) return null;
                Window w = wm.GetWindowByID(WindowID.ShopBuy);
                return w == null ? null : w.TryCast<ShopBuyWindow>();
            }
            catch { return null; }
        }

        /// <summary>What is already on the shopping list, counted by item key.
        /// Licence plates are left out.</summary>
        internal static Dictionary<string, int> ShopListAmounts(ShopListWindow list)
        {
            // Ordinal comparison matches keys exactly as Pricing.Key builds them.
            Dictionary<string, int> res = new Dictionary<string, int>(StringComparer.Ordinal);
            Il2CppSystem.Collections.Generic.List<ShopListItemData> items = list.items;
            if (items == null) return res;
            for (int i = 0; i < items.Count; i++)
            {
                ShopListItemData it = items[i];
                // Entries with no item id cannot be keyed and are skipped.
                if (it == null || string.IsNullOrEmpty(it.ID)) continue;
                ShopListItemDataEx ex = it.AdditionalData;
                if (ex != null && ex.LicensePlate) continue;
                // Size fields matter only for tyres and rims; for any other part the key is the
                // bare id. Two tyres of the same id but different sizes are therefore counted
                // separately.
                string key = Pricing.Key(it.ID, ex != null && ex.Tire, ex != null && ex.Rim,
                    ex != null ? ex.Width : 0, ex != null ? ex.Profile : 0,
                    ex != null ? ex.Size : 0, ex != null ? ex.ET : 0);
                int n;
                res.TryGetValue(key, out n);
                // An amount of 0 or less counts as one, and entries with the same key are summed:
                // entries of amount 2 and 0 for one key give 3.
                res[key] = n + Math.Max(1, it.Amount);
            }
            return res;
        }

        /// <summary>The shopping list itself, as an estimate, so that what is already
        /// there can be looked at on the shopping page.</summary>
        internal static Estimate ShopListAsEstimate()
        {
            // The estimate is returned even if reading fails; any exception keeps the lines
            // gathered so far.
            Estimate e = new Estimate { Key = "shopping-list", CarName = "Shopping list" };
            try
            {
                // A missing list window leaves items null, and the loop condition then yields an
                // empty estimate.
                Il2CppSystem.Collections.Generic.List<ShopListItemData> items = ShopList()?.items;
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    ShopListItemData it = items[i];
                    if (it == null || string.IsNullOrEmpty(it.ID)) continue;
                    ShopListItemDataEx ex = it.AdditionalData;
                    if (ex != null && ex.LicensePlate) continue;
                    EstItem est = new EstItem { Id = it.ID, Qty = Math.Max(1, it.Amount) };
                    // The tyre check comes first, so an entry flagged as both tyre and rim is
                    // treated as a tyre.
                    if (ex != null && ex.Tire) { est.Tire = true; est.W = ex.Width; est.P = ex.Profile; est.S = ex.Size; }
                    else if (ex != null && ex.Rim) { est.Rim = true; est.S = ex.Size; est.Et = ex.ET; }
                    // Entries whose keys match are merged into one line by adding quantities.
                    EstItem same = e.ToBuy.FirstOrDefault(x => x.Key == est.Key);
                    if (same != null) same.Qty += est.Qty; else e.ToBuy.Add(est);
                }
            }
            catch { }
            return e;
        }

        /// <summary>Add to the list whatever of each item is not already on it.  Returns
        /// how many were added, and how many were already there.</summary>
        internal static (int Added, int Have) AddToShoppingList(IEnumerable<EstItem> items)
        {
            // (-1, 0) marks that no list window was found, as opposed to nothing needing to be
            // added.
            ShopListWindow list = ShopList();
            if (list == null) return (-1, 0);
            // already is updated as the loop goes, while before keeps the amounts as they were at
            // the start. Lines later in the same call therefore see what earlier lines added.
            Dictionary<string, int> already = ShopListAmounts(list);
            // What was on the list before this call, and how much of it has been reported as there.
            Dictionary<string, int> before = new Dictionary<string, int>(already), counted = new Dictionary<string, int>();
            int added = 0, have = 0;
            foreach (EstItem it in items)
            {
                int n, was, got;
                already.TryGetValue(it.Key, out n);
                before.TryGetValue(it.Key, out was);
                counted.TryGetValue(it.Key, out got);
                // Example: the list holds 2 of X and the items ask for X x3 and then X x1. The
                // first line needs 1 and reports 2 as there, and already becomes 3. The second
                // line needs 1 - 3 = -2, so nothing is added, and min(1, 2) - 2 is clamped to 0,
                // so have stays at 2.
                int need = it.Qty - n;
                // Only units that were on the list before this call count as there, each once.
                int h = Math.Max(0, Math.Min(it.Qty, was) - got);
                have += h;
                counted[it.Key] = got + h;
                // A zero or negative need skips the loop.
                for (int i = 0; i < need; i++)
                {
                    // One call adds one unit. A failure stops the rest of this line but the
                    // remaining lines are still tried, and added counts only calls that returned.
                    try { list.AddToShopList(it.Id, "", it.ToEx()); added++; }
                    catch (Exception ex) { EstimateMod.Log.Warning("Couldn't add " + it.Id + " to the shopping list: " + ex.Message); break; }
                }
                // The larger of the two amounts is kept, so a later line with the same key only
                // adds units beyond it.
                already[it.Key] = Math.Max(n, it.Qty);
            }
            return (added, have);
        }

        internal static int Money()
        {
            // Reads as 0 when the game's money cannot be read.
            try { return GlobalData.PlayerMoney; } catch { return 0; }
        }

        /// <summary>The car the player is pointing at, else the last car that was worked on.</summary>
        internal static CarLoader CurrentCar()
        {
            // With no game script there is neither a pointed-at car nor a last car.
            GameScript gs = GameScript.Get();
            if (gs == null) return null;
            CarLoader c = null;
            // The car under the mouse wins; the last car worked on is used only when that is null
            // or throws.
            try { c = gs.GetIOMouseOverCarLoader2(); } catch { }
            if (c == null) try { c = gs.GetLastCarLoader(); } catch { }
            return c;
        }

        internal static CarLoader LastCar()
        {
            // The null-conditional and the catch both give null when the game script or car is not
            // available.
            try { return GameScript.Get()?.GetLastCarLoader(); } catch { return null; }
        }

        internal static CarLoaderPlaces Places()
        {
            // The game's own accessor is tried first, then a search of the scene; each can fail
            // without stopping the other.
            try { if (places == null) places = CarLoaderPlaces.Get(); } catch { }
            if (places == null) try { places = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<CarLoaderPlaces>())?.TryCast<CarLoaderPlaces>(); } catch { }
            return places;
        }

        internal static OrderGenerator Orders()
        {
            try
            {
                // The gameObject check drops a cached generator whose game object is gone, forcing
                // a new search.
                if (orders == null || orders.gameObject == null)
                    orders = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<OrderGenerator>())?.TryCast<OrderGenerator>();
            }
            catch { orders = null; }
            return orders;
        }

        /// <summary>The ids of the jobs not yet completed, from the selected jobs and
        /// the job list.  Null when there are none or they cannot be read.</summary>
        internal static HashSet<int> ActiveJobIds()
        {
            try
            {
                OrderGenerator og = Orders();
                if (og == null) return null;
                HashSet<int> ids = new HashSet<int>();
                bool loaded = false;
                // Both lists are read, each through SafeList, so one that throws does not lose the
                // other. A job in both lists is added once, because ids is a set.
                foreach (Il2CppSystem.Collections.Generic.List<Job> l in new[] { SafeList(() => og.selectedJobs), SafeList(() => og.Jobs) })
                {
                    if (l == null) continue;
                    loaded = true;
                    for (int i = 0; i < l.Count; i++)
                        if (l[i] != null && !l[i].IsCompleted) ids.Add(l[i].id);
                }
                // Null covers both "no list could be read" and "no incomplete jobs", so callers
                // treat the two alike.
                return loaded && ids.Count > 0 ? ids : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Turns an exception thrown by the getter into null, so one unreadable list can be
        /// skipped.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<Job> SafeList(Func<Il2CppSystem.Collections.Generic.List<Job>> get)
        {
            try { return get(); } catch { return null; }
        }

        internal static EngineStandLogic EngineStand()
        {
            try
            {
                // A stand found again here replaces the cache even if it is then rejected as empty
                // below.
                if (stand == null || stand.gameObject == null)
                    stand = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<EngineStandLogic>())?.TryCast<EngineStandLogic>();
                // A stand with no engine, or whose engine object is missing, counts as no stand,
                // while the cached reference is kept.
                if (stand == null || stand.EngineStandIsEmpty() || stand.engineGameObject == null) return null;
                return stand;
            }
            catch { stand = null; return null; }
        }

        /// <summary>The job a car belongs to: its own order connection first, then,
        /// for a customer car, any job still claiming one of its parking places.</summary>
        internal static Job JobFor(CarLoader car)
        {
            if (car == null) return null;
            try
            {
                OrderGenerator og = Orders();
                if (og == null) return null;
                // 0 means the car has no order connection, or it could not be read.
                int oc = 0;
                try { oc = car.orderConnection; } catch { }
                if (oc != 0)
                {
                    // A matching incomplete job in either list is returned before any place-based
                    // lookup. Selected jobs are searched first.
                    foreach (Il2CppSystem.Collections.Generic.List<Job> l in new[] { SafeList(() => og.selectedJobs), SafeList(() => og.Jobs) })
                        for (int i = 0; l != null && i < l.Count; i++)
                            if (l[i] != null && l[i].id == oc && !l[i].IsCompleted) return l[i];
                }

                CarLoaderPlaces pl = Places();
                // Candidate place numbers come from three independent lookups, and each may fail
                // on its own.
                List<int> places = new List<int>();
                if (pl != null)
                {
                    try { places.Add(pl.GetCarLoaderId(car)); } catch { }
                    try { places.Add(pl.GetCarLoaderIndex(car)); } catch { }
                }
                try { places.Add(Helper.GetIndexFromCarLoaderName(car.gameObject.name)); } catch { }

                bool customer = false;
                try { customer = car.customerCar; } catch { }
                // Only customer cars are matched to a job through their parking places.
                if (!customer) return null;
                // Duplicates are removed, and the first incomplete job found wins, in the order
                // id, index, then the number from the object name.
                foreach (int p in places.Distinct())
                {
                    Job j = null;
                    try { j = og.GetJobForCarLoader(p); } catch { }
                    if (j != null && !j.IsCompleted) return j;
                }
            }
            catch (Exception e)
            {
                EstimateMod.Log.Warning("Job lookup failed: " + e.Message);
            }
            return null;
        }

        /// <summary>The name of a part, the way the game says it, with the car name taken off.</summary>
        internal static string PartName(string id)
        {
            try
            {
                GameInventory inv = GameInventory.Instance;
                if (inv != null)
                {
                    // Each localized name is accepted only if Good passes it; otherwise the next
                    // source is tried.
                    string n = "";
                    try { n = inv.GetItemLocalizeName(id); } catch { }
                    if (Good(n, id)) return n;
                    try { n = inv.GetLocalizedName(id); } catch { }
                    if (Good(n, id)) return n;
                    PartProperty pp = Property(id);
                    // The body-name lookup is only tried for parts the inventory marks as body
                    // parts.
                    if (pp != null && pp.IsBody)
                    {
                        try { n = inv.GetBodyLocalizedName(id); } catch { }
                        if (Good(n, id)) return n;
                    }
                    if (pp != null && Good(pp.LocalizedName, id)) return pp.LocalizedName;
                }
            }
            catch { }
            // Fallback when every lookup fails. For example, "abc-hood_a" with no helper result
            // becomes "hood_a" and then "Hood a".
            return Humanize(BodySuffix(id));
        }

        private static bool Good(string n, string id)
        {
            // A name that is empty, equal to the id, or containing an underscore is taken for a
            // raw id rather than a real name.
            return !string.IsNullOrEmpty(n) && n != id && !n.Contains("_");
        }

        private static string Humanize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            string t = s.Replace('_', ' ').Trim();
            // Only the first character is capitalised; a string that is blank after replacing
            // underscores is returned unchanged.
            return t.Length == 0 ? s : char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        private static string BodySuffix(string key)
        {
            string raw = "";
            try { raw = ItemHelper.GetPartNameWithoutCarName(key); } catch { }
            // When the helper fails or returns the key unchanged, the text after the first dash is
            // used.
            if (string.IsNullOrEmpty(raw) || raw == key)
            {
                int dash = key.IndexOf('-');
                // A key with no dash, or with only a trailing dash, is kept whole: "abc-" stays
                // "abc-".
                raw = dash < 0 || dash >= key.Length - 1 ? key : key.Substring(dash + 1);
            }
            return raw;
        }

        private static bool Sold(string id)
        {
            PartProperty pp = Property(id);
            // A part counts as sold only when the inventory has a property for it with a positive
            // price.
            return pp != null && pp.Price > 0;
        }

        /// <summary>Remembers what it could not find, so a car that keeps asking does
        /// not keep the mod busy (and the log readable).</summary>
        private static readonly HashSet<string> noted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>A slot id reduced to the bare part id: no path, no leading '#',
        /// nothing from '(' on.</summary>
        internal static string StripSlot(string id)
        {
            // Example: "body/#hood(Clone)" loses the path to give "#hood(Clone)", then the '#' to
            // give "hood(Clone)", then the text from '(' on, leaving "hood".
            string s = id;
            int slash = s.LastIndexOf('/');
            if (slash >= 0) s = s.Substring(slash + 1);
            s = s.TrimStart('#');
            int cut = s.IndexOf('(');
            // The cut applies only when '(' is past the first character, so an id that begins with
            // '(' keeps it.
            if (cut > 0) s = s.Substring(0, cut);
            return s.Trim();
        }

        internal static string ShopId(CarLoader car, string id)
        {
            // Empty ids and ids that already have a shop price are returned unchanged.
            if (string.IsNullOrEmpty(id) || Sold(id)) return id;
            string plain = StripSlot(id);
            if (plain.Length > 0 && plain != id)
            {
                if (Sold(plain)) { Note(id, "", "-> " + plain); return plain; }
                // The stripped id replaces the slot id for all later lookups, even when it is not
                // sold itself.
                id = plain;
                if (Sold(id)) return id;
            }
            // The car's load name, or empty when there is no car or it cannot be read; empty
            // disables the car-prefixed lookups.
            string ctl = "";
            try { ctl = car?.carToLoad ?? ""; } catch { }
            // A tuned body version is tried before the standard part; the "*" keeps its log entry
            // apart from the standard lookup's.
            string kit = TunedBodyId(car, id);
            if (kit.Length > 0)
            {
                string item = BodyShopId(ctl, kit);
                if (item != null) { Note(id + "*", ctl, "body kit version " + kit + " -> " + item); return item; }
                Note(id + "*", ctl, "body kit version " + kit + " has no shop item, using the standard part");
            }
            // The car is passed only here, which enables the CarID matching and single-candidate
            // fallback. When nothing matches, the stripped id is returned.
            return BodyShopId(ctl, id, car) ?? id;
        }

        /// <summary>The id the player's tuning used for a body part, if it used its
        /// own rather than the shop's.</summary>
        private static string TunedBodyId(CarLoader car, string slot)
        {
            if (car == null) return "";
            try
            {
                // The slot id is passed to GetCarPart; no part in that slot means no tuned id.
                CarPart p = car.GetCarPart(slot);
                if (p == null) return "";
                string id = "";
                // The tuned id is preferred when the part reports itself as tuned; otherwise, or
                // when that id equals the slot, TunedID is used.
                try { if (p.IsTuned(false)) id = p.GetIDWithTuned() ?? ""; } catch { }
                if (id.Length == 0 || id == slot) id = p.TunedID ?? "";
                // An id equal to the slot gives "", which callers read as no separate tuned
                // version.
                return id == slot ? "" : id;
            }
            catch { return ""; }
        }

        /// <summary>The shop-list id of a body part for a car, or null where none is
        /// found.</summary>
        private static string BodyShopId(string ctl, string id, CarLoader car = null)
        {
            // Lookup order: the id itself, then the car's load name joined to the id with '-' or
            // '_', then the body index.
            if (Sold(id)) return id;
            if (ctl.Length > 0)
            {
                foreach (string cand in new[] { ctl + "-" + id, ctl + "_" + id })
                    if (Sold(cand)) { Note(id, ctl, "-> " + cand); return cand; }
            }

            // Without a car, which is the tuned-kit path, only an index entry whose id contains
            // the load name is accepted, and nothing is logged.
            if (car == null)
            {
                Dictionary<string, List<string>> byName = BodyIndex();
                if (byName != null && ctl.Length > 0 && byName.TryGetValue(id, out List<string> named))
                    return named.FirstOrDefault(k => k.IndexOf(ctl, StringComparison.OrdinalIgnoreCase) >= 0);
                return null;
            }

            Dictionary<string, List<string>> index = BodyIndex();
            if (index != null && index.TryGetValue(id, out List<string> all) && all.Count > 0)
            {
                string chosen = null;
                if (ctl.Length > 0)
                {
                    // The first index entry whose id contains the load name, ignoring case, is
                    // preferred.
                    chosen = all.FirstOrDefault(k => k.IndexOf(ctl, StringComparison.OrdinalIgnoreCase) >= 0);
                    // Failing that, entries whose CarID contains the load name, or is contained in
                    // it, are chosen by longest CarID. For load name "abc2", the CarIDs "abc" and
                    // "abc2" both match, and "abc2" wins.
                    if (chosen == null)
                        chosen = all.Select(k => (Id: k, CarID: Property(k)?.CarID ?? ""))
                                    .Where(x => x.CarID.Length > 0 && (ctl.IndexOf(x.CarID, StringComparison.OrdinalIgnoreCase) >= 0 || x.CarID.IndexOf(ctl, StringComparison.OrdinalIgnoreCase) >= 0))
                                    .OrderByDescending(x => x.CarID.Length).Select(x => x.Id).FirstOrDefault();
                }
                // With a single candidate it is taken even when nothing ties it to this car.
                if (chosen == null && all.Count == 1) chosen = all[0];
                if (chosen != null) { Note(id, ctl, "-> " + chosen); return chosen; }
                // Up to three candidates and the first one's CarID are logged to show why none
                // matched.
                Note(id, ctl, "no match among " + all.Count + " body items, e.g. " + string.Join(", ", all.Take(3)) + " (CarID " + Property(all[0])?.CarID + ")");
            }
            else Note(id, ctl, "no shop item found");
            return null;
        }

        /// <summary>Logs a lookup once for each car and part.</summary>
        private static void Note(string id, string car, string what)
        {
            // The key is car then id, so only the first message for each pair is logged and later,
            // different outcomes for that pair are not.
            if (noted.Add(car + "|" + id)) EstimateMod.Log.Msg("Shop id for " + id + " on " + car + ": " + what);
        }

        /// <summary>
        /// Null until the index is built. It stays null while the inventory is not loaded, so a
        /// later call tries again. After a failure it is set to an empty dictionary, which is not
        /// rebuilt.
        /// </summary>
        private static Dictionary<string, List<string>> bodyIndex;

        /// <summary>All the body parts the inventory knows, by what they are, so a standard
        /// part worn to a kit version (whose own id the shop has never heard of) can be
        /// charged for at the shop's price for that car.</summary>
        private static Dictionary<string, List<string>> BodyIndex()
        {
            if (bodyIndex != null) return bodyIndex;
            try
            {
                GameInventory inv = GameInventory.Instance;
                if (inv == null) return null;
                // An exception while checking the loaded flag is ignored, and building goes ahead.
                try { if (!inv.PartPropertyListLoaded) return null; } catch { }
                StringPartPropertyDictionary dict = inv.partPropertyList;
                if (dict == null) return null;
                Dictionary<string, List<string>> found = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                int n = 0; string sample = "";
                foreach (Il2CppSystem.Collections.Generic.KeyValuePair<string, PartProperty> kv in dict)
                {
                    string id = kv.Key; PartProperty pp = kv.Value;
                    if (pp == null || string.IsNullOrEmpty(id) || !pp.IsBody) continue;
                    // Grouping by BodySuffix puts the same part for different cars under one key,
                    // and BodyShopId then picks the right car among them.
                    string key = BodySuffix(id);
                    if (!found.TryGetValue(key, out List<string> ids)) found[key] = ids = new List<string>();
                    // n counts every indexed body part, while the sample lists only the first
                    // three.
                    ids.Add(id); if (n++ < 3) sample += " " + id + " (car " + pp.CarID + ", $" + pp.Price + ");";
                }
                EstimateMod.Log.Msg("Indexed " + n + " body parts, e.g." + sample);
                return bodyIndex = found;
            }
            catch (Exception e) { EstimateMod.Log.Warning("Couldn't index body parts: " + e.Message); return bodyIndex = new Dictionary<string, List<string>>(); }
        }

        internal static PartProperty Property(string id)
        {
            // Null when there is no inventory instance or the lookup throws.
            try { return GameInventory.Instance?.GetItemPropertyCached(id); }
            catch { return null; }
        }
    }
}
