using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;

namespace MELVINEX.Village.Farming;

/// <summary>A farmer's day: put a full pack away, pick what is ripe on the
/// farm, gather farm produce lying loose, keep a cultivator mended, and
/// plant the chosen crops on empty hoed ground, fetching seed from the
/// village chests within the farm's seed budget. What is harvested earns
/// seed budget back for its crop.</summary>
internal class FarmerJob : MELVINEX.Village.Jobs.IVillagerJob
{
    private static readonly MethodInfo ChangedMethod =
        AccessTools.Method(typeof(Inventory), "Changed", null, null);

    // How long a step may run before the farmer writes it off.
    private const float StepTimeout = 45f;

    private readonly VillagerBody _body;
    private Step _step = Step.None;
    private Vector3 _target;
    private GameObject _object;
    private Farm _field; // the account that paid for what is being planted
    private Crops.Info _crop;
    private Container _chest;
    private string _item = "";
    private int _amount;
    private float _arrivedAt = -1f;
    private bool _picked; // the harvest step picks once, then gathers what falls
    private Vector3 _pickedAt;
    private float _stepStarted;
    private int _tries;
    // Places where a step failed are passed over for two minutes; spots
    // already tried for planting for five.
    private readonly Dictionary<string, float> _avoid = new Dictionary<string, float>();
    private readonly Dictionary<string, float> _tried = new Dictionary<string, float>();

    public FarmerJob(VillagerBody body) { _body = body; }

    public bool Active => _step != Step.None;
    public Vector3 Target => _target;
    public string Status { get; private set; } = "";

    private Inventory Pack => _body.Pack != null ? _body.Pack.GetInventory() : null;

    public void Cancel(string why = "")
    {
        if (_step != Step.None && why.Length > 0)
        {
            VillagePlugin.Debug($"[farmer] {_body.VillagerName}: stopped {_step} ({why}).");
            // Something failed there: the next pass passes that place over.
            // Only a failure closes a place off; an ordinary interruption
            // says nothing about the ground.
            if (why == "took too long" || why == "stuck") _avoid[Key(_object != null ? _object.transform.position : _target)] = Time.time;
        }
        _step = Step.None;
        _object = null;
        _chest = null;
        _crop = null;
        _field = null;
        _picked = false;
        _arrivedAt = -1f;
        // Status left as-is on purpose: it is the record of the last pass.
    }

    private void Begin(Step step, Vector3 target, GameObject obj, string status)
    {
        _step = step;
        _target = target;
        _object = obj;
        _stepStarted = Time.time;
        _arrivedAt = -1f;
        _picked = false;
        _tries = 0;
        Status = status;
        VillagePlugin.Debug($"[farmer] {_body.VillagerName}: {status}.");
    }

    /// <summary>
    /// Positions are rounded to a quarter unit on x and z, so points within about 0.125 share one
    /// key.
    /// </summary>
    private static string Key(Vector3 p) =>
        $"{Mathf.RoundToInt(p.x * 4)}:{Mathf.RoundToInt(p.z * 4)}";
    private bool RecentlyTried(Vector3 p) =>
        _tried.TryGetValue(Key(p), out var t) && Time.time - t < 300f;
    private bool Avoided(Vector3 p) =>
        _avoid.TryGetValue(Key(p), out var t) && Time.time - t < 120f;

    /// <summary>
    /// A tool at or below 0.5 durability counts as worn out, the same line UseTool warns at.
    /// </summary>
    private static bool Usable(ItemDrop.ItemData i) =>
        !i.m_shared.m_useDurability || i.m_durability > 0.5f;

    private List<ItemDrop.ItemData> Cultivators(Inventory pack) =>
        pack.GetAllItems().Where(Crops.IsCultivator).ToList();

