/*
 * Estimate data: EstItem is one part line with optional tyre or rim sizing, Estimate is a named
 * list of lines to buy, and Target groups a car, its job and labels. EstItem.Key comes from
 * Pricing.Key, so one part in different sizes gives different lines. EstItem also converts to the
 * shop list's extra-data object and can be read from the buy window.
 */
using System.Collections.Generic;
using CMS.Containers;
using CMS.UI.Windows;
using CMS.UI.Windows.Base;

namespace PartsEstimate
{
    /// <summary>One line off an estimate.</summary>
    internal sealed class EstItem
    {
        public string Id = "";
        public int Qty = 1;
        public bool Tire; public bool Rim;
        /// <summary>
        /// Tyre width, profile and size, and rim size and ET; they are used only when Tire or Rim
        /// is set, and S serves both.
        /// </summary>
        public int W, P, S, Et;
        public string Alt = "";
        public bool Perf;

        /// <summary>
        /// Recomputed on every read from the current fields.
        /// </summary>
        public string Key { get { return Pricing.Key(Id, Tire, Rim, W, P, S, Et); } }
        public bool Sized { get { return Tire || Rim; } }

        public string Name()
        {
            string n = Game.PartName(Id);
            // Example: a tyre of width 205, profile 55 and size 16 gets " 205/55 R16" after its
            // name; Tire is checked before Rim.
            if (Tire) n += $" {W}/{P} R{S}";
            else if (Rim) n += $" {S}\" ET{Et}";
            return n;
        }

        /// <summary>The data object the screen wants for a tyre or rim, so that what
        /// goes on the list is what the estimate said it was.</summary>
        public ShopListItemDataEx ToEx()
        {
            ShopListItemDataEx ex = new ShopListItemDataEx();
            // Reset is called before the size fields are set, and an exception from it is ignored.
            try { ex.Reset(); } catch { }
            if (Tire) { ex.Tire = true; ex.Width = W; ex.Profile = P; ex.Size = S; }
            else if (Rim) { ex.Rim = true; ex.Size = S; ex.ET = Et; }
            return ex;
        }

        public EstItem CopyWithQty(int qty)
        {
            // Copies every field and replaces only the quantity.
            return new EstItem { Id = Id, Qty = qty, Tire = Tire, Rim = Rim, W = W, P = P, S = S, Et = Et, Perf = Perf, Alt = Alt };
        }

        internal static EstItem FromBuyWindow(ShopBuyWindow w)
        {
            string id = w.itemID;
            if (string.IsNullOrEmpty(id)) return null;
            // Returns null when the window has no item id; an amount of 0 or less becomes 1.
            EstItem it = new EstItem { Id = id, Qty = System.Math.Max(1, w.currentAmount) };
            if (w.specialGroup == SpecialGroup.Tire)
            {
                it.Tire = true; it.W = w.currentWidth; it.P = w.currentProfile; it.S = w.currentSize;
            }
            else if (w.specialGroup == SpecialGroup.Rim)
            {
                it.Rim = true; it.S = w.currentSize; it.Et = w.currentET;
            }
            return it;
        }
    }

    internal sealed class Estimate
    {
        public string Key = "";
        public string CarName = "";
        public readonly List<EstItem> ToBuy = new List<EstItem>();
    }

    internal sealed class Target
    {
        public CarLoader Car;
        public Job Job;
        public bool InGarage;
        public string Key = "";
        public string CarName = "";
        public string Label = "";
    }
}
