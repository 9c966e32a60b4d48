/*
 * Unit tests for the estimate mod's pricing, shop ids, report groups, job lists, saved file
 * format, buy preview and performance-part choice. They all run against one loaded copy of the mod
 * and a garage read from a JSON file. Many tests set shared static values, such as the learned
 * ratio, the targets and the selected job, before asserting, so each test sets the values it
 * relies on first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMS.Data;
using MelonLoader;
using Xunit;

namespace PartsEstimate.Tests
{
    /// <summary>The mod loaded once in this process, on the example's garage, in a folder of its own.</summary>
    public sealed class ModFixture
    {
        public ModFixture()
        {
            // A fresh folder with a random name gives every test run an empty working directory.
            string dir = Path.Combine(Path.GetTempPath(), "pe-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            // The garage is loaded before the mod, so the mod starts on a world that already holds
            // the cars and catalogue.
            World.Load(Path.Combine(AppContext.BaseDirectory, "garage.json"));
            MelonHost.Load(typeof(EstimateMod).Assembly);
        }
    }

    /// <summary>
    /// xUnit builds one ModFixture for the whole "mod" collection and runs that collection's tests
    /// one after another, which keeps the shared static settings from racing.
    /// </summary>
    [CollectionDefinition("mod")]
    public class ModCollection : ICollectionFixture<ModFixture> { }

    /// <summary>The rules the jobs rest on.</summary>
    [Collection("mod")]
    public class RuleTests
    {
        [Fact]
        public void PricingKeysSizesApartAndPricesAtTheLearnedRatio()
        {
            // Only sized parts get a suffix: a tire key uses width/profile/size, and a rim key
            // uses the last two numbers.
            Assert.Equal("x", Pricing.Key("x", false, false, 1, 2, 3, 4));
            Assert.Equal("x|t205/55/16", Pricing.Key("x", true, false, 205, 55, 16, 9));
            Assert.Equal("x|r16/35", Pricing.Key("x", false, true, 205, 55, 16, 35));
            EstimateMod.LearnedRatio.Value = 0.8f;
            // At ratio 0.8 brake_pad costs 64, which points to a list price near 80.
            Assert.Equal((64, false), Pricing.Unit("brake_pad"));
            Assert.Equal((0, false), Pricing.Unit("valve_cover"));       // list price 0
            Assert.Equal((0, false), Pricing.Unit("no_such_part"));
            EstimateMod.LearnedRatio.Value = 0.01f;
            Assert.Equal((1, false), Pricing.Unit("spark_plug"));        // a known price is at least 1
        }

        [Fact]
        public void ShopPricesAreRememberedAndOnlySaneRatiosLearned()
        {
            EstimateMod.LearnedRatio.Value = 1f;
            // A remembered shop price is used as the unit price even when its ratio to list is
            // rejected, so LearnedRatio stays at 1.
            Pricing.Remember(new EstItem { Id = "muffler" }, 20, "test");   // 20 / 110: out of range
            Assert.Equal((20, true), Pricing.Unit("muffler"));
            Assert.Equal(1f, EstimateMod.LearnedRatio.Value);

            // The buy screen's total for 5 fits one part's price, not five: it is taken as one's.
            World.ShopBuy.itemID = "head_gasket"; World.ShopBuy.currentAmount = 5; World.ShopBuy.currentPrice = 57f;
            World.ShopBuy.specialGroup = CMS.Containers.SpecialGroup.None;
            // UpdatePrice is what triggers the remembering, so the fields above must be set before
            // it.
            World.ShopBuy.UpdatePrice();
            Assert.Equal((57, true), Pricing.Unit("head_gasket"));
            Assert.Equal(0.95f, EstimateMod.LearnedRatio.Value, 3);
        }

        [Fact]
        public void ShopIdStripsSlotsAndFallsBackToTheBodyItems()
        {
            // Only the text after the last '/' and '#' is kept, with "(Clone)" removed, while a
            // name made only of parentheses is left as it is.
            Assert.Equal("door_1", Game.StripSlot("a/b/#door_1(Clone)"));
            Assert.Equal("(x)", Game.StripSlot("(x)"));
            CarLoader mustang = World.CarAt(1), miata = World.CarAt(2);
            Assert.Equal("brake_pad", Game.ShopId(miata, "brake_pad"));
            Assert.Equal("brake_pad", Game.ShopId(miata, "Car/#brake_pad(Clone)"));
            Assert.Equal("mustang-door_front_left", Game.ShopId(mustang, "door_front_left"));   // car id in front
            // The miata has no body item of that name, so the only catalogue match, the mustang's,
            // is used.
            Assert.Equal("mustang-door_front_left", Game.ShopId(miata, "door_front_left"));     // the lone body item
            // An unknown name comes back unchanged.
            Assert.Equal("no_such_part", Game.ShopId(miata, "no_such_part"));
        }

        [Fact]
        public void ReportGroupsByTaskAndShopGroup()
        {
            Assert.Equal("Timing", Report.Pretty("engine_timing"));
            Assert.Equal("Brakes", Report.Pretty("brakes_replace"));
            Assert.Equal("Air intake", Report.Pretty("air_intake"));
            Assert.Equal("Other", Report.Pretty(""));
            Assert.Equal("Other", Report.GroupForProperty(null));
            // Shop groups are matched loosely: "brake_engine" falls under Brakes and "Steering"
            // under Suspension.
            Assert.Equal("Brakes", Report.GroupForProperty(new PartProperty { ShopGroup = "brake_engine" }));
            Assert.Equal("Suspension", Report.GroupForProperty(new PartProperty { ShopGroup = "Steering" }));
            Assert.Equal("Engine", Report.GroupForProperty(new PartProperty { ShopGroup = "timing" }));
            // An empty shop group on a body part falls back to Body.
            Assert.Equal("Body", Report.GroupForProperty(new PartProperty { ShopGroup = "", IsBody = true }));
            Assert.Equal("Air intake", Report.GroupForProperty(new PartProperty { ShopGroup = "air_intake" }));
        }

        [Fact]
        public void AddAtLeastCountsPerformanceSwapsAndAddsOnlyTheGap()
        {
            var e = new Estimate();
            e.ToBuy.Add(new EstItem { Id = "brake_pad_sport", Qty = 2, Perf = true, Alt = "brake_pad" });
            e.ToBuy.Add(new EstItem { Id = "tire_sport", Qty = 4, Tire = true, W = 205, P = 55, S = 16 });
            // The 2 sport pads count toward brake_pad through Alt, so a need of 3 adds just 1.
            Assert.Equal(1, Estimates.AddAtLeast(e, new EstItem { Id = "brake_pad", Qty = 3 }));
            // The brake_pad line already reaches 3 with the swap, so nothing is added.
            Assert.Equal(0, Estimates.AddAtLeast(e, new EstItem { Id = "brake_pad", Qty = 3 }));
            // A tire of another size is a separate key, so all 2 are added as a new line.
            Assert.Equal(2, Estimates.AddAtLeast(e, new EstItem { Id = "tire_sport", Qty = 2, Tire = true, W = 225, P = 45, S = 17 }));
            // Existing lines keep their quantities, and the two new lines follow in order.
            Assert.Equal(new[] { 2, 4, 1, 2 }, e.ToBuy.Select(x => x.Qty));
        }

        [Fact]
        public void CycleWrapsThroughOffAndTakesAnUnknownChoiceAsOff()
        {
            Estimates.Targets = new List<Target> { new Target { Key = "a" }, new Target { Key = "b" }, new Target { Key = "c" } };
            // Selecting null clears the choice, so cycling starts from off.
            Estimates.Select(null, false);
            // Stepping back from off lands on the last target.
            Estimates.Cycle(-1);
            Assert.Equal("c", EstimateMod.SelectedJob.Value);
            // Stepping forward past the last target returns to off, stored as an empty string.
            Estimates.Cycle(1);
            Assert.Equal("", EstimateMod.SelectedJob.Value);
            EstimateMod.SelectedJob.Value = "gone";
            Estimates.Cycle(1);
            Assert.Equal("a", EstimateMod.SelectedJob.Value);
        }

        [Fact]
        public void LoadDropsBadLinesAndEmptyEstimatesAreNotSaved()
        {
            string file = Path.Combine(MelonUtils.UserDataDirectory, "PartsEstimate.txt");
            // The kept lines show the layout: a T line holds id, qty, tire flag, rim flag, four
            // size numbers, then an optional perf flag and alt id. The T line before any E, the
            // zero quantity, the non-numeric quantity and the short line are all dropped.
            File.WriteAllText(file, "# header\nT\torphan\t1\t0\t0\t0\t0\t0\t0\nE\tcar1\tBeetle\nT\tmuffler\t0\t0\t0\t0\t0\t0\t0\n"
                + "T\tpiston\tx\t0\t0\t0\t0\t0\t0\nT\tshort\t1\t0\nT\tpiston_forged\t2\t0\t0\t0\t0\t0\t0\t1\tpiston\n"
                + "T\trim_steel\t4\t0\t1\t0\t0\t16\t35\nE\tcar2\tEmpty\n");
            Estimates.Load();
            Estimate e = Estimates.Find("car1");
            // The rim key is built from the last two size fields, giving r16/35.
            Assert.Equal(new[] { "piston_forged", "rim_steel|r16/35" }, e.ToBuy.Select(x => x.Key));
            Assert.Equal("piston", e.ToBuy[0].Alt);
            Assert.Empty(Estimates.Find("car2").ToBuy);
            // Saving leaves out car2 because its estimate has nothing to buy.
            Estimates.Save();
            Assert.DoesNotContain("car2", File.ReadAllText(file));
        }

        [Fact]
        public void PreviewSkipsSizedAndUnpricedParts()
        {
            EstimateMod.LearnedRatio.Value = 1f;
            var e = new Estimate();
            e.ToBuy.Add(new EstItem { Id = "brake_pad", Qty = 2 });
            e.ToBuy.Add(new EstItem { Id = "tire_sport", Qty = 4, Tire = true, W = 205, P = 55, S = 16 });
            e.ToBuy.Add(new EstItem { Id = "valve_cover", Qty = 1 });
            e.ToBuy.Add(new EstItem { Id = "no_such_part", Qty = 1 });
            // 2 and 160 are brake_pad's two units at 80 each. 6 is the quantity of the skipped
            // lines: 4 tires, plus 1 valve cover at list price 0, plus 1 unknown part.
            Assert.Equal((2, 160, 6), Buyer.Preview(e));
        }

        [Fact]
        public void PerformanceVersionComesFromSlotsThenTheBVariantThenTheBestFit()
        {
            // These entries set up the fallback lists that the performance lookup chooses from.
            World.Catalogue.tuningFor["shock_absorber"] = new List<string> { "brake_pad_sport" };
            World.Catalogue.tuningFor["piston"] = new List<string> { "piston_forged", "brake_pad_sport" };
            // shock_absorber has a listed fit, but its B variant is returned instead.
            Assert.Equal("shock_absorberB", Tuning.PerformanceFor("shock_absorber"));   // the B variant before a fit
            Assert.Equal("brake_pad_sport", Tuning.PerformanceFor("piston"));           // brakes 2.0 over tuning 1.5
            Assert.Null(Tuning.PerformanceFor("mustang-door_front_left"));              // never for body parts
            Assert.Null(Tuning.PerformanceFor("brake_disc"));
            // Learning from a part with tunedId records that pairing, and the next lookup returns
            // it over the earlier choices.
            Tuning.Learn(new PartScript { id = "shock_absorber", tunedId = "piston_forged" });
            Assert.Equal("piston_forged", Tuning.PerformanceFor("shock_absorber"));     // an installed tuned part wins
        }
    }
}