    /// <summary>A station within the village radius that can repair this
    /// item at the level its recipe asks for; `need` names the kind of
    /// station (and level) for the villager to report when none is found.
    /// `skip` passes over stations the caller does not want.</summary>
    internal static CraftingStation RepairStation(MELVINEX.Village.Village.VillageBanner v,
        ItemDrop.ItemData item, out string need, Func<CraftingStation, bool> skip = null)
    {
        need = "";
        var r = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        var station = r != null && r.m_repairStation != null ? r.m_repairStation : r?.m_craftingStation;
        if (station == null)
        {
            need = "a workbench";
            return null;
        }
        var kind = (Localization.instance != null ? Localization.instance.Localize(station.m_name) : station.m_name)
            .ToLowerInvariant();
        var level = r.m_minStationLevel;
        // "an" goes before a station name starting with a vowel, for example "an forge" never
        // happens but "an artisan table" does.
        need = (kind.Length > 0 && "aeiou".IndexOf(kind[0]) >= 0 ? "an " : "a ") + kind
            + (level > 1 ? $" at level {level}" : "");
        // The first matching station in range and at the recipe's level is used, whichever scene
        // order returns it in.
        foreach (var s in MELVINEX.Village.Jobs.SceneCache.All<CraftingStation>(2f))
        {
            if (s == null || s.m_name != station.m_name) continue;
            var p = s.transform.position;
            if (MELVINEX.Village.Core.VillageRules.DistanceXZ(p.x, p.z, v.Position.x, v.Position.z) > v.Radius) continue;
            if (s.GetLevel(true) < level) continue;
            if (skip != null && skip(s)) continue;
            return s;
        }
        return null;
    }

    /// <summary>One worn, repairable cultivator that a station in the
    /// village can mend, with that station; `need` names what is missing
    /// when none can be mended.</summary>
    private static ItemDrop.ItemData Mendable(MELVINEX.Village.Village.VillageBanner v,
        List<ItemDrop.ItemData> tools, out CraftingStation station, out string need)
    {
        station = null;
        need = "";
        foreach (var tool in tools.Where(t => !Usable(t) && t.m_shared.m_canBeReparied))
        {
            station = RepairStation(v, tool, out var n, null);
            // need keeps the first tool's station description, so the status names one concrete
            // station.
            if (need.Length == 0) need = n;
            if (station != null) return tool;
        }
        return null;
    }

    /// <summary>Whether a pack item is farm produce to be put in a chest:
    /// anything the farm yields, except the cultivator itself.</summary>
    private static bool Storable(ItemDrop.ItemData i) =>
        !Crops.IsCultivator(i) && Jobs.Stations.PrefabOf(i).Length > 0
        && FieldWork.IsFarmItem(Jobs.Stations.PrefabOf(i));

    // A crop that lists costs is paid with every one of them; a crop
    // listing nothing is sown from its own seed.
    private static bool HasCost(Inventory pack, Crops.Info crop) =>
        crop.Cost.Count > 0
            ? crop.Cost.All(c => MELVINEX.Village.Jobs.Stations.Count(pack, c.Key) >= c.Value)
            : MELVINEX.Village.Jobs.Stations.Count(pack, crop.Plan.Seed) > 0;

    // The first cost this pack does not have enough of, with how much is
    // missing.
    private static string Missing(Inventory pack, Crops.Info crop, out int need)
    {
        need = 0;
        if (crop.Cost.Count == 0)
        {
            // With no listed cost, one seed is all a bed needs.
            need = MELVINEX.Village.Jobs.Stations.Count(pack, crop.Plan.Seed) > 0 ? 0 : 1;
            return need > 0 ? crop.Plan.Seed : null;
        }
        foreach (var c in crop.Cost)
        {
            var have = MELVINEX.Village.Jobs.Stations.Count(pack, c.Key);
            if (have < c.Value) { need = c.Value - have; return c.Key; }
        }
        return null;
    }

    // The item a crop is bought with first: its first listed cost, or its seed.
    internal static string FirstCost(Crops.Info i) =>
        i.Cost.Count != 0 ? i.Cost[0].Key : i.Plan.Seed;

