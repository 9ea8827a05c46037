using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// One node's level in a player's record; PlayerRecord.Node finds it by Node.
/// </summary>
[Serializable]
internal class NodeLevel
{
    public string Node;
    public int Levels;
    public int Spent;
}

/// <summary>One player's saved standing in the run.</summary>
[Serializable]
internal class PlayerRecord
{
    public string Id;
    public string Name;
    public string Department = "";
    public int Level = 1;
    public int Xp;
    public int TotalXp;
    public int Points;
    /// <summary>
    /// Searched in order; with two entries for one id, only the first counts.
    /// </summary>
    public List<NodeLevel> Nodes = new List<NodeLevel>();
    public List<DraftCard> Offer = new List<DraftCard>();
    public List<string> Perks = new List<string>();
    public int RevivesUsed;
    public int LifelinesUsed;
    public int Waiting;
    public int Rerolls;
    public int Streak;
    public bool DiedLastDay;
    public int PerkPicks;
    public int ComebackOwed;
    public bool StowawayUsed;
    public bool CommendedToday;
    public int Tenure;
    public int BestLevel;
    public bool Pip;
    public int SGrades;
    public string Badge = "";
    public string LastGrade = "";
    /// <summary>
    /// Nested records and lists start non-null on a new record.
    /// </summary>
    public QuotaStats Quota = new QuotaStats();
    public List<Commend> Commends = new List<Commend>();
    public RunTally Run = new RunTally();
    public ulong ClientId;
    public bool Online;
    public bool Ready;
    public int Ping = -1;
    /// <summary>
    /// Temp, TempFrom and UsedToday are what ClearLive resets; the rest lasts past the day.
    /// </summary>
    public List<string> Temp = new List<string>();
    public string TempFrom = "";
    public List<string> UsedToday = new List<string>();

    internal NodeLevel Node(string id)
    {
        foreach (NodeLevel node in Nodes) { if (node.Node == id) { return node; } }
        return null;
    }

    /// <summary>
    /// 0 for a node the player has no entry for.
    /// </summary>
    internal int LevelOf(string id) => Node(id)?.Levels ?? 0;

    /// <summary>
    /// Temp is null-checked but Perks is not, so Perks must never be null here.
    /// </summary>
    internal bool Has(string id) => LevelOf(id) > 0 || Perks.Contains(id) || (Temp != null && Temp.Contains(id));

    /// <summary>Drop what only lasts the day.</summary>
    internal void ClearLive()
    {
        // New lists rather than Clear(): a list handed out earlier keeps the old day's entries.
        Temp = new List<string>();
        TempFrom = "";
        UsedToday = new List<string>();
    }
}

[Serializable]
internal class QuotaStats
{
    public float Scrap;
    public int DaysWorked;
    public int DaysAlive;
    public int Teamwork;
    public int KillXp;
    public int Apparatus;
    public int WriteUps;
    public int Heals;
    public int Taunts;
    public int Commends;
}

[Serializable]
internal class RunTally
{
    public int Days;
    public int Scrap;
    public int Deaths;
    public int Kills;
    public int Eotd;
    public int Commends;
    public string BestGrade = "";
}

[Serializable]
internal class Notice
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

[Serializable]
internal class Commend
{
    public string From = "";
    public string Name = "";
    public string Stamp = "";
}

[Serializable]
internal class Eotd
{
    public int Value;
    public int Kills;
    public int Day;
    public string Id = "";
    public string Name = "";
}

[Serializable]
internal class LogEntry
{
    public int Id;
    public int Day;
    public string Kind = "";
    public string Who = "";
    public string Text = "";
    public string Clock = "";
    public string Moon = "";
}

[Serializable]
internal class LogList
{
    public List<LogEntry> Entries = new List<LogEntry>();
}

[Serializable]
internal class DraftCard
{
    public string Kind;
    public string Id;
}

[Serializable]
internal class RunState
{
    public int Version = 2;
    public bool Started;
    /// <summary>
    /// Same PlayerRecord type Snapshot carries in its own Players list.
    /// </summary>
    public List<PlayerRecord> Players = new List<PlayerRecord>();
    public int Mode = -1;
    public Eotd Eotd = new Eotd();
    public List<LogEntry> Log = new List<LogEntry>();
    public List<Eotd> Hall = new List<Eotd>();
    public List<string> Worked = new List<string>();
}

[Serializable]
internal class Snapshot
{
    public bool ReadyCheck;
    public bool InOrbit;
    public bool Draft;
    public bool Started;
    public int Ceiling;
    public int SlotLimit;
    public List<PlayerRecord> Players = new List<PlayerRecord>();
    public int Speed = 100;
    public Eotd Eotd = new Eotd();
    public List<Eotd> Hall = new List<Eotd>();
    public List<string> Worked = new List<string>();
    public bool BonusXp = true;
}

[Serializable]
internal class XpLine
{
    public string Id;
    public string Label;
    public int Xp;
    public bool Bonus;
}

[Serializable]
internal class Promotion
{
    public string Id;
    public string Name;
    public string Title;
    public int Level;
}

[Serializable]
internal class DayReport
{
    public string Title;
    public List<XpLine> Lines = new List<XpLine>();
    public List<Promotion> Promotions = new List<Promotion>();
    public List<Review> Reviews = new List<Review>();
    public List<DayFacts> Facts = new List<DayFacts>();
    public List<DayEvent> Events = new List<DayEvent>();
    public List<Notice> Notices = new List<Notice>();
}

[Serializable]
internal class Review
{
    public string Id;
    public int Score;
    public int Scrap;
    public int Survival;
    public int Teamwork;
    public int Hazard;
    public int WriteUps;
    public string Grade = "";
    public List<int> Feedback = new List<int>();
}

[Serializable]
internal class DayFacts
{
    public string Id;
    public int Haul;
    public int BestValue;
    public int Kills;
    public int NightValue;
    public bool Died;
    public string BestItem = "";
    public string Cause = "";
}

[Serializable]
internal class DayEvent
{
    public string Id;
    public int Value;
    public string Kind = "";
    public string Text = "";
}

[Serializable]
internal class Ask
{
    public string Kind;
    public string Node;
    public string Department;
    public bool Flag;
    public long Id;
    public Vector3 Point;
    public float X;
    public float Y;
    public int Target = -1;
    public List<long> Ids = new List<long>();
}

[Serializable]
internal class Skill
{
    public string Kind;
    public int Target;
    public int By;
    public float X;
    public float Y;
    public float Z;
    public long Id;
    public string Text;
    public Vector3 A;
    public List<Vector3> Path = new List<Vector3>();
    public List<long> Ids = new List<long>();
}

[Serializable]
internal class Reply
{
    public string Kind;
    public string Reason;
    public bool Ok;
}

[Serializable]
internal class Note
{
    public string Label;
    public int Xp;
}

[Serializable]
internal class Grip
{
    public int Player;
    public Vector3 PlayerPosition;
    public Vector3 ItemsPosition;
    public Vector3 ItemsRotation;
    public Vector3 CameraPosition;
    public Vector3 CameraRotation;
    public bool InShip;
    public bool InElevator;
    public List<long> Drop = new List<long>();
}

[Serializable]
internal class Grant
{
    public string Upgrade;
    public int Levels;
}

[Serializable]
internal class GrantList
{
    public List<Grant> Grants = new List<Grant>();
}
