/*
 * Holds the shared core of the world perks. Tick runs every tick. It starts a new day when the
 * round leaves the ship phase, then runs each perk's tick with the round and the local player.
 * RegisterAbilities connects each ask kind to the host check that approves it, and each skill kind
 * to the client handler that shows it. The remaining helpers resolve player slots and network ids,
 * check perk ownership against host records, and turn a point into one of four directions.
 */
using BepInEx.Bootstrap;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrariDex;

/// <summary>
/// The perks that happen in the world rather than in your sheet.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    /// <summary>
    /// Starts true, so the first Tick that finds the round out of the ship phase also counts as a
    /// new day.
    /// </summary>
    static bool _wasOrbit = true;
    static readonly string[] Ways = { "AHEAD", "RIGHT", "LEFT", "BEHIND" };

    internal static void Tick()
    {
        var round = StartOfRound.Instance;
        if (round == null) return;
        // NewDay runs only on the change from orbit to not in orbit, once per landing.
        if (_wasOrbit && !round.inShipPhase) NewDay();
        _wasOrbit = round.inShipPhase;

        var local = Client.Local;
        LuckyTick(round, local);
        VentsTick(round, local);
        WebTick();
        BeaconTick(round, local);
        NightTick(round, local);
    }

    static void NewDay()
    {
        _luckyUsed = false;
        Duds.Clear();
        DudsToday.Clear();
        Closers.Clear();
        Grudges.Clear();
        Walked.Clear();
        Speeds.Clear();
        LastSpot.Clear();
        NightFound.Clear();
        NightRaw.Clear();
        NightBonus.Clear();
        _nightShown = 0;
        _beaconUntil = -1;
        _beaconHeld = false;
    }

    static void RegisterAbilities()
    {
        // The first argument must match the Kind set on the Ask or Skill; the last is the perk id
        // passed along with it.
        Abilities.OnAsk("spot", HostSpot, Who.Alive, "spotter");
        Abilities.OnAsk("dud", HostDud, Who.Alive, LuckyChip);
        Abilities.OnAsk("web", HostWeb, Who.Alive, "web_walker");

        Abilities.OnSkill("spot", ShowSpot);
        Abilities.OnSkill("dud", ShowDud);
        Abilities.OnSkill("door", ShowDoor);
    }

    static PlayerControllerB PlayerAt(int slot)
    {
        var round = StartOfRound.Instance;
        // Slots outside allPlayerScripts, including -1, give null.
        return round != null && slot >= 0 && slot < round.allPlayerScripts.Length ? round.allPlayerScripts[slot] : null;
    }

    static Unity.Netcode.NetworkObject Spawned(long id)
    {
        // Id 0 is never looked up and always gives null.
        return id != 0 && Unity.Netcode.NetworkManager.Singleton != null
            && Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out var obj) ? obj : null;
    }

    static bool HostOwns(PlayerControllerB player, string id)
    {
        // Checks the host's record for the player rather than the client's view.
        return player != null && Host.Find(Host.IdOf(player))?.Has(id) == true;
    }

    /// <summary>Where a point sits against where the player is looking, in the caution lane's four words.</summary>
    static int Way(Transform view, Vector3 point)
    {
        // For example, an angle of 30 gives 0 (ahead), 150 gives 3 (behind), 90 gives 1 (right)
        // and -90 gives 2 (left), matching the order of Ways.
        float off = Hud.FlatAngle(view, point);
        if (Mathf.Abs(off) <= 45) return 0;
        if (Mathf.Abs(off) >= 135) return 3;
        return off > 0 ? 1 : 2;
    }
}
