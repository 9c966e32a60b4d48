/*
 * Exercises the example's branches and error paths. Each test builds a Session, edits its garage
 * JSON or seeds user files, and runs a script of keys, clicks, scrolls and waits. It then asserts
 * on the printed output and on the settings and estimate files the run leaves behind.
 * MiataEstimate comes from JobTests.
 */
using Xunit;

namespace PartsEstimate.Tests
{
    /// <summary>The branches and error paths of the jobs, through the example.</summary>
    public class BranchTests
    {
        /// <summary>
        /// With an empty car list, F7 shows the report for "No car" with a hint, and F6 then has
        /// nothing to add to. F11 reports an empty engine stand instead of offering any engine.
        /// </summary>
        [Fact]
        public void NoCarAndNoEngineAreSaid()
        {
            var s = new Session { Garage = "{ \"money\": 100, \"cars\": [] }" };
            string output = s.Run("key F7\nkey F6\nscreen\nkey F7\nkey F11\nscreen\n");
            Assert.Contains("Estimate report · No car", output);
            Assert.Contains("Look at a car (or sit in it) and press F7 again.", output);
            Assert.Contains("No car to add to.", output);
            Assert.Contains("There's no engine on the engine stand", output);
            Assert.DoesNotContain("Stock engine", output);
        }

        [Fact]
        public void NotEnoughCashBuysNothing()
        {
            var s = new Session();
            // With only $100 on hand, the stock engine at ≈$255 is short by 255 − 100 = $155. Buy
            // all on the Miata estimate, whose parts cost $340 in the Buy all test, is short by
            // 340 − 100 = $240. Both buttons show as (off).
            s.Garage = s.Garage.Replace("\"money\": 5000", "\"money\": 100");
            s.WriteUserFile("PartsEstimate.txt", JobTests.MiataEstimate);
            string output = s.Run("open ShopMenu\nwait 0.2\nscreen\nclose ShopMenu\nkey F11\nkey Alpha1\nscreen\nstate\n");
            Assert.Contains("[Buy all · short by $240 (off)]", output);
            Assert.Contains("[1  Stock engine · ≈$255 · short by $155 (off)]", output);
            Assert.Contains("Not enough cash: short by $155", output);
            Assert.Contains("money 100", output);
            // The inventory line must end right after the four starting parts, which proves the
            // refused purchase added nothing.
            Assert.Contains("inventory Inventory: 1× spark_plug (1, q2), 1× oil_filter (1, q2), 1× brake_pad (1, q3), 1× brake_disc (0.5, q3)\n", output);
        }

        [Fact]
        public void OffModeWorksOnTheShoppingList()
        {
            var s = new Session();
            // The test expects lastCar 0 to leave the selection Off, so the buy window adds to the
            // shopping list rather than to an estimate.
            s.Garage = s.Garage.Replace("\"lastCar\": 2", "\"lastCar\": 0");
            string output = s.Run("open ShopMenu\nbuywindow rim_steel 4 240 rim 16 35\nwait 0.1\nclick + Add to shopping list (4)\n"
                + "click Buy all on the shopping list (1)\nclick Click again to buy 1 part\nstate\n");
            // 5000 − 4975 = $25 went on the one part bought, and the oil filter count in the
            // inventory goes from 1 to 2. The four rims just added stay at the end of the list.
            Assert.Contains("money 4975", output);
            Assert.Contains("shopping list: 4× tire_sport 205/55 R16, 1× license_plate plate PE 2026, 4× rim_steel 16\" ET35\n", output);
            Assert.Contains("2× oil_filter (1, q2)", output);
        }

