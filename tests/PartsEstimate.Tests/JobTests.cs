/*
 * Drives the example's jobs the way a user would. Each test runs a Session script of keys, clicks,
 * waits and shop buy windows. It then reads the printed screens and state, plus the
 * MelonPreferences.cfg and PartsEstimate.txt left behind. A second Run on the same Session stands
 * for a restart.
 */
using Xunit;

namespace PartsEstimate.Tests
{
    /// <summary>One test a job of ../shared/jobs.md, through the example as a user drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// A saved estimate file in which an E line opens an estimate with its key and car name,
        /// and each T line under it is a part id, a count and further tab-separated fields. The
        /// tyre's 205, 55 and 16 make the 205/55 R16 shown on screen.
        /// </summary>
        internal const string MiataEstimate = "E\tcarmiata@1\tMiata\nT\tbrake_pad\t2\t0\t0\t0\t0\t0\t0\t0\t\nT\tpiston\t2\t0\t0\t0\t0\t0\t0\t0\t\n"
            + "T\ttire_sport\t4\t1\t0\t205\t55\t16\t0\t0\t\nT\tvalve_cover\t1\t0\t0\t0\t0\t0\t0\t0\t\n";

        [Fact]
        public void StartCreatesAndReadsSettingsAndPatches()
        {
            var s = new Session();
            // CartKey names no key, so it falls back to F8. The Garage Calculator section claims
            // F9, which the test expects to be flagged because this mod uses F9 to switch
            // estimates.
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
            // Keys from both this mod's section and the other mod's section survive the rewrite of
            // the settings file.
            Assert.Contains("ReportKey = \"F3\"", cfg);
            Assert.Contains("Hotkey = \"F9\"", cfg);
            Assert.Contains("WornBelow = 0.3", cfg);                // created with its default
        }

        [Fact]
        public void ReportListsWornExaminedPartsOfYourOwnCar()
        {
            // F7 while pointing at car 2 opens the Miata report; the second F7 closes it, so the
            // second screen prints nothing.
            string screen = new Session().Run("point 2\nkey F7\nscreen\nkey F7\nscreen\n");
            Assert.Contains("Estimate report · Miata", screen);
            Assert.Contains("Your car · examined parts below 30%", screen);
            Assert.Contains("   2× Spark plug  10%  |  ≈$30", screen);
            Assert.Contains("   Valve cover  5%  |  ?", screen);
            // The valve cover's unknown price adds nothing, so the ≈$150 total leaves 5000 − 150 =
            // $4,850.
            Assert.Contains("Parts total  |  ≈$150", screen);
            Assert.Contains("Left after buying  |  $4,850", screen);
            Assert.DoesNotContain("Muffler", screen);               // 90%: not worn
            Assert.DoesNotContain("Shock absorber", screen);        // not examined, no path test
            Assert.EndsWith("> screen\n", screen);                 // F7 again closed it
        }

        [Fact]
        public void AddReportPutsItOnTheEstimateAndTheShoppingList()
        {
            var s = new Session();
            // F7 then F6, with nothing pointed at, adds three units from the Mustang job to its
            // estimate and to the shopping list. It also saves job101 as the selection.
            string output = s.Run("key F7\nkey F6\nscreen\nstate\n");
            Assert.Contains("Mustang: 3 added to the estimate · 3 put on the shopping list", output);
            Assert.Contains("shopping list: 1× oil_filter, 4× tire_sport 205/55 R16, 1× license_plate plate PE 2026, 2× brake_pad, 1× mustang-door_front_left", output);
            Assert.Contains("E\tjob101\tMustang\nT\tbrake_pad\t2\t", s.UserFile("PartsEstimate.txt"));
            Assert.Contains("T\tmustang-door_front_left\t1\t", s.UserFile("PartsEstimate.txt"));
            Assert.Contains("SelectedJob = \"job101\"", s.UserFile("MelonPreferences.cfg"));

            // A part found in two tasks: the units this add put on the list don't count as already there.
            var twice = new Session();
            // The replace puts a found brake_pad at the head of the parts of the body_repair task.
            twice.Garage = twice.Garage.Replace("\"body_repair\", \"parts\": [ ", "\"body_repair\", \"parts\": [ { \"id\": \"brake_pad\", \"found\": true }, ");
            Assert.Contains("shopping list: added 3, already there 0", twice.Run("key F7\nkey F6\n"));
        }