    public void Think()
    {
        if (Active)
        {
            // A step that runs too long, or whose target is gone, is dropped.
            if (Time.time - _stepStarted > StepTimeout) { Cancel("took too long"); return; }
            if (_step == Step.Harvest && !_picked)
            {
                if (_object == null || FieldWork.IsPicked(_object.GetComponent<Pickable>())) { Cancel("already picked"); return; }
            }
            if (_step == Step.Gather && _object == null) { Cancel("gone"); return; }
            if (_step == Step.Repair && _object == null) { Cancel("the station is gone"); return; }
            return;
        }
        var v = MELVINEX.Village.Village.VillageBanner.ById(_body.VillageId);
        var pack = Pack;
        if (v == null || pack == null) { Status = ""; return; }
        var me = _body.transform.position;
        var farm = Farm.Of(v);
        var crops = farm.Crops;
        var chests = Jobs.Stations.Chests(v);
        // Seed chests of this village, and any that no other banner claims;
        // the latter are pantries whose food is not taken for sowing.
        var seedChests = Jobs.Stations.SeedChests(v, chests)
            .Where(c => chests.Contains(c) || !Jobs.ChestAccess.BannerElsewhere(c)).ToList();
        // Pantries are seed chests from outside this village's chest list; food is never taken
        // from them for sowing.
        var pantries = new HashSet<Container>(seedChests.Where(c => !chests.Contains(c)));
        bool NoRaid(Container c, string item) =>
            !pantries.Contains(c) || !MELVINEX.Village.Food.Foods.IsFood(MELVINEX.Village.Food.Foods.DataOf(item));
        var counts = new Dictionary<string, int>();
        // Chest counts are cached per item for this pass only, since Available and Affords ask for
        // the same items many times.
        int CountIn(string item)
        {
            if (!counts.TryGetValue(item, out var n))
                counts[item] = n = Jobs.Stations.CountInChests(seedChests.Where(c => NoRaid(c, item)).ToList(), item);
            return n;
        }
        FieldWork.Census(v); // the day's ground in one pass, not per call

        // A full pack first: what they are carrying has to go somewhere
        // before anything else, or there is no room to carry the harvest.
        if (TenderJob.FreeSlots(pack) == 0 && StoreStep(chests, pack, me)) return;

        // Harvest before anything else: what is ripe waits for nobody.
        var wanted = FieldWork.Ripe(v, me).FirstOrDefault(p => !Avoided(p.transform.position));
        if (wanted != null)
        {
            _field = farm;
            Begin(Step.Harvest, wanted.transform.position, wanted.gameObject,
                "picking " + Jobs.Stations.ItemName(wanted.m_itemPrefab.name));
            return;
        }
        // Then farm produce lying loose that still fits in the pack.
        var loose = FieldWork.Loose(v, me).FirstOrDefault(d =>
            !Avoided(d.transform.position) && pack.CanAddItem(d.m_itemData, d.m_itemData.m_stack));
        if (loose != null)
        {
            Begin(Step.Gather, loose.transform.position, loose.gameObject,
                "picking up " + Jobs.Stations.ItemName(Utils.GetPrefabName(loose.gameObject)));
            return;
        }

        // Nothing is planted without a usable cultivator: with none, a
        // worn one is taken to a station that can mend it, or the status
        // names what is missing.
        var tools = Cultivators(pack);
        if (!tools.Any(Usable))
        {
            if (tools.Count == 0) { Status = "I need a cultivator (put one in my pack or in the armory)"; return; }
            var worn = Mendable(v, tools, out var station, out var need);
            if (worn == null)
            {
                Status = tools.Any(t => t.m_shared.m_canBeReparied)
                    ? "my cultivator is worn out; I need " + (need.Length > 0 ? need : "a workbench")
                      + " in the village to repair it"
                    : "my cultivator is worn out and can't be repaired; I need another one";
                return;
            }
            Begin(Step.Repair, TenderJob.ApproachPoint(station.gameObject, me), station.gameObject,
                "repairing my cultivator");
            return;
        }
        else Status = "";

        if (crops.Count == 0)
        {
            Status = "no crops picked for the farm (banner book › Work › Farming)";
        }
        else
        {
            var plants = FieldWork.PlantsPerCrop(v);
            int PlantsOf(string crop) => plants.TryGetValue(crop, out var planted) ? planted : 0;
            // What may be spent on an item: chests and pack together, and for
            // one of the farm's crops no more than its seed budget (before
            // anything stands, the starting share of what is there).
            int Available(string item)
            {
                var have = CountIn(item) + MELVINEX.Village.Jobs.Stations.Count(pack, item);
                if (!crops.Contains(item)) return have;
                var budget = farm.SeedBudget(item);
                // Before anything stands on the farm a budget of 0 is read as a fresh start, and
                // the starting share of what is held is allowed instead.
                if (budget == 0 && plants.Count == 0)
                    budget = MELVINEX.Village.Core.ReinvestRules.Start(have, farm.Reinvest(item));
                return Mathf.Min(have, budget);
            }
            Crops.Info Crop(string key) => Crops.For(key, farm.Position, Available);
            // The crop that grows what this one is bought with, if that is
            // something other than its own product.
            Crops.Info Upstream(Crops.Info info)
            {
                var first = FirstCost(info);
                return first != info.Plan.Product ? Crop(first) : null;
            }
            bool Affords(Crops.Info info) =>
                info.Cost.Count > 0
                    ? info.Cost.All(e => Available(e.Key) >= e.Value)
                    : Available(info.Plan.Seed) > 0;
            bool Plantable(string key)
            {
                var info = Crop(key);
                if (info == null) return false; // not on this land
                // A crop bought with itself must be affordable directly; any other may also go
                // ahead when the crop growing its first cost is affordable.
                if (FirstCost(info) == key) return Affords(info);
                var up = Upstream(info);
                return Affords(info) || up != null && Affords(up);
            }
            var product = MELVINEX.Village.Core.FarmRules.Next(crops, PlantsOf, Plantable);
            if (product != null)
            {
                var chosen = Crop(product);
                var upstream = Upstream(chosen);
                var firstCost = FirstCost(chosen);
                FieldWork.Counts(v, out _, out _, out _);
                // When the crop's first cost is itself grown and affordable,
                // that is what gets planted.
                if (upstream != null && Affords(upstream)) product = firstCost;
            }
            if (product == null)
            {
                var shown = crops.FirstOrDefault(c => Crop(c) != null);
                var blocked = shown != null ? Crop(shown) : null;
                Status = blocked == null
                    ? "these crops don't grow here"
                    : blocked.Plan.Seed == blocked.Plan.Product && Available(shown) > 0
                        ? $"keeping {Available(shown)} {Jobs.Stations.ItemName(shown)} to sow again"
                        : "no " + Jobs.Stations.ItemName(blocked.Plan.Seed) + " in the chests to plant";
            }
            else
            {
                var crop = Crop(product);
                var spots = FieldWork.EmptySpots(farm, crop, 60)
                    .Where(p => !Avoided(p) && !RecentlyTried(p)).ToList();
                if (spots.Count == 0)
                {
                    Status = "no empty hoed ground. Hoe more and I'll plant it";
                }
                else
                {
                    if (HasCost(pack, crop))
                    {
                        _field = farm;
                        _crop = crop;
                        Begin(Step.Plant, spots.OrderBy(p => (p - me).sqrMagnitude).First(), null,
                            "planting " + Jobs.Stations.ItemName(product));
                        return;
                    }
                    // Fetch what is missing from the nearest seed chest that has
                    // it: enough for the empty spots, one stack at most, and no
                    // more than the budget allows.
                    var item = Missing(pack, crop, out var need);
                    var source = item == null ? null : seedChests
                        .Where(c => !Jobs.Stations.ChestBusy(c) && !Avoided(c.transform.position)
                            && NoRaid(c, item) && Jobs.Stations.Count(c.GetInventory(), item) > 0)
                        .OrderBy(c => (c.transform.position - me).sqrMagnitude)
                        .FirstOrDefault();
                    if (source != null)
                    {
                        // A crop sown from its own seed lists no costs, so per is 0 and becomes
                        // one seed per spot.
                        var per = crop.Cost.FirstOrDefault(c => c.Key == item).Value;
                        if (per <= 0) per = 1;
                        // For example 12 empty spots at 2 each, with 30 in the chest and a stack
                        // size of 20, gives min(24, 30, 20) = 20.
                        var amount = Mathf.Min(Mathf.Min(spots.Count * per,
                            Jobs.Stations.Count(source.GetInventory(), item)), TenderJob.StackSize(item));
                        // The pack's own stock is subtracted, since Available already counts it;
                        // for example a budget of 10 with 4 in the pack allows 6 more.
                        amount = Mathf.Min(amount, Mathf.Max(0, Available(item) - Jobs.Stations.Count(pack, item)));
                        // If the chest cannot cover what is missing within the budget, nothing is
                        // fetched and the pass goes on to storing and repair.
                        if (amount >= need)
                        {
                            _chest = source;
                            _item = item;
                            _amount = amount;
                            Begin(Step.Take, TenderJob.ApproachPoint(source.gameObject, me), source.gameObject,
                                $"fetching {amount} {Jobs.Stations.ItemName(item)}");
                            return;
                        }
                    }
                }
            }
        }

        if (StoreStep(chests, pack, me)) return;
        // A spare worn cultivator is mended only once there is nothing else to do, since a usable
        // one is already in the pack.
        if (Mendable(v, tools, out var spareAt, out _) != null)
        {
            Begin(Step.Repair, TenderJob.ApproachPoint(spareAt.gameObject, me), spareAt.gameObject,
                "repairing my spare cultivator");
            return;
        }
        if (string.IsNullOrEmpty(Status)) Status = "the fields are planted; waiting for the crops";
    }

