using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex;

// The ship's log: the one record the crew shares. The host writes landings,
// deaths, quotas, promotions and brought-home bodies from the game's own
// events; clients ask for the lines newer than the last one they hold.
[HarmonyPatch]
internal static class ShipLog
{
    /// <summary>
    /// Raised after every batch the host sends, including an empty one.
    /// </summary>
    internal static event Action Came;

    // 0 until the next landing; the game's own count is the fallback.
    private static int _day;

    // The crew's living and dead, last seen; the twice-per-second check writes
    // a line for each change. Landing resets them.
    private static int[] _states = Array.Empty<int>();

    private static float _nextCheck;
    private static bool _hooked;
    /// <summary>
    /// Far enough in the past that the first Request is never held back.
    /// </summary>
    private static float _askedAt = -99f;
    /// <summary>
    /// Host side: when each player last asked, keyed by record id.
    /// </summary>
    private static readonly Dictionary<string, float> AskedAt = new();

    // Bodies already written down; rebuilt when the crew's list changes, with _states.
    private static readonly HashSet<int> BodiesHome = new();

    internal static readonly List<LogEntry> Lines = new();
    /// <summary>
    /// 0 with nothing held, so the first ask gets the whole log.
    /// </summary>
    internal static int LastId => Lines.Count > 0 ? Lines[^1].Id : 0;

    /// <summary>
    /// Also clears _askedAt, so the next Request goes out at once.
    /// </summary>
    internal static void Reset()
    {
        Lines.Clear();
        _askedAt = -99f;
        _day = 0;
        _states = Array.Empty<int>();
        AskedAt.Clear();
        BodiesHome.Clear();
    }

    internal static void Request()
    {
        Hook();
        // At most one ask per second, in unscaled time so pausing or time scale does not change
        // it.
        if (Time.unscaledTime - _askedAt < 1f) return;
        _askedAt = Time.unscaledTime;
        Client.Ask("log", LastId.ToString(), null);
    }

    private static void Hook()
    {
        // Subscribes once only. Without this guard, every Request would add another handler and
        // each batch would be appended several times.
        if (_hooked) return;
        _hooked = true;
        Client.Logged += OnLog;
    }

    private static void OnLog(List<LogEntry> entries)
    {
        if (entries == null) return;
        // A new run's host starts over at 1; an id no higher than the one held
        // means the lines held belong to a game that no longer exists.
        if (entries.Count > 0 && entries[0].Id <= LastId) Lines.Clear();
        foreach (var entry in entries)
            if (entry != null) Lines.Add(entry);
        // Keeps the 400 newest lines. With 450 held, the oldest 50 go.
        if (Lines.Count > 400) Lines.RemoveRange(0, Lines.Count - 400);
        Came?.Invoke();
    }

    // --- host side ---

    // Stamped at creation: day, moon and clock (the HUD clock's own
    // spelling, or ORBIT in the ship).
    internal static void Stamp(LogEntry entry)
    {
        var round = StartOfRound.Instance;
        if (entry == null || round == null) return;
        // Before the first landing _day is 0, so the game's daysSpent is used.
        entry.Day = _day > 0 ? _day : round.gameStats != null ? round.gameStats.daysSpent : 0;
        entry.Moon = MoonName(round.currentLevel);
        entry.Clock = Clock();
    }

    internal static string Clock()
    {
        var round = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        if (round == null || round.inShipPhase || time == null || HUDManager.Instance == null) return "ORBIT";
        return HUDManager.Instance
            .GetClockTimeFormatted(time.normalizedTimeOfDay, time.numberOfHours, false)
            .Replace("  ", " ").Trim();
    }