        [Fact]
        public void PanelShowsInTheShopFoldsScalesMovesAndShieldsTheGame()
        {
            var s = new Session();
            s.Garage = s.Garage.Replace("\"lastCar\": 2", "\"lastCar\": 0");
            // The drag moves the panel, "+" scales it up, "_" folds it to its title bar and "X"
            // closes it. Position and scale are saved to the settings file.
            string output = s.Run("open ShopMenu\nwait 0.2\nscreen\ndrag Shopping cart 100 50\nstate\nclick +\nclick _\nscreen\nclick X\nwait 0.1\nstate\n");
            Assert.Contains("Shopping cart · 6 items", output);
            Assert.Contains("Licence plate PE 2026  |  ?", output);
            Assert.Contains("4× Sport tyre 205/55 R16  |  ≈$380", output);
            // The licence plate's unknown price adds nothing to the ≈$405 total.
            Assert.Contains("Cart total  |  ≈$405", output);
            Assert.Contains("game UI takes clicks: no", output);        // the pointer is over the panel
            // Folded, the panel is one line holding the title, item count, total and four buttons.
            Assert.Contains("Shopping cart · 6 items · ≈$405  |  [−]  |  [+]  |  [^]  |  [X]\n<cursor>", output);
            Assert.EndsWith("game UI takes clicks: yes\n", output);     // closed
            string cfg = s.UserFile("MelonPreferences.cfg");
            // CartX and CartY hold where the drag left the panel.
            Assert.Contains("CartX = 124", cfg);
            Assert.Contains("CartY = 160", cfg);
            Assert.Contains("Scale = 1.1", cfg);
        }

        [Fact]
        public void SwitchCyclesCarsJobsAndEstimatesNotInTheGarage()
        {
            var s = new Session();
            s.WriteUserFile("PartsEstimate.txt", "E\tcarold\tBeetle\nT\tmuffler\t1\t0\t0\t0\t0\t0\t0\t0\t\n");
            // Five presses of F9 reach the two Corollas, the Beetle estimate that exists only in
            // the file, Off and the Mustang job. The run ends on the job, which is saved as
            // SelectedJob.
            string output = s.Run("key F9\nkey F9\nkey F9\nkey F9\nkey F9\nscreen\n");
            Assert.Contains("Selected Corolla #1 · your car [carcorolla@2]", output);
            Assert.Contains("Selected Corolla #2 · your car [carcorolla@3]", output);
            Assert.Contains("Selected Beetle · not in garage [carold]", output);
            Assert.Contains("Selected Off", output);
            Assert.Contains("Now estimating Mustang · customer job", output);
            Assert.Contains("SelectedJob = \"job101\"", s.UserFile("MelonPreferences.cfg"));
        }

        [Fact]
        public void BuyScreenAddsToTheEstimateWithSizesKeptApart()
        {
            var s = new Session();
            // The same tyre in two sizes makes two rows and two T lines, each with its own size
            // fields and the exact price from its buy window.
            string output = s.Run("open ShopMenu\nbuywindow tire_sport 4 360 tire 205 55 16\nwait 0.1\nclick + Add to Miata estimate (4)\n"
                + "buywindow tire_sport 2 200 tire 225 45 17\nwait 0.1\nclick + Add to Miata estimate (2)\nscreen\n");
            Assert.Contains("[-]  |  4× Sport tyre 205/55 R16  |  $360", output);
            Assert.Contains("[-]  |  2× Sport tyre 225/45 R17  |  $200", output);
            string file = s.UserFile("PartsEstimate.txt");
            Assert.Contains("T\ttire_sport\t4\t1\t0\t205\t55\t16\t0", file);
            Assert.Contains("T\ttire_sport\t2\t1\t0\t225\t45\t17\t0", file);
        }

