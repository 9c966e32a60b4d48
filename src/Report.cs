using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CMS.UI.Windows;
using HarmonyLib;
using UnhollowerBaseLib;
using UnityEngine;

namespace PartsEstimate;

// The list the player needs: every part the car requires, priced, with what is missing called out.
internal sealed class ReportLine
{
    public string Id = "";
    public string Name = "";
    public int Unit;          // 0 unpriced
    public bool Exact;
    public int Qty = 1;
    public float Condition = -1f;   // 0..1, -1 when this report is not about parts in hand
}

internal sealed class ReportGroup
{
    public string Name = "";
    public readonly List<ReportLine> Lines = new();
    public int ToFind;        // parts of the job not found on the car yet
    /// <summary>
    /// Recomputed on every read; unpriced lines add nothing.
    /// </summary>
    public int Subtotal => Lines.Where(l => l.Unit > 0).Sum(l => l.Unit * l.Qty);
}

internal sealed class Report
{
    public string Title = "Estimate";
    public string Subtitle = "";
    public string Error;
    public string Reason = "";
    public string Key = "";        // which estimate this is for - where Buy directs the purchase
    public Job Job;                // set when this estimates a customer job
    public CarLoader Car;          // the car the estimate is for, held for the Buy action
    public readonly List<ReportGroup> Groups = new();
    public bool AllExact = true;
    public int Money, ToFind, Unpriced;
    public int ExpectedPay;        // estimated job payout, 0 when this is not a job

    public int Total => Groups.Sum(g => g.Subtotal);

    internal static Report Build(CarLoader car, string reason, bool quiet = false)
    {
        var r = new Report { Reason = reason, Money = Game.Money(), Car = car };
        // If the name cannot be read, the title stays "Estimate".
        try { r.Title = car.GetName(); } catch { }

        r.Job = Game.JobFor(car);
        r.Key = Estimates.KeyFor(car, r.Job);
        Tuning.LearnCar(car);

        if (r.Job != null)
            BuildFromJob(r, r.Job, car);    // the parts the job still needs
        else
            BuildFromCondition(r, car);     // the car on its own; only its faults cost money

        // Unpriced lines count by quantity; only priced lines can clear AllExact.
        foreach (var g in r.Groups)
            foreach (var l in g.Lines)
            {
                if (l.Unit <= 0) r.Unpriced += l.Qty;
                else if (!l.Exact) r.AllExact = false;
            }

        // Groups missing from Order share Other's rank. List.Sort is not stable, so their order
        // among each other is not fixed.
        r.Groups.Sort((a, b) => Rank(a.Name).CompareTo(Rank(b.Name)));
        r.ToFind = r.Groups.Sum(g => g.ToFind);
        // Runs after ToFind is summed, which is harmless because dropped groups have ToFind 0. A
        // task whose parts are all done leaves an empty group that is removed here.
        r.Groups.RemoveAll(g => g.Lines.Count == 0 && g.ToFind == 0);

        if (!quiet)
            EstimateMod.Log.Msg($"Report for {r.Title} [{r.Key}]: {(r.Job != null ? "job " + r.Job.id : "own car")}, " +
                $"{r.Groups.Sum(g => g.Lines.Count)} parts, total {r.Total}, {r.ToFind} still to find");
        return r;
    }

    private static int Rank(string g)
    {
        int i = Array.IndexOf(Order, g);
        return i >= 0 ? i : Order.Length - 1;
    }

    // The order groups are listed in; anything unknown sorts with Other.
    private static readonly string[] Order =
        { "Engine", "Timing", "Brakes", "Suspension", "Exhaust", "Gearbox", "Oil", "Body", "Tuning", "Interior", "Other" };

    private static ReportGroup GroupNamed(Report r, string name)
    {
        var g = r.Groups.FirstOrDefault(x => x.Name == name);
        if (g == null) r.Groups.Add(g = new ReportGroup { Name = name });
        return g;
    }

    /// <summary>
    /// A repeated id raises Qty on the existing line and is priced only once.
    /// </summary>
    private static void AddLine(ReportGroup g, string id, float condition)
    {
        var existing = g.Lines.FirstOrDefault(l => l.Id == id);
        if (existing != null)
        {
            existing.Qty++;
            // The worst part wins: 0.4 then 0.2 keeps 0.2. Job lines pass -1, so they stay -1.
            existing.Condition = Math.Min(existing.Condition, condition);
            return;
        }
        var (p, ok) = Pricing.Unit(id);
        g.Lines.Add(new ReportLine { Id = id, Name = Game.PartName(id), Unit = p, Exact = ok, Condition = condition });
    }

    private static void BuildFromJob(Report r, Job job, CarLoader car)
    {
        r.ExpectedPay = Payout.Expected(job, car);
        // "payout" when the game already has one, "≈" when Payout worked it out.
        r.Subtitle = r.ExpectedPay > 0
            ? "Customer job · " + (job.TotalPayout > 0 ? "payout" : "expected payout ≈") + " " + Ui.Money(r.ExpectedPay)
            : "Customer job";

        Il2CppReferenceArray<JobTask> tasks = job.jobTasks;
        if (tasks == null) return;

        for (int ti = 0; ti < tasks.Length; ti++)
        {
            JobTask task = tasks[ti];
            if (task == null) continue;
            ReportGroup g = GroupNamed(r, Pretty(task.type));

            Il2CppSystem.Collections.Generic.List<JobPart> parts = task.Parts;
            for (int pi = 0; parts != null && pi < parts.Count; pi++)
            {
                JobPart part = parts[pi];
                if (part == null || part.Done) continue;
                // Parts not found are counted, not priced. A found part with an empty ID is
                // neither.
                if (!part.Found) g.ToFind++;              // not found on the car yet
                else if (!string.IsNullOrEmpty(part.ID))
                    AddLine(g, Game.ShopId(car, part.ID), -1f);
            }
        }
    }