    /// <summary>How many of a station order's output still to make: the
    /// order's target against what was made, what the census counts and,
    /// for a Keep order, what the chests and the pack hold.</summary>
    private static int Want(MELVINEX.Village.Core.StationOrder o, Dictionary<string, int> census, Inventory pack,
        Func<string, int> inChests) =>
        MELVINEX.Village.Core.StationOrders.Deficit(
            o.Mode, o.Target,
            o.Mode == MELVINEX.Village.Core.OrderMode.Keep ? inChests(o.Output) : 0,
            o.Made,
            (census.TryGetValue(o.Output, out var made) ? made : 0)
                + (o.Mode == MELVINEX.Village.Core.OrderMode.Keep ? MELVINEX.Village.Jobs.Stations.Count(pack, o.Output) : 0));

    /// <summary>Heads for a chest that takes something in the pack, passing
    /// over chests where storing failed lately; with none, Status says why.</summary>
    private bool StoreStep(List<Container> chests, Inventory pack, Vector3 me)
    {
        var carried = pack.GetAllItems().Where(Storable).Select(Jobs.Stations.PrefabOf).ToList();
        if (carried.Count == 0) return false;
        var chest = TenderJob.ChestForAny(chests.Where(x => !Avoided(x.transform.position)).ToList(),
            carried, me, Jobs.ChestAccess.AnyArmory(chests), out var item, out var reason);
        if (chest == null) { Status = reason; return false; }
        _chest = chest;
        Begin(Step.Store, TenderJob.ApproachPoint(chest.gameObject, me), chest.gameObject,
            "storing " + Jobs.Stations.ItemName(item));
        return true;
    }

