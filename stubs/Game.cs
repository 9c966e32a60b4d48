// Stand-in for the game's own types: the objects and calls the mod reads, filled from a garage
// file (JSON) by CMS.Data.World. One object of each singleton is kept and refilled by each load,
// as the mod caches what it found once. Methods the mod patches are real and never inlined.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using CMS.Containers;
using CMS.Data;
using CMS.UI;
using CMS.UI.Windows;
using UnhollowerBaseLib;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic;

public class GameScript : MonoBehaviour
{
    public CarLoader pointed, lastCar;
    public static GameScript Get() => World.Game;
    public CarLoader GetIOMouseOverCarLoader2() => pointed;
    public CarLoader GetLastCarLoader() => lastCar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndJob(Job job)
    {
        job.IsCompleted = true;
        World.Orders.Jobs.Remove(job);
        World.Orders.selectedJobs.Remove(job);
    }
}

public class CarLoader : MonoBehaviour
{
    public string carToLoad = "", carName = "", guid = "";
    public int orderConnection, place;
    public bool customerCar;
    public readonly List<PartScript> parts = new List<PartScript>();
    private Il2CppReferenceArray<PartScript> cache;

    public bool IsCarLoaded() => gameObject != null && carToLoad.Length > 0;
    public string GetName() => carName;
    public string GetGUID() => guid;
    /// <summary>Empty until CachePartScripts has run, as in the game.</summary>
    public Il2CppReferenceArray<PartScript> GetPartScriptCache() => cache;
    public void CachePartScripts() { cache = new Il2CppReferenceArray<PartScript>(parts.ToArray()); }

    public CarPart GetCarPart(string slot)
    {
        PartScript p = parts.FirstOrDefault(x => x.GetID() == slot);
        return p == null ? null : new CarPart { ID = slot, TunedID = p.GetTunedID() };
    }
}

public class CarLoaderPlaces : MonoBehaviour
{
    public Il2CppReferenceArray<CarLoader> carLoaders = new Il2CppReferenceArray<CarLoader>(new CarLoader[0]);
    public static CarLoaderPlaces Get() => World.Places;
    public int GetCarLoaderId(CarLoader car) => car.place;
    public int GetCarLoaderIndex(CarLoader car) => Array.IndexOf(carLoaders.ToArray(), car);
}

public class CarPart : UnhollowerBaseLib.Il2CppObjectBase
{
    public string ID = "", TunedID = "";
    public bool IsTuned(bool includeBody) => TunedID.Length > 0 && TunedID != ID;
    public string GetIDWithTuned() => IsTuned(false) ? TunedID : ID;
}

public class PartScript : MonoBehaviour
{
    public string id = "", tunedId = "";
    public float Condition = 1f;
    public bool IsExamined, IsUnmounted, blocked;
    public PartProperty partProperty;

    public string GetID() => id;
    public string GetTunedID() => tunedId;
    public bool IsTuned() => tunedId.Length > 0 && tunedId != id;
    public bool IsBlocked() => blocked;
}

public class PartProperty : UnhollowerBaseLib.Il2CppObjectBase
{
    public string LocalizedName = "", CarID = "", ShopGroup = "", ShopName = "";
    public int Price;
    public bool IsBody;
    public float TuningValue, BrakesValue;
}

public class StringPartPropertyDictionary : Il2List.Dictionary<string, PartProperty> { }

/// <summary>The part catalogue: names, list prices and which tuning parts fit a stock part.</summary>
public class GameInventory : UnhollowerBaseLib.Il2CppObjectBase
{
    public static GameInventory Instance => World.Catalogue;
    public bool PartPropertyListLoaded = true, TuningDataLoaded = true;
    public readonly StringPartPropertyDictionary partPropertyList = new StringPartPropertyDictionary();
    public readonly Dictionary<string, List<string>> tuningFor = new Dictionary<string, List<string>>();

