/*
 * Keeps the client's view of the career game and reacts to what the host sends. The host's
 * snapshot, day reports, upgrade grants, replies, notes and purchase log arrive as JSON or parsed
 * objects; the latest snapshot and up to three recent reports are kept, and each arrival is passed
 * on to the screens and trackers. Tick, called repeatedly, redraws name tags every two seconds and
 * opens the department or draft prompt. After a day passes, Tick waits for menus and quota screens
 * to clear before showing queued promotions and the debrief. A Harmony postfix starts that wait,
 * Ask sends requests, and Reset returns everything to a fresh lobby.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace BrariDex
{
    internal static class Client
    {
        /// <summary>
        /// Starts as an empty Snapshot rather than null, so readers only need to check its Players
        /// list for null.
        /// </summary>
        internal static Snapshot Latest = new Snapshot();
        /// <summary>
        /// Newest report first, kept to three by OnReport.
        /// </summary>
        internal static readonly List<DayReport> Reports = new List<DayReport>();
        /// <summary>
        /// Promotions from reports other than QUOTA MET, held until Tick finishes waiting after the
        /// day.
        /// </summary>
        private static readonly List<Promotion> PendingPromotions = new List<Promotion>();
        /// <summary>
        /// Realtime at which the after-day step may run; -1 means no day is waiting.
        /// </summary>
        private static float _afterDay = -1f;
        /// <summary>
        /// After this time Tick stops waiting for quota screens, busy checks and held debriefs, and
        /// runs the after-day step anyway.
        /// </summary>
        private static float _afterDayGiveUp;
        /// <summary>
        /// Grace in seconds after _afterDay. With nothing open, the step runs at most 32.5 seconds
        /// after the day passes: 2.5 s of delay plus 30 s of grace.
        /// </summary>
        private const float AfterDayWait = 30f;
        /// <summary>
        /// -1 until a prompt is first needed, then the realtime three seconds later at which it may
        /// open.
        /// </summary>
        private static float _promptAt = -1f;
        private static bool _prompted;
        /// <summary>
        /// True from a reset until the first real prompt or the first check that finds nothing to
        /// choose. While true, a draft offer still prompts after the round has started.
        /// </summary>
        private static bool _joining = true;
        // A small per-player copy of the record list, refreshed every two seconds.
        // Nametags and the screen ask about each player often, and
        // Record() walks the whole list with string comparisons every time.
        private static readonly Dictionary<PlayerControllerB, PlayerRecord> ByPlayer =
            new Dictionary<PlayerControllerB, PlayerRecord>();
        /// <summary>
        /// Unscaled time after which ByPlayer is rebuilt; OnState sets it to zero to force a
        /// rebuild.
        /// </summary>
        private static float _mapUntil;
        // The host's most recent answer to a request.
        internal static Reply LastReply;

        /// <summary>
        /// Resets this class and the other per-lobby modules. Setting _joining again lets a newly
        /// joined player be prompted for a draft offer mid-round.
        /// </summary>
        internal static void Reset()
        {
            Latest = new Snapshot();
            Reports.Clear();
            PendingPromotions.Clear();
            _afterDay = _promptAt = -1f;
            _prompted = false;
            _joining = true;
            UiEvents.Clear();
            LastReply = null;
            ShipLog.Reset();
            Records.Reset();
            Lgu.ResetRetired();
            ReadyCheck.NewLobby();
        }

        internal static PlayerControllerB Local
        {
            // Null whenever the network manager has no instance yet.
            get { return GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController; }
        }

        internal static PlayerRecord Me
        {
            get { return Record(Host.IdOf(Local)); }
        }

        /// <summary>
        /// Linear search by Id with string comparison. Returns null for a null id, before any
        /// player list has arrived, or when no record matches.
        /// </summary>
        internal static PlayerRecord Record(string id)
        {
            if (id == null || Latest.Players == null) { return null; }
            foreach (PlayerRecord r in Latest.Players)
            {
                if (r.Id == id) { return r; }
            }
            return null;
        }

        internal static PlayerRecord RecordOf(PlayerControllerB player)
        {
            return Record(Host.IdOf(player));
        }

        // The record for any player in the lobby, served from the per-player copy.
        internal static PlayerRecord FileOf(PlayerControllerB player)
        {
            if (player == null) { return null; }
            // Example: a call at t=10.0 after the copy has expired rebuilds it, and the copy then
            // serves until t=12.0. A record that appears at t=10.5 is missed until then, unless
            // OnState forces an earlier rebuild.
            if (Time.unscaledTime > _mapUntil)
            {
                ByPlayer.Clear();
                if (StartOfRound.Instance != null)
                {
                    foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                    {
                        PlayerRecord r = RecordOf(p);
                        // Players without a record are left out, so lookups for them return null.
                        if (p != null && r != null) { ByPlayer[p] = r; }
                    }
                }
                _mapUntil = Time.unscaledTime + 2f;
            }
            PlayerRecord found;
            return ByPlayer.TryGetValue(player, out found) ? found : null;
        }

        internal static bool Owns(PlayerControllerB player, string node)
        {
            PlayerRecord r = FileOf(player); return r != null && r.Has(node);
        }

        internal static int LevelOf(PlayerControllerB player, string node)
        {
            PlayerRecord r = FileOf(player); return r == null ? 0 : r.LevelOf(node);
        }

        /// <summary>
        /// Replaces the snapshot only when parsing succeeds; otherwise the old state stays.
        /// </summary>
        internal static void OnState(string json)
        {
            Snapshot snap = Net.Parse<Snapshot>(json);
            if (snap != null)
            {
                // Diff before replacing, so the old and the new are both in hand when
                // the feed and the sorts ask what changed.
                UiEvents.Diff(Latest, snap, Host.IdOf(Local));
                Latest = snap;
                // Makes the next FileOf call rebuild, so it never serves records from the replaced
                // snapshot.
                _mapUntil = 0f;
                ExtraSlots.Changed();
                PlayerRecord me = Me;
                if (me != null)
                {
                    // Only runs once the local player has a record in the new snapshot.
                    Career.SeenLevel(me.Level);
                    Lgu.TakeBackRetired();
                }
                CareerScreen.Changed();
            }
        }

        internal static void OnReport(string json)
        {
            DayReport report = Net.Parse<DayReport>(json);
            if (report == null) { return; }
            // A FIRED report goes only to Records; it is not stored, counted or shown.
            if (report.Title == "FIRED") { Records.Fired(report); return; }
            CareerScreen.ReportCame(report);
            Reports.Insert(0, report);
            // A fourth report pushes out the oldest one, which sits at the end of the list.
            if (Reports.Count > 3) { Reports.RemoveAt(Reports.Count - 1); }

            string me = Host.IdOf(Local);
            // On QUOTA MET, a met quota is counted and its promotions are shown at once. Any other
            // report counts a survived day only when it holds the local player's "Back on the
            // ship" line, and its promotions wait in the queue for Tick.
            if (report.Title == "QUOTA MET")
            {
                Career.Add(delegate(CareerData data) { data.QuotasMet++; });
                ShowPromotions(report.Promotions);
            }
            else
            {
                if (report.Lines.Exists(delegate(XpLine line)
                    { return line.Id == me && line.Label == "Back on the ship"; }))
                {
                    Career.Add(delegate(CareerData data) { data.DaysSurvived++; });
                }
                PendingPromotions.AddRange(report.Promotions);
            }
            Records.OnReport(report);
            CareerScreen.Refresh();
        }

        internal static void OnGrant(string json)
        {
            GrantList list = Net.Parse<GrantList>(json);
            if (list == null) { return; }
            // Each grant adds its Levels to its Upgrade, in list order.
            foreach (Grant grant in list.Grants) { Lgu.Apply(grant.Upgrade, grant.Levels); }
        }

        // The host's answers and notes, for anything that wants to react to them.
        internal static event Action<Reply> Replied;
        internal static event Action<Note> Noted;
        // The whole lobby's history of purchases, when it arrives or grows.
        internal static event Action<List<LogEntry>> Logged;

        internal static void OnReply(Reply reply)
        {
            if (reply == null) { return; }
            // Stored before handlers run, so a handler that reads LastReply sees this reply.
            LastReply = reply;
            Plugin.Log.LogInfo("Reply: " + reply.Kind + " " + (reply.Ok ? "approved" : "refused") +
                (string.IsNullOrEmpty(reply.Reason) ? "" : ": " + reply.Reason));
            Raise(Replied, reply);
        }

        internal static void OnNote(Note note)
        {
            if (note != null) { Raise(Noted, note); }
        }

        internal static void OnLog(LogList list)
        {
            if (list != null && list.Entries != null) { Raise(Logged, list.Entries); }
        }

        // A handler that throws must not keep the others from hearing the value.
        private static void Raise<T>(Action<T> handlers, T value)
        {
            if (handlers == null) { return; }
            // Each subscriber is called on its own, so one that throws is logged and the rest
            // still run.
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try { handler(value); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Client: a " + typeof(T).Name + " handler threw: " + ex);
                }
            }
        }

        internal static void Ask(string kind, string node = null, string department = null,
            bool flag = false, int target = -1)
        {
            // Fields the caller leaves out go to the host as null, false and -1.
            Net.ToHost(new Ask { Kind = kind, Node = node, Department = department,
                Flag = flag, Target = target });
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "PassTimeToNextDay")]
        private static void DayPassed()
        {
            // Runs after the game moves to the next day. It schedules the after-day step 2.5
            // seconds later and sets its give-up time.
            _afterDay = Time.realtimeSinceStartup + 2.5f;
            _afterDayGiveUp = _afterDay + AfterDayWait;
            Tracker.NewLocalDay();
        }

        internal static void Tick()
        {
            // The prompt and the name tags are checked on every tick; only the after-day step
            // below waits for a day to pass.
            PromptChoice();
            if (Time.realtimeSinceStartup >= _nextNametags)
            {
                _nextNametags = Time.realtimeSinceStartup + 2f;
                Nametags();
            }
            // Nothing more happens until a day has passed and its 2.5-second delay is over.
            if (_afterDay < 0f || Time.realtimeSinceStartup < _afterDay) { return; }

            // While the clip reel is open, the give-up time keeps sliding to 15 seconds ahead. The
            // step therefore waits out the reel, then at most 15 more seconds for other screens.
            if (ClipReel.IsOpen) { _afterDayGiveUp = Time.realtimeSinceStartup + 15f; return; }
            // The open quick menu blocks the step with no give-up limit.
            if (Local != null && Local.quickMenuManager != null && Local.quickMenuManager.isMenuOpen)
            {
                return;
            }
            // Hold off while the quota screen or a debrief is in the way, but not past the give-up time.
            if (((HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota) ||
                 QuotaComing() || RpgApi.Busy() || ClipReel.HoldingDebrief) &&
                Time.realtimeSinceStartup < _afterDayGiveUp)
            {
                return;
            }

            // Cleared first, so the step runs only once per passed day.
            _afterDay = -1f;
            ShowPromotions(PendingPromotions);
            PendingPromotions.Clear();
            // The debrief is skipped when the setting is off or when the deadline has passed
            // without the quota.
            if (Settings.OpenAfterDay.Value && !GettingFired())
            {
                CareerScreen.OpenDebrief();
            }
        }

        // Opens the screen on Upgrades for a player who still has a department to pick or a
        // draft offer waiting, a few seconds after it is first noticed, and asks once.
        private static void PromptChoice()
        {
            // No prompt while the clip reel is up or an after-day step is pending, so the two
            // screens do not compete.
            if (ClipReel.IsOpen || ClipReel.HoldingDebrief || _afterDay >= 0f) { return; }
            PlayerRecord me = Me;
            if (me == null) { return; }
            // Example: with random departments off and no department yet, fresh is true. With the
            // draft on and offers waiting, it is true only while joining or before the round
            // starts.
            bool fresh = (!Latest.RandomDepartments && me.Department == "") ||
                (Latest.Draft && me.Offer.Count > 0 && (_joining || !Latest.Started));
            if (!fresh)
            {
                // With nothing to choose, all flags clear, so a later need prompts again after a
                // new three-second delay.
                _prompted = _joining = false;
                _promptAt = -1f;
                return;
            }
            if (_prompted) { return; }
            float now = Time.realtimeSinceStartup;
            if (_promptAt < 0f) { _promptAt = now + 3f; }
            StartOfRound round = StartOfRound.Instance;
            // Waits out the delay and never opens the screen during the firing cutscene.
            if (now < _promptAt || round == null || round.firingPlayersCutsceneRunning) { return; }
            CareerScreen.OpenUpgrades();
            // Only counted once the screen is really open.
            _prompted = CareerScreen.IsOpen && !CareerScreen.OnNotice;
            if (_prompted) { _joining = false; }
        }

        // The quota has been met and a new one is about to be shown.
        private static bool QuotaComing()
        {
            TimeOfDay time = TimeOfDay.Instance;
            StartOfRound round = StartOfRound.Instance;
            // Challenge files never count as quota coming, and a quota of zero never counts as
            // met.
            return time != null && round != null && !round.isChallengeFile &&
                time.profitQuota > 0 && time.quotaFulfilled >= time.profitQuota;
        }

        internal static void ShowPromotions(List<Promotion> promotions)
        {
            Ceremony.Show(promotions);
        }

        // Levels, departments and tags under the names over the heads.
        private static float _nextNametags;

        // Redraws the name tags on the next tick.
        internal static void RefreshNametags() { _nextNametags = 0f; }

        private static void Nametags()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) { return; }
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null) { continue; }
                TextMeshProUGUI label = player.usernameBillboardText;
                if (label == null) { continue; }
                // Only occupied slots get a tag: controlled or dead players.
                bool occupied = player.isPlayerControlled || player.isPlayerDead;
                if (!occupied) { continue; }
                PlayerRecord record = RecordOf(player);
                // Players without a record show only their name. Otherwise the name gets its star,
                // then a smaller second line with the level tag, chevrons, the department in
                // capitals, the temporary and field skill tags, and finally the record's tag line.
                string text = record == null ? player.playerUsername :
                    Awards.Star(record) + player.playerUsername +
                    "\n<size=60%>" + Ceremony.LevelTag(player, record.Level) + Records.Chevrons(record) +
                    (record.Department != "" ? "  " + record.Department.ToUpperInvariant() : "") +
                    CrewSkills.TempTag(record, " ({0})") + FieldSkills.Tag(player) + "</size>" +
                    Records.TagLine(record);
                // Only touches the label when the text has changed. Overflow mode lets the
                // multi-line tag spill past the label's box instead of being cut off.
                if (label.text != text)
                {
                    label.overflowMode = TextOverflowModes.Overflow;
                    label.text = text;
                }
            }
        }

        // The deadline has passed with the quota still short.
        private static bool GettingFired()
        {
            TimeOfDay time = TimeOfDay.Instance;
            // True only once the deadline time is used up and the fulfilled amount is still below
            // the quota.
            return time != null && time.timeUntilDeadline <= 0f && time.quotaFulfilled < time.profitQuota;
        }
    }
}
