/*
 * Gives the owner one dud mine per day. A prefix and postfix on Landmine.OnTriggerEnter catch the
 * moment the local player first comes to stand on an armed mine. The postfix then clears the
 * on-mine flag, records the mine in Duds, turns it off and asks the host to confirm. HostDud
 * checks the claim and broadcasts a "dud" skill, which ShowDud uses to add the same mine to Duds
 * on every client. The two ToggleMine prefixes refuse to re-enable any mine in Duds, and NewDay
 * empties the day's state.
 */
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// LUCKY STEP: the first mine you step on in a day turns out to be a dud. The explosion runs only where localPlayerOnMine is
/// set, which is inside Landmine.OnTriggerEnter; the host confirms the dud and every player keeps that mine disarmed.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    const string LuckyChip = "lucky_step";
    /// <summary>
    /// Accessors for the mine's private fields; OnMine is also written through as a ref when the
    /// dud is applied.
    /// </summary>
    static readonly AccessTools.FieldRef<Landmine, bool> OnMine = AccessTools.FieldRefAccess<Landmine, bool>("localPlayerOnMine");
    static readonly AccessTools.FieldRef<Landmine, bool> Armed = AccessTools.FieldRefAccess<Landmine, bool>("mineActivated");

    /// <summary>
    /// Per-client set of disarmed mines, filled both by the local stepper and by every approved
    /// "dud" skill.
    /// </summary>
    static readonly HashSet<Landmine> Duds = new();
    /// <summary>
    /// Host-side record ids that have had a dud approved today; a false result from Add marks a
    /// second claim.
    /// </summary>
    static readonly HashSet<string> DudsToday = new();
    static bool _luckyUsed;
    static bool _luckyChip;
    /// <summary>
    /// Time.time before which LuckyTick skips its work, giving a half-second refresh.
    /// </summary>
    static float _nextLucky;

    [HarmonyPrefix, HarmonyPatch(typeof(Landmine), nameof(Landmine.OnTriggerEnter))]
    static void BeforeStep(Landmine __instance, out bool __state)
    {
        // Captures the flag before the original runs, so the postfix reacts only to a
        // false-to-true change and not to every frame spent standing on the mine.
        __state = OnMine(__instance);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Landmine), nameof(Landmine.OnTriggerEnter))]
    static void Stepped(Landmine __instance, bool __state)
    {
        // Once the day's dud is spent, or the mine was already under the player or has exploded,
        // the step is left alone.
        if (__state || _luckyUsed || __instance == null || __instance.hasExploded) return;
        if (!OnMine(__instance) || !Armed(__instance)) return;

        var local = Client.Local;
        if (local == null || local.isPlayerDead || !Client.Owns(local, LuckyChip)) return;

        _luckyUsed = true;
        OnMine(__instance) = false;
        Duds.Add(__instance);
        __instance.ToggleMine(false);

        HudLane.Status("LUCKY STEP  ·  DUD", Ui.Main, 2.5f, true, Cue.Tip);
        Plugin.Log.LogInfo("WorldPerks: Lucky Step made a mine a dud");
        Net.ToHost(new Ask
        {
            Kind = "dud",
            Id = __instance.NetworkObject != null ? (long)__instance.NetworkObjectId : 0,
            Point = __instance.transform.position
        });
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Landmine), nameof(Landmine.ToggleMine))]
    static bool KeepDud(Landmine __instance, bool enabled)
    {
        // Returning false skips the original, so only an enable call on a known dud is blocked.
        // For example, ToggleMine(true) on a mine in Duds returns false and the mine stays off,
        // while any disable passes. The Count check avoids the lookup on the usual empty set.
        return !enabled || Duds.Count == 0 || !Duds.Contains(__instance);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Landmine), nameof(Landmine.ToggleMineEnabledLocalClient))]
    static bool KeepDudHere(Landmine __instance, bool enabled)
    {
        return !enabled || Duds.Count == 0 || !Duds.Contains(__instance);
    }

    static string HostDud(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        var mine = Spawned(ask.Id)?.GetComponentInChildren<Landmine>();
        if (mine == null) return "NOTHING THERE";
        // The sender must be within 8 units of the mine, measured on the host's copies of both.
        if (Vector3.Distance(by.transform.position, mine.transform.position) > 8) return "TOO FAR";
        // Placed after the other checks, so a refused ask does not spend the player's dud for the
        // day.
        if (!DudsToday.Add(record.Id)) return "USED TODAY";

        Host.AddLog("note", record.Id, $"{record.Name}'s Lucky Step: a mine turned out to be a dud.");
        Abilities.Approve(record, new Skill { Kind = "dud", By = (int)by.playerClientId, Id = ask.Id, A = mine.transform.position });
        return null;
    }

    static void ShowDud(Skill skill)
    {
        var mine = Spawned(skill.Id)?.GetComponentInChildren<Landmine>();
        // The stepper's own client already holds this mine, and the set ignores the repeat.
        if (mine != null) Duds.Add(mine);

        var by = PlayerAt(skill.By);
        var local = Client.Local;
        // The banner goes only to other living players, because the stepper already saw their own
        // status line.
        if (by == null || local == null || by == local || local.isPlayerDead) return;
        HudLane.Lane("LUCKY STEP  ·  " + by.playerUsername.ToUpperInvariant(), "A mine they stepped on is a dud for the rest of the day.",
            Ui.Main, seconds: 3f);
    }

    /// <summary>Shows the reticle chip while the day's dud is still unused on the moon.</summary>
    static void LuckyTick(StartOfRound round, PlayerControllerB local)
    {
        if (Time.time < _nextLucky) return;
        _nextLucky = Time.time + 0.5f;

        bool ready = local != null && !local.isPlayerDead && !round.inShipPhase && round.shipHasLanded && !_luckyUsed
            && Client.Owns(local, LuckyChip);
        // _luckyChip remembers whether the chip is up, so RemoveChip runs once when the chip goes
        // from shown to hidden, not on every tick.
        if (ready) Reticle.SetChip(LuckyChip, "D", 0, 0, 1, 1);
        else if (_luckyChip) Reticle.RemoveChip(LuckyChip);
        _luckyChip = ready;
    }
}