    public PartProperty GetItemPropertyCached(string id) => partPropertyList.TryGetValue(id, out PartProperty p) ? p : null;
    public string GetItemLocalizeName(string id) => GetItemPropertyCached(id) is PartProperty p && !p.IsBody ? p.LocalizedName : id;
    public string GetBodyLocalizedName(string id) => GetItemPropertyCached(id) is PartProperty p && p.IsBody ? p.LocalizedName : id;
    public string GetLocalizedName(string id) => GetItemPropertyCached(id)?.LocalizedName ?? id;
    public bool IsTuning(string tuningId, string stockId, bool body) => tuningFor.TryGetValue(stockId, out var fits) && fits.Contains(tuningId);
}

public static class Helper
{
    public static int GetTirePrice(string id, int width, int profile, int size) => GameInventory.Instance.GetItemPropertyCached(id)?.Price ?? 0;
    public static int GetRimPrice(string id, int size, int et) => GameInventory.Instance.GetItemPropertyCached(id)?.Price ?? 0;
    public static int GetIndexFromCarLoaderName(string name) => int.Parse(name.Substring(name.LastIndexOf('_') + 1));
    public static bool BodyPartIsTuning(string id)
        => GameInventory.Instance.GetItemPropertyCached(id) is PartProperty p && p.IsBody && p.ShopName.IndexOf("tun", StringComparison.OrdinalIgnoreCase) >= 0;
}

public class Job : UnhollowerBaseLib.Il2CppObjectBase
{
    public int id, TotalPayout, TaskBonus, JobBonus, MoneySpent;
    public bool IsCompleted;
    public Il2CppReferenceArray<JobTask> jobTasks;
}

public class JobTask : UnhollowerBaseLib.Il2CppObjectBase
{
    public string type = "";
    public Il2List.List<JobPart> Parts = new Il2List.List<JobPart>();
}

public class JobPart : UnhollowerBaseLib.Il2CppObjectBase
{
    public string ID = "";
    public bool Found, Done;
}

public class OrderGenerator : MonoBehaviour
{
    public Il2List.List<Job> selectedJobs = new Il2List.List<Job>(), Jobs = new Il2List.List<Job>();

    /// <summary>The job of the customer car parked at that place.</summary>
    public Job GetJobForCarLoader(int place)
    {
        CarLoader car = World.Cars.FirstOrDefault(c => c.place == place && c.customerCar);
        return car == null ? null : Jobs.Concat(selectedJobs).FirstOrDefault(j => j.id == car.orderConnection);
    }
}

public class GroupItem : UnhollowerBaseLib.Il2CppObjectBase
{
    public string ID = "", name = "";
    public int UID;
    public string GetLocalizedName() => name;
}

public class EngineStandLogic : MonoBehaviour
{
    public GameObject engineGameObject;
    public GroupItem group;
    public bool EngineStandIsEmpty() => group == null;
    public GroupItem GetGroupOnEngineStand() => group;
}

public class Item : UnhollowerBaseLib.Il2CppObjectBase
{
    private static long nextUid;
    public string ID;
    public long UID;
    public float Condition = 1f;
    public int Quality;
    public Item(string id) { ID = id; }
    public void MakeNewUID() { UID = ++nextUid; }
}

public class Inventory : MonoBehaviour
{
    public readonly Il2List.List<Item> items = new Il2List.List<Item>();
    public Il2List.List<Item> GetItems() => items;
    public void Add(Item item, bool showPopup) { items.Add(item); }
}

public static class GlobalData
{
    public static int PlayerMoney { get; private set; }
    public static void SetPlayerMoney(int money) { PlayerMoney = money; }
}

/// <summary>The game's cursor. Its UI image is hidden in the shop, leaving the cursor textures.</summary>
public class Cursor3D : MonoBehaviour
{
    public UnityEngine.UI.Image cursorImage = new UnityEngine.UI.Image { enabled = false };
    public Texture2D UICursor = new Texture2D(32, 32) { name = "cursor" }, NormalCursor;
    public static Cursor3D Get() => World.Cursor;
}

/// <summary>The game's input reads: each is true (or 1) while its key is held.</summary>
public class InputManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool GameplayInteract() => Input.GetKey(KeyCode.E);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GameplayMoveVertical() => Input.GetKey(KeyCode.W) ? 1f : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool PieMenuOpen() => Input.GetKey(KeyCode.Tab);
}

