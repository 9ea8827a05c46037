/*
 * Lets a door closed by a perk owner slow a monster and report when it is forced, all on the host.
 * A postfix on AnimatedObjectTrigger.UpdateAnimServerRpc records the slot of a barricade owner who
 * closes a door and forgets the door on any other move. When an enemy collider pushes at such a
 * door, the OnTriggerStay prefix halves that monster's door speed and snapshots the door's state
 * into statics. The finalizer for the same call restores the speed, and if the door has now opened
 * it drops the record and broadcasts a "door" skill. ShowDoor shows that skill only to the player
 * who closed the door.
 */
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// BARRICADE: a door closed by a player who owns the perk slows the next monster that pushes at it, and if the monster forces
/// it open anyway, that player hears it and sees where.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    /// <summary>
    /// Distance from the door within which the closer is told it was forced.
    /// </summary>
    const float ForcedRange = 60;

    /// <summary>
    /// Door mapped to the player slot that closed it, kept only while the closer owns the perk.
    /// </summary>
    static readonly Dictionary<DoorLock, int> Closers = new();
    static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpen = AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");
    static readonly AccessTools.FieldRef<DoorLock, bool> Haunted = AccessTools.FieldRefAccess<DoorLock, bool>("hauntedDoor");

    /// <summary>
    /// Handoff from the prefix to the finalizer of the same OnTriggerStay call. _pushing is null
    /// whenever the prefix did not engage.
    /// </summary>
    static EnemyAI _pushing;
    static DoorLock _pushDoor;
    static AnimatedObjectTrigger _pushAnim;
    static float _pushSpeed;
    static bool _pushAnimOpen;
    static int _pushCloser = -1;

    [HarmonyPostfix, HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.UpdateAnimServerRpc))]
    static void DoorMoved(AnimatedObjectTrigger __instance, bool setBool, int playerWhoTriggered)
    {
        if (!Host.IsHost || __instance == null) return;
        var door = __instance.GetComponent<DoorLock>();
        if (door == null) return;

        // A false setBool is taken as a close. A close by a non-owner, or any open, removes the
        // door's entry.
        if (!setBool && playerWhoTriggered >= 0 && HostOwns(PlayerAt(playerWhoTriggered), "barricade"))
            Closers[door] = playerWhoTriggered;
        else
            Closers.Remove(door);
    }

    /// <summary>
    /// First priority runs this prefix ahead of other prefixes, so the halved speed is in place
    /// before anything else reads it.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OnTriggerStay)), HarmonyPriority(Priority.First)]
    static void Pushed(DoorLock __instance, Collider other)
    {
        // Cleared on every call, so the finalizer ignores calls where the prefix bailed out.
        _pushing = null;
        if (Closers.Count == 0 || !Closers.TryGetValue(__instance, out int closer)) return;
        // Locked, already open and haunted doors are left to the game, and only colliders tagged
        // Enemy count as pushing.
        if (__instance.isLocked || DoorOpen(__instance) || Haunted(__instance) || other == null || !other.CompareTag("Enemy")) return;

        var detect = other.GetComponent<EnemyAICollisionDetect>();
        if (detect == null || detect.mainScript == null || detect.mainScript.isEnemyDead) return;

        _pushing = detect.mainScript;
        _pushDoor = __instance;
        _pushCloser = closer;
        _pushSpeed = _pushing.openDoorSpeedMultiplier;
        // For example, a multiplier of 1 becomes 0.5 for this one call and is restored in the
        // finalizer.
        _pushing.openDoorSpeedMultiplier = _pushSpeed * 0.5f;
        _pushAnim = __instance.GetComponent<AnimatedObjectTrigger>();
        // The animation's open state before the push, so the finalizer can spot a change from
        // closed to open.
        _pushAnimOpen = _pushAnim != null && _pushAnim.boolValue;
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(DoorLock), nameof(DoorLock.OnTriggerStay))]
    static void PushedAfter(DoorLock __instance)
    {
        // As a finalizer, this also runs when the original throws, so the monster's speed is put
        // back either way.
        if (_pushing == null || _pushDoor != __instance) return;
        var monster = _pushing;
        _pushing = null;
        _pushDoor = null;
        if (monster != null) monster.openDoorSpeedMultiplier = _pushSpeed;

        bool forced = DoorOpen(__instance) || (_pushAnim != null && !_pushAnimOpen && _pushAnim.boolValue);
        if (!forced) return;

        // The record is dropped, so one close produces at most one alert.
        Closers.Remove(__instance);
        string who = monster != null && monster.enemyType != null ? monster.enemyType.enemyName : "a monster";
        Plugin.Log.LogInfo($"WorldPerks: {who} forced a barricaded door ({PlayerAt(_pushCloser)?.playerUsername} closed it)");
        Net.SkillToAll(new Skill { Kind = "door", Target = _pushCloser, A = __instance.transform.position, Text = who });
    }

    static void ShowDoor(Skill skill)
    {
        var local = Client.Local;
        // Only the closer reacts, and only while alive.
        if (local == null || local.isPlayerDead || (int)local.playerClientId != skill.Target) return;

        float range = Vector3.Distance(local.transform.position, skill.A);
        if (range > ForcedRange) return;

        int way = Way(local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform, skill.A);
        // Index 3 is shown as "BEHIND YOU", and the other directions come from Ways.
        HudLane.Status($"DOOR FORCED  ·  {Mathf.RoundToInt(range)} m  ·  {(way == 3 ? "BEHIND YOU" : Ways[way])}", Ui.Warn, 3f, sound: Cue.Warning);
    }
}
