using System;
using System.Collections.Generic;
using GameNetcodeStuff;

namespace BrariDex
{
    // The client's half of BrariDex. Every message from the host lands here and finds its handler.
    internal static class Client
    {
        // After a day passes, the debrief waits for the quota screens to clear. If they never
        // do, it stops waiting after long enough.
        private static float _afterDay = -1f;     // when the debrief may go up; -1 = nothing pending
        private static float _afterDayGiveUp;     // past this, stop waiting for the screens
        private const float AfterDayWait = 30f;

        internal static Snapshot Latest = new Snapshot();
        internal static readonly List<DayReport> Reports = new List<DayReport>();
        private static readonly List<Promotion> PendingPromotions = new List<Promotion>();
        private static float _promptAt = -1f;          // when we decided it was time; -1 = not yet
        private static bool _prompted;                 // asked once today, whether they answered or not
        private static bool _joining = true;           // joined mid-run; only the draft matters now
        internal static void Reset()
        {
            Latest = new Snapshot();
            Reports.Clear();
            PendingPromotions.Clear();
            _afterDay = _promptAt = -1f;
            _prompted = false;
            // After a reset, the next prompt is treated as the first one after joining.
            _joining = true;
            UiEvents.Clear();
            LastReply = null;
            ShipLog.Reset();
            Records.Reset();
            Lgu.ResetRetired();
        }

        internal static PlayerControllerB Local
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// This is null when there is no local player or the snapshot has no players.
        /// </summary>
        internal static PlayerRecord Me => Record(Host.IdOf(Local));

        internal static PlayerRecord Record(string id)
        {
            if (id == null || Latest.Players == null) return null;
            foreach (PlayerRecord p in Latest.Players) if (p.Id == id) return p;
            return null;
        }

        internal static PlayerRecord RecordOf(PlayerControllerB player) => Record(Host.IdOf(player));

        // Player-to-record map, rebuilt every couple of seconds so lookups don't scan the crew
        // each time.
        private static readonly System.Collections.Generic.Dictionary<PlayerControllerB, PlayerRecord> ByPlayer
            = new System.Collections.Generic.Dictionary<PlayerControllerB, PlayerRecord>();
        private static float _mapUntil;

        internal static PlayerRecord FileOf(PlayerControllerB player)
        {
            if (player == null) return null;
            // The map expires two seconds after a rebuild. Any lookup after that rebuilds it in
            // full.
            if (UnityEngine.Time.unscaledTime > _mapUntil)
            {
                ByPlayer.Clear();
                if (StartOfRound.Instance != null)
                    foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                    {
                        PlayerRecord f = RecordOf(p);
                        // A player without a record is left out, so lookups for them return null
                        // until the next rebuild.
                        if (p != null && f != null) ByPlayer[p] = f;
                    }
                _mapUntil = UnityEngine.Time.unscaledTime + 2f;
            }
            PlayerRecord found;
            return ByPlayer.TryGetValue(player, out found) ? found : null;
        }

        // Who owns it, and how far they have taken it.
        internal static bool Owns(PlayerControllerB player, string node)
            => FileOf(player)?.Has(node) ?? false;

        internal static int LevelOf(PlayerControllerB player, string node)
            => FileOf(player)?.LevelOf(node) ?? 0;

        internal static void OnState(string json)
        {
            Snapshot s = Net.Parse<Snapshot>(json);
            if (s == null) return;
            // Diff has to run before Latest is replaced, because it compares the old snapshot with
            // the new one.
            UiEvents.Diff(Latest, s, Host.IdOf(Local));
            Latest = s;
            // The new snapshot holds new record objects, so the player map is forced to rebuild on
            // the next lookup. Without this, FileOf could return records from the old snapshot for
            // up to two seconds.
            _mapUntil = 0f;
            PlayerRecord mine = Me;
            if (mine != null)
            {
                Career.SeenLevel(mine.Level);
                Lgu.TakeBackRetired();
            }
            CareerScreen.Changed();
        }