/// <summary>Exists while the test track scene is loaded.</summary>
public class TrackManager : MonoBehaviour
{
    public static TrackManager Instance;
}

public class TestTrackManager : MonoBehaviour
{
    private bool complete;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DoneTest() { complete = true; }
    public bool TestIsComplete() => complete;
}

public class PathTestManager : MonoBehaviour
{
    public CarLoader connected;
    public static PathTestManager Get() => World.PathTest;
    public CarLoader GetConnectedCarLoader() => connected;
}

namespace CMS.UI
{
    public enum WindowID { Garage, ShopMenu, ShoppingList, ShopList, ShopBuy, PathTest }

    public class WindowManager : MonoBehaviour
    {
        public readonly HashSet<WindowID> open = new HashSet<WindowID>();
        public readonly Dictionary<WindowID, CMS.UI.Windows.Base.Window> windows = new Dictionary<WindowID, CMS.UI.Windows.Base.Window>();
        public static WindowManager Instance => World.Windows;
        public bool IsWindowActive(WindowID id) => open.Contains(id);
        public CMS.UI.Windows.Base.Window GetWindowByID(WindowID id) => windows.TryGetValue(id, out var w) ? w : null;
    }
}

namespace CMS.UI.Helpers
{
    public static class ItemHelper
    {
        /// <summary>A body part's id without its car's id in front.</summary>
        public static string GetPartNameWithoutCarName(string id)
        {
            string car = GameInventory.Instance.GetItemPropertyCached(id)?.CarID ?? "";
            return car.Length > 0 && id.StartsWith(car, StringComparison.Ordinal) ? id.Substring(car.Length).TrimStart('-', '_') : id;
        }
    }
}

namespace CMS.UI.Windows.Base
{
    public class Window : MonoBehaviour { }
}

namespace CMS.Containers
{
    public enum SpecialGroup { None, Tire, Rim }

    public class ShopListItemDataEx : UnhollowerBaseLib.Il2CppObjectBase
    {
        public bool Tire, Rim, LicensePlate;
        public int Width, Profile, Size, ET;
        public string LicensePlateName = "";
        public void Reset() { Tire = Rim = LicensePlate = false; Width = Profile = Size = ET = 0; LicensePlateName = ""; }
    }

    public class ShopListItemData : UnhollowerBaseLib.Il2CppObjectBase
    {
        public string ID = "";
        public int Amount = 1;
        public ShopListItemDataEx AdditionalData;
    }
}

namespace CMS.UI.Windows
{
    public class ShopListWindow : CMS.UI.Windows.Base.Window
    {
        public readonly Il2List.List<ShopListItemData> items = new Il2List.List<ShopListItemData>();

        private ShopListItemData Find(string id, ShopListItemDataEx ex)
        {
            ShopListItemDataEx a = ex ?? new ShopListItemDataEx();
            return items.FirstOrDefault(it =>
            {
                ShopListItemDataEx b = it.AdditionalData ?? new ShopListItemDataEx();
                return it.ID == id && a.Tire == b.Tire && a.Rim == b.Rim && a.LicensePlate == b.LicensePlate && a.Width == b.Width
                    && a.Profile == b.Profile && a.Size == b.Size && a.ET == b.ET && a.LicensePlateName == b.LicensePlateName;
            });
        }

        /// <summary>One more of the item: a new line, or one more on the line that has it.</summary>
        public void AddToShopList(string id, string name, ShopListItemDataEx ex)
        {
            ShopListItemData have = Find(id, ex);
            if (have != null) have.Amount++;
            else items.Add(new ShopListItemData { ID = id, Amount = 1, AdditionalData = ex });
        }

        public void RemoveFromShopList(string id, ShopListItemDataEx ex, bool all)
        {
            ShopListItemData have = Find(id, ex);
            if (have == null) return;
            if (all || --have.Amount <= 0) items.Remove(have);
        }
    }

    public class ShopBuyWindow : CMS.UI.Windows.Base.Window
    {
        public string itemID = "";
        public int currentAmount = 1, currentWidth, currentProfile, currentSize, currentET, currentDiscount;
        public SpecialGroup specialGroup;
        public float currentPrice;

