/*
 * Keeps the run's ship log and each client's view of teammates' deaths. On the host, Harmony
 * patches on landing and quota, a half-second Tick that compares player-slot states, and calls for
 * bodies brought home and promotions all write lines through Host.AddLog. Fold squeezes busy days
 * into summary lines. HostLog answers a client's "log" ask with the lines after the id the client
 * sent. Request and OnLog send those asks and merge the replies into Lines, then raise Came.
 * Sightings runs on every client and records, per player slot, how the local player learned of
 * each death; AllKnown reads that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex
{
    /// The run's ship log: a host-held list, newest line last, that every client may read. The
    /// host writes it as the day builds; each client keeps a local copy it fetches from the host.
    [HarmonyPatch]
    internal static class ShipLog
    {
        /// <summary>
        /// Day number set on landing as daysSpent + 1; Stamp prefers it while it is above zero, and
        /// Clear and Reset put it back to zero.
        /// </summary>
        private static int _day;
        /// <summary>
        /// Time.time before which Tick does nothing; this gives the half-second pace.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Last seen state per player slot (0 absent, 1 alive, 2 dead); an empty array makes Tick's
        /// next pass take a new baseline.
        /// </summary>
        private static int[] _states = new int[0];
        /// <summary>
        /// Per player record id, the realtime of that player's last "log" ask, for HostLog's
        /// throttle.
        /// </summary>
        private static readonly Dictionary<string, float> AskedAt = new Dictionary<string, float>();
        /// <summary>
        /// Client ids whose body-home line is already written; Tick empties it when it rebuilds
        /// _states.
        /// </summary>
        private static readonly HashSet<int> BodiesHome = new HashSet<int>();
        /// <summary>
        /// The client's copy of the log, oldest first; OnLog keeps it to at most 400 lines.
        /// </summary>
        internal static readonly List<LogEntry> Lines = new List<LogEntry>();

        // The moon and the time of day: fixed when a line is written.
        internal static void Stamp(LogEntry entry)
        {
            StartOfRound round = StartOfRound.Instance;
            if (entry == null || round == null) return;
            // Uses _day once landed, falls back to the game's daysSpent, then to 0 when gameStats
            // is missing.
            entry.Day = _day > 0 ? _day : round.gameStats?.daysSpent ?? 0;
            entry.Moon = MoonName(round.currentLevel);
            entry.Clock = Clock();
        }

        internal static string Clock()
        {
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            // Any missing singleton or the ship phase gives "ORBIT", which Fold skips when it
            // picks a day's moon.
            if (round == null || round.inShipPhase || timeOfDay == null || HUDManager.Instance == null) return "ORBIT";
            // The formatted clock can carry a doubled space or padding; both are collapsed and
            // trimmed.
            return HUDManager.Instance.GetClockTimeFormatted(timeOfDay.normalizedTimeOfDay,
                timeOfDay.numberOfHours, false).Replace("  ", " ").Trim();
        }

        /// When the log grows past its cap, a day is folded to one summary line instead of
        /// dropping the day's first line: a long run keeps its history, counted.
        internal static void Fold(System.Collections.Generic.List<LogEntry> log, int cap)
        {
            // Each pass finds the first run of adjacent lines sharing a Day with more than one
            // line and swaps it for one summary. Example: cap 3 and days [1,1,1,2,2] give [summary
            // of day 1, 2, 2], which fits, so the loop stops.
            while (log.Count > cap)
            {
                int start = -1, count = 0, end;
                for (int i = 0; i < log.Count; i = end)
                {
                    end = i;
                    while (end < log.Count && log[end].Day == log[i].Day) end++;
                    if (end - i > 1) { start = i; count = end - i; break; }
                }
                // Every day is already a single line, so nothing can fold and the oldest line goes
                // instead.
                if (start < 0) { log.RemoveAt(0); continue; }
                List<LogEntry> day = log.GetRange(start, count);
                int deaths = day.Count(entry => entry.Kind == "death");
                int awards = day.Count(entry => entry.Kind == "award");
                LogEntry first = day[0];
                // First moon name that is neither empty nor "ORBIT"; with none, the summary leaves
                // out " on …".
                string moon = day.Select(entry => entry.Moon).FirstOrDefault(name => !string.IsNullOrEmpty(name) && name != "ORBIT") ?? "";
                // The summary takes the first folded line's Id, so ids stay in order for HostLog's
                // "after id" filter. Example text: "Day 4 on DINE: 3 lines filed (1 death, 0
                // awards)".
                LogEntry summary = new LogEntry
                {
                    Id = first.Id, Day = first.Day, Kind = "day", Who = "", Clock = "", Moon = moon,
                    Text = "Day " + first.Day + (moon != "" ? " on " + moon : "") + ": " + count + " lines filed ("
                        + deaths + " death" + (deaths == 1 ? "" : "s") + ", " + awards + " award" + (awards == 1 ? "" : "s") + ")"
                };
                // The range is removed and the summary inserted at the same index, so it keeps the
                // day's place in the log.
                log.RemoveRange(start, count);
                log.Insert(start, summary);
            }
        }

        /// "71 Dine" -> "DINE".
        internal static string MoonName(SelectableLevel level)
        {
            if (level == null || string.IsNullOrEmpty(level.PlanetName)) return "";
            string name = level.PlanetName.Trim();
            int space = name.IndexOf(' ');
            // Only a leading all-digit word is dropped: "71 Dine" gives "DINE", and "Dine" stays
            // "DINE".
            if (space > 0 && name.Substring(0, space).All(char.IsDigit)) name = name.Substring(space + 1);
            return name.ToUpperInvariant();
        }

        /// <summary>
        /// A null player or a null username yields "".
        /// </summary>
        private static string NameOf(PlayerControllerB player) => (player != null ? player.playerUsername ?? "" : "").ToUpperInvariant();

        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "StartGame")]
        private static void Landed(StartOfRound __instance)
        {
            // A prefix, as StartGame leaves the ship phase. Returns unless this is the host, the
            // file is not a challenge, and the round is still flagged as in the ship phase.
            if (!Host.IsHost || __instance.isChallengeFile || !__instance.inShipPhase) return;
            // Example: 3 days spent gives "Day 4".
            _day = (__instance.gameStats?.daysSpent ?? 0) + 1;
            // Empties the slot states so Tick's first landed pass records a baseline and logs no
            // stale changes.
            _states = new int[0];
            SelectableLevel moon = __instance.currentLevel;
            // No weather logs "clear"; any other weather logs its enum name in lower case.
            string weather = moon == null || moon.currentWeather == LevelWeatherType.None ? "clear" : moon.currentWeather.ToString().ToLowerInvariant();
            Host.AddLog("day", null, "Day " + _day + ": landed on " + MoonName(moon) + ", " + weather);
        }

        // A prefix: profitQuota and quotaFulfilled still hold the quota just met.
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(TimeOfDay), "SetNewProfitQuota")]
        private static void QuotaMet(TimeOfDay __instance)
        {
            if (!Host.IsHost || !__instance.IsServer || StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
            int wasDue = __instance.profitQuota;
            int profit = __instance.quotaFulfilled;
            // Example: quota 300 with 420 fulfilled logs "$420 of $300, $120 overtime"; a quota
            // met exactly has no overtime part.
            int over = Math.Max(0, profit - wasDue);
            Host.AddLog("quota", null, "Quota " + (__instance.timesFulfilledQuota + 1) + " met: $" + profit + " of $" + wasDue + (over > 0 ? ", $" + over + " overtime" : ""));
        }

        internal static void Promoted(PlayerRecord record)
        {
            // Only level 5 and multiples of 10 are logged (10, 20, 30…, and 0 also passes); a null
            // record writes nothing.
            if (record == null || record.Level != 5 && record.Level % 10 != 0) return;
            Host.AddLog("award", record.Id, record.Name + " promoted to " + Levels.Title(record.Level) + " (level " + record.Level + ")");
        }

        // Each dead player's body is logged once when it is brought home.
        internal static void BodyHome(PlayerControllerB carrier, PlayerControllerB dead)
        {
            // BodiesHome.Add fails for a client id already recorded, so each dead player gets one
            // such line until Tick clears the set; a player carrying their own body is ignored.
            if (!Host.IsHost || carrier == null || dead == null || carrier == dead || !BodiesHome.Add((int)dead.playerClientId)) return;
            Host.AddLog("note", Host.IdOf(carrier), NameOf(carrier) + " brought " + NameOf(dead) + "'s body home");
        }

        /// Host only, twice a second while landed: logs deaths and revivals by comparing each
        /// player slot's state with the last check.
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            float now = Time.time;
            if (!Host.IsHost || round == null || round.inShipPhase || round.isChallengeFile || now < _nextCheck) return;
            _nextCheck = now + 0.5f;
            PlayerControllerB[] players = round.allPlayerScripts;
            // The slot count differs from _states on the first pass after landing or Reset, since
            // those empty it, and also when the slot count changes. That pass only records states,
            // so players already dead are not logged as new deaths.
            bool fresh = _states.Length != players.Length;
            if (fresh) { _states = new int[players.Length]; BodiesHome.Clear(); }
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                // Dead is checked before controlled; null or uncontrolled slots count as absent
                // (0).
                int state = player == null ? 0 : player.isPlayerDead ? 2 : player.isPlayerControlled ? 1 : 0;
                // The old state is read before the new one is stored so the two can be compared.
                int was = _states[i];
                _states[i] = state;
                if (fresh || was == state) continue;
                // Only alive to dead is logged as a death; absent to dead is not. A revival needs
                // dead to alive and a landed ship.
                if (was == 1 && state == 2) Host.AddLog("death", Host.IdOf(player), NameOf(player) + " died (" + player.causeOfDeath.ToString().ToUpperInvariant() + ")");
                else if (was == 2 && state == 1 && round.shipHasLanded) Host.AddLog("award", Host.IdOf(player), NameOf(player) + " is back on their feet");
            }
        }

        /// <summary>
        /// Raised by OnLog after every reply it merges, even an empty one.
        /// </summary>
        internal static event Action Came;

        /// <summary>
        /// Ties HostLog to asks named "log".
        /// </summary>
        private static void RegisterAbilities() => Abilities.OnAsk("log", HostLog);

        private static string HostLog(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Half a second between asks from one player.
            float now = Time.realtimeSinceStartup;
            // Realtime is used, so timeScale does not change the throttle. A throttled ask sends
            // nothing; both paths return null, and the reply only goes out through Net.SendLog.
            if (AskedAt.TryGetValue(record.Id, out float last) && now - last < 0.5f) return null;
            AskedAt[record.Id] = now;
            // Node carries the last id the client holds; text that won't parse leaves 0, so the
            // whole log is sent.
            int.TryParse(ask.Node ?? "", out int since);
            List<LogEntry> log = Host.Run.Log ?? new List<LogEntry>();
            int newest = log.Count > 0 ? log[log.Count - 1].Id : 0;
            if (since > newest) since = 0;
            LogList list = new LogList { Entries = log.Where(entry => entry.Id > since).ToList() };
            Net.SendLog(record.ClientId, list);
            return null;
        }

        internal static void Clear()
        {
            // Only the host log and the day reset here; slot states and the ask throttles stay as
            // they are.
            Host.Run.Log = new List<LogEntry>();
            _day = 0;
        }

        // A client's copy of the log, fetched from the host after the last line it holds.
        internal static int LastId => Lines.Count > 0 ? Lines[Lines.Count - 1].Id : 0;
        /// <summary>
        /// Starts far in the past so the first Request is never throttled.
        /// </summary>
        private static float _askedAt = -99f;
        private static bool _hooked;

        internal static void Reset()
        {
            Lines.Clear();
            _askedAt = -99f;
            _day = 0;
            _states = new int[0];
            AskedAt.Clear();
            BodiesHome.Clear();
        }

        internal static void Request()
        {
            Hook();
            // At most one ask per second of unscaled time, whoever calls.
            if (Time.unscaledTime - _askedAt < 1f) return;
            _askedAt = Time.unscaledTime;
            // Sends the last held id so the host returns only newer lines.
            Client.Ask("log", LastId.ToString());
        }

        private static void Hook()
        {
            // OnLog is subscribed once, however often Request runs.
            if (_hooked) return;
            _hooked = true;
            Client.Logged += OnLog;
        }

        private static void OnLog(List<LogEntry> entries)
        {
            // A null reply is ignored and does not raise Came.
            if (entries == null) return;
            if (entries.Count > 0 && entries[0].Id <= LastId) Lines.Clear(); // the host started over
            foreach (LogEntry entry in entries) if (entry != null) Lines.Add(entry);
            // Drops the oldest lines past 400.
            if (Lines.Count > 400) Lines.RemoveRange(0, Lines.Count - 400);
            Came?.Invoke();
        }

        /// Host only: write COUNT lines in the log's own shapes, spread over whoever is here, so
        /// the log and its scrolling can be driven at a length no run makes in one night.
        internal static void TestFill(int count)
        {
            if (!Host.IsHost) { Plugin.Log.LogInfo("ShipLog.TestFill: only the host writes the log"); return; }
            // Lines are shared round-robin over the online players; with no one online, the name
            // is "EMPLOYEE" and ids are null.
            List<PlayerRecord> here = Host.Players.Where(record => record.Online).ToList();
            string[] how = { "MAULING", "BLAST", "GRAVITY", "STRANGULATION", "ABANDONED" };
            for (int n = 0; n < count; n++)
            {
                PlayerRecord record = here.Count > 0 ? here[n % here.Count] : null;
                string who = ((record != null ? record.Name : null) ?? "EMPLOYEE").ToUpperInvariant();
                // The five kinds repeat in order, so count 10 writes two of each.
                switch (n % 5)
                {
                    case 0: Host.AddLog("day", null, "Test line " + (n + 1) + ": landed on a test moon, clear"); break;
                    case 1: Host.AddLog("death", record?.Id, who + " died (" + how[n % how.Length] + ")"); break;
                    case 2: Host.AddLog("award", record?.Id, who + " is Employee of the Day: test line " + (n + 1)); break;
                    case 3: Host.AddLog("quota", null, "Quota met: test line " + (n + 1)); break;
                    default: Host.AddLog("note", record?.Id, "Test line " + (n + 1) + " <b>with rich text</b> that must stay plain"); break;
                }
            }
            Plugin.Log.LogInfo("ShipLog.TestFill: " + count + " lines added, " + Host.Run.Log.Count + " in the log");
            Host.Save(false);
        }
    }

    /// Which deaths the local player knows of: seen as they happened, by the body, by the Masked
    /// wearing it, by the body lying in the ship, or on the ship's monitor.
    internal static class Sightings
    {
        // How close, and for how long a sight, to know.
        private const float Range = 45f;
        /// <summary>
        /// A death counts as seen happening only if the player was in sight at most 1.5 s before
        /// this client first finds them dead.
        /// </summary>
        private const float SawItWindow = 1.5f;
        /// <summary>
        /// Seconds between checks.
        /// </summary>
        private const float Every = 0.25f;
        /// <summary>
        /// Monitor rules: eye within 3.5 units of the screen's centre, looking within 30 degrees of
        /// it, for 0.5 s in a row.
        /// </summary>
        private const float MonitorReach = 3.5f;
        private const float MonitorAngle = 30f;
        private const float MonitorLook = 0.5f;

        /// <summary>
        /// Slot to the last Time.time that player was seen alive.
        /// </summary>
        private static readonly Dictionary<int, float> SeenAlive = new Dictionary<int, float>();
        /// <summary>
        /// Slot to how the local player learned of that death; presence means known.
        /// </summary>
        private static readonly Dictionary<int, string> Known = new Dictionary<int, string>();
        /// <summary>
        /// Slots found dead on an earlier check; Add succeeds only on the first check after a
        /// death.
        /// </summary>
        private static readonly HashSet<int> WasDead = new HashSet<int>();
        /// <summary>
        /// Slot to when the local player began watching that player's body on the monitor.
        /// </summary>
        private static readonly Dictionary<int, float> Watching = new Dictionary<int, float>();
        private static float _next;

        /// One beat, on every client, while landed: tracks who was seen alive and marks a death
        /// known when the living local player learns of it.
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = Client.Local;
            // Away from a landed round, all knowledge is dropped so the next landing starts empty.
            if (round == null || local == null || round.inShipPhase)
            {
                if (Known.Count > 0 || WasDead.Count > 0 || SeenAlive.Count > 0) Clear();
                return;
            }
            // Returns before the timer, so a dead local player's knowledge stays frozen.
            if (local.isPlayerDead) return; // the dead know what they know
            float now = Time.time;
            if (now < _next) return;
            _next = now + Every;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || player == local) continue;
                int slot = (int)player.playerClientId;
                if (!player.isPlayerDead)
                {
                    // A living player clears that slot's death records, so a later death must be
                    // learned again.
                    WasDead.Remove(slot);
                    Known.Remove(slot);
                    // Tries the head, or 1.5 up from the root when there is no head, then 1 up
                    // from the root.
                    if (player.isPlayerControlled && (Sees(local, player.playerGlobalHead != null ? player.playerGlobalHead.position : player.transform.position + Vector3.up * 1.5f)
                        || Sees(local, player.transform.position + Vector3.up)))
                        SeenAlive[slot] = now;
                    continue;
                }
                // WasDead.Add comes first, so "saw it happen" is tested only on the first check
                // that finds this death.
                if (WasDead.Add(slot) && SeenAlive.TryGetValue(slot, out float sawHim) && now - sawHim <= SawItWindow)
                    Know(player, "saw it happen");
                if (Known.ContainsKey(slot)) continue;

                // The body, then the Masked wearing it, then the monitor.
                DeadBodyInfo body = player.deadBody;
                // An inactive body gives no clue; the Masked and the monitor are tried instead.
                if (body != null && body.gameObject.activeSelf)
                {
                    if (body.isInShip) { Know(player, "the body is in the ship"); continue; }
                    if (SeesBody(local, body)) { Know(player, "saw the body"); continue; }
                }
                if (player.redirectToEnemy != null && Sees(local, player.redirectToEnemy.transform.position + Vector3.up))
                { Know(player, "saw the Masked"); continue; }
                // Leaving the monitor resets its timer. Example: checks at 0, 0.25 and 0.5 s on
                // screen make the death known on the third.
                if (!OnMonitor(local, round, player)) { Watching.Remove(slot); continue; }
                if (!Watching.TryGetValue(slot, out float since)) Watching[slot] = now;
                else if (now - since >= MonitorLook) Know(player, "the ship's monitor");
            }
        }

        /// True when every other player here is dead and the local player knows of each death.
        internal static bool AllKnown(PlayerControllerB local)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || local == null) return false;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                // Skips empty slots, neither controlled nor dead. With no other players, the
                // result is true.
                if (player == null || player == local || !(player.isPlayerControlled || player.isPlayerDead)) continue;
                if (!(player.isPlayerDead && Known.ContainsKey((int)player.playerClientId))) return false;
            }
            return true;
        }

        /// <summary>
        /// Overwrites any earlier entry for the slot with the newest way of knowing.
        /// </summary>
        private static void Know(PlayerControllerB player, string how)
        {
            Known[(int)player.playerClientId] = how;
            Plugin.Log.LogInfo("Sightings: " + player.playerUsername + "'s death is known (" + how + ")");
        }

        /// <summary>
        /// Asks the game's line-of-sight check with Range and 30.
        /// </summary>
        private static bool Sees(PlayerControllerB local, Vector3 at) =>
            local.HasLineOfSightToPosition(at, Range, 30);

        // The first and the middle body part, or the body's root when it has no parts.
        private static bool SeesBody(PlayerControllerB local, DeadBodyInfo body)
        {
            Rigidbody[] parts = body.bodyParts;
            if (parts == null || parts.Length == 0) return Sees(local, body.transform.position + Vector3.up * 0.3f);
            // Checks the first part, then the middle one; with 11 parts, index 0, then index 5.
            return parts[0] != null && Sees(local, parts[0].position)
                || parts[parts.Length / 2] != null && Sees(local, parts[parts.Length / 2].position);
        }

        // The monitor shows the dead player, and the local player stands in the ship close to
        // the screen, facing it.
        private static bool OnMonitor(PlayerControllerB local, StartOfRound round, PlayerControllerB dead)
        {
            ManualCameraRenderer screen = round.mapScreen;
            // The screen must target this dead player and be visible, and the local player must be
            // inside the ship room.
            if (screen == null || screen.targetedPlayer != dead || screen.mesh == null || !screen.mesh.enabled
                || !local.isInHangarShipRoom) return false;
            Transform eye = local.gameplayCamera != null ? local.gameplayCamera.transform : null;
            if (eye == null) return false;
            // The screen's mesh bounds centre is the point looked at.
            Vector3 target = screen.mesh.bounds.center;
            return Vector3.Distance(eye.position, target) <= MonitorReach
                && Vector3.Angle(eye.forward, target - eye.position) <= MonitorAngle;
        }

        /// <summary>
        /// Empties all four tables together.
        /// </summary>
        private static void Clear()
        {
            SeenAlive.Clear();
            Known.Clear();
            WasDead.Clear();
            Watching.Clear();
        }

        // What this player knows, for the two-client test.
        internal static string TestState() => Known.Count == 0 ? "none known"
            : string.Join(", ", Known.Select(pair => "slot " + pair.Key + ": " + pair.Value));
    }
}
