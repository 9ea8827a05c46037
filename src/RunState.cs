/*
 * Plain serializable records for a run: per-player progression with quota and run tallies, the
 * shared log and hall, a snapshot of settings and players, the day report and a general request.
 * The fields are public so Unity's serializer carries them. Lists stand in for maps, so lookups
 * scan them. Only PlayerRecord has behaviour: helpers that read its node levels and perk lists and
 * reset its daily state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrariDex
{
    /// <summary>
    /// Progress on one node for one player, keyed by the node id.
    /// </summary>
    [System.Serializable] internal class NodeLevel { public string Node; public int Levels; public int Spent; }

    /// <summary>
    /// One player's progress and tallies, with the methods reading Nodes, Perks and Temp.
    /// </summary>
    [System.Serializable] internal class PlayerRecord
    {
        /// <summary>
        /// Linear search by id; the first match wins, and null means no entry.
        /// </summary>
        internal NodeLevel Node(string id)
        {
            foreach (NodeLevel n in Nodes) { if (n.Node == id) { return n; } }
            return null;
        }

        /// <summary>
        /// A node with no entry counts as level 0.
        /// </summary>
        internal int LevelOf(string id) { NodeLevel n = Node(id); return n == null ? 0 : n.Levels; }

        /// <summary>
        /// True if the player holds the id by any route: a node level above 0, a permanent perk, or
        /// a temporary grant in Temp.
        /// </summary>
        internal bool Has(string id)
        {
            return LevelOf(id) > 0 || (Perks.Contains(id) || (Temp != null && Temp.Contains(id)));
        }

        /// <summary>
        /// Empties the temporary grants, their source and the list used today; nodes and permanent
        /// perks are kept.
        /// </summary>
        internal void ClearLive() { Temp = new List<string>(); TempFrom = ""; UsedToday = new List<string>(); }

        public string Id;
        public string Name;
        public int Xp;
        public int TotalXp;
        /// <summary>
        /// Starts at level 1, not 0.
        /// </summary>
        public int Level = 1;
        public int Points;
        public string Department = "";
        public List<NodeLevel> Nodes = new List<NodeLevel>();
        public List<DraftCard> Offer = new List<DraftCard>();
        public List<string> Perks = new List<string>();
        public int RevivesUsed;
        public int Rerolls;
        public bool OfferPerks;
        public int Streak;
        public string Badge = "";
        public bool DiedLastDay;
        public int PerkPicks;
        public int ComebackOwed;
        public bool StowawayUsed;
        public bool CommendedToday;
        public int Tenure;
        public int LifelinesUsed;
        public int BestLevel;
        public bool Pip;
        public int SGrades;
        /// <summary>
        /// Temporary grants, counted by Has alongside Perks and cleared by ClearLive together with
        /// TempFrom.
        /// </summary>
        public List<string> Temp = new List<string>();
        public string TempFrom = "";
        public List<string> UsedToday = new List<string>();
        public int Waiting;
        public string LastGrade = "";
        public QuotaStats Quota = new QuotaStats();

        public ulong ClientId;
        public bool Online;
        public bool Ready;
        public int Ping = -1;
        public List<Commend> Commends = new List<Commend>();
        public RunTally Run = new RunTally();
    }

    [System.Serializable] internal class QuotaStats
    {
        public float Scrap;
        public int DaysWorked;
        public int DaysAlive;
        public int Teamwork;
        public int KillXp;
        public int Apparatus;
        public int WriteUps;
        public int SoloDays;
        public int Heals;
        public int Taunts;
        public int Commends;
    }

    [System.Serializable] internal class RunTally
    {
        public int Days;
        public int Scrap;
        public int Deaths;
        public int Kills;
        public int Eotd;
        public string BestGrade = "";
        public int Commends;
    }

    [System.Serializable] internal class Notice
    {
        public string Id;
        public string Name;
        public string Title;
        public int Days;
        public int Quotas;
        public int Level;
        public int Scrap;
        public int Deaths;
        public int Kills;
        public int Eotd;
        public int Commends;
        public int Tenure;
        public int Veteran;
        public bool Counted;
        public bool Test;
        public string BestGrade = "";
        public string ExitGrade = "";
        public List<string> Highlights = new List<string>();
    }
    [System.Serializable] internal class Commend { public string From = ""; public string Name = ""; public string Stamp = ""; }
    [System.Serializable] internal class Eotd { public string Id = ""; public string Name = ""; public int Value; public int Kills; public int Day; }

    [System.Serializable] internal class LogEntry { public int Id; public int Day; public string Kind = ""; public string Who = ""; public string Text = ""; public string Clock = ""; public string Moon = ""; }
    [System.Serializable] internal class LogList { public List<LogEntry> Entries = new List<LogEntry>(); }

    [System.Serializable] internal class DraftCard { public string Kind; public string Id; }

    [System.Serializable] internal class RunState
    {
        /// <summary>
        /// Every new RunState carries version 3.
        /// </summary>
        public int Version = 3;
        public bool Started;
        public List<PlayerRecord> Players = new List<PlayerRecord>();
        /// <summary>
        /// Mode starts at -1 until something sets it.
        /// </summary>
        public int Mode = -1;

        public Eotd Eotd = new Eotd();
        public List<LogEntry> Log = new List<LogEntry>();
        public List<Eotd> Hall = new List<Eotd>();
        public List<string> Worked = new List<string>();
    }

    [System.Serializable] internal class Snapshot
    {
        public bool ReadyCheck;
        public bool InOrbit;
        public bool Draft;
        public bool Started;
        public bool RandomDepartments;
        public int Ceiling;
        public int SlotLimit;
        public int ReelPerPlayer;

        public List<PlayerRecord> Players = new List<PlayerRecord>();
        /// <summary>
        /// Speed defaults to 100 and BonusXp to on; ClipAudioQuality starts at -1.
        /// </summary>
        public int Speed = 100;
        public Eotd Eotd = new Eotd();
        public List<Eotd> Hall = new List<Eotd>();
        public List<string> Worked = new List<string>();
        public bool BonusXp = true;
        public int ClipAudioQuality = -1;
    }

    [System.Serializable] internal class XpLine { public string Id; public string Label; public int Xp; public bool Bonus; }
    [System.Serializable] internal class Promotion { public string Id; public string Name; public string Title; public int Level; }
    /// <summary>
    /// One day's report, grouping its lines, promotions, reviews, facts, events and notices as
    /// lists of any length; Review and DayFacts each carry an Id.
    /// </summary>
    [System.Serializable] internal class DayReport
    {
        public string Title;
        public List<XpLine> Lines = new List<XpLine>();
        public List<Promotion> Promotions = new List<Promotion>();
        public List<Review> Reviews = new List<Review>();
        public List<DayFacts> Facts = new List<DayFacts>();
        public List<DayEvent> Events = new List<DayEvent>();
        public List<Notice> Notices = new List<Notice>();
    }

    [System.Serializable] internal class Review
    {
        public string Id;
        public string Grade = "";
        public int Score;
        public int Scrap;
        public int Survival;
        public int Teamwork;
        public int Hazard;
        public List<int> Feedback = new List<int>();
        public int WriteUps;
    }

    [System.Serializable] internal class DayFacts
    {
        public string Id;
        public int Haul;
        public string BestItem = "";
        public int BestValue;
        public int Kills;
        public string Cause = "";
        public int NightValue;
        public bool Died;
    }

    [System.Serializable] internal class DayEvent { public string Id; public string Kind = ""; public string Text = ""; public int Value; }

    /// <summary>
    /// A general request record: Target starts at -1, and the other fields keep their defaults
    /// unless a request fills them.
    /// </summary>
    [System.Serializable] internal class Ask
    {
        public string Kind;
        public string Node;
        public string Department;
        public int Target = -1;
        public List<long> Ids = new List<long>();
        public Vector3 Point;
        public float X;
        public float Y;
        public bool Flag;
        public long Id;
    }
}
