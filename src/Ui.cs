/*
 * Draws the mod's on-screen panels with Unity's immediate-mode GUI: a cart or estimate panel, an
 * estimate report and an engine-builder window. Draw is the entry point; it builds styles lazily,
 * applies one scale matrix and calls each visible panel's draw method. Those methods lay out
 * controls and act on clicks in the same pass, calling into Estimates, Buyer, EngineBuilder and
 * the game's shop windows. Panel positions come from preferences and are clamped and dragged each
 * pass, and the rects recorded while drawing let MouseOverPanel answer hit tests later. Clearing
 * and buying need two clicks, tracked by timed arming fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CMS.UI;
using CMS.UI.Windows;
using MelonLoader;
using UnityEngine;

namespace PartsEstimate
{
    internal sealed class Ui
    {
        /// <summary>
        /// Layout sizes are in unscaled GUI units; Draw's matrix multiplies them by the current
        /// scale, so at scale 2 the cart covers 800 screen pixels.
        /// </summary>
        private const float CartW = 400f;
        private const float ReportW = 470f;
        private const float TitleH = 26f;
        private const float Pad = 10f;
        private const float LineH = 20f;
        /// <summary>
        /// Row caps: the cart lists at most 14 lines plus a "+ N more" note, and the report shows
        /// 16 rows at a time and scrolls the rest.
        /// </summary>
        private const int CartMaxLines = 14;
        private const int ReportMaxLines = 16;

        // Titlebar width reserved at the right of the title: [-][+][_][X] = 4 buttons.
        private const float TitleButtonsW = 4f * TitleH;

        /// <summary>
        /// One-pixel textures stretched over rects; Styles recreates any of them that are null.
        /// </summary>
        private Texture2D panelTex, titleTex, rowTex, selTex;
        /// <summary>
        /// All styles are built together on the first Styles call, which is gated on label being
        /// null.
        /// </summary>
        private GUIStyle title, label, labelDim, right, rightDim, rightBold, rightBoldLeft, small;
        private GUIStyle good, bad, button, smallButton, close, center, toastStyle, section;
        private GUIStyle perfButton, perfLabel, perfBig;
        /// <summary>
        /// Body height measured at the end of the previous cart draw; it sizes the background and
        /// the clamp on the next pass, so the panel settles after one frame when its contents
        /// change.
        /// </summary>
        private float cartH = 320f;
        /// <summary>
        /// Clear confirmation state: the unscaledTime deadline and the estimate key the first click
        /// was made on. -1 means not armed.
        /// </summary>
        private float clearArmedUntil = -1f;
        private string clearArmedKey = "";
        /// <summary>
        /// Scale used by the latest Draw, kept so MouseOverPanel can convert mouse pixels outside
        /// the GUI pass.
        /// </summary>
        private float lastScale = 1f;
        /// <summary>
        /// Set once drawing has failed 300 times in a row; from then on Draw and MouseOverPanel do
        /// nothing until restart.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Which panel ("cart" or "report") is being dragged; one shared field, so only one panel
        /// drags at a time.
        /// </summary>
        private string dragging;
        private Vector2 dragOffset;
        /// <summary>
        /// Where each panel was last drawn, in scaled GUI space, for hit testing.
        /// </summary>
        private Rect cartRect, reportRect;
        /// <summary>
        /// First visible report row; clamped to the valid range on every draw.
        /// </summary>
        private int reportScroll;
        // Buy-all needs two clicks within a few seconds - it spends the player's money.
        private float buyArmedUntil = -1f;
        private string buyArmedKey = "";
        // A broken panel must never take the game down with it: OnGUI runs on the render path.
        private int drawErrors;

        // Game currency symbol from the settings.
        internal static string Money(int v)
        {
            // Uses the invariant culture so the group separator is always a comma, whatever the
            // system locale: 1234567 becomes the currency symbol followed by "1,234,567".
            return EstimateMod.Currency.Value + v.ToString("#,##0", CultureInfo.InvariantCulture);
        }

        private static string Money(int v, bool exact)
        {
            // Non-exact amounts get a "≈" prefix, for example "≈" plus Money(800).
            return (exact ? "" : "≈") + Money(v);
        }

        private static string Signed(int v)
        {
            // Puts the minus sign before the currency symbol, using the typographic "−":
            // Signed(-500) gives "−" followed by Money(500).
            return (v < 0 ? "−" : "") + Money(Math.Abs(v));
        }

        /// <summary>
        /// Called during each GUI pass; it returns early when no panel is visible, so styles and
        /// textures are not built until one is needed.
        /// </summary>
        internal void Draw()
        {
            if (failed)
                return;
            bool cartVisible = EstimateMod.CartVisible();
            bool reportVisible = EstimateMod.OpenReport != null;
            bool buyOpen = Game.WindowOpen(WindowID.ShopBuy);
            bool engineOpen = EngineBuilder.IsOpen;
            if (!cartVisible && !reportVisible && !engineOpen)
                return;

            try
            {
                // Must run inside the GUI pass because the styles copy GUI.skin.
                Styles();
                // Resolution factor never drops below 1, so small screens keep full size, then the
                // user setting is clamped to 0.5–3. Example: at 2160 pixels high with setting 1.2,
                // s = 2 × 1.2 = 2.4.
                float s = Mathf.Max(1f, Screen.height / 1080f) * Mathf.Clamp(EstimateMod.Scale.Value, 0.5f, 3f);
                lastScale = s;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
                // Screen size in scaled units, so the panels clamp against what is actually
                // visible.
                float sw = Screen.width / s, sh = Screen.height / s;

                if (cartVisible)
                    DrawCart(sw, sh, buyOpen);

                if (reportVisible)
                    DrawReport(sw, sh);

                if (engineOpen)
                    DrawEngineBuilder(sw, sh);

                // The shop hides the game cursor, so draw our own while over a panel.
                if (MouseOverPanel())
                    GameCursor.Draw();
            }
            catch (Exception e)
            {
                // Errors are counted across passes: only the first three are logged to keep the
                // log small, and after 300 failures the panels are switched off.
                drawErrors++;
                if (drawErrors <= 3)
                    EstimateMod.Log.Error("Drawing failed (will keep trying): " + e);
                if (drawErrors >= 300)
                {
                    failed = true;
                    EstimateMod.Log.Error("Drawing keeps failing - panels hidden until restart");
                }
                return;
            }
            // Only a full REPAINT pass proves drawing works now; the input passes would wipe it.
            if (Event.current != null && Event.current.type == EventType.Repaint)
                drawErrors = 0;
        }

        // Panel buttons need a cursor: it is hidden and locked outside menus.
        private static bool mouseLogged;

        /// <summary>
        /// A static method, so other code can ask without an Ui instance; the shop and the engine
        /// builder count as usable even with a locked cursor.
        /// </summary>
        internal static bool MouseUsable()
        {
            bool ok = Cursor.visible || Cursor.lockState != CursorLockMode.Locked
                || EstimateMod.InShop() || EngineBuilder.IsOpen;
            // Logs the cursor state once, the first time this runs while in the shop.
            if (!mouseLogged && EstimateMod.InShop())
            {
                mouseLogged = true;
                EstimateMod.Log.Msg($"In the shop: Cursor.visible={Cursor.visible}, lockState={Cursor.lockState} -> panel buttons {(ok ? "shown" : "hidden")}");
            }
            return ok;
        }

        // True while the pointer is over one of our panels - so those clicks are not also
        // applied to the part selected in the shop behind it.
        internal bool MouseOverPanel()
        {
            if (failed)
                return false;
            try
            {
                // Input.mousePosition has its origin at the bottom-left and GUI space at the
                // top-left, so y is flipped and then divided by the scale. Example: height 1080,
                // mouse y 1000 and scale 1 gives GUI y 80.
                Vector3 m = Input.mousePosition;
                // GUI coords are in the scaled matrix space.
                Vector2 gui = new Vector2(m.x, Screen.height - m.y) / Mathf.Max(0.01f, lastScale);
                return (EstimateMod.CartVisible() && cartRect.Contains(gui))
                    || (EstimateMod.OpenReport != null && reportRect.Contains(gui))
                    || (EngineBuilder.IsOpen && engineRect.Contains(gui));
            }
            catch
            {
                // Any failure counts as "not over a panel", so input reaches the game as usual.
                return false;
            }
        }

        private void DrawCart(float sw, float sh, bool buyOpen)
        {
            // Cart is a snapshot of what to show; this method only reads it and sends changes
            // through Estimates, EstimateMod or Buyer.
            Cart c = EstimateMod.CartNow;
            bool mouse = MouseUsable();
            // A target stays the cart's target even after the game moves on: edits keep
            // editing it.
            Target t = c.Target;
            bool editing = t != null;

            // A negative saved position means "never placed"; the cart then defaults to (24, 110).
            float x = EstimateMod.CartX.Value < 0 ? 24f : EstimateMod.CartX.Value;
            float y = EstimateMod.CartY.Value < 0 ? 110f : EstimateMod.CartY.Value;
            // Drag by the title bar only - buttons/lists live in the body.
            float curH = EstimateMod.CartFolded ? TitleH : cartH;
            // Clamping comes before Drag, so a saved position from a larger screen is pulled back
            // on screen before it is used.
            Clamp(ref x, ref y, CartW, curH, sw, sh);
            // The draggable strip stops short of the four title buttons, so pressing them does not
            // start a drag.
            Drag("cart", new Rect(x, y, CartW - TitleButtonsW, TitleH), ref x, ref y,
                 EstimateMod.CartX, EstimateMod.CartY);
            cartRect = new Rect(x, y, CartW, curH);

            GUI.DrawTexture(new Rect(x, y, CartW, curH), panelTex);
            GUI.DrawTexture(new Rect(x, y, CartW, TitleH), titleTex);
            string head = editing ? "Estimate · " + t.CarName
                : "Shopping cart · " + Plural(c.Lines.Sum(l => l.Qty), "item");
            if (EstimateMod.CartFolded)
                head += " · " + Money(c.Total, c.AllExact);
            GUI.Label(new Rect(x + Pad, y, CartW - Pad - TitleButtonsW, TitleH), head, title);
            // The fold flag is passed by ref and changed in place by TitleButtons; X closes the
            // cart and skips the rest of this pass.
            if (TitleButtons(x, y, CartW, ref EstimateMod.CartFolded))
            {
                EstimateMod.CloseCart();
                return;
            }
            if (EstimateMod.CartFolded)
                return;

            // 6 units below the title bar, the selector strip begins: the tinted 28-unit band sits
            // just behind the 24-unit arrow buttons.
            float cy = y + TitleH + 6f;
            float iw = CartW - Pad * 2f;
            GUI.DrawTexture(new Rect(x + Pad - 4f, cy - 2f, iw + 8f, 28f), selTex);
            if (mouse)
            {
                // The arrows move the selection between estimates; the label shows either the
                // target's label or the game shopping list.
                if (GUI.Button(new Rect(x + Pad, cy, 30f, 24f), "<", button)) Estimates.Cycle(-1);
                if (GUI.Button(new Rect(x + CartW - Pad - 30f, cy, 30f, 24f), ">", button)) Estimates.Cycle(1);
            }
            string sel = editing ? t.Label : "Off · game shopping list";
            // No usable mouse: hint that the key cycles as well
            if (!mouse)
                sel += $"   ({EstimateMod.JobKey} to switch)";
            GUI.Label(new Rect(x + Pad + 34f, cy, iw - 68f, 24f), sel, center);
            cy += 30f;

            // The line count is capped before the error or empty message is chosen; the loop below
            // then draws at most 14 lines.
            int show = Math.Min(c.Lines.Count, CartMaxLines);
            if (c.Error != null)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), "Couldn't read: " + c.Error, bad);
                cy += LineH;
            }
            else if (c.Lines.Count == 0)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                    editing ? "No parts yet · open a part in the shop and click Add" : "Shopping list is empty", labelDim);
                cy += LineH;
            }

            for (int i = 0; i < show; i++)
                LineRow(x, ref cy, iw, i, c.Lines[i], editing && mouse ? t.Key : null);

            if (c.Lines.Count > CartMaxLines)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), $"+ {c.Lines.Count - CartMaxLines} more", labelDim);
                cy += LineH;
            }

            cy += 4f;
            GUI.DrawTexture(new Rect(x + Pad, cy, iw, 1f), titleTex);
            cy += 4f;

            Row(x, ref cy, iw, editing ? "Estimate total" : "Cart total", Money(c.Total, c.AllExact), rightBold);
            // What switching ALL upgradable parts to their performance versions costs
            // (negative = stock already cheaper).
            if (editing && c.Upgradable > 0)
            {
                // The sign is added by hand because Signed only writes "−". Example: total 3000
                // and extra 450 shows "+" then 450 then "= ≈3,450"; the sum is always marked as an
                // estimate.
                Row(x, ref cy, iw, "All performance (" + Plural(c.Upgradable, "part") + ")",
                    (c.UpgradeExtra >= 0 ? "+" : "") + Signed(c.UpgradeExtra) +
                    " = " + Money(c.Total + c.UpgradeExtra, false), rightDim);
            }
            Row(x, ref cy, iw, "Your cash", Money(c.Money), right);
            // Example: cash 5000 and total 6200 gives left = −1200, shown as short by 1,200.
            int left = c.Money - c.Total;
            if (left >= 0)
                Row(x, ref cy, iw, "Left after buying", Money(left), good);
            else
                Row(x, ref cy, iw, "You're short by", Money(-left), bad);
            if (c.Unpriced > 0)
                Row(x, ref cy, iw, Plural(c.Unpriced, "item") + " without a price", "", labelDim);

            if (editing && t.Job != null)
            {
                cy += 6f;
                // Spent and payout are read through the Safe helpers, so a job member that throws
                // shows as 0 instead of breaking the panel.
                int spent = SafeSpent(t.Job);
                int expected = Payout.Expected(t.Job, t.Car);
                bool paid = SafePayout(t.Job) > 0;
                if (spent > 0)
                    Row(x, ref cy, iw, "Already spent on this job", Money(spent), right);
                if (expected > 0)
                {
                    Row(x, ref cy, iw, paid ? "Job payout" : "Expected payout", Money(expected, paid), right);
                    // Profit subtracts both what the job already cost and this estimate. Example:
                    // expected 5000, spent 1200, total 2500 gives 1300, shown in the good style.
                    int profit = expected - spent - c.Total;
                    Row(x, ref cy, iw, "Profit if you finish", Signed(profit), profit >= 0 ? good : bad);
                }
                else
                    Row(x, ref cy, iw, "Job payout", "shown when finished", rightDim);
            }

            GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                c.AllExact ? "Shop prices" : "≈ estimate · opening a part's buy screen gets its exact price", small);
            cy += LineH;

            if (buyOpen)
            {
                ShopBuyWindow buy = Game.ShopBuy();
                if (buy != null && mouse)
                {
                    cy += 4f;
                    // The buy window's amount is at least 1 in the label; the quantity actually
                    // added comes from EstItem.FromBuyWindow.
                    int howMany = Math.Max(1, buy.currentAmount);
                    string addLabel = editing
                        ? $"+ Add to {t.CarName} estimate ({howMany})"
                        : $"+ Add to shopping list ({howMany})";
                    if (GUI.Button(new Rect(x + Pad, cy, iw, 30f), addLabel, button))
                    {
                        EstItem add = EstItem.FromBuyWindow(buy);
                        if (add != null)
                        {
                            if (editing)
                            {
                                Estimates.Add(t, add);
                                EstimateMod.SetToast("Added " + (howMany > 1 ? howMany + "× " : "")
                                    + add.Name() + " to the " + t.CarName + " estimate");
                            }
                            else
                                AddToShoppingList(add);
                            // Asks for a refresh so the cart snapshot picks up the new item on a
                            // later pass.
                            EstimateMod.RefreshSoon();
                        }
                    }
                    cy += 34f;
                }
            }

            // Estimate-editing actions only.
            if (editing && mouse)
            {
                cy += 2f;
                // GUI.enabled greys out every following control, so each block resets it to true
                // when done.
                GUI.enabled = c.Lines.Count > 0;
                float halfW = (iw - 6f) / 2f;
                if (GUI.Button(new Rect(x + Pad, cy, halfW, 28f), "Send to shopping list", smallButton))
                    SendToShoppingList(t.Key);
                // Clearing is confirmed by a second click on the same estimate within 3 seconds.
                bool armed = Time.unscaledTime < clearArmedUntil && clearArmedKey == t.Key;
                if (GUI.Button(new Rect(x + Pad + halfW + 6f, cy, halfW, 28f),
                        armed ? "Click again to clear all" : "Clear this estimate", smallButton))
                {
                    if (armed)
                    {
                        Estimates.ClearAll(t.Key);
                        clearArmedUntil = -1f;
                        EstimateMod.SetToast("Cleared the " + t.CarName + " estimate");
                    }
                    else
                    {
                        // The first click only arms clearing for 3 seconds of unscaled time and
                        // changes the button text; nothing is removed yet.
                        clearArmedUntil = Time.unscaledTime + 3f;
                        clearArmedKey = t.Key;
                    }
                }
                GUI.enabled = true;
                cy += 32f;

                // Quick toggles: swap every part to stock or to its performance version in
                // one click (only parts that have a performance version switch).
                if (c.Upgradable > 0 || c.PerfLines > 0)
                {
                    // "All stock" is enabled only when some lines are performance, and "All
                    // performance" only when some lines can still be upgraded.
                    GUI.enabled = c.PerfLines > 0;
                    if (GUI.Button(new Rect(x + Pad, cy, halfW, 28f), "All stock", smallButton))
                        Estimates.SetAllPerf(t.Key, false);
                    GUI.enabled = c.Upgradable > 0;
                    if (GUI.Button(new Rect(x + Pad + halfW + 6f, cy, halfW, 28f), "All performance", smallButton))
                        Estimates.SetAllPerf(t.Key, true);
                    GUI.enabled = true;
                    cy += 32f;
                }
            }

            if (mouse && c.Error == null)
            {
                // The arming key is the estimate key, or "shopping-list" when no estimate is
                // selected, so a confirmation armed for one source never buys from another.
                string who = editing ? t.Key : "shopping-list";
                string suffix = editing ? "" : " on the shopping list";
                bool afford = c.BuyTotal <= c.Money;
                bool armedBuy = Time.unscaledTime < buyArmedUntil && buyArmedKey == who;
                // The label is chosen in order: nothing to buy, cannot afford, armed, then normal.
                // Example with 3 parts at 900 and 2000 in cash: "Buy all (3) · 900", then "Click
                // again to buy 3 parts for 900".
                string buyLabel = c.BuyCount == 0 ? "Buy all · nothing to buy here"
                    : !afford ? "Buy all" + suffix + " · short by " + Money(c.BuyTotal - c.Money)
                    : armedBuy ? "Click again to buy " + Plural(c.BuyCount, "part") + " for " + Money(c.BuyTotal, c.AllExact)
                    : $"Buy all{suffix} ({c.BuyCount}) · {Money(c.BuyTotal, c.AllExact)}";
                cy += 2f;
                // Disabled when nothing can be bought or the cash falls short, so a confirmed
                // purchase is only reached while affordable.
                GUI.enabled = c.BuyCount > 0 && afford;
                if (GUI.Button(new Rect(x + Pad, cy, iw, 30f), buyLabel, button))
                {
                    if (!armedBuy)
                    {
                        // First click arms for 4 seconds; the second click inside that window
                        // disarms and buys.
                        buyArmedUntil = Time.unscaledTime + 4f;
                        buyArmedKey = who;
                    }
                    else
                    {
                        buyArmedUntil = -1f;
                        if (editing)
                            Buyer.BuyAll(t);
                        else
                            Buyer.Buy(Game.ShopListAsEstimate(), "shopping list", false);
                    }
                }
                GUI.enabled = true;
                cy += 34f;
                if (c.BuySkipped > 0)
                {
                    GUI.Label(new Rect(x + Pad, cy, iw, LineH), $"{c.BuySkipped} tire/rim or unpriced part(s) aren't bought here", small);
                    cy += LineH;
                }
            }

            if (ToastActive)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), EstimateMod.Toast, toastStyle);
                cy += LineH;
            }

            // Stores the measured height for the next pass: bottom of the content minus top, plus
            // a little padding.
            cartH = cy - y + Pad - 4f;
        }

        /// <summary>
        /// Uses unscaled time, so a toast still expires while the game's time scale is changed or
        /// paused.
        /// </summary>
        private static bool ToastActive => EstimateMod.Toast != null && Time.unscaledTime < EstimateMod.ToastUntil;

        // Engine builder: read the stand and offer a stock or a performance engine.
        private Rect engineRect;

        private void DrawEngineBuilder(float sw, float sh)
        {
            // The plan may still be null while the stand is being read; every use below handles
            // that.
            Estimates.EnginePlan p = EngineBuilder.Plan;
            int money = Game.Money();
            float cw = 460f, ch = 300f;
            // Centred horizontally; vertically centred but never closer than 40 units to the top.
            float x = (sw - cw) / 2f, y = Mathf.Max(40f, (sh - ch) / 2f);
            // The hit rect includes the 2-unit orange border drawn around the window.
            engineRect = new Rect(x - 2f, y - 2f, cw + 4f, ch + 4f);
            GUI.DrawTexture(new Rect(x - 2f, y - 2f, cw + 4f, ch + 4f), titleTex);
            GUI.DrawTexture(new Rect(x, y, cw, ch), panelTex);
            GUI.DrawTexture(new Rect(x, y, cw, TitleH), titleTex);
            GUI.Label(new Rect(x + Pad, y, cw - Pad * 4f, TitleH),
                "Engine builder" + (p != null && p.Name.Length > 0 ? " · " + p.Name : ""), title);
            if (GUI.Button(new Rect(x + cw - TitleH, y, TitleH, TitleH), "X", close))
            {
                EngineBuilder.Close();
                return;
            }

            float cy = y + TitleH + Pad;
            float iw = cw - Pad * 2f;
            // Both branches move cy by the same 176 units (20 + 156 here; 20 + 20 + 20 + 20 + 8 +
            // 88 in the other), so the Close button stays in one place.
            if (p == null || p.Error.Length > 0)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), p?.Error ?? "Reading the engine stand…", bad);
                cy += LineH;
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), "Put an engine block on the engine stand, then open this again.", labelDim);
                cy += 156f;
            }
            else
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                    p.Parts == 0 ? "Every slot on this engine is filled."
                    : "Whole engine: " + Plural(p.Parts, "part") + " to buy"
                      + (p.Hidden > 0 ? $" ({p.Hidden} hidden under other parts)" : "")
                      + (p.Worn > 0 ? $", {p.Worn} worn" : ""), label);
                cy += LineH;
                GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                    p.Parts == 0 ? ""
                    : (p.PerfParts > 0 ? $"{p.PerfParts} of them have a performance version"
                                         : "None of them have a performance version"), labelDim);
                cy += LineH;
                GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                    "Parts go to your inventory, brand new · your estimates aren't touched", labelDim);
                cy += LineH;
                Row(x, ref cy, iw, "Your cash", Money(money), right);
                cy += 8f;
                if (p.Parts == 0)
                    cy += 88f;
                else
                {
                    // Drawing stops as soon as an option is clicked, because the purchase has just
                    // gone through EngineBuilder.Buy.
                    if (Option(x, ref cy, iw, "1  Stock engine", p.StockTotal, p.StockExact, money, false, true))
                        return;
                    if (Option(x, ref cy, iw, "2  Performance engine", p.PerfTotal, p.PerfExact, money, true, p.PerfParts > 0))
                        return;
                }
            }

            cy += 8f;
            if (GUI.Button(new Rect(x + Pad, cy, iw, 30f), "Close (Esc / " + EstimateMod.EngineKey + ")", smallButton))
            {
                EngineBuilder.Close();
                return;
            }
            cy += 30f;
            if (EngineBuilder.Message != null)
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), EngineBuilder.Message, toastStyle);
            cy += LineH;
            GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                (p != null && p.Unpriced > 0 ? $"{p.Unpriced} part(s) without a price are skipped · " : "") + "≈ = estimated price", small);
        }

        // One selectable option; only the performance option uses the blue style.
        private bool Option(float x, ref float cy, float iw, string name, int total, bool exact,
                            int money, bool perf, bool available)
        {
            // An option is disabled when it is unavailable or costs more than the cash. Example:
            // total 7000 and cash 5000 shows "short by 2,000".
            bool afford = total <= money;
            string label = !available ? name + " · no performance parts for this engine"
                : afford ? name + " · " + Money(total, exact)
                : name + " · " + Money(total, exact) + " · short by " + Money(total - money);
            GUI.enabled = available && afford;
            bool clicked = GUI.Button(new Rect(x + Pad, cy, iw, 38f), label, perf ? perfBig : button);
            GUI.enabled = true;
            cy += 44f;
            if (clicked)
                EngineBuilder.Buy(perf);
            return clicked;
        }

        // [-][+] scale, [_] fold and [X] close pinned to the panel's right edge; returns true
        // when the X was clicked.
        private bool TitleButtons(float x, float y, float w, ref bool folded)
        {
            // Four buttons, each TitleH square, left to right from the reserved strip at the right
            // edge: smaller, larger, fold, close.
            float cx = x + w - TitleButtonsW;
            if (GUI.Button(new Rect(cx, y, TitleH, TitleH), "−", close))
                EstimateMod.ChangeScale(-0.1f);
            if (GUI.Button(new Rect(cx + TitleH, y, TitleH, TitleH), "+", close))
                EstimateMod.ChangeScale(0.1f);
            // Folding flips the caller's flag by ref; the symbol shows what the next click does.
            if (GUI.Button(new Rect(cx + TitleH * 2f, y, TitleH, TitleH), folded ? "^" : "_", close))
                folded = !folded;
            return GUI.Button(new Rect(cx + TitleH * 3f, y, TitleH, TitleH), "X", close);
        }


        /// <summary>
        /// Draws one cart line: optional edit buttons, the name on the left and the price
        /// right-aligned over the full width. odd rows get a faint stripe.
        /// </summary>
        private void LineRow(float x, ref float cy, float iw, int i, CartLine l, string removeFromKey)
        {
            if (i % 2 == 1)
                GUI.DrawTexture(new Rect(x + Pad - 4f, cy, iw + 8f, LineH), rowTex);
            float lx = x + Pad;
            if (removeFromKey != null)
            {
                if (GUI.Button(new Rect(lx, cy + 1f, 18f, 18f), "-", smallButton))
                    Estimates.RemoveOne(removeFromKey, l.Key);
                // The switch slot is reserved even when the part has no performance version, so
                // the names line up.
                lx += 22f;
                if (l.CanSwitch)
                {
                    if (GUI.Button(new Rect(lx, cy + 1f, 22f, 18f), l.Perf ? "P" : "S",
                            l.Perf ? perfButton : smallButton))
                        Estimates.TogglePerf(removeFromKey, l.Key);
                }
                lx += 26f;
            }
            string name = (l.Qty > 1 ? l.Qty + "× " : "") + l.Name;
            // The name's width is reduced by the edit-button indent and by 90 units kept free for
            // the price.
            GUI.Label(new Rect(lx, cy, iw - 90f - (lx - x - Pad), LineH), name, l.Perf ? perfLabel : label);
            // The line total is unit times quantity; unpriced lines show "?".
            GUI.Label(new Rect(x + Pad, cy, iw, LineH), l.Unpriced ? "?" : Money(l.Unit * l.Qty, l.Exact), right);
            cy += LineH;
        }

        // The mod must keep working across game updates: a missing member must never throw.
        private static int SafePayout(Job j)
        {
            try { return j.TotalPayout; } catch { return 0; }
        }

        private static int SafeSpent(Job j)
        {
            try { return j.MoneySpent; } catch { return 0; }
        }

        internal static string Plural(int n, string word)
        {
            // Adds "s" for every count except 1: 0 items, 1 item, 2 items.
            return $"{n} {word}{(n == 1 ? "" : "s")}";
        }

        // The game's own add path for the shopping list.
        private static void AddToShoppingList(EstItem it)
        {
            ShopListWindow list = Game.ShopList();
            if (list == null)
            {
                EstimateMod.SetToast("Shopping list isn't available here.");
                return;
            }
            try
            {
                // The game's call adds one entry per call, so it is repeated Qty times; a failure
                // stops the loop and is logged as a warning.
                for (int i = 0; i < it.Qty; i++)
                    list.AddToShopList(it.Id, "", it.ToEx());
                EstimateMod.Log.Msg($"Added {it.Qty}× {it.Key} to the shopping list from the buy screen");
            }
            catch (Exception e)
            {
                EstimateMod.Log.Warning("Couldn't add " + it.Id + ": " + e.Message);
            }
        }

        private static void SendToShoppingList(string estKey)
        {
            Estimate est = Estimates.Find(estKey);
            if (est == null)
                return;
            // Game.AddToShoppingList returns how many were added and how many were skipped as
            // already listed; a negative count means the list could not be reached.
            var (added, skip) = Game.AddToShoppingList(est.ToBuy);
            if (added < 0)
            {
                EstimateMod.SetToast("Shopping list isn't available here.");
                return;
            }
            EstimateMod.SetToast(added == 0 ? "Everything is already on the shopping list"
                : "Put " + Plural(added, "part") + " on the shopping list"
                    + (skip > 0 ? $" ({skip} already there)" : ""));
            EstimateMod.Log.Msg($"Estimate {estKey} -> shopping list: added {added}, already there {skip}");
        }

        private void DrawReport(float sw, float sh)
        {
            Report r = EstimateMod.OpenReport;
            bool mouse = MouseUsable();

            // All report rows are built into this flat list on every draw: a header per group and
            // then its lines, so scrolling is just an index offset.
            var rows = new List<(string name, string rightText, GUIStyle nameStyle, GUIStyle rightStyle)>();
            foreach (ReportGroup g in r.Groups)
            {
                string extra = g.ToFind > 0 && EstimateMod.ShowUnfoundCount.Value ? $"   ({g.ToFind} still to find)" : "";
                // A group subtotal counts as exact only if every one of its lines is exact.
                rows.Add((g.Name + extra, Money(g.Subtotal, g.Lines.All(l => l.Exact)), rightBoldLeft, rightBold));
                foreach (ReportLine l in g.Lines)
                {
                    // Condition is a 0–1 fraction shown as a percent, for example 0.37 as "37%"; a
                    // negative value means none is shown.
                    string cond = l.Condition >= 0f ? $"  {l.Condition * 100f:0}%" : "";
                    rows.Add(("   " + (l.Qty > 1 ? l.Qty + "× " : "") + l.Name + cond,
                        l.Unit > 0 ? Money(l.Unit * l.Qty, l.Exact) : "?", label, right));
                }
            }

            // Example: 25 rows with 16 visible gives maxScroll = 9.
            int maxScroll = Math.Max(0, rows.Count - ReportMaxLines);
            reportScroll = Mathf.Clamp(reportScroll, 0, maxScroll);

            int shown = Math.Min(rows.Count, ReportMaxLines);
            // Three rows for total, cash and left or short, plus the job rows: spent, and profit
            // when a payout is expected.
            int extraRows = 3 + (r.Job != null ? (r.ExpectedPay > 0 ? 2 : 1) : 0);
            // Height is built from the parts drawn below. Example: no reason, 16 rows shown,
            // scrolling, and a job with a payout gives 56 + 6 + 320 + 20 + 8 + 100 + 20 + 40 + 20
            // + 10 = 600.
            float h = 56f + (r.Reason.Length > 0 ? LineH : 0f) + 6f + Math.Max(1, shown) * LineH
                + (maxScroll > 0 ? LineH : 0f) + 8f + (extraRows * LineH) + LineH + 40f + LineH + Pad;
            // By default the report sits 40 units from the right edge, at height 110.
            float x = EstimateMod.ReportX.Value < 0 ? sw - ReportW - 40f : EstimateMod.ReportX.Value;
            float y = EstimateMod.ReportY.Value < 0 ? 110f : EstimateMod.ReportY.Value;
            if (EstimateMod.ReportFolded)
                h = TitleH;
            Clamp(ref x, ref y, ReportW, h, sw, sh);
            Drag("report", new Rect(x, y, ReportW - TitleButtonsW, TitleH), ref x, ref y,
                 EstimateMod.ReportX, EstimateMod.ReportY);
            reportRect = new Rect(x, y, ReportW, h);

            GUI.DrawTexture(new Rect(x, y, ReportW, h), panelTex);
            GUI.DrawTexture(new Rect(x, y, ReportW, TitleH), titleTex);
            GUI.Label(new Rect(x + Pad, y, ReportW - Pad - TitleButtonsW, TitleH),
                "Estimate report · " + r.Title + (EstimateMod.ReportFolded ? " · " + Money(r.Total, r.AllExact) : ""), title);
            if (TitleButtons(x, y, ReportW, ref EstimateMod.ReportFolded))
            {
                // Closing clears the open report, which hides the panel from the next pass on.
                EstimateMod.OpenReport = null;
                return;
            }
            if (EstimateMod.ReportFolded)
                return;

            float cy = y + TitleH + Pad;
            float iw = ReportW - Pad * 2f;
            if (r.Reason.Length > 0)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), r.Reason, toastStyle);
                cy += LineH;
            }
            GUI.Label(new Rect(x + Pad, cy, iw, LineH), r.Subtitle, labelDim);
            // Moves down by TitleH rather than LineH, leaving a little space under the subtitle.
            cy += TitleH;

            if (r.Error != null)
            {
                GUI.Label(new Rect(x + Pad, cy, iw, 40f), r.Error, bad);
                cy += LineH;
            }
            else if (rows.Count == 0)
            {
                string why = r.Job != null ? "No found parts left to replace on this job."
                    : "No examined parts below the worn limit yet · examine parts or run the path test.";
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), why, labelDim);
                cy += LineH;
            }

            Event e = Event.current;
            // The wheel moves three rows per event, only while the pointer is over the report; the
            // event is used so the game behind does not scroll as well.
            if (e != null && e.type == EventType.ScrollWheel)
            {
                if (new Rect(x, y, ReportW, h).Contains(e.mousePosition))
                {
                    reportScroll += e.delta.y > 0f ? 3 : -3;
                    e.Use();
                }
            }
            reportScroll = Mathf.Clamp(reportScroll, 0, maxScroll);
            for (int i = 0; i < shown; i++)
            {
                int idx = i + reportScroll;
                if (idx >= rows.Count)
                    break;
                // Striping follows the visible position i, not the row index, so the stripes stay
                // fixed while scrolling.
                var (name, rightText, nameStyle, rightStyle) = rows[idx];
                if (i % 2 == 1)
                    GUI.DrawTexture(new Rect(x + Pad - 4f, cy, iw + 8f, LineH), rowTex);
                GUI.Label(new Rect(x + Pad, cy, iw - 90f, LineH), name, nameStyle);
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), rightText, rightStyle);
                cy += LineH;
            }
            if (maxScroll > 0)
            {
                // Example: scroll 9, 16 shown, 25 rows reads "rows 10–25 of 25".
                GUI.Label(new Rect(x + Pad, cy, iw, LineH),
                    $"rows {reportScroll + 1}–{reportScroll + shown} of {rows.Count} · mouse wheel to scroll", small);
                cy += LineH;
            }

            cy += 4f;
            GUI.DrawTexture(new Rect(x + Pad, cy, iw, 1f), titleTex);
            cy += 4f;

            int cost = r.Total;
            Row(x, ref cy, iw, "Parts total", Money(cost, r.AllExact), rightBold);
            Row(x, ref cy, iw, "Your cash", Money(r.Money), right);
            int left = r.Money - cost;
            if (left >= 0)
                Row(x, ref cy, iw, "Left after buying", Money(left), good);
            else
                Row(x, ref cy, iw, "You're short by", Money(-left), bad);

            if (r.Job != null)
            {
                int spent = SafeSpent(r.Job);
                int expected = r.ExpectedPay;
                Row(x, ref cy, iw, "Already spent on this job", Money(spent), right);
                if (expected > 0)
                {
                    // Same formula as the cart, with the report's total in place of the cart's
                    // total.
                    int profit = expected - spent - cost;
                    Row(x, ref cy, iw, "Profit if you buy these", Signed(profit), profit >= 0 ? good : bad);
                }
            }

            string unfound = r.Unpriced > 0 ? $"{r.Unpriced} part{(r.Unpriced == 1 ? "" : "s")} without a price (not in the total)" : "";
            if (r.ToFind > 0 && EstimateMod.ShowUnfoundCount.Value)
                unfound = (unfound.Length > 0 ? unfound + " · " : "") + $"{r.ToFind} job part{(r.ToFind == 1 ? "" : "s")} still to find";
            GUI.Label(new Rect(x + Pad, cy, iw, LineH), unfound, small);
            cy += LineH;

            cy += 6f;
            // The add button is enabled only when some group has lines.
            bool any = r.Groups.Any(g => g.Lines.Count > 0);
            if (mouse)
            {
                GUI.enabled = any;
                if (GUI.Button(new Rect(x + Pad, cy, iw * 0.62f, 30f), "Add all to estimate + shopping list", button))
                    EstimateMod.AddReportToEstimate(r);
                GUI.enabled = true;
                if (GUI.Button(new Rect(x + Pad + iw * 0.62f + 6f, cy, iw * 0.38f - 6f, 30f), "Refresh", button))
                    EstimateMod.ShowReport(r.Car ?? Game.CurrentCar(), r.Reason);
            }
            else
                GUI.Label(new Rect(x + Pad, cy + 5f, iw, LineH),
                    $"{EstimateMod.AddKey} add all to estimate + shopping list · {EstimateMod.ReportKey} close", labelDim);
            cy += 36f;
            // The toast appears here only when the cart is hidden, so it is not drawn twice.
            if (ToastActive && !EstimateMod.CartVisible())
                GUI.Label(new Rect(x + Pad, cy, iw, LineH), EstimateMod.Toast, toastStyle);
        }

        private void Row(float x, ref float cy, float iw, string left, string rightText, GUIStyle rightStyle)
        {
            // The left text is cut 110 units short of the right edge, which the right-aligned
            // value uses.
            GUI.Label(new Rect(x + Pad, cy, iw - 110f, LineH), left, label);
            GUI.Label(new Rect(x + Pad, cy, iw, LineH), rightText, rightStyle);
            cy += LineH;
        }

        private static void Clamp(ref float x, ref float y, float w, float h, float sw, float sh)
        {
            // Max(0, …) keeps the limits valid when a panel is larger than the screen; it is then
            // pinned at 0.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, sw - w));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, sh - h));
        }

        // Drag by the title bar; keeps the X button clickable.
        private void Drag(string which, Rect titleRect, ref float x, ref float y,
                          MelonPreferences_Entry<float> px, MelonPreferences_Entry<float> py)
        {
            // Each GUI event is handled separately: MouseDown starts a drag, MouseDrag moves the
            // panel and writes the preferences, and MouseUp ends the drag and saves to disk once.
            Event e = Event.current;
            if (e == null)
                return;
            // A drag never starts inside a TitleH-wide box at the right end of the drag rect.
            Rect closeBox = new Rect(titleRect.xMax - TitleH, titleRect.y, TitleH, TitleH);
            if (e.type == EventType.MouseDown && e.button == 0 && titleRect.Contains(e.mousePosition)
                && !closeBox.Contains(e.mousePosition))
            {
                dragging = which;
                // The offset keeps the grab point under the pointer, so the panel does not jump to
                // its corner.
                dragOffset = e.mousePosition - new Vector2(x, y);
                e.Use();
            }
            else if (dragging == which && e.type == EventType.MouseDrag)
            {
                x = e.mousePosition.x - dragOffset.x;
                y = e.mousePosition.y - dragOffset.y;
                px.Value = x;
                py.Value = y;
                e.Use();
            }
            else if (dragging == which && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp))
            {
                dragging = null;
                MelonPreferences.Save();
            }
        }

        private static Texture2D Solid(Color c)
        {
            // A single-pixel texture that DrawTexture stretches to any rect, so one colour needs
            // one texture.
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // HideAndDontSave keeps the texture through scene loads; it is not destroyed with the
            // scene.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private void Styles()
        {
            // Textures are checked one by one because a Unity object compares equal to null once
            // destroyed, and any missing one is rebuilt.
            if (panelTex == null)
                panelTex = Solid(new Color(0.11f, 0.12f, 0.14f, 0.95f));
            if (titleTex == null)
                titleTex = Solid(new Color(0.85f, 0.45f, 0.10f, 1f));
            if (rowTex == null)
                rowTex = Solid(new Color(1f, 1f, 1f, 0.04f));
            if (selTex == null)
                selTex = Solid(new Color(0.85f, 0.45f, 0.10f, 0.18f));
            if (label != null)
                return;

            Color cream = new Color(0.92f, 0.93f, 0.95f);
            Color dim = new Color(0.62f, 0.64f, 0.68f);

            // Every text style comes from this base: 14-point, left-aligned, clipped and not
            // wrapped, so long names are cut off at their rect.
            label = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = false };
            label.normal.textColor = cream;
            labelDim = new GUIStyle(label);
            labelDim.normal.textColor = dim;
            small = new GUIStyle(labelDim) { fontSize = 12 };
            section = new GUIStyle(label) { fontSize = 12, fontStyle = FontStyle.Bold };
            section.normal.textColor = new Color(1f, 0.7f, 0.35f);
            center = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };

            right = new GUIStyle(label) { alignment = TextAnchor.MiddleRight };
            rightDim = new GUIStyle(right);
            rightDim.normal.textColor = dim;
            // Totals and group headers: a step larger than the lines.
            rightBold = new GUIStyle(right) { fontStyle = FontStyle.Bold, fontSize = 15 };
            rightBold.normal.textColor = new Color(1f, 0.78f, 0.45f);
            rightBoldLeft = new GUIStyle(rightBold) { alignment = TextAnchor.MiddleLeft };
            good = new GUIStyle(right) { fontStyle = FontStyle.Bold };
            good.normal.textColor = new Color(0.45f, 0.85f, 0.50f);
            toastStyle = new GUIStyle(label) { fontStyle = FontStyle.Bold, fontSize = 13 };
            toastStyle.normal.textColor = new Color(0.45f, 0.85f, 0.50f);
            // The red style wraps, unlike the others, so longer messages drawn in a taller rect
            // can run onto more lines.
            bad = new GUIStyle(right) { fontStyle = FontStyle.Bold, wordWrap = true };
            bad.normal.textColor = new Color(1f, 0.45f, 0.40f);

            title = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip };
            title.normal.textColor = Color.white;
            // [-][+] resize, [_] fold, [X] close, in the titlebar.
            close = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            close.normal.textColor = Color.white;
            close.hover.textColor = new Color(0.1f, 0.1f, 0.1f);

            // Buttons copy the skin's button so they keep its background and change only the text
            // colour and size.
            button = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
            button.normal.textColor = new Color(1f, 0.8f, 0.5f);
            button.hover.textColor = Color.white;
            smallButton = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold };
            smallButton.padding.left = smallButton.padding.right = 2;
            smallButton.padding.top = smallButton.padding.bottom = 1;
            smallButton.normal.textColor = new Color(1f, 0.8f, 0.5f);
            smallButton.hover.textColor = Color.white;

            // Performance versions stand out in blue so they're easy to spot in the cart.
            perfButton = new GUIStyle(smallButton);
            perfButton.normal.textColor = new Color(0.45f, 0.8f, 1f);
            perfBig = new GUIStyle(button);
            perfBig.normal.textColor = new Color(0.45f, 0.8f, 1f);
            perfLabel = new GUIStyle(label);
            perfLabel.normal.textColor = new Color(0.55f, 0.85f, 1f);
        }
    }
}
