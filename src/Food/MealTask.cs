using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;

namespace MELVINEX.Village.Food;

/// <summary>A villager eats from the village pantry: walk to it, take the meal, eat it there.</summary>
internal class MealTask
{
    public const string KeyMeal = "txcv_meal";      // double - the day the villager last had a meal
    public const string KeyMealValue = "txcv_mealv"; // int - value of the last meal
    public const string KeyMealHealth = "txcv_mealhp"; // int - max health the last meal gave
    public const string KeyMealStamina = "txcv_mealst"; // int - stamina from the last meal (monitoring)
    public const string KeyMealEitr = "txcv_mealei";   // int - eitr from the last meal (monitoring)
    public const string KeyPacked = "txcv_packed";      // "prefab:count" of meals taken from the pantry and still in the pack
    public const string KeyHungerWhy = "txcv_hungerwhy"; // the last blocker, so the monitoring can say what is holding things back
    const float RetryAfter = 30f;
    const float ShowFor = 30f;
    /// <summary>How long to wait for the owner of the pantry chest to answer a meal request before trying again.</summary>
    const float AnswerWait = 10f;
    /// <summary>How close to the pantry's edge the villager has to stand to take from it.</summary>
    const float StopDistance = 1.3f;
    const string PantryUnreachable = "can't reach the pantry";
    const string TookTooLong = "took too long";
    const string PantryGone = "the pantry is gone";
    const string PantryMissing = "no pantry in the village";
    const string PantryBusy = "the pantry is in use";
    const string NoFood = "no allowed food in the pantry";
    const string PantryEmpty = "the pantry ran out";
    /// <summary>Failed attempts to reach a pantry running. Each one makes the wait longer, and at the
    /// second the village is told.</summary>
    int _fails;
    /// <summary>Attempts to take from the pantry at this stop.</summary>
    int _tries;
    /// <summary>Until when the current status counts for the monitoring.</summary>
    float _showUntil;
    /// <summary>Next time to look at the pack for meals to carry along.</summary>
    float _packNext;
    /// <summary>The chest owner has been asked for a meal - wait for the answer before asking again.</summary>
    float _awaitUntil;

    readonly VillagerBody _body;
    Pantry _pantry;
    Vector3 _target;
    float _started, _nextTry, _walked, _steeredAt;
    /// <summary>The meal count this instance last read off the villager, and until when it stays good -
    /// see Known.</summary>
    double _knownLast;
    int _knownValue;
    float _knownUntil;
    /// <summary>Eat from the pantry now, even with food at hand. The player said so.</summary>
    public bool Force;
    /// <summary>Packing for the trip is done, until the villager stops following.</summary>
    bool _packed;

    public string Status { get; private set; } = "";

    public MealTask(VillagerBody body) { _body = body; }

    public bool Active => _pantry != null;

    /// <summary>There is something to say about the meal this villager needs - one being worked on, or one just done or put off.</summary>
    public bool Showing => Active || Time.time < _showUntil;

    public Vector3 Target => _target;
    /// <summary>The last meal as stored on the villager. Read through Known(), which also looks at
    /// the village's record of him.</summary>
    public double LastMeal => _body.Zdo != null ? _body.Zdo.GetLong(KeyMeal, 0) : 0;

    /// <summary>The last meal and its value, from the villager or from the village's record, whichever
    /// is later. Kept for a second before it is looked at again.</summary>
    void Known(out double last, out int value)
    {
        if (Time.time < _knownUntil)
        {
            last = _knownLast;
            value = _knownValue;
            return;
        }
        last = LastMeal;
        value = MealValue;
        var home = VillageBanner.ById(_body.VillageId);
        var rec = home != null ? VillageHome.Peek(home).FirstOrDefault(x => x.Id == _body.VillagerId) : null;
        // A record counts only when it is more than one unit later than the villager's own value,
        // so the two sources agreeing to within one unit keep the villager's value and its meal
        // value together.
        if (rec != null && rec.LastMeal > last + 1)
        {
            last = rec.LastMeal;
            value = rec.MealValue;
        }
        _knownLast = last;
        _knownValue = value;
        // The reading holds for one second, so Level and Due called several times in one frame
        // share one village lookup.
        _knownUntil = Time.time + 1f;
    }
    /// <summary>Drops the cached reading, for when a meal has been eaten.</summary>
    public void Forget() => _knownUntil = 0;
    public double KnownLastMeal { get { Known(out var l, out _); return l; } }
    public int MealValue => _body.Zdo != null ? _body.Zdo.GetInt(KeyMealValue, 0) : 0;
    /// <summary>The max health the last meal gave.</summary>
    public int MealHealth => _body.Zdo != null ? _body.Zdo.GetInt(KeyMealHealth, 0) : 0;
    public int MealStamina => _body.Zdo != null ? _body.Zdo.GetInt(KeyMealStamina, 0) : 0;

