using System;
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Jobs
{
    // Runs a village's smelting stations by the orders set on them: fetches
    // their inputs and fuel from the village chests, fills them, collects
    // what they made and puts away what no order wants any more.
    internal class TenderJob : IVillagerJob
    {
        private readonly VillagerBody _body;
        private Step _step = Step.None;
        private Smelter _station;
        private Container _chest;
        private Vector3 _target;
        private float _stepStarted;
        private int _tries;
        private const float Reach = 1.3f;
        private const float StepTimeout = 60f;

        public bool Active => _step != Step.None;
        public Vector3 Target => _target;
        private float _arrivedAt = -1f;

        // Chests tried that gave nothing, keyed by instance id: skipped for
        // a while, then looked at again.
        private readonly Dictionary<int, float> _avoid =
            new Dictionary<int, float>();
        private bool Avoided(Container c)
        {
            // A chest is skipped for 120 seconds after a take or store moved nothing; a null chest
            // never counts as avoided.
            return c != null && _avoid.TryGetValue(
                       c.GetInstanceID(), out float when)
                   && Time.time - when < 120f;
        }

        private readonly Dictionary<string, int> _toTake =
            new Dictionary<string, int>();
        public string Status { get; private set; } = "";
        // The tender working each station, and since when.
        private static readonly Dictionary<Smelter,
                KeyValuePair<TenderJob, float>> Claims =
            new Dictionary<Smelter, KeyValuePair<TenderJob, float>>();
        /// <summary>
        /// A claim only holds while its owner is still active on that same station and younger than
        /// StepTimeout; an ended or moved-on tender's claim is ignored without being removed.
        /// </summary>
        private bool ClaimedByOther(Smelter s)
        {
            return Claims.TryGetValue(s, out KeyValuePair<TenderJob, float> c)
                   && !ReferenceEquals(c.Key, this) && c.Key.Active
                   && ReferenceEquals(c.Key._station, s)
                   && Time.time - c.Value < StepTimeout;
        }
        private List<Container> _chests = new List<Container>();
        private readonly Dictionary<string, int> _inChests =
            new Dictionary<string, int>();
        private readonly Dictionary<string, int> _othersCarry =
            new Dictionary<string, int>();

        public TenderJob(VillagerBody body)
        {
            _body = body;
        }

        private float _blockedAt = -1f;

        private Inventory Pack => _body.Pack != null
            ? _body.Pack.GetInventory()
            : null;

        public void Cancel(string why = "")
        {
            if (_step != Step.None && why.Length > 0)
            {
                VillagePlugin.Debug($"[tender] {_body.VillagerName}: " +
                                    $"stopped {_step} ({why}).");
            }

            _step = Step.None;
            _station = null;
            _chest = null;
            _toTake.Clear();
            _arrivedAt = -1f;
            _emptied = false;
            _steerGo = null;
        }

        private void Survey(VillageBanner v)
        {
            _chests = Stations.Chests(v);
            _inChests.Clear();
            _othersCarry.Clear();
        }

        // One walk over every chest per prefab per survey, not per station.
        private int InChests(string prefab)
        {
            if (!_inChests.TryGetValue(prefab, out int n))
            {
                _inChests[prefab] = n = Stations.CountInChests(
                    _chests, prefab);
            }

            return n;
        }

        // Carried by the other tenders of the village: those with ids
        // sorting before mine only (so two tenders don't both count
        // themselves), or every other one. Kept until the next survey.
        private int OthersCarry(string prefab, bool beforeMeOnly)
        {
            // The prefix keeps the two counting modes apart in one cache; it is cleared by Survey,
            // so counts can be out of date within a pass.
            string tag = (beforeMeOnly ? "<" : "*") + prefab;
            if (_othersCarry.TryGetValue(tag, out int n))
            {
                return n;
            }

            string me = _body.VillagerId;
            string v = _body.VillageId;
            n = 0;
            foreach (VillagerBody b in VillagerBody.All)
            {
                // Only tenders of this village with a usable pack count; villagers in other roles
                // are left out even if they carry the item.
                if (b == null || b == _body || b.Pack == null
                    || b.Pack.GetInventory() == null
                    || b.VillageId != v || b.Role != "tender")
                {
                    continue;
                }

                // Ordinal compare gives every pair of tenders one fixed order, so exactly one of
                // the two counts the other.
                if (beforeMeOnly && string.CompareOrdinal(
                                        b.VillagerId, me) >= 0)
                {
                    continue;
                }

                n += Stations.Count(b.Pack.GetInventory(), prefab);
            }

            _othersCarry[tag] = n;
            return n;
        }

        // What a tender may move out of her pack: nothing equipable, and
        // never food.
        private static bool Movable(ItemDrop.ItemData i)
        {
            return i != null && !i.IsEquipable() && !VillagerPack.IsFood(i);
        }

        // How many of that prefab in a pack she may move.
        private static int Movable(Inventory inv, string prefab)
        {
            return inv.GetAllItems().Where(
                i => Movable(i) && Stations.PrefabOf(i) == prefab).Sum(i => i.m_stack);
        }

        // A pack item is the tender's to part with if it's a material or
        // fuel one of the village's stations actually works. Unknown
        // items are left to whoever put them in the pack.
        private static bool StationItem(ItemDrop.ItemData i,
                                        List<Smelter> village)
        {
            if (!Movable(i))
            {
                return false;
            }

            string prefab = Stations.PrefabOf(i);
            return prefab.Length > 0 && village.Any(s =>
                Stations.IsOutput(s, prefab) || Stations.IsInput(s, prefab)
                || Stations.FuelName(s) == prefab);
        }

        public void Think()
        {
            if (Active)
            {
                // A step that runs past StepTimeout is dropped, which also lets its station's
                // claim lapse for others.
                if (Time.time - _stepStarted > StepTimeout)
                {
                    Cancel("took too long");
                    return;
                }

                // These checks don't return, so both may run; Cancel is harmless to repeat.
                if ((_step == Step.Take || _step == Step.Store)
                    && _chest == null)
                {
                    Cancel("chest gone");
                }

                if ((_step == Step.Fill || _step == Step.Collect)
                    && _station == null)
                {
                    Cancel("station gone");
                }

                return;
            }

            VillageBanner v = VillageBanner.ById(_body.VillageId);
            Inventory pack = Pack;
            if (v == null || pack == null)
            {
                Status = "";
                return;
            }

            // Survey and the chest list come fresh each decision, since chests may have been built
            // or removed since the last one.
            Stations.Prune();
            Survey(v);
            List<Smelter> stations = Stations.In(v).ToList();
            List<Smelter> active = stations.Where(Stations.HasOrders).ToList();
            // Chests that gave nothing a moment ago are skipped.
            List<Container> chests = _chests.Where(c => !Avoided(c)).ToList();
            bool anyArmory = ChestAccess.AnyArmory(_chests);
            Vector3 me = _body.transform.position;
            // --- put by anything none of the stations want any more ---
            string stuck = "";
            // Putting away comes before any other work; the first spare item that has a chest
            // begins a store step. A reason is kept only for the first item with nowhere to go.
            foreach (KeyValuePair<string, int> k in Spare(active, stations,
                                                          pack))
            {
                Container c = BestChestFor(chests, k.Key, me, anyArmory);
                if (c != null)
                {
                    Begin(Step.Store, null, c,
                          $"storing {Stations.ItemName(k.Key)}");
                    return;
                }

                if (stuck.Length == 0)
                {
                    stuck = NoRoomFor(chests, k.Key, anyArmory);
                }
            }
            // Status is left as it was when nothing is stuck; the later branches set it then.
            if (stuck.Length > 0)
            {
                Status = stuck;
            }

            if (active.Count == 0)
            {
                if (stuck.Length == 0)
                {
                    Status = "no station has an order";
                }

                return;
            }

            // --- collect at the station that has something waiting ---
            List<Smelter> near = active.Where(s => !ClaimedByOther(s))
                .OrderBy(s => (s.transform.position - me).sqrMagnitude).ToList();
            foreach (Smelter s in near)
            {
                // Finished output counts whether still in the station or already lying near its
                // output point.
                int done = Stations.Waiting(s) + Stations.Spilled(
                    s, OutputRadius).Sum(d => d.m_itemData.m_stack);
                // While the station still has input queued, she waits until at least CollectAt
                // finished items pile up; once the queue is empty any amount is collected.
                if (done <= 0 || (done < CollectAt
                                  && Stations.Queued(s) > 0))
                {
                    continue;
                }

                // Collecting is skipped when none of the station's outputs would fit even one in
                // the pack.
                if (!RoomFor(pack, s))
                {
                    continue;
                }

                Begin(Step.Collect, s, null,
                      $"collecting at the {Stations.Name(s)}");
                return;
            }

            // --- fill from what the pack already carries ---
            foreach (Smelter s in near)
            {
                if (WantFromPack(s, pack).Count > 0)
                {
                    Begin(Step.Fill, s, null,
                          $"filling the {Stations.Name(s)}");
                    return;
                }
            }

            // --- fetch fuel for a station that has ore but can't burn ---
            foreach (Smelter s in near)
            {
                string fuel = Stations.FuelName(s);
                if (fuel.Length == 0 || Stations.Queued(s) <= 0)
                {
                    continue;
                }

                // Fuel already carried is taken off, so a tender who holds enough goes on to the
                // fill step instead of fetching more.
                int need = StationOrders.FuelToAdd(
                               s.m_fuelPerProduct, Stations.Queued(s),
                               Stations.Fuel(s), s.m_maxFuel)
                           - Stations.Count(pack, fuel);
                // Fetches only when the station cannot burn even one product's worth now; a
                // station with some fuel left is fed through the normal order round.
                if (need <= 0 || Stations.Fuel(s) >= s.m_fuelPerProduct)
                {
                    continue;
                }

                Container c = chests
                    .Where(ch => !Stations.ChestBusy(ch)
                                 && Stations.Count(ch.GetInventory(),
                                     fuel) > 0)
                    .OrderBy(ch => (ch.transform.position - me).sqrMagnitude)
                    .FirstOrDefault();
                if (c == null)
                {
                    Status = $"no {Stations.ItemName(fuel)} in the " +
                             "village chests";
                    continue;
                }

                _toTake.Clear();
                _toTake[fuel] = Mathf.Min(need, Stations.Count(
                    c.GetInventory(), fuel));
                Begin(Step.Take, s, c,
                      $"fetching {Stations.ItemName(fuel)} " +
                      $"for the {Stations.Name(s)}");
                return;
            }

            // --- feed the stations in turn ---
            // A station's turn passes if there's nothing in the chests for
            // what it wants.
            Smelter run = null;
            StationOrder o = null;
            string lacking = "";
            List<Smelter> round = near.OrderBy(
                s => s.GetInstanceID()).ToList();
            for (int r = 0; r < round.Count && run == null; r++)
            {
                // Stations are visited in instance-id order starting at _turn, so with three
                // stations and _turn 1 the order is 1, 2, 0; the modulo keeps the index in range
                // for any r below the count.
                Smelter s = round[(_turn + r) % round.Count];
                foreach (StationOrder so in Stations.Orders(s))
                {
                    string orderInput = Stations.InputFor(s, so.Output);
                    if (orderInput.Length == 0 || Want(s, so, pack) <= 0)
                    {
                        continue;
                    }

                    // When the queue has less room than the smaller of 3 and the order's deficit
                    // and already holds something, the whole station is passed over for now rather
                    // than fetching a handful; e.g. max 10, queued 8, need 5 gives 2 < 3, so it
                    // waits.
                    if (s.m_maxOre - Stations.Queued(s)
                        < Mathf.Min(3, Need(s, so, pack))
                        && Stations.Queued(s) > 0)
                    {
                        // Only a little room left: let it work before
                        // fetching more.
                        break;
                    }

                    if (!chests.Any(c => !Stations.ChestBusy(c)
                                         && Stations.Count(
                                             c.GetInventory(), orderInput) > 0))
                    {
                        lacking = Stations.ItemName(orderInput);
                        continue;
                    }

                    run = s;
                    o = so;
                    // The next turn starts just past the station chosen: with _turn 1 and r 1
                    // (station 2 chosen) and three stations it becomes (1+1+1)%3 = 0. Max(1, …)
                    // only guards the modulo, since the loop never runs on an empty round.
                    _turn = (_turn + r + 1) % Mathf.Max(1, round.Count);
                    break;
                }
            }

            if (run == null)
            {
                if (stuck.Length == 0)
                {
                    Status = lacking.Length > 0
                        ? $"no {lacking} in the village chests"
                        : "all orders are on their way";
                }

                return;
            }

            // Fetch from the nearest chest holding the input, with fuel
            // from the same chest.
            string input = Stations.InputFor(run, o.Output);
            string fuelName = Stations.FuelName(run);
            int want = Want(run, o, pack);
            // First() cannot throw here: the order was chosen only when some chest that is not
            // busy and not avoided held its input, and nothing in between changes the chests.
            Container inputChest = chests
                .Where(c => !Stations.ChestBusy(c)
                            && Stations.Count(c.GetInventory(), input) > 0)
                .OrderBy(c => (c.transform.position - me).sqrMagnitude)
                .First();
            _toTake.Clear();
            int fetch = Mathf.Min(want, Stations.Count(inputChest.GetInventory(),
                                                   input));
            fetch = Mathf.Min(fetch, Mathf.Max(0, FreeSlots(pack))
                               * StackSize(input));
            if (fetch > 0)
            {
                _toTake[input] = fetch;
            }

            if (fuelName.Length > 0)
            {
                // Fuel is worked out for the queue plus what is about to be fetched, less the fuel
                // already in the pack, and comes only from the same chest so one walk serves both.
                int need = StationOrders.FuelToAdd(
                               run.m_fuelPerProduct, Stations.Queued(run) + fetch,
                               Stations.Fuel(run), run.m_maxFuel)
                           - Stations.Count(pack, fuelName);
                Container cf = Stations.Count(inputChest.GetInventory(), fuelName) > 0
                    ? inputChest : null;
                if (need > 0 && cf != null)
                {
                    _toTake[fuelName] = Mathf.Min(need, Stations.Count(
                        cf.GetInventory(), fuelName));
                }
            }

            // Empty when the pack has no free slot for the input and no fuel is needed from that
            // chest; nothing is begun and she reports a full pack.
            if (_toTake.Count == 0)
            {
                Status = "my pack is full";
                return;
            }

            Begin(Step.Take, run, inputChest,
                  $"fetching {Stations.ItemName(input)} " +
                  $"for the {Stations.Name(run)} " +
                  $"({StationOrderList.Describe(o, Stations.ItemName)})");
        }

        // What one order's output is still missing: the chests, the
        // station's queue, what waits at it for Keep orders, and what the
        // tenders hold. Mine counts when asked; others count when they come
        // before me, or always (for the putting away).
        private int Deficit(Smelter s, StationOrder o, Inventory pack,
                            bool mine, bool othersBeforeMeOnly)
        {
            string input = Stations.InputFor(s, o.Output);
            // Counts what is already under way for this order: queued input, my own pack if asked,
            // and the other tenders' packs. Queued and carried input is set against the output
            // target as if each unit makes one output.
            int held = Stations.QueuedOf(s, input)
                       + (mine ? Stations.Count(pack, input) : 0)
                       + OthersCarry(input, othersBeforeMeOnly);
            // A Keep order aims at a standing amount, so finished output lying at the station,
            // waiting in it or carried by any tender counts toward the target as well.
            if (o.Mode == OrderMode.Keep)
            {
                int done = Stations.Spilled(s, OutputRadius)
                           .Where(d => Utils.GetPrefabName(d.gameObject)
                                       == o.Output)
                           .Sum(d => d.m_itemData.m_stack)
                           + (Stations.WaitingIs(s, input, o.Output)
                               ? Stations.Waiting(s) : 0);
                held += done + Stations.Count(pack, o.Output)
                        + OthersCarry(o.Output, false);
            }

            // Per mode, StationOrders works the shortfall out of the target, the output in the
            // chests, the count made so far and what is held; the result may be zero or below.
            return StationOrders.Deficit(
                o.Mode, o.Target, InChests(o.Output), o.Made, held);
        }

        // How many of this order's input to fetch at once: the deficit, no
        // more than the station's queue takes.
        private int Want(Smelter s, StationOrder o, Inventory pack)
        {
            return Mathf.Max(0, Mathf.Min(
                Deficit(s, o, pack, true, false),
                s.m_maxOre - Stations.Queued(s)));
        }

        // The whole deficit, not limited by the station's room.
        private int Need(Smelter s, StationOrder o, Inventory pack)
        {
            return Mathf.Max(0, Deficit(s, o, pack, true, false));
        }

        // What of the pack goes into the station: each order's share of
        // its deficit within the station's room, then the fuel to burn it.
        private Dictionary<string, int> WantFromPack(Smelter s,
                                                     Inventory pack)
        {
            Dictionary<string, int> want =
                new Dictionary<string, int>();
            int free = Mathf.Max(0,
                s.m_maxOre - Stations.Queued(s));
            int goingIn = 0;
            foreach (StationOrder o in Stations.Orders(s))
            {
                string input = Stations.InputFor(s, o.Output);
                if (input.Length == 0)
                {
                    continue;
                }

                int have = Movable(pack, input)
                           - (want.TryGetValue(input, out int q) ? q : 0);
                // Deficit is taken without my pack but with the tenders sorting before me, so two
                // tenders at one station don't both load the same share; have drops what an
                // earlier order of this station already took from the pack for the same input.
                int n = StationOrders.PutIn(
                    Deficit(s, o, pack, false, true), have, free);
                if (n > 0)
                {
                    want[input] = (want.TryGetValue(input, out int c)
                        ? c : 0) + n;
                    free -= n;
                    goingIn += n;
                }
            }

            // Fuel in the pack too, for what goes in.
            string fuel = Stations.FuelName(s);
            if (fuel.Length > 0)
            {
                // Fuel for the queue plus what goes in on this pass, no more than the pack can
                // give up.
                int n = Mathf.Min(StationOrders.FuelToAdd(
                                      s.m_fuelPerProduct, Stations.Queued(s)
                                      + goingIn, Stations.Fuel(s),
                                      s.m_maxFuel),
                                  Movable(pack, fuel));
                if (n > 0)
                {
                    want[fuel] = n;
                }
            }

            return want;
        }

        // What the pack holds of the stations' items that no order wants.
        private Dictionary<string, int> Spare(List<Smelter> stations,
                                              List<Smelter> village,
                                              Inventory pack)
        {
            Dictionary<string, int> need =
                new Dictionary<string, int>();
            void Add(string item, int q)
            {
                if (q > 0)
                {
                    need[item] = (need.TryGetValue(item, out int c)
                        ? c : 0) + q;
                }
            }

            foreach (Smelter s in stations)
            {
                int free = Mathf.Max(0, s.m_maxOre - Stations.Queued(s));
                int goingIn = 0;
                foreach (StationOrder o in Stations.Orders(s))
                {
                    string input = Stations.InputFor(s, o.Output);
                    if (input.Length == 0)
                    {
                        continue;
                    }

                    // Never by more than the chests and pack actually hold:
                    // what isn't there can't be protected as spare.
                    int n = Mathf.Min(
                        Mathf.Max(0, Deficit(s, o, pack, false, true)),
                        InChests(input) + Stations.Count(pack, input));
                    Add(input, n);
                    goingIn += n;
                }

                // Fuel stays covered for what its station will burn.
                string fuel = Stations.FuelName(s);
                if (fuel.Length > 0)
                {
                    // Fuel is reserved only for what the station can actually take, the smaller of
                    // its free room and what the orders would add.
                    Add(fuel, StationOrders.FuelToAdd(
                        s.m_fuelPerProduct, Stations.Queued(s)
                        + Mathf.Min(free, goingIn), Stations.Fuel(s),
                        s.m_maxFuel));
                }
            }

            Dictionary<string, int> spare =
                new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in pack.GetAllItems())
            {
                if (!StationItem(it, village))
                {
                    continue;
                }

                string prefab = Stations.PrefabOf(it);
                // Each prefab is worked out once, over all its stacks, however many stacks the
                // pack holds.
                if (spare.ContainsKey(prefab))
                {
                    continue;
                }

                // The amount to put away is what the pack has of this station item beyond what the
                // orders and fuel still need.
                int n = StationOrders.Spare(
                    CountStationItems(pack, prefab, village),
                    need.TryGetValue(prefab, out int q) ? q : 0);
                if (n > 0)
                {
                    spare[prefab] = n;
                }
            }

            return spare;
        }

        private static int CountStationItems(Inventory pack, string prefab,
                                             List<Smelter> stations)
        {
            return pack.GetAllItems().Where(
                       i => Stations.PrefabOf(i) == prefab
                            && StationItem(i, stations))
                .Sum(i => i.m_stack);
        }

        // Room in the pack for something the station makes.
        private static bool RoomFor(Inventory pack, Smelter s)
        {
            foreach (string n in Stations.Outputs(s))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(n);
                if (prefab != null && pack.CanAddItem(prefab, 1))
                {
                    return true;
                }
            }

            return false;
        }

        private void Begin(Step step, Smelter s, Container c,
                           string status)
        {
            _step = step;
            _station = s;
            _chest = c;
            _stepStarted = Time.time;
            _arrivedAt = -1f;
            _emptied = false;
            _steerGo = null;
            // Claims are stamped with the start time; a step longer than StepTimeout loses its
            // claim just as it times out.
            _tries = 0;
            if (s != null)
            {
                Claims[s] = new KeyValuePair<TenderJob, float>(
                    this, Time.time);
            }

            Status = status;
            // The walk point is set once per step; Steer measures reach against the live bounds,
            // not against this point.
            _target = ApproachPoint(TargetObject(), _body.transform.position);
            VillagePlugin.Debug(
                $"[tender] {_body.VillagerName}: {status}.");
        }

        // Walk to the station or chest, stop, look at it, work.
        public bool Steer(BaseAI ai)
        {
            if (!Active)
            {
                return false;
            }

            Vector3 me = _body.transform.position;
            GameObject go = TargetObject();
            if (go == null)
            {
                Cancel("target gone");
                return false;
            }

            // Measure the target's bounds once per target.
            if (!ReferenceEquals(_steerGo, go))
            {
                _steerGo = go;
                _steerBounds = SolidBounds(go);
            }

            Vector3 cp = go.transform.position;
            if (EdgeDistance(go, me, _steerBounds) > Reach)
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
            _body.Humanoid.SetLookDir(cp - me, 0.5f);
            // The first frame in reach only records arrival; work starts after ReachPause.
            if (_arrivedAt < 0f)
            {
                _arrivedAt = Time.time;
                return true;
            }

            // Wait a moment before handling things.
            if (Time.time - _arrivedAt < ReachPause)
            {
                return true;
            }
            bool more = false;
            // A throw while handling items is logged and ends the step, so one bad item doesn't
            // keep the tender stuck at the spot.
            try
            {
                more = Do();
            }
            catch (Exception e)
            {
                VillagePlugin.Log.LogWarning(
                    $"[tender] {_body.VillagerName}: {_step} failed: " +
                    e.Message);
            }

            if (more)
            {
                // More to do at the same spot: wait again, then go on.
                _arrivedAt = Time.time;
                return true;
            }

            // Steer still returns true on this frame because the tender stopped and handled the
            // step.
            Cancel(""); // reason already logged where it could be
            return true;
        }

        // One pass at what the step is doing, at the station or chest.
        // Returns true if there's more to do there.
        private bool Do()
        {
            Inventory pack = Pack;
            if (pack == null)
            {
                return false;
            }

            switch (_step)
            {
                case Step.Take:
                    if (_chest == null || Stations.ChestBusy(_chest))
                    {
                        return false;
                    }

                    // Each step may try an unowned chest four times, ReachPause apart, before it
                    // ends with the chest untouched and not avoided.
                    if (!ChestAccess.Owned(_chest))
                    {
                        // A chest not yet owned: try again a few times
                        // before giving up on it.
                        return ++_tries < 4;
                    }

                    Inventory chest = _chest.GetInventory();
                    int moved = 0;
                    foreach (KeyValuePair<string, int> k in _toTake)
                    {
                        int n = Move(chest, pack, k.Key, k.Value);
                        moved += n;
                        VillagePlugin.Debug(
                            $"[tender] {_body.VillagerName}: took {n} " +
                            $"{k.Key} from a chest.");
                    }

                    if (moved == 0)
                    {
                        // Nothing came of it: leave it alone for a couple
                        // of minutes.
                        _avoid[_chest.GetInstanceID()] = Time.time;
                    }

                    break;

                case Step.Fill:
                    if (_station == null)
                    {
                        return false;
                    }

                    ZNetView nv = _station.GetComponent<ZNetView>();
                    VillageBanner villageOf = VillageBanner.ById(_body.VillageId);
                    if (villageOf == null || nv == null || !nv.IsValid())
                    {
                        return false;
                    }

                    // Measure fresh, then put in what the pack holds for
                    // this station.
                    Survey(villageOf);
                    string stationFuel = Stations.FuelName(_station);
                    List<string> done = new List<string>();
                    foreach (KeyValuePair<string, int> k
                             in WantFromPack(_station, pack))
                    {
                        // Only movable pack items are taken, so equipment and food of the same
                        // prefab stay with her; one RPC is sent per item taken.
                        int n = RemoveExact(pack, k.Key, k.Value, Movable);
                        for (int i = 0; i < n; i++)
                        {
                            if (k.Key == stationFuel)
                            {
                                nv.InvokeRPC("RPC_AddFuel");
                            }
                            else
                            {
                                nv.InvokeRPC("RPC_AddOre", k.Key, false);
                            }
                        }

                        if (n > 0)
                        {
                            // Loading raises her smelting skill.
                            _body.RaiseSkill("Smelting", 0.2f * n);
                        }

                        done.Add($"{n} {k.Key}");
                    }

                    // Keep her smelting skill on the station when it moved
                    // by more than half a level.
                    float skill = _body.SkillLevel("Smelting");
                    // The value is written to the station's ZDO only after a change of more than
                    // half a level, so a steady skill doesn't claim ownership on every fill.
                    if (Mathf.Abs(nv.GetZDO().GetFloat(
                                      "txcv_smelt", 0f)
                                  - skill) > 0.5f)
                    {
                        if (!nv.IsOwner())
                        {
                            nv.ClaimOwnership();
                        }

                        nv.GetZDO().Set(
                            "txcv_smelt", skill);
                    }

                    VillagePlugin.Debug($"[tender] {_body.VillagerName}: " +
                        $"put {(done.Count > 0 ? string.Join(", ", done.ToArray())
                                : "nothing")} in the "
                        + $"{Stations.Name(_station)}.");
                    break;

                case Step.Collect:
                    if (_station == null)
                    {
                        return false;
                    }

                    // Have the station drop what it finished, once, and
                    // pick it up on the next pass.
                    if (Stations.Waiting(_station) > 0 && !_emptied)
                    {
                        _station.GetComponent<ZNetView>().InvokeRPC("RPC_EmptyProcessed");
                        _emptied = true;
                        return true;
                    }
                    _emptied = false;

                    // Then pick up what lies at the output, quality and
                    // variant kept, by cloning the item.
                    int taken = 0;
                    foreach (ItemDrop d in Stations.Spilled(_station, OutputRadius))
                    {
                        ZNetView pnv = d.GetComponent<ZNetView>();
                        if (pnv == null || !pnv.IsValid())
                        {
                            continue;
                        }

                        GameObject prefab = ObjectDB.instance
                            .GetItemPrefab(Utils.GetPrefabName(d.gameObject));
                        if (prefab == null)
                        {
                            continue;
                        }

                        // The clone keeps quality and variant; the drop prefab is filled in when
                        // absent, since the pack needs one for the item.
                        ItemDrop.ItemData it = d.m_itemData.Clone();
                        if (it.m_dropPrefab == null)
                        {
                            it.m_dropPrefab = prefab;
                        }

                        if (it.m_stack <= 0 || !pack.CanAddItem(it, it.m_stack))
                        {
                            continue;
                        }

                        // Ownership is claimed before the drop is destroyed; the drop is destroyed
                        // only when the pack accepted the whole stack.
                        pnv.ClaimOwnership();
                        if (pack.AddItem(it))
                        {
                            ZNetScene.instance.Destroy(d.gameObject);
                            taken += it.m_stack;
                        }
                    }

                    VillagePlugin.Debug(
                        $"[tender] {_body.VillagerName}: collected " +
                        $"{taken} at the {Stations.Name(_station)}.");
                    break;

                case Step.Store:
                    if (_chest == null || Stations.ChestBusy(_chest))
                    {
                        return false;
                    }

                    // Measure again: another tender may have made these
                    // items wanted since the step began.
                    VillageBanner village = VillageBanner.ById(_body.VillageId);
                    if (village == null)
                    {
                        return false;
                    }

                    Survey(village);
                    List<Smelter> stations = Stations.In(village).ToList();
                    // Spare is worked out again at the chest with fresh counts, so something that
                    // became wanted since the step began stays in the pack.
                    Dictionary<string, int> spare =
                        Spare(stations.Where(Stations.HasOrders).ToList(), stations,
                              pack);
                    // This comes after the spare count so that a retry still measures afresh.
                    if (!ChestAccess.Owned(_chest))
                    {
                        return ++_tries < 4;
                    }

                    Inventory inv = _chest.GetInventory();
                    int put = 0;
                    foreach (KeyValuePair<string, int> k in spare)
                    {
                        // Every spare item is checked against this chest's rules, since the chest
                        // was picked for one item only.
                        if (!ChestAccess.TakesFn(_chests, k.Key)(_chest))
                        {
                            continue;
                        }

                        int n = Move(pack, inv, k.Key, k.Value);
                        put += n;
                        VillagePlugin.Debug(
                            $"[tender] {_body.VillagerName}: stored {n} " +
                            $"{k.Key}.");
                    }

                    if (put == 0)
                    {
                        _avoid[_chest.GetInstanceID()] = Time.time;
                    }

                    break;
            }

            return false;
        }

        private const float ReachPause = 0.8f;
        private bool _blocked;
        private bool _emptied;

        // How far from the station a dropped item counts as its output.
        private const float OutputRadius = 2.5f;
        private const int CollectAt = 5;

        // Whose turn it is to be fed, so two stations that both want
        // something don't starve behind whoever sorts first.
        private int _turn;
        private static int _mask;

        // True if something solid stands between two points.
        internal static bool Blocked(Vector3 a, Vector3 b)
        {
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "piece");
            }

            // Cast at about waist height so low things on the floor don't count; trigger colliders
            // and characters never count as a block.
            Vector3 from = a + Vector3.up * 0.8f;
            Vector3 to = b + Vector3.up * 0.8f;
            RaycastHit[] hits = Physics.RaycastAll(
                from, to - from, Vector3.Distance(from, to), _mask);
            foreach (RaycastHit h in hits)
            {
                if (h.collider != null && !h.collider.isTrigger
                    && h.collider.GetComponentInParent<Character>() == null)
                {
                    return true;
                }
            }

            return false;
        }

        private GameObject TargetObject()
        {
            if (_chest != null)
            {
                return _chest.gameObject;
            }

            if (_station == null)
            {
                return null;
            }

            // At the output point when collecting.
            if (_step == Step.Collect && _station.m_outputPoint != null)
            {
                return _station.m_outputPoint.gameObject;
            }

            // The add-ore switch is the station's own walk-up point.
            if (_step == Step.Fill && _station.m_addOreSwitch != null)
            {
                return _station.m_addOreSwitch.gameObject;
            }

            return _station.gameObject;
        }

        // The solid colliders of the whole piece, merged.
        internal static Bounds SolidBounds(GameObject go)
        {
            // Bounds cover every enabled solid collider of the whole piece, not just the child
            // given. With none, the result is a zero-size box at the object's position.
            Transform root = go.GetComponentInParent<Piece>()
                ? go.GetComponentInParent<Piece>().transform
                : go.transform;
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in root.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled)
                {
                    continue;
                }

                if (!any)
                {
                    b = c.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(c.bounds);
                }
            }

            return b;
        }

        internal static float EdgeDistance(GameObject go, Vector3 p)
        {
            return EdgeDistance(go, p, SolidBounds(go));
        }

        // How close p is to the thing on the ground plane: a colliderless
        // part of a station by its position, anything else by the nearest
        // point of its bounds, a switch also by its own position.
        internal static float EdgeDistance(GameObject go, Vector3 p,
                                           Bounds b)
        {
            // A station part without its own collider is measured by distance to its position less
            // 0.8, the same 0.8 ApproachPoint steps out, so standing at that point counts as in
            // reach.
            if (go.GetComponent<Collider>() == null
                && go.GetComponentInParent<Smelter>() != null
                && go.GetComponent<Switch>() == null)
            {
                return Mathf.Max(
                    0f, VillageRules.DistanceXZ(p.x, p.z,
                        go.transform.position.x, go.transform.position.z)
                        - 0.8f);
            }

            Vector3 top = new Vector3(p.x, b.center.y, p.z);
            Vector3 surface = b.ClosestPoint(top);
            // For a switch the nearer of its own position and the piece's bounds is used, so
            // reaching either side counts.
            float toSwitch = go.GetComponent<Switch>()
                        ? VillageRules.DistanceXZ(p.x, p.z,
                            go.transform.position.x, go.transform.position.z)
                        : float.MaxValue;
            return Mathf.Min(VillageRules.DistanceXZ(p.x, p.z,
                                surface.x, surface.z), toSwitch);
        }

        // A step off a side of a box, XZ, at the thing's height: where
        // she stands to put hands on a chest, not on top of it.
        private static Vector3 Beside(Bounds b, Vector3 c, Vector3 dir)
        {
            // Taking the box point closest to one far along dir gives the box edge in that
            // direction; 0.9 steps beyond it.
            Vector3 surface = b.ClosestPoint(b.center + dir * 50f);
            return new Vector3(surface.x, c.y, surface.z) + dir * 0.9f;
        }

        // Turns tried around a chest indoors, looking for a clear side.
        private static readonly float[] AroundSteps =
            new float[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

        private GameObject _steerGo;
        private Bounds _steerBounds;

        // Where to walk: beside the thing, standing on the floor.
        internal static Vector3 ApproachPoint(GameObject go, Vector3 from)
        {
            if (go == null)
            {
                return from;
            }

            Vector3 c = go.transform.position;
            Bounds b = SolidBounds(go);
            Vector3 p;
            if (go.GetComponent<Collider>() == null
                && go.GetComponentInParent<Smelter>() != null
                && go.GetComponent<Switch>() == null)
            {
                // A colliderless part of a station: step out from the
                // station's centre, or toward the tender.
                Smelter sm = go.GetComponentInParent<Smelter>();
                Vector3 dir = c - sm.transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = from - c;
                    dir.y = 0f;
                }

                p = c + dir.normalized * 0.8f;
            }
            else if (go.GetComponent<Switch>() != null)
            {
                // A switch: step out from the bounds' centre, or toward
                // the tender.
                Vector3 dir = c - b.center;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = from - c;
                    dir.y = 0f;
                }

                p = c + dir.normalized * 1.0f;
            }
            else
            {
                // A chest or anything else: stand beside its bounds, on
                // the side facing the tender.
                Vector3 dir = from - b.center;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    dir = Vector3.forward;
                }

                dir.Normalize();
                p = Beside(b, c, dir);
                // Indoors, go around to a side that is indoors and not
                // walled off from the chest.
                if (VillagerDoors.Indoors(c))
                {
                    // Eight turns up to a full half-turn are tried in order; the first side that
                    // is indoors and has a clear line from the box edge wins, or else the side
                    // facing her stays.
                    for (int i = 0; i < AroundSteps.Length; i++)
                    {
                        Vector3 d = Quaternion.Euler(
                            0f, AroundSteps[i], 0f) * dir;
                        Vector3 at = Beside(b, c, d);
                        if (VillagerDoors.Indoors(at) && !Blocked(
                                new Vector3(b.center.x, c.y, b.center.z)
                                + d * Mathf.Max(
                                    b.extents.x, b.extents.z), at))
                        {
                            p = at;
                            break;
                        }
                    }
                }

                // And not in a fire.
                p = VillagerMover.OutOfFire(p, dir);
            }

            // Stand on the ground, not at the object's root height.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(p, out float h, 1000)
                && Mathf.Abs(h - c.y) < 1.5f)
            {
                p.y = h;
            }
            else
            {
                p.y = c.y;
            }

            return p;
        }

        // Moves up to n of a prefab from one inventory to another, as much
        // as fits; returns how many moved.
        internal static int Move(Inventory from, Inventory to, string prefab,
                                 int n)
        {
            int got = 0;
            // The list is copied first because items are removed from the inventory while it is
            // being walked.
            foreach (ItemDrop.ItemData it in from.GetAllItems().Where(
                i => Stations.PrefabOf(i) == prefab).ToList())
            {
                if (got >= n)
                {
                    break;
                }

                // Only as much as fits is moved, and the source loses items only after the target
                // took the whole copy, so nothing is lost or made twice.
                int fit = Fits(to, it, Mathf.Min(n - got, it.m_stack));
                if (fit <= 0)
                {
                    continue;
                }

                ItemDrop.ItemData copy = it.Clone();
                copy.m_stack = fit;
                if (AddExact(to, copy))
                {
                    from.RemoveItem(it, fit);
                    got += fit;
                }
            }

            return got;
        }

        // Adds the item only if all of it fits.
        internal static bool AddExact(Inventory to, ItemDrop.ItemData item)
        {
            if (to == null || item == null || item.m_stack <= 0
                || !to.CanAddItem(item, item.m_stack))
            {
                return false;
            }

            return to.AddItem(item);
        }

        internal static int RemoveExact(Inventory inv, string prefab, int n,
                                        Func<ItemDrop.ItemData, bool> which = null)
        {
            int removed = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(
                i => Stations.PrefabOf(i) == prefab
                     && (which == null || which(i))).ToList())
            {
                if (removed >= n)
                {
                    break;
                }

                int take = Mathf.Min(n - removed, it.m_stack);
                if (inv.RemoveItem(it, take))
                {
                    removed += take;
                }
            }

            return removed;
        }

        // How much of an item fits in an inventory, at most want.
        internal static int Fits(Inventory to, ItemDrop.ItemData it, int want)
        {
            if (want <= 0)
            {
                return 0;
            }

            // CanAddItem is assumed to hold for every smaller count once it holds for one; the
            // search then finds the largest count that fits. Example: want 50, 37 fit, so lo ends
            // at 37. If not even one fits it returns 0.
            if (to.CanAddItem(it, want))
            {
                return want;
            }

            int lo = 0;
            int hi = want;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (to.CanAddItem(it, mid))
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        // The display name of whatever has that prefab: off the pack item
        // itself, or, for one that isn't carried, off its ItemDrop prefab.
        internal static string ItemNameOf(Inventory inv, string prefab)
        {
            ItemDrop.ItemData onPack = inv.GetAllItems().FirstOrDefault(
                i => Stations.PrefabOf(i) == prefab);
            if (onPack != null)
            {
                return onPack.m_shared.m_name;
            }

            GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
            return p != null ? p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name
                             : prefab;
        }

        internal static int StackSize(string prefab)
        {
            GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
            return p != null
                ? Mathf.Max(1, p.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize)
                : 1;
        }

        internal static int FreeSlots(Inventory inv)
        {
            // Counts empty slots as grid size less stacks held, since each stack takes one slot.
            return inv.GetWidth() * inv.GetHeight() - inv.GetAllItems().Count;
        }

        // Where that item is to go: a chest that takes it and has room,
        // preferably one holding some already, nearest first.
        private Container BestChestFor(List<Container> chests, string prefab)
        {
            return BestChestFor(chests, prefab, _body.transform.position);
        }

        internal static Container BestChestFor(List<Container> chests,
                                               string prefab, Vector3 from)
        {
            return BestChestFor(chests, prefab, from, ChestAccess.AnyArmory(chests));
        }

        // Whether the village has an armory is passed on to the chests'
        // rules for what they take.
        internal static Container BestChestFor(List<Container> chests,
                                               string prefab, Vector3 from,
                                               bool anyArmory)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null)
            {
                return null;
            }

            Func<Container, bool> takes =
                ChestAccess.TakesFn(prefab, anyArmory);
            List<Container> fits = chests.Where(
                c => c != null && !Stations.ChestBusy(c)
                     && takes(c)
                     && c.GetInventory().CanAddItem(go, 1)).ToList();
            // An expedition board only when no other chest will do.
            if (fits.Any(c => c.GetComponent<MELVINEX.Village.Expeditions.ExpeditionBoard>() == null))
            {
                fits = fits.Where(c => c.GetComponent<MELVINEX.Village.Expeditions.ExpeditionBoard>() == null).ToList();
            }
            // A chest already holding that item comes first, nearest first, so stock is kept
            // together; otherwise the nearest with room.
            return fits.Where(c => Stations.Count(c.GetInventory(), prefab) > 0)
                       .OrderBy(c => (c.transform.position - from).sqrMagnitude)
                       .FirstOrDefault()
                   ?? fits.OrderBy(
                             c => (c.transform.position - from).sqrMagnitude)
                       .FirstOrDefault();
        }

        // The first of the prefabs some chest will take, and that chest;
        // null and a why if none has somewhere to go.
        internal static Container ChestForAny(
            List<Container> chests, IEnumerable<string> prefabs,
            Vector3 from, bool anyArmory, out string prefab, out string why)
        {
            prefab = "";
            why = "";
            foreach (string p in prefabs.Where(x => !string.IsNullOrEmpty(x))
                                        .Distinct())
            {
                Container c = BestChestFor(chests, p, from, anyArmory);
                if (c != null)
                {
                    prefab = p;
                    why = "";
                    return c;
                }

                if (why.Length == 0)
                {
                    why = NoRoomFor(chests, p, anyArmory);
                }
            }

            return null;
        }

        // Why nothing could take this: no chest in the village takes it
        // at all, or none has room for it.
        internal static string NoRoomFor(List<Container> chests,
                                         string prefab, bool anyArmory)
        {
            if (!chests.Any(c => c != null
                                 && ChestAccess.Takes(c, prefab, anyArmory)))
            {
                return $"no chest takes {Stations.ItemName(prefab)}";
            }

            return $"no room in the village chests for " +
                   Stations.ItemName(prefab);
        }

        // "no room in..." and "no chest takes..." alike.
        internal static bool IsNoRoom(string status)
        {
            // Matches the two messages NoRoomFor returns by their opening words; changing either
            // wording breaks this check.
            return status.StartsWith("no room")
                   || status.StartsWith("no chest takes");
        }

        // Clearing the claims when the world changes, or dropping those
        // left behind.
        internal static void Sweep(bool reset)
        {
            if (reset)
            {
                Claims.Clear();
            }
            else
            {
                // A removed station leaves its claim behind, as does a
                // tender that is no more, or one that ran out of time.
                StaticSweep.DropWhere(Claims,
                    (k, c) => k == null || c.Key == null
                              || Time.time - c.Value >= StepTimeout);
            }
        }

        private enum Step
        {
            None,
            Take,
            Fill,
            Collect,
            Store
        }
    }
}
