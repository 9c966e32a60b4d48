using System;
using System.Collections.Generic;
using System.Linq;
using UnhollowerBaseLib;
using UnityEngine;

namespace PartsEstimate
{
    /// <summary>
    /// Pays for an estimate's parts straight from the panel. Each priced part goes
    /// into the inventory as a new item. The money is taken at the unit price times
    /// the amount, and the bought amount comes off the open shop list.
    /// </summary>
    internal static class Buyer
    {
        private static Inventory inventory;
        private static int? newQuality;
        private static bool qualityChecked;

        private static Inventory Inv()
        {
            // A cached inventory whose game object is gone is dropped and searched for again.
            if (inventory != null)
            {
                try { if (inventory.gameObject != null) return inventory; } catch { }
                inventory = null;
            }
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType(
                    UnhollowerRuntimeLib.Il2CppType.Of<Inventory>());
                var names = new List<string>();
                Inventory pick = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Inventory inv = all[i]?.TryCast<Inventory>();
                    if (inv == null) continue;
                    string n = inv.gameObject.name;
                    names.Add(n);
                    // The first inventory is taken, then replaced only while the pick's name has
                    // "ware" and the new one's doesn't. Among several without "ware", the first
                    // stays.
                    if (pick == null || pick.gameObject.name.IndexOf("ware", StringComparison.OrdinalIgnoreCase) >= 0
                        && n.IndexOf("ware", StringComparison.OrdinalIgnoreCase) < 0) pick = inv;
                }
                EstimateMod.Log.Msg("Inventories found: " + string.Join(", ", names) + "; using " + pick?.gameObject.name);
                inventory = pick;
            }
            catch (Exception e) { EstimateMod.Log.Warning("Couldn't find the inventory: " + e.Message); }
            return inventory;
        }

        /// <summary>Once per session: the quality that brand-new parts in the inventory
        /// have most often, so that bought parts get the same one.</summary>
        private static void CheckQuality(Inventory inv)
        {
            if (qualityChecked) return;
            // Set before reading, so a failure is not retried; newQuality then stays null and
            // bought items keep their default quality.
            qualityChecked = true;
            try
            {
                var q = new Dictionary<int, int>();
                var items = inv.GetItems();
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.Condition < 0.999f) continue; // only brand-new parts count
                    q.TryGetValue(it.Quality, out int c); q[it.Quality] = c + 1;
                }
                if (q.Count > 0)
                    newQuality = q.OrderByDescending(kv => kv.Value).First().Key;
                EstimateMod.Log.Msg("New parts in inventory by quality: "
                    + (q.Count == 0 ? "none" : string.Join(", ", q.Select(kv => $"q{kv.Key}×{kv.Value}"))));
            }
            catch (Exception e) { EstimateMod.Log.Warning("Couldn't read part quality: " + e.Message); }
        }

        /// <summary>(parts that can be bought, their total price, parts skipped) without
        /// spending anything. Sized parts and parts without a price are skipped.</summary>
        internal static (int have, int total, int blocked) Preview(Estimate e)
        {
            int have = 0, total = 0, blocked = 0;
            if (e == null) return (0, 0, 0);
            foreach (var it in e.ToBuy)
            {
                // Sized parts count as unpriced. E.g. unit 120 × Qty 3 adds 360 to the total and 3
                // to have.
                int unit = it.Sized ? 0 : Pricing.Unit(it).Unit;
                if (unit <= 0) { blocked += it.Qty; continue; }
                have += it.Qty; total += unit * it.Qty;
            }
            return (have, total, blocked);
        }

        /// <summary>Buy everything on the target's estimate, from the panel's buttons.</summary>
        internal static void BuyAll(Target t)
        {
            Estimate e = Estimates.Find(t.Key);
            if (e == null) { EstimateMod.SetToast("Nothing on this estimate can be bought from here"); return; }
            Buy(e, t.Label, persist: true);
        }

        /// <summary>Buys every priced part of the estimate into the inventory and takes the
        /// bought parts off the estimate. Returns how many parts actually landed in the inventory.</summary>
        internal static int Buy(Estimate e, string label, bool persist)
        {
            var (have, total, blocked) = Preview(e);
            if (have == 0) { EstimateMod.SetToast("Nothing here can be bought from here"); return 0; }
            int cash = Game.Money();
            // The whole total is checked before any item is made. Money is read again at each
            // charge below.
            if (total > cash)
            { EstimateMod.SetToast("Not enough cash: short by " + Ui.Money(total - cash)); return 0; }

            Inventory inv = Inv();
            if (inv == null)
            { EstimateMod.SetToast("Couldn't reach your inventory"); return 0; }
            CheckQuality(inv);

            // When the shop list is open, the bought amounts come off it too.
            var shop = Game.ShopList();
            // With no open shop list the amounts are empty, so left is 0 and the shop is never
            // touched.
            var amounts = shop != null ? Game.ShopListAmounts(shop)
                                       : new Dictionary<string, int>();
            int boughtCount = 0, boughtPrice = 0;
            string stopped = null;

            // A copy, because fully bought lines are removed from ToBuy inside the loop.
            foreach (var it in e.ToBuy.ToList())
            {
                if (it.Sized) continue;
                int unit = Pricing.Unit(it).Unit;
                if (unit <= 0) continue;
                int made = 0;
                try
                {
                    // Each part is a new item at full condition, with the quality
                    // that new parts in the inventory have.
                    for (int i = 0; i < it.Qty; i++)
                    {
                        Item item = new Item(it.Id);
                        // A failed new UID doesn't stop the item being added.
                        try { item.MakeNewUID(); } catch { }
                        item.Condition = 1f;
                        if (newQuality != null) item.Quality = newQuality.Value;
                        inv.Add(item, false);
                        made++;
                    }
                }
                catch (Exception ex)
                {
                    stopped = it.Name();
                    EstimateMod.Log.Warning($"Buying {it.Id} failed after {made}: {ex.Message}");
                }
                // A failure before any item was made stops the whole buy. A line that made nothing
                // without failing is just skipped.
                if (made == 0) { if (stopped != null) break; continue; }

                // Only the items that landed are charged. E.g. 2 of 3 made at 50 takes 100.
                GlobalData.SetPlayerMoney(Game.Money() - unit * made);
                boughtPrice += unit * made; boughtCount += made;
                amounts.TryGetValue(it.Key, out int left);
                // One shop-list entry is removed per bought unit, up to what the list held, and
                // removal stops at its first failure.
                for (int i = 0; i < Math.Min(made, left); i++)
                {
                    try { shop.RemoveFromShopList(it.Id, it.ToEx(), false); }
                    catch { break; }
                }
                // Keeps the count current, so a later line with the same key removes only what is
                // left.
                amounts[it.Key] = Math.Max(0, left - made);
                it.Qty -= made;
                // A partly bought line stays, with the remaining amount.
                if (it.Qty <= 0) e.ToBuy.Remove(it);
                EstimateMod.Log.Msg($"Bought {made}× {it.Id} at {unit} for {label}");
                // After a failure mid-line, the items already made are charged and logged, then
                // buying stops.
                if (stopped != null) break;
            }

            // Callers with a temporary estimate pass false, so it is never written to disk.
            if (persist) Estimates.Save();
            string msg = "Bought " + Ui.Plural(boughtCount, "part") + " for " + Ui.Money(boughtPrice)
                       + " · in your inventory";
            if (stopped != null) msg += " · stopped at " + stopped;
            else if (blocked > 0)
                msg += $" · {blocked} skipped (tires, rims or no price: buy in the shop)";
            EstimateMod.SetToast(msg);
            EstimateMod.Log.Msg($"Buy all for {label}: {boughtCount} parts, {boughtPrice} spent, {blocked} skipped"
                + (stopped != null ? ", failed at " + stopped : ""));
            EstimateMod.RefreshSoon();
            return boughtCount;
        }
    }

    /// <summary>
    /// Draws the game's own cursor (Cursor3D's cursor image) inside the panels' IMGUI
    /// pass, so it is painted after the panels' controls and shows on top of them.
    /// When the image can't be used, the cursor texture is drawn at the mouse instead.
    /// </summary>
    internal static class GameCursor
    {
        private static Cursor3D c3d;
        private static bool logged;
        internal static void Draw()
        {
            var ev = Event.current;
            // Drawing in other event passes would have no effect or repeat the texture.
            if (ev == null || ev.type != EventType.Repaint) return; // only draw in the repaint pass
            try
            {
                if (c3d == null) c3d = Cursor3D.Get();
                if (c3d == null) return;
                // Draw in screen space, whatever matrix the panel has set.
                var prevM = GUI.matrix; var prevC = GUI.color;
                // The panel's matrix and color are restored in the finally block, even on an early
                // return.
                GUI.matrix = Matrix4x4.identity;
                try
                {
                    var img = c3d.cursorImage;
                    var spr = img != null ? img.sprite : null;
                    var tex = spr != null ? spr.texture : null;
                    if (img == null || !img.isActiveAndEnabled || tex == null)
                    {
                        var cursorTex = c3d.UICursor ?? c3d.NormalCursor; // fallback: the cursor texture at the mouse
                        if (cursorTex == null) return;
                        var mouse = Input.mousePosition; // screen, bottom-left zero
                        // Mouse y counts from the bottom and GUI y from the top: with height 1080,
                        // mouse y 1000 draws at 80.
                        GUI.DrawTexture(new Rect(mouse.x, Screen.height - mouse.y, cursorTex.width, cursorTex.height), cursorTex);
                        if (!logged) { logged = true; EstimateMod.Log.Msg($"Drawing the game cursor over the panels (fallback {cursorTex.name})"); }
                        return;
                    }
                    var corners = new Il2CppStructArray<Vector3>(4);
                    img.rectTransform.GetWorldCorners(corners);
                    var canvas = img.canvas;
                    // WorldToScreenPoint needs a null camera for overlay canvases.
                    var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null; // null: overlay
                    // GetWorldCorners gives bottom-left first, then clockwise, so index 2 is
                    // top-right.
                    var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                    var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                    // The image's screen rect, with the top-left origin GUI uses.
                    var r = new Rect(bl.x, Screen.height - tr.y, tr.x - bl.x, tr.y - bl.y);
                    // Only the sprite's part of the texture, in normalized coordinates.
                    var texRect = spr.textureRect;
                    // E.g. a sprite at x 64 in a 256-wide texture starts at u 0.25.
                    var uv = new Rect(texRect.x / tex.width, texRect.y / tex.height,
                                      texRect.width / tex.width, texRect.height / tex.height);
                    GUI.color = img.color; // the image's own tint
                    GUI.DrawTextureWithTexCoords(r, tex, uv, true);
                    if (!logged) { logged = true; EstimateMod.Log.Msg($"Drawing the game cursor over the panels ({tex.name}, {r.width:0}x{r.height:0})"); }
                }
                finally { GUI.matrix = prevM; GUI.color = prevC; }
            }
            catch (Exception e)
            {
                // Logged once, so a failure every frame doesn't flood the log.
                if (!logged) { logged = true; EstimateMod.Log.Warning("Couldn't draw the cursor over the panels: " + e.Message); }
            }
        }
    }

    /// <summary>
    /// The panels' click shield: the EventSystem's enabled input modules are switched
    /// off while a panel is up, so a click on the panel doesn't also reach the game UI
    /// behind it. IMGUI still gets the click. The same modules are switched back on.
    /// </summary>
    internal static class ClickShield
    {
        private static readonly List<UnityEngine.EventSystems.BaseInputModule> Paused
            = new List<UnityEngine.EventSystems.BaseInputModule>();
        private static bool loggedFail;

        internal static void Set(bool block)
        {
            try
            {
                // Only the first blocking call pauses modules; only enabled ones are recorded, so
                // modules turned off elsewhere stay off.
                if (block && Paused.Count == 0)
                {
                    var es = UnityEngine.EventSystems.EventSystem.current; // null outside game scenes
                    if (es == null) return;
                    var mods = es.GetComponents<UnityEngine.EventSystems.BaseInputModule>();
                    for (int i = 0; i < mods.Length; i++)
                        if (mods[i] != null && mods[i].enabled) { mods[i].enabled = false; Paused.Add(mods[i]); }
                }
                else if (!block && Paused.Count > 0)
                {
                    foreach (var m in Paused) { try { if (m != null) m.enabled = true; } catch { } }
                    Paused.Clear();
                }
            }
            catch (Exception e)
            {
                if (!loggedFail) { loggedFail = true; EstimateMod.Log.Warning("Click shield unavailable: " + e.Message); }
                // After a failure the list is emptied, so modules already switched off here are
                // not switched back on by this class.
                Paused.Clear();
            }
        }
    }
}
