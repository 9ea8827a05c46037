using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrariDex;

public static class RpgApi
{
    private static readonly List<Func<float>> XpFactors = [];
    private static readonly List<Func<bool>> BusyGates = [];
    private static readonly List<Func<float>> ScanFactors = [];

    // A gate other code can add: while any gate returns true, Busy() reports
    // busy. A gate that throws is removed.
    public static void AddBusyGate(Func<bool> gate)
    {
        if (gate != null)
        {
            BusyGates.Add(gate);
        }
    }

    // A multiplier on how many scans a section needs. Factors multiply, and
    // a negative one counts as zero.
    public static void AddScanFactor(Func<float> factor)
    {
        if (factor != null)
        {
            ScanFactors.Add(factor);
        }
    }

    // Puts a line on the ship's log. Only the host writes it.
    public static void Log(string text)
    {
        if (!string.IsNullOrEmpty(text) && Host.IsHost)
        {
            Host.AddLog("note", null, text);
        }
    }

    public static int GiveXp(int xp, string label)
    {
        if (xp <= 0 || string.IsNullOrEmpty(label) || !Host.IsHost)
        {
            return 0;
        }
        // This returns Host.GiveAll's result. Off the host, or with no XP or label, nothing is
        // given and 0 is returned.
        return Host.GiveAll(xp, 0, label);
    }

    // Skill points for the crew, without any XP.
    public static int GivePoints(int points, string label)
    {
        if (points <= 0 || string.IsNullOrEmpty(label) || !Host.IsHost)
        {
            return 0;
        }
        return Host.GiveAll(0, points, label);
    }

    public static void AddXpFactor(Func<float> factor)
    {
        if (factor != null)
        {
            XpFactors.Add(factor);
        }
    }

    internal static bool Busy()
    {
        // The loop walks backward so RemoveAt doesn't skip the next entry. It returns on the first
        // true, so later-added gates are asked first and earlier ones may never run.
        for (var i = BusyGates.Count - 1; i >= 0; i--)
        {
            try
            {
                if (BusyGates[i]())
                {
                    return true;
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("A busy gate from another mod threw, so it was removed: " + error.Message);
                BusyGates.RemoveAt(i);
            }
        }
        return false;
    }

    internal static float ScanFactor()
    {
        var f = 1f;
        for (var i = ScanFactors.Count - 1; i >= 0; i--)
        {
            try
            {
                // For example, factors 1.5 and 0.5 give 0.75. One zero or negative factor makes
                // the whole product zero.
                f *= Mathf.Max(0f, ScanFactors[i]());
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("A scan factor from another mod threw, so it was removed: " + error.Message);
                ScanFactors.RemoveAt(i);
            }
        }
        return f;
    }

    internal static float XpFactor()
    {
        var factor = 1f;
        for (var i = XpFactors.Count - 1; i >= 0; i--)
        {
            try
            {
                // The result is the product of all factors, each at least zero, and it stays 1
                // when none are added.
                factor *= Mathf.Max(0f, XpFactors[i]());
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("An XP factor from another mod threw, so it was removed: " + error.Message);
                XpFactors.RemoveAt(i);
            }
        }
        return factor;
    }
}
