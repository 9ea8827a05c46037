/*
 * Grades each crew member's quota from numbers gathered day by day in QuotaStats. Day adds a
 * finished day, and Teamwork and WriteUp add tallies as they happen. On the host, QuotaMet runs
 * Score, Feedback and XpFor for every online player, pays the grade and PIP bonuses, then gives
 * each file fresh stats. Score turns the stats into four capped area points, subtracts write-ups
 * and walks GradeAt to a letter. Feedback picks three ids into Lines, which the review screen
 * later reads through Line. Fired clears every file, and TestQuota scores made-up stats to play
 * the screen locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrariDex
{
    // Quota reviews: every day worked adds to each player's QuotaStats
    // (host-only), and when the quota is met everyone who worked is
    // graded: S 88+ A 72+ B 56+ C 40+ D 25+ F below.
    // The score is built from scrap carried, survival rate, teamwork
    // tallies and hazard (kills and apparatus), minus five points per
    // write-up; three write-ups cap the grade at C.
    // S and A pay 40/25 XP, B 15, C 5, D and F nothing. An F places the
    // player on a PIP; a B or better on the next review completes it.
    internal static class Reviews
    {
        /// <summary>
        /// The four area caps add up to 100, which is also the top of the clamped score in Score.
        /// </summary>
        internal const int ScrapMax = 40;   // pts: scrap carried vs quota, full at 1.25
        internal const int SurvivalMax = 30;// pts: days alive vs days worked
        internal const int TeamworkMax = 20;// pts: tallies plus the share of solo days
        internal const int HazardMax = 10;  // pts: kills and apparatus
        internal const int WriteUpCost = 5; // pts off the score per write-up
        internal const int HearingAt = 3;   // at this many write-ups the grade is capped at C
        /// <summary>
        /// Grades, GradeAt and GradeXp line up index by index; index 3 is C, the best grade Score
        /// allows at a hearing.
        /// </summary>
        internal static readonly string[] Grades = { "S", "A", "B", "C", "D", "F" };
        /// <summary>
        /// Thresholds are checked from the top, and the first one the score reaches gives the
        /// grade; the last is 0, so the walk in Score always stops at F at worst.
        /// </summary>
        private static readonly int[] GradeAt = { 88, 72, 56, 40, 25, 0 };
        private static readonly int[] GradeXp = { 40, 25, 15, 5, 0, 0 };
        /// <summary>
        /// One shared generator serves Pick, the tie break in Feedback and the random grades in
        /// TestQuota.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();
        internal static readonly string[] Lines = {
            "Your haul kept the lights on. Literally.",                  // 0
            "Scrap retrieval exceeded expectations. Expectations raised.",// 1
            "The Company thanks your back for its sacrifice.",           // 2
            "You carried this quota. Please continue.",                  // 3
            "Remarkable acquisitiveness. HR has been notified, positively.", // 4
            "Your scrap-to-salary ratio is the envy of management.",     // 5
            "Every item you sold made a shareholder smile.",             // 6
            "Outstanding hauling. A lumbar brace is not provided.",      // 7
            "You returned alive every time. Unusual. Noted.",            // 8
            "Your continued existence saves us paperwork.",              // 9
            "Survival rate commendable. Replacement costs avoided.",     // 10
            "You came home. The Company appreciates the reduced hiring.", // 11
            "Remarkably unkilled. Keep it up, if convenient.",           // 12
            "Zero body retrieval fees on your account.",                 // 13
            "Your pulse has been consistent. Management approves.",      // 14
            "Still breathing. Your file stays thin.",                    // 15
            "Coworkers report you as 'helpful'. We are investigating.",  // 16
            "You kept others alive. Efficiency through redundancy.",     // 17
            "Exemplary teamwork. Do not unionize.",                      // 18
            "Your crew depends on you. Do not let it go to your head.",  // 19
            "Morale improved in your vicinity. Cause unknown.",          // 20
            "Noted for lifting others up, sometimes off the floor.",     // 21
            "Your bedside manner exceeds Company standards.",            // 22
            "A true team player. The team is a Company asset.",          // 23
            "Hostile fauna reduced. The ecosystem has filed a complaint.", // 24
            "You met danger and invoiced it.",                           // 25
            "Apparatus recovery noted. The facility is in the dark now.",// 26
            "Your aggression is an asset. Within limits.",               // 27
            "Wildlife management: excellent. Wildlife: less so.",        // 28
            "You treat danger as a line item. Correctly.",               // 29
            "Pest control performance above grade.",                     // 30
            "Fearless. Possibly thoughtless. Either way, profitable.",   // 31
            "Scrap retrieval below target. Pockets are for scrap.",      // 32
            "Your haul could be carried in one hand. It was.",           // 33
            "The ship's floor saw little of your work.",                 // 34
            "Please bring back more than a story.",                      // 35
            "Retrieval numbers suggest sightseeing.",                    // 36
            "Items left behind are items left unpaid.",                  // 37
            "Your contribution to the quota was largely emotional.",     // 38
            "Consider picking things up. They are the job.",             // 39
            "Frequent deaths noted. Please stop.",                       // 40
            "Your body was recovered more often than your scrap.",       // 41
            "Dying is not a valid shift outcome.",                       // 42
            "Your replacement form is pre-filled for convenience.",      // 43
            "Mortality on your file exceeds the allowed margin.",        // 44
            "Life insurance claims under review. Again.",                // 45
            "Please return to the ship in one piece. Or at all.",        // 46
            "We have started a folder just for your deaths.",            // 47
            "Teamwork score low. The team noticed.",                     // 48
            "Coworkers were unaware you were on the crew.",              // 49
            "Assisting others is part of the job description.",          // 50
            "Your crew rated you 'present'. Barely.",                    // 51
            "Helping a teammate up is not optional.",                    // 52
            "You work well alone. Unfortunately, so do they.",           // 53
            "Collaboration below expectations. Try waving.",             // 54
            "Others were saved this quota. Not by you.",                 // 55
            "Threats remain unaddressed. They are still out there.",     // 56
            "No monsters were harmed. That is the problem.",             // 57
            "Hazard engagement minimal. Fauna emboldened.",              // 58
            "The apparatus remains where you left it.",                  // 59
            "Your shovel shows no signs of use.",                        // 60
            "Avoidance noted. Avoidance does not pay.",                  // 61
            "Danger was present. You were not.",                         // 62
            "Consider confronting a threat. On the Company's time.",     // 63
            "One write-up on file. We are watching.",                    // 64
            "Several write-ups on file. Legal is aware.",                // 65
            "Your incident reports outnumber your receipts.",            // 66
            "DISCIPLINARY HEARING scheduled. Bring your own chair.",     // 67
            "Grade capped by conduct. Behave.",                          // 68
            "You are placed on a Performance Improvement Plan.",         // 69
            "PIP issued. Improve, or be improved.",                      // 70
            "PIP COMPLETED. Your file is clean. For now.",               // 71
            "Improvement noted. The PIP is closed.",                     // 72
            "Exceptional quarter. Do not expect a raise.",               // 73
            "S grade awarded. Frame this report.",                       // 74
            "Solid quarter. The Company is cautiously satisfied.",       // 75
            "Adequate. Adequacy is the Company's foundation.",           // 76
            "Results mixed. The Company's patience is not.",             // 77
            "Short tenure this quota. Graded on days worked.",           // 78
            "Clean conduct record. Unremarkable, as it should be.",      // 79
        };
        private const int WorstPools = 32;// feedback pools: best areas from 0, worst areas from here; area 0 scrap 1 survival 2 teamwork 3 hazard
        private const int OneWriteUpLine = 64;    // line for a single write-up on file
        private const int PoolSize = 8;
        /// <summary>
        /// Per quota, heals add at most 4 each up to 12, taunts 2 each up to 6, and commends 4 each
        /// up to 8; Teamwork enforces these caps.
        /// </summary>
        private const int HealCap = 12;   // teamwork caps per quota for the repeatable tallies
        private const int TauntCap = 6;
        private const int CommendCap = 8;
        /// <summary>
        /// Paid in QuotaMet when a PIP ends with a B or better, and shown the same way by
        /// TestQuota.
        /// </summary>
        private const int PipXp = 20;
        /// <summary>
        /// Grade of the previous TestQuota run, so an F test followed by a B-or-better test plays
        /// the PIP-completed path.
        /// </summary>
        private static string _lastTest = "";

        // Adds one day's work to the player's quota numbers.
        internal static void Day(PlayerRecord record, bool died, float carried, int crew, int quota, int killXp, int apparatus)
        {
            // A null record is ignored, and a missing QuotaStats is created on first use, as in
            // Teamwork and WriteUp.
            if (record == null) return;
            QuotaStats stats = record.Quota ?? (record.Quota = new QuotaStats());
            stats.DaysWorked++;
            // A day with a crew of one or less counts as solo; Score turns solo days into teamwork
            // points, so a lone player is not marked down for having no one to help.
            if (crew <= 1) stats.SoloDays++;
            if (!died) stats.DaysAlive++;
            // Adds the haul as a share of the quota, scaled by crew size. Carrying 100 in a crew
            // of 4 against a quota of 400 adds 1.0, a full per-head share. Max(1, quota) avoids
            // dividing by zero, and Max(1, crew) keeps a zero crew from wiping out the haul.
            stats.Scrap += carried * Mathf.Max(1, crew) / Mathf.Max(1, quota);
            stats.KillXp += killXp;
            stats.Apparatus += apparatus;
        }

        // Host-side hook for the teamwork tallies, anywhere in the game.
        internal static void Teamwork(PlayerRecord record, string kind)
        {
            // Only the host counts tallies; an empty or unknown kind changes nothing and also
            // skips Awards.Saved, because the default case returns.
            if (!Host.IsHost || record == null || string.IsNullOrEmpty(kind)) return;
            QuotaStats stats = record.Quota ?? (record.Quota = new QuotaStats());
            int add;
            switch (kind)
            {
                // These kinds add 4 each time with no per-quota cap of their own; only the
                // TeamworkMax cap in Score limits them.
                case "body": case "revive": case "lifeline": case "pry":
                    add = 4; break;
                case "heal":
                    // Adds the smaller of the step and what is left under the cap. With Heals at
                    // 10, add is min(4, 2) = 2 and Heals becomes 12; every later heal adds 0.
                    add = Mathf.Min(4, HealCap - stats.Heals);
                    stats.Heals += Mathf.Max(0, add); break;
                case "taunt":
                    add = Mathf.Min(2, TauntCap - stats.Taunts);
                    stats.Taunts += Mathf.Max(0, add); break;
                case "commend":
                    add = Mathf.Min(4, CommendCap - stats.Commends);
                    stats.Commends += Mathf.Max(0, add); break;
                case "cover": case "insertion":
                    add = 2; break;
                default: return;
            }
            // A tally at its cap adds nothing here.
            if (add > 0) stats.Teamwork += add;
            // Heal, revive, lifeline and pry still call Awards.Saved even when a capped heal added
            // no points.
            if (kind == "revive" || kind == "lifeline" || kind == "pry" || kind == "heal") Awards.Saved(record);
        }

        // One write-up on the player's file: five points off the quota's
        // score; three cap the grade at C.
        internal static void WriteUp(PlayerRecord record)
        {
            if (record == null) return;
            QuotaStats stats = record.Quota ?? (record.Quota = new QuotaStats());
            // The count lasts until QuotaMet or Fired replaces the stats; Score takes five points
            // per write-up and caps the grade at C from three.
            stats.WriteUps++;
        }

        // The grade from the numbers on file.
        internal static Review Score(PlayerRecord record, QuotaStats stats)
        {
            // The review keeps the player's id even when it is left ungraded.
            var review = new Review { Id = record.Id };
            // With no stats or no days worked the grade is "-" and every area stays 0; QuotaMet
            // still puts such a review in the report but pays nothing.
            if (stats == null || stats.DaysWorked <= 0)
            {
                review.Grade = "-";
                return review;
            }
            // Full scrap points come at a share of 1.25. A share of 1.0 gives round(40 × 0.8) =
            // 32, and 1.3 is capped at 40.
            review.Scrap = Mathf.RoundToInt(ScrapMax * Mathf.Min(1f, stats.Scrap / 1.25f));
            // Surviving 2 of 3 days gives round(30 × 2/3) = 20.
            review.Survival = Mathf.RoundToInt(SurvivalMax * (float)stats.DaysAlive / stats.DaysWorked);
            // Solo days earn their share of TeamworkMax. One solo day in three gives round(20/3) =
            // 7, which is added to the tallies before the cap of 20.
            int alone = Mathf.RoundToInt(TeamworkMax * (float)Mathf.Clamp(stats.SoloDays, 0, stats.DaysWorked) / stats.DaysWorked);
            review.Teamwork = Mathf.Min(TeamworkMax, stats.Teamwork + alone);
            // One point per 10 kill XP (integer division) plus 3 per apparatus, capped at 10; 70
            // kill XP and one apparatus give 7 + 3 = 10.
            review.Hazard = Mathf.Min(HazardMax, stats.KillXp / 10 + 3 * stats.Apparatus);
            review.WriteUps = stats.WriteUps;
            // Two write-ups take 10 points off; the clamp keeps the result between 0 and 100.
            review.Score = Mathf.Clamp(review.Scrap + review.Survival + review.Teamwork + review.Hazard - WriteUpCost * stats.WriteUps, 0, 100);
            int at = 0;
            while (at < GradeAt.Length - 1 && review.Score < GradeAt[at]) at++;
            // Max with 3 lowers S, A or B to C but leaves D and F as they are.
            if (stats.WriteUps >= HearingAt) at = Mathf.Max(at, 3); // three write-ups: C at best
            review.Grade = Grades[at];
            return review;
        }

        internal static int XpFor(string grade)
        {
            // A grade not in Grades, including "-", pays 0.
            int at = Array.IndexOf(Grades, grade);
            return at < 0 ? 0 : GradeXp[at];
        }

        internal static bool AtLeastB(string grade) { return grade == "S" || grade == "A" || grade == "B"; }

        // The quota was met: score everyone online who worked and add
        // the reviews to the report. Host-only.
        internal static void QuotaMet(DayReport report, int quota)
        {
            // Offline players are also walked here, so that their stats get reset.
            if (!Host.IsHost || report == null) return;
            foreach (PlayerRecord record in Host.Players)
            {
                // An online player with no stats yet gets empty ones, and Score grades those "-".
                QuotaStats stats = record.Quota ?? new QuotaStats();
                if (!record.Online)
                {
                    // An offline player's numbers are thrown away without a review.
                    record.Quota = new QuotaStats();
                    continue;
                }
                Review review = Score(record, stats);
                if (review.Grade != "-")
                {
                    bool pipDone = record.Pip && AtLeastB(review.Grade);
                    review.Feedback = Feedback(review, stats, pipDone);
                    int xp = XpFor(review.Grade);
                    if (xp > 0) Host.Bonus(record, "Review grade " + review.Grade, xp, false);
                    if (pipDone) Host.Bonus(record, "PIP completed", PipXp, false);
                    // Only an F sets Pip, and any other grade clears it, so a C or D also ends a
                    // PIP, just without the PipXp bonus.
                    record.Pip = review.Grade == "F";
                    record.LastGrade = review.Grade;
                    if (review.Grade == "S") record.SGrades++;
                    Host.AddLog("quota", record.Id, record.Name + "'s review: " + review.Grade + " (" + review.Score + ")"
                        + (pipDone ? ", PIP completed" : record.Pip ? ", placed on a PIP" : ""));
                }
                report.Reviews.Add(review);
                Plugin.Log.LogInfo("Review: " + record.Name + " " + review.Grade + " " + review.Score + " (scrap " + review.Scrap + ", survival " + review.Survival + ", teamwork " + review.Teamwork + ", hazard " + review.Hazard + ", write-ups " + review.WriteUps + ") over " + stats.DaysWorked + " day(s), quota $" + quota);
                // Every reviewed player starts the next quota from zero.
                record.Quota = new QuotaStats();
            }
        }

        // Fired: every player's quota numbers and PIP are cleared.
        internal static void Fired()
        {
            // Clears offline players as well as online ones.
            foreach (PlayerRecord record in Host.Players)
            {
                record.Quota = new QuotaStats();
                record.Pip = false;
            }
        }

        // A random line from a pool.
        private static int Pick(int start, int count) { return start + Dice.Next(count); }

        /// <summary>
        /// Returns three line ids: praise from the player's best area, critique from the worst
        /// area, and a status line about conduct, PIP or grade.
        /// </summary>
        internal static List<int> Feedback(Review review, QuotaStats stats, bool pipDone)
        {
            // Each area is divided by its cap so all four compare on the same 0–1 scale; 20 of 30
            // survival points counts as 0.67.
            float[] areas = { (float)review.Scrap / ScrapMax, (float)review.Survival / SurvivalMax, (float)review.Teamwork / TeamworkMax, (float)review.Hazard / HazardMax };
            int best = 0, worst = 0;
            // The comparisons are strict, so on equal values the lower index wins and scrap is
            // preferred.
            for (int i = 1; i < areas.Length; i++)
            {
                if (areas[i] > areas[best]) best = i;
                if (areas[i] < areas[worst]) worst = i;
            }
            // Best and worst can only match when all four areas are equal. The worst is then a
            // random other area: with best 0, it becomes 1, 2 or 3.
            if (worst == best) worst = (best + 1 + Dice.Next(3)) % areas.Length; // a tie never gets the same slot worst and best
            return new List<int>
            {
                Pick(best * PoolSize, PoolSize),
                Pick(WorstPools + worst * PoolSize, PoolSize),
                review.WriteUps >= HearingAt ? Pick(67, 2)               // disciplinary hearing
                : review.Grade == "F" ? Pick(69, 2)                      // bottom of the barrel, PIP filed today
                : pipDone ? Pick(71, 2)                                  // home from the PIP with a B or better
                : review.WriteUps == 1 ? OneWriteUpLine                  // one write-up on file
                : review.WriteUps > 1 ? Pick(65, 2)                      // two write-ups
                : review.Grade == "S" ? Pick(73, 2)                      // S, no write-ups
                : stats != null && stats.DaysWorked == 1 ? 78            // a single day worked
                : review.Grade == "A" || review.Grade == "B" ? 75        // a B or an A, clean
                : review.Grade == "C" ? 76                               // a C, clean
                : review.Grade == "D" ? 77                               // a D, clean
                : 79,                                                    // clean record
            };
        }

        internal static string Line(int id)
        {
            // An id out of range gives an empty string, not an exception.
            return id >= 0 && id < Lines.Length ? Lines[id] : "";
        }

        internal static void Tick()
        {
            // Called every frame from Runner through Step.
            CareerScreen.TickReview();
        }

        // Debug: score a made-up quota for the given grade on this
        // player's own file and play the review screen locally.
        internal static void TestQuota(string grade = "B")
        {
            // Any exception is logged as a warning instead of reaching the caller.
            try
            {
                PlayerRecord record = Client.Me;
                if (record == null) { Plugin.Log.LogInfo("Review test: no file yet"); return; }
                // An empty grade means B, letters are upper-cased, and unrecognised grades fall to
                // the default case, which resets them to B.
                grade = string.IsNullOrEmpty(grade) ? "B" : grade.ToUpperInvariant();
                // Every preset covers three days and, with the weights in Score, lands on the
                // named grade.
                var stats = new QuotaStats { DaysWorked = 3 };
                switch (grade)
                {
                    case "S":
                        // 40 scrap + 30 survival + 18 teamwork + 10 hazard (7 + 3) = 98, an S.
                        stats.Scrap = 1.3f; stats.DaysAlive = 3; stats.Teamwork = 18; stats.KillXp = 70; stats.Apparatus = 1; break;
                    case "A":
                        stats.Scrap = 1f; stats.DaysAlive = 3; stats.Teamwork = 10; stats.KillXp = 30; break;
                    case "C":
                        // round(40 × 0.48) = 19, survival 20, teamwork 4 and hazard 1 give 44, a
                        // C.
                        stats.Scrap = 0.6f; stats.DaysAlive = 2; stats.Teamwork = 4; stats.KillXp = 10; break;
                    case "D":
                        // round(40 × 0.32) = 13, survival 10 and teamwork 2 give 25, a D.
                        stats.Scrap = 0.4f; stats.DaysAlive = 1; stats.Teamwork = 2; break;
                    case "F":
                        // 5 scrap points minus 10 for two write-ups clamps to 0, an F.
                        stats.Scrap = 0.15f; stats.DaysAlive = 0; stats.WriteUps = 2; break;
                    default:
                        // round(40 × 0.64) = 26, survival 20, teamwork 8 and hazard 2 give exactly
                        // 56, the lowest B.
                        grade = "B"; stats.Scrap = 0.8f; stats.DaysAlive = 2; stats.Teamwork = 8; stats.KillXp = 20; break;
                }
                // Score reads only the record's id here, so the player's real quota file stays
                // unchanged.
                Review review = Score(record, stats);
                // The PIP path depends on the previous test's grade, not on record.Pip.
                bool pipDone = _lastTest == "F" && AtLeastB(review.Grade);
                review.Feedback = Feedback(review, stats, pipDone);
                _lastTest = review.Grade;
                var report = new DayReport { Title = "QUOTA MET" };
                report.Reviews.Add(review);
                if (XpFor(review.Grade) > 0) report.Lines.Add(new XpLine { Id = record.Id, Label = "Review grade " + review.Grade, Xp = XpFor(review.Grade), Bonus = true });
                if (pipDone) report.Lines.Add(new XpLine { Id = record.Id, Label = "PIP completed", Xp = PipXp, Bonus = true });
                // Other online players get placeholder reviews with random grades, so the screen
                // shows a full crew.
                foreach (PlayerRecord other in Client.Latest.Players)
                {
                    if (!other.Online || other.Id == record.Id) continue;
                    report.Reviews.Add(new Review { Id = other.Id, Grade = Grades[Dice.Next(Grades.Length)] });
                }
                // Pads the report to four reviews. With one real review, test_crew_1 to
                // test_crew_3 get B, C and D.
                for (int i = report.Reviews.Count; i < 4; i++) report.Reviews.Add(new Review { Id = "test_crew_" + i, Grade = Grades[(i + 1) % Grades.Length] });
                Plugin.Log.LogInfo("Review test " + grade + ": scored " + review.Grade + " " + review.Score + " (scrap " + review.Scrap + ", survival " + review.Survival + ", teamwork " + review.Teamwork + ", hazard " + review.Hazard + ", write-ups " + review.WriteUps + ")" + (pipDone ? ", PIP completed" : "") + "; feedback [" + string.Join(" | ", review.Feedback.Select(Line)) + "]");
                CareerScreen.PlayReview(report, true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Review test failed: " + e); }
        }
    }
}
