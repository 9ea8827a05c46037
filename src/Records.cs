using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex
{
    // The county's record keeping. The host keeps each player's career tally for the run;
    // each client keeps its own records, badges and termination notice.
    [HarmonyPatch]
    internal static class Records
    {
        /// <summary>
        /// Progress is read from the local career. The badge is earned once Progress reaches Goal.
        /// </summary>
        internal sealed class BadgeInfo
        {
            internal string Id;
            internal string Name;
            internal string How;
            internal Func<CareerData, int> Progress;
            internal int Goal;
        }

        /// <summary>
        /// When OldText and NewText are set, they are printed instead of Prefix and the numbers.
        /// </summary>
        internal sealed class Beaten
        {
            internal string Label;
            internal string Prefix = "";
            internal int Old;
            internal int New;
            internal string OldText, NewText; // for records that are not numbers
        }

        // the best item each player carried into the ship this day, by display name and value
        private static readonly Dictionary<string, KeyValuePair<string, int>> BestItems = new Dictionary<string, KeyValuePair<string, int>>();
        /// <summary>
        /// Player ids noted between the prefix and the postfix of one quota change, and empty at
        /// all other times.
        /// </summary>
        private static readonly HashSet<string> Graded = new HashSet<string>();
        /// <summary>
        /// The realtimeSinceStartup of each player's last accepted badge change, by player id.
        /// </summary>
        private static readonly Dictionary<string, float> BadgeAt = new Dictionary<string, float>();
        // the host throttles badge changes: cheap in software, loud on the wire.
        private const float BadgeEvery = 10f;
        // records only make the news once this many days have been worked
        private const int HistoryDays = 3;

        internal static DayReport ShotIn;         // the report of the day Shot was taken on
        internal static DayReport BeatsIn;        // and of the records window
        internal static PhotoFile Shot;           // the photo taken with the day's report
        internal static readonly List<BadgeInfo> Badges = new List<BadgeInfo>
        {
            new BadgeInfo { Id = "pack_mule", Name = "Pack Mule", How = "Carry $10,000 of scrap into the ship.", Progress = d => d.ScrapCarried, Goal = 10000 },
            new BadgeInfo { Id = "exterminator", Name = "Exterminator", How = "Kill 100 monsters.", Progress = d => d.Kills, Goal = 100 },
            new BadgeInfo { Id = "lazarus", Name = "Lazarus", How = "Be revived 3 times.", Progress = d => d.Revived, Goal = 3 },
            new BadgeInfo { Id = "guardian_angel", Name = "Guardian Angel", How = "Get 10 SAVED MY LIFE stamps.", Progress = d => d.StampSaved, Goal = 10 },
            new BadgeInfo { Id = "workhorse", Name = "Workhorse", How = "Get 10 CARRIED THE TEAM stamps.", Progress = d => d.StampCarried, Goal = 10 },
            new BadgeInfo { Id = "hawkeye", Name = "Hawkeye", How = "Get 10 BEST CALLOUT stamps.", Progress = d => d.StampCallout, Goal = 10 },
            new BadgeInfo { Id = "crowd_pleaser", Name = "Crowd Pleaser", How = "Get 10 BEST DEATH stamps.", Progress = d => d.StampDeath, Goal = 10 },
            new BadgeInfo { Id = "graveyard_shift", Name = "Graveyard Shift", How = "Carry in $2,000 of scrap first picked up at night.", Progress = d => d.NightValue, Goal = 2000 },
            new BadgeInfo { Id = "lone_wolf", Name = "Lone Wolf", How = "Be the Sole Survivor 5 times.", Progress = d => d.SoleSurvivors, Goal = 5 },
            new BadgeInfo { Id = "door_dasher", Name = "Door Dasher", How = "Make it Under the Wire 5 times.", Progress = d => d.UnderTheWire, Goal = 5 },
            new BadgeInfo { Id = "problem_employee", Name = "Problem Employee", How = "Collect 10 write-ups.", Progress = d => d.WriteUps, Goal = 10 },
            new BadgeInfo { Id = "teachers_pet", Name = "Teacher's Pet", How = "Get an S grade in 5 reviews.", Progress = d => d.SGrades, Goal = 5 },
            new BadgeInfo { Id = "employee_of_the_month", Name = "Employee of the Month", How = "Be Employee of the Day 10 times.", Progress = d => d.EotdWins, Goal = 10 },
            new BadgeInfo { Id = "bookie", Name = "Bookie", How = "Win 20 spectator bets.", Progress = d => d.BetsWon, Goal = 20 },
            new BadgeInfo { Id = "lifer", Name = "Lifer", How = "Meet 10 quotas in one run.", Progress = d => Math.Max(d.MostQuotas, d.RunQuotas), Goal = 10 },
            new BadgeInfo { Id = "frequent_flyer", Name = "Frequent Flyer", How = "Die to a fall 5 times.", Progress = d => Deaths(d, "Gravity"), Goal = 5 },
            new BadgeInfo { Id = "minesweeper", Name = "Minesweeper", How = "Die in an explosion 5 times.", Progress = d => Deaths(d, "Blast"), Goal = 5 },
            new BadgeInfo { Id = "left_behind", Name = "Left Behind", How = "Be left behind by the ship 3 times.", Progress = d => Deaths(d, "Abandoned"), Goal = 3 },
        };
        private static int Deaths(CareerData data, string cause)
        {
            List<Tally> list = data.Deaths;
            // A career with no death list counts 0 for every cause.
            return list == null ? 0 : list.Where(tally => tally.Key == cause).Sum(tally => tally.Count);
        }
        // A record broken this day: what it was, what it is now, and which way to print it.
        internal static readonly List<Beaten> Beats = new List<Beaten>();

        // The termination notice: kept when the crew is fired, opened once the firing
        // cutscene is over.
        internal static Notice Notice;
        internal static List<PhotoFile> NoticePhotos = new List<PhotoFile>();
        private static bool _noticeDue;
        private static float _noticeGiveUp;

        // ---------- host ----------

        // the day starts: the carrying seen before is forgotten and each player's open
        // commendations are counted into the run.
        [HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.VeryHigh), HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
        private static void Landing(StartOfRound __instance)
        {
            // Only the server resets the carrying and counts commendations.
            if (!__instance.IsServer) return;
            BestItems.Clear();
            foreach (PlayerRecord record in Host.Players)
                if (record.Commends != null && record.Commends.Count > 0)
                    (record.Run ?? (record.Run = new RunTally())).Commends += record.Commends.Count;
        }

        // whether the item was already in the ship before it was set there
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator))]
        private static void BeforeShip(GrabbableObject gObject, out bool __state)
        {
            // Noted before the call, so the postfix can tell an item newly brought aboard from one
            // that was already in the ship and is only being set down again.
            __state = gObject != null && gObject.isInShipRoom;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator))]
        private static void IntoShip(PlayerControllerB __instance, bool droppedInShipRoom, GrabbableObject gObject, bool __state)
        {
            StartOfRound round = StartOfRound.Instance;
            // An item already in the ship room, a call while the ship is in orbit, or a call on a
            // client never counts toward the day's best item.
            if (!Host.IsHost || !droppedInShipRoom || __state || gObject == null || __instance == null || round == null || round.inShipPhase) return;
            if (gObject is RagdollGrabbableObject body)
            {
                if (body.ragdoll != null) ShipLog.BodyHome(__instance, body.ragdoll.playerScript);
                return;
            }
            // what the ship counts as scrap, not everything that sells for something
            if (gObject.scrapPersistedThroughRounds || gObject.itemProperties == null || !gObject.itemProperties.isScrap || gObject.scrapValue <= 0) return;
            string id = Host.IdOf(__instance);
            if (id == null) return;
            // Only a strictly higher value replaces the held item, so on a tie the first item
            // carried in stays.
            if (!BestItems.TryGetValue(id, out KeyValuePair<string, int> carried) || gObject.scrapValue > carried.Value)
                BestItems[id] = new KeyValuePair<string, int>(gObject.itemProperties.itemName ?? "", gObject.scrapValue);
        }

        /// <summary>
        /// Adds one DayFacts per member to the report and counts the day into each member's run
        /// tally. A wipe zeroes the haul, the night value and the best item, but kills and deaths
        /// still count.
        /// </summary>
        internal static void HostFacts(StartOfRound round, DayReport report, List<DayMember> members)
        {
            if (!Host.IsHost || report == null || members == null) return;
            bool wiped = round != null && round.allPlayersDead;
            foreach (DayMember member in members)
            {
                PlayerRecord record = member.Record;
                string id = record.Id;
                // On a wipe the pair falls back to default: a null name, shown as an empty string,
                // and a value of 0.
                if (wiped || !BestItems.TryGetValue(id, out KeyValuePair<string, int> carried)) carried = default;
                var facts = new DayFacts
                {
                    Id = id,
                    Haul = wiped ? 0 : Math.Max(0, member.Dollars),
                    BestItem = carried.Key ?? "",
                    BestValue = carried.Value,
                    Kills = Tracker.KillCount(id),
                    Died = member.Died,
                    Cause = member.Died && member.Player != null ? member.Player.causeOfDeath.ToString() : "",
                    NightValue = wiped ? 0 : WorldPerks.NightValueOf(id),
                };
                report.Facts.Add(facts);
                RunTally tally = record.Run ?? (record.Run = new RunTally());
                tally.Days++;
                tally.Scrap += facts.Haul;
                tally.Kills += facts.Kills;
                if (facts.Died) tally.Deaths++;
                if (report.Events.Exists(e => e.Kind == "eotd" && e.Id == id)) tally.Eotd++;
            }
            // Emptied once the facts are built, so a second report on the same day can't reuse
            // this day's items.
            BestItems.Clear();
        }

        // the grade lands with the new quota: the players who worked this quota are noted
        // before it is set, and their grade is counted after.
        [HarmonyPrefix, HarmonyPriority(HarmonyLib.Priority.VeryHigh), HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        private static void BeforeQuota(TimeOfDay __instance)
        {
            // Cleared before the host check, so a client never keeps ids from an earlier quota.
            Graded.Clear();
            if (!Host.IsHost || !__instance.IsServer) return;
            foreach (PlayerRecord record in Host.Players)
                if (record.Online && record.Quota != null && record.Quota.DaysWorked > 0)
                    Graded.Add(record.Id);
        }

        /// <summary>
        /// Priority 0 runs this postfix after the other patches on the quota, and the VeryHigh
        /// prefix runs before them. The grade is only read after the others have had their turn.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(0), HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        private static void AfterQuota(TimeOfDay __instance)
        {
            if (!Host.IsHost || !__instance.IsServer) return;
            foreach (PlayerRecord record in Host.Players)
                if (Graded.Contains(record.Id))
                {
                    RunTally tally = record.Run ?? (record.Run = new RunTally());
                    if (Better(record.LastGrade, tally.BestGrade)) tally.BestGrade = record.LastGrade;
                }
            Graded.Clear();
        }

        // the scale runs best to worst down the list: this grade beats that when it comes first
        // and the other came later, or the other is not on the scale at all.
        internal static bool Better(string grade, string than)
        {
            // With S listed before A on the scale, Better("S", "A") is true and Better("A", "S")
            // is false. A grade not on the scale never wins, and any grade on the scale beats one
            // that isn't.
            int rank = Array.IndexOf(Reviews.Grades, grade ?? "");
            int otherRank = Array.IndexOf(Reviews.Grades, than ?? "");
            return rank >= 0 && (otherRank < 0 || rank < otherRank);
        }

        // The crew is fired here: the host builds the termination notices from the run tallies.
        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
        private static void ResettingShip(StartOfRound __instance)
        {
            if (!__instance.IsServer) return;
            try { SendNotices(false); }
            catch (Exception error) { Plugin.Log.LogWarning($"Records: the Termination Notices failed: {error}"); }
        }

        /// <summary>
        /// A test builds and sends the same notices but doesn't store tenure or clear the logs.
        /// </summary>
        private static void SendNotices(bool test)
        {
            TimeOfDay quota = TimeOfDay.Instance;
            int quotas = quota != null ? quota.timesFulfilledQuota : 0;
            var report = new DayReport { Title = "FIRED" };
            foreach (PlayerRecord record in Host.Players)
            {
                RunTally tally = record.Run ?? new RunTally();
                // A player who worked no day this run and is offline gets no notice.
                if (tally.Days == 0 && !record.Online) continue; // a ghost from an old career
                // Tenure only grows for a run of at least two quotas that the player worked.
                // Tenure 3 fired after 4 quotas becomes 7. Fired after 1 quota it stays 3 and the
                // notice is marked not counted.
                bool counted = quotas >= 2 && tally.Days > 0;
                int tenure = record.Tenure + (counted ? quotas : 0);
                // A test notice shows the would-be tenure but doesn't store it.
                if (!test) record.Tenure = tenure;
                report.Notices.Add(new Notice
                {
                    Id = record.Id,
                    Name = record.Name,
                    Title = Levels.Title(record.Level),
                    Level = record.Level,
                    Days = tally.Days,
                    Quotas = quotas,
                    Scrap = tally.Scrap,
                    Deaths = tally.Deaths,
                    Kills = tally.Kills,
                    Eotd = tally.Eotd,
                    Commends = tally.Commends + (record.Commends?.Count ?? 0),
                    BestGrade = tally.BestGrade ?? "",
                    ExitGrade = Reviews.Score(record, record.Quota).Grade,
                    Tenure = tenure,
                    Counted = counted,
                    Test = test,
                    Veteran = Host.VeteranPoints(record),
                    Highlights = Highlights(record),
                });
            }
            Net.Report(report);
            Plugin.Log.LogInfo($"Records: {(test ? "test " : "")}Termination Notices for {report.Notices.Count} players after {quotas} quotas: " +
                string.Join(", ", report.Notices.Select(n => $"{n.Name} {n.Days} days ${n.Scrap} tenure {n.Tenure}{(n.Counted ? "" : " (not counted)")} veteran +{n.Veteran}")));
            // A test stops here, so the ship log and the run log are left as they were.
            if (test) return;
            ShipLog.Clear();
            Host.AddLog("quota", null, $"The crew was fired after {quotas} quota{(quotas == 1 ? "" : "s")} met");
        }

        // The news lines for a player's notice: awards, quotas and deaths first, then the rest,
        // newest first, at most three distinct lines, each with its day number.
        private static List<string> Highlights(PlayerRecord record)
        {
            // Reversed so each kind lists its newest entries first.
            List<LogEntry> mine = (Host.Run.Log ?? new List<LogEntry>()).Where(entry => entry.Who == record.Id).Reverse().ToList();
            string dot = UiKit.Glyph('·');
            // Awards come first, then quotas, then deaths, then every other kind. Distinct works
            // on the printed line, so the same text on the same day appears only once before the
            // cut to three.
            return new[] { "award", "quota", "death" }.SelectMany(kind => mine.Where(entry => entry.Kind == kind))
                .Concat(mine.Where(entry => entry.Kind != "award" && entry.Kind != "quota" && entry.Kind != "death"))
                .Select(entry => $"D{entry.Day} {dot} {entry.Text}")
                .Distinct().Take(3).ToList();
        }

        internal static void TestFired()
        {
            if (!Host.IsHost)
            {
                Plugin.Log.LogInfo("Records.TestFired: only the host sends the notices");
                return;
            }
            SendNotices(true);
        }

        // ---------- badges ----------

        // the host keeps each player's worn badge and throttles changes to it.
        private static void RegisterAbilities()
        {
            Abilities.OnAsk("badge", HostBadge, Who.Any);
        }

        /// <summary>
        /// Returns null on success or when nothing changes, and otherwise the text to show the
        /// asker.
        /// </summary>
        private static string HostBadge(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            string id = ask.Node ?? "";
            // An empty id takes the badge off. Any other id must name a badge in the list.
            if (id != "" && Badge(id) == null) return "UNKNOWN BADGE";
            // Asking for the badge already worn doesn't start the wait.
            if (record.Badge == id) return null; // already worn: say nothing
            float now = Time.realtimeSinceStartup;
            // The wait is per player and only starts on an accepted change. A change at 100 s and
            // a new ask at 103.2 s leaves 6.8 s, shown as "WAIT 7 S".
            if (BadgeAt.TryGetValue(record.Id, out float last) && now - last < BadgeEvery)
                return $"WAIT {Mathf.CeilToInt(BadgeEvery - (now - last))} S";
            BadgeAt[record.Id] = now;
            record.Badge = id;
            // Badge(id) can't be null here, because a non-empty id was checked above.
            Plugin.Log.LogInfo($"Records: {record.Name} wears {(id == "" ? "no badge" : Badge(id).Name)}");
            Host.Save(false);
            Host.Broadcast();
            return null;
        }

        internal static BadgeInfo Badge(string id) => string.IsNullOrEmpty(id) ? null : Badges.Find(badge => badge.Id == id);
        /// <summary>
        /// Progress is read from this client's own career, not from any record the host keeps.
        /// </summary>
        internal static bool Earned(BadgeInfo badge) => badge != null && badge.Progress(Career.Data) >= badge.Goal;
        internal static string BadgeName(string id) => Badge(id)?.Name.ToUpperInvariant() ?? "";

        // the badge is worn as one small line under a player's name. The chevrons are tenure.
        internal static string TagLine(PlayerRecord record)
        {
            string wear = BadgeName(record?.Badge);
            if (wear.Length == 0) return "";
            // Names longer than 18 characters are cut to 15 plus "...", which keeps the line at
            // 18.
            if (wear.Length > 18) wear = wear.Substring(0, 15) + "...";
            return $"\n<size=45%><color=#{Ui.Hex(Ui.Shade(0.55f))}>{wear}</color></size>";
        }

        internal static string Chevrons(PlayerRecord record)
        {
            // One chevron for every four tenure, at most five. Tenure 9 shows two, and tenure 20
            // or more shows five.
            int chevrons = record != null ? Mathf.Clamp(record.Tenure / 4, 0, 5) : 0;
            return chevrons <= 0 ? "" : " " + string.Concat(Enumerable.Repeat(UiKit.Glyph('›'), chevrons));
        }

        // the roman numeral for a rank from one to five
        internal static string Roman(int rank) => rank == 1 ? "I" : rank == 2 ? "II" : rank == 3 ? "III" : rank == 4 ? "IV" : rank == 5 ? "V" : "";

        /// <summary>
        /// A null id is sent as empty, which the host takes as removing the badge.
        /// </summary>
        internal static void Wear(string id) => Client.Ask("badge", id ?? "");

        // ---------- the cabinet ----------

        internal static void OnReport(DayReport report)
        {
            string me = Host.IdOf(Client.Local);
            if (report == null || me == null) return;
            // Taken before this report is applied, so only badges first reached by it are
            // announced below.
            List<string> earned = Badges.Where(Earned).Select(badge => badge.Id).ToList();
            CareerScreen.NoticeOld();
            var beaten = new List<Beaten>();
            if (report.Title == "QUOTA MET")
            {
                Review review = report.Reviews?.Find(entry => entry.Id == me);
                TimeOfDay quota = TimeOfDay.Instance;
                int met = quota != null ? quota.timesFulfilledQuota : 0;
                Career.Add(data =>
                {
                    // Checked before any day is added. With HistoryDays at 3, the days worked at
                    // counts 0, 1 and 2 set records quietly, and the fourth day is the first whose
                    // records make the news. This branch doesn't add a day.
                    bool history = data.DaysWorked >= HistoryDays; // the first days set the bar: beating your own is not the news
                    // Takes the game's own count when it has one, and otherwise counts up by one.
                    data.RunQuotas = met > 0 ? met : data.RunQuotas + 1;
                    if (data.RunQuotas > data.MostQuotas)
                    {
                        // A record that had never been set (0) is replaced silently rather than
                        // reported.
                        if (history && data.MostQuotas > 0) beaten.Add(new Beaten { Label = "MOST QUOTAS IN A RUN", Old = data.MostQuotas, New = data.RunQuotas });
                        data.MostQuotas = data.RunQuotas;
                    }
                    if (review != null && Better(review.Grade, data.BestGrade))
                    {
                        // This record is printed from OldText and NewText, not from the numbers.
                        if (history && data.BestGrade != "") beaten.Add(new Beaten { Label = "BEST GRADE", OldText = data.BestGrade, NewText = review.Grade, Old = -1 });
                        data.BestGrade = review.Grade;
                    }
                });
            }
            else
            {
                DayFacts facts = report.Facts?.Find(entry => entry.Id == me);
                // No facts for this player means nothing is recorded, no record is reported and no
                // badge is announced.
                if (facts == null) return;
                string moon = ShipLog.MoonName(StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null);
                Career.Add(data =>
                {
                    bool history = data.DaysWorked >= HistoryDays; // the first days build the baseline, not the news
                    data.DaysWorked++;
                    data.ScrapCarried += facts.Haul;
                    data.Kills += facts.Kills;
                    data.NightValue += facts.NightValue;
                    // The streak counts days survived in a row, and a death resets it to 0.
                    data.Streak = facts.Died ? 0 : data.Streak + 1;
                    Beat(beaten, history, "BEST HAUL", "$", ref data.BestHaul, facts.Haul);
                    if (facts.BestValue > data.BestItemValue)
                    {
                        if (history && data.BestItemValue > 0) beaten.Add(new Beaten { Label = "BEST ITEM " + facts.BestItem.ToUpperInvariant(), Prefix = "$", Old = data.BestItemValue, New = facts.BestValue });
                        data.BestItemValue = facts.BestValue;
                        data.BestItem = facts.BestItem ?? "";
                    }
                    Beat(beaten, history, "MOST KILLS IN A DAY", "", ref data.MostKills, facts.Kills);
                    // Compared after today's streak is added, so a day survived can set the
                    // record.
                    Beat(beaten, history, "LONGEST STREAK", "", ref data.LongestStreak, data.Streak);
                    if (facts.Died)
                    {
                        string cause = string.IsNullOrEmpty(facts.Cause) ? "Unknown" : facts.Cause;
                        Tally death = data.Deaths.Find(tally => tally.Key == cause);
                        if (death == null) data.Deaths.Add(death = new Tally { Key = cause });
                        death.Count++;
                    }
                    if (moon != "")
                    {
                        // Removed and added again, so the moons most recently worked stay at the
                        // end of the list.
                        MoonFile file = data.Moons.Find(entry => entry.Name == moon) ?? new MoonFile { Name = moon };
                        data.Moons.Remove(file);
                        data.Moons.Add(file);
                        file.Days++;
                        file.BestHaul = Math.Max(file.BestHaul, facts.Haul);
                        if (facts.Died) file.Deaths++;
                        // At most 40 moons are kept, dropping the ones worked longest ago from the
                        // front.
                        if (data.Moons.Count > 40) data.Moons.RemoveRange(0, data.Moons.Count - 40);
                    }
                });
                PhotoFile printed = Photo.TakeFresh();
                // The photo and its day are only replaced when a fresh one was printed.
                if (printed != null) { Shot = printed; ShotIn = report; }
            }
            if (beaten.Count > 0)
            {
                // Replaced only when something was beaten, so a quiet day leaves the last records
                // window in place.
                Beats.Clear();
                Beats.AddRange(beaten);
                BeatsIn = report;
                Plugin.Log.LogInfo("Records: new record(s): " + string.Join(", ", beaten.Select(b => b.Label + " " + (b.OldText ?? b.Prefix + b.Old) + " -> " + (b.NewText ?? b.Prefix + b.New))));
            }
            foreach (BadgeInfo badge in Badges.Where(Earned))
                if (!earned.Contains(badge.Id))
                {
                    Plugin.Log.LogInfo("Records: badge earned: " + badge.Name);
                    HudLane.Lane("BADGE EARNED " + UiKit.Glyph('·') + " " + badge.Name.ToUpperInvariant(), "WEAR IT FROM CAREER > BADGES", Hud.Gold, seconds: 4f);
                }
        }

        /// <summary>
        /// Raises the stored record to value, and lists it as beaten only once there is history and
        /// a real old record.
        /// </summary>
        private static void Beat(List<Beaten> beaten, bool history, string label, string prefix, ref int record, int value)
        {
            // Equal doesn't count as a new record. A record still at 0 is set without making the
            // news.
            if (value <= record) return;
            if (history && record > 0) beaten.Add(new Beaten { Label = label, Prefix = prefix, Old = record, New = value });
            record = value;
        }

        // Called when a new run starts on this client.
        internal static void Reset()
        {
            BestItems.Clear();
            Graded.Clear();
            BadgeAt.Clear();
            Beats.Clear();
            ShotIn = null; BeatsIn = null;
            Shot = null; Notice = null;
            NoticePhotos = new List<PhotoFile>();
            _noticeDue = false;
            _wasDead = _landed = false;
            _briefAt = -1f;
            Photo.TakeFresh();
        }

        // ---------- the notice ----------

        internal static void Fired(DayReport report)
        {
            // A test notice leaves the ship log lines in place.
            if (report?.Notices != null && !report.Notices.Exists(entry => entry.Test)) ShipLog.Lines.Clear();
            string me = Host.IdOf(Client.Local);
            Notice mine = me != null ? report?.Notices?.Find(entry => entry.Id == me) : null;
            if (mine == null) return;
            Notice = mine;
            // the pictures taken on this run
            int run = Career.Data.RunsPlayed;
            NoticePhotos = Career.Data.Photos.Where(photo => photo.Run == run).ToList();
            // A test notice leaves the career untouched.
            if (!mine.Test)
                Career.Add(data =>
                {
                    data.RunsPlayed++;
                    data.MostQuotas = Math.Max(data.MostQuotas, mine.Quotas);
                    data.RunQuotas = 0;
                    data.Streak = 0;
                });
            _noticeDue = true;
            _noticeGiveUp = Time.realtimeSinceStartup + 120f; // given up after two minutes
            CareerScreen.NoticeCame();
            Plugin.Log.LogInfo($"Records: Termination Notice for {mine.Name}: {mine.Days} days, {mine.Quotas} quotas, level {mine.Level}, ${mine.Scrap}, " +
                $"{mine.Deaths} deaths, best grade {mine.BestGrade}, exit grade {mine.ExitGrade}, tenure {mine.Tenure}, {NoticePhotos.Count} photos, highlights [{string.Join(" | ", mine.Highlights)}]");
        }

        // ---------- the field ----------

        private static bool _wasDead, _landed;
        private static float _briefAt = -1f;

        /// <summary>
        /// A revive is only seen as a change between two calls, so the dead flag must be kept from
        /// the last one.
        /// </summary>
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = Client.Local;
            if (round == null || local == null) return;
            float now = Time.realtimeSinceStartup;

            bool dead = local.isPlayerDead;
            // Only a return to life while landed and out of the ship phase counts as a revive.
            // Coming back alive for a new day doesn't count.
            if (_wasDead && !dead && !round.inShipPhase && round.shipHasLanded)
            {
                Career.Add(data => data.Revived++);
                Plugin.Log.LogInfo($"Records: revived ({Career.Data.Revived} times)");
            }
            _wasDead = dead;

            // landing: one photograph of the moon, and the briefing a second later
            if (round.shipHasLanded && !_landed)
            {
                _landed = true;
                // A _briefAt of -1 means no briefing is pending.
                _briefAt = now + 1f;
                Photo.TakeFresh();
            }
            else if (!round.shipHasLanded) _landed = false;
            if (_briefAt > 0f && now >= _briefAt)
            {
                _briefAt = -1f;
                // Moons without a day clock get no briefing.
                if (Settings.SiteBriefing.Value && round.currentLevel != null && round.currentLevel.planetHasTime) Briefing();
            }

            // the notice opens once the firing cutscene is over, or at once for a test
            if (_noticeDue && Notice != null)
            {
                // After two minutes the notice is dropped even if it never opened.
                if (now > _noticeGiveUp) _noticeDue = false;
                else if (!round.firingPlayersCutsceneRunning || Notice.Test)
                {
                    CareerScreen.OpenNotice();
                    // Tried again on each call until the screen reports it is open.
                    if (CareerScreen.IsOpen) _noticeDue = false;
                }
            }
        }

        private static void Briefing()
        {
            StartOfRound round = StartOfRound.Instance;
            string moon = ShipLog.MoonName(round != null ? round.currentLevel : null);
            if (moon == "") return;
            string dot = UiKit.Glyph('·');
            MoonFile file = Career.Data.Moons.Find(entry => entry.Name == moon);
            // A file with no days worked is shown the same way as no file at all.
            string record = file == null || file.Days == 0
                ? "NO RECORD ON FILE. FIRST DAY HERE."
                : $"{file.Days} DAY{(file.Days == 1 ? "" : "S")} WORKED {dot} BEST HAUL ${file.BestHaul} {dot} {(file.Deaths > 0 ? $"DIED HERE {file.Deaths}x" : "NEVER DIED HERE")}";
            HudLane.Lane("SITE BRIEFING " + dot + " " + moon, record, Ui.Main, seconds: 5f);
            Plugin.Log.LogInfo($"Records: site briefing: {moon}: {record}");
        }

        internal static void TestBriefing()
        {
            Briefing();
            if (StartOfRound.Instance == null || ShipLog.MoonName(StartOfRound.Instance.currentLevel) == "")
                Plugin.Log.LogInfo("Records.TestBriefing: no moon to brief on");
        }

        // ---------- the cabinet screens ----------

        internal static List<(string, string)> RecordLines()
        {
            CareerData data = Career.Data;
            // Zero or less prints "-" instead of a number.
            string Money(int value) => value > 0 ? $"${value:N0}" : "-";
            string Count(int value) => value > 0 ? value.ToString("N0") : "-";
            return new List<(string, string)>
            {
                ("BEST DAY'S HAUL", Money(data.BestHaul)),
                ("BEST ITEM", data.BestItemValue > 0 ? $"{data.BestItem.ToUpperInvariant()} ${data.BestItemValue}" : "-"),
                ("MOST KILLS IN A DAY", Count(data.MostKills)),
                ("LONGEST STREAK ALIVE", data.LongestStreak > 0 ? $"{data.LongestStreak} DAYS" : "-"),
                ("MOST QUOTAS IN A RUN", Count(Math.Max(data.MostQuotas, data.RunQuotas))),
                ("HIGHEST LEVEL", Count(data.HighestLevel)),
                ("BEST GRADE", data.BestGrade != "" ? data.BestGrade : "-"),
                ("RUNS PLAYED", Count(data.RunsPlayed)),
            };
        }

        internal static List<(string, string)> TotalLines()
        {
            CareerData data = Career.Data;
            int stamps = data.StampSaved + data.StampCarried + data.StampCallout + data.StampDeath;
            return new List<(string, string)>
            {
                ("DAYS WORKED", data.DaysWorked.ToString("N0")),
                ("SCRAP CARRIED IN", $"${data.ScrapCarried:N0}"),
                ("MONSTERS KILLED", data.Kills.ToString("N0")),
                ("BODIES BROUGHT BACK", data.BodiesBrought.ToString("N0")),
                ("EMPLOYEE OF THE DAY", data.EotdWins.ToString("N0")),
                ("COMMENDATIONS", stamps > 0 ? $"{stamps} ({data.StampSaved}/{data.StampCarried}/{data.StampCallout}/{data.StampDeath})" : "0"),
                ("BETS WON", data.BetsWon.ToString("N0")),
                ("WRITE-UPS", data.WriteUps.ToString("N0")),
                ("SOLE SURVIVALS", data.SoleSurvivors.ToString("N0")),
            };
        }

        /// <summary>
        /// The sort is stable, so causes with the same count keep the order they were first
        /// recorded in.
        /// </summary>
        internal static List<Tally> TopDeaths() => Career.Data.Deaths.OrderByDescending(tally => tally.Count).Take(3).ToList();
    }
}