        internal static void OnReport(string json)
        {
            DayReport report = Net.Parse<DayReport>(json);
            if (report == null) return;
            if (report.Title == "FIRED")
            {
                Records.Fired(report);
                // A firing skips the report list, the career counts and any promotions.
                return;   // the record shows this one
            }
            CareerScreen.ReportCame(report);
            Reports.Insert(0, report);
            // This keeps the three newest reports, newest first.
            if (Reports.Count > 3) Reports.RemoveAt(Reports.Count - 1);
            // This client counts the days it personally lived through.
            string me = Host.IdOf(Local);
            // A met-quota report counts only the quota. It never also counts a survived day.
            if (report.Title == "QUOTA MET") Career.Add(d => d.QuotasMet++);
            else if (report.Lines.Exists(l => l.Id == me && l.Label == "Back on the ship"))
                Career.Add(d => d.DaysSurvived++);
            // A met quota shows its promotions now; otherwise they wait for the debrief.
            if (report.Title == "QUOTA MET") ShowPromotions(report.Promotions);
            else PendingPromotions.AddRange(report.Promotions);
            Records.OnReport(report);
            CareerScreen.Refresh();
        }

        internal static void OnGrant(string json)
        {
            GrantList list = Net.Parse<GrantList>(json);
            if (list == null) return;
            foreach (Grant g in list.Grants) Lgu.Apply(g.Upgrade, g.Levels);
        }

        // The host's answer to YOUR message. Panels that are waiting hang off this rather than
        // polling; OnNote and OnLog fan out the same way.
        internal static event Action<Reply> Replied;
        internal static event Action<Note> Noted;
        internal static event Action<List<LogEntry>> Logged;
        internal static Reply LastReply;

        internal static void OnReply(Reply reply)
        {
            if (reply == null) return;
            LastReply = reply;
            Plugin.Log.LogInfo("Reply: " + reply.Kind
                + (reply.Ok ? " approved" : " refused")
                + (string.IsNullOrEmpty(reply.Reason) ? "" : ": " + reply.Reason));
            Raise(Replied, reply);
        }

        internal static void OnNote(Note note)
        {
            if (note != null) Raise(Noted, note);
        }

        internal static void OnLog(LogList list)
        {
            if (list != null && list.Entries != null) Raise(Logged, list.Entries);
        }

        // One bad subscriber shouldn't take the dispatch down with it.
        private static void Raise<T>(Action<T> handlers, T value)
        {
            // With no subscribers, the event is null.
            if (handlers == null) return;
            // Each handler runs inside its own try, so one that throws doesn't stop the rest from
            // getting the value.
            foreach (Action<T> h in handlers.GetInvocationList())
                try { h(value); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Client: a " + typeof(T).Name + " handler threw: " + e);
                }
        }

        internal static void Ask(string kind, string node = null, string department = null,
            bool flag = false, int target = -1)
        {
            Net.ToHost(new Ask { Kind = kind, Node = node, Department = department, Flag = flag, Target = target });
        }

        [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "PassTimeToNextDay")]
        [HarmonyLib.HarmonyPostfix]
        private static void DayPassed()
        {
            // The debrief goes up a moment after the day passes.
            _afterDay = UnityEngine.Time.realtimeSinceStartup + 2.5f;
            _afterDayGiveUp = _afterDay + AfterDayWait;
            Tracker.NewLocalDay();
        }

        internal static void Tick()
        {
            PromptChoice();
            if (UnityEngine.Time.realtimeSinceStartup >= _nextNametags)
            {
                _nextNametags = UnityEngine.Time.realtimeSinceStartup + 2f;
                Nametags();
            }
            // -1 means no debrief is pending.
            if (_afterDay < 0f || UnityEngine.Time.realtimeSinceStartup < _afterDay) return;
            // An open menu always holds the debrief back; the quota screens and other mods'
            // screens only until the give-up time.
            bool menu = Local != null && Local.quickMenuManager != null && Local.quickMenuManager.isMenuOpen;
            if (menu) return;
            bool quotaScreen = (HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota)
                || QuotaComing();
            if ((quotaScreen || RpgApi.Busy())
                && UnityEngine.Time.realtimeSinceStartup < _afterDayGiveUp) return;
            _afterDay = -1f;
            ShowPromotions(PendingPromotions);
            // These are cleared after showing, so they never go up twice.
            PendingPromotions.Clear();
            // The debrief isn't opened when the deadline has passed with the quota short, since
            // that day ends in a firing.
            if (Settings.OpenAfterDay.Value && !GettingFired()) CareerScreen.OpenDebrief();
        }

