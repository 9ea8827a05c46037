using HarmonyLib;
using MoreShipUpgrades.API;
using MoreShipUpgrades.Misc.Upgrades;
using MoreShipUpgrades.Misc.Util;
using MoreShipUpgrades.UI.TerminalNodes;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// Leveling a bought upgrade up or down through MoreShipUpgrades' own API, so the terminal
/// and the upgrades mod stay in step with the tree.
/// </summary>
internal static class Lgu
{
    internal const string Guid = "com.malco.lethalcompany.moreshipupgrades";

    /// <summary>The upgrade with this name, from the terminal's name or MoreShipUpgrades' original one.</summary>
    internal static CustomTerminalNode Find(string name)
    {
        try
        {
            // The first node matching either name wins, ignoring case.
            foreach (var n in UpgradeApi.GetUpgradeNodes())
            {
                if (string.Equals(n.OriginalName, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) return n;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Lgu: couldn't list Lategame Upgrades' upgrades: " + e.Message); }
        // Null both when no upgrade matches and when listing failed.
        return null;
    }

    /// <summary>LGU buys an upgrade once and then lists its levels one after another, so an upgrade has
    /// one more level than MaxUpgrade counts.</summary>
    internal static int MaxLevels(CustomTerminalNode node) => 1 + Math.Max(0, node.MaxUpgrade);

    /// <summary>
    /// The levels of an LGU upgrade (its full description keeps every level, one "LVL n - ..." line
    /// each) and what the upgrade is about in general. Tags go and a level's cost prefix ("300 - ")
    /// is dropped, since a Tree level's cost is its own.
    /// </summary>
    internal static List<string> LevelEffects(CustomTerminalNode node, out string about)
    {
        var effects = new List<string>();
        var general = new List<string>();
        foreach (var raw in (node?.Description ?? "").Split('\n'))
        {
            // Rich-text tags such as <color=...> are stripped before matching.
            string line = Regex.Replace(raw, "<[^>]+>", "").Trim();
            if (line.Length == 0) continue;
            // "LVL 2 - 300 - +20% speed" gives "300 - +20% speed" here, and "+20% speed" once the
            // cost is cut.
            var m = Regex.Match(line, @"^(?:LVL|Lvl|LV|Level)\s*\d+\s*[-:]\s*(.*)$");
            // A line that isn't a level line either fills a level left empty just above or joins
            // the general description.
            if (!m.Success)
            {
                // A level line with nothing after its number takes the line below it
                if (effects.Count > 0 && effects[effects.Count - 1].Length == 0) effects[effects.Count - 1] = line;
                else general.Add(line);
                continue;
            }
            string effect = m.Groups[1].Value;
            var cost = Regex.Match(effect, @"^[^\s]*\d[\d,.]*\s*\w{0,3}\s*[-:]\s*(.*)$"); // "300 - ", "-20% - "
            if (cost.Success) effect = cost.Groups[1].Value;
            effects.Add(effect.Trim());
        }
        // General lines are joined with spaces, so the description's line breaks are lost in
        // about.
        about = string.Join(" ", general);
        return effects;
    }

    /// <summary>What the next level costs (the first level's price is the unlock price).</summary>
    internal static int Price(CustomTerminalNode node, int owned) =>
        owned <= 0 ? node.UnlockPrice :
        node.Prices != null && owned - 1 < node.Prices.Length ? node.Prices[owned - 1] : node.UnlockPrice;

    /// <summary>
    /// The Tree's steps for buying the next level: one, two from a price of 400, three from 700.
    /// </summary>
    internal static int Cost(CustomTerminalNode node, int owned)
    {
        // owned 0 prices at the unlock price and owned 2 at Prices[1]; past the end of Prices it
        // is the unlock price again. A price of 399 costs 1 step, 400 to 699 cost 2, and 700 or
        // more cost 3.
        int price = Price(node, owned);
        return price >= 400 ? (price >= 700 ? 3 : 2) : 1;
    }

    /// <summary>The level MoreShipUpgrades would show for the upgrade: 0 unbought, then one more each.</summary>
    internal static int OwnLevel(CustomTerminalNode node) => node.Unlocked ? 1 + node.CurrentUpgrade : 0;

    /// <summary>
    /// Moves an LGU upgrade by levels (positive buys them up, negative takes them down), through its
    /// own triggers.
    /// </summary>
    internal static void Apply(string upgrade, int levels)
    {
        var node = Find(upgrade);
        if (node == null)
        {
            // +0;-0 always prints the sign, for example +2 or -1.
            Plugin.Log.LogWarning($"Lgu: no upgrade named {upgrade}, so {levels:+0;-0} levels weren't applied");
            return;
        }
        try
        {
            if (node.SharedUpgrade)
            {
                // A shared upgrade belongs to the whole lobby, so buying it would buy it for everyone.
                node.SharedUpgrade = false;
                Plugin.Log.LogInfo($"Lgu: {upgrade} is set to be shared in LGU's config; the tree keeps it personal");
            }
            // Only one of the two loops runs, chosen by the sign of levels. Each stops at its end,
            // so levels past the maximum or below 0 are dropped.
            for (int i = 0; i < levels; i++)
            {
                if (OwnLevel(node) >= MaxLevels(node)) break;
                UpgradeApi.TriggerUpgradeRankup(node);
            }
            for (int i = 0; i < -levels; i++)
            {
                if (OwnLevel(node) <= 0) break;
                UpgradeApi.TriggerUpgradeDowngrade(node);
            }
            Plugin.Log.LogInfo($"Lgu: {upgrade} {levels:+0;-0}, now level {OwnLevel(node)} of {MaxLevels(node)}");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Lgu: changing " + upgrade + " failed: " + e.Message); }
    }

    /// <summary>
    /// Upgrades no longer in the Tree. Levels of them that are still owned are taken back off, once each.
    /// </summary>
    private static readonly string[] Retired = { "Locksmith" };
    /// <summary>
    /// Kept in memory only, until ResetRetired clears it.
    /// </summary>
    private static readonly HashSet<string> TakenBack = new();

    internal static void TakeBackRetired()
    {
        foreach (var name in Retired)
        {
            // A retired name that is back in the Tree is left alone.
            if (TakenBack.Contains(name) || Tree.IsTreeUpgrade(name)) continue;
            int bought = Find(name) is { } found ? OwnLevel(found) : 0;
            if (bought <= 0) continue;
            // Marked before Apply, so a take-back that fails or stops early isn't retried until
            // ResetRetired.
            TakenBack.Add(name);
            Plugin.Log.LogInfo($"Lgu: {name} is out of the tree, so its {bought} level(s) go back");
            Apply(name, -bought);
        }
    }

    /// <summary>Forgets which retired upgrades were already taken back.</summary>
    internal static void ResetRetired() => TakenBack.Clear();

    /// <summary>A Tree level is bought in the Tree, so it doesn't also pop a notification every time.</summary>
    [HarmonyPatch(typeof(BaseUpgrade), "ShowUpgradeNotification")]
    [HarmonyPrefix]
    private static bool QuietTreeUpgrades(BaseUpgrade __instance)
    {
        // Returning false skips the notification for Tree upgrades.
        try { return !Tree.IsTreeUpgrade(UpgradeName(__instance)); }
        catch (Exception) { return true; } // not a MoreShipUpgrades upgrade: leave it to its own mod
    }
    /// <summary>
    /// Reads BaseUpgrade's upgradeName field by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseUpgrade, string> UpgradeName =
        AccessTools.FieldRefAccess<BaseUpgrade, string>("upgradeName");

    /// <summary>
    /// Lategame Upgrades' store lists nothing to buy: the list it gets is cleared afterwards.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeApi), "GetPurchaseableUpgradeNodes")]
    [HarmonyPostfix]
    private static void CloseStore(List<CustomTerminalNode> __result) => __result?.Clear();
}