        /// <summary>The screen shows its figures; the host has set them (currentPrice: the total for the amount).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePrice() { }
    }

    public enum PathTestDescType { Start, Running, Result }

    public class PathTestWindow : CMS.UI.Windows.Base.Window
    {
        public PathTestDescType shown;
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateCommand(PathTestDescType descType) { shown = descType; }
    }
}

namespace CMS.Data
{
    /// <summary>The stand-in's world: every game object the mod reads, filled from a garage file.</summary>
    public static class World
    {
        public static readonly GameScript Game = new GameScript();
        public static readonly CarLoaderPlaces Places = new CarLoaderPlaces();
        public static readonly OrderGenerator Orders = new OrderGenerator();
        public static readonly EngineStandLogic Stand = new EngineStandLogic();
        public static readonly GameInventory Catalogue = new GameInventory();
        public static readonly WindowManager Windows = new WindowManager();
        public static readonly ShopListWindow ShopList = new ShopListWindow();
        public static readonly ShopBuyWindow ShopBuy = new ShopBuyWindow();
        public static readonly PathTestWindow PathTestWindow = new PathTestWindow();
        public static readonly PathTestManager PathTest = new PathTestManager();
        public static readonly TestTrackManager TestTrack = new TestTrackManager();
        public static readonly Cursor3D Cursor = new Cursor3D();
        public static readonly InputManager Input = new InputManager();
        public static readonly List<Inventory> Inventories = new List<Inventory>();
        public static List<CarLoader> Cars = new List<CarLoader>();

        static World()
        {
            Windows.windows[WindowID.ShopList] = ShopList; Windows.windows[WindowID.ShopBuy] = ShopBuy; Windows.windows[WindowID.PathTest] = PathTestWindow;
            UnityEngine.EventSystems.EventSystem.current = new UnityEngine.EventSystems.EventSystem();
            UnityEngine.EventSystems.EventSystem.current.gameObject.components.Add(new UnityEngine.EventSystems.BaseInputModule());
        }

        public static void Load(string path) => LoadJson(File.ReadAllText(path));

