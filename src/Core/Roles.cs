using System;
using System.Globalization;
using System.Text;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// What a villager does, as one word a village saves.
    /// </summary>
    public static class Roles
    {
        public const string Idle = "idle";
        public const string Tender = "tender";
        public const string Farmer = "farmer";
        public const string Soldier = "soldier";
        public const string Cook = "cook";
        public const string Alchemist = "alchemist";
        public const string Lumberjack = "lumberjack";
        public const string Fisher = "fisher";
        public const string Sorter = "sorter";
        public const string Keeper = "keeper";
        public const string Child = "child";

        /// <summary>Shown to the player; a roleless villager is described as a caretaker.</summary>
        public static string Name(string role)
        {
            // Plain equality, so an unknown or null role falls through to Caretaker.
            if (role == Tender) return "Station tender";
            if (role == Farmer) return "Farmer";
            if (role == Lumberjack) return "Lumberjack";
            if (role == Fisher) return "Fisher";
            if (role == Keeper) return "Animal keeper";
            if (role == Sorter) return "Caretaker";
            if (role == Cook) return "Cook";
            if (role == Alchemist) return "Alchemist";
            if (role == Soldier) return "Soldier";
            if (role == Child) return "Child";
            return "Caretaker";
        }

        /// <summary>A role's work in a line a player reads.</summary>
        public static string Describe(string role)
        {
            // Sorter and Idle share the caretaker text; an unknown role gets the short line at the
            // end.
            if (role == Sorter || role == Idle)
                return "Caretakers have no other job, so they look after the village. They pick up what lies "
                    + "on the ground in the village, empty the expedition board, and move items to the chest "
                    + "that takes them, one that already has that item if there is one, else the nearest with room. "
                    + "Once all is tidy they mend worn gear and damaged buildings. Several can work at once. "
                    + "They never touch the pantry or carts.";
            if (role == Keeper)
                return "Looks after the village's pastures (a closed fence with a gate; Shift + E on the "
                    + "gate). Feeds the tamed animals with food from the village chests, keeps the best pair "
                    + "to breed and culls the other adults (the fewest stars first) once the young have grown, "
                    + "gathers what they leave (meat, hides, eggs at the limit) and the beehives' honey into "
                    + "the village chests. Closes a gate left open.";
            if (role == Fisher)
                return "Fishes from the shore nearest the village where fish that take their bait are swimming "
                    + "(Food & cook › Fisher. Keep N fish in the chests, or always fish). Needs a fishing rod in "
                    + "their pack and bait (pack or village chests); each cast uses a bait, as for a player. "
                    + "The catch goes into the village chests.";
            if (role == Lumberjack)
                return "Works the forest zones (a field marker set to Forest). Fells the tree kinds ticked there for "
                    + "the wood the zone's orders ask for, cuts up logs and stumps, picks everything up and "
                    + "stores it in the village chests. Needs an axe in their pack; better axes cut harder trees.";
            if (role == Alchemist)
                return "Brews the meads the pantry's orders ask for (Shift + E on the pantry). Makes the mead "
                    + "bases at the cauldron with ingredients from the village chests, fills the fermenters "
                    + "(they need a roof), taps them when ready and puts the meads in the village chests.";
            if (role == Cook)
                return "Cooks what the pantry's orders ask for (Shift + E on the pantry). Roasts meat and fish on "
                    + "the cooking stations and makes dishes at the cauldron, with ingredients from the village "
                    + "chests, and puts the food in the pantry.";
            if (role == Soldier)
                return "Guards the village day and night and fights any monster that comes in, while the others "
                    + "take shelter. Can follow you (Follow me), through portals and on ships, and escort "
                    + "expeditions. Fights with the weapon and armour in their pack.";
            if (role == Tender)
                return "Keeps the village's smelters, kilns, furnaces, windmills and spinning wheels going, by the orders you give each station (Shift + E on it). "
                    + "Fetches ore and fuel from the village chests and stores what comes out.";
            if (role == Farmer)
                return "Works all the hoed ground in the village. Harvests what is ripe, keeps every empty hoed spot "
                    + "planted with the crops picked for the farm (shared evenly), grows their seeds too (seed carrots "
                    + "for carrot seeds), and stores the harvest. Needs a cultivator; repairs it at the station "
                    + "that makes it.";
            return "Tidies the village.";
        }

        /// <summary>One job along from a role, either way; <paramref name="step"/> 1 next, -1 before. Steps through every job, roleless included.</summary>
        public static string Next(string role, int step)
        {
            // An unknown role counts as Idle, so stepping from it lands next to Idle.
            int at = Array.IndexOf(All, role);
            if (at < 0) at = 0;

            // The double modulo keeps negative steps in range; from Idle with step -1 this gives
            // Soldier.
            return All[(((at + step) % All.Length) + All.Length) % All.Length];
        }
        /// <summary>Roleless first: it is where a new member is shown, and the default a menu opens under.</summary>
        public static readonly string[] All = { Idle, Tender, Farmer, Lumberjack, Fisher, Keeper, Cook, Alchemist, Soldier };
    }

    /// <summary>Pure decisions for the per-station order a village works, so they are testable apart from the game.</summary>
    public static class StationOrders
    {
        /// <summary>How many more to queue: what is left of the order, capped by the room left in the station's queue.</summary>
        public static int ToAdd(OrderMode mode, int target, int inChests, int made, int onTheWay, int queued, int maxQueue)
        {
            int want = Deficit(mode, target, inChests, made, onTheWay);
            // A negative queue count is taken as 0, and a full queue leaves no room.
            int room = Math.Max(0, maxQueue - Math.Max(0, queued));

            return Math.Max(0, Math.Min(want, room));
        }

        /// <summary>Outputs short of the order: in stock to keep, made so far less what is already on the way to be made.</summary>
        public static int Deficit(OrderMode mode, int target, int inChests, int made, int onTheWay)
        {
            if (mode == OrderMode.None || target <= 0) return 0;

            // Keep measures stock in the chests; Make measures what this order has made.
            int have = mode == OrderMode.Keep ? inChests : made;

            // This can go negative when there is more than the target; the callers clamp it.
            return target - have - Math.Max(0, onTheWay);
        }

        /// <summary>How many carried inputs to put in: only what the chests could not cover, only what is carried, only what fits.</summary>
        public static int PutIn(int deficitWithoutCarried, int carried, int room)
        {
            return Math.Max(0, Math.Min(deficitWithoutCarried, Math.Min(carried, room)));
        }

        /// <summary>What to keep back when the carried pile, one item per output wanted, is to be scaled by what is actually wanted: keep what this station needs, no more.</summary>
        public static int Spare(int carried, int needed)
        {
            return Math.Max(0, carried - Math.Max(0, needed));
        }

        /// <summary>How many fuels to queue to back up the outputs just queued: fuelPerProduct per queued output less the fuel held, capped by the room left for fuel.</summary>
        public static int FuelToAdd(int fuelPerProduct, int queuedAfter, float fuel, int maxFuel)
        {
            if (fuelPerProduct <= 0 || maxFuel <= 0) return 0;

            // The fuel held is taken off what the queued outputs need; 2 per output, 3 queued and
            // 1.5 held needs ceil(4.5), which is 5.
            int need = (int)Math.Ceiling((double)fuelPerProduct * Math.Max(0, queuedAfter) - Math.Max(0f, fuel));
            // Fuel can be fractional, so the room is floored and never overfills.
            int room = (int)Math.Floor(maxFuel - Math.Max(0f, fuel));

            return Math.Max(0, Math.Min(need, room));
        }

        /// <summary>Whether a make-order finished all of its queue.</summary>
        public static bool MakeDone(OrderMode mode, int target, int made)
        {
            return mode == OrderMode.Make && made >= target;
        }

        /// <summary>The orders in words for a player; <paramref name="itemName"/> is the product's display name.</summary>
        public static string Describe(OrderMode mode, int target, string itemName)
        {
            switch (mode)
            {
                case OrderMode.Keep: return string.Format("keep {0} {1} in stock", target, itemName);
                case OrderMode.Make: return string.Format("make {0} {1}", target, itemName);
                default: return "no order";
            }
        }
    }

    /// <summary>One output order of a station; <see cref="Made"/> is what a Make order is measured by.</summary>
    public class StationOrder
    {
        public OrderMode Mode = OrderMode.Keep;
        public int Target = 20;
        public string Output = "";
        public int Made;
    }

    /// <summary>A station's orders, persisted in one string so a save knows them; pure for tests.</summary>
    public static class StationOrderList
    {
        /// <summary>The most orders one station keeps.</summary>
        public const int Max = 8;

        /// <summary>v1 plus one line per order: mode | target | output | made.</summary>
        public static string Encode(System.Collections.Generic.IList<StationOrder> list)
        {
            var sb = new StringBuilder("v1");
            foreach (var o in list)
                sb.Append('\n').Append((int)o.Mode).Append('|').Append(o.Target).Append('|')
                  .Append((o.Output ?? "").Replace("|", "").Replace("\n", "")).Append('|').Append(o.Made);

            return sb.ToString();
        }

        public static System.Collections.Generic.List<StationOrder> Decode(string text)
        {
            var list = new System.Collections.Generic.List<StationOrder>();
            // Any text that starts with "v" is accepted; the header line then fails the four-field
            // check and is skipped.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("v")) return list;

            foreach (var line in text.Split('\n'))
            {
                var f = line.Split('|');
                int mode, target, made;
                if (f.Length >= 4
                    && int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode)
                    && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out target)
                    && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out made)
                    && mode >= 1 && mode <= 2 && f[2].Length > 0)
                    list.Add(new StationOrder { Mode = (OrderMode)mode, Target = Math.Max(1, target), Output = f[2], Made = Math.Max(0, made) });
            }

            return list;
        }

        /// <summary>Adds, replaces or removes (mode None) an output's order; false once <see cref="Max"/> is full; changing an output's mode clears its Made.</summary>
        public static bool Set(System.Collections.Generic.List<StationOrder> list, OrderMode mode, int target, string output)
        {
            var at = list.FindIndex(o => o.Output == output);
            if (mode == OrderMode.None)
            {
                if (at >= 0) list.RemoveAt(at);
                return true;
            }

            // Targets are clamped to between 1 and 9999.
            var order = new StationOrder { Mode = mode, Target = Math.Max(1, Math.Min(9999, target)), Output = output };
            if (at >= 0)
            {
                // Made carries over only when the mode is unchanged, so switching Keep to Make
                // starts the count at 0.
                if (list[at].Mode == mode) order.Made = list[at].Made;
                // Lowering a Make target to what is already made removes the order at once.
                if (StationOrders.MakeDone(order.Mode, order.Target, order.Made)) list.RemoveAt(at);
                else list[at] = order;
                return true;
            }

            // A replace never hits the cap; only a new output can be refused.
            if (list.Count >= Max) return false;

            list.Add(order);
            return true;
        }

        /// <summary>Moves an output's order up (-1) or down (+1) the priority list; false on an end or a missing output.</summary>
        public static bool Move(System.Collections.Generic.List<StationOrder> list, string output, int delta)
        {
            int from = list.FindIndex(o => o.Output == output), to = from + delta;
            if (from < 0 || to < 0 || to >= list.Count) return false;

            var order = list[from];
            // A swap with the neighbour, so the other orders keep their places.
            list[from] = list[to];
            list[to] = order;
            return true;
        }

        /// <summary>First of a list in its order whose product is still short (want > 0) and available; -1 when none.</summary>
        public static int PickFirst(System.Collections.Generic.IList<StationOrder> list, System.Func<StationOrder, int> want, System.Func<StationOrder, bool> available)
        {
            for (int i = 0; i < list.Count; i++)
                if (want(list[i]) > 0 && available(list[i])) return i;

            return -1;
        }

        /// <summary>Credits <paramref name="n"/> made items to this output's Make order, removes the order once its queue is done, and returns the finished Make so a caller can offer it back to a player.</summary>
        public static StationOrder AddMade(System.Collections.Generic.List<StationOrder> list, string output, int n)
        {
            var order = list.Find(x => x.Output == output);
            if (order == null || order.Mode != OrderMode.Make) return null;

            order.Made += n;
            // Keep orders and unknown outputs return null and are never credited.
            if (order.Made < order.Target) return null;

            list.Remove(order);
            return order;
        }

        /// <summary>Same availability rule as PickFirst, but of those, the order with the lowest have÷target fill ratio (ties go to the higher priority); -1 when none.</summary>
        public static int PickNext(System.Collections.Generic.IList<StationOrder> list, System.Func<StationOrder, int> want, System.Func<StationOrder, int> have, System.Func<StationOrder, bool> available)
        {
            int at = -1;
            double fill = double.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                if (want(o) <= 0 || !available(o)) continue;

                // A zero target counts as full, ratio 1.
                double ratio = o.Target > 0 ? (double)have(o) / o.Target : 1;
                // Strict less-than keeps the earlier entry on a tie, so higher priority wins.
                if (ratio < fill)
                {
                    fill = ratio;
                    at = i;
                }
            }

            return at;
        }

        /// <summary>One order in words; <paramref name="name"/> maps the output to its display name.</summary>
        public static string Describe(StationOrder o, System.Func<string, string> name)
        {
            if (o.Mode != OrderMode.Make) return string.Format("keep {0} {1} in stock", o.Target, name(o.Output));
            return string.Format("make {0} {1} ({2} made)", o.Target, name(o.Output), o.Made);
        }
    }

    public enum OrderMode { None = 0, Off = None, Keep = 1, Make = 2 }
}
