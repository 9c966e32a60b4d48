using HarmonyLib;

namespace PartsEstimate;

// A finished job no longer needs its estimate.
[HarmonyPatch(typeof(GameScript), "EndJob")]
internal static class EndJobPatch
{
    static void Postfix(Job job)
    {
        try
        {
            // A null job has nothing to clear.
            if (job != null) Estimates.JobFinished(job.id);
        }
        catch (System.Exception e) { EstimateMod.Log.Warning("Clearing the finished job failed: " + e.Message); }
    }
}