        [Fact]
        public void EditingTakesOffSwapsClearsAndSends()
        {
            var s = new Session();
            s.WriteUserFile("PartsEstimate.txt", MiataEstimate);
            // "-" takes one brake pad off and "S" swaps the remaining pad for the sport part. Send
            // then puts 1 + 2 + 1 = 4 units on the shopping list, with the four tyres counted as
            // already there.
            string output = s.Run("open ShopMenu\nwait 0.2\nclick -\nclick S\nclick Send to shopping list\nscreen\nstate\n"
                + "click All stock\nclick Clear this estimate\nclick Click again to clear all\nscreen\n");
            Assert.Contains("[-]  |  [P]  |  Sport brake pads  |  ≈$150", output);
            Assert.Contains("Put 4 parts on the shopping list (4 already there)", output);
            Assert.Contains("1× brake_pad_sport, 2× piston, 1× valve_cover", output);
            Assert.Contains("Cleared the Miata estimate", output);
            Assert.Contains("No parts yet", output);
            Assert.DoesNotContain("carmiata@1", s.UserFile("PartsEstimate.txt"));

            // Arming the clear on one estimate doesn't arm it on the next.
            var other = new Session();
            other.WriteUserFile("PartsEstimate.txt", MiataEstimate + "E\tcarcorolla@2\tCorolla\nT\tmuffler\t1\t0\t0\t0\t0\t0\t0\t0\t\n");
            other.Run("open ShopMenu\nwait 0.2\nclick Clear this estimate\nclick >\nclick Click again\n");
            Assert.Contains("E\tcarcorolla@2\tCorolla", other.UserFile("PartsEstimate.txt"));
        }

        [Fact]
        public void BuyAllTakesTheMoneyAndFillsTheInventory()
        {
            var s = new Session();
            s.WriteUserFile("PartsEstimate.txt", MiataEstimate);
            // Buy all takes the two brake pads and two pistons for 5000 − 4660 = $340 and skips
            // the 4 tyres and the valve cover, 5 units in all. Bought rows leave the file; skipped
            // rows stay.
            string output = s.Run("open ShopMenu\nwait 0.2\nclick Buy all (4)\nclick Click again to buy 4 parts\nstate\n");
            Assert.Contains("Buy all for Miata · your car: 4 parts, 340 spent, 5 skipped", output);
            Assert.Contains("money 4660", output);
            Assert.Contains("2× brake_pad (1, q2), 2× piston (1, q2)", output);
            string file = s.UserFile("PartsEstimate.txt");
            Assert.DoesNotContain("brake_pad", file);
            Assert.Contains("T\ttire_sport\t4", file);
            Assert.Contains("T\tvalve_cover\t1", file);
        }

        [Fact]
        public void BuyScreenTeachesTheShopPriceAndTheRatio()
        {
            var s = new Session();
            // The buy window sells 2 brake pads for $144. The report then shows that exact price,
            // and a ratio of 0.9 is learned and saved to estimate other parts.
            string output = s.Run("buywindow brake_pad 2 144\nkey F7\nscreen\n");
            Assert.Contains("   2× Brake pads  |  $144", output);         // exact from now on
            Assert.Contains("   Front left door  |  ≈$405", output);     // 450 at the learned 0.9
            Assert.Contains("LearnedPriceRatio = 0.9", s.UserFile("MelonPreferences.cfg"));
        }

