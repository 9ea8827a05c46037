using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// MUSIC BOX, YIPPEE and WEB WALKER.
///
/// MUSIC BOX: a jester winding up near a player who owns the perk winds slower, easing down to three quarters of its speed
/// and back again once nobody is near.
///
/// YIPPEE leaves the owner off the hoarding bug's look: the bug neither sees them nor chases loot they carry from its nest.
/// Hitting or stunning the bug earns a grudge, remembered for that bug for the rest of the day, and ends the trust.
///
/// WEB WALKER: a player who owns the perk is only slowed for a moment by a web, and the host breaks the web they walked into.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    // ── jester ───────────────────────────────────────────────────────────────────────────────────────────────────────────

    const float MusicRange = 20;
    /// <summary>
    /// Eases by 0.5 per second, so going from 1 to 0.75 takes half a second.
    /// </summary>
    const float MusicSpeed = 0.75f;
    const float MusicEase = 0.5f;

    /// <summary>
    /// Only jesters being slowed are kept here. A missing entry reads as 0, which is taken as full
    /// speed.
    /// </summary>
    static readonly Dictionary<JesterAI, float> Speeds = new();

    [HarmonyPrefix, HarmonyPatch(typeof(JesterAI), nameof(JesterAI.Update))]
    static void BeforeCrank(JesterAI __instance, out float __state)
    {
        // The timer before Update, so the postfix can measure how much Update wound it this frame.
        __state = __instance.popUpTimer;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(JesterAI), nameof(JesterAI.Update))]
    static void Crank(JesterAI __instance, float __state)
    {
        if (__instance == null || __instance.isEnemyDead)
        {
            if (__instance != null) Speeds.Remove(__instance);
            return;
        }

        // Behaviour state 1 is treated as the wind-up.
        bool cranking = __instance.currentBehaviourStateIndex == 1;
        Speeds.TryGetValue(__instance, out float speed);
        bool slowed = speed > 0;
        if (!slowed) speed = 1;
        // Once it stops winding, the pitch is restored and the jester is forgotten.
        if (!cranking)
        {
            if (slowed)
            {
                Speeds.Remove(__instance);
                if (__instance.farAudio != null) __instance.farAudio.pitch = 1;
            }
            return;
        }

        float goal = OwnerNear(__instance.transform.position) ? MusicSpeed : 1;
        // At full speed with no owner near, the jester is left untouched.
        if (!slowed && goal >= 1) return;
        // While stunned, the speed is held where it is.
        if (__instance.stunNormalizedTimer > 0) return;

        speed = Mathf.MoveTowards(speed, goal, MusicEase * Time.deltaTime);
        float wound = __state - __instance.popUpTimer;
        // Gives back the slowed part of this frame's wind. For example, 0.02 wound at speed 0.75
        // returns 0.005, for a net 0.015.
        if (wound > 0) __instance.popUpTimer += wound * (1 - speed);
        if (__instance.farAudio != null) __instance.farAudio.pitch = speed;
        if (__instance.creatureAnimator != null) __instance.creatureAnimator.SetFloat("CrankSpeedMultiplier", speed);

        // Forgotten only once it has eased back to full speed with nobody near.
        if (speed >= 1 && goal >= 1) Speeds.Remove(__instance);
        else Speeds[__instance] = speed;
    }

    static bool OwnerNear(Vector3 point)
    {
        var round = StartOfRound.Instance;
        if (round == null) return false;
        // Any living, controlled player counts, not just the local one.
        foreach (var player in round.allPlayerScripts)
            if (player != null && player.isPlayerControlled && !player.isPlayerDead
                && Vector3.Distance(player.transform.position, point) <= MusicRange && Client.Owns(player, "music_box"))
                return true;
        return false;
    }

    // ── hoarding bug ─────────────────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>The grudges held today, one per bug and player. Empty until someone earns one, which is the common case.</summary>
    static readonly HashSet<long> Grudges = new();

    static long GrudgeKey(EnemyAI bug, PlayerControllerB player)
    {
        // The instance id is shifted 8 bits and XORed with the client id, so clients 0 to 255 get
        // distinct keys for one bug.
        return (((long)bug.GetInstanceID()) << 8) ^ (long)player.playerClientId;
    }

    /// <summary>Yippee's exemption on its own, so the sight, the nest and the touch can all ask without repeating the checks.</summary>
    static bool Trusts(HoarderBugAI bug, PlayerControllerB player)
    {
        // The Count check skips the set lookup while no grudge exists.
        return player != null && Client.Owns(player, "yippee") && (Grudges.Count == 0 || !Grudges.Contains(GrudgeKey(bug, player)));
    }

    /// <summary>Leaves trusted players out of what a hoarding bug sees.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.GetAllPlayersInLineOfSight))]
    static void Unseen(EnemyAI __instance, ref PlayerControllerB[] __result)
    {
        if (__result == null || __instance is not HoarderBugAI bug) return;

        int hidden = 0;
        foreach (var player in __result)
            if (Trusts(bug, player)) hidden++;
        if (hidden == 0) return;
        // When everyone seen is trusted, the result becomes null rather than an empty array.
        if (hidden >= __result.Length) { __result = null; return; }

        // Sized to exactly the untrusted players counted above.
        var kept = new PlayerControllerB[__result.Length - hidden];
        int at = 0;
        foreach (var player in __result)
            if (!Trusts(bug, player)) kept[at++] = player;
        __result = kept;
    }

    /// <summary>Loot from this bug's nest that a trusted player is carrying is marked as the bug's own again, so it is not chased.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(HoarderBugAI), nameof(HoarderBugAI.DoAIInterval))]
    static void NestLoot(HoarderBugAI __instance)
    {
        var nest = HoarderBugAI.HoarderBugItems;
        if (__instance == null || nest == null) return;

        foreach (var item in nest)
        {
            // Only items from this bug's own nest, whether returned there or taken from it. Marking
            // them Owned makes the bug treat them as still its own.
            if (item == null || (item.status != HoarderBugItemStatus.Returned && item.status != HoarderBugItemStatus.Stolen)
                || item.itemNestPosition != __instance.nestPosition) continue;
            var scrap = item.itemGrabbableObject;
            if (scrap != null && scrap.isHeld && Trusts(__instance, scrap.playerHeldBy))
                item.status = HoarderBugItemStatus.Owned;
        }
    }

    /// <summary>A trusted player touching the bug does not set it off.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(HoarderBugAI), nameof(HoarderBugAI.OnCollideWithPlayer))]
    static bool Bumped(HoarderBugAI __instance, Collider other)
    {
        var local = Client.Local;
        // Returning false skips the original, and only for the local player's own touch.
        return __instance == null || other == null || local == null
            || other.gameObject != local.gameObject || !Trusts(__instance, local);
    }

    /// <summary>Hitting it with an item is the clearest thing that happens to it, so that is what opens the grudge.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(HoarderBugAI), nameof(HoarderBugAI.HitEnemy))]
    static void BugHit(HoarderBugAI __instance, PlayerControllerB playerWhoHit)
    {
        if (__instance == null || playerWhoHit == null) return;
        // The grudge is recorded against anyone who hits the bug, but logged only for owners of
        // the perk. The set ignores repeats.
        if (Grudges.Add(GrudgeKey(__instance, playerWhoHit)) && Client.Owns(playerWhoHit, "yippee"))
            Plugin.Log.LogInfo($"WorldPerks: a Hoarding bug holds a grudge against {playerWhoHit.playerUsername}");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetEnemyStunned))]
    static void BugStunned(EnemyAI __instance, bool setToStunned, PlayerControllerB setStunnedByPlayer)
    {
        if (setToStunned && setStunnedByPlayer != null && __instance is HoarderBugAI) Grudges.Add(GrudgeKey(__instance, setStunnedByPlayer));
    }

    // ── web walker ───────────────────────────────────────────────────────────────────────────────────────────────────────

    const float WebHold = 1.2f;
    const float WebSlow = 2.5f;
    const float WebReach = 3;

    static readonly AccessTools.FieldRef<SandSpiderWebTrap, bool> Hindering = AccessTools.FieldRefAccess<SandSpiderWebTrap, bool>("hinderingLocalPlayer");
    static readonly HashSet<SandSpiderWebTrap> Walked = new();

    static PlayerControllerB _held;
    static SandSpiderWebTrap _heldIn;
    static float _heldUntil;

    [HarmonyPrefix, HarmonyPatch(typeof(SandSpiderWebTrap), nameof(SandSpiderWebTrap.OnTriggerStay))]
    static bool WebTouched(SandSpiderWebTrap __instance, Collider other)
    {
        // A web already hindering the local player is left to the game.
        if (__instance == null || other == null || __instance.mainScript == null || Hindering(__instance)) return true;

        var local = Client.Local;
        if (local == null || local.isPlayerDead || !Client.Owns(local, "web_walker")) return true;
        // Only the local player's own collider counts.
        if (other.GetComponent<PlayerControllerB>() != local) return true;

        // Walked is cleared each day. A sheet already walked through is skipped without asking the
        // host again.
        if (!Walked.Add(__instance)) return false;      // already walking this sheet: said once
        // Only one hindrance is held at a time. Later sheets just extend the time, so WebTick
        // undoes exactly one increment and one multiply.
        if (_held == null) { _held = local; local.isMovementHindered++; local.hinderedMultiplier *= WebSlow; }

        _heldIn = __instance;
        _heldUntil = Time.time + WebHold;
        Net.ToHost(new Ask { Kind = "web", Point = WebCenter(__instance) });
        return false;
    }

    static void WebTick()
    {
        // The slow lasts WebHold seconds from the last new sheet, or until the player dies.
        if (_held == null) return;
        // Ends when the time runs out, when the sheet is gone (a destroyed Unity object compares
        // equal to null), or when the player dies.
        if (Time.time < _heldUntil && _heldIn != null && !_held.isPlayerDead) return;

        if (!_held.isPlayerDead) { _held.isMovementHindered = Mathf.Max(0, _held.isMovementHindered - 1); _held.hinderedMultiplier /= WebSlow; }
        _held = null;
        _heldIn = null;
    }

    /// <summary>Where the sheet sits: its centre point if it has one, else its own position.</summary>
    static Vector3 WebCenter(SandSpiderWebTrap web)
    {
        return web.centerOfWeb != null ? web.centerOfWeb.position : web.transform.position;
    }

    /// <summary>How close a point is to the sheet: the nearer of its centre and the line between its two bones, if it has both.</summary>
    static float WebDistance(SandSpiderWebTrap web, Vector3 point)
    {
        float span = Vector3.Distance(WebCenter(web), point);
        if (web.leftBone == null || web.rightBone == null) return span;

        var a = web.leftBone.position;
        var segment = web.rightBone.position - a;
        // The projection is clamped to the segment between the bones. If the bones coincide, it
        // falls back to the left bone.
        float along = segment.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(point - a, segment) / segment.sqrMagnitude) : 0f;
        return Mathf.Min(span, Vector3.Distance(a + segment * along, point));
    }

    static string HostWeb(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        var rounds = RoundManager.Instance;
        if (rounds == null) return "NOTHING THERE";

        // The web nearest the point they touched, over every spider's traps.
        SandSpiderAI spider = null;
        SandSpiderWebTrap web = null;
        // The search around the reported point reaches twice WebReach, 6 m.
        float best = WebReach * 2;
        foreach (var monster in rounds.SpawnedEnemies)
        {
            if (monster is not SandSpiderAI nest || nest.webTraps == null) continue;
            foreach (var trap in nest.webTraps)
            {
                if (trap == null) continue;
                float far = WebDistance(trap, ask.Point);
                if (far >= best) continue;
                best = far; web = trap; spider = nest;
            }
        }
        if (web == null) return "NOTHING THERE";
        // The asker's position, raised one metre, must be within 3 m of the sheet.
        if (WebDistance(web, by.transform.position + Vector3.up) > WebReach) return "TOO FAR";

        // BreakWebClientRpc takes the web's index in its spider's list.
        int index = spider.webTraps.IndexOf(web);
        if (index < 0) return "NOTHING THERE";
        Plugin.Log.LogInfo($"WorldPerks: {by.playerUsername} walked through a web (Web Walker)");
        spider.BreakWebClientRpc(WebCenter(web), index);
        return null;
    }
}
