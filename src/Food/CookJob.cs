/*
 * Runs one villager's cooking or, with the alchemist flag, its brewing. Each idle Think surveys
 * the stations, cauldrons, fermenters, chests and pantries inside the village radius, reads the
 * pantry orders and picks a single step. Steer then walks the villager to that step's object and
 * calls Do once it has stood there a moment. Steer has nothing to do until Think has begun a step,
 * and Cancel or the end of Do returns the job to idle. Claims live in a dictionary shared by all
 * instances, so cooks skip each other's objects, and spots that failed are avoided for two
 * minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Food;

// Cooking. Roasting and baking at the village cooking stations and ovens,
// brewing at the village cauldrons, filling and tapping fermenters, keeping the
// ovens fuelled, fetching ingredients from the chests and pantries and putting
// the food away again.
internal class CookJob : IVillagerJob
{
    /// <summary>
    /// The villager this job drives; its transform, pack, ZDO, skills and mover are all read
    /// through it.
    /// </summary>
    private readonly VillagerBody _body;

    /// <summary>
    /// What the current step does at its object; None means idle, and every other value makes
    /// Active true.
    /// </summary>
    private enum Step { None, Collect, Store, Take, Roast, Stir, Fuel, Ferment, Tap }
    private Step _step = Step.None;
    /// <summary>
    /// Prefab the current step puts in or picks up: the raw input for Roast and Ferment, the fuel
    /// for Fuel, and the tapped product for Tap.
    /// </summary>
    private string _item = "";
    /// <summary>
    /// Approach point from TenderJob.ApproachPoint, fixed when the step begins; Steer walks toward
    /// it until the villager is within reach of the object itself.
    /// </summary>
    private Vector3 _target;
    /// <summary>
    /// The object the step works on. Its position keys claims and avoided spots, and Steer cancels
    /// the step once it is destroyed.
    /// </summary>
    private GameObject _object;
    private CookingStation _station;
    private CraftingStation _cauldron;
    private Fermenter _fermenter;
    private Container _chest;
    private bool _toPantry;
    /// <summary>
    /// Prefab to count to move out of _chest in a Take step, already capped by what that chest held
    /// when the step began.
    /// </summary>
    private Dictionary<string, int> _toTake = new Dictionary<string, int>();
    private Cooking.Dish _dish;
    private int _amount;
    /// <summary>
    /// Cook time of the batch a Fuel step is feeding, kept so Do can work the fuel need out again
    /// at the oven.
    /// </summary>
    private float _bake;
    /// <summary>
    /// Time the villager came within reach, or -1 before it has; Steer waits 0.8 s after this
    /// before each try of Do.
    /// </summary>
    private float _arrivedAt = -1f;
    /// <summary>
    /// Time stirring began at the cauldron, or -1 before the first Stir call.
    /// </summary>
    private float _stirFrom = -1f;
    /// <summary>
    /// Time the fermenter was tapped, or -1 before RPC_Tap has been sent.
    /// </summary>
    private float _tapAt = -1f;
    /// <summary>
    /// Set once a tap has been reported to the pantry, so a Tap step that retries does not report
    /// the same batch twice.
    /// </summary>
    private bool _counted;
    /// <summary>
    /// Retries of the current step, reset by Begin; ownership waits give up on the fourth try, the
    /// fermenter pick-up on the fifth.
    /// </summary>
    private int _tries;
    private float _stepStarted;
    /// <summary>
    /// The longest a step may run before Think cancels it, and also how long a claim keeps other
    /// cooks off an object.
    /// </summary>
    private const float StepTimeout = 45f;
    /// <summary>
    /// Base seconds of stirring at a cauldron, before the skill factor is applied.
    /// </summary>
    private const float StirTime = 3f;

    /// <summary>
    /// What the job is doing, or the reason it is waiting, as a short phrase.
    /// </summary>
    public string Status { get; private set; } = "";
    public bool Active => _step != Step.None;
    public Vector3 Target => _target;
    /// <summary>
    /// Prefix of the debug lines, so cooks and alchemists can be told apart in the log.
    /// </summary>
    private string Tag => _alchemist ? "[alchemist]" : "[cook]";
    /// <summary>
    /// Set for an alchemist. Only orders that Cooking.ForAlchemist marks are taken, ready cooking
    /// stations are not emptied, the oven-keeping pass is skipped, ripe fermenters are tapped
    /// instead, and Alchemy is the skill used and raised.
    /// </summary>
    private readonly bool _alchemist;

    // Food the villager took or made itself, kept on the villager, so that only
    // food of its own counts as carried for the cooking.
    public const string KeyMine = "txcv_cmine";
    /// <summary>
    /// Spot key to the time something failed there; Avoided keeps such a spot out of every choice
    /// for 120 s.
    /// </summary>
    private readonly Dictionary<string, float> _avoid = new Dictionary<string, float>();
    /// <summary>
    /// Prefab to how many of it in the pack are the villager's own. Each idle Think trims it to the
    /// pack's real count.
    /// </summary>
    private readonly Dictionary<string, int> _mine = new Dictionary<string, int>();

    /// <summary>
    /// The trade chosen here lasts for the life of the job.
    /// </summary>
    public CookJob(VillagerBody body, bool alchemist = false)
    {
        _body = body;
        _alchemist = alchemist;
        // The saved tally is a comma-joined list of prefab:count. A missing ZDO or key gives an
        // empty string, whose single empty entry is skipped.
        var saved = body.Zdo?.GetString(KeyMine, "") ?? "";
        foreach (var kv in saved.Split(','))
        {
            // The last colon splits name from count, so "X:3" gives X with 3. Entries with no
            // colon, a leading colon, an unreadable count or a count of zero or less are dropped.
            var at = kv.LastIndexOf(':');
            if (at > 0 && int.TryParse(kv.Substring(at + 1), out var has) && has > 0)
            {
                _mine[kv.Substring(0, at)] = has;
            }
        }
    }

    private Inventory Pack => _body.Pack != null ? _body.Pack.GetInventory() : null;

    /// <summary>
    /// Ends the current step and returns the job to idle. A non-empty reason is logged, and a step
    /// that timed out or got stuck marks the object's spot, or the target if the object is gone, as
    /// avoided. Every step field is reset, while Status and the survey caches are kept.
    /// </summary>
    public void Cancel(string why = "")
    {
        if (_step != Step.None && why.Length > 0)
        {
            VillagePlugin.Debug($"{Tag} {_body.VillagerName}: stopped {_step} ({why}).");
            if (why == "took too long" || why == "stuck")
            {
                _avoid[Key(_object != null ? _object.transform.position : _target)] = Time.time;
            }
        }

        _step = Step.None;
        _object = null;
        _station = null;
        _cauldron = null;
        _fermenter = null;
        _chest = null;
        _dish = null;
        _toTake.Clear();
        _tries = 0;
        _arrivedAt = -1f;
        _stirFrom = -1f;
        _tapAt = -1f;
        _counted = false;
    }

    /// <summary>
    /// Starts a step at an object. It resets the per-step timers and retry count, works out where
    /// to walk to, and claims the object with the current time so other cooks pass it over.
    /// </summary>
    private void Begin(Step step, GameObject obj, string status)
    {
        _step = step;
        _object = obj;
        _stepStarted = Time.time;
        _arrivedAt = -1f;
        _stirFrom = -1f;
        _tapAt = -1f;
        _tries = 0;
        _counted = false;
        _target = TenderJob.ApproachPoint(obj, _body.transform.position);
        if (obj != null)
        {
            // The claim overwrites any older one on the same object.
            Claims[obj] = new KeyValuePair<CookJob, float>(this, Time.time);
        }

        Status = status;
        VillagePlugin.Debug($"{Tag} {_body.VillagerName}: {status}.");
    }

    // Whether another villager minds the object, and not for longer than a step
    // lasts, so a worker that came to grief cannot keep a whole village's
    // cooking out of reach.
    private bool ClaimedByOther(GameObject go)
    {
        // A claim only blocks while its holder is still busy with that very object; a claim by
        // this job never blocks it.
        return go != null && Claims.TryGetValue(go, out var claim)
            && !ReferenceEquals(claim.Key, this) && claim.Key.Active && claim.Key._object == go
            && Time.time - claim.Value < StepTimeout;
    }

    // A spot to remember, rounded to a quarter of a metre.
    private static string Key(Vector3 p) => $"{Mathf.RoundToInt(p.x * 4f)}:{Mathf.RoundToInt(p.z * 4f)}";

    /// <summary>
    /// A spot stays avoided for 120 s after it was marked. The key ignores height, so points at
    /// (1.3, y, -0.6) and (1.2, y, -0.55) both round to 5 and -2 and share the key "5:-2".
    /// </summary>
    private bool Avoided(Vector3 p) => _avoid.TryGetValue(Key(p), out var at) && Time.time - at < 120f;

    // Not another's, and not one that failed a short while ago.
    private bool Free(GameObject go) => go != null && !ClaimedByOther(go) && !Avoided(go.transform.position);

    private void SaveMine()
    {
        // Written after every change to the tally. Prefabs at zero are left out, so the saved
        // string lists only what the villager still owns.
        _body.Zdo?.Set(KeyMine, string.Join(",", _mine.Where(kv => kv.Value > 0).Select(kv => kv.Key + ":" + kv.Value).ToArray()));
    }

    // Called for every prefab taken out of a container or put back in it.
    private void AddMine(string prefab, int n)
    {
        if (n == 0)
        {
            return;
        }

        // A negative change is clamped at zero: a tally of 2 given -5 stays at 0 rather than going
        // negative.
        _mine[prefab] = Mathf.Max(0, (_mine.TryGetValue(prefab, out var has) ? has : 0) + n);
        SaveMine();
    }

    // Never a piece of equipment.
    private static bool Plain(ItemDrop.ItemData i) => i != null && !i.IsEquipable();

    // What the pack holds of a prefab that a villager may use. Food counts only
    // as far as it is the villager's own; anything else counts whole.
    private int Carried(Inventory pack, string prefab)
    {
        // Equipment is left out, and every stack of the prefab is summed.
        var stacks = pack.GetAllItems().Where(i => Plain(i) && Stations.PrefabOf(i) == prefab).ToList();
        if (stacks.Count == 0)
        {
            return 0;
        }

        var total = stacks.Sum(i => i.m_stack);
        // Checked on the first stack only, since all of them are of the same prefab.
        if (!VillagerPack.IsFood(stacks[0]) && !Foods.IsFood(stacks[0]))
        {
            return total;
        }

        // Food is capped by the tally: 10 carried with 4 of them the villager's own counts as 4,
        // and food the tally never saw counts as nothing.
        return Mathf.Min(total, _mine.TryGetValue(prefab, out var has) ? has : 0);
    }

    // What the recipes make and take, what the cooking stations burn, and the
    // fuel the ovens use.
    private static HashSet<string> _outputs;
    private static HashSet<string> _inputs;
    private static HashSet<string> _burnt;
    private static HashSet<string> _fuels;

    /// <summary>
    /// Builds the four sets on first use. The check on an empty output set lets a call made before
    /// the recipe table filled try again later. Final dishes' outputs are outputs, while every
    /// recipe input and every intermediate recipe's output count as inputs. Burnt items and oven
    /// fuels come from the cooking station prefabs in the scene, and both stay empty when there is
    /// no scene yet.
    /// </summary>
    private static void Kinds()
    {
        if (_outputs != null && _outputs.Count > 0)
        {
            return;
        }

        _outputs = new HashSet<string>(Cooking.All.Where(d => !d.Intermediate).Select(d => d.Output));
        _inputs = new HashSet<string>(Cooking.All.SelectMany(d => d.Inputs.Select(i => i.Key))
            .Concat(Cooking.All.Where(d => d.Intermediate).Select(d => d.Output)));
        _burnt = new HashSet<string>();
        _fuels = new HashSet<string>();
        if (ZNetScene.instance == null)
        {
            return;
        }

        foreach (var go in ZNetScene.instance.m_prefabs)
        {
            var s = go != null ? go.GetComponent<CookingStation>() : null;
            if (s == null)
            {
                continue;
            }

            if (s.m_overCookedItem != null)
            {
                _burnt.Add(s.m_overCookedItem.name);
            }

            if (IsOven(s) && s.m_fuelItem != null)
            {
                _fuels.Add(s.m_fuelItem.name);
            }
        }
    }

    // Something the cooking handles: what the recipes make or take, what burns
    // on a station, and oven fuel.
    private static bool CookItem(string prefab)
    {
        // Reads the sets Kinds builds; Think reaches this only after Survey has run Kinds.
        return _outputs.Contains(prefab) || _inputs.Contains(prefab) || _burnt.Contains(prefab) || _fuels.Contains(prefab);
    }

    // A fresh stack of a prefab.
    private static ItemDrop.ItemData NewItem(string prefab, int n)
    {
        // Returns null when the item database is missing or the prefab has no ItemDrop. The clone
        // of the prefab's item data gets the prefab as its drop prefab, the stack size asked for
        // and the current world level.
        var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }

        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_stack = n;
        item.m_worldLevel = Game.m_worldLevel;
        return item;
    }

    /// <summary>
    /// An oven here is a station that burns fuel of its own and needs no fire beneath it;
    /// everything else is treated as a cooking station.
    /// </summary>
    private static bool IsOven(CookingStation s) => s.m_useFuel && !s.m_requireFire;

    private static string Kind(CookingStation s) => IsOven(s) ? "oven" : "cooking station";

    // The slots of one station, with each one's state as the station would
    // report it.
    private struct SlotInfo
    {
        public int Index;
        public string Item;
        public float Time;
        public CookSlot State;
    }

    /// <summary>
    /// Slot readings per station, filled by Survey and dropped for a station just before fuelling
    /// it; most checks between surveys read this rather than the ZDO.
    /// </summary>
    private readonly Dictionary<CookingStation, List<SlotInfo>> _slots = new Dictionary<CookingStation, List<SlotInfo>>();

    /// <summary>
    /// Reads the slots from the station's ZDO. For each slot index i it reads the item prefab under
    /// "slot"+i, the elapsed cook time under the same key as a float, and the status under
    /// "slotstatus"+i, and CookRules.Slot turns item and status into a state. A station that is not
    /// networked gives no slots.
    /// </summary>
    private static List<SlotInfo> Slots(CookingStation s)
    {
        var list = new List<SlotInfo>();
        var nv = s.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || s.m_slots == null)
        {
            return list;
        }

        var zdo = nv.GetZDO();
        for (var i = 0; i < s.m_slots.Length; i++)
        {
            var item = zdo.GetString("slot" + i, "");
            list.Add(new SlotInfo
            {
                Index = i,
                Item = item,
                Time = zdo.GetFloat("slot" + i, 0f),
                State = CookRules.Slot(item, zdo.GetInt("slotstatus" + i, 0))
            });
        }

        return list;
    }

    /// <summary>
    /// Fuel level kept in the station's ZDO, or 0 when the station is not networked.
    /// </summary>
    private static float Fuel(CookingStation s)
    {
        var nv = s.GetComponent<ZNetView>();
        return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    /// <summary>
    /// Matches a conversion by either end, so a slot holding the raw input and one holding the
    /// finished item both find the recipe and its cook time.
    /// </summary>
    private static CookingStation.ItemConversion Conv(CookingStation s, string item)
    {
        var list = s.m_conversion;
        return list == null ? null : list.FirstOrDefault(c => c != null && c.m_from != null && c.m_to != null && (c.m_from.name == item || c.m_to.name == item));
    }

    /// <summary>
    /// Unlike Conv, only the input side counts here.
    /// </summary>
    private static bool Accepts(CookingStation s, string input)
    {
        return s.m_conversion != null && s.m_conversion.Any(c => c != null && c.m_from != null && c.m_from.name == input);
    }

    // A slot close enough to done, by the Cooking skill, to be taken off first.
    private bool Urgent(CookingStation s, SlotInfo x)
    {
        // CookRules decides from the slot's state, its elapsed time, the recipe's cook time,
        // whether the station can overcook, and a share that the Cooking level sets.
        var c = Conv(s, x.Item);
        return c != null && CookRules.Urgent(x.State, x.Time, c.m_cookTime, s.m_canOvercookItems, SkillRules.UrgentShare(_body.SkillLevel("Cooking")));
    }

    private string Skill => _alchemist ? "Alchemy" : "Cooking";

    // Whether a station that needs a fire has one burning under it.
    private static bool Lit(CookingStation s)
    {
        // Stations that need no fire count as lit.
        if (!s.m_requireFire)
        {
            return true;
        }

        // With no fire check points, the station's own position is checked instead.
        var points = s.m_fireCheckPoints == null || s.m_fireCheckPoints.Length == 0
            ? new List<Vector3> { s.transform.position }
            : s.m_fireCheckPoints.Where(t => t != null).Select(t => t.position).ToList();
        // Every point must be inside a burning area. A radius of exactly 0.25 uses the dedicated
        // check, and any other radius uses the general area search.
        return points.All(p => Mathf.Approximately(s.m_fireCheckRadius, 0.25f)
            ? EffectArea.IsPointPlus025InsideBurningArea(p)
            : EffectArea.IsPointInsideArea(p, EffectArea.Type.Burning, s.m_fireCheckRadius) != null);
    }

    // How much fuel it must be given to see through a batch and what is already
    // cooking on it.
    private int FuelNeed(CookingStation s, float cookTime)
    {
        if (!s.m_useFuel || s.m_fuelItem == null)
        {
            return 0;
        }

        // The batch time is raised to the longest time still left on any slot already cooking.
        // With a new batch of 30 s, a slot of 50 s at 20 s has 30 s left and one of 60 s at 10 s
        // has 50 s left, so the oven must last 50 s. Cached slots are used when present.
        foreach (var x in _slots.TryGetValue(s, out var sl) ? sl : Slots(s))
        {
            if (x.State == CookSlot.Cooking)
            {
                var c = Conv(s, x.Item);
                if (c != null)
                {
                    cookTime = Mathf.Max(cookTime, c.m_cookTime - x.Time);
                }
            }
        }

        // CookRules turns the current fuel, the maximum, the seconds needed and the seconds each
        // unit burns into a count of units to add.
        return CookRules.FuelToAdd(Fuel(s), s.m_maxFuel, cookTime, s.m_secPerFuel);
    }

    // Stations and chests there were, and the pantries, at the last look.
    private List<CookingStation> _stations = new List<CookingStation>();
    private List<CraftingStation> _cauldrons = new List<CraftingStation>();
    private List<Fermenter> _fermenters = new List<Fermenter>();
    /// <summary>
    /// Fermenter states read during the last survey. EmptyFermenters and Think index it directly,
    /// so it must cover exactly the fermenters in _fermenters.
    /// </summary>
    private readonly Dictionary<Fermenter, FermentState> _ferment = new Dictionary<Fermenter, FermentState>();
    private List<Pantry> _pantries = new List<Pantry>();
    private List<Container> _chests = new List<Container>();
    /// <summary>
    /// Banner of the last survey, needed by the reserve lookups in ChestUsable and Short.
    /// </summary>
    private MELVINEX.Village.Village.VillageBanner _village;

    /// <summary>
    /// Refreshes every cache at the start of an idle Think, and again at a chest during a Store
    /// step. Only networked objects within the banner's radius on the ground plane are kept, and
    /// cauldrons are crafting stations whose name some cauldron recipe asks for. Slot and fermenter
    /// states are read once here, and the chest count cache is emptied so counts are read afresh.
    /// </summary>
    private void Survey(MELVINEX.Village.Village.VillageBanner v)
    {
        // Kinds must run before anything uses the item sets, which IsStock and Spare do later in
        // the same pass.
        Kinds();
        _stations = SceneCache.All<CookingStation>(2f).Where(s =>
            s != null && Ready(s) && InVillage(v, s.transform.position)).ToList();
        _slots.Clear();
        foreach (var s in _stations)
        {
            _slots[s] = Slots(s);
        }

        var stationNames = new HashSet<string>(Cooking.All.Where(d => d.Kind == CookKind.Cauldron).Select(d => d.Station));
        _cauldrons = SceneCache.All<CraftingStation>(2f).Where(s =>
            s != null && Ready(s) && stationNames.Contains(s.m_name) && InVillage(v, s.transform.position)).ToList();
        _fermenters = SceneCache.All<Fermenter>(2f).Where(f =>
            f != null && Ready(f) && InVillage(v, f.transform.position)).ToList();
        _ferment.Clear();
        foreach (var f in _fermenters)
        {
            _ferment[f] = State(f);
        }

        _pantries = Pantry.In(v);
        _chests = Stations.Chests(v);
        _inChests.Clear();
        _village = v;
    }

    // What the village chests hold of a prefab beyond what is kept in reserve.
    private int ChestUsable(string prefab)
    {
        // Reserves.Of gives what the village keeps of the prefab; ReserveRules.Usable weighs the
        // chest count against it to find what may be spent.
        return ReserveRules.Usable(InChests(prefab), Reserves.Of(_village, prefab));
    }

    // The pantries that may be taken from here.
    private IEnumerable<Container> PantrySources => _pantries
        .Where(p => p != null && p.IsValid && p.Container != null && p.Container.GetInventory() != null
            && !ChestAccess.BannerElsewhere(p.Container))
        .Select(p => p.Container);

    /// <summary>
    /// Counts only the pantries PantrySources yields, whereas InPantries counts every pantry in the
    /// survey.
    /// </summary>
    private int PantryUsable(string prefab)
    {
        return PantrySources.Sum(c => Stations.Count(c.GetInventory(), prefab));
    }

    /// <summary>
    /// All the village could supply of an ingredient: the spare in the chests plus what the usable
    /// pantries hold.
    /// </summary>
    private int Ingredients(string prefab)
    {
        return ChestUsable(prefab) + PantryUsable(prefab);
    }

    // Why an ingredient is short: none in the chests, or all of it kept for
    // something else.
    private string Short(string item, string dish)
    {
        // The reserve is asked about only when the chests hold some; with none there, or none
        // reserved, the message says the chests have none.
        var keptFor = InChests(item) > 0 ? Reserves.For(_village, item) : "";
        if (keptFor.Length <= 0)
        {
            return $"no {Stations.ItemName(item)} in the village chests for {Stations.ItemName(dish)}";
        }

        return $"the {Stations.ItemName(item)} in the chests is kept for {keptFor}. None to spare for {Stations.ItemName(dish)}";
    }

    // Heads for the nearest chest with what may be spared of the ingredients,
    // or else for the nearest pantry that has any of them.
    private bool TakeIngredients(Dictionary<string, int> want, Inventory pack, Vector3 me, string status)
    {
        // A full pack can still take more of a prefab it already holds, so this gives up only when
        // there is no free slot and none of the wanted prefabs is carried.
        if (TenderJob.FreeSlots(pack) <= 0 && !want.Keys.Any(k => Stations.Count(pack, k) > 0))
        {
            return false;
        }

        // Chests are offered only what the reserves spare: wanting 5 with 3 usable asks for 3.
        var spare = want.Where(kv => ChestUsable(kv.Key) > 0)
            .ToDictionary(kv => kv.Key, kv => Mathf.Min(kv.Value, ChestUsable(kv.Key)));
        var chest = spare.Count == 0 ? null : _chests
            .Where(c => !Stations.ChestBusy(c) && Free(c.gameObject) && spare.Keys.Any(k => Stations.Count(c.GetInventory(), k) > 0))
            .OrderBy(c => (c.transform.position - me).sqrMagnitude).FirstOrDefault();
        var take = spare;
        // With no chest to take from, the pantries are tried for the full amounts, with no reserve
        // applied.
        if (chest == null)
        {
            take = want;
            chest = PantrySources
                .Where(c => !Stations.ChestBusy(c) && Free(c.gameObject) && want.Keys.Any(k => Stations.Count(c.GetInventory(), k) > 0))
                .OrderBy(c => (c.transform.position - me).sqrMagnitude).FirstOrDefault();
        }

        if (chest == null)
        {
            return false;
        }

        // What is taken is capped by what the chosen chest holds now; a chest with only some of
        // the prefabs gives only those.
        _toTake.Clear();
        foreach (var kv in take)
        {
            var have = Mathf.Min(kv.Value, Stations.Count(chest.GetInventory(), kv.Key));
            if (have > 0)
            {
                _toTake[kv.Key] = have;
            }
        }

        if (_toTake.Count == 0)
        {
            return false;
        }

        _chest = chest;
        Begin(Step.Take, chest.gameObject, status);
        return true;
    }

    private static bool InVillage(MELVINEX.Village.Village.VillageBanner v, Vector3 p)
    {
        // Distance on the ground plane only; a point exactly on the radius counts as inside.
        return VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z) <= v.Radius;
    }

    /// <summary>
    /// An object counts as ready only while it has a valid network view, which every ZDO read and
    /// RPC here needs.
    /// </summary>
    private static bool Ready(Component c)
    {
        var nv = c != null ? c.GetComponent<ZNetView>() : null;
        return nv != null && nv.IsValid();
    }

    /// <summary>
    /// The field belongs to the game's Fermenter and is looked up once by name; it is null when not
    /// found.
    /// </summary>
    private static readonly FieldInfo ExposedField = AccessTools.Field(typeof(Fermenter), "m_exposed");

    // Whether a fermenter stands without a roof. A failing read is `false`.
    private static bool Exposed(Fermenter f)
    {
        try
        {
            return ExposedField != null && (bool)ExposedField.GetValue(f);
        }
        catch
        {
            return false;
        }
    }

    private static int Content(Fermenter f)
    {
        var nv = f.GetComponent<ZNetView>();
        // The ZDO content is the stable hash of the input's prefab name, and 0 when the fermenter
        // is empty.
        return nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ZDOVars.s_content, 0) : 0;
    }

    private static FermentState State(Fermenter f)
    {
        var nv = f.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || ZNet.instance == null)
        {
            return FermentState.Empty;
        }

        // The start time is stored as DateTime ticks. A stored 0 means not started and becomes an
        // age of -1, and CookRules.Ferment turns content, age and duration into a state.
        var start = nv.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        var age = start == 0 ? -1d : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
        return CookRules.Ferment(Content(f), age, f.m_fermentationDuration);
    }

    private static Fermenter.ItemConversion FermentConv(Fermenter f)
    {
        var c = Content(f);
        // The content hash is matched against the stable hash of each conversion's input name, the
        // same value the Ferment step sends with RPC_AddItem.
        return c == 0 || f.m_conversion == null
            ? null
            : f.m_conversion.FirstOrDefault(x => x != null && x.m_from != null && x.m_to != null && x.m_from.name.GetStableHashCode() == c);
    }

    private static bool FermenterTakes(Fermenter f, string input)
    {
        return f.m_conversion != null && f.m_conversion.Any(c => c != null && c.m_from != null && c.m_from.name == input);
    }

    // Looked at once a second at most.
    private float _watchCheck;
    /// <summary>
    /// Station picked at the last look, kept between looks and cleared at each new one.
    /// </summary>
    private CookingStation _watching;

    // The station whose cooking is nearest to done, while the cook is idle.
    public bool Watching(out Vector3 at)
    {
        at = Vector3.zero;
        // Only an idle cook watches; an alchemist never does.
        if (_alchemist || Active)
        {
            return false;
        }

        // At most once a second every cooking slot of the surveyed stations is read fresh from its
        // ZDO, and the station with the least cook time left wins. A slot whose recipe is unknown
        // counts as 999 s left. Between looks the last pick is returned.
        if (Time.time >= _watchCheck)
        {
            _watchCheck = Time.time + 1f;
            _watching = null;
            var sofar = float.MaxValue;
            foreach (var s in _stations)
            {
                if (s == null)
                {
                    continue;
                }

                foreach (var i in Slots(s))
                {
                    if (i.State != CookSlot.Cooking)
                    {
                        continue;
                    }

                    var c = Conv(s, i.Item);
                    var left = c != null ? c.m_cookTime - i.Time : 999f;
                    if (left < sofar)
                    {
                        sofar = left;
                        _watching = s;
                    }
                }
            }
        }

        if (_watching == null)
        {
            return false;
        }

        at = _watching.transform.position;
        return true;
    }

    private int FreeSlots(CookingStation s)
    {
        // Counts empty slots from the cache when it holds the station, else straight from the ZDO.
        return (_slots.TryGetValue(s, out var sl) ? sl : Slots(s)).Count(x => x.State == CookSlot.Empty);
    }

    /// <summary>
    /// Finds the nearest usable cauldron for a dish. It checks in turn that one exists, that one is
    /// at the dish's station level and that one has its fire, and the first failed check sets why.
    /// When all pass but every one is claimed or avoided, null comes back with why left empty.
    /// </summary>
    private CraftingStation CauldronFor(Cooking.Dish d, out string why)
    {
        why = "";
        // The station's name, localised for the messages.
        var station = Localization.instance != null ? Localization.instance.Localize(d.Station) : d.Station;
        var made = _cauldrons.Where(s => s.m_name == d.Station).ToList();
        if (made.Count == 0)
        {
            why = $"no {station} in the village";
            return null;
        }

        var raised = made.Where(s => s.GetLevel(true) >= d.StationLevel).ToList();
        if (raised.Count == 0)
        {
            why = $"the {station} needs level {d.StationLevel} for {Stations.ItemName(d.Output)}";
            return null;
        }

        // A station that needs a fire is only used while one burns.
        var lit = raised.Where(s => !s.m_craftRequireFire
            || EffectArea.IsPointPlus025InsideBurningArea(s.transform.position)).ToList();
        if (lit.Count == 0)
        {
            why = $"the {station} has no fire";
            return null;
        }

        var me = _body.transform.position;
        return lit.Where(s => Free(s.gameObject)).OrderBy(s => (s.transform.position - me).sqrMagnitude).FirstOrDefault();
    }

    // Empty fermenters that take an input, roofed ones only; the reason is
    // kept when there are none.
    private List<Fermenter> EmptyFermenters(string input, out string why)
    {
        why = "";
        // Fermenters whose conversions accept the input; each later filter narrows this list and
        // explains the first one that leaves none.
        var any = _fermenters.Where(f => FermenterTakes(f, input)).ToList();
        if (any.Count == 0)
        {
            why = "no fermenter in the village";
            return any;
        }

        // States come from the survey, so a fermenter filled since then still counts as empty
        // until the next survey.
        var empty = any.Where(f => _ferment[f] == FermentState.Empty && Free(f.gameObject)).ToList();
        if (empty.Count == 0)
        {
            why = "the fermenters are all in use";
            return empty;
        }

        var roofed = empty.Where(f => !Exposed(f)).ToList();
        if (roofed.Count == 0)
        {
            why = "the fermenter needs a roof";
        }

        // The roofed list may come back empty with why set; callers check only its count.
        return roofed;
    }

    /// <summary>
    /// While busy, this only enforces the step timeout and drops a step whose object was destroyed.
    /// While idle it runs a fixed order: empty station slots, tap fermenters, put away what is not
    /// needed, keep ovens fuelled, then work through the orders. The first branch that begins a
    /// step returns.
    /// </summary>
    public void Think()
    {
        if (Active)
        {
            // The timeout counts from Begin, so walking time counts too.
            if (Time.time - _stepStarted > StepTimeout)
            {
                Cancel("took too long");
            }
            else if (_object == null)
            {
                Cancel("gone");
            }

            return;
        }

        var v = MELVINEX.Village.Village.VillageBanner.ById(_body.VillageId);
        var pack = Pack;
        // A villager outside any village or without a pack does nothing and shows no status.
        if (v == null || pack == null)
        {
            Status = "";
            return;
        }

        // Nothing to cook before the recipe table is built.
        if (Cooking.All.Count == 0)
        {
            Status = "";
            return;
        }

        var perf = Perf.Now;
        Survey(v);
        Perf.Add("cook/survey", perf);

        perf = Perf.Now;
        var dropped = false;
        // The tally is trimmed to what the pack really holds, so food eaten, dropped or taken from
        // the villager stops counting as its own: a tally of 6 with 4 in the pack becomes 4.
        // Nothing raises it here.
        foreach (var prefab in _mine.Keys.ToList())
        {
            var has = Stations.Count(pack, prefab);
            if (_mine[prefab] > has)
            {
                _mine[prefab] = has;
                dropped = true;
            }
        }

        if (dropped)
        {
            SaveMine();
        }

        var me = _body.transform.position;
        var orders = AllOrders(v);
        // want counts what the pack already holds toward each order and decides how much more to
        // fetch. needs leaves carried ingredients out, so an order whose ingredients are all in
        // the pack still shows need and is worked on until they are cooked.
        var want = orders.ToDictionary(o => o, o => Want(o, pack, true));
        var needs = orders.ToDictionary(o => o, o => Want(o, pack, false));
        // Must run before StoreStep, because ForPantry and Spare read the stock sets it fills.
        StockNeeds(orders);
        Perf.Add("cook/wants", perf);

        // Anything ready comes off first, whatever the orders say, the ones
        // nearest to burning before the rest.
        perf = Perf.Now;
        // One free slot is enough to start; Collect skips any item that then does not fit.
        var room = TenderJob.FreeSlots(pack) > 0;
        // Unclaimed stations with anything to take off. Those with an urgent slot come first, then
        // the nearest.
        var done = _stations.Where(s => Free(s.gameObject) && _slots[s].Any(x => CookRules.Collect(x.State)))
            .OrderByDescending(s => _slots[s].Any(x => Urgent(s, x)))
            .ThenBy(s => (s.transform.position - me).sqrMagnitude).ToList();
        // Alchemists never empty cooking stations.
        if (_alchemist)
        {
            done.Clear();
        }

        if (done.Count > 0 && room)
        {
            _station = done[0];
            Begin(Step.Collect, _station.gameObject, $"taking the food out of the {Kind(_station)}");
            return;
        }

        // A fermenter that is done is tapped.
        var ripe = _alchemist ? _fermenters.Where(f => _ferment[f] == FermentState.Ready && Free(f.gameObject))
            .OrderBy(f => (f.transform.position - me).sqrMagnitude).FirstOrDefault() : null;
        // Only an alchemist taps, and only with a free slot for what comes out.
        if (ripe != null && room)
        {
            _fermenter = ripe;
            Begin(Step.Tap, ripe.gameObject, "tapping the fermenter");
            return;
        }

        // What is carried and no longer needed is put away.
        var needed = Needed(orders, pack);
        // Putting away comes before fuelling and orders, so leftovers do not crowd the pack. A
        // store that finds no room leaves its reason in Status, and the pass goes on.
        var storing = StoreStep(pack, needed, me);
        Perf.Add("cook/store", perf);
        perf = Perf.Now;
        if (storing)
        {
            return;
        }

        // Reached only when something could be collected or tapped but the pack has no free slot
        // and nothing was stored to make room.
        if ((done.Count > 0 || ripe != null) && !room)
        {
            Status = "my pack is full";
            return;
        }

        // Ovens with food on them are kept fuelled.
        var reason = "";
        // Keeps the first reason met, so the status names the earliest blocker in the pass.
        void Note(string w)
        {
            if (reason.Length == 0 && !string.IsNullOrEmpty(w))
            {
                reason = w;
            }
        }

        // Ovens with food still cooking are fuelled for what they hold. A batch time of 0 makes
        // FuelNeed count only the time left on the slots, and a null phase means a fuel or fetch
        // step has begun.
        foreach (var s in _stations.Where(s => !_alchemist && IsOven(s) && Free(s.gameObject)
            && _slots[s].Any(x => x.State == CookSlot.Cooking)))
        {
            var phase = FuelStep(s, 0f, pack, me);
            if (phase == null)
            {
                return;
            }

            if (reason.Length == 0)
            {
                reason = phase;
            }
        }

        // Without orders, the status shows a fuel problem first, then a missing pantry.
        if (orders.Count == 0)
        {
            Status = reason.Length > 0 ? reason
                : _pantries.Count == 0 ? "no pantry in the village"
                : _alchemist ? "the pantry has no mead orders"
                : "the pantry has no orders";
            return;
        }

        // The orders that still need something, in turn.
        try
        {
            // Orders come in the pantry order AllOrders gives, and the first one that begins a
            // step ends the pass.
            foreach (var o in orders.Where(x => needs[x] > 0))
            {
                // Stock is not cooked; it is fetched from the chests so that a later store puts it
                // in a pantry.
                if (IsStock(o.Output))
                {
                    if (want[o] <= 0)
                    {
                        continue;
                    }

                    // StockFetch caps the wanted amount by what the chests hold.
                    var pull = CookRules.StockFetch(want[o], InChests(o.Output));
                    if (pull <= 0)
                    {
                        Note($"no {Stations.ItemName(o.Output)} in the village chests");
                    }
                    else if (TakeStep(new Dictionary<string, int> { { o.Output, pull } }, pack, me, $"fetching {Stations.ItemName(o.Output)} for the pantry"))
                    {
                        return;
                    }
                    else
                    {
                        Note(TakeFail(pack));
                    }

                    continue;
                }

                // Pantry food already in the chests is brought over before any more is cooked.
                // When the chests hold none, the dishes are tried instead.
                if (o.Mode == OrderMode.Keep && ForPantryKind(o.Output) && want[o] > 0)
                {
                    var pull = Mathf.Min(want[o], InChests(o.Output));
                    if (pull > 0)
                    {
                        if (TakeStep(new Dictionary<string, int> { { o.Output, pull } }, pack, me,
                            $"fetching {Stations.ItemName(o.Output)} from the chests for the pantry"))
                        {
                            return;
                        }

                        Note(TakeFail(pack));
                        continue;
                    }
                }

                // An output may come from several dishes; each is tried in turn, and a null result
                // means a step has begun.
                foreach (var d in Dishes(o.Output))
                {
                    var label = StationOrderList.Describe(o, Stations.ItemName);
                    var phase = d.Kind == CookKind.Cauldron
                        ? CauldronDish(d, want[o], pack, me, label)
                        : StationDish(d, want[o], pack, me, label);
                    if (phase == null)
                    {
                        return;
                    }

                    Note(phase);
                }
            }
        }
        finally
        {
            Perf.Add("cook/orders", perf);
        }

        // A reason comes first. Otherwise either every order is met, or what is still short is
        // already cooking or carried.
        Status = reason.Length > 0 ? reason
            : orders.All(o => needs[o] <= 0) ? (_alchemist ? "nothing to brew. The orders are met" : "nothing to cook. The orders are met")
            : "all orders are on their way";
    }

    // null when this is under way, "" when nothing is needed, the reason when
    // it could not be done.
    private string CauldronDish(Cooking.Dish d, int want, Inventory pack, Vector3 me, string label)
    {
        // A reason from CauldronFor is passed up; an empty one leaves the order waiting with no
        // reason given.
        var c = CauldronFor(d, out var why);
        if (c == null)
        {
            return why;
        }

        // A batch already carried is cooked.
        if (CookRules.BatchesCarried(d.Inputs, k => Carried(pack, k)) > 0)
        {
            _cauldron = c;
            _dish = d;
            Begin(Step.Stir, c.gameObject, $"cooking {Stations.ItemName(d.Output)} ({label})");
            return null;
        }

        // Carried batches are cooked even when the order is met, but nothing more is fetched for
        // it.
        if (want <= 0)
        {
            return "";
        }

        // Missing names an input that the pack and the village together cannot supply enough of
        // for a batch, and the message explains that shortage.
        var need = CookRules.Missing(d.Inputs, k => Carried(pack, k) + Ingredients(k), out var short1);
        if (need != null)
        {
            return Short(need, d.Output);
        }

        // Only the difference to one batch is fetched: needing 3 of an input with 1 of its own
        // carried fetches 2.
        var fetch = new Dictionary<string, int>();
        foreach (var kv in d.Inputs)
        {
            var n = kv.Value - Carried(pack, kv.Key);
            if (n > 0)
            {
                fetch[kv.Key] = n;
            }
        }

        if (!TakeIngredients(fetch, pack, me, $"fetching ingredients for {Stations.ItemName(d.Output)}"))
        {
            return TakeFail(pack);
        }

        return null;
    }

    private string StationDish(Cooking.Dish d, int want, Inventory pack, Vector3 me, string label)
    {
        // Station and fermenter dishes use only their first input.
        var input = d.Inputs[0].Key;
        var fermenting = d.Kind == CookKind.Fermenter;
        string why = null;
        CookingStation station = null;
        // A fermenting dish needs an empty roofed fermenter; any other dish needs a station of the
        // right kind with a free slot, as StationFor finds.
        var jars = fermenting ? EmptyFermenters(input, out why) : null;
        if (fermenting)
        {
            if (jars.Count == 0)
            {
                return why;
            }
        }
        else
        {
            station = StationFor(d, out why);
            if (station == null)
            {
                return why;
            }
        }

        var slots = fermenting ? jars.Count : FreeSlots(station);
        // Fire dishes take their input as it comes; oven and fermenter dishes may have an
        // intermediate recipe that makes their input.
        var step = d.Kind == CookKind.Fire ? null : Cooking.StepFor(input);
        var have = Carried(pack, input);
        var spare = Ingredients(input);
        // CookRules.Source picks between using what is carried, fetching from the village, and
        // first making the input from its step recipe; any other result names the shortage.
        switch (CookRules.Source(have, spare, step != null))
        {
            case CookSource.Carried:
                if (fermenting)
                {
                    // The nearest empty roofed fermenter is filled; the list cannot be empty here.
                    _fermenter = jars.OrderBy(f => (f.transform.position - me).sqrMagnitude).First();
                    _dish = d;
                    _item = input;
                    Begin(Step.Ferment, _fermenter.gameObject, $"filling the fermenter with {Stations.ItemName(input)} ({label})");
                }
                else
                {
                    if (d.Kind == CookKind.Oven)
                    {
                        // An oven is fuelled first for this batch. An empty result means it has
                        // fuel enough and baking can start, while a null or a reason is returned
                        // unchanged.
                        var wait = FuelStep(station, d.CookTime, pack, me);
                        if (wait == null || wait.Length > 0)
                        {
                            return wait;
                        }
                    }

                    _station = station;
                    _dish = d;
                    _item = input;
                    Begin(Step.Roast, station.gameObject, $"{(d.Kind == CookKind.Oven ? "baking" : "roasting")} {Stations.ItemName(input)} ({label})");
                }

                return null;

            case CookSource.Fetch:
                // As much as the free slots or fermenters take, for what is
                // still wanted.
                if (want <= 0)
                {
                    return "";
                }
                // For fermenters the count comes from the wanted amount, each barrel's yield, the
                // free fermenters and the spare; for a station, from the wanted amount, its free
                // slots and the spare.
                var topUp = fermenting ? CookRules.Barrels(want, d.Amount, slots, spare) : CookRules.RoastCount(want, slots, spare);
                if (topUp <= 0)
                {
                    return "";
                }

                if (!TakeIngredients(new Dictionary<string, int> { { input, topUp } }, pack, me, $"fetching {Stations.ItemName(input)} for {Stations.ItemName(d.Output)}"))
                {
                    return TakeFail(pack);
                }

                return null;

            case CookSource.MakeStep:
                // The input is made first at its own station, one batch each
                // time round.
                if (want <= 0 && CookRules.BatchesCarried(step.Inputs, k => Carried(pack, k)) == 0)
                {
                    return "";
                }

                {
                    // The step recipe runs as a cauldron dish asked for at least one batch. An
                    // empty result from it is turned into a shortage message for the input.
                    var from = CauldronDish(step, Mathf.Max(1, want), pack, me, $"for {Stations.ItemName(d.Output)}");
                    return from == null ? null : from.Length > 0 ? from : $"no {Stations.ItemName(input)} in the village chests for {Stations.ItemName(d.Output)}";
                }

            default:
                return Short(input, d.Output);
        }
    }

    private string FuelStep(CookingStation s, float cookTime, Inventory pack, Vector3 me)
    {
        // Follows the same convention as the dish methods: null once a step has begun, empty when
        // nothing is needed, otherwise a reason. A station claimed by another cook is left to it.
        var want = FuelNeed(s, cookTime);
        if (want <= 0 || s.m_fuelItem == null)
        {
            return "";
        }

        var fuel = s.m_fuelItem.name;
        if (!Free(s.gameObject))
        {
            return "";
        }

        // Carried fuel is put in up to the need when the step runs. The batch time is kept so that
        // the need is worked out again at the oven.
        if (Carried(pack, fuel) > 0)
        {
            _station = s;
            _item = fuel;
            _bake = cookTime;
            Begin(Step.Fuel, s.gameObject, $"putting {Stations.ItemName(fuel)} in the oven");
            return null;
        }

        // Fuel comes from the chests only, with no reserve check.
        if (InChests(fuel) <= 0)
        {
            return $"no {Stations.ItemName(fuel)} for the oven";
        }

        // The full need is asked for, and TakeStep takes whatever the nearest chest has of it.
        return TakeStep(new Dictionary<string, int> { { fuel, want } }, pack, me, $"fetching {Stations.ItemName(fuel)} for the oven")
            ? null : TakeFail(pack);
    }

    // Why nothing was taken: the pack being full, or every chest in use.
    private static string TakeFail(Inventory pack)
    {
        return TenderJob.FreeSlots(pack) > 0 ? "waiting for a chest someone else is using" : "my pack is full";
    }

    // Heads for the nearest chest that has something of what is wanted, and
    // takes what is there of it into the pack.
    private bool TakeStep(Dictionary<string, int> want, Inventory pack, Vector3 me, string status)
    {
        // Same full-pack rule as TakeIngredients: a prefab already carried can still be stacked.
        if (TenderJob.FreeSlots(pack) <= 0 && !want.Keys.Any(k => Stations.Count(pack, k) > 0))
        {
            return false;
        }

        // Chests only, with no reserve check; busy, claimed or avoided chests are passed over.
        var chest = _chests.Where(c => !Stations.ChestBusy(c) && Free(c.gameObject) && want.Keys.Any(k => Stations.Count(c.GetInventory(), k) > 0))
            .OrderBy(c => (c.transform.position - me).sqrMagnitude).FirstOrDefault();
        if (chest == null)
        {
            return false;
        }

        _toTake.Clear();
        foreach (var kv in want)
        {
            var have = Mathf.Min(kv.Value, Stations.Count(chest.GetInventory(), kv.Key));
            if (have > 0)
            {
                _toTake[kv.Key] = have;
            }
        }

        _chest = chest;
        Begin(Step.Take, chest.gameObject, status);
        return true;
    }

    // What the village chests hold of a prefab, read once per survey.
    private readonly Dictionary<string, int> _inChests = new Dictionary<string, int>();
    /// <summary>
    /// Counts are cached by prefab until the next Survey empties the cache, so one pass sees the
    /// same count each time it asks.
    /// </summary>
    private int InChests(string prefab)
    {
        if (!_inChests.TryGetValue(prefab, out var n))
        {
            _inChests[prefab] = n = Stations.CountInChests(_chests, prefab);
        }

        return n;
    }

    private int InPantries(string prefab)
    {
        // A pantry with no container or inventory adds nothing.
        return _pantries.Sum(p => p.Container != null && p.Container.GetInventory() != null
            ? Stations.Count(p.Container.GetInventory(), prefab) : 0);
    }

    // What is done or cooking towards an output on the stations, and what the
    // fermenters will give of it.
    private int OnFire(string output)
    {
        // Each done slot holding the output counts as one.
        var n = 0;
        foreach (var kv in _slots)
        {
            foreach (var x in kv.Value)
            {
                if (x.State == CookSlot.Done && x.Item == output)
                {
                    n++;
                }
                else if (x.State == CookSlot.Cooking)
                {
                    var c = Conv(kv.Key, x.Item);
                    // A cooking slot counts only while it still holds the raw input of a
                    // conversion to this output, since Conv also matches a slot that holds the
                    // output itself.
                    if (c != null && c.m_from.name == x.Item && c.m_to.name == output)
                    {
                        n++;
                    }
                }
            }
        }

        // Any fermenter holding an input for this output adds its yield, at least 1, whether it is
        // still fermenting or ready to tap.
        foreach (var f in _fermenters)
        {
            var c = FermentConv(f);
            if (c != null && c.m_to.name == output)
            {
                n += Mathf.Max(1, c.m_producedItems);
            }
        }

        return n;
    }

    /// <summary>
    /// An oven or fermenter input counts what is carried of it, plus what the carried ingredients
    /// of its step recipe would make. With 1 carried and enough for 3 batches of a step making 2,
    /// it counts 7.
    /// </summary>
    private int CarriedInput(Inventory pack, string input)
    {
        var c = Carried(pack, input);
        var step = Cooking.StepFor(input);
        return step == null ? c : c + CookRules.BatchesCarried(step.Inputs, k => Carried(pack, k)) * step.Amount;
    }

    // How many of one order are still wanted, counting what the pack and the
    // stations are already holding for it.
    private int Want(StationOrder o, Inventory pack, bool carried)
    {
        // Stock is measured against the pantries only, plus the carried amount when asked.
        if (IsStock(o.Output))
        {
            return CookRules.StockWant(o.Target, InPantries(o.Output), carried ? Carried(pack, o.Output) : 0);
        }

        // Food already on stations or in fermenters always counts; carried ingredients count only
        // when carried is set.
        var cooking = OnFire(o.Output);
        if (carried)
        {
            foreach (var d in Dishes(o.Output))
            {
                switch (d.Kind)
                {
                    // What the carried ingredients come to, counting the steps
                    // they have to go through first.
                    case CookKind.Fire:
                        cooking += Carried(pack, d.Inputs[0].Key);
                        break;
                    case CookKind.Oven:
                        cooking += CarriedInput(pack, d.Inputs[0].Key);
                        break;
                    case CookKind.Fermenter:
                        // Each carried input fills one fermenter, which yields the dish's amount.
                        cooking += CarriedInput(pack, d.Inputs[0].Key) * d.Amount;
                        break;
                    default:
                        // Cauldron dishes count whole carried batches times the batch size.
                        cooking += CookRules.BatchesCarried(d.Inputs, k => Carried(pack, k)) * d.Amount;
                        break;
                }
            }
        }

        // Food to be put on the shelf counts as on its way.
        if (o.Mode == OrderMode.Keep)
        {
            cooking += Carried(pack, o.Output);
        }

        // A keep order counts what is already stored: the pantries for pantry food, the chests for
        // anything else. A make order passes 0 here, and Deficit also gets the made count.
        var had = o.Mode != OrderMode.Keep ? 0 : ForPantryKind(o.Output) ? InPantries(o.Output) : InChests(o.Output);
        return StationOrders.Deficit(o.Mode, o.Target, had, o.Made, cooking);
    }

    // All the final dishes an output comes out of.
    private static IEnumerable<Cooking.Dish> Dishes(string output)
    {
        // Intermediate recipes are left out; they are reached through Cooking.StepFor instead.
        return Cooking.All.Where(d => d.Output == output && !d.Intermediate);
    }

    // The orders of this trade, from the pantries nearest the banner first.
    private List<StationOrder> AllOrders(MELVINEX.Village.Village.VillageBanner v)
    {
        // Orders of pantries nearer the banner come first, and each pantry's own orders keep their
        // order.
        var all = _pantries.OrderBy(p => (p.Position - v.Position).sqrMagnitude).SelectMany(p => p.Orders).ToList();
        return all.Where(o => Cooking.ForAlchemist(o.Output) == _alchemist).ToList();
    }

    // Tells the pantry with a make order for the output how many were made.
    private void ReportMade(string output, int n)
    {
        // Only the first pantry with a make order for the output is told, even when several have
        // one; with none, nothing is reported.
        var p = _pantries.FirstOrDefault(x => x != null && x.IsValid
            && x.Orders.Any(o => o.Output == output && o.Mode == OrderMode.Make));
        if (p != null)
        {
            p.ReportMade(output, n);
        }
    }

    /// <summary>
    /// Collects what the pack should keep: every input of a dish whose order is still short with
    /// carried ingredients left out, the inputs of the step recipe behind an oven or fermenter
    /// input, and the fuel of any oven that still needs more.
    /// </summary>
    private HashSet<string> Needed(List<StationOrder> orders, Inventory pack)
    {
        var needed = new HashSet<string>();
        foreach (var o in orders.Where(o => Want(o, pack, false) > 0))
        {
            foreach (var d in Dishes(o.Output))
            {
                foreach (var kv in d.Inputs)
                {
                    needed.Add(kv.Key);
                    if (d.Kind == CookKind.Oven || d.Kind == CookKind.Fermenter)
                    {
                        var step = Cooking.StepFor(kv.Key);
                        if (step != null)
                        {
                            foreach (var i in step.Inputs)
                            {
                                needed.Add(i.Key);
                            }
                        }
                    }
                }
            }
        }

        // What an oven still burns through is not stored away.
        foreach (var s in _stations.Where(IsOven))
        {
            if (s.m_fuelItem == null)
            {
                continue;
            }

            // Uses the longest oven dish this oven takes among the short orders, or 0, so food
            // already on it is still covered.
            var cook = orders.Where(o => Want(o, pack, false) > 0)
                .SelectMany(o => Dishes(o.Output))
                .Where(d => d.Kind == CookKind.Oven && Accepts(s, d.Inputs[0].Key))
                .Select(d => d.CookTime).DefaultIfEmpty(0f).Max();
            if (FuelNeed(s, cook) > 0)
            {
                needed.Add(s.m_fuelItem.name);
            }
        }

        return needed;
    }

    // The nearest station of the dish's kind that takes its input, is lit where
    // it needs a fire, and has a free slot.
    private CookingStation StationFor(Cooking.Dish d, out string why)
    {
        why = "";
        var input = d.Inputs[0].Key;
        var oven = d.Kind == CookKind.Oven;
        var match = oven ? "oven" : "cooking station";
        // Ovens and cooking stations are told apart by IsOven, and the station must have a
        // conversion from the input.
        var able = _stations.Where(s => IsOven(s) == oven && Accepts(s, input)).ToList();
        if (able.Count == 0)
        {
            why = $"no {match} in the village takes {Stations.ItemName(input)}";
            return null;
        }

        // An oven burns its own fuel; a cooking station needs its fire.
        var lit = oven ? able : able.Where(Lit).ToList();
        if (lit.Count == 0)
        {
            why = "the cooking station has no fire";
            return null;
        }

        // Slot states come from the survey's cache.
        var free = lit.Where(s => _slots[s].Any(x => x.State == CookSlot.Empty) && Free(s.gameObject)).ToList();
        if (free.Count == 0)
        {
            why = $"the {match}s are full";
            return null;
        }

        var me = _body.transform.position;
        return free.OrderBy(s => (s.transform.position - me).sqrMagnitude).First();
    }

    private static bool IsStock(string prefab)
    {
        // CookRules decides from whether the prefab is food and whether a final recipe makes it;
        // reading _outputs needs Kinds to have run.
        return CookRules.IsStock(Foods.IsFood(Foods.DataOf(prefab)), _outputs.Contains(prefab));
    }

    // Stock the pantries order, and those of it still short.
    private readonly HashSet<string> _stock = new HashSet<string>();
    private readonly HashSet<string> _stockAll = new HashSet<string>();
    /// <summary>
    /// _stockAll keeps every ordered stock prefab, so Spare may put it away; _stock keeps only
    /// those still short in the pantries, which ForPantry sends to a pantry rather than a chest.
    /// </summary>
    private void StockNeeds(List<StationOrder> orders)
    {
        _stock.Clear();
        _stockAll.Clear();
        foreach (var o in orders.Where(o => IsStock(o.Output)))
        {
            _stockAll.Add(o.Output);
        }

        foreach (var o in orders)
        {
            if (IsStock(o.Output) && CookRules.StockWant(o.Target, InPantries(o.Output), 0) > 0)
            {
                _stock.Add(o.Output);
            }
        }
    }

    // Food the recipes make goes to the pantry.
    private static bool ForPantryKind(string prefab)
    {
        // A final dish's output that is also food; such items go to a pantry when put away.
        return _outputs.Contains(prefab) && Foods.IsFood(Foods.DataOf(prefab));
    }

    private bool ForPantry(string prefab)
    {
        // Stock still short in the pantries goes there too; other stock goes to the chests.
        return ForPantryKind(prefab) || _stock.Contains(prefab);
    }

    // A pantry under another banner: the food is taken out of the pack and the
    // pantry is asked to put it in.
    private void PutRouted(Inventory pack, HashSet<string> needed)
    {
        // Needs the chest to be a valid pantry and the villager to have a valid network view,
        // whose ZDO id goes with the request; otherwise nothing happens.
        var p = _chest != null ? _chest.GetComponent<Pantry>() : null;
        var nv = _body.GetComponent<ZNetView>();
        var inv = _chest != null ? _chest.GetInventory() : null;
        if (p == null || !p.IsValid || inv == null || nv == null || !nv.IsValid())
        {
            return;
        }

        var sent = new List<string>();
        foreach (var kv in Spare(pack, needed))
        {
            if (!ForPantry(kv.Key))
            {
                continue;
            }

            var go = ObjectDB.instance.GetItemPrefab(kv.Key);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            // Only what fits in the pantry's inventory leaves the pack, and the count actually
            // removed is what goes in the request.
            var fits = TenderJob.Fits(inv, drop.m_itemData, kv.Value);
            if (fits <= 0)
            {
                continue;
            }

            var removed = TenderJob.RemoveExact(pack, kv.Key, fits, Plain);
            if (removed > 0)
            {
                AddMine(kv.Key, -removed);
                sent.Add($"{kv.Key}:{removed}");
            }
        }

        // When nothing could be sent, the pantry's spot is avoided for a while.
        if (sent.Count == 0)
        {
            if (_object != null)
            {
                _avoid[Key(_object.transform.position)] = Time.time;
            }

            return;
        }

        // The request lists prefab:count pairs such as "X:3,Y:1" together with the villager's ZDO
        // id, and the pantry side puts the items in.
        p.RequestPut(nv.GetZDO().m_uid, string.Join(",", sent.ToArray()));
        VillagePlugin.Debug($"{Tag} {_body.VillagerName}: sent {string.Join(", ", sent.ToArray())} to the pantry (the banner's owner puts it in).");
    }

    /// <summary>
    /// Begins one Store step for the first spare prefab that has somewhere to go; at the chest,
    /// that step puts away every spare prefab bound for the same kind of place. Returns false, with
    /// the last failure in Status, when nothing has room.
    /// </summary>
    private bool StoreStep(Inventory pack, HashSet<string> needed, Vector3 me)
    {
        var reason = "";
        foreach (var kv in Spare(pack, needed))
        {
            var go = ObjectDB.instance.GetItemPrefab(kv.Key);
            if (go == null)
            {
                continue;
            }

            if (ForPantry(kv.Key))
            {
                // The nearest pantry that is not busy, claimed or avoided and has room for one
                // more.
                var pantry = _pantries.Where(p => p.Container != null && !Stations.ChestBusy(p.Container) && Free(p.gameObject)
                    && p.Container.GetInventory().CanAddItem(go, 1)).OrderBy(p => (p.Position - me).sqrMagnitude).FirstOrDefault();
                if (pantry == null)
                {
                    reason = _pantries.Count == 0 ? "no pantry in the village" : $"no room in the pantry for {Stations.ItemName(kv.Key)}";
                    continue;
                }

                _chest = pantry.Container;
                _toPantry = true;
                Begin(Step.Store, pantry.gameObject, $"putting {Stations.ItemName(kv.Key)} in the pantry");
                return true;
            }

            // TenderJob.BestChestFor chooses among the unclaimed chests and is told whether any
            // armory chest exists.
            var chest = TenderJob.BestChestFor(_chests.Where(x => Free(x.gameObject)).ToList(), kv.Key, me, ChestAccess.AnyArmory(_chests));
            if (chest == null)
            {
                reason = $"no room in the village chests for {Stations.ItemName(kv.Key)}";
                continue;
            }

            _chest = chest;
            _toPantry = false;
            Begin(Step.Store, chest.gameObject, $"storing {Stations.ItemName(kv.Key)}");
            return true;
        }

        if (reason.Length > 0)
        {
            Status = reason;
        }

        return false;
    }

    // What is carried of the cooking's things but wanted for nothing, so it can
    // be put away.
    private Dictionary<string, int> Spare(Inventory pack, HashSet<string> needed)
    {
        // Food counts only as far as it is the villager's own, through Carried, so food it never
        // took is never put away.
        var spare = new Dictionary<string, int>();
        foreach (var prefab in pack.GetAllItems().Where(Plain).Select(Stations.PrefabOf).Distinct().ToList())
        {
            // Items with no known prefab name give an empty string and are skipped.
            if (prefab.Length == 0)
            {
                continue;
            }

            // Only the cooking's things and ordered stock, and not what is still needed.
            if ((!CookItem(prefab) && !_stockAll.Contains(prefab)) || needed.Contains(prefab))
            {
                continue;
            }

            var have = Carried(pack, prefab);
            if (have > 0)
            {
                spare[prefab] = have;
            }
        }

        return spare;
    }

    // ------------------------------------------------------------------ steering

    public bool Steer(BaseAI ai)
    {
        // Called each tick; returns true while a step holds the villager, and false when idle or
        // when the step has just been dropped.
        if (!Active)
        {
            return false;
        }

        if (_object == null)
        {
            Cancel("gone");
            return false;
        }

        var me = _body.transform.position;
        // Walks toward the approach point until within 1.3 m of the object's edge. A mover that
        // gives up cancels the step as stuck, which marks the spot as avoided.
        if (TenderJob.EdgeDistance(_object, me) > 1.3f)
        {
            _body.Mover.Toward(ai, _target);
            if (_body.Mover.GaveUp)
            {
                Cancel("stuck");
                return false;
            }

            return true;
        }

        ai.StopMoving();
        _body.Humanoid.SetLookDir(_object.transform.position - me, 0.5f);
        // The first tick in reach only records the time; each try of Do waits 0.8 s after it.
        if (_arrivedAt < 0)
        {
            _arrivedAt = Time.time;
            return true;
        }

        if (Time.time - _arrivedAt < 0.8f)
        {
            return true;
        }

        bool more;
        try
        {
            // An exception is logged and then ends the step just as a false result would.
            more = Do();
        }
        catch (Exception e)
        {
            VillagePlugin.Log.LogWarning($"{Tag} {_body.VillagerName}: {_step} failed: {e.Message}");
            more = false;
        }

        if (more)
        {
            // Not finished yet: the step is tried again a little later.
            _arrivedAt = Time.time;
        }
        else
        {
            // Cancel with no reason ends the step quietly and leaves the spot unmarked.
            Cancel();
        }

        return true;
    }

    /// <summary>
    /// Does the work of the current step at its object; true asks Steer for another try, false ends
    /// the step.
    /// </summary>
    private bool Do()
    {
        var pack = Pack;
        var v = MELVINEX.Village.Village.VillageBanner.ById(_body.VillageId);
        if (pack == null || v == null)
        {
            return false;
        }

        switch (_step)
        {
            case Step.Collect: return Collect(pack, v);
            case Step.Take:
            {
                // A chest not owned here is tried again a few times.
                if (_chest == null || Stations.ChestBusy(_chest))
                {
                    return false;
                }

                // _tries goes to 1, 2 and 3 with a retry each time, and the fourth try without
                // ownership ends the step.
                if (!ChestAccess.Owned(_chest))
                {
                    return ++_tries < 4;
                }

                var took = 0;
                foreach (var kv in _toTake)
                {
                    // Each prefab is moved up to the count set when the step began, and what moved
                    // joins the villager's own tally.
                    var n = TenderJob.Move(_chest.GetInventory(), pack, kv.Key, kv.Value);
                    AddMine(kv.Key, n);
                    took += n;
                    VillagePlugin.Debug($"{Tag} {_body.VillagerName}: took {n} {kv.Key}.");
                }

                // A chest that gave nothing is avoided for a while.
                if (took == 0 && _object != null)
                {
                    _avoid[Key(_object.transform.position)] = Time.time;
                }

                return false;
            }

            case Step.Store:
            {
                if (_chest == null || Stations.ChestBusy(_chest))
                {
                    return false;
                }

                // What is needed, read again at the chest.
                Survey(v);
                var orders = AllOrders(v);
                StockNeeds(orders);
                var needed = Needed(orders, pack);
                // A pantry under another banner is asked to put the food in itself.
                if (_toPantry && ChestAccess.BannerElsewhere(_chest))
                {
                    PutRouted(pack, needed);
                    return false;
                }

                if (!ChestAccess.Owned(_chest))
                {
                    return ++_tries < 4;
                }

                var stored = new List<string>();
                foreach (var kv in Spare(pack, needed))
                {
                    // Only the kind the step came for is moved: pantry food at a pantry,
                    // everything else at a chest.
                    if (ForPantry(kv.Key) != _toPantry)
                    {
                        continue;
                    }

                    // Only what this chest takes.
                    if (!_toPantry && !ChestAccess.TakesFn(_chests, kv.Key).Invoke(_chest))
                    {
                        continue;
                    }

                    // TenderJob.Move returns what actually moved, and that count comes off the
                    // tally.
                    var n = TenderJob.Move(pack, _chest.GetInventory(), kv.Key, kv.Value);
                    AddMine(kv.Key, -n);
                    if (n > 0)
                    {
                        stored.Add($"{n} {kv.Key}");
                    }
                }

                // A chest that took nothing is avoided for a while.
                if (stored.Count == 0 && _object != null)
                {
                    _avoid[Key(_object.transform.position)] = Time.time;
                }

                VillagePlugin.Debug($"{Tag} {_body.VillagerName}: stored {string.Join(", ", stored.ToArray())}{(_toPantry ? " in the pantry" : "")}.");
                return false;
            }

            case Step.Roast:
            {
                // The station is checked again on arrival, and a fire station whose fire has gone
                // out is left alone.
                if (_station == null || !Ready(_station) || !Lit(_station))
                {
                    return false;
                }

                // Empty slots are read fresh from the ZDO, and the count is the smaller of those
                // and the villager's own carried input. What RemoveExact actually removed goes on,
                // one RPC_AddItem per piece.
                var have = Mathf.Min(Slots(_station).Count(x => x.State == CookSlot.Empty), Carried(pack, _item));
                have = TenderJob.RemoveExact(pack, _item, have, Plain);
                var nv = _station.GetComponent<ZNetView>();
                for (var i = 0; i < have; i++)
                {
                    nv.InvokeRPC("RPC_AddItem", _item, false);
                }

                AddMine(_item, -have);
                VillagePlugin.Debug($"{Tag} {_body.VillagerName}: put {have} {_item} in the {Kind(_station)}.");
                return false;
            }

            case Step.Fuel:
            {
                if (_station == null || !Ready(_station))
                {
                    return false;
                }

                // The station's slots are read afresh for the fuel it needs.
                _slots.Remove(_station);
                // The need is worked out again with the kept batch time, so only what the oven
                // still lacks leaves the pack, one RPC_AddFuel per unit.
                var carrying = Mathf.Min(FuelNeed(_station, _bake), Carried(pack, _item));
                carrying = TenderJob.RemoveExact(pack, _item, carrying, Plain);
                var nv = _station.GetComponent<ZNetView>();
                for (var i = 0; i < carrying; i++)
                {
                    nv.InvokeRPC("RPC_AddFuel");
                }

                VillagePlugin.Debug($"{Tag} {_body.VillagerName}: put {carrying} {_item} in the oven (fuel {Fuel(_station):0.0}/{_station.m_maxFuel}).");
                return false;
            }

            case Step.Ferment:
            {
                // Checked again on arrival: a fermenter that has since been filled, lost its
                // network view or stands in the open is left alone.
                if (_fermenter == null || !Ready(_fermenter) || State(_fermenter) != FermentState.Empty || Exposed(_fermenter))
                {
                    return false;
                }

                if (Carried(pack, _item) <= 0 || TenderJob.RemoveExact(pack, _item, 1, Plain) != 1)
                {
                    return false;
                }

                AddMine(_item, -1);
                // The fermenter is sent the stable hash of the input, the value Content and
                // FermentConv read back.
                _fermenter.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", _item.GetStableHashCode(), false);
                VillagePlugin.Debug($"{Tag} {_body.VillagerName}: put {_item} in the fermenter.");
                return false;
            }

            case Step.Tap:
                return Tap(pack, v);

            case Step.Stir:
                return Stir(pack, v);

            default:
                return false;
        }
    }

    /// <summary>
    /// Takes every collectable slot off the station into the pack. The slots are written directly,
    /// so the station's ZDO must be owned first.
    /// </summary>
    private bool Collect(Inventory pack, MELVINEX.Village.Village.VillageBanner v)
    {
        if (_station == null)
        {
            return false;
        }

        var nv = _station.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid())
        {
            return false;
        }

        if (!nv.IsOwner())
        {
            // Ownership is asked for and the step retried; the fourth try without it gives up.
            nv.ClaimOwnership();
            return ++_tries < 4;
        }

        // Pantries are read again so the made count reaches a current pantry.
        _pantries = Pantry.In(v);
        var zdo = nv.GetZDO();
        var taken = new List<string>();
        foreach (var x in Slots(_station).Where(x => CookRules.Collect(x.State)))
        {
            var item = NewItem(x.Item, 1);
            // A slot whose item cannot be made or does not fit stays on the station.
            if (item == null || !TenderJob.AddExact(pack, item))
            {
                continue;
            }

            // The slot is emptied on the station.
            zdo.Set("slot" + x.Index, "");
            // The item key is emptied both as a string and as a float and the status is reset;
            // then every client is told to clear the slot's look.
            zdo.Set("slot" + x.Index, 0f);
            zdo.Set("slotstatus" + x.Index, 0);
            nv.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", x.Index, "");
            AddMine(x.Item, 1);
            // Only finished food counts as made and trains Cooking; burnt food is taken off but
            // not reported.
            if (x.State == CookSlot.Done)
            {
                ReportMade(x.Item, 1);
                _body.RaiseSkill("Cooking", 0.5f);
            }

            taken.Add(x.Item + (x.State == CookSlot.Burnt ? " (burnt)" : ""));
        }

        VillagePlugin.Debug($"{Tag} {_body.VillagerName}: took {(taken.Count > 0 ? string.Join(", ", taken.ToArray()) : "nothing")} out of the {Kind(_station)}.");
        return false;
    }

    // Taps the fermenter, waits for what comes out, and picks it up.
    private bool Tap(Inventory pack, MELVINEX.Village.Village.VillageBanner v)
    {
        if (_fermenter == null || !Ready(_fermenter))
        {
            return false;
        }

        var nv = _fermenter.GetComponent<ZNetView>();
        // The first call checks that the fermenter is ready with a known conversion, keeps the
        // product and its count, and taps; later calls carry on from there.
        if (_tapAt < 0)
        {
            var conv = FermentConv(_fermenter);
            if (conv == null || State(_fermenter) != FermentState.Ready)
            {
                return false;
            }

            _item = conv.m_to.name;
            _amount = Mathf.Max(1, conv.m_producedItems);
            nv.InvokeRPC("RPC_Tap");
            _tapAt = Time.time;
            return true;
        }

        // Waits the fermenter's tap delay plus half a second before looking for the output.
        if (Time.time - _tapAt < _fermenter.m_tapDelay + 0.5f)
        {
            return true;
        }

        // Reported once, and only after the fermenter shows empty, so a tap that did not take is
        // not counted.
        if (!_counted && Content(_fermenter) == 0)
        {
            _counted = true;
            _pantries = Pantry.In(v);
            ReportMade(_item, _amount);
            VillagePlugin.Debug($"{Tag} {_body.VillagerName}: tapped {_amount} {_item}.");
            _body.RaiseSkill("Alchemy", 1f);
        }

        var at = _fermenter.m_outputPoint != null ? _fermenter.m_outputPoint.position : _fermenter.transform.position;
        var leftover = false;
        var taken = 0;
        // Dropped items of the product within 2.5 m of the output point are picked up when the
        // pack can take the whole stack. An item owned elsewhere is claimed and left for the next
        // try.
        foreach (var hit in Physics.OverlapSphere(at, 2.5f))
        {
            var item = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
            if (item == null || Utils.GetPrefabName(item.gameObject) != _item)
            {
                continue;
            }

            var inz = item.GetComponent<ZNetView>();
            if (inz == null || !inz.IsValid() || !pack.CanAddItem(item.m_itemData, item.m_itemData.m_stack))
            {
                continue;
            }

            if (!inz.IsOwner())
            {
                inz.ClaimOwnership();
                leftover = true;
                continue;
            }

            // A copy goes into the pack and the dropped object is then destroyed. A copy without a
            // drop prefab gets one from the item database.
            var copy = item.m_itemData.Clone();
            if (copy.m_dropPrefab == null)
            {
                copy.m_dropPrefab = ObjectDB.instance.GetItemPrefab(_item);
            }

            if (TenderJob.AddExact(pack, copy))
            {
                AddMine(_item, copy.m_stack);
                taken += copy.m_stack;
                ZNetScene.instance.Destroy(item.gameObject);
            }
        }

        if (taken > 0)
        {
            VillagePlugin.Debug($"{Tag} {_body.VillagerName}: picked up {taken} {_item}.");
        }

        // Tries again while an item waits for ownership, or while nothing has been found yet after
        // the tap was counted, up to five tries. When the fermenter never showed empty and nothing
        // lay there, the step ends.
        return leftover || (taken == 0 && _counted) ? ++_tries < 5 : false;
    }

    /// <summary>
    /// Stirs for a while, then turns one carried batch into the dish.
    /// </summary>
    private bool Stir(Inventory pack, MELVINEX.Village.Village.VillageBanner v)
    {
        if (_cauldron == null || _dish == null || !Ready(_cauldron))
        {
            return false;
        }

        // The first call starts the clock; the cauldron is marked as in use on every call while
        // stirring.
        if (_stirFrom < 0)
        {
            _stirFrom = Time.time;
            _cauldron.PokeInUse();
            return true;
        }

        // The time taken goes by the skill.
        if (Time.time - _stirFrom < StirTime * SkillRules.TimeFactor(_body.SkillLevel(Skill)))
        {
            // SkillRules.TimeFactor gives the factor from the skill level: a factor of 0.5 makes
            // stirring last 1.5 s.
            _cauldron.PokeInUse();
            return true;
        }

        // Level, fire and a full carried batch are each checked again after stirring, since any of
        // them may have changed.
        if (_cauldron.GetLevel(true) < _dish.StationLevel)
        {
            return false;
        }

        // A station that needs a fire is only used while one burns.
        if (_cauldron.m_craftRequireFire && !EffectArea.IsPointPlus025InsideBurningArea(_cauldron.transform.position))
        {
            return false;
        }

        if (CookRules.BatchesCarried(_dish.Inputs, k => Carried(pack, k)) < 1)
        {
            return false;
        }

        var item = NewItem(_dish.Output, _dish.Amount);
        if (item == null)
        {
            return false;
        }

        // Each input's batch amount leaves the pack and the tally.
        foreach (var kv in _dish.Inputs)
        {
            var n = TenderJob.RemoveExact(pack, kv.Key, kv.Value, Plain);
            AddMine(kv.Key, -n);
        }

        // With no room, the dish is dropped just in front of the villager, half a metre up, and a
        // notice goes out; the dropped food is not added to the tally.
        if (!TenderJob.AddExact(pack, item))
        {
            ItemDrop.DropItem(item, _dish.Amount, _body.transform.position + _body.transform.forward * 0.6f + Vector3.up * 0.5f, Quaternion.identity);
            MELVINEX.Village.Village.VillageNet.Notice($"{_body.VillagerName} has no room for the {Stations.ItemName(_dish.Output)} and put it down.", _body.transform.position);
        }
        else
        {
            AddMine(_dish.Output, _dish.Amount);
        }

        // An alchemist may get a second batch from the same ingredients, by the
        // Alchemy skill.
        if (_alchemist && UnityEngine.Random.value < SkillRules.ExtraChance(_body.SkillLevel("Alchemy")))
        {
            // The extra batch is kept only if it fits in the pack; otherwise it is not made at
            // all.
            var extra = NewItem(_dish.Output, _dish.Amount);
            if (extra != null && TenderJob.AddExact(pack, extra))
            {
                AddMine(_dish.Output, _dish.Amount);
                VillagePlugin.Debug($"{Tag} {_body.VillagerName}: a second batch of {_dish.Output} from the same ingredients.");
            }
        }

        _body.RaiseSkill(Skill, 1f);
        _pantries = Pantry.In(v);
        // Intermediate dishes only feed other recipes, so they are never reported as made.
        if (!_dish.Intermediate)
        {
            ReportMade(_dish.Output, _dish.Amount);
        }

        VillagePlugin.Debug($"{Tag} {_body.VillagerName}: cooked {_dish.Amount} {_dish.Output} at the {Localization.instance.Localize(_cauldron.m_name)}.");

        return false;
    }

    /// <summary>
    /// Object to the job that claimed it and the time of the claim, shared by every instance; Begin
    /// writes it and ClaimedByOther reads it.
    /// </summary>
    private static readonly Dictionary<GameObject, KeyValuePair<CookJob, float>> Claims = new Dictionary<GameObject, KeyValuePair<CookJob, float>>();

    // Clears the claims, or drops the stale ones.
    internal static void Sweep(bool reset)
    {
        // A reset empties it entirely.
        if (reset)
        {
            Claims.Clear();
            return;
        }

        // Otherwise, claims on destroyed objects, with no holder, or older than StepTimeout are
        // dropped.
        StaticSweep.DropWhere(Claims, (k, c) => k == null || c.Key == null || Time.time - c.Value >= StepTimeout);
    }
}
