/*
 * Routes villager register changes to the one machine that owns a village banner ZDO, where they
 * are written into the banner's "txcv_villagers" string. SendOrApply applies a change locally when
 * this machine owns the banner and otherwise calls Send, which invokes the server RPC. OnServer
 * strips bounce marks, resolves follow-home and move checks, then either forwards the change to
 * the owner through the owner RPC or applies it itself. OnOwner applies the change, or returns it
 * to the server with one more '!' in front. Apply edits one VillagerRecord according to the change
 * kind, and a move ends by sending an Arrive change to the destination, which adds the record
 * there or sends it back to the source. Register must have added both RPCs at Game.Start before
 * any change can travel.
 */
namespace MELVINEX.Village.Villagers;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;

/// <summary>Villager changes, applied on the machine that owns the village banner.</summary>
/// <remarks>
/// A change goes to the server. The server either applies it or passes it on
/// to the banner's owner. An owner that cannot apply it bounces it back.
/// </remarks>
internal static class VillagerRemote
{
    /// <summary>
    /// RPC names. Every machine registers both under these same strings.
    /// </summary>
    private const string Rpc = "TXCV_VillagerSet";
    private const string RpcOwner = "TXCV_VillagerSetOwner";
    // Put in front of a change that an owner passed back because it could not apply it.
    private const string Bounced = "!";

    /// <summary>
    /// Change kinds, carried as the what argument. Apply returns on any other value without
    /// writing.
    /// </summary>
    public const string Follow = "follow";
    public const string Fell = "fell";
    public const string Move = "move";
    public const string Ate = "ate";
    public const string SkillsSet = "skills";
    public const string ComfortSet = "comfort";
    public const string Memory = "memory";
    // A villager's arrival in another village after a move.
    public const string Arrive = "arrive";

    /// <summary>Changes that only mark the register instead of saving it at once.</summary>
    private static bool Minor(string what)
    {
        // Follow, Fell, Move and Arrive are never minor and always go through a full save in
        // Write.
        return what == Ate || what == SkillsSet || what == ComfortSet || what == Memory;
    }