    public bool Steer(BaseAI ai)
    {
        if (!Active) return false;
        var me = _body.transform.position;
        // Planting and picking measure to a ground point within 1.1 or 1.4 units; the other steps
        // use 1.3 to the object's edge.
        var reach = _step == Step.Plant ? 1.1f
            : _step == Step.Harvest || _step == Step.Gather ? 1.4f : 0f;
        // Planting and picking measure to the point on the ground; the other
        // steps to the edge of the object they head for.
        var dist = reach > 0f
            ? MELVINEX.Village.Core.VillageRules.DistanceXZ(me.x, me.z, _target.x, _target.z)
            : _object != null ? TenderJob.EdgeDistance(_object, me)
            : MELVINEX.Village.Core.VillageRules.DistanceXZ(me.x, me.z, _target.x, _target.z);
        if (reach <= 0f) reach = 1.3f;
        // Once picked, the farmer stays put and gathers what fell.
        if (_step == Step.Harvest && _picked) dist = 0f;
        if (dist > reach)
        {
            _body.Mover.Toward(ai, _target);
            if (_body.Mover.GaveUp) { Cancel("stuck"); return false; }
            return true;
        }
        ai.StopMoving();
        var face = _object != null ? _object.transform.position - me : _target - me;
        _body.Humanoid.SetLookDir(face, 0.5f);
        // The first tick at the target only records arrival; acting waits 0.8 s so the farmer has
        // stopped and turned.
        if (_arrivedAt < 0f) { _arrivedAt = Time.time; return true; }
        if (Time.time - _arrivedAt < 0.8f) return true;
        var more = false;
        try { more = Do(); }
        catch (Exception e) { VillagePlugin.Log.LogWarning($"[farmer] {_body.VillagerName}: {_step} failed: {e.Message}"); }
        // true continues the step, with the 0.8 s wait measured afresh; false or an exception ends
        // it without closing the place off.
        if (more) _arrivedAt = Time.time;
        else Cancel();
        return true;
    }

