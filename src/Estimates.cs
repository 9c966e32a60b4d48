/*
 * Keeps per-car parts estimates in memory, keyed by customer job, car or engine, and persists them
 * to one tab-separated text file in the user data directory. RefreshTargets rebuilds the list of
 * things the UI can estimate from the garage's car loaders. While doing so it drops estimates
 * whose bay now holds a different car or whose job is no longer active. The current choice lives
 * in a preference string: Select writes it and saves preferences, and Cycle steps through Off plus
 * the targets. ReadEngine tallies missing and worn engine-stand parts and prices them as stock and
 * as performance parts. Most line-editing methods rewrite the whole file through Save and then ask
 * the mod to refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader;
using UnhollowerBaseLib;
using UnityEngine;

namespace PartsEstimate
{
    internal static class Estimates
    {
        /// <summary>
        /// Estimates by key, compared ordinally, exactly as stored in the file. Empty estimates can
        /// stay here, but Save skips them, so they are gone after the next Load.
        /// </summary>
        static readonly Dictionary<string, Estimate> All =
            new Dictionary<string, Estimate>(StringComparer.Ordinal);

        /// <summary>
        /// Replaced as a whole by RefreshTargets, never edited in place; Selected and Cycle read
        /// whatever list was built last.
        /// </summary>
        internal static List<Target> Targets = new List<Target>();
        /// <summary>
        /// Set the first time RefreshTargets sees readable loaders and at least one target, so the
        /// default pick of the driven car is tried only once per run.
        /// </summary>
        static bool pickedDefault;

        static string FilePath
        {
            get { return Path.Combine(MelonUtils.UserDataDirectory, "PartsEstimate.txt"); }
        }

        // The chosen car's key; null when off.
        internal static string SelectedKey
        {
            get
            {
                // An empty preference value means Off; it is turned into null so callers can test
                // against null.
                string key = EstimateMod.SelectedJob.Value;
                return string.IsNullOrEmpty(key) ? null : key;
            }
        }

        internal static Target Selected
        {
            get
            {
                string key = SelectedKey;
                // Also null when a key is remembered but the last-built target list has no entry
                // for it.
                return key == null ? null : Targets.FirstOrDefault(t => t.Key == key);
            }
        }

        // Estimates stay per car (across saves) but are keyed by customer job id when
        // there is one, so 2016 Mustangs waiting in several versions keep apart.
        internal static string KeyFor(CarLoader car, Job job)
        {
            // For example, job id 7 gives "job7"; with no job the key is "car" followed by
            // Report.CarKey of the loader.
            return job != null ? "job" + job.id : "car" + Report.CarKey(car);
        }

        /// <summary>
        /// Set by every Select(null, ...), including the automatic ones from JobFinished and
        /// RefreshTargets, and from then on it blocks the once-only default pick.
        /// </summary>
        static bool offChosen;

        // --- targets ---

        internal static string EngineKey(EngineStandLogic es)
        {
            // For example, a group UID of 42 gives "engine42". When there is no group or the call
            // throws, the result is bare "engine", so every unreadable engine shares one estimate.
            try
            {
                GroupItem g = es.GetGroupOnEngineStand();
                if (g != null)
                    return "engine" + g.UID.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            return "engine";
        }

        internal static string EngineName(EngineStandLogic es)
        {
            try
            {
                GroupItem g = es.GetGroupOnEngineStand();
                if (g != null)
                {
                    // The localized name comes first, then a name derived from the group's ID, and
                    // "Engine" is the last fallback.
                    string loc = ""; try { loc = g.GetLocalizedName(); } catch { }
                    if (!string.IsNullOrEmpty(loc)) return loc;
                    if (!string.IsNullOrEmpty(g.ID)) return Game.PartName(g.ID);
                }
            }
            catch { }
            return "Engine";
        }

        // A job leaving its car: drop its estimate and stop hijacking the UI for
        // it.
        internal static void JobFinished(int jobId)
        {
            // Built the same way as KeyFor's job key, with invariant digits, so the removal and
            // the selection check match it.
            string key = "job" + jobId.ToString(CultureInfo.InvariantCulture);
            bool had = All.Remove(key);
            if (had) Save();
            // Turning the selection off here also sets offChosen, because it goes through Select.
            if (SelectedKey == key) Select(null, false);
            EstimateMod.Log.Msg("Job " + jobId + " finished" + (had ? ": estimate removed" : ""));
            EstimateMod.RefreshSoon();
        }

        /// <summary>
        /// Filled in by ReadEngine. A non-empty Error means reading stopped early and the counts
        /// are incomplete. The Exact flags stay true until some used price comes back as not known.
        /// </summary>
        internal sealed class EnginePlan
        {
            /// <summary>
            /// Hidden is a subset of Missing, and each needed part counts in exactly one of Missing
            /// and Worn. Parts is the sum of Need, and Unpriced counts parts whose stock unit price
            /// is zero or less.
            /// </summary>
            public int Slots, Missing, Worn, Parts, Unpriced, Hidden;
            public int StockTotal, PerfTotal, PerfParts;
            public bool StockExact = true, PerfExact = true;
            public string Key = "", Name = "", Error = "";
            /// <summary>
            /// Part id mapped to how many of that part are needed.
            /// </summary>
            public readonly Dictionary<string, int> Need = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        // What the engine stand needs, in stock and in performance parts.
        internal static EnginePlan ReadEngine(bool log = true)
        {
            EnginePlan plan = new EnginePlan();
            EngineStandLogic es = Game.EngineStand();
            if (es == null) { plan.Error = "There's no engine on the engine stand"; return plan; }
            plan.Key = EngineKey(es);
            plan.Name = EngineName(es);

            Il2CppArrayBase<PartScript> parts = null;
            // Passing true includes inactive child objects, which is how unmounted parts that are
            // switched off still get seen and counted as hidden.
            try { parts = es.engineGameObject.GetComponentsInChildren<PartScript>(true); }
            catch (Exception ex) { EstimateMod.Log.Warning("Reading the engine failed: " + ex.Message); }
            if (parts == null) { plan.Error = "Couldn't read the engine's parts"; return plan; }

            // The threshold is clamped to 0..1; at 0.3, an examined part with condition 0.25
            // counts as worn. Parts that have not been examined are never counted as worn.
            float worn = Mathf.Clamp01(EstimateMod.WornBelow.Value);
            for (int i = 0; i < parts.Length; i++)
            {
                PartScript ps = parts[i];
                if (ps == null) continue;
                try
                {
                    string id = ps.GetID();
                    if (string.IsNullOrEmpty(id)) continue;
                    // Every part with an id counts as a slot and is passed to Tuning.Learn,
                    // whether or not it is needed.
                    plan.Slots++;
                    Tuning.Learn(ps);

                    bool need = false;
                    if (ps.IsUnmounted)
                    {
                        // A missing part may sit hidden behind other mounted parts;
                        // it still counts, and is tallied as hidden too.
                        need = true; plan.Missing++;
                        try
                        {
                            if (!ps.gameObject.activeInHierarchy || ps.IsBlocked()) plan.Hidden++;
                        }
                        catch { }
                    }
                    else if (ps.IsExamined && ps.Condition < worn) { need = true; plan.Worn++; }
                    if (!need) continue;

                    // If the id is not in Need yet, TryGetValue leaves n at 0, so the first
                    // sighting stores 1.
                    int n; plan.Need.TryGetValue(id, out n); plan.Need[id] = n + 1;
                }
                catch { }
            }

            foreach (KeyValuePair<string, int> kv in plan.Need)
            {
                plan.Parts += kv.Value;
                // Unpriced parts stay out of both totals and out of PerfParts.
                var (unit, known) = Pricing.Unit(kv.Key);
                if (unit <= 0) { plan.Unpriced += kv.Value; continue; }
                plan.StockTotal += unit * kv.Value;
                if (!known) plan.StockExact = false;

                string p = Tuning.PerformanceFor(kv.Key);
                int perfUnit = 0; bool perfKnown = true;
                if (p != null) (perfUnit, perfKnown) = Pricing.Unit(p);
                // For example, with 2 needed, a stock unit of 100 and a performance unit of 250,
                // stock grows by 200, performance by 500 and PerfParts by 2. With no performance
                // id, or a price of zero or less for it, performance also grows by just 200.
                if (p == null || perfUnit <= 0)
                {
                    plan.PerfTotal += unit * kv.Value;   // stock is the fallback
                    if (!known) plan.PerfExact = false;
                }
                else
                {
                    plan.PerfTotal += perfUnit * kv.Value; plan.PerfParts += kv.Value;
                    if (!perfKnown) plan.PerfExact = false;
                }
            }
            // Callers can pass false to read the plan repeatedly without writing to the log.
            if (log)
                EstimateMod.Log.Msg(string.Format("Engine stand {0} ({1}): blueprint has {2} part slots, {3} missing ({4} hidden under other parts), {5} worn; stock {6}, performance {7} ({8} upgradable), {9} unpriced",
                    plan.Key, plan.Name, plan.Slots, plan.Missing, plan.Hidden, plan.Worn, plan.StockTotal, plan.PerfTotal, plan.PerfParts, plan.Unpriced));
            return plan;
        }

        internal static Estimate Find(string key)
        {
            Estimate e;
            return All.TryGetValue(key, out e) ? e : null;
        }

        internal static Estimate GetOrCreate(string key, string carName)
        {
            Estimate e;
            // An existing estimate with an empty name adopts carName; a non-empty name is never
            // overwritten here.
            if (!All.TryGetValue(key, out e)) All[key] = e = new Estimate { Key = key, CarName = carName };
            if (e.CarName.Length == 0) e.CarName = carName;
            return e;
        }

        internal static void RefreshTargets()
        {
            List<Target> next = new List<Target>();
            CarLoaderPlaces places = Game.Places();
            Il2CppReferenceArray<CarLoader> loaders = null;
            // When the loaders can't be read, no garage targets are built, and both the default
            // pick and the "remembered car is gone" step below are skipped.
            try { loaders = places?.carLoaders; } catch { }
            bool removedEstimate = false;

            if (loaders != null)
            {
                for (int i = 0; i < loaders.Length; i++)
                {
                    CarLoader cl = loaders[i];
                    if (cl == null) continue;
                    bool has = false;
                    try { has = cl.IsCarLoaded(); }
                    catch
                    {
                        // A car popped off the hoist may only show up as its name.
                        try { has = !string.IsNullOrEmpty(cl.carToLoad); } catch { }
                    }
                    if (!has) continue;

                    string name = ""; try { name = cl.GetName(); } catch { }
                    // Cars without a readable name get no target.
                    if (string.IsNullOrEmpty(name)) continue;

                    Job job = Game.JobFor(cl);
                    string key = KeyFor(cl, job);
                    // When two loaders produce the same key, the first one wins.
                    if (next.Any(t => t.Key == key)) continue;

                    // When a bay comes to hold a different car, its estimate goes:
                    // the job key can repeat between players and saves.
                    Estimate other;
                    // Only a stored, non-empty name that differs from this car's name triggers the
                    // reset. A nameless estimate is kept and gets its name later through
                    // GetOrCreate.
                    if (All.TryGetValue(key, out other) && other.CarName.Length > 0 && other.CarName != name)
                    {
                        EstimateMod.Log.Msg("Estimate " + key + " was for " + other.CarName + ", now " + name + ": starting fresh");
                        All.Remove(key);
                        removedEstimate = true;
                    }
                    Tuning.LearnCar(cl);
                    next.Add(new Target { Key = key, CarName = name, Car = cl, Job = job, InGarage = true,
                        Label = name + (job != null ? " · customer job" : " · your car") });
                }
            }

            // Duplicate cars in one garage get a number, to tell them apart.
            foreach (IGrouping<string, Target> dup in next.GroupBy(t => t.CarName).Where(g => g.Count() > 1))
            {
                // For example, two targets named X become "X #1" and "X #2", numbered in loader
                // order, and each keeps its job or own-car suffix.
                int n = 1;
                foreach (Target t in dup) t.Label = string.Format("{0} #{1}", t.CarName, n++) + (t.Job != null ? " · customer job" : " · your car");
            }

            // When the active job ids are unavailable, no job estimates are pruned. Job keys that
            // match a garage target are kept even if that job is inactive. For "job12",
            // Substring(3) gives "12".
            HashSet<int> active = Game.ActiveJobIds();
            if (active != null)
                foreach (string key in All.Keys.Where(k => k.StartsWith("job", StringComparison.Ordinal)).ToList())
                    if (next.All(t => t.Key != key))
                    {
                        int id;
                        if (int.TryParse(key.Substring(3), NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out id) && !active.Contains(id))
                        {
                            EstimateMod.Log.Msg("Job " + id + " is finished or gone: removing its estimate");
                            All.Remove(key);
                            removedEstimate = true;
                        }
                    }

            // An estimate for a car that's nowhere in the game any more: only when
            // it holds parts or is what's being viewed right now.
            foreach (Estimate e in All.Values)
                if (!next.Any(t => t.Key == e.Key) && (e.ToBuy.Count > 0 || e.Key == SelectedKey))
                    next.Add(new Target { Key = e.Key, CarName = e.CarName,
                        Label = (e.CarName.Length > 0 ? e.CarName : e.Key) + " · not in garage" });

            Targets = next;
            // The file is rewritten only when something was actually removed.
            if (removedEstimate) Save();

            // Once, when the garage first shows a car: if the driven car is
            // sitting there, point the UI at it.
            if (!pickedDefault && loaders != null && next.Count > 0)
            {
                pickedDefault = true;
                if (SelectedKey == null && string.IsNullOrEmpty(EstimateMod.SelectedJob.Value) && !offChosen)
                {
                    CarLoader last = Game.LastCar();
                    // Pointer equality matches the same native loader object as the last car.
                    Target m = last == null ? null
                        : next.FirstOrDefault(x => x.Car != null && x.Car.Pointer == last.Pointer);
                    if (m != null) Select(m.Key, false);
                }
            }

            // A remembered choice whose car is gone: off.
            if (SelectedKey != null && loaders != null
                && !next.Any(t => t.Key == SelectedKey))
                Select(null, false);
        }

        internal static void Cycle(int dir)
        {
            // Index 0 stands for Off. For example, with targets A and B and B selected (index 2),
            // dir +1 gives (2+1+3)%3 = 0, which is Off. From Off, dir -1 gives (0-1+3)%3 = 2,
            // which is B. Adding Count keeps the remainder from going negative when |dir| is no
            // more than Count.
            List<string> keys = new List<string> { null };
            keys.AddRange(Targets.Select(t => t.Key));
            int i = keys.IndexOf(SelectedKey);
            // A selected key that is not in the list is treated as Off.
            if (i < 0) i = 0;
            i = (i + dir + keys.Count) % keys.Count;
            Select(keys[i], true);
        }

        // key: "job<id>", "car<id>", "engine" or "engine<uid>"; null for Off.
        internal static void Select(string key, bool announce)
        {
            if (key == null) offChosen = true;
            EstimateMod.SelectedJob.Value = key ?? "";
            // The choice is persisted straight away rather than waiting for the preferences to be
            // saved elsewhere.
            MelonPreferences.Save();
            // The label lookup falls back to the raw key when the target isn't in the current
            // list.
            Target t = key == null ? null : Targets.FirstOrDefault(x => x.Key == key);
            if (announce)
                EstimateMod.SetToast(key != null ? "Now estimating " + (t?.Label ?? key) : "Off: showing the game's shopping list");
            EstimateMod.Log.Msg("Selected " + (key != null
                ? (t?.Label ?? key) + " [" + key + "]" : "Off"));
            EstimateMod.RefreshSoon();
        }

        // --- estimate lines ---

        internal static void Add(Target t, EstItem it)
        {
            // The estimate is created when needed, and a line with the same Key gets the quantity
            // added to it. Otherwise the result of CopyWithQty is stored instead of the passed
            // item. The file is saved on every call.
            Estimate e = GetOrCreate(t.Key, t.CarName);
            EstItem existing = e.ToBuy.FirstOrDefault(x => x.Key == it.Key);
            if (existing != null) existing.Qty += it.Qty;
            else e.ToBuy.Add(it.CopyWithQty(it.Qty));
            Save();
        }

        // Raise a line to at least qty — asking for the same one reports "enough".
        // Matches the other version of a performance-swapped part too.
        internal static int AddAtLeast(Estimate e, EstItem it)
        {
            // Performance lines whose Alt equals the requested Id count toward what is already
            // there. For example, wanting 4 with 1 stock line plus 2 swapped lines adds 1. The
            // result is how many were added, or 0 when there is already enough. This does not
            // save; the caller must.
            int have = e.ToBuy.Where(x => x.Key == it.Key || (x.Perf && x.Alt == it.Id)).Sum(x => x.Qty);
            EstItem ex = e.ToBuy.FirstOrDefault(x => x.Key == it.Key);
            int add = it.Qty - have;
            if (add <= 0) return 0;
            if (ex != null) ex.Qty += add; else e.ToBuy.Add(it.CopyWithQty(add));
            return add;
        }

        internal static void RemoveOne(string estKey, string itemKey)
        {
            Estimate e = Find(estKey);
            if (e == null) return;
            EstItem it = e.ToBuy.FirstOrDefault(x => x.Key == itemKey);
            if (it == null) return;
            // Removing the last unit drops the line. The estimate stays in All, but Save leaves it
            // out if it is empty.
            it.Qty--;
            if (it.Qty <= 0) e.ToBuy.Remove(it);
            Save();
            EstimateMod.RefreshSoon();
        }

        internal static void ClearAll(string estKey)
        {
            All.Remove(estKey);
            Save();
            EstimateMod.RefreshSoon();
        }

        // Swap one line between its stock part and its performance part; Alt
        // remembers the other version under its original ID.
        static bool SetPerf(EstItem it, bool perf)
        {
            // Sized lines and lines already in the wanted state return true, which TogglePerf
            // treats as success. The result is false when there is no performance id, or no stored
            // stock id to go back to.
            if (it.Sized || it.Perf == perf) return true;          // no pair (tires, rims)
            if (perf)
            {
                string p = Tuning.PerformanceFor(it.Id);
                if (p == null) return false;
                // Alt keeps the stock id so that switching back can restore it.
                it.Alt = it.Id; it.Id = p; it.Perf = true;
            }
            else
            {
                if (it.Alt.Length == 0) return false;
                it.Id = it.Alt; it.Alt = ""; it.Perf = false;
            }
            return true;
        }

        /// <summary>
        /// Runs after swaps so that no two lines share a Key. j walks downward so RemoveAt never
        /// shifts an index still to be visited. The earlier line keeps its fields and takes the
        /// later line's quantity.
        /// </summary>
        static void Merge(Estimate e)
        {
            // Two lines for one part are merged into one.
            for (int i = 0; i < e.ToBuy.Count; i++)
                for (int j = e.ToBuy.Count - 1; j > i; j--)
                    if (e.ToBuy[j].Key == e.ToBuy[i].Key)
                    {
                        e.ToBuy[i].Qty += e.ToBuy[j].Qty;
                        e.ToBuy.RemoveAt(j);
                    }
        }

        internal static void TogglePerf(string estKey, string itemKey)
        {
            Estimate e = Find(estKey);
            EstItem it = e == null ? null : e.ToBuy.FirstOrDefault(x => x.Key == itemKey);
            if (e == null || it == null) return;
            // The name is captured before the swap so the toast can show both versions.
            string was = it.Name();
            if (!SetPerf(it, !it.Perf))
            {
                EstimateMod.SetToast("No performance version of " + was);
                return;
            }
            Merge(e); Save();
            EstimateMod.SetToast(was + " → " + it.Name());
            EstimateMod.Log.Msg("Estimate " + estKey + ": " + itemKey + " switched to " + (it.Perf ? "performance" : "stock") + " " + it.Id);
            EstimateMod.RefreshSoon();
        }

        internal static void SetAllPerf(string estKey, bool perf)
        {
            Estimate e = Find(estKey);
            if (e == null) return;
            // Lines already in the wanted state count toward neither total. Merge and Save still
            // run when nothing changed.
            int done = 0, noPerf = 0;
            foreach (EstItem it in e.ToBuy)
            {
                if (it.Sized || it.Perf == perf) continue;
                if (SetPerf(it, perf)) done++;
                else noPerf++;
            }
            Merge(e); Save();
            EstimateMod.SetToast(perf
                ? Ui.Plural(done, "part") + " switched to performance" + (noPerf > 0 ? string.Format(" · {0} have no performance version", noPerf) : "")
                : Ui.Plural(done, "part") + " switched back to stock");
            EstimateMod.RefreshSoon();
        }

        // --- persistence (tab-separated, one file for all cars) ---

        // E key carName / T id qty tire rim width profile size et [performance stockId]
        internal static void Load()
        {
            // Clearing first means a missing file leaves no estimates. An exception partway
            // through keeps whatever was read before it.
            All.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                Estimate cur = null;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    // The header line has no tabs, so it splits into one field and is skipped.
                    string[] f = raw.Split('\t');
                    if (f.Length < 2) continue;
                    if (f[0] == "E")
                    {
                        // A repeated E key replaces the earlier estimate, together with all of
                        // that estimate's lines.
                        cur = new Estimate { Key = f[1], CarName = f.Length > 2 ? f[2] : "" };
                        All[cur.Key] = cur;
                    }
                    else if (f[0] == "T" && cur != null && f.Length >= 9)
                    {
                        // T lines before any E, or with fewer than 9 fields, are ignored. Fields 9
                        // and 10 are optional, so shorter lines load as stock with no Alt.
                        EstItem it = new EstItem
                        {
                            Id = f[1], Qty = Int(f[2]), Tire = f[3] == "1", Rim = f[4] == "1",
                            W = Int(f[5]), P = Int(f[6]), S = Int(f[7]), Et = Int(f[8]),
                            Perf = f.Length > 9 && f[9] == "1",
                            Alt = f.Length > 10 ? f[10] : ""
                        };
                        // A quantity that is zero, negative or unparsable (Int returns 0) drops
                        // the line.
                        if (it.Qty > 0) cur.ToBuy.Add(it);
                    }
                }
                EstimateMod.Log.Msg(string.Format("Loaded {0} car estimate(s)", All.Count));
            }
            catch (Exception ex) { EstimateMod.Log.Warning("Couldn't read " + FilePath + ": " + ex.Message); }
        }

        internal static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Parts Estimate: per-car estimates. E key carName / T id qty tire rim width profile size et performance stockId");
                foreach (Estimate e in All.Values)
                {
                    // Empty estimates are not written, which is how cleared estimates disappear
                    // from the file.
                    if (e.ToBuy.Count == 0) continue;
                    // Clean keeps a tab or newline in the name from splitting the row.
                    sb.Append("E\t").Append(e.Key).Append('\t').AppendLine(Clean(e.CarName));
                    foreach (EstItem it in e.ToBuy) Line(sb, "T", it);
                }
                // The whole file is overwritten with every estimate on each save.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception ex) { EstimateMod.Log.Warning("Couldn't save estimates: " + ex.Message); }
        }

        static void Line(StringBuilder sb, string kind, EstItem it)
        {
            // Writes the 11 fields in the order Load reads them back: kind, id, qty, tire, rim, W,
            // P, S, Et, performance flag, Alt.
            sb.Append(kind).Append('\t').Append(Clean(it.Id)).Append('\t').Append(it.Qty).Append('\t')
              .Append(it.Tire ? "1" : "0").Append('\t').Append(it.Rim ? "1" : "0").Append('\t')
              .Append(it.W).Append('\t').Append(it.P).Append('\t').Append(it.S).Append('\t').Append(it.Et)
              .Append('\t').Append(it.Perf ? "1" : "0").Append('\t').Append(Clean(it.Alt)).AppendLine();
        }

        /// <summary>
        /// Null becomes empty, and tabs and line breaks become spaces.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        /// <summary>
        /// Invalid or out-of-range text gives 0.
        /// </summary>
        static int Int(string s) { int n; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }
    }
}
