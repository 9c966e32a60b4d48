/*
 * Returns a job's payout: the game's own TotalPayout when it is positive, or else the list price
 * of every part across the job's tasks plus the task and job bonuses, cached by job id so this is
 * summed and logged once per job. Any exception gives 0.
 */
using System.Collections.Generic;
using UnhollowerBaseLib;

namespace PartsEstimate;

// A job's expected payout when the game has none yet: the list price of its parts plus
// the bonuses, worked out once per job.
internal static class Payout
{
    private static readonly Dictionary<int, int> Cache = new();

    internal static int Expected(Job job, CarLoader car)
    {
        try
        {
            // The game's own payout is checked before the cache, so it replaces a cached estimate
            // once it becomes positive.
            if (job.TotalPayout > 0) return job.TotalPayout;
            if (Cache.TryGetValue(job.id, out int c)) return c;

            int parts = 0;
            Il2CppReferenceArray<JobTask> tasks = job.jobTasks;
            // Null task arrays, tasks and part lists are skipped. A job with no parts gets a total
            // of only its bonuses.
            for (int ti = 0; tasks != null && ti < tasks.Length; ti++)
            {
                Il2CppSystem.Collections.Generic.List<JobPart> jobParts = tasks[ti]?.Parts;
                for (int pi = 0; jobParts != null && pi < jobParts.Count; pi++)
                {
                    JobPart e = jobParts[pi];
                    if (e != null && !string.IsNullOrEmpty(e.ID))
                        parts += Pricing.ListPrice(Game.ShopId(car, e.ID), false, false, 0, 0, 0, 0);
                }
            }

            int total = parts + job.TaskBonus + job.JobBonus;
            EstimateMod.Log.Msg($"Expected payout for job {job.id}: parts {parts} + task bonus {job.TaskBonus} + job bonus {job.JobBonus} = {total}");
            Cache[job.id] = total;
            return total;
        }
        catch { return 0; }
    }
}