    public FedLevel Level { get { Known(out var last, out var value); return FoodRules.Level(VillageHome.Now, last, value, VillageHome.DayLength, _body.Glutton); } }

    /// <summary>The villager is out of service for this: downed until healed, or resting after giving birth.</summary>
    public bool Bedridden => _body.Downed || _body.PregnantRest;

    public void Cancel(string why = "")
    {
        if (_pantry != null && why.Length > 0) VillagePlugin.Debug($"[meal] {_body.VillagerName}: stopped ({why}).");
        _pantry = null;
        _arrivedAt = -1f;
        _tries = 0;
        if (why == PantryUnreachable || why == TookTooLong)
        {
            // No path to the pantry, or a walk that never got there: these failures repeat, so
            // the wait grows with each one.
            _fails++;
            // The wait grows with consecutive failures. _fails resets only when a meal is eaten or
            // a request is sent.
            _nextTry = Time.time + FoodRules.PantryRetryAfter(_fails);
            Fail(PantryUnreachable, true);
            Status = (Level == FedLevel.Hungry ? "hungry. " : "") + "I can't reach the pantry";
            // The second failure in a row is worth a quiet notice to the village.
            if (_fails == 2)
                VillageNet.NoticeSmall($"{_body.VillagerName} can't reach the pantry.", _body.transform.position);
        }
        else if (why == "kept busy")
        {
            // He is working - eat again later. Not a blocker worth remembering.
            _nextTry = Time.time + RetryAfter;
            Fail("too busy to eat for now", false);
        }
        else if (why.Length > 0) _nextTry = Time.time + RetryAfter;
    }

    /// <summary>Telling the village why the villager isn't fed: stays on his tooltip and status line
    /// until the next meal clears it.</summary>
    void Fail(string why, bool remember = true)
    {
        // After "hungry. " the reason starts a new sentence, so it gets a capital.
        string say = why.Length > 0 ? char.ToUpperInvariant(why[0]) + why.Substring(1) : why;
        // Without hunger the reason stays lower case. With hunger, the capitalized form follows
        // "hungry. ".
        Status = (Level == FedLevel.Hungry ? "hungry. " + say : why);
        _showUntil = Time.time + ShowFor;
        // Recorded only when asked to: a busy pantry or a busy villager clears by itself.
        if (remember && _body.Zdo != null && _body.Zdo.GetString(KeyHungerWhy, "") != why)
            _body.Zdo.Set(KeyHungerWhy, why);
    }

    public void Retry() => _nextTry = 0;

    public string Where => _pantry == null ? "" :
        $"to pantry {TenderJob.EdgeDistance(_pantry.gameObject, _body.transform.position):0.0} m, walked {_walked:0}/{_timeout:0}s, {Time.time - _started:0}s since setting off";

    public bool Due { get { Known(out var last, out var value); return FoodRules.MealDue(VillageHome.Now, last, VillageHome.DayLength, _body.Glutton, VillageHome.DayFraction) || FoodRules.Level(VillageHome.Now, last, value, VillageHome.DayLength, _body.Glutton) == FedLevel.Hungry; } }