    /// <summary>Raises the inventory's change notification through the
    /// game's own Changed method, so its listeners see the edit.</summary>
    internal static void InventoryChanged(Inventory inv)
    {
        // The arguments are passed as given to the game's Changed method; if it is missing or
        // throws, the edit stands without the notification.
        try { ChangedMethod?.Invoke(inv, new object[] { true, false }); }
        catch { /* the notification is best effort */ }
    }

    /// <summary>
    /// One use of a cultivator: wears it down and tells the village when
    /// it is worn out.
    /// </summary>
    private void UseTool(ItemDrop.ItemData tool)
    {
        if (!tool.m_shared.m_useDurability) return;
        tool.m_durability = Mathf.Max(0, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
        InventoryChanged(Pack);
        if (tool.m_durability <= 0.5f)
            MELVINEX.Village.Village.VillageNet.Notice(
                _body.VillagerName + "'s cultivator is worn out.", _body.transform.position);
    }

    // Takes a farm item lying on the ground into the pack: -1 when it can't,
    // 0 when ownership was only claimed (try again shortly), 1 when taken.
    private static int TakeDrop(ItemDrop d, Inventory pack, Dictionary<string, int> got)
    {
        if (d == null) return -1;
        var z = d.GetComponent<ZNetView>();
        if (z == null || !z.IsValid()) return -1;
        var prefab = Utils.GetPrefabName(d.gameObject);
        if (!FieldWork.IsFarmItem(prefab) || !pack.CanAddItem(d.m_itemData, d.m_itemData.m_stack)) return -1;
        if (!z.IsOwner()) { z.ClaimOwnership(); return 0; }
        // The pack gets a clone, so destroying the drop afterwards leaves the taken stack intact.
        var data = d.m_itemData.Clone();
        if (!TenderJob.AddExact(pack, data)) return -1; // the stack has to arrive whole
        got[prefab] = (got.TryGetValue(prefab, out var n) ? n : 0) + data.m_stack;
        // Destroyed only after the stack was added whole, so a failed add never loses the item.
        ZNetScene.instance.Destroy(d.gameObject);
        return 1;
    }

    // What is gathered of a farm crop adds to that crop's seed budget, by
    // the crop's reinvestment share.
    private static void EarnSeed(MELVINEX.Village.Village.VillageBanner v, Dictionary<string, int> got)
    {
        var farm = Farm.Of(v);
        if (farm == null || got.Count == 0) return;
        var known = farm.Crops;
        foreach (var kv in got)
            if (known.Contains(kv.Key))
                farm.AddSeedBudget(kv.Key,
                    MELVINEX.Village.Core.ReinvestRules.Earned(kv.Value, farm.Reinvest(kv.Key)));
    }

    private bool Do()
    {
        var pack = Pack;
        if (pack == null) return false;
        var v = MELVINEX.Village.Village.VillageBanner.ById(_body.VillageId);
        switch (_step)
        {
#pragma warning disable IDE0010, S1479
            case Step.Harvest:
            {
                // One pick; the drops that fall are gathered on the
                // following ticks.
                if (!_picked)
                {
                    var pk = _object != null ? _object.GetComponent<Pickable>() : null;
                    if (pk == null || FieldWork.IsPicked(pk)) return false;
                    var pz = pk.GetComponent<ZNetView>();
                    _pickedAt = pk.transform.position;
                    // The pick runs through the network view so every peer sees it; what falls is
                    // left for the following ticks to gather within 2.5 units of _pickedAt.
                    pz.InvokeRPC("RPC_Pick", 0); // the game's own pick RPC, seen by everyone
                    // By farming skill, a chance of one extra piece straight
                    // into the pack.
                    if (pk.m_itemPrefab != null
                        && UnityEngine.Random.value < MELVINEX.Village.Core.SkillRules.ExtraChance(_body.SkillLevel("Farming")))
                    {
                        var drop = pk.m_itemPrefab.GetComponent<ItemDrop>();
                        if (drop != null)
                        {
                            var extra = drop.m_itemData.Clone();
                            extra.m_stack = 1;
                            extra.m_dropPrefab = pk.m_itemPrefab;
                            if (TenderJob.AddExact(pack, extra))
                                VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": one more " + pk.m_itemPrefab.name + ".");
                        }
                    }
                    _body.RaiseSkill("Farming", 1f);
                    FieldWork.Invalidate(_field);
                    _picked = true;
                    // _amount is reused here as the count of ownership retries while gathering.
                    _amount = 0;
                    // Returning true keeps the step alive and resets the arrival time, so the
                    // gather runs about 0.8 s later, after the drops have landed.
                    return true; // let the drops settle a beat
                }
                // Gather the fallen items near the plant.
                var got = new Dictionary<string, int>();
                bool any = false;
                foreach (var coll in Physics.OverlapSphere(_pickedAt, 2.5f))
                {
                    var r = TakeDrop(coll?.GetComponentInParent<ItemDrop>(), pack, got);
                    if (r == 0) any = true; // only claimed: look again
                }
                if (got.Count > 0)
                    VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": picked "
                        + string.Join(", ", got.Select(kv => kv.Value + " " + kv.Key)) + ".");
                EarnSeed(v, got);
                // A drop still owned by someone else gets up to four more ticks: _amount is reset
                // to 0 at the pick and counts the retries, so on the fourth the step ends.
                if (any) return ++_amount < 4;
                return false;
            }

            case Step.Gather:
            {
                var got = new Dictionary<string, int>();
                var drop = _object != null ? _object.GetComponent<ItemDrop>() : null;
                // Same retry rule as the harvest: at most four ticks of waiting for ownership,
                // then the step is dropped.
                if (TakeDrop(drop, pack, got) == 0) return ++_amount < 4;
                if (got.Count > 0)
                    VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": picked up "
                        + string.Join(", ", got.Select(kv => kv.Value + " " + kv.Key)) + ".");
                EarnSeed(v, got);
                return false; // the next tick looks again
            }

