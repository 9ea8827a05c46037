/*
 * Turns game events into highlight clip requests for Photo.Take. Harmony prefix and postfix pairs
 * wrap player damage, fear jumps, enemy hits, player deaths, mine explosions, apparatus equips and
 * body detection; each prefix passes a before-value through __state, and the postfix decides
 * whether the moment qualifies. Tick runs once per frame. It handles the manual hotkey, resets all
 * state when the round changes or the ship is in orbit, and every quarter second checks fear
 * climbs and whether recently hit enemies have died. Every trigger must pass ActiveMoon and
 * CanTrigger, which share one global gap plus per-category cooldowns, and Priority ranks the
 * reason strings the clips carry.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

/// <summary>Auto-clips of wild moments, triggered by what happens — never on fixed terrain spots.</summary>
[HarmonyPatch]
internal static class ClipMoments
{
    /// <summary>
    /// Maps each category to the unscaled time before which that category may not fire again;
    /// cleared on round change or in orbit.
    /// </summary>
    private static readonly Dictionary<string, float> Cooldowns = new();
    /// <summary>
    /// Unscaled time of the last accepted trigger of any kind; starting at -100 lets the first
    /// check pass at once.
    /// </summary>
    private static float _lastAny = -100f;
    private static float _nextTick;
    /// <summary>
    /// Minimum seconds between any two accepted triggers, whatever their category.
    /// </summary>
    private const float GlobalCooldown = 4f;

    // ---- shared state ---------------------------------------------------
    private static float _fearLow;          // recent fear baseline
    /// <summary>
    /// Unscaled time when _fearLow was last taken; Tick refreshes the baseline whenever fear is
    /// below 0.3 or the baseline is older than 3 s.
    /// </summary>
    private static float _fearLowAt;
    /// <summary>
    /// Round instance seen by the previous Tick; a different instance marks a new round.
    /// </summary>
    private static StartOfRound _round;
    // Enemies the local player hit recently (logged via the HitEnemyClientRpc
    // server→client echo, which exists for every hit even without ownership) —
    // used to tag kills.
    private static readonly Dictionary<EnemyAI, float> LocalHits = new();
    /// <summary>
    /// Enemies whose death was already handled, so a dead enemy still listed in LocalHits is
    /// processed once.
    /// </summary>
    private static readonly HashSet<EnemyAI> ClippedKills = new();
    /// <summary>
    /// Bodies that already produced a clip, giving at most one clip per body per round.
    /// </summary>
    private static readonly HashSet<DeadBodyInfo> ClippedBodies = new();
    /// <summary>
    /// Body whose DetectIfSeenByLocalPlayer call is in progress; set by BeforeBodyDetect, cleared
    /// by the finalizer, so it is non-null only inside that call.
    /// </summary>
    private static DeadBodyInfo _inBodyDetect;
    /// <summary>
    /// Seconds of Time.time after the latest local hit during which the enemy's death is credited
    /// as the local player's kill.
    /// </summary>
    private const float KillWindow = 6f;

    // ---- gating ---------------------------------------------------------
    private static bool ActiveMoon(out PlayerControllerB local)
    {
        // True only while photos are enabled, the ship has landed outside the ship phase, and the
        // local player is alive and controlled; local is assigned even when the result is false.
        local = Client.Local;
        var round = StartOfRound.Instance;
        return Settings.LastPhotos.Value && round != null && !round.inShipPhase
               && round.shipHasLanded && local != null && local.isPlayerControlled
               && !local.isPlayerDead;
    }

    /// <summary>
    /// Checks the global gap first, then the category's own deadline, and books both only on
    /// success, so a refusal changes nothing. Example: a fear trigger at 10 s with a 22 s cooldown
    /// blocks fear until 32 s and every category until 14 s.
    /// </summary>
    private static bool CanTrigger(string category, float cooldown)
    {
        float now = Time.unscaledTime;
        if (now - _lastAny < GlobalCooldown) return false;
        if (Cooldowns.TryGetValue(category, out float next) && now < next) return false;
        Cooldowns[category] = now + cooldown;
        _lastAny = now;
        return true;
    }

    /// <summary>Undo a spent trigger cooldown (used when a clip is cancelled for death).</summary>
    internal static void RefundCooldown(string category)
    {
        // Drops the category deadline and resets the global stamp, so the next trigger of any kind
        // can pass immediately.
        if (!string.IsNullOrEmpty(category)) Cooldowns.Remove(category);
        _lastAny = -100f;
    }

    // ---- per-frame tick: fear climb + kill detection --------------------
    internal static void Tick()
    {
        // Manual quick-clip key (Photos section). Works on any active moon,
        // even with auto-clips off — it's your own button.
        if (Plugin.Keys?.QuickClip is { } quick && quick.WasPressedThisFrame()
            && Settings.LastPhotos.Value && !CareerScreen.IsOpen && !ClipReel.IsOpen)
        {
            // The hotkey is refused while the player is dead, uncontrolled, in the terminal or
            // typing chat; "manual" has its own 5 s cooldown and still obeys the global gap.
            var manual = Client.Local;
            if (manual != null && manual.isPlayerControlled && !manual.isPlayerDead
                && !manual.inTerminalMenu && !manual.isTypingChat
                && CanTrigger("manual", 5f))
            {
                Photo.Take(manual, "HIGHLIGHT", 0.8f);
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("BACON CLIPS", "Saved highlight clip (+ audio)!");
            }
        }

        var round = StartOfRound.Instance;
        // A newly landed round only updates _round and skips this frame. The clear runs when there
        // is no round or it is in the ship phase, which repeats on every frame spent in orbit.
        if (round != _round || (round != null && round.inShipPhase))
        {
            // New round or back in orbit: forget everything.
            _round = round;
            if (round == null || round.inShipPhase)
            {
                LocalHits.Clear(); ClippedKills.Clear(); ClippedBodies.Clear();
                Cooldowns.Clear(); _inBodyDetect = null;
                _fearLow = 0f; _fearLowAt = 0f;
            }
            return;
        }

        // Everything below runs at most four times a second, on unscaled time.
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 0.25f;

        if (!ActiveMoon(out PlayerControllerB local)) return;

        // Jumpscare by fear climb: fear rising well above its recent baseline
        // while a scary enemy is close.
        if (Settings.ClipFear.Value)
        {
            FearThresholds(out float strongFear, out float strongDelta,
                           out float monFear, out float monDelta,
                           out float climbTarget, out float climbDelta, out float cooldown);

            float fear = round.fearLevel;
            float now = Time.unscaledTime;
            // Fear climb: if fear is below 0.3 or the baseline is over 3 s old, the baseline is
            // reset. Otherwise, reaching climbTarget at least climbDelta above the baseline
            // counts. Medium example: baseline 0.30 at t=0, fear 0.80 at t=2; 0.80 ≥ 0.78 and 0.50
            // ≥ 0.45, so it clips if a scary enemy is within 18 m.
            if (fear < 0.3f || now - _fearLowAt > 3f) { _fearLow = fear; _fearLowAt = now; }
            else if (fear >= climbTarget && fear - _fearLow >= climbDelta)
            {
                var scary = FindScaryEnemy(local, 18f);
                if (scary != null && CanTrigger("fear", cooldown))
                {
                    string who = FriendlyMonster(scary);
                    Photo.Take(local, $"JUMPSCARE ({who})");
                    Plugin.Log.LogInfo($"ClipMoments: fear climb jumpscare ({who}, fear={fear:0.00})");
                    _fearLow = fear; _fearLowAt = now; // rearm without re-triggering
                }
            }
        }

        // Kill detection: an entry leaves LocalHits when the window expires, the enemy is
        // destroyed, or its death has been handled.
        if (LocalHits.Count == 0) return;
        float t = Time.time;
        // Removals are gathered and applied after the loop, because a Dictionary cannot be
        // modified while it is enumerated.
        List<EnemyAI> expired = new();
        foreach (var hit in LocalHits)
        {
            var enemy = hit.Key;
            // Unity's overloaded == makes a destroyed enemy compare equal to null, so it is
            // dropped here. Example: hit at t=10, checked at t=16.2; 6.2 > 6, so it expires.
            if (enemy == null || t - hit.Value > KillWindow) { expired.Add(enemy); continue; }
            // ClippedKills.Add returns false for an enemy already handled, so each death is
            // processed once. The death counts as handled even when kill clips are off, the enemy
            // is filtered out, or the cooldown refuses it.
            if (enemy.isEnemyDead && ClippedKills.Add(enemy))
            {
                expired.Add(enemy);
                if (Settings.ClipKills.Value)
                {
                    if (ShouldIgnoreKill(enemy))
                        Plugin.Log.LogInfo($"ClipMoments: skipped small/ignored enemy kill ({enemy.enemyType?.enemyName ?? enemy.name})");
                    else if (CanTrigger("kill", 12f))
                    {
                        string trophy = FriendlyMonster(enemy);
                        Photo.Take(local, $"KILLED {trophy}", 0.8f);
                        Plugin.Log.LogInfo($"ClipMoments: captured monster kill ({trophy})");
                    }
                }
            }
        }
        foreach (var e in expired) LocalHits.Remove(e);
    }

    // ---- jumpscares: fear jumps on the local player ---------------------
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), "JumpToFearLevel")]
    private static void BeforeJumpToFear(PlayerControllerB __instance, out float __state)
    {
        // Saves the fear level before the jump, or -1 when the call is not for the local player,
        // which tells the postfix to skip.
        var round = StartOfRound.Instance;
        __state = __instance != null && __instance == Client.Local && round != null
            ? round.fearLevel
            : -1f;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "JumpToFearLevel")]
    private static void AfterJumpToFear(PlayerControllerB __instance,
        float targetFearLevel, float __state)
    {
        // Skips non-local calls, disabled fear clips and inactive moons before any work.
        if (__state < 0f || !Settings.ClipFear.Value || !ActiveMoon(out var local)
            || __instance != local) return;
        var round = StartOfRound.Instance;
        if (round == null) return;

        // A fear jump raised while a dead body is being detected means the
        // local player just found that body.
        if (_inBodyDetect != null)
        {
            // The local player's own body never clips. A failed ClippedBodies.Add means this body
            // was already credited. The body is recorded before the cooldown check, so a refused
            // cooldown still uses it up. Every path in this block returns, so a body find never
            // also counts as a jumpscare.
            if (_inBodyDetect.playerScript == local || !ClippedBodies.Add(_inBodyDetect)) return;
            if (!CanTrigger("body", 18f)) return;
            var who = _inBodyDetect.playerScript != null
                ? CleanName(_inBodyDetect.playerScript.playerUsername) : "";
            // who is blank only when the body has no player script, since CleanName never returns
            // an empty name.
            string bodyWhy = string.IsNullOrEmpty(who) ? "FOUND A BODY" : "FOUND " + who;
            Photo.Take(local, bodyWhy);
            Plugin.Log.LogInfo($"ClipMoments: found dead body ({bodyWhy})");
            return;
        }

        // A strong jump on its own, or a smaller one with a scary monster nearby.
        FearThresholds(out var strongFear, out var strongDelta, out var monFear, out var monDelta,
            out _, out _, out var cooldown);

        // Compares fear after the jump with the value saved before it. Medium example: 0.30 to
        // 0.75 gives a delta of 0.45, which passes the 0.48/0.20 floor and also meets 0.72/0.22,
        // so it clips even with no monster within 24 m. 0.30 to 0.55 (delta 0.25) clips only with
        // a monster nearby.
        float fearAfter = round.fearLevel;
        float delta = fearAfter - __state;
        if (fearAfter < monFear || delta < monDelta) return;

        var monster = FindScaryEnemy(local, 24f);
        bool bigDread = fearAfter >= strongFear && delta >= strongDelta;
        if (monster == null && !bigDread) return;
        if (!CanTrigger("fear", cooldown)) return;

        string why = monster != null ? $"JUMPSCARE ({FriendlyMonster(monster)})" : "JUMPSCARE";
        Photo.Take(local, why);
        // Moving the climb baseline to the new level stops Tick's fear-climb check from clipping
        // the same scare again.
        _fearLow = fearAfter;
        _fearLowAt = Time.unscaledTime;
        Plugin.Log.LogInfo($"ClipMoments: fear jumpscare ({why}, fear {__state:0.00}->{fearAfter:0.00}, target={targetFearLevel:0.00})");
    }

    /// <summary>
    /// Returns the thresholds for the configured sensitivity. A missing setting is treated as enum
    /// value 1, and any value other than Low or High takes the default branch. Higher sensitivity
    /// lowers every threshold and shortens the cooldown.
    /// </summary>
    private static void FearThresholds(out float strongFear, out float strongDelta,
        out float monFear, out float monDelta, out float climbTarget,
        out float climbDelta, out float cooldown)
    {
        switch ((ClipFearSensitivity)(Settings.ClipFearSensitivity != null ? (int)Settings.ClipFearSensitivity.Value : 1))
        {
            case ClipFearSensitivity.Low:
                strongFear = 0.82f; strongDelta = 0.30f;
                monFear = 0.65f; monDelta = 0.25f;
                climbTarget = 0.86f; climbDelta = 0.55f;
                cooldown = 30f;
                break;
            case ClipFearSensitivity.High:
                strongFear = 0.58f; strongDelta = 0.16f;
                monFear = 0.36f; monDelta = 0.14f;
                climbTarget = 0.65f; climbDelta = 0.35f;
                cooldown = 14f;
                break;
            default:
                strongFear = 0.72f; strongDelta = 0.22f;
                monFear = 0.48f; monDelta = 0.20f;
                climbTarget = 0.78f; climbDelta = 0.45f;
                cooldown = 22f;
                break;
        }
    }

    /// <summary>
    /// The spawned enemy a player would blame for a scare: close, or in view
    /// and not behind a wall. Enemies the player is facing rate as nearer.
    /// </summary>
    private static EnemyAI FindScaryEnemy(PlayerControllerB local, float maxRange)
    {
        // Returns null when there is no enemy list, player or camera.
        var manager = RoundManager.Instance;
        if (manager == null || manager.SpawnedEnemies == null || local == null
            || local.gameplayCamera == null) return null;

        var t = local.gameplayCamera.transform;
        var round = StartOfRound.Instance;
        // Without a round the mask stays 0, and the wall test below is skipped.
        int mask = round != null ? round.collidersAndRoomMaskAndDefault : 0;

        EnemyAI best = null;
        float bestScore = float.MaxValue;
        foreach (var e in manager.SpawnedEnemies)
        {
            if (e == null || e.isEnemyDead || !e.gameObject.activeInHierarchy) continue;
            // Aims at the eye transform if there is one, otherwise at a point 1.1 m above the
            // enemy's origin.
            Vector3 head = e.eye != null ? e.eye.position : e.transform.position + Vector3.up * 1.1f;
            Vector3 to = head - t.position;
            float dist = to.magnitude;
            // Distances under 0.1 m are skipped, which also keeps the division on the next line
            // away from zero.
            if (dist > maxRange || dist < 0.1f) continue;
            // facing is the cosine between the camera's forward direction and the direction to the
            // enemy: 1 straight ahead, 0 to the side, negative behind.
            float facing = Vector3.Dot(t.forward, to / dist);
            // Within 7 m an enemy counts from any direction; beyond that it must be roughly in
            // front.
            if (dist > 7f && facing < 0.15f) continue; // not in view and not close
            // Within 5 m no line-of-sight test is made, so a monster through a thin wall still
            // counts.
            if (dist > 5f && mask != 0
                && Physics.Linecast(t.position, head, mask, QueryTriggerInteraction.Ignore))
                continue; // behind a wall
            // The lowest score wins. Enemies clearly ahead (facing > 0.35) are scaled by 0.6 and
            // others by 1.15, so one 10 m ahead (score 6) beats one 6 m to the side (score 6.9).
            float score = dist * (facing > 0.35f ? 0.6f : 1.15f);
            if (score < bestScore) { bestScore = score; best = e; }
        }
        return best;
    }

    // ---- monster kills: stamp the local player's hits -------------------
    // EnemyAI.HitEnemyClientRpc is the server→clients echo broadcast for
    // every hit the server counts (it needs no ownership of the enemy), so
    // patching the local client makes "the local player landed at least one
    // hit on this enemy" reliable in multiplayer.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAI), "HitEnemyClientRpc")]
    private static void AfterEnemyHit(EnemyAI __instance, int playerWhoHit)
    {
        if (__instance == null || !ActiveMoon(out var local)) return;
        // Hits by other players are ignored; playerWhoHit is compared with the local client id
        // cast to int.
        if (playerWhoHit != (int)local.playerClientId) return;
        // Stores the time of the latest hit, so each new hit restarts the kill window.
        LocalHits[__instance] = Time.time;
    }

    // ---- ignored kills: small / nuisance enemies ------------------------
    // Small bugs and comedy nuisances spam the kill clip and bury good
    // footage. Filter the enemy's names and class name against the
    // comma-separated token list.
    private static string _cachedIgnoreRaw;

    private static bool ShouldIgnoreKill(EnemyAI enemy)
    {
        // With the filter off, nothing is ignored and every credited kill can clip.
        if (enemy == null || !Settings.ClipIgnoreSmallKills.Value) return false;
        string raw = Settings.ClipIgnoredEnemies.Value ?? "";
        // Tokens are rebuilt only when the setting's text changes. _cachedIgnoreRaw starts null,
        // so the first call always builds them.
        if (raw != _cachedIgnoreRaw)
        {
            _cachedIgnoreRaw = raw;
            // Splits on commas, semicolons or newlines and trims each piece. Example: "alpha,
            // beta;\n" gives ["alpha", "beta"].
            string[] split = raw.Split(new[] { ',', ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>(split.Length);
            foreach (string s in split)
            {
                string tok = s.Trim();
                if (tok.Length > 0) list.Add(tok);
            }
            _cachedIgnoreTokens = list.ToArray();
        }
        // An empty token list never ignores a kill.
        if (_cachedIgnoreTokens.Length == 0) return false;

        // Four names are tried: enemy type name, display name, GameObject name and C# class name;
        // any one matching any token ignores the kill.
        string name = enemy.enemyType != null ? enemy.enemyType.enemyName ?? "" : "";
        string nice = FriendlyMonster(enemy);
        string gameObjectName = enemy.gameObject != null ? enemy.gameObject.name ?? "" : "";
        string typeName = enemy.GetType().Name;
        for (int i = 0; i < _cachedIgnoreTokens.Length; i++)
        {
            string token = _cachedIgnoreTokens[i];
            // Substring match ignoring case, so a token matches any name that contains it.
            if (ContainsIgnoreCase(name, token) || ContainsIgnoreCase(nice, token)
                || ContainsIgnoreCase(gameObjectName, token) || ContainsIgnoreCase(typeName, token))
                return true;
        }
        return false;
    }

    private static bool ContainsIgnoreCase(string haystack, string needle)
    {
        // An empty haystack or needle never matches.
        return !string.IsNullOrEmpty(haystack) && !string.IsNullOrEmpty(needle)
            && haystack.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // ---- close call: heavy damage that nearly kills you -----------------
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    private static void BeforeDamage(PlayerControllerB __instance, out int __state)
    {
        // Saves health before the damage, or -1 when the target is not the local player or is
        // already dead; the postfix skips any value of 0 or below.
        __state = __instance != null && __instance == Client.Local && !__instance.isPlayerDead
            ? __instance.health : -1;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    private static void AfterDamage(PlayerControllerB __instance, int damageNumber,
        bool fallDamage, int __state)
    {
        if (!Settings.ClipCloseCalls.Value || __state <= 0 || __instance == null
            || __instance != Client.Local || __instance.isPlayerDead) return;
        if (!ActiveMoon(out var local)) return;

        // Damage is measured as the health drop, and drops under 25 are ignored.
        int taken = __state - __instance.health;
        if (taken < 25) return;

        // Close calls and bad landings ask for 5s of survival before the
        // clip is kept.
        if (__instance.health <= 20 && CanTrigger("closecall", 30f))
        {
            // Example: 60 HP hit for 45 leaves 15, which is 20 or below, so it is a close call. A
            // 60 to 25 fall (35 taken) is a bad landing. A hit ending at 20 HP or below while
            // "closecall" is cooling down falls through to the landing test. The category string
            // passed here is the same key CanTrigger used.
            Photo.Take(local, $"CLOSE CALL ({__instance.health} HP)", 0.8f, false, false, 5f, "closecall");
            Plugin.Log.LogInfo($"ClipMoments: close call at {__instance.health} HP (verifying 5s survival)");
        }
        else if (fallDamage && taken >= 35 && CanTrigger("fall", 25f))
        {
            Photo.Take(local, "BAD LANDING", 0.8f, false, false, 5f, "fall");
            Plugin.Log.LogInfo($"ClipMoments: bad landing (-{taken} HP, verifying 5s survival)");
        }
    }

    // ---- landmine explosions near the local player ----------------------
    private const float MineRange = 20f;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Landmine), "SpawnExplosion")]
    private static void AfterExplosion(Vector3 explosionPosition)
    {
        if (!Settings.ClipMines.Value || !ActiveMoon(out var local)) return;
        // Distance is measured from the local player's position.
        float dist = Vector3.Distance(local.transform.position, explosionPosition);
        if (dist > MineRange) return;
        if (!CanTrigger("mine", 20f)) return;
        Photo.Take(local, "MINE BLAST", 0.9f, false, false, 4.5f, "mine");
        Plugin.Log.LogInfo($"ClipMoments: explosion {dist:0.0} m away (verifying 4.5s survival)");
    }

    // ---- apparatus taken from its dock ----------------------------------
    private struct WitnessPreState
    {
        /// <summary>
        /// HasPos stays false in the default value, meaning no position was captured.
        /// </summary>
        internal bool HasPos;
        internal Vector3 Pos;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LungProp), "EquipItem")]
    private static void BeforeApparatus(LungProp __instance, out bool __state)
    {
        // True only if the apparatus was docked before EquipItem, so picking it up again after it
        // has been removed never clips.
        __state = __instance != null && __instance.isLungDocked;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(LungProp), "EquipItem")]
    private static void AfterApparatus(LungProp __instance, bool __state)
    {
        if (!Settings.ClipSpecial.Value || !__state || __instance == null) return;
        if (!ActiveMoon(out var local)) return;
        // The puller always clips; anyone else only from close range.
        bool mine = __instance.playerHeldBy == local;
        // Someone else's pull clips only within 16 m of the apparatus.
        if (!mine && Vector3.Distance(local.transform.position, __instance.transform.position) > 16f)
            return;
        if (!CanTrigger("apparatus", 30f)) return;
        Photo.Take(local, mine ? "PULLED APPARATUS" : "APPARATUS PULLED");
        Plugin.Log.LogInfo($"ClipMoments: apparatus pulled (self={mine})");
    }

    // ---- "I saw them die" witness clip ----------------------------------
    private const float WitnessRange = 28f;   // camera → dying player
    private const float WitnessClose = 14f;   // "up close" — skips the gaze test

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
    private static void BeforeCrewmateDeath(int playerId, out WitnessPreState __state)
    {
        // The default leaves HasPos false, so the postfix falls back to the body position.
        __state = default;
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null
            || playerId < 0 || playerId >= round.allPlayerScripts.Length) return;
        var dying = round.allPlayerScripts[playerId];
        if (dying == null || dying == Client.Local) return;
        // Takes a point 1.2 m above the player's position before KillPlayerClientRpc runs.
        Vector3 pos = dying.transform.position + Vector3.up * 1.2f;
        __state = new WitnessPreState { HasPos = true, Pos = pos };
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
    private static void AfterCrewmateDeath(int playerId, WitnessPreState __state)
    {
        if (!Settings.ClipWitness.Value || !ActiveMoon(out var local)) return;
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null
            || playerId < 0 || playerId >= round.allPlayerScripts.Length) return;
        var dying = round.allPlayerScripts[playerId];
        if (dying == null || dying == local) return;
        if (local.gameplayCamera == null) return;

        var camT = local.gameplayCamera.transform;
        // Uses 0.4 m above an active dead body if there is one, otherwise 1.2 m above the player's
        // transform.
        Vector3 corpse = dying.deadBody != null && dying.deadBody.gameObject.activeInHierarchy
            ? dying.deadBody.transform.position + Vector3.up * 0.4f
            : dying.transform.position + Vector3.up * 1.2f;
        // Prefer the position from just before the death when it's nearer.
        Vector3 deathPos = corpse;
        // Squared distances are compared, which avoids square roots and gives the same order.
        if (__state.HasPos && (__state.Pos - camT.position).sqrMagnitude
            < (corpse - camT.position).sqrMagnitude)
            deathPos = __state.Pos;
        Vector3 toDying = deathPos - camT.position;
        float dist = toDying.magnitude;
        if (dist > WitnessRange) return;
        // They must have been close, or in view and not behind a wall.
        bool close = dist <= WitnessClose && Mathf.Abs(toDying.y) <= 7f;
        if (!close)
        {
            // The Max guard prevents division by zero; a cosine below 0.12 means the death was not
            // in view.
            if (Vector3.Dot(camT.forward, toDying / Mathf.Max(0.01f, dist)) < 0.12f) return;
            // Any collider on the mask between camera and death point means it was behind a wall.
            if (Physics.Linecast(camT.position, deathPos, round.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)) return;
        }
        // Witness clips are checked for cooldown last, after every visibility test has passed.
        if (!CanTrigger("witness", 8f)) return;

        string who = CleanName(dying.playerUsername);
        Photo.Take(local, $"SAW {who} DIE", 1.2f);
        Plugin.Log.LogInfo($"ClipMoments: witnessed {who}'s death from {dist:0.0} m (close={close})");
    }

    // ---- found a body: mark the detection call --------------------------
    // A fear jump raised inside this call is credited as finding the body.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DeadBodyInfo), "DetectIfSeenByLocalPlayer")]
    private static void BeforeBodyDetect(DeadBodyInfo __instance) => _inBodyDetect = __instance;

    /// <summary>
    /// A finalizer runs even when the original method throws, so _inBodyDetect never stays set
    /// after the call.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(DeadBodyInfo), "DetectIfSeenByLocalPlayer")]
    private static void AfterBodyDetect() => _inBodyDetect = null;

    /// <summary>
    /// Starts empty; ShouldIgnoreKill replaces it whenever the setting text changes.
    /// </summary>
    private static string[] _cachedIgnoreTokens = System.Array.Empty<string>();

    // ---- clip ranking ---------------------------------------------------
    internal static int Priority(string why)
    {
        // Higher means more important. Examples: "SAW CREWMATE DIE" gives 95 and "KILLED
        // COIL-HEAD" gives 84. An empty reason gives 50, and any unrecognised reason gives 100,
        // above every named one.
        if (string.IsNullOrEmpty(why)) return 50;
        if (why.StartsWith("SAW ", System.StringComparison.OrdinalIgnoreCase)) return 95;
        if (why == "HIGHLIGHT") return 92;
        if (why.StartsWith("JUMPSCARE", System.StringComparison.OrdinalIgnoreCase)) return 90;
        if (why == "SOLE SURVIVOR") return 88;
        if (why.StartsWith("FOUND ", System.StringComparison.OrdinalIgnoreCase)) return 86;
        if (why.StartsWith("KILLED ", System.StringComparison.OrdinalIgnoreCase)) return 84;
        if (why == "MINE BLAST") return 82;
        if (why.StartsWith("CLOSE CALL", System.StringComparison.OrdinalIgnoreCase)) return 78;
        if (why == "PULLED APPARATUS" || why == "APPARATUS PULLED") return 72;
        if (why == "BAD LANDING") return 68;
        return 100;
    }

    // ---- display names --------------------------------------------------
    private static string FriendlyMonster(EnemyAI enemy)
    {
        if (enemy == null) return "MONSTER";
        // Uses the enemy type name when there is a type, otherwise the object's name; either may
        // be null, which ContainsIgnoreCase treats as no match.
        string raw = enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.name;
        // Checks run in order and the first match wins, by C# type or by name substring; names
        // matching nothing go through CleanMonster.
        if (enemy is SpringManAI || ContainsIgnoreCase(raw, "Spring")) return "COIL-HEAD";
        if (enemy is FlowermanAI || ContainsIgnoreCase(raw, "Flowerman")) return "BRACKEN";
        if (enemy is DressGirlAI || string.Equals(raw?.Trim(), "Girl", System.StringComparison.OrdinalIgnoreCase))
            return "GHOST GIRL";
        if (enemy is MaskedPlayerEnemy || ContainsIgnoreCase(raw, "Masked")) return "MASKED";
        if (ContainsIgnoreCase(raw, "Crawler")) return "THUMPER";
        if (ContainsIgnoreCase(raw, "MouthDog")) return "EYELESS DOG";
        if (ContainsIgnoreCase(raw, "ForestGiant")) return "FOREST GIANT";
        if (ContainsIgnoreCase(raw, "Centipede")) return "SNARE FLEA";
        if (ContainsIgnoreCase(raw, "Puffer")) return "SPORE LIZARD";
        if (ContainsIgnoreCase(raw, "RadMech")) return "OLD BIRD";
        if (ContainsIgnoreCase(raw, "Clay Surgeon")) return "BARBER";
        if (ContainsIgnoreCase(raw, "Bush Wolf")) return "KIDNAPPER FOX";
        if (ContainsIgnoreCase(raw, "FlowerSnake")) return "TULIP SNAKE";
        return CleanMonster(raw);
    }

    private static string CleanName(string name)
    {
        // Blank names become CREWMATE. Otherwise the name is trimmed, upper-cased, stripped of < >
        // , ; and cut to 14 characters. Example: " crew<one>; " becomes "CREWONE".
        if (string.IsNullOrWhiteSpace(name)) return "CREWMATE";
        name = name.Trim().ToUpperInvariant().Replace("<", "").Replace(">", "").Replace(",", "").Replace(";", "");
        return name.Length <= 14 ? name : name.Substring(0, 14);
    }

    private static string CleanMonster(string name)
    {
        // Same cleanup as CleanName, but with MONSTER for blank names and an 18-character limit.
        if (string.IsNullOrWhiteSpace(name)) return "MONSTER";
        name = name.Trim().ToUpperInvariant().Replace("<", "").Replace(">", "").Replace(",", "").Replace(";", "");
        return name.Length <= 18 ? name : name.Substring(0, 18);
    }
}