    /// <summary>Returns true while this task wants the body - to walk to a pantry.</summary>
    public bool Think()
    {
        if (_body.Zdo == null) { Cancel(); return false; }
        // Wait while the village catches up on the time nobody was near.
        if (!Active && !_body.Following && OfflineCatchUp.Waiting(_body.VillageId)) return false;
        // Bedridden villagers eat where they lie.
        if (!_body.Following && Bedridden)
        {
            Cancel();
            ThinkInBed();
            return false;
        }
        if (_body.Lying)
        {
            // Being laid in bed stops a walk in progress. It is logged, but it sets no retry wait.
            Cancel(Active ? "in bed" : "");
            return false;
        }
        // At night, work hours skip a meal unless the villager is hungry or the player forced it.
        if (_body.NightForWork && Level != FedLevel.Hungry && !Force)
        {
            Cancel();
            return false;
        }
        // Danger comes before a meal - also when he is already on his way to the pantry.
        if (_body.Threat != null || _body.Hiding || _body.IsFighter && _body.AlarmRinging || _body.Mustering)
        {
            Cancel(Active ? "danger" : "");
            return false;
        }

        if (Active)
        {
            if (_pantry == null || !_pantry.IsValid) { Cancel(PantryGone); return false; }
            // Give up on a walk that takes too long or stopped moving.
            var giveUp = _arrivedAt < 0 ? FoodRules.MealGiveUp(_walked, _timeout, Time.time - _steeredAt) : "";
            if (giveUp.Length > 0) { Cancel(giveUp); return false; }
            return true;
        }

        if (Time.time < _awaitUntil) return false; // waiting for the chest.
        // Force skips both the retry wait and the due check, but not the wait for a chest's answer
        // on the line above.
        if (!Force && (Time.time < _nextTry || !Due)) return false;

        var pack = _body.Pack != null ? _body.Pack.GetInventory() : null;
        // A keeper fetching or a lumberjack hauling gets to finish first, up to a point.
        bool busy = !Force && !_body.Following && (_body.Job is KeeperJob k && k.Fetching || _body.Job is LumberjackJob l && l.Hauling);
        if (!busy) _busySince = -1;
        else
        {
            // The meal waits on the work for a while; past that the work is stopped.
            if (_busySince < 0) _busySince = Time.time;
            // The meal keeps waiting on the work while MealWaits allows it. The clock runs from
            // the first frame the work was seen, and stops when the work stops.
            if (FoodRules.MealWaits(true, Level == FedLevel.Hungry, Time.time - _busySince)) return false;
            VillagePlugin.Log.LogInfo($"[meal] {_body.VillagerName}: the meal waited {Time.time - _busySince:0} s for the work, stopping it to eat.");
            _body.Job.Cancel("meal time");
            _busySince = -1;
            // falls through this frame: the meal that was waited after is found now.
        }
        Force = false;
        // Pause before asking again whatever comes next: an empty pantry would be walked up to every frame otherwise.
        _nextTry = Time.time + RetryAfter;
        if (_body.Following)
        {
            var own = pack?.GetAllItems().Where(Foods.IsFood).OrderByDescending(Foods.Value).FirstOrDefault();
            if (own == null) { Fail("nothing to eat in their pack"); return false; }
            var prefab = Stations.PrefabOf(own);
            // The exact item instance is removed. If removal fails, nothing is eaten this time.
            if (TenderJob.RemoveExact(pack, prefab, 1, i => i == own) < 1) return false;
            // Eating from the pack also uses up the packed-for-trip count of that kind, if there
            // is one.
            Unpack(prefab, pack);
            ItemDrop.ItemData extra = null;
            if (FoodRules.MealsToEat(_body.IsSoldier) > 1)
            {
                // A second meal of another kind comes out of the pack too.
                var second = pack.GetAllItems().Where(i => Foods.IsFood(i) && Stations.PrefabOf(i) != prefab).OrderByDescending(Foods.Value).FirstOrDefault();
                if (second != null && TenderJob.RemoveExact(pack, Stations.PrefabOf(second), 1, i => i == second) >= 1)
                {
                    extra = second;
                    Unpack(Stations.PrefabOf(second), pack);
                }
            }
            Eat(prefab, own, "from my pack", extra);
            return false;
        }
        if (EatLeftovers(pack)) return false;
        var home = VillageBanner.ById(_body.VillageId);
        if (home == null) return false;
        var me = _body.transform.position;
        var pantries = Pantry.In(home);
        // Busy chests are skipped when picking a pantry, but still counted when reporting why
        // there is none.
        var pantry = pantries.Where(x => x.Container != null && !Stations.ChestBusy(x.Container) && x.BestMeal(null) != null).OrderBy(x => (x.Position - me).sqrMagnitude).FirstOrDefault();
        if (pantry == null)
        {
            if (pantries.Count == 0) Fail(PantryMissing);
            else if (pantries.Any(x => x.Container != null && x.BestMeal(null) != null)) Fail(PantryBusy, false);
            else Fail(NoFood);
            return false;
        }

        _pantry = pantry;
        _started = Time.time;
        _arrivedAt = -1;
        _walked = 0;
        _steeredAt = Time.time;
        _timeout = FoodRules.MealTimeout(TenderJob.EdgeDistance(pantry.gameObject, me));
        // Stop next to the pantry, not inside it.
        _target = TenderJob.ApproachPoint(pantry.gameObject, me);
        Status = "going to eat";
        // Eating puts the current job down.
        if (_body.Job != null && _body.Job.Active) _body.Job.Cancel("meal time");
        VillagePlugin.Debug($"[meal] {_body.VillagerName}: going to the pantry to eat ({_timeout:0} s).");
        return true;
    }