    /// <summary>The village banner by its village id, remembered between lookups.</summary>
    private static ZDO FindBanner(string villageId)
    {
        ZDOID remembered;
        // A remembered id is trusted only while its ZDO still exists and still carries the same
        // village id. Otherwise the entry is dropped and every banner ZDO is scanned.
        if (BannerIds.TryGetValue(villageId, out remembered))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(remembered);
            if (zdo != null && zdo.GetString("txcv_id", "") == villageId) return zdo;
            BannerIds.Remove(villageId);
        }
        ZDO found = AllWithPrefab("MELVINEX_VillageBanner").FirstOrDefault(
            i => i != null && i.GetString("txcv_id", "") == villageId);
        // Only hits are cached. A village that does not exist costs a full scan on every lookup.
        if (found != null) BannerIds[villageId] = found.m_uid;
        return found;
    }

    private static void OnOwner(long sender, string villageId, string villagerId, string what, string arg, Vector3 where)
    {
        if (ZDOMan.instance == null) return;
        ZDO banner = FindBanner(villageId);
        // A bounce adds one '!'. A change the server had already marked once comes back as '!!',
        // and OnServer then applies it itself.
        if (banner == null || !banner.IsOwner())
        {
            // Not the owner after all: back to the server, marked as bounced.
            ZRoutedRpc.instance?.InvokeRoutedRPC(Rpc, villageId, villagerId, Bounced + what, arg ?? "", where);
            return;
        }
        // TrimStart drops every leading '!', because a forwarded change may still carry the
        // server's mark.
        Apply(banner, villageId, villagerId, what.TrimStart('!'), arg, where);
    }

    /// <summary>Sends a villager change to the server.</summary>
    public static void Send(string villageId, string villagerId, string what, string arg, Vector3 where)
    {
        // A missing village or villager id drops the change silently, and a null arg is sent as
        // empty.
        if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(villageId) || string.IsNullOrEmpty(villagerId)) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, villageId, villagerId, what, arg ?? "", where);
    }

    /// <summary>
    /// Applies a villager change to the banner when this machine owns it, or
    /// sends it to the server otherwise.
    /// </summary>
    public static void SendOrApply(string villageId, string villagerId, string what, string arg, Vector3 where)
    {
        ZDO banner = ZDOMan.instance != null && !string.IsNullOrEmpty(villageId) ? FindBanner(villageId) : null;
        if (banner != null && banner.IsOwner())
        {
            // A move arg without '|' is only the destination village id. MoveCheck turns it into
            // 'id|x|z|name', and a null result cancels the move. An arg that already holds '|'
            // counts as checked.
            if (what == Move && !(arg ?? "").Contains("|"))
            {
                arg = MoveCheck(villageId, villagerId, arg, where);
                if (arg == null) return;
            }
            Apply(banner, villageId, villagerId, what, arg ?? "", where);
            return;
        }
        Send(villageId, villagerId, what, arg, where);
    }

    /// <summary>
    /// Whether a village has room for another villager, read from its register. Null means the register could
    /// not be read at all, which is not the same as the village being full.
    /// </summary>
    public static bool? HasRoom(string villageId)
    {
        if (ZDOMan.instance == null) return null;
        ZDO banner = FindBanner(villageId);
        if (banner == null) return null;
        // A client only answers for a banner it has loaded.
        if (ZNet.instance != null && !ZNet.instance.IsServer()
            && (ZNetScene.instance == null || ZNetScene.instance.FindInstance(banner) == null))
            return null;
        // Only living records count. In a tier whose MaxVillagers is 4, three alive gives true and
        // four gives false. A banner with no level is read as level 1.
        int alive = VillagerCodec.Decode(banner.GetString("txcv_villagers", "")).Count(i => i.IsAlive);
        return alive < VillageTiers.Of(banner.GetInt("txcv_level", 1)).MaxVillagers;
    }

    private static List<ZDO> AllWithPrefab(string prefab)
    {
        List<ZDO> found = new List<ZDO>();
        int sector = 0;
        // The iterative call appends to found and returns false until it has walked every sector,
        // so the empty loop runs it to completion in one call.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref sector)) { }
        return found;
    }

    private static void OnServer(long sender, string villageId, string villagerId, string what, string arg, Vector3 where)
    {
        // Every machine registers this handler, but only the server acts on it.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

        // Example: '!!fell' sets both flags and leaves 'fell'. '!fell' sets only bounced. 'fell'
        // sets neither.
        bool bouncedTwice = what.StartsWith(Bounced + Bounced);
        bool bounced = bouncedTwice || what.StartsWith(Bounced);
        what = what.Substring(bouncedTwice ? 2 : (bounced ? 1 : 0));

        ZDO banner = FindBanner(villageId);
        if (banner == null)
        {
            if (what == Arrive)
            {
                ArriveFailed(villageId, villagerId, arg, "the village doesn't exist", where);
                return;
            }
            VillagePlugin.Log.LogWarning("Villager change '" + what + "' for a village that doesn't exist (" + villageId + ").");
            return;
        }

        // A follow that ends is resolved here, where the far bodies can be found.
        if (what == Follow && arg == "0") arg = FollowHome(villagerId, banner.GetPosition());

        // A move that has not yet been checked against its destination is checked here.
        if (what == Move && !(arg ?? "").Contains("|"))
        {
            // The same check as in SendOrApply, for changes that arrived from a machine that does
            // not own the banner.
            arg = MoveCheck(villageId, villagerId, arg, where);
            if (arg == null) return;
        }

        long owner = banner.GetOwner();
        // An owner counts only when it is set, is not this server, and is a connected peer.
        // Otherwise the server applies the change itself.
        bool ownedElsewhere = owner != 0 && owner != ZDOMan.GetSessionID()
            && ZNet.instance.GetPeer(owner) != null;
        // Passed on to the owner, unless the owner itself bounced it or it has bounced twice.
        if (ownedElsewhere && (!bounced || (!bouncedTwice && owner != sender)))
        {
            // Example: a fresh change with a remote owner is forwarded unmarked. If that owner
            // bounces it, it is applied here. If another machine bounced it, it is forwarded again
            // marked '!', so a second bounce arrives as '!!' and is applied here.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcOwner, villageId, villagerId,
                (bounced ? Bounced : "") + what, arg ?? "", where);
            return;
        }

        Apply(banner, villageId, villagerId, what, arg, where);
    }

    /// <summary>
    /// Applies one villager change on the machine that owns the banner. The
    /// change goes through the loaded village when that is here. A register
    /// saved by a newer version is left alone.
    /// </summary>
    private static void Apply(ZDO banner, string villageId, string villagerId,
        string what, string arg, Vector3 where)
    {
        // An arrival still has to end up somewhere, so it goes back to its source instead of being
        // dropped.
        if (VillagerCodec.IsNewer(banner.GetString("txcv_villagers", "")))
        {
            if (what == Arrive)
            {
                ArriveFailed(villageId, villagerId, arg, "the village was saved by a newer Hearth and Village", where);
                return;
            }
            VillagePlugin.Log.LogWarning("Villager change '" + what + "' not applied. The village was saved by a newer Hearth and Village.");
            return;
        }

        VillageBanner vb = VillageBanner.ById(villageId);
        // The loaded village's working list is edited only when its banner is this very ZDO and is
        // owned here. Otherwise the register string is decoded, edited and written back directly.
        bool work = vb != null && ReferenceEquals(vb.Zdo, banner) && banner.IsOwner();
        List<VillagerRecord> list = work ? VillageHome.LoadWork(vb)
            : VillagerCodec.Decode(banner.GetString("txcv_villagers", ""));

        string bannerName = banner.GetString("txcv_name", "the village");

        if (what == Arrive)
        {
            string src;
            // ArriveRecord strips the source id before the tab. The rest must decode to a record
            // whose id matches the change.
            VillagerRecord rec = VillagerCodec.Decode(ArriveRecord(arg, out src)).FirstOrDefault();
            if (rec == null || rec.Id != villagerId)
            {
                VillagePlugin.Log.LogWarning("[move] a villager arriving in " + bannerName + " couldn't be read (" + villagerId + "). Their record " + arg);
                return;
            }
            // The same arrival delivered twice.
            if (list.Any(x => x.Id == rec.Id)) return;
            list.Add(rec);
            VillagePlugin.Log.LogInfo("[move] " + rec.Name + " is on the way to " + bannerName + ".");
            Write(banner, vb, work, list, false);
            return;
        }

        VillagerRecord who = list.FirstOrDefault(x => x.Id == villagerId);
        // A villager missing from the register makes the change a no-op, and nothing is written.
        if (who == null) return;

        // Reads one integer field and gives 0 when the field is missing or not a number. For
        // example, Part(["5","x"], 1) is 0 and Part(["5"], 3) is 0.
        int Part(string[] values, int index)
        {
            int n;
            if (index >= values.Length || !int.TryParse(values[index], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return 0;
            return n;
        }

        switch (what)
        {
            case Follow:
            {
                // arg is '0' or a player id for a plain follow, or the five fields that FollowHome
                // builds.
                string[] a = (arg ?? "").Split('|');
                long target;
                // A target that fails to parse becomes 0, which is treated as going home.
                long.TryParse(a[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out target);
                who.Following = target;
                if (target == 0)
                {
                    // Either the server already removed the far bodies and sent
                    // their distance, pack and skills along, or they go here.
                    float far = 0f;
                    // With five fields, the server has already removed the bodies and only the
                    // distance is read here. With fewer, this owner removes them now.
                    if (a.Length >= 5)
                        float.TryParse(a[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out far);
                    else
                    {
                        string pack;
                        bool ready;
                        string skills;
                        far = RemoveFarBodies(villagerId, banner.GetPosition(), out pack, out ready, out skills);
                        if (far > 0f)
                        {
                            // The body's pack replaces the stored one when the body marked it
                            // ready, or when the record has no pack.
                            if (ready || string.IsNullOrEmpty(who.Pack)) who.Pack = pack;
                            if (skills.Length > 0) who.Skills = skills;
                        }
                    }
                    if (far > 0f && a.Length >= 5)
                    {
                        bool ready = a[2] == "1";
                        if (ready || string.IsNullOrEmpty(who.Pack)) who.Pack = a[3];
                        if (a[4].Length > 0) who.Skills = a[4];
                    }
                    // Only a villager at Home is sent travelling. StateUntil is TravelDays of the
                    // farthest body's distance, times DayLength, added to Now.
                    if (far > 0f && who.State == VillagerState.Home)
                    {
                        double days = VillageRules.TravelDays(far);
                        who.State = VillagerState.Travelling;
                        who.StateUntil = VillageHome.Now + days * VillageHome.DayLength;
                        VillageNet.Notice(who.Name + " is walking home to " + bannerName
                            + " (" + far.ToString("0") + " m away). Back in " + Expeditions.AboutDays(days) + ".", where);
                    }
                }
                VillagePlugin.Log.LogInfo("[follow] " + who.Name + " of " + bannerName + ": "
                    + (target == 0 ? "back home" : "following player " + target) + ".");
                break;
            }
            case Fell:
            {
                // Only a living villager who is Home or Arriving can fall. Any other state leaves
                // the register unchanged and unsaved.
                if (!who.IsAlive || (who.State != VillagerState.Home && who.State != VillagerState.Arriving)) return;
                who.Following = 0;
                who.Pack = arg ?? "";
                VillageHome.FellRecord(who, bannerName, where);
                VillageMood.OnFell(list, who, who.State == VillagerState.Dead);
                bool dead = who.State == VillagerState.Dead;
                VillageSaga.Add(banner, dead ? "death" : "down",
                    dead ? who.Name + " died." : who.Name + " went down, badly hurt.");
                // Hurt far from the village: carried home to bed.
                Vector3 home = banner.GetPosition();
                float radius = VillageTiers.Radius(banner.GetInt("txcv_level", 1), VillageConfig.VillageRadius.Value);
                // Example: with a radius of 50, the cutoff is 90 m. An injured villager who fell
                // 120 m from the banner has BodyId cleared.
                if (who.State == VillagerState.Injured
                    && VillageRules.DistanceXZ(where.x, where.z, home.x, home.z) > radius + 40f)
                {
                    who.BodyId = "";
                    VillageNet.Notice(who.Name + " was carried home to bed.", where);
                }
                break;
            }
            case Move:
            {
                string[] a = (arg ?? "").Split('|');
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Needs the checked four-field arg 'id|x|z|name', a destination other than this
                // village, and a villager at Home who is following no one.
                if (a.Length < 4 || a[0] == villageId || who.State != VillagerState.Home || who.Following != 0) return;
                float ox, oz;
                if (!float.TryParse(a[1], System.Globalization.NumberStyles.Float, inv, out ox)
                    || !float.TryParse(a[2], System.Globalization.NumberStyles.Float, inv, out oz)) return;

                // The bodies go, and the pack one of them carried goes with the record.
                if (work) VillageHome.SyncPacks(vb, list);
                string pack;
                RemoveBodies(villagerId, out pack);
                // A pack from a ready body replaces the record's pack. When none is found, the old
                // pack stays.
                if (pack != null) who.Pack = pack;

                // The record leaves this register before Arrive is sent. If the arrival fails, the
                // record exists only in the change, so ArriveFailed has to send it back.
                list.Remove(who);
                Vector3 home = banner.GetPosition();
                // Travel time uses the flat distance to the destination banner's x and z taken
                // from the move arg.
                double days = VillageRules.TravelDays(VillageRules.DistanceXZ(home.x, home.z, ox, oz));
                who.State = VillagerState.Travelling;
                who.StateUntil = VillageHome.Now + days * VillageHome.DayLength;
                who.BedId = "";
                who.BodyId = "";
                who.Following = 0;
                // The Arrive arg is the source village id, a tab, then the encoded one-record
                // list. Apply and ArriveFailed split it with ArriveRecord.
                Send(a[0], who.Id, Arrive, villageId + "\t" + VillagerCodec.Encode(new List<VillagerRecord> { who }), where);
                string town = a[3].Length > 0 ? a[3] : "another village";
                VillageNet.Notice(who.Name + " leaves " + bannerName + " for " + town + ". There in " + Expeditions.AboutDays(days) + ".", home);
                VillageSaga.Add(banner, Move, who.Name + " left for " + town + ".");
                VillagePlugin.Log.LogInfo("[move] " + who.Name + ": " + bannerName + " -> " + town + ", " + days.ToString("0.00") + " days.");
                break;
            }
            case Ate:
            {
                // arg is 'value,health,stamina,eitr'. Missing or bad parts become 0 through Part,
                // and LastMeal is always stamped.
                string[] p = (arg ?? "").Split(',');
                who.LastMeal = VillageHome.Now;
                who.MealValue = Part(p, 0);
                who.MealHealth = Part(p, 1);
                who.MealStamina = Part(p, 2);
                who.MealEitr = Part(p, 3);
                break;
            }
            case SkillsSet:
                // An unchanged value returns before Write, so nothing is marked or saved.
                if (who.Skills == (arg ?? "")) return;
                who.Skills = arg ?? "";
                break;
            case ComfortSet:
            {
                string[] p = (arg ?? "").Split(',');
                int comfort;
                if (!int.TryParse(p[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out comfort)) return;
                int decor;
                // Decor is optional. Without a valid second part, the current Decor stays, and an
                // unchanged pair returns without writing.
                decor = p.Length > 1 && int.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out decor) ? decor : who.Decor;
                if (comfort == who.Comfort && decor == who.Decor) return;
                who.Comfort = comfort;
                who.Decor = decor;
                break;
            }
            case Memory:
                VillageMood.FromBody(list, who, arg);
                break;
            default:
                return;
        }

        // Minor kinds only mark a loaded village. Every other kind is saved at once.
        Write(banner, vb, work, list, Minor(what));
    }

    /// <summary>Splits the source village id, up to a tab, off an arrival's record.</summary>
    private static string ArriveRecord(string arg, out string source)
    {
        arg = arg ?? "";
        source = "";
        int i = arg.IndexOf('\t');
        int nl = arg.IndexOf('\n');
        // A newline before the first tab means the tab lies inside the record, so the whole arg is
        // the record and source stays empty. Example: 'v1', a tab, then 'REC' gives source 'v1'
        // and record 'REC'.
        if (i < 0 || (nl >= 0 && nl < i)) return arg;
        source = arg.Substring(0, i);
        return arg.Substring(i + 1);
    }

    /// <summary>
    /// A move that never happened. The villager came off the register before
    /// they left, so they are sent back to the village they came from.
    /// </summary>
    private static void ArriveFailed(string villageId, string villagerId, string arg, string why, Vector3 where)
    {
        string rec, source;
        rec = ArriveRecord(arg, out source);
        VillagePlugin.Log.LogWarning("[move] villager " + villagerId + " couldn't arrive in " + villageId
            + " (" + why + "). " + (source.Length > 0 && source != villageId ? "Sent back to " + source : "Not sent back")
            + ". Their record " + rec.Replace("\n", " / "));
        // The record is sent back only to a known village other than this one. The new arg starts
        // with a tab, so its source is empty, and a second failure there is only logged.
        if (source.Length > 0 && source != villageId)
            Send(source, villagerId, Arrive, "\t" + rec, where);
    }

    private static void Write(ZDO banner, VillageBanner vb, bool work,
        System.Collections.Generic.List<VillagerRecord> list, bool minor)
    {
        // There are three paths: a loaded minor change is only marked, a loaded change is saved
        // through VillageHome, and without a loaded village the list is encoded straight into the
        // ZDO.
        if (work && minor) VillageHome.MarkMinor(vb);
        else if (work) VillageHome.Save(vb, list);
        else
        {
            banner.Set("txcv_villagers", VillagerCodec.Encode(list));
            VillageHome.CountSave();
        }
    }

    /// <summary>
    /// Removes the far bodies of a follower who goes home. The follow change
    /// then carries their distance, pack and skills.
    /// </summary>
    private static string FollowHome(string villagerId, Vector3 village)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string pack;
        bool ready;
        string skills;
        float far = RemoveFarBodies(villagerId, village, out pack, out ready, out skills);
        // With no far body, the result is '0|0|0||', and Apply skips the pack, skills and travel
        // because the distance is zero. '|' is stripped from the skills because it separates the
        // fields. Example: a ready body 120 m away gives '0|120|1|pack|skills'.
        if (far <= 0f) return "0|0|0||";
        return "0|" + far.ToString("R", inv) + "|" + (ready ? "1" : "0") + "|" + pack + "|" + skills.Replace("|", "");
    }

    /// <summary>
    /// The pack a body carries, as base64. It goes through VillagerPack when
    /// the item database is loaded.
    /// </summary>
    private static string PackOf(ZDO z)
    {
        byte[] bytes = z.GetByteArray(ZDOVars.s_items, null);
        if (bytes == null || bytes.Length == 0) return "";
        string wire = System.Convert.ToBase64String(bytes);

        // Without an ObjectDB, the bytes are passed on as plain base64. With one, they go through
        // a VillagerPack load and save.
        return ObjectDB.instance != null
            ? VillagerPack.Save(VillagerPack.Load(wire)) : wire;
    }

    /// <summary>
    /// Whether a village takes another villager, and if it does, the move's
    /// destination: its id, position and name. Null when it does not; the
    /// player is told why.
    /// </summary>
    private static string MoveCheck(string villageId, string villagerId, string destId, Vector3 where)
    {
        ZDO banner = FindBanner(destId ?? "");
        // A missing destination, a move to the same village, or a villager already on its register
        // ends the check without notice. A newer save or a full tier tells the player why.
        if (banner == null || destId == villageId) return null;
        List<VillagerRecord> list = VillagerCodec.Decode(banner.GetString("txcv_villagers", ""));
        if (list.Any(x => x.Id == villagerId)) return null;
        string bannerName = banner.GetString("txcv_name", "that village");
        if (VillagerCodec.IsNewer(banner.GetString("txcv_villagers", "")))
        {
            VillageNet.Notice("Can't move there. " + bannerName + " was saved by a newer version of the mod.", where);
            return null;
        }
        VillageTier t = VillageTiers.Of(banner.GetInt("txcv_level", 1));
        // '|' is stripped from the name because the result is later split on '|'.
        string nameForArg = banner.GetString("txcv_name", "that village").Replace("|", "");
        if (VillageHome.Alive(list) >= t.MaxVillagers)
        {
            VillageNet.Notice("Can't move there. " + nameForArg + " is full ("
                + t.MaxVillagers + " villagers for a " + t.Name.ToLowerInvariant() + ").", where);
            return null;
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        Vector3 o = banner.GetPosition();
        // Example: destination v2 at x 10.5, z -3, named Oak gives 'v2|10.5|-3|Oak'. The "R"
        // format keeps the floats round-trippable.
        return destId + "|" + o.x.ToString("R", inv) + "|" + o.z.ToString("R", inv) + "|" + nameForArg;
    }

    /// <summary>
    /// Destroys every body of one villager and returns the pack that one of
    /// them carried, if any.
    /// </summary>
    private static void RemoveBodies(string villagerId, out string pack)
    {
        pack = null;
        foreach (ZDO i in AllWithPrefab(VillagerPrefab.Name))
        {
            if (i == null || i.GetString("txcv_vid", "") != villagerId) continue;
            // Only the first ready body supplies the pack, but every body of the villager is
            // destroyed.
            if (pack == null && i.GetBool("txcv_packready", false)) pack = PackOf(i);
            i.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(i);
        }
    }

    /// <summary>
    /// Removes the bodies of one villager that are beyond the reach of the
    /// largest village. Returns the distance of the farthest, or zero if
    /// there was none, together with its pack, whether that pack was ready,
    /// and its skills.
    /// </summary>
    private static float RemoveFarBodies(string villagerId, Vector3 village, out string pack, out bool ready, out string skills)
    {
        float far = 0;
        pack = "";
        ready = false;
        skills = "";
        foreach (ZDO i in AllWithPrefab(VillagerPrefab.Name))
        {
            if (i == null || i.GetString("txcv_vid", "") != villagerId) continue;
            Vector3 at = i.GetPosition();
            float distance = VillageRules.DistanceXZ(at.x, at.z, village.x, village.z);
            // The cutoff uses the radius of the highest level plus 40 m, whatever this village's
            // own level is. Every far body is destroyed, but only the farthest one supplies the
            // pack, the ready flag and the skills.
            if (distance > VillageTiers.Radius(VillageTiers.MaxLevel, VillageConfig.VillageRadius.Value) + 40f)
            {
                if (distance > far)
                {
                    far = distance;
                    pack = PackOf(i);
                    ready = i.GetBool("txcv_packready", false);
                    skills = i.GetString("txcv_skills", "");
                }
                i.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(i);
                VillagePlugin.Log.LogInfo("[follow] removed a far body of villager " + villagerId + " at " + at + ".");
            }
        }
        return far;
    }

    /// <summary>Village id to the ZDO of its banner, remembered between lookups.</summary>
    private static readonly Dictionary<string, ZDOID> BannerIds = new Dictionary<string, ZDOID>();

    /// <summary>Registers both RPCs when a game starts.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class Register
    {
        private static void Postfix()
        {
            // Both RPCs are registered on every machine. OnServer ignores calls that reach a
            // machine which is not the server.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<string, string, string, string, Vector3>(Rpc, OnServer);
                ZRoutedRpc.instance.Register<string, string, string, string, Vector3>(RpcOwner, OnOwner);
            }
        }
    }
}
