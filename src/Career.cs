using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrariDex
{
    // The account that outlives the run. Per device, never leaves the machine.

    [Serializable]
    internal class CareerData
    {
        // v2: "Done" gets a "Seen" mirror, because the announcements reuse achievement ids for
        // other messages - a seen set stops one prize announcing twice.
        public int Version = 2;
        public int BodiesBrought, TrapsCoded, DaysSurvived, QuotasMet, HighestLevel;
        public int EotdWins, SGrades, SoleSurvivors, UnderTheWire, ByAThread, BetsWon, ProvedWrong, WriteUps;
        public int StampSaved, StampCarried, StampCallout, StampDeath;
        public bool SecureLobbySet;
        public List<string> Done = new List<string>();
        /// <summary>
        /// There is no initializer here, so a null value is what tells Load to rebuild this list
        /// from Done.
        /// </summary>
        public List<string> Seen;
        // Per-keyword death tallies, and per-entry value records.
        public List<Tally> Deaths = new List<Tally>();
        public string BestItem = "";  // item type name
        public int BestItemValue;
        public int DaysWorked, ScrapCarried, Kills, NightValue, Revived;
        public int Streak, LongestStreak, RunQuotas, MostQuotas, RunsPlayed;
        public string BestGrade = "";
        // End-of-run totals as maxima.
        public int BestHaul, MostKills;
        // Records per moon too.
        public List<MoonFile> Moons = new List<MoonFile>();
        // Camera roll: one record per entry, the picture stored as a JPEG beside the JSON.
        public List<PhotoFile> Photos = new List<PhotoFile>();
    }

    [Serializable]
    internal class Tally
    {
        public string Key = "";
        public int Count;
    }

    [Serializable]
    internal class MoonFile
    {
        public string Name = "";
        public int Days;
        public int BestHaul;
        public int Deaths;
    }

    [Serializable]
    internal class PhotoFile
    {
        public int Run, Day;
        public string File = ""; // the JPEG's file name
        public string Clock = "", Moon = "", Why = ""; // the strip banner's three lines, as they were kept
        // The clip kept with it: frame sheet, GIF and audio file names in the clips folder ("" when
        // there is none), then the sheet's frame count, frames per row and playback rate.
        public string Clip = "", Gif = "", Audio = "";
        public int Frames, Columns, Fps;
    }

    internal sealed class Achievement
    {
        internal string Id, Name, Description;
        /// <summary>
        /// The goal counts as met once Progress is at least Goal.
        /// </summary>
        internal Func<CareerData, int> Progress;
        internal int Goal;
    }

    internal static class Career
    {
        internal static CareerData Data = new CareerData();

        internal static readonly List<Achievement> All = new List<Achievement>
        {
            new Achievement { Id = "body_bag", Name = "Body Bag", Description = "Bring 5 teammates' bodies back to the ship from outside it.",
                Progress = data => data.BodiesBrought, Goal = 5 },
            new Achievement { Id = "code_monkey", Name = "Code Monkey", Description = "Switch off 50 working turrets or mines with terminal codes.",
                Progress = data => data.TrapsCoded, Goal = 50 },
            new Achievement { Id = "first_promotion", Name = "First Promotion", Description = "Reach level 2.",
                Progress = data => data.HighestLevel, Goal = 2 },
            new Achievement { Id = "middle_management", Name = "Middle Management", Description = "Reach level 10.",
                Progress = data => data.HighestLevel, Goal = 10 },
            new Achievement { Id = "vice_president", Name = "Vice President", Description = "Reach level 20.",
                Progress = data => data.HighestLevel, Goal = 20 },
            new Achievement { Id = "survivor", Name = "Survivor", Description = "Make it back to the ship alive on 25 days.",
                Progress = data => data.DaysSurvived, Goal = 25 },
            new Achievement { Id = "quota_crusher", Name = "Quota Crusher", Description = "Meet 10 quotas.",
                Progress = data => data.QuotasMet, Goal = 10 },
        };

        private static string FilePath =>
            Path.Combine(Application.persistentDataPath, "BrariDex", "career.json");

        internal static void Load()
        {
            try
            {
                // If there is no file, the current Data is kept. If the read or parse throws, the
                // exception is logged and Data also stays as it was.
                if (File.Exists(FilePath)) Data = JsonUtility.FromJson<CareerData>(File.ReadAllText(FilePath)) ?? new CareerData();
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Career: couldn't read {FilePath}: {exception.Message}"); }
            // A parsed file can leave these null, and the rest of this class treats them as
            // non-null.
            if (Data.Done == null) Data.Done = new List<string>();
            if (Data.Deaths == null) Data.Deaths = new List<Tally>();
            if (Data.Moons == null) Data.Moons = new List<MoonFile>();
            if (Data.Photos == null) Data.Photos = new List<PhotoFile>();
            if (Data.BestItem == null) Data.BestItem = "";
            if (Data.BestGrade == null) Data.BestGrade = "";
            // Legacy files predate the seen set: mirror the existing awards so nobody gets back-toasted.
            if (Data.Seen == null || Data.Version < 2)
            {
                // The rebuild also runs when Version is below 2, even if a Seen list was read.
                // Keys take the form "ach:" plus the achievement id, so any other seen keys must
                // not start with that prefix.
                Data.Seen = new List<string>();
                foreach (string id in Data.Done) Data.Seen.Add("ach:" + id);
                Data.Version = 2;
            }
        }

        internal static bool IsSeen(string key) => Data.Seen != null && Data.Seen.Contains(key);

        internal static void MarkSeen(string key)
        {
            if (Data.Seen == null) Data.Seen = new List<string>();
            // The file is written only when the key is new, so repeated calls do not rewrite it.
            if (!Data.Seen.Contains(key)) { Data.Seen.Add(key); Save(); }
        }

        internal static void Save()
        {
            try
            {
                // The folder is missing before the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonUtility.ToJson(Data, true));
            }
            catch (Exception exception) { Plugin.Log.LogWarning($"Career: couldn't save {FilePath}: {exception.Message}"); }
        }

        // Every career change goes through here: edit the counters, check the awards, save.
        internal static void Add(Action<CareerData> change)
        {
            // The change runs first, then the awards are checked, then everything is saved. Any
            // award this change earns is written in the same save.
            change(Data);
            CheckDone();
            Save();
        }

        internal static void SeenLevel(int level)
        {
            // The level only ever rises. A lower or equal value changes nothing and does not save.
            if (level > Data.HighestLevel) Add(data => data.HighestLevel = level);
        }

        internal static bool IsDone(Achievement achievement) => Data.Done.Contains(achievement.Id);

        private static void CheckDone()
        {
            // One change can meet several goals. Raising HighestLevel from 1 to 10 awards First
            // Promotion and Middle Management together, and each one is announced.
            foreach (Achievement achievement in All)
                if (!IsDone(achievement) && achievement.Progress(Data) >= achievement.Goal)
                {
                    // Done is the only guard against a repeat. Once an id is in the list, later
                    // checks skip it, so it is announced at most once.
                    Data.Done.Add(achievement.Id);
                    Plugin.Log.LogInfo($"Career: achievement {achievement.Name}");
                    Announce(achievement);
                }
        }

        // The game's own "Achievement: '...'" global notification when it can be reached, otherwise a tip.
        private static readonly MethodInfo GlobalNotification =
            AccessTools.Method(typeof(HUDManager), "DisplayGlobalNotification", new[] { typeof(string) });

        private static void Announce(Achievement achievement)
        {
            HUDManager hud = HUDManager.Instance;
            // Without a HUD nothing is shown. The id is already in Done, so this award is never
            // announced later.
            if (hud == null) return;
            bool displayed = false;
            if (GlobalNotification != null)
            {
                // Invoke wraps what the target throws, so the inner message is the useful one.
                try { GlobalNotification.Invoke(hud, new object[] { $"Achievement: '{achievement.Name}'" }); displayed = true; }
                catch (Exception exception) { Plugin.Log.LogInfo($"Career: no global notification ({exception.InnerException?.Message ?? exception.Message}), a tip instead"); }
            }
            if (!displayed)
                hud.DisplayTip("ACHIEVEMENT: " + achievement.Name.ToUpperInvariant(), achievement.Description, false, false, "LC_Tip1");
        }
    }
}