    /// <summary>A bedridden villager eats without walking: leftovers from the pack, or a meal taken
    /// from the nearest pantry.</summary>
    public void ThinkInBed()
    {
        if (_body.Zdo == null || _body.Following || Time.time < _awaitUntil) return;
        if (OfflineCatchUp.Waiting(_body.VillageId)) return;
        if (!Force && (Time.time < _nextTry || !Due)) return;
        Force = false;
        _nextTry = Time.time + RetryAfter;
        var pack = _body.Pack != null ? _body.Pack.GetInventory() : null;
        if (EatLeftovers(pack)) return;
        var home = VillageBanner.ById(_body.VillageId);
        if (home == null) return;
        var me = _body.transform.position;
        var pantries = Pantry.In(home);
        var pantry = pantries.Where(x => x.Container != null && x.BestMeal(null) != null).OrderBy(x => (x.Position - me).sqrMagnitude).FirstOrDefault();
        if (pantry == null)
        {
            Fail(pantries.Count == 0 ? PantryMissing : NoFood);
            return;
        }
        if (Stations.ChestBusy(pantry.Container)) { Fail(PantryBusy, false); return; }
        // When the chest was just claimed, the retry comes after 2 s instead of RetryAfter.
        if (TakeFrom(pantry, "in bed")) _nextTry = Time.time + 2f;
    }

    /// <summary>Eats a meal left over in the pack from a trip. True if one was found.</summary>
    bool EatLeftovers(Inventory pack)
    {
        // Only meals that came out of the pantry count as leftovers, not any food in the pack.
        var left = pack?.GetAllItems().Where(i => Foods.IsFood(i) && Packed(Stations.PrefabOf(i), pack) > 0).OrderByDescending(Foods.Value).FirstOrDefault();
        if (left == null) return false;
        var prefab = Stations.PrefabOf(left);
        if (TenderJob.RemoveExact(pack, prefab, 1, i => i == left) != 1) return false;
        Unpack(prefab, pack);
        _fails = 0;
        // A second leftover of another kind joins the meal only when one is also packed. Otherwise
        // a single meal is eaten.
        if (FoodRules.MealsToEat(_body.IsSoldier) > 1)
        {
            var second = pack.GetAllItems().Where(i => Foods.IsFood(i) && Stations.PrefabOf(i) != prefab && Packed(Stations.PrefabOf(i), pack) > 0).OrderByDescending(Foods.Value).FirstOrDefault();
            if (second != null && TenderJob.RemoveExact(pack, Stations.PrefabOf(second), 1, i => i == second) >= 1)
            {
                Unpack(Stations.PrefabOf(second), pack);
                Eat(prefab, left, "from my pack (left from a trip)", second);
                return true;
            }
        }
        Eat(prefab, left, "from my pack (left from a trip)");
        return true;
    }