        // At the start of a run (and once after joining) a player who still has a choice to make
        // is shown it: in draft mode while an offer is open, otherwise while no department is set.
        private static void PromptChoice()
        {
            PlayerRecord mine = Me;
            if (mine == null) return;
            bool choosing = Latest.Draft
                ? mine.Offer.Count > 0 && (_joining || !Latest.Started)
                : mine.Department == "";
            if (!choosing)
            {
                // Once there is nothing to choose, the flags clear, so the next time a choice
                // appears it is prompted again. The joining pass is also over.
                _prompted = _joining = false;
                _promptAt = -1f;
                return;
            }
            if (_prompted) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // This is set only once per pending prompt. A later tick within these three seconds
            // does nothing.
            if (_promptAt < 0f) _promptAt = now + 3f;     // give the snapshot a moment to land
            // Not over the firing cutscene.
            StartOfRound sor = StartOfRound.Instance;
            if (now < _promptAt || sor == null || sor.firingPlayersCutsceneRunning) return;
            CareerScreen.OpenUpgrades();
            // This counts as asked only if the screen really opened and isn't showing a notice.
            // Otherwise it tries again on every tick until it does.
            _prompted = CareerScreen.IsOpen && !CareerScreen.OnNotice;
            if (_prompted) _joining = false;
        }

        private static bool GettingFired()
        {
            TimeOfDay t = TimeOfDay.Instance;
            return t != null && t.timeUntilDeadline <= 0f && t.quotaFulfilled < t.profitQuota;
        }

        // The quota is met, so the new-quota screen is on its way.
        private static bool QuotaComing()
        {
            TimeOfDay t = TimeOfDay.Instance;
            StartOfRound sor = StartOfRound.Instance;
            return t != null && sor != null && !sor.isChallengeFile
                && t.profitQuota > 0 && !(t.quotaFulfilled < t.profitQuota);
        }

        internal static void ShowPromotions(List<Promotion> promotions) => Ceremony.Show(promotions);

        // Rebuilds the nametags on the next tick.
        internal static void RefreshNametags() => _nextNametags = 0f;

        // The star, the class and the chevrons, so a name says who is good without opening
        // anything. Built every couple of seconds rather than on every state snapshot.
        private static float _nextNametags;

        private static void Nametags()
        {
            StartOfRound ship = StartOfRound.Instance;
            if (ship == null) return;
            foreach (PlayerControllerB p in ship.allPlayerScripts)
            {
                if (p == null || p.usernameBillboardText == null) continue;
                // Dead players keep their tag. Slots that no one controls are skipped.
                if (!p.isPlayerControlled && !p.isPlayerDead) continue;
                PlayerRecord r = RecordOf(p);
                string text = r == null ? p.playerUsername
                    : Awards.Star(r) + p.playerUsername + "\n<size=60%>"
                      + Ceremony.LevelTag(p, r.Level) + Records.Chevrons(r)
                      + (r.Department != "" ? "  " + r.Department.ToUpperInvariant() : "")
                      + CrewSkills.TempTag(r, " ({0})") + FieldSkills.Tag(p) + "</size>"
                      + Records.TagLine(r);
                // This skips labels whose text hasn't changed, so the text isn't set again on
                // every pass.
                if (p.usernameBillboardText.text == text) continue;
                // The extra lines may spill past the label's box.
                p.usernameBillboardText.overflowMode = TMPro.TextOverflowModes.Overflow;
                p.usernameBillboardText.text = text;
            }
        }
    }
}