    // Past the cap, the first day with more than one line is rolled up into
    // one line carrying its day, moon, deaths and awards. With no such day
    // left, the oldest line goes.
    internal static void Fold(List<LogEntry> log, int cap)
    {
        // Each pass shrinks the list by at least one line, so the loop ends. Only neighbouring
        // lines with equal Day are grouped. For example, with cap 3 and days [3,3,3,4], day 3
        // becomes one line and two remain.
        while (log.Count > cap)
        {
            // First day with more than one line.
            var start = -1;
            var length = 0;
            for (var i = 0; i < log.Count;)
            {
                var j = i;
                while (j < log.Count && log[j].Day == log[i].Day) j++;
                if (j - i > 1) { start = i; length = j - i; break; }
                i = j;
            }
            // Every day is down to one line, so whole lines go from the front.
            if (start < 0) { log.RemoveAt(0); continue; }
            var day = log.GetRange(start, length);
            var deaths = day.Count(entry => entry.Kind == "death");
            var awards = day.Count(entry => entry.Kind == "award");
            var first = day[0];
            // The first of the day's lines that names a moon gives it; none
            // keeps the folded day bare.
            var moon = day.Select(entry => entry.Moon).FirstOrDefault(name => !string.IsNullOrEmpty(name) && name != "ORBIT") ?? "";
            // The rollup keeps the first line's id, so ids stay in rising order and the clients'
            // "newer than" asks still line up.
            var rollup = new LogEntry
            {
                Id = first.Id,
                Day = first.Day,
                Kind = "day",
                Who = "",
                Clock = "",
                Moon = moon,
                Text = $"Day {first.Day}{(moon != "" ? " on " + moon : "")}: {length} lines filed " +
                    $"({deaths} death{(deaths == 1 ? "" : "s")}, {awards} award{(awards == 1 ? "" : "s")})",
            };
            log.RemoveRange(start, length);
            log.Insert(start, rollup);
        }
    }

    // The HUD's own spelling of the moon, with the catalogue number off.
    internal static string MoonName(SelectableLevel level)
    {
        if (level == null || string.IsNullOrEmpty(level.PlanetName)) return "";
        var name = level.PlanetName.Trim();
        var space = name.IndexOf(' ');
        // Drops a leading all-digit word only. "41 Experimentation" becomes "EXPERIMENTATION", and
        // a name with no space is kept whole.
        if (space > 0 && name.Substring(0, space).All(char.IsDigit)) name = name.Substring(space + 1);
        return name.ToUpperInvariant();
    }

    /// <summary>
    /// A null player or a null username gives "".
    /// </summary>
    private static string NameOf(PlayerControllerB player) =>
        ((player != null ? player.playerUsername : null) ?? "").ToUpperInvariant();

    // The game's day counter steps at StartGame; the pre-step value names
    // this day, and every line filed until the next landing carries it.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    private static void Landed(StartOfRound __instance)
    {
        if (!Host.IsHost || __instance.isChallengeFile) return;
        _day = (__instance.gameStats != null ? __instance.gameStats.daysSpent : 0) + 1;
        // Emptied so the next check sees a new crew list, takes the baseline and writes no lines
        // for it.
        _states = Array.Empty<int>();
        var moon = __instance.currentLevel;
        // No weather reads as "clear". Any other weather gives its enum name in lower case.
        var weather = moon == null || moon.currentWeather == LevelWeatherType.None
            ? "clear" : moon.currentWeather.ToString().ToLowerInvariant();
        Host.AddLog("day", null, $"Day {_day}: landed on {MoonName(moon)}, {weather}");
    }

    // Before the new quota is set, with the game's own numbers.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    private static void QuotaMet(TimeOfDay __instance)
    {
        if (!Host.IsHost || !__instance.IsServer || StartOfRound.Instance == null ||
            StartOfRound.Instance.isChallengeFile)
            return;
        var quota = __instance.profitQuota;
        var fulfilled = __instance.quotaFulfilled;
        // Overtime never goes below zero: 1300 against a quota of 1000 gives $300. A shortfall
        // leaves the overtime part out.
        var extra = Math.Max(0, fulfilled - quota);
        Host.AddLog("quota", null,
            $"Quota {__instance.timesFulfilledQuota + 1} met: ${fulfilled} of ${quota}{(extra > 0 ? $", ${extra} overtime" : "")}");
    }

    // Promotions at level 5 and every tenth level.
    internal static void Promoted(PlayerRecord record)
    {
        // Only levels 5 and multiples of ten pass.
        if (record == null || (record.Level != 5 && record.Level % 10 != 0)) return;
        Host.AddLog("award", record.Id, $"{record.Name} promoted to {Levels.Title(record.Level)} (level {record.Level})");
    }