    /// <summary>Takes the meal this villager needs out of a pantry - directly when this instance owns
    /// the chest, otherwise by asking its owner. True when ownership was just claimed.</summary>
    bool TakeFrom(Pantry p, string where)
    {
        var view = p.View;
        if (view == null || !view.IsValid() || p.Container == null) return false;
        if (view.IsOwner())
        {
            var taken = p.TakeMeals(FoodRules.MealsToEat(_body.IsSoldier), true, false);
            if (taken.Count == 0) { Fail(PantryEmpty); return false; }
            _fails = 0; // one good pantry is enough to forget the others being unreachable.
            Eat(Stations.PrefabOf(taken[0]), taken[0], where, taken.Count > 1 ? taken[1] : null);
            return false;
        }
        // Claiming takes effect over the network later, so this frame does not take. The caller
        // retries once the claim has gone through.
        if (!view.GetZDO().HasOwner()) { view.ClaimOwnership(); return true; }
        var me = _body.GetComponent<ZNetView>();
        if (me == null || !me.IsValid()) return false;
        // The reply arrives through Served. Until AnswerWait runs out, Think and ThinkInBed ask no
        // one else, so one meal is not requested twice.
        p.RequestTake(me.GetZDO().m_uid, _body.VillagerId, _body.IsSoldier ? Pantry.TakeSoldier : 0);
        _awaitUntil = Time.time + AnswerWait;
        _nextTry = Time.time + RetryAfter;
        // A request that went out counts as reaching the pantry, so the unreachable count starts
        // over.
        _fails = 0;
        Status = "eating";
        VillagePlugin.Debug($"[meal] {_body.VillagerName}: asked the banner's owner for a meal ({where}).");
        return false;
    }

