/*
 * Connects the skill tree to Lategame Upgrades through its UpgradeApi. Find looks up an upgrade
 * node by name. LevelEffects and Shorten turn its description into one short line per level for
 * the grid. Price and Cost turn its price into a cell cost, and OwnLevel and MaxLevels count
 * levels on one scale, which Apply uses to rank the upgrade up or down within its bounds. Harmony
 * patches mute the purchase notification for tree upgrades and empty the store list. Retired
 * upgrades still owned are taken back once per player, until ResetRetired clears that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using MoreShipUpgrades.API;
using MoreShipUpgrades.Misc.Upgrades;
using MoreShipUpgrades.UI.TerminalNodes;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// The bridge to Lategame Upgrades. Each cell taken in the skill tree gives LGU's named upgrade a
/// level through its own API, so everything an upgrade does keeps working exactly as LGU built it.
/// </summary>
internal static class Lgu
{
    internal const string Guid = "com.malco.lethalcompany.moreshipupgrades";

    /// <summary>LGU's upgrade by its terminal or display name, or null if none is installed.</summary>
    internal static CustomTerminalNode? Find(string name)
    {
        // Checks each node's original name and current name without regard to case, and returns
        // the first match; an exception from the API is logged and treated as not found.
        try
        {
            foreach (var u in UpgradeApi.GetUpgradeNodes())
            {
                if (string.Equals(u.OriginalName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase))
                    return u;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Lgu: couldn't list Lategame Upgrades' upgrades: " + e.Message);
        }
        return null;
    }

    /// <summary>How many upgrades the tree puts in each cell: what the upgrade has left to grow, plus 1.</summary>
    internal static int MaxLevels(CustomTerminalNode node) => 1 + Math.Max(0, node.MaxUpgrade);

    /// <summary>
    /// The levels an upgrade named so has past its first: 0 for a one-time upgrade, and 0 too when
    /// no name is given or LGU has no such upgrade.
    /// </summary>
    internal static int Levels(string upgrade)
    {
        var node = string.IsNullOrEmpty(upgrade) ? null : Find(upgrade);
        return node != null ? Math.Max(0, node.MaxUpgrade) : 0;
    }

    /// <summary>
    /// What each level of the upgrade does, one line per level, level 1 first, read off its own
    /// description: LGU writes it one level per line as "LVL 1 - You can run 1 units faster." (or
    /// bullet points under a level ending in ":"). Lines that aren't a level collect into about.
    /// </summary>
    internal static List<string> LevelEffects(CustomTerminalNode? node, out string about)
    {
        // effects and trailing stay index-aligned: every level line adds one entry to each.
        var effects = new List<string>();
        var trailing = new List<List<string>>();  // bullets under a level's own title, placed against it
        var notes = new List<string>();
        bool inBullets = false;
        foreach (string line in (node?.Description ?? "").Split('\n'))
        {
            // Rich-text tags are removed before matching, so "<b>LVL 1 - x</b>" reads as "LVL 1 -
            // x".
            string t = Regex.Replace(line, "<[^>]+>", "").Trim();
            if (t.Length == 0) continue;
            // Example: "LVL 1 - You can run 1 units faster." captures "You can run 1 units
            // faster.".
            var m = Regex.Match(t, @"^(?:LVL|Lvl|LV|Level)\s*\d+\s*[-:]\s*(.*)$");
            if (m.Success)
            {
                string effect = m.Groups[1].Value;
                // An effect that starts with a number of its own and a dash or colon keeps only
                // what follows it.
                var header = Regex.Match(effect, @"^[^\s]*\d[\d,.]*\s*\w{0,3}\s*[-:]\s*(.*)$");
                // Example: "$250 - Jump 1 units higher" becomes "Jump 1 units higher".
                if (header.Success) effect = header.Groups[1].Value;
                effect = effect.Trim();
                // A level ending in ":" opens a bullet list; any other level line closes one.
                inBullets = effect.EndsWith(":");
                effects.Add(effect);
                trailing.Add(new List<string>());
            }
            else if (inBullets && t.StartsWith("-"))
            {
                // A level's own bullets stand where the level does, without their parentheses.
                trailing[^1].Add(Regex.Replace(t.TrimStart('-', ' '), @"\s*\([^)]*\)", ""));
            }
            else if (effects.Count > 0 && effects[^1].Length == 0)
            {
                // The text of a level whose title line was empty.
                effects[^1] = t;
            }
            else
            {
                // Any other line ends a bullet list and is kept as general text.
                inBullets = false;
                notes.Add(t);
            }
        }
        for (int i = 0; i < effects.Count; i++)
        {
            // Bullets replace their level's title text, joined with "; ", before the result is
            // shortened.
            if (trailing[i].Count > 0) effects[i] = string.Join("; ", trailing[i]);
            effects[i] = Shorten(effects[i]);
        }
        // A leading price is stripped from the general text, with an optional short label before
        // it; for example "Jumper - $200 - Lets you jump." becomes "Lets you jump.".
        about = Regex.Replace(string.Join(" ", notes), @"^(?:[^$]{0,40}-\s*)?\$\d[\d,.]*\s*-?\s*", "");
        return effects;
    }

    /// <summary>
    /// Case-insensitive and culture-invariant, so capitalisation differences in the descriptions
    /// still match.
    /// </summary>
    private static Regex Rule(string pattern) => new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// LGU words its levels to read on a terminal page; a grid cell wants the shortest true thing
    /// it can say. Anything not listed here stands exactly as LGU wrote it.
    /// </summary>
    private static readonly (Regex Pattern, string Text)[] Shorter =
    {
        (Rule(@"^You can run (\d+(?:\.\d+)?) units? faster\.?$"),
            "+{1} run speed"),
        (Rule(@"^Stamina Time is (\d+(?:\.\d+)?) units? longer\.?$"),
            "+{1} sprint time"),
        (Rule(@"^Increases max health by (\d+(?:\.\d+)?)\.?$"),
            "+{1} max health"),
        (Rule(@"^Carry weight becomes (\d+(?:\.\d+)?%) of original\.?$"),
            "What you carry weighs {1} of its weight"),
        (Rule(@"^Jump (\d+(?:\.\d+)?) units? higher\.?$"),
            "Jump {1} higher"),
        (Rule(@"^Reduces fall damage by (\d+(?:\.\d+)?%)\.?$"),
            "{1} less fall damage"),
        (Rule(@"^Increases the speed of climbing ladders by (\d+(?:\.\d+)?) units?\.?$"),
            "+{1} ladder speed"),
        (Rule(@"^Reduces the movement speed change when going through slopes by (\d+(?:\.\d+)?%)\.?$"),
            "Slopes slow you {1} less"),
        (Rule(@"^Decreases the rate of battery used on the items by (\d+(?:\.\d+)?%)\.?$"),
            "Batteries drain {1} slower"),
        (Rule(@"^Increases the player's traction to the ground by (\d+(?:\.\d+)?%)\.?$"),
            "+{1} grip on the ground"),
        (Rule(@"^Reduces the movement speed loss while crouching by (\d+(?:\.\d+)?%)\.?$"),
            "Crouching slows you {1} less"),
        (Rule(@"^Reduces oxygen consumption rate by (\d+(?:\.\d+)?%)\.?$"),
            "Use {1} less oxygen"),
        (Rule(@"^Reduces the movement debuff when walking on water surfaces by (\d+(?:\.\d+)?%)\.?$"),
            "Water slows you {1} less"),
        (Rule(@"^The maximum distance to spot a ""?Clay Surgeon""? entity is increased by (\d+(?:\.\d+)?) additional units?\.?$"),
            "Spot the Clay Surgeon {1} farther"),
        (Rule(@"^General scan distance increased by (\d+(?:\.\d+)?) units?\. Ship and Entrance scan distance increased by (\d+(?:\.\d+)?) units?\.?$"),
            "Scan reach +{1}; the ship and entrances +{2}"),
        (Rule(@"^Unlocks the .*scan command\.?$"),
            "Terminal scans for hives, scrap, doors, monsters and players"),
        (Rule(@"^Scanner can scan scrap through the walls\.?$"),
            "Scan scrap through walls"),
        (Rule(@"^Increases the two handed carry capacity of the player by (\d+(?:\.\d+)?)\.?$"),
            "Two-handed items: +{1}"),
        (Rule(@"^Increases the player's interaction range by (\d+(?:\.\d+)?) units?\.?$"),
            "+{1} reach"),
        (Rule(@"^Increases interaction speed of the player by (\d+(?:\.\d+)?%)\.?$"),
            "Interact {1} faster"),
        (Rule(@"^Increases the buff effect by (\d+(?:\.\d+)?%); Decreases the debuff effect by (\d+(?:\.\d+)?%)\.?$"),
            "{1} stronger boost, {2} weaker side effects"),
        (Rule(@"^Increase damage done with shovels by (\d+(?:\.\d+)?)\.?$"),
            "+{1} shovel damage"),
        (Rule(@"^Damage dealt by the shotgun is increased by (\d+(?:\.\d+)?)\.?$"),
            "+{1} shotgun damage"),
        (Rule(@"^Shotgun's range and its effective damage ranges are increased by (\d+(?:\.\d+)?%)\.?$"),
            "+{1} shotgun range"),
        (Rule(@"^The reload speed of weaponry is increased by (\d+(?:\.\d+)?%)\.?$"),
            "Reload {1} faster"),
        (Rule(@"^Circuit bees do (\d+(?:\.\d+)?%) of their base damage\.?$"),
            "Bees do {1} of their damage"),
        (Rule(@"^Increases the player's health regeneration cap by (\d+(?:\.\d+)?%)\.?$"),
            "Heal back {1} higher"),
        (Rule(@"^Increases the amount of health regenerated by (\d+(?:\.\d+)?)\.?$"),
            "+{1} health per heal-back"),
        (Rule(@"^Effectiveness of the Weed Killer item in eradicating plants is increased by (\d+(?:\.\d+)?%)\.?$"),
            "Weed killer works {1} better"),
        (Rule(@"^Increases zap gun's range by (\d+(?:\.\d+)?%); Stun time increased by (\d+(?:\.\d+)?) seconds?; Decreases the minigame's difficulty by (\d+(?:\.\d+)?%); Decreases the zap gun's cooldown by (\d+(?:\.\d+)?%)\.?$"),
            "+{1} range, +{2} s stun, {3} easier, {4} shorter cooldown"),
        (Rule(@"^The acceleration of the jetpack during flight is increased by (\d+(?:\.\d+)?%)\.?$"),
            "Jetpack speeds up {1} faster"),
        (Rule(@"^The maximum speed of the jetpack during flight is increased by (\d+(?:\.\d+)?%)\.?$"),
            "Jetpack flies {1} faster"),
        (Rule(@"^Drain time: (\d+(?:\.\d+)?) seconds? // Regen time: (\d+(?:\.\d+)?) seconds?\.?$"),
            "Lasts {1} s, recharges in {2} s"),
    };

    /// <summary>
    /// The first pattern that matches the trimmed line wins, and each {n} becomes capture group n;
    /// for example "You can run 1.5 units faster." becomes "+1.5 run speed". Null, empty and
    /// unmatched lines come back unchanged.
    /// </summary>
    internal static string Shorten(string line)
    {
        if (string.IsNullOrEmpty(line)) return line;
        foreach (var (pattern, text) in Shorter)
        {
            var m = pattern.Match(line.Trim());
            if (!m.Success) continue;
            string result = text;
            for (int i = 1; i < m.Groups.Count; i++) result = result.Replace("{" + i + "}", m.Groups[i].Value);
            return result;
        }
        return line;
    }

    /// <summary>The price LGU asks right now: its base for a level not yet bought, its own level prices after.</summary>
    internal static int Price(CustomTerminalNode node, int owned)
    {
        // owned counts levels already held: at 0 the base price applies; at 2, Prices[1] applies;
        // past the end of the array, or with no array, it falls back to the base price.
        if (owned <= 0) return node.UnlockPrice;
        var prices = node.Prices;
        return prices != null && owned - 1 < prices.Length ? prices[owned - 1] : node.UnlockPrice;
    }

    /// <summary>What a cell costs the player's purse to take: 1, 2 or 3, from what LGU is charging for it.</summary>
    internal static int Cost(CustomTerminalNode node, int owned)
    {
        int price = Price(node, owned);
        // Example: 399 costs 1, 400 to 699 cost 2, and 700 or more costs 3.
        return price >= 700 ? 3 : price >= 400 ? 2 : 1;
    }

    /// <summary>How many upgrades the player already has of it, for the tree's own reckoning.</summary>
    internal static int OwnLevel(CustomTerminalNode node)
    {
        // Counts the first unlock as a level, on the same scale as MaxLevels: with MaxUpgrade 3
        // the cap is 4, and an unlocked node at CurrentUpgrade 3 reads 4, which is full.
        return node.Unlocked ? 1 + node.CurrentUpgrade : 0;
    }

    /// <summary>Gives (or removes, when negative) levels of a named LGU upgrade through its own API.</summary>
    internal static void Apply(string upgrade, int levels)
    {
        var node = Find(upgrade);
        if (node == null)
        {
            Plugin.Log.LogWarning($"Lgu: no upgrade named {upgrade}, so {levels:+0;-0} levels weren't applied");
            return;
        }
        try
        {
            // The shared flag is cleared before any rank change.
            if (node.SharedUpgrade)
            {
                // LGU's own config could set an upgrade to shared; the tree keeps it personal even so.
                node.SharedUpgrade = false;
                Plugin.Log.LogInfo($"Lgu: {upgrade} is set to be shared in LGU's config; the tree keeps it personal");
            }
            // Both the cap and the floor are rechecked on every step: asking for +3 with 3 of 4
            // owned ranks up only once, and a negative count stops at 0.
            for (int i = 0; i < levels && OwnLevel(node) < MaxLevels(node); i++) UpgradeApi.TriggerUpgradeRankup(node);
            for (int i = 0; i < -levels && OwnLevel(node) > 0; i++) UpgradeApi.TriggerUpgradeDowngrade(node);
            Plugin.Log.LogInfo($"Lgu: {upgrade} {levels:+0;-0}, now level {OwnLevel(node)} of {MaxLevels(node)}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Lgu: changing {upgrade} failed: {e.Message}");
        }
    }

    /// <summary>
    /// Upgrades the tree no longer has a cell for, but which a player may own from back when it
    /// did. They're taken back once, when the tree first finds one still owned.
    /// </summary>
    private static readonly string[] Retired = { "Locksmith", "NV Headset Batteries" };
    /// <summary>
    /// Names already taken back; one is added only after it was found owned, so an unowned name is
    /// checked again on the next call.
    /// </summary>
    private static readonly HashSet<string> TakenBack = new HashSet<string>();

    internal static void TakeBackRetired()
    {
        foreach (string name in Retired)
        {
            // A name the tree currently has a cell for is left alone.
            if (TakenBack.Contains(name) || Tree.IsTreeUpgrade(name)) continue;
            var node = Find(name);
            int owned = node != null ? OwnLevel(node) : 0;
            if (owned <= 0) continue;
            TakenBack.Add(name);
            Plugin.Log.LogInfo($"Lgu: {name} is out of the tree, so its {owned} level(s) go back");
            Apply(name, -owned);
        }
    }

    /// <summary>A fresh player hasn't taken anything back before.</summary>
    internal static void ResetRetired() => TakenBack.Clear();

    /// <summary>
    /// Reads BaseUpgrade's non-public upgradeName field so the prefix can ask the tree about it.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseUpgrade, string> UpgradeName =
        AccessTools.FieldRefAccess<BaseUpgrade, string>("upgradeName");

    /// <summary>
    /// An upgrade the tree gives isn't a shop purchase, so LGU's notification is skipped for it;
    /// any other upgrade still shows its own.
    /// </summary>
    [HarmonyPatch(typeof(BaseUpgrade), "ShowUpgradeNotification")]
    [HarmonyPrefix]
    private static bool QuietTreeUpgrades(BaseUpgrade __instance)
    {
        // Returning false skips the original notification; if the lookup throws, the notification
        // still shows.
        try { return !Tree.IsTreeUpgrade(UpgradeName(__instance)); }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Upgrades come from the tree, so LGU's list of upgrades for sale is always empty.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeApi), "GetPurchaseableUpgradeNodes")]
    [HarmonyPostfix]
    private static void CloseStore(List<CustomTerminalNode>? __result)
    {
        // The returned list is emptied in place, and a null result is left as it is.
        __result?.Clear();
    }
}
