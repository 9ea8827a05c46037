using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BrariDex;

// Saving a teammate pays the saver XP. The host decides, and each saver,
// saved player and kind of save pays only once a round.
[HarmonyPatch]
internal static class SavePay
{
    /// <summary>
    /// Lifeline and revive pay BigSave, and every other kind pays Save.
    /// </summary>
    private const int BigSave = 50;
    private const int Save = 30;

    // How near a monster must be to the player it targets to count as a
    // chase, and how near any monster must be to count as danger.
    private const float ChasedReach = 15f;
    private const float CloseReach = 6f;

    // Keys of the saves already paid this round.
    private static readonly HashSet<string> PaidToday = [];

    private static void RegisterAbilities()
    {
        Abilities.OnAsk("beamsave", HostBeamSave, Who.Alive, null);
    }

    // Beaming out a teammate who is in danger, while watching them on the
    // ship's map screen from aboard, pays a save. The ask returns nothing.
    private static string HostBeamSave(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        var ship = StartOfRound.Instance;
        // The index is bounds-checked, and an out-of-range target ends the ask.
        var target = ship != null && ask.Target >= 0 && ask.Target < ship.allPlayerScripts.Length ? ship.allPlayerScripts[ask.Target] : null;
        if (target == null || target == by || !target.isPlayerControlled || target.isPlayerDead || target.isInHangarShipRoom)
        {
            return null;
        }
        // The saver must be aboard, with the ship's map screen on the target.
        if (!by.isInHangarShipRoom || ship.mapScreen == null || ship.mapScreen.targetedPlayer != target)
        {
            return null;
        }
        if (!InDanger(target))
        {
            return null;
        }
        Pay(record, by, target, "beam");
        return null;
    }

    internal static void NewRound()
    {
        PaidToday.Clear();
    }

    // Pays a save as a bonus, tells the saver's client, and logs it.
    internal static void Pay(PlayerRecord saver, PlayerControllerB by, PlayerControllerB saved, string kind)
    {
        if (!Host.IsHost || saver == null || by == null || saved == null || by == saved)
        {
            return;
        }
        var victim = Host.IdOf(saved);
        // The key is saver, saved and kind, so each kind of save on the same teammate pays once.
        // Add returns false for a key already paid. The key stays taken even if the bonus comes to
        // zero.
        if (string.IsNullOrEmpty(victim) || !PaidToday.Add(saver.Id + ">" + victim + ">" + kind))
        {
            return;
        }
        var xp = kind == "lifeline" || kind == "revive" ? BigSave : Save;
        var label = Label(kind);
        var got = Host.Bonus(saver, label + ": " + saved.playerUsername, xp, false);
        // The saver's client is told only when some XP was given.
        if (got > 0)
        {
            Net.SendNote(by.actualClientId, new Note { Label = label.ToUpperInvariant(), Xp = got });
        }
        Plugin.Log.LogInfo(string.Format("SavePay: {0} {1} {2}: {3} XP", by.playerUsername, label, saved.playerUsername, got));
    }

    private static string Label(string kind)
    {
        switch (kind)
        {
            case "lifeline":
                return "Lifeline save";
            case "revive":
                return "Revive";
            case "heal":
                return "Critical heal";
            case "pry":
                return "Pried free";
            case "beam":
                return "Beamed out of danger";
            case "rescue":
                return "Rescue kill";
            case "stun":
                return "Stun save";
            case "taunt":
                return "Taunt save";
            default:
                return "Save";
        }
    }

    // The living player a monster is after, if it is within reach of them
    // and is not the saver.
    internal static PlayerControllerB Endangered(EnemyAI monster, PlayerControllerB saver)
    {
        var mark = monster != null ? monster.targetPlayer : null;
        if (mark == null || mark == saver || !mark.isPlayerControlled || mark.isPlayerDead)
        {
            return null;
        }
        // A monster farther than ChasedReach from its target doesn't count.
        if (Vector3.Distance(monster.transform.position, mark.transform.position) > ChasedReach)
        {
            return null;
        }
        return mark;
    }

    // Stunning a monster that is chasing a teammate pays a stun save.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), "SetEnemyStunned")]
    private static void Stunned(EnemyAI __instance, bool setToStunned, PlayerControllerB setStunnedByPlayer)
    {
        if (!Host.IsHost || !setToStunned || setStunnedByPlayer == null || __instance == null || __instance.isEnemyDead)
        {
            return;
        }
        // A prefix runs before the stun lands. Monsters that can't be stunned, or whose post-stun
        // timer is zero or more, pay nothing.
        if (__instance.enemyType == null || !__instance.enemyType.canBeStunned || __instance.postStunInvincibilityTimer >= 0f)
        {
            return;
        }
        var target = Endangered(__instance, setStunnedByPlayer);
        if (target != null)
        {
            // A null record from Host.Find makes Pay return without paying.
            Pay(Host.Find(Host.IdOf(setStunnedByPlayer)), setStunnedByPlayer, target, "stun");
        }
    }

    internal static bool InDanger(PlayerControllerB player)
    {
        // Being at or below half the known max health counts as danger, so 50 of 100 qualifies.
        if (player.criticallyInjured || player.health * 2 <= Abilities.KnownMax(player))
        {
            return true;
        }
        var round = RoundManager.Instance;
        if (round == null)
        {
            return false;
        }
        foreach (var monster in round.SpawnedEnemies)
        {
            if (monster == null || monster.isEnemyDead)
            {
                continue;
            }
            var distance = Vector3.Distance(monster.transform.position, player.transform.position);
            // This matches any monster within 6, or one targeting this player within 15.
            if (distance <= CloseReach || (distance <= ChasedReach && monster.targetPlayer == player))
            {
                return true;
            }
        }
        return false;
    }

    // For testing: pays the local player for saving a teammate.
    internal static string TestPay(PlayerControllerB saved, string kind)
    {
        var saver = Client.Local;
        var record = saver != null ? Host.Find(Host.IdOf(saver)) : null;
        if (record == null || saved == null)
        {
            return "no saver or teammate";
        }
        // The paid-key count grows only when Pay records a new save.
        var before = PaidToday.Count;
        Pay(record, saver, saved, kind);
        return PaidToday.Count > before ? kind + ": paid" : kind + ": already paid today";
    }
}
