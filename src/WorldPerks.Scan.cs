/*
 * Lets a perk owner's scan name the monsters it can see. After a local scan, the owner's client
 * collects live spawned monsters in line of sight and sorts them nearest first. It then sends up
 * to SpotMost of their network ids to the host and starts its own cooldown. HostSpot checks each
 * id again against its own per-player gap and range, drops duplicates and approves a "spot" skill.
 * ShowSpot on every client marks each listed monster through Comms.Share, but only for a viewer on
 * the same side of the factory walls.
 */
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrariDex;

/// <summary>
/// HUNTER'S SCAN: the scan names the monsters it can see. The host checks what was found, and every player on the same side
/// of the building walls as a monster, or spectating someone who is, sees it marked for a few seconds.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    /// <summary>
    /// The host gap is a second shorter than the client gap, so an ask sent once the client
    /// cooldown ends passes the host check despite small timing differences.
    /// </summary>
    const float SpotGap = 25;
    const float HostSpotGap = 24;
    /// <summary>
    /// SpotRange and SpotCone feed the local line-of-sight test; HostSpotRange, a little wider, is
    /// the host's plain distance check from the sender.
    /// </summary>
    const float SpotRange = 35;
    const float SpotCone = 40;
    const float HostSpotRange = 40;
    const float SpotSeconds = 6;
    const int SpotMost = 3;

    /// <summary>
    /// Starts far in the past so the first scan of a session is never held back by the gap.
    /// </summary>
    static float _lastSpot = -99;
    /// <summary>
    /// Reused between scans and cleared after use, so no new list is made each time.
    /// </summary>
    static readonly List<EnemyAI> SpotFound = new();
    /// <summary>
    /// Host-side time of each record's last approved spot, used by HostSpot and cleared by NewDay.
    /// </summary>
    static readonly Dictionary<string, float> LastSpot = new();

    [HarmonyPostfix, HarmonyPatch(typeof(HUDManager), nameof(HUDManager.PingScan_performed))]
    static void Scanned(InputAction.CallbackContext context)
    {
        // Input callbacks fire for several phases; only the performed phase counts as a scan.
        if (!context.performed) return;
        var local = Client.Local;
        var round = StartOfRound.Instance;
        var rounds = RoundManager.Instance;
        if (local == null || round == null || rounds == null || local.isPlayerDead || local.inSpecialInteractAnimation || round.inShipPhase) return;
        if (Time.time - _lastSpot < SpotGap || !Client.Owns(local, "spotter")) return;

        // A monster the ping reached whose eye the ping can see. Native line of sight: the ping is a line, not the whole room.
        SpotFound.Clear();
        foreach (var monster in rounds.SpawnedEnemies)
            if (monster != null && !monster.isEnemyDead && monster.NetworkObject != null && monster.NetworkObject.IsSpawned
                && local.HasLineOfSightToPosition(Middle(monster), SpotCone, (int)SpotRange))
                SpotFound.Add(monster);
        // With nothing visible, no ask is sent and the cooldown is not started.
        if (SpotFound.Count == 0) return;

        var from = local.transform.position;
        // Sorted by distance from the scanner, so the SpotMost cap keeps the nearest monsters.
        SpotFound.Sort((a, b) => Vector3.Distance(from, a.transform.position).CompareTo(Vector3.Distance(from, b.transform.position)));
        var ask = new Ask { Kind = "spot" };
        for (int i = 0; i < SpotFound.Count && i < SpotMost; i++) ask.Ids.Add((long)SpotFound[i].NetworkObjectId);
        SpotFound.Clear();

        // The cooldown starts only once an ask is actually sent.
        _lastSpot = Time.time;
        Net.ToHost(ask);
    }

    static Vector3 Middle(EnemyAI monster)
    {
        // Falls back to one unit above the monster's root when it has no eye transform.
        return monster.eye != null ? monster.eye.position : monster.transform.position + Vector3.up;
    }

    static string HostSpot(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        if (StartOfRound.Instance.inShipPhase) return "ONLY ON THE MOON";
        // A record with no entry yet is never held back.
        if (LastSpot.TryGetValue(record.Id, out var last) && Time.time - last < HostSpotGap) return "NOT READY";

        var found = new List<long>();
        if (ask.Ids != null)
            foreach (long id in ask.Ids)
            {
                if (found.Count >= SpotMost) break;
                var monster = Spawned(id)?.GetComponentInChildren<EnemyAI>();
                // Dead, missing or repeated ids are skipped, so a request naming the same monster
                // twice yields one mark.
                if (monster == null || monster.isEnemyDead || found.Contains(id)) continue;
                if (Vector3.Distance(by.transform.position, monster.transform.position) > HostSpotRange) continue;
                found.Add(id);
            }
        // Only asks that name at least one valid monster are approved and start the host gap.
        if (found.Count == 0) return "NOTHING THERE";

        LastSpot[record.Id] = Time.time;
        Plugin.Log.LogInfo($"WorldPerks: {by.playerUsername}'s scan spotted {found.Count} monster(s)");
        Abilities.Approve(record, new Skill { Kind = "spot", By = (int)by.playerClientId, Ids = found });
        return null;
    }

    static void ShowSpot(Skill skill)
    {
        var by = PlayerAt(skill.By);
        var local = Client.Local;
        if (by == null || local == null || skill.Ids == null) return;
        // A dead viewer sees marks from the point of view of the player they are spectating.
        var player = local.isPlayerDead ? local.spectatedPlayerScript : local;
        if (player == null) return;

        bool heard = false;
        for (int i = 0; i < skill.Ids.Count; i++)
        {
            var monster = Spawned(skill.Ids[i])?.GetComponentInChildren<EnemyAI>();
            // isInsideFactory equal to isOutside means viewer and monster are on different sides.
            // For example, an inside viewer and an outside monster give true == true, so the mark
            // is skipped.
            if (monster == null || monster.isEnemyDead || player.isInsideFactory == monster.isOutside) continue;

            string name = monster.enemyType != null ? monster.enemyType.enemyName.ToUpperInvariant() : "CONTACT";
            // The eye's offset from the root is passed along with the root transform, so the mark
            // is placed at the eye while following the monster.
            var offset = Middle(monster) - monster.transform.position;
            // The key is built from the caster's slot and the monster's index in the list.
            if (Comms.Share(by, name, Middle(monster), monster.transform, Ui.Warn, SpotSeconds, false, offset, $"spot:{skill.By}:{i}"))
                heard = true;
        }
        // One scan sound plays however many marks were placed, and only if at least one was
        // shared.
        if (heard) Sfx.Play(Cue.Scan, 0.3f);
    }
}
