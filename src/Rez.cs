using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Hearthbound;

// Rez: crouching at another player's tombstone brings that player back to it, optionally once they
// have accepted. It is limited by time since death, distance, dungeons, boss areas, and by cooldowns
// and daily caps for both the player and the rescuer. A player may also call themselves back with a
// chat command.
//
// It runs on the dedicated server. A tombstone being opened is spotted when its in-use flag goes up
// in an incoming ZDO. Chat is read from the routed-RPC payloads; everything else is world state.
internal static partial class Rez
{
    internal static float ArriveSeconds = 30f;                  // how long until a teleported player is presumed to have actually arrived

    /// <summary>
    /// Admin status is read from the server's admin list by the peer's host name, so a peer with no
    /// socket is never an admin. This is a field so the check can be replaced.
    /// </summary>
    internal static Func<ZNetPeer, bool> IsAdmin = p => p.m_socket != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, p.m_socket.GetHostName());

    /// <summary>
    /// These two hashes pick out the chat RPCs in RezPatches. The names must match the RPC names
    /// exactly, because only the stable hash is compared.
    /// </summary>
    private static readonly int SayHash = "Say".GetStableHashCode();
    private static readonly int ShoutHash = "ChatMessage".GetStableHashCode();

    /// <summary>
    /// Tombstones found opened during deserialization are queued here and handled in Update, not in
    /// the patch. Opened only ever runs on the game thread.
    /// </summary>
    private static readonly List<ZDOID> opened = new List<ZDOID>();
    private static readonly List<Ask> asks = new List<Ask>();
    private static readonly List<Sent> sent = new List<Sent>();                // teleported; checked once they should have arrived
    private static readonly List<Countdown> countdowns = new List<Countdown>();// shown, counting down; brought back when it reaches zero
    private static readonly List<(long peer, string text)> said = new List<(long, string)>(); // filled off the net thread, dealt with on the game thread
    private static readonly List<Recall> recalls = new List<Recall>();                          // self-recall requests, searched for on the game thread
    /// <summary>
    /// This holds the time of each peer's last recall command. A repeat within 3 seconds is
    /// ignored.
    /// </summary>
    private static readonly Dictionary<long, float> lastCommand = new Dictionary<long, float>();
    /// <summary>
    /// This holds each tombstone and rescuer pair that has already been told the hint or refusal
    /// once, so repeated opens of the same grave don't spam the same message.
    /// </summary>
    private static readonly HashSet<(ZDOID tomb, long rescuer)> hinted = new HashSet<(ZDOID, long)>();

    private static int tombPrefab;                // hash of the tombstone prefab's name
    private static string tombName;               // tombstones are searched for by prefab name
    private static float nextFind = 0f;

    /// <summary>
    /// Both maps start null and are loaded from the uses file on first access through Recent.
    /// ForgetUses sets them back to null to force a reload.
    /// </summary>
    private static Dictionary<long, List<DateTime>> uses;        // the rescue was asked for: counts towards (and is refunded if it never happens)
    private static Dictionary<long, List<DateTime>> rescues;     // the rescuer brought someone back: counts towards their own tally
    private static List<Vector3> bosses;        // places that need defeating first, built once the world is loaded
    private static string bossesFrom;            // ...for this value of BossLocations

    private static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null && ZNetScene.instance != null;

    public static void Update()
    {
        if (!Active) return;

        // tombPrefab stays 0 until the Player prefab can be read. Until then no tombstone is
        // recognised and no recall search runs.
        if (tombPrefab == 0 && Time.time >= nextFind) FindTombstone();

        // Queued opens are handled before asks and countdowns, so an ask created this frame is
        // checked on the same frame.
        if (opened.Count > 0) {
            foreach (ZDOID id in opened) Opened(id);
            opened.Clear();
        }

        if (said.Count > 0) {
            foreach (var (peer, text) in said) Said(peer, text);
            said.Clear();
        }

        if (asks.Count > 0) CheckAsks();
        if (recalls.Count > 0) FindForRecall();
        if (countdowns.Count > 0) CheckCountdowns();
        if (sent.Count > 0) CheckArrivals();
    }

    // The player's tombstone prefab, looked for once a second until it is found.
    private static void FindTombstone()
    {
        nextFind = Time.time + 1f;
        var prefab = ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>()?.m_tombstone;
        if (prefab == null) return;
        tombName = prefab.name;
        tombPrefab = prefab.name.GetStableHashCode();
    }

    // -------------------------------------------------------------- the door opens

    internal static void Opened(ZDOID id)
    {
        ZDO tomb = ZDOMan.instance.GetZDO(id);
        if (tomb == null || !Plugin.Enabled.Value) return;

        ZNetPeer owner = ZNet.instance.GetPeer(tomb.GetOwner());       // whoever opened it
        long playerId = tomb.GetLong(ZDOVars.s_owner);                 // the dead player's uid, not the peer id
        // Tombstones store the player id, while peers are keyed by uid. So the rescuer's own
        // player id is compared, never their peer uid.
        if (owner == null || playerId == 0 || PlayerId(owner) == playerId) return;   // opening your own tombstone isn't a rescue

        string name = tomb.GetString(ZDOVars.s_ownerName, "");

        // This is a blunt cap. Clearing everything means a hint may be shown once more after 1000
        // entries have built up.
        if (hinted.Count > 1000) hinted.Clear();       // kept from growing without bound

        ZNetPeer target;
        string refusal = Check(tomb, playerId, name, owner, out target);

        // While crouching is required, a standing open only shows the hint, and only when a rescue
        // would otherwise be allowed. Any refusal waits until the rescuer crouches.
        if (Plugin.RequireCrouch.Value && !Crouched(owner)) {
            if (refusal == null && Plugin.ShowHint.Value && hinted.Add((id, owner.m_uid))) Tell(owner.m_uid, Say(Plugin.MsgHint, owner.m_playerName, name));
            return;
        }

        if (refusal != null) {
            // Without the crouch rule, every open would repeat the refusal, so it is told only
            // once per tombstone and rescuer. With the crouch rule, the deliberate crouch earns a
            // reply each time.
            if (Plugin.RequireCrouch.Value || hinted.Add((id, owner.m_uid))) Tell(owner.m_uid, refusal);
            Note($"{owner.m_playerName} tried to bring {name} back: {refusal}");
            return;
        }

        // Only one pending ask per target is allowed. A second rescuer's open is dropped silently.
        if (asks.Any(a => a.Target == target.m_uid)) return;

        if (Plugin.AskFirst.Value) {
            asks.Add(new Ask {
                Rescuer = owner.m_uid, Target = target.m_uid, PlayerId = playerId, Tomb = id, Name = name,
                Until = Time.time + Mathf.Max(1, Plugin.AcceptSeconds.Value),
                WasUp = !Crouched(target)
            });
            Tell(target.m_uid, Say(Plugin.MsgAsk, owner.m_playerName, name));
            Tell(owner.m_uid, Say(Plugin.MsgAskSent, owner.m_playerName, name));
        } else {
            Bring(owner, target, tomb, playerId, name);
        }
    }

    // The named player's current, online character - or why they can't be brought back.
    internal static string Check(ZDO tomb, long playerId, string name, ZNetPeer rescuer, out ZNetPeer target)
    {
        // The target is the online peer whose player id matches the tombstone. The same lookup
        // serves a rescue and a self-recall, where the rescuer is null.
        target = ZNet.instance.GetPeers().FirstOrDefault(p => PlayerId(p) == playerId);
        string by = rescuer?.m_playerName ?? name;

        if (target == null) return Say(Plugin.MsgOffline, by, name);

        int window = Plugin.MaxMinutesSinceDeath.Value;
        long died = tomb.GetLong(ZDOVars.s_timeOfDeath);
        // The time of death is in game-time ticks. A value of 0 means no recorded time, so the
        // window is not applied.
        if (window > 0 && died != 0 && ZNet.instance.GetTime().Ticks - died > TimeSpan.FromMinutes(window).Ticks) return Say(Plugin.MsgTooLate, by, name);

        ZDO body = ZDOMan.instance.GetZDO(target.m_characterID);
        if (body == null) return Say(Plugin.MsgNotBack, by, name);
        Vector3 grave = tomb.GetPosition();
        if (Vector3.Distance(body.GetPosition(), grave) < Plugin.MinDistance.Value) return Say(Plugin.MsgAlreadyThere, by, name);

        // Positions above y 3000 are treated as dungeon interiors.
        if (!Plugin.AllowInDungeons.Value && grave.y > 3000f) return Say(Plugin.MsgDungeon, by, name);
        if (NearBoss(grave)) return Say(Plugin.MsgBoss, by, name);

        // An admin on either side skips only the cooldowns and daily caps. Distance, dungeon, boss
        // and time-of-death checks still apply.
        if (Plugin.AdminsNoLimits.Value && (IsAdmin(target) || (rescuer != null && IsAdmin(rescuer)))) return null;

        string refused = Limits(Uses(playerId), Plugin.CooldownMinutes.Value, Plugin.MaxPerDay.Value, by, name, Plugin.MsgCooldown, Plugin.MsgNoneLeft);
        // A self-recall has no rescuer, so only the player's own limits are checked.
        if (refused != null || rescuer == null) return refused;
        return Limits(Rescues(PlayerId(rescuer)), Plugin.RescuerCooldownMinutes.Value, Plugin.RescuerMaxPerDay.Value, by, name, Plugin.MsgRescuerCooldown, Plugin.MsgRescuerNoneLeft);
    }

    private static string Limits(List<DateTime> times, int cooldown, int max, string by, string name, ConfigEntry<string> cooling, ConfigEntry<string> noneLeft)
    {
        if (cooldown > 0 && times.Count > 0) {
            // The cooldown runs from the latest use. For example, a 30-minute cooldown with the
            // last use 12.5 minutes ago leaves 17.5 minutes, shown as 18.
            TimeSpan wait = times.Max() + TimeSpan.FromMinutes(cooldown) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) return Say(cooling, by, name, (int)Math.Ceiling(wait.TotalMinutes));
        }
        if (max > 0 && CountToday(times) >= max) return Say(noneLeft, by, name);
        return null;
    }

    // -------------------------------------------------------------- places that need defeating first

    private static bool NearBoss(Vector3 at)
    {
        float radius = Plugin.BossRadius.Value;
        if (radius <= 0) return false;

        // The boss list is rebuilt whenever the BossLocations setting text changes.
        if (bosses == null || bossesFrom != Plugin.BossLocations.Value) FindBosses();
        if (bosses == null) return false;   // the world isn't loaded yet; the next tombstone tries again

        // The comparison uses squared distance on the horizontal plane only, so height is ignored
        // and no square root is taken.
        float limit = radius * radius;
        foreach (Vector3 spot in bosses) {
            float dx = spot.x - at.x, dz = spot.z - at.z;
            if (dx * dx + dz * dz < limit) return true;
        }
        return false;
    }

    private static void FindBosses()
    {
        bossesFrom = Plugin.BossLocations.Value;
        var names = new HashSet<string>(bossesFrom.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
        bosses = new List<Vector3>();
        // The list is set back to null so the next call tries again, rather than caching an empty
        // list.
        if (ZoneSystem.instance == null) { bosses = null; return; }   // retry next tombstone - the world isn't loaded yet

        foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            if (loc.m_location != null && names.Contains(loc.m_location.m_prefabName)) bosses.Add(loc.m_position);
    }

    internal static Vector3? FirstBoss { get { if (bosses == null) FindBosses(); return bosses != null && bosses.Count > 0 ? bosses[0] : null; } }
    internal static int BossCount { get { if (bosses == null) FindBosses(); return bosses?.Count ?? 0; } }

    // -------------------------------------------------------------- bringing them back

    private static void Bring(ZNetPeer rescuer, ZNetPeer target, ZDO tomb, long playerId, string name)
    {
        var when = DateTime.UtcNow;
        // Uses are recorded when the rescue begins, not when the player arrives. If the target
        // leaves or never arrives, Refund takes them back out by the exact timestamp.
        Uses(playerId).Add(when);                                     // counted now so asking for the same person twice doesn't slip through
        long rescuerId = rescuer != null ? PlayerId(rescuer) : 0;     // 0 when the player called themselves back
        if (rescuerId != 0) Rescues(rescuerId).Add(when);
        SaveUses();

        if (rescuer != null) Tell(rescuer.m_uid, Say(Plugin.MsgDone, rescuer.m_playerName, name, 0, playerId));

        var wait = new Countdown {
            Target = target.m_uid, PlayerId = playerId, RescuerId = rescuerId, Tomb = tomb.m_uid, Name = name,
            Rescuer = rescuer?.m_playerName, Use = when,
            At = Time.time + Mathf.Max(0, Plugin.CountdownSeconds.Value)
        };
        // With no countdown, the player is teleported at once and no Countdown is queued. The same
        // record is still used to build the Sent entry.
        if (Plugin.CountdownSeconds.Value <= 0) Teleport(wait, target, tomb);
        else countdowns.Add(wait);
    }

    // Shows the seconds left whenever they change, and teleports once the countdown reaches zero.
    private static void CheckCountdowns()
    {
        // The loop goes backwards so RemoveAt doesn't skip entries.
        for (int i = countdowns.Count - 1; i >= 0; --i) {
            Countdown wait = countdowns[i];

            ZNetPeer target = ZNet.instance.GetPeer(wait.Target);
            ZDO tomb = ZDOMan.instance.GetZDO(wait.Tomb);
            if (target == null || tomb == null) {             // left the game, or the tombstone went - and it shouldn't count against them
                countdowns.RemoveAt(i);
                Refund(wait.PlayerId, wait.RescuerId, wait.Use);
                Note($"{wait.Name} wasn't brought back (left the game, or the tombstone is gone); that one doesn't count");
                continue;
            }

            float left = wait.At - Time.time;
            if (left <= 0) {
                countdowns.RemoveAt(i);
                Teleport(wait, target, tomb);
                continue;
            }

            // The countdown is rounded up, so 2.1 seconds left shows as 3. A message is sent only
            // when the whole number changes.
            int seconds = Mathf.CeilToInt(left);
            if (seconds != wait.Shown) {
                wait.Shown = seconds;
                Tell(target.m_uid, Say(Plugin.MsgCountdown, wait.Rescuer ?? wait.Name, wait.Name, 0, 0, seconds));
            }
        }
    }

    private static void Teleport(Countdown wait, ZNetPeer target, ZDO tomb)
    {
        // The player is placed half a unit above the tombstone.
        Vector3 spot = tomb.GetPosition() + Vector3.up * 0.5f;
        // Sent to the one player being brought back.
        ZRoutedRpc.instance.InvokeRoutedRPC(target.m_uid, "RPC_TeleportPlayer", spot, Quaternion.identity, true);

        if (wait.Rescuer != null) Tell(target.m_uid, Say(Plugin.MsgBrought, wait.Rescuer, wait.Name));
        else Tell(target.m_uid, Say(Plugin.MsgRecalled, wait.Name, wait.Name, 0, wait.PlayerId));

        if (Plugin.AnnounceToAll.Value && wait.Rescuer != null) {
            string heard = Say(Plugin.MsgAnnounce, wait.Rescuer, wait.Name);
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.m_uid != target.m_uid) Tell(p.m_uid, heard);
        }

        // "Arrived" is judged from where they are ArriveSeconds from now, after any load screen.
        sent.Add(new Sent { Target = target.m_uid, PlayerId = wait.PlayerId, RescuerId = wait.RescuerId, Tomb = wait.Tomb, Name = wait.Name, Use = wait.Use, CheckAt = Time.time + ArriveSeconds });
        Note(wait.Rescuer != null ? $"{wait.Rescuer} brought {wait.Name} back to their tombstone at {Where(spot)}" : $"{wait.Name} called themselves back to their tombstone at {Where(spot)}");
    }

    // Took the rescue but it didn't happen - the cooldown shouldn't be on the books.
    private static void Refund(long playerId, long rescuerId, DateTime use)
    {
        // The entry is removed by value. Bring stamps the same DateTime on both lists, so the
        // matching entry is found even among several uses.
        bool changed = Uses(playerId).Remove(use);
        if (rescuerId != 0) changed |= Rescues(rescuerId).Remove(use);
        if (changed) SaveUses();
    }

    // Still away from the tombstone once they should have arrived - then it didn't count against anyone.
    private static void CheckArrivals()
    {
        for (int i = sent.Count - 1; i >= 0; --i) {
            Sent s = sent[i];
            if (Time.time < s.CheckAt) continue;
            sent.RemoveAt(i);

            ZNetPeer target = ZNet.instance.GetPeer(s.Target);
            ZDO tomb = ZDOMan.instance.GetZDO(s.Tomb);
            ZDO body = target != null ? ZDOMan.instance.GetZDO(target.m_characterID) : null;
            // The arrival threshold is at least 10 units, so being set down slightly off the grave
            // still counts as arrived. A missing body or tombstone is never refunded.
            if (body != null && tomb != null && Vector3.Distance(body.GetPosition(), tomb.GetPosition()) > Mathf.Max(Plugin.MinDistance.Value, 10f)) {
                Refund(s.PlayerId, s.RescuerId, s.Use);
                Note($"{s.Name} didn't arrive at their tombstone; that one doesn't count");
            }
        }
    }

    // -------------------------------------------------------------- answering it

    // An ask lapses when someone leaves or the tombstone goes; standing up and crouching again accepts, running out of time declines.
    private static void CheckAsks()
    {
        for (int i = asks.Count - 1; i >= 0; --i) {
            Ask ask = asks[i];
            if (ZNet.instance.GetPeer(ask.Target) == null || ZNet.instance.GetPeer(ask.Rescuer) == null || ZDOMan.instance.GetZDO(ask.Tomb) == null) {
                asks.RemoveAt(i);
                continue;
            }

            if (Plugin.AcceptByCrouch.Value) {
                // Acceptance needs a change from standing to crouching.
                if (!Crouched(ZNet.instance.GetPeer(ask.Target))) ask.WasUp = true;
                else if (ask.WasUp) { Answer(ask, true); continue; }
            }

            if (Time.time >= ask.Until) {
                asks.RemoveAt(i);
                // An ask that runs out of time is treated as declined.
                Tell(ask.Rescuer, Say(Plugin.MsgDeclined, NameOf(ask.Rescuer), ask.Name));
            }
        }
    }

    internal static long PlayerId(ZNetPeer p)
    {
        // Before the character has spawned, m_playerID is 0, so the id is read from the character
        // ZDO instead. The result is 0 if neither is available.
        if (p.m_playerID != 0) return p.m_playerID;       // set once the client has spawned its character
        ZDO body = ZDOMan.instance.GetZDO(p.m_characterID);
        return body != null ? body.GetLong(ZDOVars.s_playerID) : 0;
    }

    internal static bool Crouched(ZNetPeer p)
    {
        ZDO body = ZDOMan.instance.GetZDO(p.m_characterID);
        // The crouch flag is read from the body ZDO under key 438569 plus the crouching hash.
        return body != null && body.GetInt(438569 + Player.s_crouching) == 1;
    }

    private static void Tell(long peer, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // In the message RPC, 1 shows the text top left and 2 in the centre.
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ShowMessage", Plugin.MessagePlace.Value == Plugin.Place.TopLeft ? 1 : 2, text);
    }

    internal static string Say(ConfigEntry<string> msg, string rescuer, string player, int minutes = 0, long playerId = 0, int seconds = 0)
    {
        string left = "";
        int max = Plugin.MaxPerDay.Value;
        // The {left} text is filled in only when a player id is passed and a daily cap is set.
        // Otherwise it stays empty.
        if (max > 0 && playerId != 0) left = $"{Math.Max(0, max - CountToday(Uses(playerId)))} more today";
        return msg.Value.Replace("{rescuer}", rescuer).Replace("{player}", player).Replace("{minutes}", minutes.ToString()).Replace("{seconds}", seconds.ToString()).Replace("{left}", left)
            .Replace("{yes}", Plugin.AcceptCommand.Value.Trim()).Replace("{no}", Plugin.DeclineCommand.Value.Trim()).Trim();
    }

    internal static int CountToday(List<DateTime> times)
    {
        DateTime since = DayStart();
        int n = 0;
        foreach (DateTime t in times) if (t >= since) n++;
        return n;
    }

    // When today's count started. The clock is the server's local one - which is what a server operator means by "4 in the morning".
    internal static DateTime DayStart()
    {
        string text = Plugin.DailyResetTime.Value.Trim();
        // If the reset time is empty, unparsable, or outside 0 to 24 hours, a rolling 24-hour
        // window is used instead.
        if (text.Length == 0 || !TimeSpan.TryParse(text, out TimeSpan at) || at < TimeSpan.Zero || at >= TimeSpan.FromDays(1)) return DateTime.UtcNow.AddHours(-24);
        DateTime now = DateTime.Now, reset = now.Date + at;
        // If the reset time hasn't come yet today, the last reset was yesterday. For example, at
        // 02:00 with a 04:00 reset, the count started at 04:00 the day before.
        if (reset > now) reset = reset.AddDays(-1);
        return reset.ToUniversalTime();
    }

    // -------------------------------------------------------------- chat messages

    private static string NameOf(long peer) => ZNet.instance.GetPeer(peer)?.m_playerName ?? "";

    private static bool Is(string text, ConfigEntry<string> command)
    {
        string wanted = command.Value.Trim();
        // An empty command never matches, so blanking a command disables it.
        return wanted.Length > 0 && string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
    }

    // The text of a Say or ChatMessage, answering an ask or calling oneself back.
    private static void Said(long peerId, string text)
    {
        if (!Plugin.Enabled.Value || text == null) return;
        text = text.Trim();

        // Accept and decline replies are checked before recall, so a target answering an ask can't
        // trigger a recall with the same message.
        Ask ask = asks.FirstOrDefault(a => a.Target == peerId);
        if (ask != null) {
            if (Is(text, Plugin.AcceptCommand)) { Answer(ask, true); return; }
            if (Is(text, Plugin.DeclineCommand)) { Answer(ask, false); return; }
        }

        if (!Plugin.SelfRecall.Value || !Is(text, Plugin.RecallCommand) || ZNet.instance.GetPeer(peerId) == null) return;

        if (lastCommand.TryGetValue(peerId, out float last) && Time.time - last < 3f) return;
        lastCommand[peerId] = Time.time;
        // Only one queued recall per peer is allowed.
        if (recalls.Any(r => r.Peer == peerId)) return;
        recalls.Add(new Recall { Peer = peerId });
    }

    // Tombstones are found a little each frame so a busy server doesn't stall on it.
    private sealed class Recall { public long Peer; public int Index = 0; public readonly List<ZDO> Found = new List<ZDO>(); }

    private static void FindForRecall()
    {
        // Only the front job is searched, a slice per frame. The search resumes from job.Index
        // until the iterator reports that it is done.
        Recall job = recalls[0];
        if (tombName == null) return;   // the tombstone prefab hasn't been found yet, so there's nothing to search for
        if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(tombName, job.Found, ref job.Index)) return;
        recalls.RemoveAt(0);

        ZNetPeer target = ZNet.instance.GetPeer(job.Peer);
        if (target == null) return;

        long playerId = PlayerId(target);
        // If the player has several tombstones, the one with the latest time of death is used.
        ZDO tomb = job.Found.Where(z => z.GetLong(ZDOVars.s_owner) == playerId).OrderByDescending(z => z.GetLong(ZDOVars.s_timeOfDeath)).FirstOrDefault();

        if (tomb == null) {
            Tell(target.m_uid, Say(Plugin.MsgNoTombstone, target.m_playerName, target.m_playerName));
            return;
        }

        string name = tomb.GetString(ZDOVars.s_ownerName, "");
        string refusal = Check(tomb, playerId, name, null, out ZNetPeer there);
        if (refusal != null) {
            Tell(target.m_uid, refusal);
            Note($"{name} tried to call themselves back: {refusal}");
            return;
        }
        Bring(null, there, tomb, playerId, name);
    }

    internal static bool Recalling => recalls.Count > 0;

    private static void Answer(Ask ask, bool yes)
    {
        asks.Remove(ask);

        ZNetPeer target = ZNet.instance.GetPeer(ask.Target);
        ZNetPeer rescuer = ZNet.instance.GetPeer(ask.Rescuer);
        ZDO tomb = ZDOMan.instance.GetZDO(ask.Tomb);
        if (target == null || rescuer == null || tomb == null) return;

        if (!yes) { Tell(rescuer.m_uid, Say(Plugin.MsgDeclined, rescuer.m_playerName, ask.Name)); return; }

        // Limits are checked again on acceptance, since time has passed since the ask.
        string refusal = Check(tomb, ask.PlayerId, ask.Name, rescuer, out ZNetPeer there);
        if (refusal != null) { Tell(rescuer.m_uid, refusal); Tell(target.m_uid, refusal); return; }
        Bring(rescuer, target, tomb, ask.PlayerId, ask.Name);
    }

    // -------------------------------------------------------------- the shared rescues file

    internal static List<DateTime> Uses(long playerId) => Recent(ref uses, playerId);
    internal static List<DateTime> Rescues(long playerId) => Recent(ref rescues, playerId);

    private static List<DateTime> Recent(ref Dictionary<long, List<DateTime>> map, long playerId)
    {
        if (map == null) LoadUses();
        if (!map.TryGetValue(playerId, out List<DateTime> times)) map[playerId] = times = new List<DateTime>();
        var dayAgo = DateTime.UtcNow.AddHours(-24);
        // Every access trims entries older than 24 hours, so each returned list holds at most a
        // day of history.
        times.RemoveAll(t => t < dayAgo);
        return times;
    }

    private static void LoadUses()
    {
        uses = new Dictionary<long, List<DateTime>>();
        rescues = new Dictionary<long, List<DateTime>>();
        try {
            if (!File.Exists(Plugin.UsesFile)) return;
            foreach (string line in File.ReadAllLines(Plugin.UsesFile)) {
                var parts = line.Split(' ').ToList();
                var into = uses;
                // Rescuer lines carry a leading "r". Lines without it are read as uses.
                if (parts.Count > 0 && parts[0] == "r") { into = rescues; parts.RemoveAt(0); }   // an older file, all uses, has no "r" column
                if (parts.Count < 2 || !long.TryParse(parts[0], out long id)) continue;
                var times = new List<DateTime>();
                // Times are stored as UTC ticks. Tokens that don't parse are skipped.
                for (int i = 1; i < parts.Count; i++) if (long.TryParse(parts[i], out long t)) times.Add(new DateTime(t, DateTimeKind.Utc));
                into[id] = times;
            }
        } catch (Exception e) {
            Plugin.Logs.LogWarning($"Couldn't read {Plugin.UsesFile}: {e.Message}");
        }
    }

    private static void SaveUses()
    {
        try {
            var dayAgo = DateTime.UtcNow.AddHours(-24);
            IEnumerable<string> Lines(Dictionary<long, List<DateTime>> map, string prefix) => map.Select(kv => (kv.Key, recent: kv.Value.Where(t => t >= dayAgo).ToList())).Where(x => x.recent.Count > 0)
                .Select(x => prefix + x.Key + " " + string.Join(" ", x.recent.Select(t => t.Ticks)));
            // The file is rewritten in full each time, keeping only entries from the last 24
            // hours.
            File.WriteAllLines(Plugin.UsesFile, Lines(uses, "").Concat(Lines(rescues, "r ")));
        } catch (Exception e) {
            Plugin.Logs.LogWarning($"Couldn't save {Plugin.UsesFile}: {e.Message}");
        }
    }

    private static void Note(string s) { if (Plugin.LogEachRez.Value) Plugin.Logs.LogInfo(s); }
    private static string Where(Vector3 p) => $"({p.x:0}, {p.z:0})";

    // Drops the counts so they are read from the file again.
    internal static void ForgetUses() { uses = null; rescues = null; }

    internal static int TombPrefab => tombPrefab;              // 0 until the tombstone prefab has been found
    internal static bool Busy => asks.Count > 0 || sent.Count > 0 || countdowns.Count > 0;

    // -------------------------------------------------------------- pending work

    private sealed class Ask
    {
        public long Rescuer, Target, PlayerId;
        public ZDOID Tomb;
        public string Name;
        public float Until;
        public bool WasUp;
    }

    private sealed class Sent
    {
        public long Target, PlayerId, RescuerId;
        public ZDOID Tomb;
        public string Name;
        public DateTime Use;
        public float CheckAt;
    }

    private sealed class Countdown
    {
        public long Target, PlayerId, RescuerId;
        public ZDOID Tomb;
        public string Name, Rescuer;
        public DateTime Use;
        public float At;
        public int Shown = -1;
    }

}
