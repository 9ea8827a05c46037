/*
 * Awards bonus XP for night scrap, all on the host. A prefix and postfix on
 * GrabbableObject.EquipItem catch a piece of scrap's first pickup. If that pickup happens after
 * sundown and away from the ship, the scrap's bonus share is stored in NightFound. When
 * SetItemInElevator later brings that item into the ship room, the entry is removed. Its value is
 * added to the carrier's NightRaw, and for perk owners the rounded bonus is added to NightBonus.
 * NightBonusOf and NightValueOf read those totals, NightValue formats them for inspection, and
 * NightTick shows each owner a banner once per darkness level.
 */
using System.Collections.Generic;
using System.Text;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// GRAVEYARD SHIFT: scrap first picked up after sundown, inside the building or well away from the ship, earns more XP. The
/// bonus is tallied when the scrap is brought onto the ship.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    /// <summary>
    /// Thresholds on normalizedTimeOfDay, the fraction of the day gone by, from 0 to 1.
    /// </summary>
    const float Sundown = 0.63f;
    const float Midnight = 0.90f;
    /// <summary>
    /// Distance from the ship's elevatorTransform beyond which outdoor scrap counts as far away.
    /// </summary>
    const float NightFar = 40;

    /// <summary>
    /// Scrap first held at night and not yet carried in, mapped to its bonus share.
    /// </summary>
    static readonly Dictionary<GrabbableObject, float> NightFound = new();
    /// <summary>
    /// Keyed by host player id. NightRaw totals night scrap carried in by anyone, and NightBonus
    /// collects only the owners' bonuses.
    /// </summary>
    static readonly Dictionary<string, int> NightRaw = new();
    static readonly Dictionary<string, int> NightBonus = new();

    /// <summary>The night level already announced, so each is shown once a day.</summary>
    static int _nightShown;
    static float _nextNight;

    /// <summary>The share of the scrap's value the bonus carries, by how dark it has gone.</summary>
    static float NightShare(float day)
    {
        // For example, 0.5 gives 0, 0.7 gives 0.3 and 0.95 gives 0.6.
        return day >= Midnight ? 0.6f : day >= Sundown ? 0.3f : 0;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
    static void BeforeEquip(GrabbableObject __instance, out bool __state)
    {
        // hasBeenHeld as it stood before equipping; the postfix acts only when it turns true,
        // which is the scrap's first pickup.
        __state = __instance.hasBeenHeld;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
    static void FirstHeld(GrabbableObject __instance, bool __state)
    {
        if (__state || !Host.IsHost || __instance == null || !__instance.hasBeenHeld) return;
        if (__instance.itemProperties == null || !__instance.itemProperties.isScrap) return;

        var round = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        // Scrap picked up while in orbit, or from inside the ship room, never qualifies.
        if (round == null || time == null || round.inShipPhase || __instance.isInShipRoom) return;

        float share = NightShare(time.normalizedTimeOfDay);
        if (share <= 0) return;

        var holder = __instance.playerHeldBy;
        // Inside the factory counts by either the item's or the holder's flag. With no
        // elevatorTransform, only the factory test can pass.
        bool away = __instance.isInFactory || (holder != null && holder.isInsideFactory)
            || (round.elevatorTransform != null
                && Vector3.Distance(__instance.transform.position, round.elevatorTransform.position) >= NightFar);
        if (!away) return;

        NightFound[__instance] = share;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator))]
    static void BeforeShip(GrabbableObject gObject, out bool __state)
    {
        // Remembers whether the item was already in the ship room, so shuffling it around inside
        // the ship is not counted as carrying it in.
        __state = gObject != null && gObject.isInShipRoom;
    }

    /// <summary>The night's scrap is tallied once, against the player who brings it onto the ship.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetItemInElevator))]
    static void IntoShip(PlayerControllerB __instance, bool droppedInShipRoom, GrabbableObject gObject, bool __state)
    {
        if (!Host.IsHost || !droppedInShipRoom || __state || gObject == null || __instance == null || NightFound.Count == 0) return;
        if (!NightFound.TryGetValue(gObject, out float share)) return;
        // The entry is removed before the id and persisted checks, so an item is tallied at most
        // once even when those checks bail out.
        NightFound.Remove(gObject);

        string id = Host.IdOf(__instance);
        if (id == null || gObject.scrapPersistedThroughRounds) return;

        // The raw value is recorded for every carrier, whether or not they own the perk.
        NightRaw[id] = NightRaw.TryGetValue(id, out var raw) ? raw + gObject.scrapValue : gObject.scrapValue;
        if (!HostOwns(__instance, "graveyard_shift")) return;

        // For example, scrap worth 80 at the midnight share of 0.6 adds 48 to the carrier's bank.
        int bonus = Mathf.RoundToInt(gObject.scrapValue * share);
        NightBonus[id] = (NightBonus.TryGetValue(id, out var bank) ? bank : 0) + bonus;
        Plugin.Log.LogInfo($"WorldPerks: {__instance.playerUsername} brought in night scrap ${gObject.scrapValue}, Graveyard Shift +${bonus}");
    }

    /// <summary>
    /// Both return 0 for a null or unknown id.
    /// </summary>
    internal static int NightBonusOf(string id) => id != null && NightBonus.TryGetValue(id, out var bonus) ? bonus : 0;
    internal static int NightValueOf(string id) => id != null && NightRaw.TryGetValue(id, out var raw) ? raw : 0;

    internal static string NightValue
    {
        get
        {
            // Lists the pending scrap with its share as a percentage, then each carrier's raw
            // total and bonus, with the record name when Host.Find knows the id.
            var text = new StringBuilder($"night scrap held {NightFound.Count}");
            foreach (var entry in NightFound)
                if (entry.Key != null) text.Append($" [{entry.Key.itemProperties?.itemName} ${entry.Key.scrapValue} +{entry.Value * 100:0}%]");
            text.Append("; carried in");
            foreach (var entry in NightRaw)
                text.Append($" [{Host.Find(entry.Key)?.Name ?? entry.Key} ${entry.Value}, bonus ${NightBonusOf(entry.Key)}]");
            return text.ToString();
        }
    }

    /// <summary>Drives the day's clock to a given share of its length.</summary>
    internal static string TestSetTime(float day)
    {
        var time = TimeOfDay.Instance;
        if (time == null || time.currentLevel == null) return "no moon";
        // The day speed is floored at 0.0001 so the division below cannot blow up on a zero
        // multiplier.
        float speed = Mathf.Max(0.0001f, time.currentLevel.DaySpeedMultiplier);
        // All three clock fields are set together so they agree on the target fraction. globalTime
        // is scaled back by the moon's speed and offset.
        time.globalTime = day * time.totalTime / speed - time.currentLevel.OffsetFromGlobalTime;
        time.currentDayTime = day * time.totalTime;
        time.normalizedTimeOfDay = day;
        return $"day at {day:0.00} ({(day >= Midnight ? "Midnight" : day >= Sundown ? "Sundown" : "day")})";
    }

    static void NightTick(StartOfRound round, PlayerControllerB local)
    {
        if (Time.time < _nextNight) return;
        _nextNight = Time.time + 0.5f;

        var time = TimeOfDay.Instance;
        if (time == null || local == null || local.isPlayerDead || round.inShipPhase || !round.shipHasLanded) return;
        if (!Client.Owns(local, "graveyard_shift")) return;

        // Same thresholds as NightShare: 0 by day, 1 after sundown, 2 after midnight.
        int level = time.normalizedTimeOfDay >= Midnight ? 2 : time.normalizedTimeOfDay >= Sundown ? 1 : 0;
        // _nightShown only rises during a day and NewDay resets it, so each banner shows at most
        // once. Landing late at midnight skips straight to the +60% banner.
        if (level <= _nightShown) return;
        _nightShown = level;
        HudLane.Status(level == 2 ? "NIGHT SHIFT  ·  SCRAP XP +60%" : "NIGHT SHIFT  ·  SCRAP XP +30%", Hud.Gold, 3f, sound: Cue.Tip);
    }
}