            case Step.Plant:
            {
                if (_crop == null || _field == null || !_field.IsValid || !HasCost(pack, _crop)) return false;
                var tool = Cultivators(pack).FirstOrDefault(Usable);
                if (tool == null) return false;
                FieldWork.Invalidate(_field);
                // Re-checked at the point of doing: the spot may have been
                // taken since it was chosen.
                var still = FieldWork.EmptySpots(_field, _crop, 999).Any(s =>
                    MELVINEX.Village.Core.VillageRules.DistanceXZ(s.x, s.z, _target.x, _target.z) < 0.05f);
                // A spot taken since it was chosen is marked tried, so the next five minutes of
                // planting pass it over.
                if (!still) { _tried[Key(_target)] = Time.time; return false; }
                // Placed on the ground as the zone system reads it, owned by
                // the banner's creator.
                var spot = _target;
                // Without a zone system the bed goes at the target's own height.
                if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(_target);
                var go = UnityEngine.Object.Instantiate(_crop.Prefab, spot,
                    Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                var piece = go.GetComponent<Piece>();
                // Creator 0 means no banner creator is known, and the piece then keeps whatever
                // creator it spawned with.
                var creator = v != null ? v.GetComponent<Piece>()?.GetCreator() ?? 0L : 0L;
                if (piece != null && creator != 0)
                    piece.SetCreator(creator, default(Splatform.PlatformUserID));
                // What the bed cost comes out of the pack: one seed, or the
                // whole listed set.
                if (_crop.Cost.Count == 0)
                    TenderJob.RemoveExact(pack, _crop.Plan.Seed, 1);
                else
                    foreach (var c in _crop.Cost) TenderJob.RemoveExact(pack, c.Key, c.Value);
                // And out of the farm's seed budget for each of its crops.
                var crops = _field.Crops;
                if (_crop.Cost.Count == 0)
                {
                    // Budgets are kept in hundredths of an item: one seed costs 100, and a cost of
                    // 3 costs 300.
                    if (crops.Contains(_crop.Plan.Seed)) _field.AddSeedBudget(_crop.Plan.Seed, -100);
                }
                else
                    foreach (var c in _crop.Cost)
                        if (crops.Contains(c.Key)) _field.AddSeedBudget(c.Key, -100 * c.Value);
                UseTool(tool);
                _body.RaiseSkill("Farming", 0.5f); // planting works too
                FieldWork.Invalidate(_field); // the bed is real now
                VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": planted " + _crop.Plan.Key + " at "
                    + spot.x.ToString("0.0") + " " + spot.z.ToString("0.0") + " (cultivator "
                    + tool.m_durability.ToString("0") + "/" + tool.GetMaxDurability().ToString("0") + ").");
                return false;
            }