    // A death caught on the host: the game's own cause. A player who falls
    // back into play is back in the log as well.
    internal static void Tick()
    {
        var round = StartOfRound.Instance;
        // Checked every half second of game time and only off the ship phase.
        if (!Host.IsHost || round == null || round.inShipPhase || round.isChallengeFile || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.5f;
        var players = round.allPlayerScripts;
        // A change in crew list length rebuilds the states and the body list. That pass only
        // records a baseline, so joins or leaves are never read as deaths.
        var fresh = _states.Length != players.Length;
        if (fresh)
        {
            _states = new int[players.Length];
            BodiesHome.Clear();
        }
        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            // 0 is empty or not controlled, 1 is alive and controlled, 2 is dead.
            var state = player == null ? 0 : player.isPlayerDead ? 2 : player.isPlayerControlled ? 1 : 0;
            var was = _states[i];
            _states[i] = state;
            if (fresh || was == state) continue;
            // Only alive to dead is a death. A slot going from empty to dead writes nothing.
            if (was == 1 && state == 2)
                Host.AddLog("death", Host.IdOf(player), $"{NameOf(player)} died ({player.causeOfDeath.ToString().ToUpperInvariant()})");
            else if (was == 2 && state == 1 && round.shipHasLanded)
                Host.AddLog("award", Host.IdOf(player), $"{NameOf(player)} is back on their feet");
        }
    }

    // --- client -> host ---

    private static void RegisterAbilities()
    {
        Abilities.OnAsk("log", HostLog, Who.Any, null);
    }

        private static string HostLog(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // At most one answer per player every half second of real time. The reply goes through
            // Net.SendLog, so null is returned either way.
            if (AskedAt.TryGetValue(record.Id, out var last) && Time.realtimeSinceStartup - last < 0.5f) return null;
            AskedAt[record.Id] = Time.realtimeSinceStartup;
            // A missing or unreadable node leaves from at 0, which sends the whole log.
            int.TryParse(ask.Node ?? "", out var from);
            var log = Host.Run.Log ?? new List<LogEntry>();
            var newest = log.Count > 0 ? log[log.Count - 1].Id : 0;
            // An id above the newest one held here names an earlier run.
            if (from > newest) from = 0;
            var list = new LogList { Entries = log.Where(entry => entry.Id > from).ToList() };
            Net.SendLog(record.ClientId, list);
            return null;
        }

    // --- host side, shared ---

    internal static void Clear()
    {
        // Resetting _day also makes stamps fall back to the game's daysSpent until the next
        // landing.
        Host.Run.Log = new List<LogEntry>();
        _day = 0;
    }

    // A dead player's body brought home: filed once for each body.
    internal static void BodyHome(PlayerControllerB carrier, PlayerControllerB dead)
    {
        if (!Host.IsHost || carrier == null || dead == null || carrier == dead) return;
        // Keyed by client id. The set is emptied on the first check after each landing, so each
        // body is filed once per landing.
        if (!BodiesHome.Add((int)dead.playerClientId)) return;
        Host.AddLog("note", Host.IdOf(carrier), $"{NameOf(carrier)} brought {NameOf(dead)}'s body home");
    }

    // Fills the log with test lines of every kind, tied to the online
    // players, for checking how the log renders.
    internal static void TestFill(int count)
    {
        if (!Host.IsHost)
        {
            Plugin.Log.LogInfo("ShipLog.TestFill: only the host writes the log");
            return;
        }

        var online = Host.Players.Where(record => record.Online).ToList();
        var causes = new[] { "MAULING", "BLAST", "GRAVITY", "STRANGULATION", "ABANDONED" };
        for (var i = 0; i < count; i++)
        {
            // Lines go round-robin over online players. With none online the id is null and the
            // name is "EMPLOYEE".
            var record = online.Count > 0 ? online[i % online.Count] : null;
            var name = (record?.Name ?? "EMPLOYEE").ToUpperInvariant();
            switch (i % 5)
            {
                case 0: Host.AddLog("day", null, $"Test line {i + 1}: landed on a test moon, clear"); break;
                case 1: Host.AddLog("death", record?.Id, $"{name} died ({causes[i % causes.Length]})"); break;
                case 2: Host.AddLog("award", record?.Id, $"{name} is Employee of the Day: test line {i + 1}"); break;
                case 3: Host.AddLog("quota", null, $"Quota met: test line {i + 1}"); break;
                default: Host.AddLog("note", record?.Id, $"Test line {i + 1} <b>with rich text</b> that must stay plain"); break;
            }
        }
        Plugin.Log.LogInfo($"ShipLog.TestFill: {count} lines added, {Host.Run.Log.Count} in the log");
        // Saved so the test lines outlast a restart.
        Host.Save(false);
    }
}
