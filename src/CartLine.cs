using UnityEngine;

namespace PartsEstimate
{
    /// <summary>
    /// One line of the parts cart. It holds a part, how many of it are wanted, and its
    /// unit price.
    /// </summary>
    internal sealed class CartLine
    {
        public string Key = "", Name = "";
        /// <summary>
        /// Unit is one part's price: Qty 3 at Unit 40 is 120.
        /// </summary>
        public int Qty, Unit;
        public bool Exact, Unpriced;
        public bool Perf, CanSwitch;
    }
}