            case Step.Take:
            {
                if (_chest == null || Jobs.Stations.ChestBusy(_chest)) return false;
                // Not ours yet: wait a few ticks for the claim to land.
                if (!Jobs.ChestAccess.Owned(_chest)) { if (++_tries >= 4) { return false; } return true; }
                var n = TenderJob.Move(_chest.GetInventory(), pack, _item, _amount);
                // A chest that yielded nothing is passed over for two minutes so the next pass
                // looks elsewhere.
                if (n <= 0) _avoid[Key(_chest.transform.position)] = Time.time; // nothing there after all
                VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": took " + n + " " + _item + ".");
                return false; // next tick harvests or plants against the new pack
            }

            case Step.Store:
            {
                if (_chest == null || Jobs.Stations.ChestBusy(_chest)) return false;
                if (!Jobs.ChestAccess.Owned(_chest))
                {
                    if (++_tries >= 4) { return false; }
                    // The claim settles within a few ticks: retry.
                    return true;
                }
                var store = v != null ? Jobs.Stations.Chests(v) : new List<Container>();
                var moved = new List<string>();
                foreach (var i in pack.GetAllItems().Where(Storable).ToList())
                {
                    var prefab = Jobs.Stations.PrefabOf(i);
                    // Only what this chest takes among the village's chests.
                    if (!MELVINEX.Village.Jobs.ChestAccess.TakesFn(store, prefab).Invoke(_chest)) continue;
                    var n = TenderJob.Move(pack, _chest.GetInventory(), prefab, i.m_stack);
                    if (n > 0) moved.Add(n + " " + prefab);
                }
                // A chest that took nothing is passed over for two minutes, so StoreStep picks
                // another.
                if (moved.Count == 0) _avoid[Key(_chest.transform.position)] = Time.time;
                VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": stored " + string.Join(", ", moved) + ".");
                return false; // next tick plants
            }

            case Step.Repair:
            {
                if (_object == null) return false;
                var station = _object.GetComponent<CraftingStation>();
                // Every worn cultivator in the pack that this station repairs.
                var fixedTools = 0;
                foreach (var worn in Cultivators(pack))
                {
                    if (!worn.m_shared.m_canBeReparied || worn.m_durability >= worn.GetMaxDurability()) continue;
                    var repairAt = v != null ? RepairStation(v, worn, out _, null) : null;
                    // A tool is mended here only if this is the station its recipe names; others
                    // are left for their own station.
                    if (repairAt == null || station == null || repairAt.m_name != station.m_name) continue; // not this station's repair
                    worn.m_durability = worn.GetMaxDurability();
                    fixedTools++;
                }
                if (fixedTools > 0) InventoryChanged(pack);
                VillagePlugin.Debug("[farmer] " + _body.VillagerName + ": repaired " + fixedTools + " cultivator(s).");
                return false;
            }
#pragma warning restore IDE0010, S1479
        }
        return false;
    }

    private enum Step
    {
        None,
        Harvest,
        Gather,
        Plant,
        Take,
        Store,
        Repair,
    }
}
