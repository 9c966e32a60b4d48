using Xunit;

namespace PartsEstimate.Tests
{
    /// <summary>One test a job of ../shared/jobs.md, through the example as a user drives it.</summary>
    public class JobTests
    {
        [Fact]
        public void StartCreatesAndReadsSettingsAndPatches()
        {
            var s = new Session();
            s.WriteUserFile("MelonPreferences.cfg", "[PartsEstimate]\nReportKey = \"F3\"\nCartKey = \"Nope\"\n\n[GarageCalculator]\nHotkey = \"F9\"\n");
            s.WriteUserFile("PartsEstimate.txt", "E\tjob101\tMustang\nT\tbrake_pad\t2\t0\t0\t0\t0\t0\t0\t0\t\n");
            string log = s.Run("key F3\nendjob 101\n");
            Assert.Contains("[Warning] Unknown key 'Nope', using F8", log);
            Assert.Contains("[Warning] F9 is also Garage Calculator's hotkey", log);
            Assert.Contains("F3 = estimate report", log);
            Assert.Contains("Loaded 1 car estimate(s)", log);
            Assert.Contains("Report for Mustang [job101]", log);   // the key read from the file works
            Assert.Contains("Job 101 finished", log);              // the EndJob patch applied
            string cfg = s.UserFile("MelonPreferences.cfg");
            Assert.Contains("ReportKey = \"F3\"", cfg);
            Assert.Contains("Hotkey = \"F9\"", cfg);
            Assert.Contains("WornBelow = 0.3", cfg);                // created with its default
        }
    }
}
