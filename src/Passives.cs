/*
 * Applies passive skill effects through a per-frame Tick, Harmony patches on game methods, and
 * host-side checks for heals and revives. Tick runs two throttled jobs: a route to the nearest
 * fire exit, and red radar dots for spawned monsters. The patches scale noise, lighten carried
 * weight for one Update, add stuns to melee hits and drop car damage. Trap helpers find what a
 * TerminalAccessibleObject controls and run it with Hacking set. HostSkill returns a refusal
 * string or null after approving a request, and OnSkill carries out the Skill that results. All
 * state is static: throttle times, exit cache, radar dots, weight bookkeeping and host heal times.
 */
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace BrariDex
{
    internal static class Passives
    {
        internal const float SkillRange = 4f;
        /// <summary>
        /// Radius in world units around the hacked terminal inside which a level 3 overclock also
        /// runs every other trap terminal.
        /// </summary>
        private const float AreaHack = 8f;
        private const int HealAmount = 30;
        /// <summary>
        /// Length of the stun added to a shovel or knife hit by a player who owns stun_hits.
        /// </summary>
        private const float StunSeconds = 0.6f;
        /// <summary>
        /// Chance that each single point of car damage is dropped: a point is kept only when
        /// Random.value is at least this.
        /// </summary>
        private const float MechanicSave = 0.6f;

        /// <summary>
        /// Refs to the terminal object's private cooldown timer and cooldown flag, read and written
        /// directly by Hack and HoldOff.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<TerminalAccessibleObject, float> CodeTimer =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, float>("currentCooldownTimer");
        private static readonly HarmonyLib.AccessTools.FieldRef<TerminalAccessibleObject, bool> CodeCooling =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("inCooldown");

        /// <summary>
        /// Ref to the landmine's private armed flag, read by TrapIsOn.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Landmine, bool> MineArmed =
            AccessTools.FieldRefAccess<Landmine, bool>("mineActivated");
        // Set while one of ours runs a terminal, so what it switches is known to be ours.
        internal static bool Hacking;

        /// <summary>
        /// Time.time before which Pathfinder does nothing, so its NavMesh work runs at most every
        /// 0.5 seconds.
        /// </summary>
        private static float _nextExit;
        /// <summary>
        /// Time.time before which RadarPing does nothing, giving it a one second period.
        /// </summary>
        private static float _nextRadar;
        /// <summary>
        /// Map seed the Exits cache was built for; a different seed forces a rebuild.
        /// </summary>
        private static int _exitsFor;
        private static readonly System.Collections.Generic.List<EntranceTeleport> Exits = new System.Collections.Generic.List<EntranceTeleport>();
        /// <summary>
        /// Route length limit by pathfinder level 1 to 3, indexed by the clamped level minus one.
        /// </summary>
        private static readonly float[] PathfinderReach = { 50f, 100f, 150f };

        // ---- Weight ----
        private static GameNetcodeStuff.PlayerControllerB _weighed;
        /// <summary>
        /// The player's true carryWeight saved by Lighter; -1 means no lightened Update is pending
        /// for Heavier to undo.
        /// </summary>
        private static float _realWeight = -1f;
        /// <summary>
        /// Factor Lighter used, kept so Heavier can work out exactly what it had written.
        /// </summary>
        private static float _weightFactor = 1f;

        private static bool LocalOwns(string node)
        {
            return Client.Owns(Client.Local, node);
        }

        /// <summary>
        /// Both jobs keep their own timers, so calling this every frame costs little between their
        /// runs.
        /// </summary>
        internal static void Tick()
        {
            Pathfinder();
            RadarPing();
        }

        // ---- Pathfinder: the way to the nearest fire exit ----
        private static void Pathfinder()
        {
            GameNetcodeStuff.PlayerControllerB local = Client.Local;
            bool owned = local != null && LocalOwns("pathfinder");
            bool overwatched = !owned && CrewSkills.Overwatched(local);
            // With no player, outside the factory, dead, or neither owning the skill nor
            // overwatched, both displays are told to clear before the throttle is checked, so they
            // clear at once.
            if (local == null || !local.isInsideFactory || local.isPlayerDead || (!owned && !overwatched))
            {
                Hud.Exit(false, 0f, true, default(Vector3), 0f, 0);
                CrewSkills.OpsExit(false, 0f, default(Vector3));
                return;
            }
            if (Time.time < _nextExit)
            {
                return;
            }
            _nextExit = Time.time + 0.5f;

            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // Rebuilt on a new map seed or when empty; only the interior side of each door is
            // kept, the one whose isEntranceToBuilding is false, and only if it has an
            // entrancePoint.
            if (_exitsFor != seed || Exits.Count == 0)
            {
                Exits.Clear();
                Exits.AddRange(UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .Where(door => !door.isEntranceToBuilding && door.entrancePoint != null));
                _exitsFor = seed;
            }

            var path = new NavMeshPath();
            float best = float.MaxValue;
            Vector3 next = Vector3.zero;
            Vector3 goal = Vector3.zero;
            bool walkable = false;
            EntranceTeleport nearest = null;
            foreach (EntranceTeleport exit in Exits)
            {
                if (exit == null)
                {
                    continue;
                }
                Vector3 door = exit.entrancePoint.position;
                // The door is snapped to the NavMesh within 3 units first, since CalculatePath
                // needs ends on the mesh.
                if (NavMesh.SamplePosition(door, out NavMeshHit hit, 3f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(local.transform.position, hit.position, NavMesh.AllAreas, path)
                    && path.status != NavMeshPathStatus.PathInvalid
                    && path.corners.Length != 0)
                {
                    Vector3[] corners = path.corners;
                    // Length is the sum of the corner-to-corner legs plus the gap from the last
                    // corner to the snapped door point; for corners A, B and C it is AB + BC + C
                    // to door.
                    float length = Vector3.Distance(corners[corners.Length - 1], hit.position);
                    for (int k = 1; k < corners.Length; k++)
                    {
                        length += Vector3.Distance(corners[k - 1], corners[k]);
                    }
                    // A walkable route always beats a straight-line guess: the first walkable one
                    // replaces any straight-line best even if longer, and after that only a
                    // shorter walkable one wins.
                    if (!walkable || length < best)
                    {
                        best = length;
                        // The HUD points at the first turn after the player's own position, or
                        // straight at the door when the path has one corner.
                        next = corners.Length > 1 ? corners[1] : hit.position;
                        goal = hit.position;
                        walkable = true;
                        nearest = exit;
                    }
                }
                else if (!walkable)
                {
                    // No path yet: fall back to a straight line.
                    float straight = Vector3.Distance(local.transform.position, door);
                    if (straight < best)
                    {
                        best = straight;
                        next = goal = door;
                        nearest = exit;
                    }
                }
            }

            // best stays at MaxValue only when Exits has no live door.
            if (best == float.MaxValue)
            {
                Hud.Exit(false, 0f, true, default(Vector3), 0f, 0);
                CrewSkills.OpsExit(false, 0f, default(Vector3));
                return;
            }
            // An overwatched player's route goes to CrewSkills.OpsExit instead of the HUD.
            if (overwatched)
            {
                Hud.Exit(false, 0f, true, default(Vector3), 0f, 0);
                CrewSkills.OpsExit(true, best, next);
                return;
            }
            CrewSkills.OpsExit(false, 0f, default(Vector3));
            // Level 0 clamps to 1, so the limit is 50; level 2 gives 100. A route longer than the
            // limit hides the arrow.
            if (best > PathfinderReach[Mathf.Clamp(Client.LevelOf(local, "pathfinder"), 1, PathfinderReach.Length) - 1])
            {
                Hud.Exit(false, 0f, true, default(Vector3), 0f, 0);
                return;
            }
            // The height difference to the door lets the HUD say whether the exit is above or
            // below.
            Hud.Exit(true, best, walkable, next, goal.y - local.transform.position.y, FieldSkills.ExitTag(nearest));
        }

        // ---- Patches ----
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoundManager), "PlayAudibleNoise")]
        private static void QuietFeet(Vector3 noisePosition, ref float noiseRange, int noiseID)
        {
            // Only noises played with that ID are scaled, by the local player's Voice perk,
            // whoever made them.
            if (noiseID == 75 && Client.Local != null)
            {
                noiseRange *= Perks.Voice(Client.Local);
            }
        }

        // The carried weight is lightened for the frame's Update and put back after it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
        private static void Lighter(GameNetcodeStuff.PlayerControllerB __instance)
        {
            // Only the owning client changes its weight, and a carryWeight of 1 or less means
            // nothing extra is carried.
            if (!__instance.IsOwner || __instance.carryWeight <= 1f)
            {
                return;
            }
            float factor = Perks.Weight(__instance);
            if (Mathf.Approximately(factor, 1f))
            {
                return;
            }
            _weighed = __instance;
            _weightFactor = factor;
            _realWeight = __instance.carryWeight;
            // Only the part above 1 is scaled: a real 1.5 with factor 0.5 becomes 1.25 for this
            // Update.
            __instance.carryWeight = 1f + (_realWeight - 1f) * factor;
        }

        /// <summary>
        /// A finalizer runs even when Update throws, so the real weight is always put back.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
        private static void Heavier(GameNetcodeStuff.PlayerControllerB __instance)
        {
            // Skips players Lighter left alone, and any call after the weight was already put
            // back.
            if (_weighed != __instance || _realWeight < 0f)
            {
                return;
            }
            float lightened = 1f + (_realWeight - 1f) * _weightFactor;
            // Whatever Update itself added or dropped is kept.
            __instance.carryWeight = _realWeight + (__instance.carryWeight - lightened);
            _weighed = null;
            _realWeight = -1f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyAI), "HitEnemyClientRpc")]
        private static void StunHit(EnemyAI __instance, int playerWhoHit)
        {
            StartOfRound start = StartOfRound.Instance;
            // playerWhoHit is checked against the player array before it is used as an index;
            // negative values give nothing.
            if (start == null || playerWhoHit < 0 || playerWhoHit >= start.allPlayerScripts.Length || __instance.isEnemyDead)
            {
                return;
            }
            if (__instance.enemyType == null || !__instance.enemyType.canBeStunned)
            {
                return;
            }
            GameNetcodeStuff.PlayerControllerB hitter = start.allPlayerScripts[playerWhoHit];
            GrabbableObject held = hitter != null ? hitter.currentlyHeldObjectServer : null;
            // Only a held shovel or knife counts, and only for a hitter who owns stun_hits.
            if ((!(held is Shovel) && !(held is KnifeItem)) || !Client.Owns(hitter, "stun_hits"))
            {
                return;
            }
            __instance.SetEnemyStunned(true, StunSeconds, hitter);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(VehicleController), "DealPermanentDamage")]
        private static bool SturdyCar(VehicleController __instance, ref int damageAmount)
        {
            // Returning true leaves the game's damage unchanged when no mechanic is driving or
            // there is no damage.
            if (damageAmount <= 0 || __instance.currentDriver == null || !Client.Owns(__instance.currentDriver, "mechanic"))
            {
                return true;
            }
            int kept = 0;
            // Each point is rolled on its own, so 5 damage keeps 2 points on average.
            for (int i = 0; i < damageAmount; i++)
            {
                if (UnityEngine.Random.value >= MechanicSave)
                {
                    kept++;
                }
            }
            damageAmount = kept;
            // When every point is dropped, false skips the game's method entirely, since there is
            // nothing left to apply.
            return kept > 0;
        }

        // ---- Radar Ping: the map shows the monsters that are loose ----
        private static readonly System.Collections.Generic.Dictionary<EnemyAI, GameObject> Dots =
            new System.Collections.Generic.Dictionary<EnemyAI, GameObject>();

        internal static bool RadarShowsMonsters
        {
            get
            {
                // True if any online player in the latest record has radar_ping, so one crew
                // member's skill shows dots to everyone running this.
                foreach (var record in Client.Latest.Players)
                {
                    if (record.Online && record.Has("radar_ping"))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private static void RadarPing()
        {
            if (Time.time < _nextRadar)
            {
                return;
            }
            _nextRadar = Time.time + 1f;

            StartOfRound start = StartOfRound.Instance;
            var enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            // Dots are shown only during a round with a spawned-enemy list and some online owner
            // of radar_ping.
            bool show = start != null && enemies != null && !start.inShipPhase && RadarShowsMonsters;

            // Dots of dead or vanished monsters go, and all of them once the radar is off.
            foreach (var entry in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<EnemyAI, GameObject>>(Dots))
            {
                // Unity's null check is also true for destroyed objects, so despawned monsters and
                // dots removed elsewhere are cleaned up here.
                if (entry.Key == null || entry.Value == null || entry.Key.isEnemyDead || !show)
                {
                    if (entry.Value != null)
                    {
                        UnityEngine.Object.Destroy(entry.Value);
                    }
                    Dots.Remove(entry.Key);
                }
            }
            if (!show)
            {
                return;
            }

            // The game's own radar dot, colored red and tracking each monster.
            Animator template = Client.Local != null ? Client.Local.mapRadarDotAnimator : null;
            if (template == null)
            {
                return;
            }
            foreach (EnemyAI enemy in enemies)
            {
                // ContainsKey keeps one dot per monster across repeated runs.
                if (enemy != null && !enemy.isEnemyDead && !Dots.ContainsKey(enemy))
                {
                    Dots[enemy] = NewDot(template.gameObject, enemy);
                }
            }
        }

        private static GameObject NewDot(GameObject template, EnemyAI monster)
        {
            // Into the monster, so it tracks it in the game's radar plane and moves where it moves.
            GameObject dot = UnityEngine.Object.Instantiate(template, monster.transform);
            dot.name = "BrariDex Radar Dot";
            dot.transform.position = monster.transform.position + Vector3.up;
            dot.transform.rotation = template.transform.rotation;
            dot.SetActive(true);

            // Animators are removed so the template's animation can't override the new position or
            // color.
            foreach (var animator in dot.GetComponentsInChildren<Animator>(true))
            {
                UnityEngine.Object.Destroy(animator);
            }
            Color red = new Color(1f, 0.15f, 0.1f, 1f);
            foreach (var renderer in dot.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                // Reading renderer.material gives this renderer its own material copy, so the
                // template's dot keeps its color.
                Material material = renderer.material;
                // Each common shader color name is tried, since HasProperty decides which this
                // material has.
                foreach (string property in new[] { "_UnlitColor", "_BaseColor", "_Color", "_EmissiveColor" })
                {
                    if (material.HasProperty(property))
                    {
                        material.SetColor(property, red);
                    }
                }
            }

            return dot;
        }

        // What a terminal switches off: a turret, a mine or a spike roof trap.
        internal static string TrapName(TerminalAccessibleObject code)
        {
            // Returns null for big doors and for terminals with no turret, mine or spike roof trap
            // found.
            switch (TrapOf(code))
            {
                case Turret _: return "TURRET";
                case Landmine _: return "MINE";
                case SpikeRoofTrap _: return "SPIKE TRAP";
                default: return null;
            }
        }

        // What the terminal's event targets, else what sits on it, below it or above it.
        internal static UnityEngine.Component TrapOf(TerminalAccessibleObject code)
        {
            // Big doors are never treated as traps.
            if (code == null || code.isBigDoor)
            {
                return null;
            }
            var ev = code.terminalCodeEvent;
            for (int i = 0; ev != null && i < ev.GetPersistentEventCount(); i++)
            {
                if (ev.GetPersistentTarget(i) is UnityEngine.Component c)
                {
                    var trap = TrapOn(c.gameObject);
                    if (trap != null)
                    {
                        return trap;
                    }
                }
            }
            // Search order: event targets, the terminal object itself, then its children or
            // parents for a turret, then a mine, then a spike trap. The first hit wins.
            return TrapOn(code.gameObject) ?? Near<Turret>(code) ?? Near<Landmine>(code) ?? Near<SpikeRoofTrap>(code);
        }

        private static UnityEngine.Component TrapOn(GameObject on)
        {
            // The first operand is cast to Component so the ?? chain has one type.
            return (UnityEngine.Component)on.GetComponent<Turret>() ?? (UnityEngine.Component)on.GetComponent<Landmine>() ?? on.GetComponent<SpikeRoofTrap>();
        }

        private static UnityEngine.Component Near<T>(TerminalAccessibleObject code) where T : UnityEngine.Component
        {
            return (UnityEngine.Component)code.GetComponentInChildren<T>() ?? code.GetComponentInParent<T>();
        }

        internal static bool TrapIsOn(UnityEngine.Component trap)
        {
            switch (trap)
            {
                case Turret turret: return turret.turretActive;
                // A mine counts as on only if it hasn't exploded and its private armed flag is
                // set.
                case Landmine mine: return !mine.hasExploded && MineArmed(mine);
                case SpikeRoofTrap spike: return spike.trapActive;
                default: return false;
            }
        }

        // A trap is switched off by running its terminal.
        internal static void HackTrap(TerminalAccessibleObject code, GameNetcodeStuff.PlayerControllerB player)
        {
            if (code == null || player == null)
            {
                return;
            }
            int level = Client.LevelOf(player, "overclock");
            var switchedOff = new System.Collections.Generic.List<TerminalAccessibleObject>();
            // On-state is checked before Hack runs, so switchedOff lists only traps this call
            // turned off.
            if (TrapIsOn(TrapOf(code)))
            {
                switchedOff.Add(code);
            }
            Hack(code, level);
            // At level 3 every trap terminal near this one goes with it.
            if (level >= 3)
            {
                // Every terminal in the scene is scanned and filtered by having a trap and lying
                // within AreaHack of this one.
                foreach (var terminal in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                {
                    if (terminal != code
                        && TrapOf(terminal) != null
                        && Vector3.Distance(terminal.transform.position, code.transform.position) <= AreaHack)
                    {
                        if (TrapIsOn(TrapOf(terminal)))
                        {
                            switchedOff.Add(terminal);
                        }
                        Hack(terminal, level);
                    }
                }
            }
            // Only the local player's own hack with field_hacker reports the switched-off list.
            if (player == Client.Local && Client.Owns(player, "field_hacker"))
            {
                JointOps.Hacked(switchedOff);
            }
        }

        // Held windows stretch, they don't stack.
        internal static void HoldOff(TerminalAccessibleObject code, float seconds)
        {
            // Only a terminal already cooling is held; the larger time wins. With 10 left, HoldOff
            // 25 sets 25, and a later HoldOff 20 leaves 25.
            if (code != null && CodeCooling(code))
            {
                CodeTimer(code) = Mathf.Max(CodeTimer(code), seconds);
            }
        }

        internal static void SwitchOff(TerminalAccessibleObject code)
        {
            if (code != null)
            {
                // Level 0 runs the terminal with no added cooldown.
                Hack(code, 0);
            }
        }

        private static void Hack(TerminalAccessibleObject code, int overclock)
        {
            // Whether the terminal was cooling before, so only a cooldown this call starts gets
            // the bonus.
            bool cooled = CodeCooling(code);
            // Hacking is set around the call and cleared in finally, so it is false again even if
            // the terminal throws.
            Hacking = true;
            try
            {
                code.CallFunctionFromTerminal();
            }
            finally
            {
                Hacking = false;
            }
            // Overclock keeps a freshly switched trap off 30s longer per level.
            if (overclock > 0 && !cooled && CodeCooling(code) && code.codeAccessCooldownTimer > 0f)
            {
                // Level 2 on a terminal that just started cooling adds 60 seconds.
                CodeTimer(code) += 30f * overclock;
            }
        }

        internal static int RevivesAllowed(PlayerRecord record)
        {
            // Without revive it is 0; with it, 1 plus field_surgeon level capped at 2, so 1 to 3
            // revives.
            return record.Has("revive") ? 1 + Mathf.Min(2, record.LevelOf("field_surgeon")) : 0;
        }

        internal static bool RevivesAnywhere(PlayerRecord record)
        {
            // At field_surgeon level 3 a body need not be in the ship to be revived.
            return record.LevelOf("field_surgeon") >= 3;
        }

        // ---- Host: checks a heal or revive before it is carried out ----

        internal static string HostSkill(PlayerRecord record, ulong sender, Ask ask)
        {
            StartOfRound start = StartOfRound.Instance;
            // The target index is range-checked before any lookup.
            if (start == null || ask.Target < 0 || ask.Target >= start.allPlayerScripts.Length)
            {
                return "NO TARGET";
            }

            GameNetcodeStuff.PlayerControllerB user = null;
            // The sender is found among controlled players by client id; no match gives the
            // not-while-dead reply.
            foreach (var player in start.allPlayerScripts)
            {
                if (player != null && player.isPlayerControlled && player.actualClientId == sender)
                {
                    user = player;
                    break;
                }
            }
            if (user == null)
            {
                return "NOT WHILE DEAD";
            }
            // Taunt needs no other target and is handed to Specialties with the user found.
            if (ask.Kind == "taunt")
            {
                return Specialties.HostTaunt(record, user);
            }
            GameNetcodeStuff.PlayerControllerB target = start.allPlayerScripts[ask.Target];
            // A player can't heal or revive themselves.
            if (target == null || user == target)
            {
                return "NO TARGET";
            }

            if (ask.Kind == "heal")
            {
                if (!record.Has("field_medic"))
                {
                    return "NEEDS FIELD MEDIC";
                }
                if (!target.isPlayerControlled || target.isPlayerDead)
                {
                    return "NOTHING TO HEAL";
                }
                if (Vector3.Distance(user.transform.position, target.transform.position) > 6f)
                {
                    return "TOO FAR";
                }
                // The client throttles this; the host is the one that decides it's allowed.
                if (HostHeals.TryGetValue(record.Id, out float last) && Time.time - last < Abilities.Wait(record, "heal") - 1f)
                {
                    return "NOT READY";
                }
                HostHeals[record.Id] = Time.time;
                JointOps.Triage(record, user, target);
                // Teamwork review and save pay are given only when the healed player was
                // critically injured.
                if (target.criticallyInjured)
                {
                    Reviews.Teamwork(record, "heal");
                    SavePay.Pay(record, user, target, "heal");
                }
                // Heal size by field_medic level clamped to 1 to 3 gives 30, 45 or 60.
                Abilities.Approve(record, new Skill { Kind = "heal", Target = ask.Target, By = (int)user.playerClientId, X = HealBy[Mathf.Clamp(record.LevelOf("field_medic"), 1, 3) - 1] });
                return null;
            }

            DeadBodyInfo body = target.deadBody;
            if (!record.Has("revive"))
            {
                return "NEEDS REVIVE";
            }
            var use = CrewSkills.UsesOf(record, "revive", true);
            // RevivesUsed lives on the record UsesOf returns, and the limit is taken from it.
            if (use.RevivesUsed >= RevivesAllowed(use))
            {
                return "NO REVIVES LEFT";
            }
            if (!target.isPlayerDead || body == null)
            {
                return "NOTHING TO REVIVE";
            }
            if (!body.isInShip && !RevivesAnywhere(record))
            {
                return "BRING THE BODY TO THE SHIP";
            }
            if (Vector3.Distance(user.transform.position, body.transform.position) > 6f)
            {
                return "TOO FAR";
            }
            // The use is counted only after every check has passed.
            use.RevivesUsed++;
            Reviews.Teamwork(record, "revive");
            SavePay.Pay(record, user, target, "revive");

            Vector3 spot = user.transform.position;
            // The medic's position is sent, so the revived player appears beside them.
            Net.SkillToAll(new Skill { Kind = "revive", Target = ask.Target, By = (int)user.playerClientId, X = spot.x, Y = spot.y, Z = spot.z });
            CrewSkills.Revived(record, use, target);
            // The corpse goes with it.
            var corpse = body.grabBodyObject;
            if (corpse != null && corpse.NetworkObject != null && corpse.NetworkObject.IsSpawned)
            {
                corpse.NetworkObject.Despawn(true);
            }
            // Saved and broadcast after the revive so the new use count goes out.
            Host.Save(false);
            Host.Broadcast();
            return null;
        }

        internal static void OnSkill(Skill skill)
        {
            SkillPresence.Show(skill);

            // Abilities gets the skill first; true means it was handled there and nothing below
            // runs.
            if (Abilities.OnSkill(skill))
            {
                return;
            }

            StartOfRound start = StartOfRound.Instance;
            if (skill == null || start == null || skill.Target < 0 || skill.Target >= start.allPlayerScripts.Length)
            {
                return;
            }
            GameNetcodeStuff.PlayerControllerB target = start.allPlayerScripts[skill.Target];
            // By is range-checked on its own; a bad value gives a null medic, not a refusal.
            GameNetcodeStuff.PlayerControllerB by = skill.By >= 0 && skill.By < start.allPlayerScripts.Length ? start.allPlayerScripts[skill.By] : null;

            if (skill.Kind == "heal")
            {
                // A positive X carries the host's chosen heal; otherwise the 30 default is used.
                Heal(target, by, skill.X > 0 ? Mathf.RoundToInt(skill.X) : HealAmount);
            }
            else if (skill.Kind == "revive")
            {
                Revive(target, new Vector3(skill.X, skill.Y, skill.Z), by);
            }
            else if (skill.Kind == "taunt")
            {
                // A positive Y sets the taunt length; otherwise Specialties' default is used.
                Specialties.Taunt(target, skill.X, skill.Y > 0 ? skill.Y : Specialties.TauntSeconds);
            }
            else if (skill.Kind == "lifeline")
            {
                Specialties.LifelineBegin(target, by);
            }
        }

        // ---- Field Medic ----
        private static readonly int[] HealBy = { 30, 45, 60 };
        private static readonly System.Collections.Generic.Dictionary<string, float> HostHeals =
            new System.Collections.Generic.Dictionary<string, float>();

        /// <summary>
        /// Runs only on the target's own client, which owns its health.
        /// </summary>
        private static void Heal(GameNetcodeStuff.PlayerControllerB target, GameNetcodeStuff.PlayerControllerB by, int amount)
        {
            if (target != Client.Local || target.isPlayerDead)
            {
                return;
            }
            int max = Health.Max(target);
            if (target.health >= max)
            {
                return;
            }
            // Health is capped at Health.Max: 80 health healed 45 with max 100 gives 100.
            target.health = Mathf.Min(max, target.health + amount);
            // Critical state is cleared once health reaches 20, matching the heal's intent.
            if (target.health >= 20 && (target.criticallyInjured || target.bleedingHeavily))
            {
                target.MakeCriticallyInjured(false);
            }

            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.UpdateHealthUI(target.health, false);
                HudLane.Status("PATCHED UP  ·  " + (by?.playerUsername ?? "A MEDIC").ToUpperInvariant(), Ui.Main, 2.5f, true, Cue.Tip);
            }
        }

        // ---- Field Surgeon ----
        // The Interns' revive, reached by name because that mod isn't a dependency.
        private static readonly System.Type InternsType = HarmonyLib.AccessTools.TypeByName("MoreShipUpgrades.UpgradeComponents.Commands.Interns");
        private static readonly System.Reflection.MethodInfo InternsRevive =
            InternsType != null ? HarmonyLib.AccessTools.Method(InternsType, "ReviveTargetedPlayer") : null;

        private static void Revive(GameNetcodeStuff.PlayerControllerB target, Vector3 spot, GameNetcodeStuff.PlayerControllerB by)
        {
            if (target == null || !target.isPlayerDead)
            {
                return;
            }
            // The mod's static instance is read by reflection; without it or its revive method, a
            // warning is logged and nothing happens.
            object interns = InternsType != null ? HarmonyLib.AccessTools.Field(InternsType, "instance")?.GetValue(null) : null;
            if (interns == null || InternsRevive == null)
            {
                Plugin.Log.LogWarning("Passives: Lategame Upgrades' revive isn't there, so the Medic's Revive did nothing");
                return;
            }

            var tr = Traverse.Create(interns);
            // The mod's own revive spends its usages and timers; they are put back afterwards.
            int usages = tr.Field("currentUsages").GetValue<int>();
            float revivalTimer = tr.Field("revivalTimer").GetValue<float>();
            float teleport = tr.Field("allowTeleportTimer").GetValue<float>();
            var body = target.deadBody;

            try
            {
                InternsRevive.Invoke(interns, new object[] { target });
            }
            catch (Exception ex)
            {
                // Invoke wraps thrown errors, so the inner exception's message is logged when
                // present.
                Plugin.Log.LogWarning($"Passives: reviving {target.playerUsername} failed: {ex.InnerException?.Message ?? ex.Message}");
                return;
            }
            tr.Field("currentUsages").SetValue(usages);
            tr.Field("revivalTimer").SetValue(revivalTimer);
            tr.Field("allowTeleportTimer").SetValue(teleport);
            (tr.Field("recentlyInterned").GetValue() as System.Collections.IList)?.Remove(target);
            if (body != null)
            {
                body.DeactivateBody(false);
            }

            // The revived player is placed where the medic is.
            target.isInsideFactory = by != null && by.isInsideFactory;
            target.isInHangarShipRoom = by == null || by.isInHangarShipRoom;
            target.isInElevator = by == null || by.isInElevator;
            if (target == Client.Local)
            {
                // Only the revived player's own client moves them to the sent spot.
                target.TeleportPlayer(spot, false, 0f, false, true);
                HudLane.Status("BACK ON THE JOB  ·  " + (by?.playerUsername ?? "A MEDIC").ToUpperInvariant(), Ui.Main, 3f, true, Cue.Tip);
            }
            Plugin.Log.LogInfo($"Passives: {by?.playerUsername} revived {target.playerUsername}");
        }
    }
}