    /// <summary>The catch-up answer: the time of the last meal, then why the villager went without.</summary>
    public static string CaughtUpArg(double at, string why) => ((long)Math.Max(0, at)).ToString(CultureInfo.InvariantCulture) + ";" + why;
    static void ReadCaughtUpArg(string arg, out double at, out string why)
    {
        arg = arg ?? "";
        int semi = arg.IndexOf(';');
        // An unparsable or missing time reads as 0. Without a ';' the whole argument is the time
        // and the reason is empty.
        at = long.TryParse(semi < 0 ? arg : arg.Substring(0, semi), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 0;
        why = semi < 0 ? "" : arg.Substring(semi + 1);
    }

    /// <summary>The chest owner's answer to a meal request: the meals to eat, or to pack for the trip,
    /// or why there are none this time.</summary>
    public void Served(int mode, string foods, string why)
    {
        if (_body.Zdo == null) return;
        // A catch-up report carries its time and reason packed into why as "time;reason". It skips
        // the request bookkeeping below, because it answers no request.
        if ((mode & Pantry.TakeCaughtUp) != 0) { ReadCaughtUpArg(why, out var at, out var w); CaughtUp(at, foods, w); return; }
        _awaitUntil = 0;
        // Names the game does not know are dropped, so a malformed list gives no meal rather than
        // an exception.
        var list = (foods ?? "").Split(',').Where(x => x.Length > 0 && Foods.DataOf(x) != null).ToList();
        if ((mode & Pantry.TakePack) != 0)
        {
            // Packing for the trip: whatever the chest gave goes into his pack. An answer with
            // nothing in it only counts as 'tried' when the pantry was not busy.
            if (list.Count > 0 || why != PantryBusy) _packed = true;
            var pack = _body.Pack != null ? _body.Pack.GetInventory() : null;
            if (list.Count == 0) return;
            var map = PackedMap();
            foreach (var p in list)
            {
                var item = ObjectDB.instance.GetItemPrefab(p);
                // The count for a kind goes up only when the item really went in. A meal dropped
                // on the ground is never counted as packed.
                if (pack != null && pack.CanAddItem(item, 1) && pack.AddItem(item, 1)) map[p] = map.TryGetValue(p, out var n) ? n + 1 : 1;
                else
                {
                    // No room: dropped in front of him.
                    var d = Foods.DataOf(p).Clone();
                    d.m_stack = 1;
                    ItemDrop.DropItem(d, 1, _body.transform.position + Vector3.up, Quaternion.identity);
                }
            }
            SavePacked(map);
            VillagePlugin.Log.LogInfo($"[meal] {_body.VillagerName} packed {list.Count} meal(s) from the pantry for the trip (sent by the banner's owner).");
        }
        else if (list.Count > 0) Eat(list[0], Foods.DataOf(list[0]), "from the pantry (sent by the banner's owner)", list.Count > 1 ? Foods.DataOf(list[1]) : null, false);
        else { why = string.IsNullOrEmpty(why) ? PantryEmpty : why; Fail(why, why != PantryBusy); }
    }

    /// <summary>A long catch-up ran while everyone was away: the villager last ate at `at` -
    /// record that (same ZDO fields as Eat) and the reason he went without.</summary>
    public void CaughtUp(double at, string foods, string why)
    {
        if (_body.Zdo == null) return;
        var list = (foods ?? "").Split(',').Where(x => x.Length > 0 && Foods.DataOf(x) != null).ToList();
        // A report that is not more than one unit later than the stored meal, or names no food,
        // changes no meal fields, so an older report cannot roll back a newer meal. The reason is
        // still written.
        if (at > LastMeal + 1 && list.Count > 0)
        {
            var food = Foods.DataOf(list[0]);
            var second = list.Count > 1 ? Foods.DataOf(list[1]) : null;
            Numbers(food, second, out var value, out var health, out var stamina, out var eitr);
            _body.Zdo.Set(KeyMeal, (long)at);
            _body.Zdo.Set(KeyMealValue, value);
            _body.Zdo.Set(KeyMealHealth, health);
            _body.Zdo.Set(KeyMealStamina, stamina);
            _body.Zdo.Set(KeyMealEitr, eitr);
        }
        if (_body.Zdo.GetString(KeyHungerWhy, "") != (why ?? "")) _body.Zdo.Set(KeyHungerWhy, why ?? "");
        Forget();
        _nextTry = 0;
        VillagePlugin.Debug($"[meal] {_body.VillagerName}: caught up on the meals while nobody was near (last {(list.Count > 0 ? string.Join("+", list.ToArray()) : "none")}{(string.IsNullOrEmpty(why) ? "" : ", " + why)}).");
    }

    #region packed for the trip

    // The meals taken from the pantry are tracked per villager: a pack holds all kinds of things,
    // and only the meals taken from the pantry count as packed for the trip.
    private Dictionary<string, int> PackedMap()
    {
        var m = new Dictionary<string, int>();
        foreach (var e in (_body.Zdo?.GetString(KeyPacked, "") ?? "").Split(','))
        {
            int i = e.LastIndexOf(':');
            // An entry without a name before its last ':', or with a count of 0 or less or not a
            // number, is skipped. For example "a:2,:3,b:x" gives a single entry, a=2.
            if (i > 0 && int.TryParse(e.Substring(i + 1), out var n) && n > 0) m[e.Substring(0, i)] = n;
        }
        return m;
    }
    private void SavePacked(Dictionary<string, int> map) => _body.Zdo?.Set(KeyPacked,
        string.Join(",", map.Where(kv => kv.Value > 0).Select(kv => kv.Key + ":" + kv.Value).ToArray()));
    /// <summary>How many meals the pack holds that came out of the pantry and have not been eaten yet.</summary>
    private int Packed(string prefab, Inventory pack)
    {
        if (!PackedMap().TryGetValue(prefab, out var n)) return 0;
        // The smaller of the recorded count and the pack's real count wins. With 3 recorded and 1
        // left in the pack, this gives 1.
        return Math.Min(n, Stations.Count(pack, prefab)); // a meal no longer in the pack does not count.
    }
    /// <summary>Eating one of them: one fewer put aside (the pack item itself is removed by the caller).</summary>
    private void Unpack(string prefab, Inventory pack)
    {
        var m = PackedMap();
        if (!m.TryGetValue(prefab, out var n)) return;
        // The count is lowered by one and clamped to what the pack still holds. An entry that
        // reaches 0 is dropped when saved.
        m[prefab] = Math.Min(n - 1, Stations.Count(pack, prefab));
        SavePacked(m);
    }

    /// <summary>While following the player: near the home banner, packs meals from the pantry for the
    /// trip - twice the meals of one sitting - or asks the chest's owner for them.</summary>
    public void PackForTrip()
    {
        if (!_body.Following) { _packed = false; return; }
        if (_packed || _body.Zdo == null || Time.time < _packNext || Time.time < _awaitUntil) return;
        _packNext = Time.time + 3f;
        var pack = _body.Pack != null ? _body.Pack.GetInventory() : null;
        if (pack == null) return;
        // Food already in the pack counts as packed, so nothing more is taken from the pantry.
        if (pack.GetAllItems().Any(Foods.IsFood)) { _packed = true; return; }
        // Only near the home banner.
        var banner = VillageBanner.ById(_body.VillageId);
        // AnswerWait, 10, is reused here as an extra margin in meters beyond the banner radius.
        // Farther out, packing is given up until the villager stops following.
        if (banner == null || VillageRules.DistanceXZ(_body.transform.position.x, _body.transform.position.z, banner.Position.x, banner.Position.z) > banner.Radius + AnswerWait) { _packed = true; return; }
        int kept = 0;
        bool busy = false;
        var map = PackedMap();
        // The kind packed last, so a soldier's next meal can be of another kind.
        string lastPacked = null;
        foreach (var pantry in Pantry.In(banner))
        {
            var chest = pantry.Container;
            if (chest == null || pantry.BestMeal(null) == null) continue;
            if (Stations.ChestBusy(chest)) { busy = true; continue; }
            var view = pantry.View;
            if (view == null || !view.IsValid()) continue;
            if (!view.IsOwner())
            {
                if (!view.GetZDO().HasOwner()) { view.ClaimOwnership(); busy = true; continue; }
                // One trip request at a time, and none once meals were packed here.
                var me = _body.GetComponent<ZNetView>();
                // Once meals were taken from an owned chest, a remote chest is never asked as
                // well, because its reply would pack a second load.
                if (kept > 0 || me == null || !me.IsValid()) continue;
                // The chest's owner packs the meals and sends them back.
                pantry.RequestTake(me.GetZDO().m_uid, _body.VillagerId, Pantry.TakePack | (_body.IsSoldier ? Pantry.TakeSoldier : 0));
                _awaitUntil = Time.time + AnswerWait;
                return;
            }
            // The target is two sittings. With MealsToEat of 2, for example, up to 4 meals go into
            // the pack across all pantries.
            while (kept < 2 * FoodRules.MealsToEat(_body.IsSoldier))
            {
                // A soldier's next meal is of another kind whenever the chest has one.
                var food = (_body.IsSoldier && lastPacked != null ? pantry.BestMeal(lastPacked) : null) ?? pantry.BestMeal(null);
                if (food == null) break;
                var item = food.Clone();
                item.m_stack = 1;
                // CanAddItem is checked before removing from the chest, so a full pack leaves the
                // chest untouched.
                if (!pack.CanAddItem(item, 1) || TenderJob.RemoveExact(chest.GetInventory(), Stations.PrefabOf(food), 1, i => i == food) < 1) break;
                // When the add fails after the removal, the item goes back into the chest so no
                // meal is lost.
                if (!TenderJob.AddExact(pack, item)) { TenderJob.AddExact(chest.GetInventory(), item); break; }
                var p = Stations.PrefabOf(item);
                map[p] = map.TryGetValue(p, out var n) ? n + 1 : 1;
                kept++;
                lastPacked = p;
            }
            if (kept >= 2 * FoodRules.MealsToEat(_body.IsSoldier)) break;
        }
        if (kept > 0) SavePacked(map);
        // Nothing packed while some chest was busy or just claimed leaves _packed false, so the
        // next check in 3 s tries again.
        if (kept > 0 || !busy) _packed = true;
        if (kept > 0) VillagePlugin.Log.LogInfo($"[meal] {_body.VillagerName} packed {kept} meal(s) from the pantry for the trip.");
    }
    #endregion

    /// <summary>How long the walk to the pantry may take, and when the villager got there (-1 while walking).</summary>
    float _timeout = 40f, _arrivedAt = -1f;
    /// <summary>When the wait for the busy job's stop point began, or -1 when nothing waits.</summary>
    float _busySince = -1f;

    /// <summary>Counts the time walking toward the pantry while something else steers the villager.</summary>
    public void NoteWalk()
    {
        if (!Active) return;
        _steeredAt = Time.time;
        _walked += Time.deltaTime;
    }

    /// <summary>Walks to the pantry, measured to its edge, and once there and after a moment's pause
    /// takes the meal. False when there is nothing to steer or the way is blocked.</summary>
    public bool Steer(BaseAI ai)
    {
        if (!Active) return false;
        var me = _body.transform.position;
        float d = TenderJob.EdgeDistance(_pantry.gameObject, me);
        _steeredAt = Time.time;
        if (d > StopDistance)
        {
            _walked += Time.deltaTime; // only walking counts toward the timeout, not the wait at the pantry.
            _body.Mover.Toward(ai, _target);
            if (_body.Mover.GaveUp) { Cancel(PantryUnreachable); return false; }
            return true;
        }
        ai.StopMoving();
        _body.Humanoid.SetLookDir(_pantry.Position - me, 0.5f);
        if (_arrivedAt < 0) { _arrivedAt = Time.time; return true; }
        if (Time.time - _arrivedAt < 1f) return true; // a moment's pause before taking.
        bool took = false;
        try { took = TakeAndEat(); }
        catch (Exception e) { VillagePlugin.Log.LogWarning($"[meal] {_body.VillagerName}: eating failed: {e.Message}"); }
        // TakeAndEat returns true only when the chest had no owner and was just claimed. The take
        // runs again a second later, and after the fourth such claim the stop ends.
        if (took && ++_tries < 4) { _arrivedAt = Time.time; return true; } // the chest was just claimed: try again, a few times at most.
        // From here the stop is over whether the villager ate, asked the owner or failed. Think
        // picks a pantry again after RetryAfter.
        _pantry = null;
        _arrivedAt = -1;
        _tries = 0;
        return true;
    }

    /// <summary>Takes a meal out of the pantry chest and eats it - directly when this instance owns the
    /// chest, otherwise its owner is asked.</summary>
    bool TakeAndEat()
    {
        var chest = _pantry.Container;
        if (chest == null || Stations.ChestBusy(chest)) { Fail(PantryBusy, false); return false; }
        if (_pantry.BestMeal(null) == null) { Fail(PantryEmpty); return false; }
        return TakeFrom(_pantry, "at the pantry");
    }

    /// <summary>The meal's numbers - value, health, stamina, eitr - as sent with the 'ate' message.</summary>
    public static string MealArg(ItemDrop.ItemData food, ItemDrop.ItemData second)
    {
        Numbers(food, second, out var value, out var hp, out var st, out var ei);
        var ci = CultureInfo.InvariantCulture;
        return value.ToString(ci) + "," + hp.ToString(ci) + "," + st.ToString(ci) + "," + ei.ToString(ci);
    }
    static void Numbers(ItemDrop.ItemData food, ItemDrop.ItemData second, out int value, out int hp, out int st, out int ei)
    {
        value = Foods.Value(food);
        // Stamina and eitr come from the first food only. Health is worked out from one or both
        // foods.
        st = Mathf.RoundToInt(food.m_shared.m_foodStamina);
        ei = Mathf.RoundToInt(food.m_shared.m_foodEitr);
        hp = FoodRules.MealHealth(second != null
            ? new[] { Mathf.RoundToInt(food.m_shared.m_food), Mathf.RoundToInt(second.m_shared.m_food) }
            : new[] { Mathf.RoundToInt(food.m_shared.m_food) }, second != null);
    }

    /// <summary>Marks the villager fed.
    /// send=false when the result already came from the chest's owner.</summary>
    void Eat(string prefab, ItemDrop.ItemData food, string where, ItemDrop.ItemData second = null, bool send = true)
    {
        // Village day, not raw game time.
        double now = VillageHome.Now;
        Numbers(food, second, out var value, out var hp, out var stamina, out var eitr);
        if (second != null) where += " with " + Stations.PrefabOf(second);
        // Recorded before the 'ate' message goes out.
        _body.Zdo.Set(KeyMeal, (long)now);
        Forget(); // the cached reading is stale now.
        _body.Zdo.Set(KeyMealValue, value);
        _body.Zdo.Set(KeyMealHealth, hp);
        _body.Zdo.Set(KeyMealStamina, stamina);
        _body.Zdo.Set(KeyMealEitr, eitr);
        // A successful meal clears the stored blocker.
        if (_body.Zdo.GetString(KeyHungerWhy, "").Length > 0) _body.Zdo.Set(KeyHungerWhy, "");
        if (send) VillagerRemote.Send(_body.VillageId, _body.VillagerId, "ate", MealArg(food, second), _body.transform.position);
        Status = "ate " + Stations.ItemName(prefab);
        _showUntil = Time.time + 6f;
        // The logged level is worked out as if just eaten, with no glutton rule applied.
        VillagePlugin.Log.LogInfo($"[meal] {_body.VillagerName} ate {prefab} (value {value}, health {hp}, stamina {stamina}) {where}; now {FoodRules.Level(now, now, value, VillageHome.DayLength, false)}.");
    }

    /// <summary>The fed level as shown in the monitoring.</summary>
    public static string Describe(FedLevel l) => l switch
    {
        FedLevel.WellFed => "<color=#9fdf7f>well fed</color>",
        FedLevel.Hungry => "<color=#ff9060>hungry</color>",
        _ => "fed",
    };
}