        [Fact]
        public void ReportScrollsRefreshesAndRebuildsWhileOpen()
        {
            var s = new Session();
            // Twelve more worn, examined parts bring the report to 21 rows, more than the 16 it
            // shows at once.
            s.Garage = s.Garage.Replace("{ \"id\": \"valve_cover\", \"condition\": 0.05, \"examined\": true }",
                "{ \"id\": \"valve_cover\", \"condition\": 0.05, \"examined\": true }, { \"id\": \"oil_filter\", \"condition\": 0.1, \"examined\": true },"
                + "{ \"id\": \"piston\", \"condition\": 0.1, \"examined\": true }, { \"id\": \"head_gasket\", \"condition\": 0.1, \"examined\": true },"
                + "{ \"id\": \"timing_belt\", \"condition\": 0.1, \"examined\": true }, { \"id\": \"muffler\", \"condition\": 0.1, \"examined\": true },"
                + "{ \"id\": \"tire_sport\", \"condition\": 0.1, \"examined\": true }, { \"id\": \"rim_steel\", \"condition\": 0.1, \"examined\": true },"
                + "{ \"id\": \"brake_pad\", \"condition\": 0.1, \"examined\": true }, { \"id\": \"piston_forged\", \"condition\": 0.1, \"examined\": true },"
                + "{ \"id\": \"brake_pad_sport\", \"condition\": 0.1, \"examined\": true }, { \"id\": \"shock_absorberB\", \"condition\": 0.1, \"examined\": true }");
            string output = s.Run("point 2\nkey F7\nscreen\nscroll Your car 1\nscroll Your car 1\nscroll Your car 1\nscreen\n"
                + "key F11\nkey Alpha1\nkey Escape\nscreen\nwait 1.5\nscreen\nopen ShopMenu\nwait 0.1\nclick Refresh\n");
            // After the wheel steps the window stops at rows 6–21, an offset of 21 − 16 = 5,
            // because the last row cannot scroll past the end.
            Assert.Contains("rows 1–16 of 21 · mouse wheel to scroll", output);
            Assert.Contains("rows 6–21 of 21 · mouse wheel to scroll", output);
            Assert.Contains("Your cash  |  $5,000", output);
            // F11 then 1 buys the stock engine, taking 5000 − 255 = $4,745, and the still-open
            // report shows the new cash once it is rebuilt.
            Assert.Contains("Your cash  |  $4,745", output);      // rebuilt after 1.5 s
            // Split gives one more piece than there are matches, hence the − 1.
            Assert.Equal(2, output.Split("Report for Miata").Length - 1);   // F7 and Refresh; the rebuilds are quiet
        }

        [Fact]
        public void AutoReportAfterTestsOffKeepsTheReportShut()
        {
            var s = new Session();
            s.WriteUserFile("MelonPreferences.cfg", "[PartsEstimate]\nAutoReportAfterTests = false\n");
            // With AutoReportAfterTests off, a path test and a track run followed by 4 s of
            // waiting must print no done notice. The shock absorber reading from the path test
            // must still reach the F7 report.
            string output = s.Run("pathtest 2\ntrack\nwait 0.5\ngarage\nwait 4\nscreen\npoint 2\nkey F7\nscreen\n");
            Assert.DoesNotContain("done", output);
            // 9 is the length of "> screen\n", so the text after the last screen command must
            // begin with the report that F7 opened.
            Assert.StartsWith("Estimate report · Miata", output.Substring(output.LastIndexOf("> screen\n") + 9));
            Assert.Contains("   Shock absorber  20%", output);        // the path test still counts
        }

        [Fact]
        public void RefreshDropsEstimatesAndChoicesWhoseCarIsGone()
        {
            var s = new Session();
            // The file records job101 as a Camaro while the garage's job101 is the Mustang, and
            // SelectedJob names a car that is not there. F8 must drop both, clear SelectedJob and
            // rewrite the file without job101.
            s.WriteUserFile("PartsEstimate.txt", "E\tjob101\tCamaro\nT\tpiston\t1\t0\t0\t0\t0\t0\t0\t0\t\n");
            s.WriteUserFile("MelonPreferences.cfg", "[PartsEstimate]\nSelectedJob = \"cargone\"\n");
            string output = s.Run("key F8\n");
            Assert.Contains("Estimate job101 was for Camaro, now Mustang: starting fresh", output);
            Assert.Contains("Selected Off", output);
            Assert.Contains("SelectedJob = \"\"", s.UserFile("MelonPreferences.cfg"));
            Assert.DoesNotContain("job101", s.UserFile("PartsEstimate.txt"));
        }
    }
}
