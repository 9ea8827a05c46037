/*
 * Keeps the five perk tiers as parallel arrays, indexed by a perk's Rarity, and gives the colour
 * and label a perk's card is drawn with; cursed perks override their tier.
 */
using UnityEngine;

namespace BrariDex;

/// <summary>The tiers a perk can be: its name, its colour, and how often it turns up.</summary>
internal static class Rarity
{
    internal static readonly string[] Names = { "COMMON", "UNCOMMON", "RARE", "EPIC", "LEGENDARY" };
    internal static readonly Color[] Colors =
    {
        new(0.78f, 0.80f, 0.84f),
        new(0.42f, 0.86f, 0.46f),
        new(0.30f, 0.60f, 1.00f),
        new(0.72f, 0.38f, 1.00f),
        new(1.00f, 0.76f, 0.18f),
    };
    /// <summary>
    /// Tier weights, in index order; they add up to 100.
    /// </summary>
    internal static readonly int[] Odds = { 45, 30, 15, 8, 2 };

    internal const int Common = 0, Uncommon = 1, Rare = 2, Epic = 3, Legendary = 4;

    /// <summary>The colour a perk or its card is drawn in.</summary>
    internal static Color Of(Perk perk)
    {
        if (perk == null) return Ui.Main;
        // An out-of-range Rarity is clamped, so 7 uses index 4.
        return perk.Cursed ? Ui.Warn : Colors[Mathf.Clamp(perk.Rarity, Common, Legendary)];
    }

    internal static string Kind(Perk perk)
    {
        if (perk == null) return "PERK";
        return perk.Cursed ? "CURSED PERK" : Names[Mathf.Clamp(perk.Rarity, Common, Legendary)] + " PERK";
    }
}