    // No job at hand: only things that are actually wrong get a price.
    private static void BuildFromCondition(Report r, CarLoader car)
    {
        // Clamped to 0..1; 0.35 shows as "35%".
        float threshold = Mathf.Clamp01(EstimateMod.WornBelow.Value);
        r.Subtitle = $"Your car · examined parts below {threshold * 100:0}%";

        TestedGroups.TryGetValue(CarKey(car), out var tested);

        // The car's part cache, filled first when it is still empty.
        Il2CppReferenceArray<PartScript> parts = null;
        try { parts = car.GetPartScriptCache(); } catch { }
        // An empty cache is filled and read again. If that throws, parts stays as it was, and a
        // null array gives an empty report.
        if (parts == null || parts.Length == 0)
        {
            try
            {
                car.CachePartScripts();
                parts = car.GetPartScriptCache();
            }
            catch { }
        }
        if (parts == null) return;

        for (int i = 0; i < parts.Length; i++)
        {
            PartScript script = parts[i];
            if (script == null) continue;
            try
            {
                if (script.IsUnmounted) continue;    // not part of the car
                float c = script.Condition;
                // A part exactly at the threshold is not priced.
                if (c >= threshold) continue;        // not worn enough to price

                string g = GroupForProperty(script.partProperty);

                // Parts not examined count only once a test has covered their group.
                if (!script.IsExamined && (tested == null || !tested.Contains(g))) continue;

                string id = script.GetID();
                if (string.IsNullOrEmpty(id)) continue;
                AddLine(GroupNamed(r, g), id, c);
            }
            catch { }
        }
    }

    // Groups a part by the shop group of its property.
    internal static string GroupForProperty(PartProperty p)
    {
        if (p == null) return "Other";
        // First match wins, so "brake_engine" goes to Brakes. Timing falls under Engine here,
        // whereas Pretty keeps it apart. Body is used only when no shop group matched.
        string sg = (p.ShopGroup ?? "").ToLowerInvariant();
        if (sg.Contains("brake")) return "Brakes";
        if (sg.Contains("susp") || sg.Contains("steer")) return "Suspension";
        if (sg.Contains("exhaust")) return "Exhaust";
        if (sg.Contains("gear") || sg.Contains("clutch")) return "Gearbox";
        if (sg.Contains("engine") || sg.Contains("timing")) return "Engine";
        if (p.IsBody) return "Body";
        return string.IsNullOrEmpty(p.ShopGroup) ? "Other" : Pretty(p.ShopGroup);
    }

    // The car's GUID where it has one, else its instance id.
    internal static string CarKey(CarLoader car)
    {
        // The same car gives a different key from each branch, so test records under one are not
        // found under the other.
        try { return car.GetGUID().ToString(); }
        catch { return car.GetInstanceID().ToString(CultureInfo.InvariantCulture); }
    }

    internal static string Pretty(string s)
    {
        if (string.IsNullOrEmpty(s)) return "Other";
        string clean = s.Replace('_', ' ').Trim();
        string l = clean.ToLowerInvariant();
        if (l.Contains("brake")) return "Brakes";
        if (l.Contains("susp")) return "Suspension";
        if (l.Contains("exhaust")) return "Exhaust";
        if (l.Contains("gearbox") || l.Contains("clutch")) return "Gearbox";
        // Timing is tested before engine, so "engine_timing" becomes Timing.
        if (l.Contains("timing")) return "Timing";
        if (l.Contains("engine")) return "Engine";
        if (l.Contains("oil")) return "Oil";
        if (l.Contains("body")) return "Body";
        if (l.Contains("tun")) return "Tuning";
        // Otherwise the first letter is capitalised: "air_intake" becomes "Air intake".
        return char.ToUpperInvariant(clean[0]) + clean.Substring(1);
    }

    // Per car, the groups a finished path test has covered (brakes and suspension).
    internal static readonly Dictionary<string, HashSet<string>> TestedGroups = new();
}

// Test records from the runs already finished.
[HarmonyPatch(typeof(PathTestWindow), "UpdateCommand")]
internal static class PathTestDonePatch
{
    static void Postfix(PathTestDescType descType)
    {
        // Only the result step counts as a finished test.
        if (descType != PathTestDescType.Result) return;
        try
        {
            CarLoader car = PathTestManager.Get()?.GetConnectedCarLoader();
            if (car == null) return;

            string key = Report.CarKey(car);
            if (!Report.TestedGroups.TryGetValue(key, out var done))
                Report.TestedGroups[key] = done = new HashSet<string>();
            // A path test covers brakes and suspension only.
            done.Add("Brakes");
            done.Add("Suspension");

            if (EstimateMod.AutoReportAfterTests.Value)
                EstimateMod.ShowReport(car, "Path test done");
        }
        catch (Exception e) { EstimateMod.Log.Warning("Path test report failed: " + e.Message); }
    }
}

// A completed test track run is only flagged here; the estimate opens once the player is back in the garage.
[HarmonyPatch(typeof(TestTrackManager), "DoneTest")]
internal static class TestTrackDonePatch
{
    static void Postfix(TestTrackManager __instance)
    {
        try
        {
            // The pending flag stops a repeat log while an earlier run still waits to open.
            if (EstimateMod.AutoReportAfterTests.Value && __instance.TestIsComplete() && !EstimateMod.TrackReportPending)
            {
                EstimateMod.TrackReportPending = true;
                EstimateMod.Log.Msg("Test track finished - the estimate opens when you're back in the garage");
            }
        }
        catch { }
    }
}