        [Fact]
        public void EngineBuilderBuysWhatTheEngineLacksAndPausesTheGame()
        {
            // F11 opens the engine builder, 1 buys the stock engine and Escape closes the builder.
            // While it is open, game input is off and the cursor is free; closing restores both.
            string output = new Session().Run("key F11\nscreen\ninput\nstate\nkey Alpha1\nstate\nkey Escape\ninput\nstate\n");
            Assert.Contains("Whole engine: 5 parts to buy (2 hidden under other parts), 1 worn", output);
            Assert.Contains("[1  Stock engine · ≈$255]\n[2  Performance engine · ≈$395]", output);
            Assert.Contains("GameplayInteract False · GameplayMoveVertical 0 · PieMenuOpen False", output);
            Assert.Contains("cursor None, visible", output);
            // 5000 − 255 = $4,745 remain after the stock engine.
            Assert.Contains("money 4745", output);
            Assert.Contains("2× piston (1, q2), 1× head_gasket (1, q2)", output);
            Assert.Contains("GameplayInteract True · GameplayMoveVertical 1 · PieMenuOpen True", output);
            Assert.EndsWith("cursor Locked, hidden\ngame UI takes clicks: yes\n", output);
        }

        [Fact]
        public void TestsOpenTheReport()
        {
            // A path test shows the report at once. After coming back from the track the report
            // waits, so the screen after 2 s is empty and the one 1.5 s later shows it.
            string output = new Session().Run("pathtest 2\nwait 0.1\nscreen\nkey F7\ntrack\nwait 1\ngarage\nwait 2\nscreen\nwait 1.5\nscreen\n");
            Assert.Contains("Path test done\nYour car", output);
            Assert.Contains("   Shock absorber  20%  |  ≈$200", output);   // the path test covered suspension
            Assert.Contains("> wait 2\n> screen\n> wait 1.5", output);     // not yet 3 s back from the track
            Assert.Contains("Test track done\nYour car", output);
        }

        [Fact]
        public void FinishedJobsLoseTheirEstimates()
        {
            var s = new Session();
            s.WriteUserFile("PartsEstimate.txt", "E\tjob101\tMustang\nT\tbrake_pad\t2\t0\t0\t0\t0\t0\t0\t0\t\nE\tjob999\tGone\nT\tpiston\t1\t0\t0\t0\t0\t0\t0\t0\t\n");
            s.WriteUserFile("MelonPreferences.cfg", "[PartsEstimate]\nSelectedJob = \"job101\"\n");
            // job999, which the garage does not have, is dropped before the endjob. Ending job 101
            // then removes the selected estimate and clears SelectedJob.
            string output = s.Run("key F8\nendjob 101\nwait 0.1\n");
            Assert.Contains("Job 999 is finished or gone: removing its estimate", output);
            Assert.Contains("Job 101 finished: estimate removed", output);
            Assert.DoesNotContain("job", s.UserFile("PartsEstimate.txt"));
            Assert.Contains("SelectedJob = \"\"", s.UserFile("MelonPreferences.cfg"));
        }

        [Fact]
        public void EstimatesAreKeptBetweenStarts()
        {
            var s = new Session();
            // The first Run adds rims and pistons from buy windows, and S swaps the pistons for
            // the forged part. The second Run on the same Session starts again from the files the
            // first left.
            s.Run("open ShopMenu\nbuywindow rim_steel 4 240 rim 16 35\nwait 0.1\nclick + Add\nbuywindow piston 2 180\nwait 0.1\nclick + Add\nclick S\n");
            string output = s.Run("open ShopMenu\nwait 0.2\nscreen\n");
            Assert.Contains("Loaded 1 car estimate(s)", output);
            Assert.Contains("[-]  |  4× Steel rim 16\" ET35  |  ≈$240", output);
            // After the restart these rows show approximate (≈) prices, not the exact buy-window
            // amounts.
            Assert.Contains("[-]  |  [P]  |  2× Forged piston  |  ≈$320", output);
        }
    }
}
