using System;
using System.Collections.Generic;
using CMS.Containers;

namespace PartsEstimate;

// What is going to the shop and roughly what it will cost: an estimate's own to-buy list,
// or the parts already queued in the cart, with money checked against the total.
internal sealed class Cart
{
    public readonly List<CartLine> Lines = new();      // what will be bought
    public int Total, Money, Unpriced, Upgradable, UpgradeExtra, PerfLines;
    public int BuyCount, BuyTotal, BuySkipped;         // filling in what is missing and to standard
    public bool AllExact = true;
    public Target Target;                              // the car these parts are for, if one is open
    public string Error;

    /// <summary>
    /// Money is read once here; the estimate and the shop list both compare against this figure.
    /// </summary>
    internal static Cart Build()
    {
        var cart = new Cart { Money = Game.Money() };
        // The targets are refreshed before Selected is read, so the choice reflects the cars
        // present now.
        Estimates.RefreshTargets();
        cart.Target = Estimates.Selected;

        if (cart.Target != null)
            BuildEstimate(cart);
        else
            BuildShoppingList(cart);
        return cart;
    }

    // The estimate for the selected target.
    private static void BuildEstimate(Cart c)
    {
        var est = Estimates.Find(c.Target.Key);
        // No stored estimate for the key leaves the cart empty, with no buy preview either.
        if (est == null) return;

        foreach (var it in est.ToBuy)
        {
            var (unit, exact) = Pricing.Unit(it);
            var line = new CartLine { Key = it.Key, Name = it.Name(), Qty = it.Qty, Unit = unit, Exact = exact,
                Unpriced = unit <= 0, Perf = it.Perf };
            // A unit price of zero or less counts by quantity in Unpriced, never adds to Total and
            // never clears AllExact.
            if (line.Unpriced) c.Unpriced += it.Qty;
            else               { c.Total += unit * it.Qty; if (!exact) c.AllExact = false; }

            if (it.Perf)
            {
                line.CanSwitch = it.Alt.Length > 0;   // alternatives are recorded for these already
                c.PerfLines++;
            }
            else if (!it.Sized)
            {
                // Performance is opt-in even for customer jobs: the car comes in to be fixed,
                // not to be ordered as something else.
                string perf = Tuning.PerformanceFor(it.Id);
                if (perf != null)
                {
                    line.CanSwitch = true;                // it is offered, the player decides
                    c.Upgradable++;
                    // Extra per unit times quantity: unit 200, performance 350, qty 2 adds 300. It
                    // goes negative when the performance part prices lower.
                    c.UpgradeExtra += (Pricing.Unit(perf).Unit - unit) * it.Qty;
                }
            }
            c.Lines.Add(line);
        }
        (c.BuyCount, c.BuyTotal, c.BuySkipped) = Buyer.Preview(est);
    }

    // The generic list.
    private static void BuildShoppingList(Cart c)
    {
        (c.BuyCount, c.BuyTotal, c.BuySkipped) = Buyer.Preview(Game.ShopListAsEstimate());
        // The buy preview is already filled above, so a missing shop list still leaves it set.
        var items = Game.ShopList()?.items;
        if (items == null) return;

        for (int i = 0; i < items.Count; i++)
        {
            ShopListItemData item = items[i];
            if (item == null || string.IsNullOrEmpty(item.ID)) continue;
            ShopListItemDataEx ex = item.AdditionalData;
            // An amount of zero or below still counts as one.
            int qty = Math.Max(1, item.Amount);

            var line = new CartLine { Qty = qty };

            if (ex != null && ex.LicensePlate)
            {
                line.Name = "Licence plate " + ex.LicensePlateName;
                // Licence plates are never priced.
                line.Unpriced = true;
            }
            else
            {
                line.Name = Game.PartName(item.ID);
                if (ex != null && ex.Tire)
                    line.Name += $" {ex.Width}/{ex.Profile} R{ex.Size}";
                else if (ex != null && ex.Rim)
                    line.Name += $" {ex.Size}\" ET{ex.ET}";

                var (unit, exact) = Pricing.Unit(item.ID, ex);
                line.Unit = unit; line.Exact = exact; line.Unpriced = unit <= 0;
            }

            if (line.Unpriced) c.Unpriced += qty;
            else               { c.Total += line.Unit * qty; if (!line.Exact) c.AllExact = false; }
            c.Lines.Add(line);
        }
    }
}