        public static void LoadJson(string json)
        {
            JsonNode root = JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            GlobalData.SetPlayerMoney(I(root, "money"));

            Catalogue.partPropertyList.Clear(); Catalogue.tuningFor.Clear();
            foreach (JsonNode p in Arr(root, "catalogue"))
                Catalogue.partPropertyList[S(p, "id")] = new PartProperty { LocalizedName = S(p, "name"), Price = I(p, "price"),
                    ShopName = S(p, "shop"), ShopGroup = S(p, "group"), IsBody = B(p, "body"), CarID = S(p, "car"),
                    TuningValue = F(p, "tuning"), BrakesValue = F(p, "brakes") };
            foreach (var kv in root["tuningFor"]?.AsObject() ?? new JsonObject())
                Catalogue.tuningFor[kv.Key] = kv.Value.AsArray().Select(x => (string)x).ToList();

            foreach (CarLoader old in Cars) UnityEngine.Object.Destroy(old);
            Cars = Arr(root, "cars").Select(c =>
            {
                var car = new CarLoader { carName = S(c, "name"), carToLoad = S(c, "carId"), customerCar = B(c, "customer"),
                    orderConnection = I(c, "order"), place = I(c, "place") };
                car.guid = S(c, "guid").Length > 0 ? S(c, "guid") : car.carToLoad + "@" + car.place;
                car.gameObject.name = "CarLoader_" + car.place;
                car.parts.AddRange(Arr(c, "parts").Select(Part));
                return car;
            }).ToList();
            Places.carLoaders = new Il2CppReferenceArray<CarLoader>(Cars.ToArray());

            Orders.Jobs.Clear(); Orders.selectedJobs.Clear();
            foreach (JsonNode j in Arr(root, "jobs"))
                Orders.Jobs.Add(new Job { id = I(j, "id"), TotalPayout = I(j, "payout"), TaskBonus = I(j, "taskBonus"),
                    JobBonus = I(j, "jobBonus"), MoneySpent = I(j, "spent"), IsCompleted = B(j, "completed"),
                    jobTasks = new Il2CppReferenceArray<JobTask>(Arr(j, "tasks").Select(t =>
                    {
                        var task = new JobTask { type = S(t, "type") };
                        task.Parts.AddRange(Arr(t, "parts").Select(p => new JobPart { ID = S(p, "id"), Found = B(p, "found"), Done = B(p, "done") }));
                        return task;
                    }).ToArray()) });

            List<JsonNode> invs = Arr(root, "inventories").ToList();
            while (Inventories.Count > invs.Count) { UnityEngine.Object.Destroy(Inventories[Inventories.Count - 1]); Inventories.RemoveAt(Inventories.Count - 1); }
            while (Inventories.Count < invs.Count) Inventories.Add(new Inventory());
            for (int i = 0; i < invs.Count; i++)
            {
                Inventories[i].gameObject.name = S(invs[i], "name");
                Inventories[i].items.Clear();
                Inventories[i].items.AddRange(Arr(invs[i], "items").Select(x => new Item(S(x, "id")) { Condition = F(x, "condition", 1f), Quality = I(x, "quality") }));
            }

            ShopList.items.Clear();
            foreach (JsonNode s in Arr(root, "shoppingList"))
            {
                var ex = new ShopListItemDataEx();
                int[] tire = Arr(s, "tire").Select(x => (int)x).ToArray(), rim = Arr(s, "rim").Select(x => (int)x).ToArray();
                if (tire.Length == 3) { ex.Tire = true; ex.Width = tire[0]; ex.Profile = tire[1]; ex.Size = tire[2]; }
                else if (rim.Length == 2) { ex.Rim = true; ex.Size = rim[0]; ex.ET = rim[1]; }
                else if (S(s, "plate").Length > 0) { ex.LicensePlate = true; ex.LicensePlateName = S(s, "plate"); }
                ShopList.items.Add(new ShopListItemData { ID = S(s, "id"), Amount = I(s, "amount", 1), AdditionalData = ex });
            }

            JsonNode e = root["engineStand"];
            if (Stand.engineGameObject != null) UnityEngine.Object.Destroy(Stand.engineGameObject);
            Stand.group = e == null ? null : new GroupItem { ID = S(e, "group"), UID = I(e, "uid"), name = S(e, "name") };
            Stand.engineGameObject = e == null ? null : new GameObject(S(e, "name"));
            foreach (JsonNode p in Arr(e, "parts")) Stand.engineGameObject.AddChild(Part(p).gameObject);

            Game.pointed = CarAt(I(root, "pointed")); Game.lastCar = CarAt(I(root, "lastCar"));
            Windows.open.Clear();
            TrackManager.Instance = null;
        }

        /// <summary>Car N of the garage file, counting from 1; null for 0 or none.</summary>
        public static CarLoader CarAt(int n) => n >= 1 && n <= Cars.Count ? Cars[n - 1] : null;

        private static PartScript Part(JsonNode p)
        {
            var ps = new PartScript { id = S(p, "id"), tunedId = S(p, "tuned"), Condition = F(p, "condition", 1f), IsExamined = B(p, "examined"),
                IsUnmounted = B(p, "unmounted"), blocked = B(p, "blocked") };
            ps.partProperty = Catalogue.GetItemPropertyCached(ps.id);
            ps.gameObject.activeSelf = !B(p, "hidden");
            return ps;
        }

        private static IEnumerable<JsonNode> Arr(JsonNode n, string key) => n?[key] is JsonArray a ? a : Enumerable.Empty<JsonNode>();
        private static string S(JsonNode n, string key) => n[key] is JsonNode v ? (string)v : "";
        private static int I(JsonNode n, string key, int dflt = 0) => n[key] is JsonNode v ? (int)v : dflt;
        private static float F(JsonNode n, string key, float dflt = 0f) => n[key] is JsonNode v ? (float)v : dflt;
        private static bool B(JsonNode n, string key) => n[key] is JsonNode v && (bool)v;
    }
}
