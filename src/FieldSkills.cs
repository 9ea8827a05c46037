/*
 * Adds player skills to a networked Unity game through one request, approve and show pipeline. For
 * each ability, a Find function turns the local player's aim into a Use. The matching Host
 * function checks that request again on the host and either returns a refusal string or calls
 * Abilities.Approve with a Skill. OnSkill handlers then apply that Skill on each client that
 * receives it. Host-side tables (HostUsed, HostCovers, HostDamaged, Lockouts, Rigged, Sentries)
 * sit beside client-side ones (Covers, SeenLockouts, Lures, Flares), and Tick must run every frame
 * to advance walks, expire covers, fire the automatic beam and poll rigged mines. Harmony patches
 * on player damage, flashlights, landmines and turrets connect these tables to the game's own
 * behaviour.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrariDex;
using DradeBex;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace BrariDex
{
    /// <summary>
    /// Field skills: Point Man, Lure, Cover, Deer in Headlights, Pry Off, Reprogram,
    /// Detonator and Turret Command. Each one is asked for by a client, checked and
    /// approved by the host, and then shown on every client.
    /// </summary>
    [HarmonyPatch]
    internal static class FieldSkills
    {
        /// <summary>
        /// Holds the registered Ability objects: BlindTick reads the blind ability's Hold, ReadyAt
        /// and PendingUntil and sends it, and FindReprogram changes the reprogram ability's Hold to
        /// match the aimed trap.
        /// </summary>
        private static Ability _blind, _reprogram;
        /// <summary>
        /// Makes Clear run once per ship phase: the first Tick in the ship phase sets it, and the
        /// first Tick back in play resets it, so the next ship phase clears again.
        /// </summary>
        private static bool _cleared;

        /// <summary>
        /// Registers each ability with its skill-tree node, chip letter, aim slot, order, hold time
        /// and cooldown, and binds its Find and Host functions. It then routes the extra kinds
        /// "coverhit", "sentryaim" and "rigboom", which have show handlers but no Ability of their
        /// own, and subscribes to host replies.
        /// </summary>
        private static void RegisterAbilities()
        {
            // Point Man has a fixed six-second cooldown and is found only while aiming at a door
            // or exit.
            Abilities.Register(new Ability
            {
                Id = "pointman", Node = "point_man", Letter = "P", Slot = Slot.Door, Order = 0,
                Hold = .8f, Wait = 6,
                Find = FindPointMan, Host = HostPointMan,
            });

            // Lure's cooldown depends on rank through WaitFor: rank 2 gives LureWait[1] = 55 s,
            // and a rank of 5 clamps to 3 and gives 45 s.
            Abilities.Register(new Ability
            {
                Id = "lure", Node = "lure", Letter = "L", Slot = Slot.Stand, Order = 0,
                Hold = .6f,
                WaitFor = rec => LureWait[LureLevel(rec.LevelOf("lure")) - 1],
                Find = FindLure, Host = HostLure,
            });

            // Cover targets a teammate and has a 40-second cooldown; its length comes from
            // CoverTime by rank in HostCover.
            Abilities.Register(new Ability
            {
                Id = "cover", Node = "cover", Letter = "C", Slot = Slot.Teammate, Order = 20,
                Hold = .75f, Wait = 40, Find = FindCover, Host = HostCover,
            });

            // Deer in Headlights is built in a local first so the same instance can be stored in
            // _blind, which BlindTick sends directly when the beam has rested on a monster for
            // Hold seconds.
            var blind = new Ability
            {
                Id = "blind", Node = "deer_in_headlights", Letter = "D", Slot = Slot.Stand,
                Order = 90, Hold = 1, Wait = 30, Group = "MONSTERS",
                Find = FindBlind, Host = HostBlind,
            };
            _blind = blind;
            Abilities.Register(blind);

            // Pry Off aimed at a teammate; the standing variant below reuses its node, cooldown
            // and host handler.
            Abilities.Register(new Ability
            {
                Id = "pry", Node = "pry_off", Letter = "O", Slot = Slot.Teammate, Order = 0,
                Hold = .5f, Wait = 25, Find = FindPry, Host = HostPry,
            });

            // Same node, aimed at nobody: the nearest teammate within four meters that
            // has something on them.
            Abilities.Register(new Ability
            {
                Id = "pry_near", Node = "pry_off", Letter = "O", Slot = Slot.Stand,
                Order = -7, Hold = .5f, Wait = 25, NoChip = true, Hints = true,
                Approved = "pry",
                Find = aim =>
                {
                    // Takes the nearest teammate within 4 m for whom OnThem finds a flea, snakes
                    // or infection, and lets PryUse build the chip, which can come back blocked
                    // when the infection is already bursting. Fire sends the Use under the "pry"
                    // ability, so the host runs HostPry and the cooldown is shared with aimed Pry
                    // Off.
                    var other = Abilities.NearestTeammate(aim.Player, 4, teammate => OnThem(teammate) != null);
                    return other == null ? null : PryUse(other);
                },
                Fire = (ability, use) => Abilities.Send(Abilities.Get("pry"), use),
            });

            // Hold starts at the mine value; FindReprogram sets it to MineHold or TurretHold each
            // time it finds a mine or a turret.
            var reprogram = new Ability
            {
                Id = "reprogram", Node = "reprogram", Letter = "W", Slot = Slot.Trap,
                Order = 10, Hold = MineHold, Wait = 20,
                Find = FindReprogram, Host = HostReprogram,
            };
            _reprogram = reprogram;
            Abilities.Register(reprogram);
            // Detonator works on any switched-off mine in its reach, rigged or not, with a
            // ten-second cooldown.
            Abilities.Register(new Ability
            {
                Id = "detonate", Node = "detonator", Letter = "X", Slot = Slot.Trap, Order = 15,
                Hold = .5f, Wait = DetonateWait,
                Find = FindDetonate, Host = HostDetonate,
            });

            // Turret Command only finds a target while the player owns a running sentry (see
            // HasSentry).
            Abilities.Register(new Ability
            {
                Id = "turretcmd", Node = "turret_command", Letter = "T", Slot = Slot.Stand, Order = 25,
                Hold = .3f, Wait = CommandWait, Hints = true, Group = "MONSTERS",
                Find = FindCommand, Host = HostCommand,
            });

            // Cover shares arrive as "coverhit" asks sent by CoverSend on the covered player's
            // client, not through a held ability.
            Abilities.OnAsk("coverhit", HostCoverHit, Who.Alive);

            // Show handlers run on every client that receives the skill, the host included, so
            // they must work on clients that did not send the ask.
            Abilities.OnSkill("pointman", ShowPointMan);
            Abilities.OnSkill("lure", ShowLure);
            Abilities.OnSkill("cover", ShowCover);
            Abilities.OnSkill("coverhit", ShowCoverHit);
            Abilities.OnSkill("blind", ShowBlind);
            Abilities.OnSkill("pry", ShowPry);
            Abilities.OnSkill("reprogram", ShowReprogram);
            Abilities.OnSkill("sentryaim", ShowSentryAim);
            Abilities.OnSkill("rigboom", ShowRigBoom);
            Abilities.OnSkill("detonate", ShowDetonate);
            Abilities.OnSkill("turretcmd", ShowCommand);

            // Replies are watched only for refused Deer in Headlights asks; see OnReply.
            Client.Replied += OnReply;
        }

        // A refused Deer in Headlights backs the automatic beam off for a few seconds.
        private static void OnReply(Reply reply)
        {
            // The refusal pushes _blindBackoff four seconds ahead; BlindTick waits for the latest
            // of ReadyAt, PendingUntil and this time, so a refused beam is not sent again on the
            // next frame.
            if (reply != null && !reply.Ok && reply.Kind == "blind")
                _blindBackoff = Time.time + BlindBackoff;
        }

        /// <summary>
        /// Per-frame driver for every timed effect in this class. It does nothing before a round
        /// exists, clears once on entering the ship phase, and otherwise advances lures, covers,
        /// the automatic beam, flashes, pry markers and rigged mines in that order.
        /// </summary>
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            if (round.inShipPhase)
            {
                if (!_cleared) Clear();
                _cleared = true;
                return;
            }
            // Reset so the next entry into the ship phase clears again.
            _cleared = false;
            LureTick();
            CoverTick();
            BlindTick();
            FlareTick();
            PryMarks();
            RiggedTick();
        }

        /// <summary>
        /// Drops all round state when the crew is back on the ship. Lures are ended first so their
        /// audio objects are destroyed and markers hidden, flashed lights get their base brightness
        /// back, live sentries are ended so turrets return to detection, and nametags are refreshed
        /// because the [COVER] tags depend on Covers.
        /// </summary>
        private static void Clear()
        {
            foreach (LureWalk walk in Lures) EndLure(walk);
            Lures.Clear();
            Covers.Clear();
            HostCovers.Clear();
            HostDamaged.Clear();
            Lockouts.Clear();
            SeenLockouts.Clear();
            // Brightness is restored before the list is dropped; otherwise a light caught
            // mid-flash would keep the tripled intensity.
            foreach (Flare flare in Flares)
                if (flare.Light != null) flare.Light.intensity = flare.Base;
            Flares.Clear();
            Rigged.Clear();
            Booms.Clear();
            // A destroyed turret compares equal to null in Unity and is skipped rather than ended.
            foreach (var sentry in Sentries)
                if (sentry.Key != null) EndSentry(sentry.Key, sentry.Value);
            Sentries.Clear();
            SentryUsed.Clear();
            ExitReads.Clear();
            Client.RefreshNametags();
        }

        // ------------------------------------------------------------------ shared

        private static readonly Dictionary<string, float> HostUsed = new Dictionary<string, float>();

        /// <summary>
        /// Maps a player slot to its controller, returning null when there is no round or the slot
        /// is out of range, such as the -1 that _shareFor starts with.
        /// </summary>
        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || slot < 0 || slot >= round.allPlayerScripts.Length) return null;
            return round.allPlayerScripts[slot];
        }

        /// <summary>
        /// Resolves a network object id back to the spawned object; 0 means no object, matching
        /// what NetId returns for things that are not spawned.
        /// </summary>
        private static NetworkObject Spawned(long id)
        {
            if (id == 0 || NetworkManager.Singleton == null
                || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject obj))
                return null;
            return obj;
        }

        /// <summary>
        /// Returns the network object id of a spawned NetworkBehaviour, or 0 for anything else;
        /// Find functions that call it directly refuse a target whose id is 0.
        /// </summary>
        private static long NetId(Component thing)
        {
            if (!(thing is NetworkBehaviour behaviour) || behaviour.NetworkObject == null
                || !behaviour.NetworkObject.IsSpawned) return 0;
            return (long)behaviour.NetworkObjectId;
        }

        /// <summary>
        /// Uppercased display name, or SOMEONE when the player is missing.
        /// </summary>
        private static string Name(PlayerControllerB player)
            => player == null ? "SOMEONE" : player.playerUsername.ToUpperInvariant();

        /// <summary>
        /// The client id is used as the slot index, the same index PlayerAt reads from
        /// allPlayerScripts.
        /// </summary>
        private static int SlotOf(PlayerControllerB player) => (int)player.playerClientId;

        /// <summary>
        /// Counts a player as alive only while controlled and not dead; empty slots fail the first
        /// check.
        /// </summary>
        private static bool Alive(PlayerControllerB player)
            => player != null && player.isPlayerControlled && !player.isPlayerDead;

        /// <summary>
        /// Host-side cooldown check keyed by "kind:recordId" in HostUsed. A kind never used passes,
        /// otherwise the elapsed time must reach the ability's wait minus one second: with a
        /// 25-second wait and a use at 100 s, the next ask passes from 124 s.
        /// </summary>
        private static bool HostReady(PlayerRecord record, string kind)
            => !HostUsed.TryGetValue(kind + ":" + record.Id, out float used)
               || Time.time - used >= Abilities.Wait(record, kind) - 1;

        /// <summary>
        /// Stamps the use time; Host functions call it only after all their checks pass, so refused
        /// asks never start a cooldown.
        /// </summary>
        private static void HostMark(PlayerRecord record, string kind)
            => HostUsed[kind + ":" + record.Id] = Time.time;

        /// <summary>
        /// Awards bonus XP through Host.Bonus and sends a note to the player's own client only when
        /// some XP was actually given.
        /// </summary>
        private static void HostNote(PlayerControllerB player, string label, int xp)
        {
            PlayerRecord record = player != null ? Host.Find(Host.IdOf(player)) : null;
            if (record == null) return;
            int given = Host.Bonus(record, label, xp, true);
            if (given > 0)
                Net.SendNote(player.actualClientId, new Note { Label = label.ToUpperInvariant(), Xp = given });
        }

        /// <summary>
        /// Uses the scan node's header when it has text, otherwise the enemy type's name, otherwise
        /// MONSTER, uppercased in each case.
        /// </summary>
        internal static string MonsterName(EnemyAI monster)
        {
            ScanNodeProperties node = monster.GetComponentInChildren<ScanNodeProperties>();
            return (node != null && !string.IsNullOrEmpty(node.headerText) ? node.headerText
                : monster.enemyType != null ? monster.enemyType.enemyName : "MONSTER").ToUpperInvariant();
        }

        // A double door is one door: always the half with the lower instance id.
        private static DoorLock OneOf(DoorLock door)
            => door.twinDoor == null || door.twinDoor.GetInstanceID() >= door.GetInstanceID()
                ? door : door.twinDoor;

        // ---------------------------------------------------------------- POINT MAN

        private const float DoorReach = 6f;
        /// <summary>
        /// Meters past the door's center, on the far side, where a door is listened from.
        /// </summary>
        private const float ListenPast = 1.5f;
        /// <summary>
        /// Radius around the listening point within which monsters count.
        /// </summary>
        private const float ListenRadius = 12f;
        /// <summary>
        /// Vertical band around the listening point; monsters on other floors are ignored.
        /// </summary>
        private const float ListenHeight = 4f;
        /// <summary>
        /// Seconds the shared CLEAR or CONTACT tag stays up.
        /// </summary>
        private const float TagSeconds = 20f;
        /// <summary>
        /// Seconds an exit read stays valid for ExitTag.
        /// </summary>
        private const float ExitReadFor = 60f;

        // The last read on each exit, and when it was heard.
        private static readonly Dictionary<EntranceTeleport, KeyValuePair<bool, float>> ExitReads
            = new Dictionary<EntranceTeleport, KeyValuePair<bool, float>>();

        /// <summary>
        /// Offers a listen when a door or exit is aimed at within 5 m. Exits count only when
        /// isEntranceToBuilding is false; entranceId 0 is labelled as the main entrance and any
        /// other id as a fire exit.
        /// </summary>
        private static Use FindPointMan(Aim aim)
        {
            if (aim.Door == null || aim.DoorAt > 5) return null;

            if (aim.Door is EntranceTeleport exit)
            {
                if (exit.isEntranceToBuilding) return null;
                long exitId = NetId(exit);
                if (exitId == 0) return null;
                return new Use
                {
                    Thing = exit, Id = exitId,
                    Label = exit.entranceId == 0 ? "LISTENING AT THE MAIN ENTRANCE" : "LISTENING AT THE FIRE EXIT",
                };
            }

            // Both halves of a double door resolve to one half through OneOf, so either half sends
            // the same id.
            if (!(aim.Door is DoorLock door)) return null;
            DoorLock one = OneOf(door);
            long id = NetId(one);
            if (id == 0) return null;
            return new Use { Thing = one, Id = id, Label = "LISTENING THROUGH THE DOOR" };
        }

        /// <summary>
        /// Host side of Point Man; a null result approves and any string is the refusal reason, as
        /// in every Host function here. The door component is looked for before the exit, reach is
        /// measured to the door's center (the midpoint of a double door), and only then is the
        /// cooldown checked.
        /// </summary>
        private static string HostPointMan(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            NetworkObject obj = Spawned(ask.Id);
            if (obj == null || RoundManager.Instance == null) return "NOTHING THERE";

            DoorLock door = obj.GetComponentInChildren<DoorLock>();
            EntranceTeleport exit = door == null ? obj.GetComponentInChildren<EntranceTeleport>() : null;
            if (door == null && (exit == null || exit.isEntranceToBuilding)) return "NOTHING THERE";

            Vector3 center = door != null ? door.transform.position : exit.transform.position;
            // For a double door the center is the midpoint of both halves, so reach and the far
            // side are measured from the middle of the opening.
            if (door != null && door.twinDoor != null)
                center = (center + door.twinDoor.transform.position) / 2f;

            if (Vector3.Distance(by.transform.position, center) > DoorReach) return "TOO FAR";
            if (!HostReady(record, "pointman")) return "NOT READY";

            // A door is heard from a spot a little past it, on the side away from the
            // listener; only monsters on that side count.
            Vector3 from, farSide = Vector3.zero;
            if (door != null)
            {
                Vector3 toDoor = center - by.transform.position;
                toDoor.y = 0;
                Vector3 across = Vector3.ProjectOnPlane(door.transform.forward, Vector3.up).normalized;
                Vector3 along = Vector3.ProjectOnPlane(door.transform.right, Vector3.up).normalized;
                // A listener standing on the center would give a zero vector that cannot be
                // normalized, so the forward axis is taken instead.
                if (toDoor.sqrMagnitude < .01f) toDoor = across;
                farSide = Mathf.Abs(Vector3.Dot(across, toDoor.normalized))
                         >= Mathf.Abs(Vector3.Dot(along, toDoor.normalized)) ? across : along;
                // Flips the chosen axis so it points away from the listener rather than back
                // toward them.
                if (Vector3.Dot(farSide, toDoor) < 0) farSide = -farSide;
                from = center + farSide * ListenPast;
            }
            else
            {
                // An exit is heard from its other end, outside.
                if (exit.exitScript == null && !exit.FindExitPoint()) return "NOTHING THERE";
                // An exit is listened from its paired teleport's entrance point, or from that
                // teleport's own position when it has none.
                from = (exit.exitScript.entrancePoint != null
                    ? exit.exitScript.entrancePoint : exit.exitScript.transform).position;
            }

            // Running totals for the read: how many monsters count, the nearest distance and the
            // highest power level.
            int count = 0;
            float near = float.MaxValue, loudest = 0;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null) continue;
                // Daytime enemies are never counted.
                if (enemy.enemyType.isDaytimeEnemy) continue;
                Vector3 there = enemy.transform.position;
                if (Mathf.Abs(there.y - from.y) > ListenHeight) continue;
                if (Vector3.Distance(there, from) > ListenRadius) continue;
                // For a door, a monster counts only on the far side of the plane through the
                // door's center facing farSide.
                if (door != null && Vector3.Dot(there - center, farSide) <= 0) continue;
                // For an exit, only monsters marked as outside count.
                if (exit != null && !enemy.isOutside) continue;

                count++;
                // Nearest distance is measured from the door's center for doors, and from the
                // listening point outside for exits.
                near = Mathf.Min(near, Vector3.Distance(there, door != null ? center : from));
                loudest = Mathf.Max(loudest, enemy.enemyType.PowerLevel);
            }

            // Size comes from the highest power level: 2 or more is LARGE, 1 up to 2 is MEDIUM,
            // lower is SMALL. It is only shown when count is above zero.
            string size = loudest >= 2 ? "LARGE" : loudest >= 1 ? "MEDIUM" : "SMALL";
            // Example: two monsters, the nearer at 7.4 m, top power 1.5, reads "CONTACT x2 ·
            // NEAREST 7 m · MEDIUM".
            string text = count == 0 ? "CLEAR"
                : $"CONTACT x{count}  ·  NEAREST {Mathf.RoundToInt(near)} m  ·  {size}";
            // The tag floats 1.6 m above the door's center or the exit's own entrance point.
            Vector3 mark = (door != null ? center
                : exit.entrancePoint != null ? exit.entrancePoint.position : center) + Vector3.up * 1.6f;

            HostMark(record, "pointman");
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} listened at " +
                $"{(door != null ? "a door" : "an exit")}: {text}");
            // Target carries the count for the short tag, Text the full read for the listener's
            // HUD, and A the tag's position.
            Abilities.Approve(record, new Skill
            {
                Kind = "pointman", By = SlotOf(by), Id = ask.Id, Target = count, A = mark,
                Text = text,
            });
            return null;
        }

        /// <summary>
        /// Runs on each client: shares a tag keyed by "pointman:id" for TagSeconds, gives the
        /// listener the full read with a cue, and records exit reads for ExitTag.
        /// </summary>
        private static void ShowPointMan(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            if (by == null) return;

            // A count of zero or less is a clear read, shown in the main colour; contact uses the
            // warning colour and a louder cue.
            bool clear = skill.Target <= 0;
            Color color = clear ? Ui.Main : Ui.Warn;
            Comms.Share(by, clear ? "CLEAR" : $"CONTACT x{skill.Target}", skill.A, null,
                color, TagSeconds, false, Vector3.zero, $"pointman:{skill.Id}", 0, 0);

            if (by == Client.Local)
            {
                HudLane.Status(skill.Text, color, 3);
                Sfx.Play(clear ? Cue.Confirm : Cue.Critical, clear ? .3f : .6f);
            }

            NetworkObject obj = Spawned(skill.Id);
            var exit = obj != null ? obj.GetComponentInChildren<EntranceTeleport>() : null;
            // The read is stored per exit with the time it was heard, replacing any earlier read
            // on that exit.
            if (exit != null) ExitReads[exit] = new KeyValuePair<bool, float>(clear, Time.time);
        }

        /// <summary>
        /// The Point Man read on one exit: 0 none, 1 clear, 2 contact. Goes back to none
        /// after a minute.
        /// </summary>
        internal static int ExitTag(EntranceTeleport exit)
        {
            // Returns 0 for an unknown exit or a read older than ExitReadFor: a read heard at 100
            // s and asked at 170 s gives 0.
            if (exit == null || !ExitReads.TryGetValue(exit, out var read)
                || Time.time - read.Value > ExitReadFor) return 0;
            return read.Key ? 1 : 2;
        }

        // ------------------------------------------------------------------ LURE

        // Reach, walk time, run length and wait by Lure rank.
        private static readonly float[] LureReach = { 25, 32, 40 };
        /// <summary>
        /// Walk seconds per rank, sent to clients as the Skill's X.
        /// </summary>
        private static readonly float[] LureTime = { 4, 7, 10 };
        /// <summary>
        /// Meters of navmesh path the lure runs per rank.
        /// </summary>
        private static readonly float[] LureRun = { 8, 12, 16 };
        /// <summary>
        /// Cooldown seconds per rank, read by the ability's WaitFor.
        /// </summary>
        private static readonly float[] LureWait = { 60, 55, 45 };

        /// <summary>
        /// Client-side minimum throw distance; the host refuses below 5.5 m, slightly less.
        /// </summary>
        private const float LureMin = 6f;
        /// <summary>
        /// Fallback walk time when a skill carries none; it is also the base that scales the number
        /// of lure noises.
        /// </summary>
        private const float LureSeconds = 4f;
        // Only those this close to the start see the marker.
        private const float LureTagRange = 30f;

        /// <summary>
        /// Sentinel used as Use.Thing, since a lure targets a point rather than an object.
        /// </summary>
        private static readonly object LureTarget = new object();
        /// <summary>
        /// Caches the chip label per whole meter, so repeated calls for the same distance reuse one
        /// string.
        /// </summary>
        private static readonly Dictionary<int, string> LureLabels = new Dictionary<int, string>();
        /// <summary>
        /// Lure walks playing on this client; LureTick advances them and removes finished ones.
        /// </summary>
        private static readonly List<LureWalk> Lures = new List<LureWalk>();

        /// <summary>
        /// Clamps a rank to 1..3 so it can index the per-rank arrays after subtracting one.
        /// </summary>
        private static int LureLevel(int level) => Mathf.Clamp(level, 1, 3);

        /// <summary>
        /// Builds the lure chip from the aim point. It refuses while busy or inside the ship, and
        /// takes the reach from the player's Lure rank.
        /// </summary>
        private static Use FindLure(Aim aim)
        {
            if (aim.Busy || aim.Player.isInHangarShipRoom) return null;

            float reach = LureReach[LureLevel(Client.LevelOf(aim.Player, "lure")) - 1];
            Vector3 point = aim.Point;
            float at = aim.PointAt;
            // When nothing is hit (PointAt below zero) or the hit is past reach, a ray is cast
            // down from reach meters along the view, 0.3 m up, for up to 8 m, and the ground found
            // there becomes the target.
            if (at < 0 || at > reach)
            {
                // Aimed past the reach: take the ground straight below the furthest point.
                if (aim.View != null && Physics.Raycast(aim.View.position + aim.View.forward
                        * reach + Vector3.up * .3f, Vector3.down, out var down, 8,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
                {
                    point = down.point;
                    at = Vector3.Distance(aim.View.position, point);
                }
            }

            // Allows 1.5 m over reach before calling it too far: with reach 25, 26 m is accepted
            // and 27 m is not. Anything under LureMin is too close.
            string label = at < 0 || at > reach + 1.5f ? "LURE  ·  TOO FAR"
                : at < LureMin ? "LURE  ·  TOO CLOSE" : null;
            // A blocked Use still carries its label, so the chip explains why nothing will happen.
            if (label != null) return new Use { Thing = LureTarget, Blocked = true, Label = label };

            int meters = Mathf.RoundToInt(at);
            if (!LureLabels.TryGetValue(meters, out string chip))
                LureLabels[meters] = chip = $"LURE  ·  {meters} m";
            return new Use { Thing = LureTarget, Point = point, Label = chip };
        }

        /// <summary>
        /// Host side of Lure. It measures from the thrower's camera, or 1.6 m above their feet when
        /// there is no camera, accepts 5.5 m up to reach plus 2, needs line of sight, and builds
        /// the walk path before approving.
        /// </summary>
        private static string HostLure(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            var ship = StartOfRound.Instance;
            if (by.isInHangarShipRoom) return "NOT FROM THE SHIP";

            Vector3 from = by.gameplayCamera != null
                ? by.gameplayCamera.transform.position
                : by.transform.position + Vector3.up * 1.6f;
            var spot = ask.Point;
            float distance = Vector3.Distance(from, spot);
            if (distance < 5.5f) return "TOO CLOSE";

            int level = LureLevel(record.LevelOf("lure"));
            if (distance > LureReach[level - 1] + 2) return "TOO FAR";
            // The line check stops 0.2 m short of the spot on the thrower's side, and a hit counts
            // only when it is more than 1 m before that end; geometry at the spot itself does not
            // block the throw.
            Vector3 there = spot + (from - spot).normalized * .2f;
            if (Physics.Linecast(from, there, out var wall, ship.collidersAndRoomMask,
                QueryTriggerInteraction.Ignore) && wall.distance < Vector3.Distance(from, there) - 1)
                return "NO LINE";

            if (!HostReady(record, "lure")) return "NOT READY";

            // The path starts at the spot and runs away from the thrower's feet for the rank's run
            // length; null means no navmesh near the spot.
            List<Vector3> path = LurePath(spot, by.transform.position, LureRun[level - 1]);
            if (path == null) return "NO PATH";

            HostMark(record, "lure");
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername}'s Lure {distance:0} m away, " +
                $"path corners {string.Join(" ", path.ConvertAll(point => $"({point.x:0.0}, {point.y:0.0}, {point.z:0.0})"))}");
            // Every client receives the same path and walk time, so each plays the same footsteps
            // along it.
            Abilities.Approve(record, new Skill
            {
                Kind = "lure", By = SlotOf(by), Path = path, X = LureTime[level - 1],
            });
            return null;
        }

        // A walk away from the thrower: start on the navmesh where they aimed, then try
        // straight on, then leaning left or right, and cut the path at the run length.
        private static List<Vector3> LurePath(Vector3 point, Vector3 from, float meters)
        {
            // The aimed spot must have navmesh within 3 m, otherwise there is no path.
            if (!NavMesh.SamplePosition(point, out var snapped, 3, NavMesh.AllAreas)) return null;

            // The walk direction is the horizontal line from the thrower to the snapped spot; if
            // the two coincide, world forward is used instead.
            Vector3 around = snapped.position - from;
            around.y = 0;
            if (around.sqrMagnitude < .01f) around = Vector3.forward;
            around.Normalize();

            var query = new NavMeshPath();
            // Tries straight on first, then 40 degrees either side, then 80. The first direction
            // whose end point snaps to navmesh within 4 m and gives a valid path of at least two
            // corners is used.
            foreach (float degrees in new float[] { 0, 40, -40, 80, -80 })
            {
                var direction = Quaternion.Euler(0, degrees, 0) * around;
                if (!NavMesh.SamplePosition(snapped.position + direction * meters, out var land, 4, NavMesh.AllAreas)
                    || !NavMesh.CalculatePath(snapped.position, land.position, NavMesh.AllAreas, query)
                    || query.status == NavMeshPathStatus.PathInvalid || query.corners.Length < 2) continue;

                // Cuts the path at the run length. Example: meters 8 with corners at 0, 5 and 12 m
                // along a line keeps the 5 m corner (3 m left), then adds a point 3/7 of the way
                // to the next corner, at 8 m, and stops.
                var path = new List<Vector3> { query.corners[0] };
                float left = meters;
                for (int i = 1; i < query.corners.Length && left > .05f; i++)
                {
                    var at = path[path.Count - 1];
                    float step = Vector3.Distance(at, query.corners[i]);
                    path.Add(step <= left ? query.corners[i] : Vector3.Lerp(at, query.corners[i], left / step));
                    left -= step;
                }
                // Caps the path at five points, keeping the first four and the last: with seven
                // points, indices 4 and 5 are removed.
                if (path.Count > 5) path.RemoveRange(4, path.Count - 5);
                return path;
            }
            // When no direction works, the path is the snapped spot alone; ShowLure then computes
            // length 0 and the sounds stay in one place.
            return new List<Vector3> { snapped.position };
        }

        /// <summary>
        /// Starts a lure walk on this client from the approved path. It totals the polyline length
        /// and creates a positional audio source at the start. The marker is shown only if this
        /// client's listener is within LureTagRange of the start.
        /// </summary>
        private static void ShowLure(Skill skill)
        {
            if (skill.Path == null || skill.Path.Count == 0) return;

            float length = 0;
            for (int i = 1; i < skill.Path.Count; i++)
                length += Vector3.Distance(skill.Path[i - 1], skill.Path[i]);
            var walk = new LureWalk
            {
                By = skill.By, Path = skill.Path, Start = Time.time, Length = length,
                Key = "lure:" + skill.By, Seconds = skill.X > 0 ? skill.X : LureSeconds,
            };
            var local = Client.Local;
            // A dead local player hears from the player they are spectating.
            var ears = local != null && local.isPlayerDead
                ? local.spectatedPlayerScript : local;
            walk.Tagged = ears != null && Vector3.Distance(ears.transform.position, skill.Path[0]) <= LureTagRange;

            // The sound object is parented under Runner.Root when that exists and uses 3D, linear
            // falloff from 2 to 35 m without doppler. It copies the local player's movement mixer
            // group so it mixes like real footsteps.
            var spot = new GameObject("BrariDex Lure");
            if (Runner.Root != null) spot.transform.SetParent(Runner.Root, false);
            spot.transform.position = skill.Path[0];
            var voice = spot.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1;
            voice.dopplerLevel = 0;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 2;
            voice.maxDistance = 35;
            if (local != null && local.movementAudio != null)
                voice.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            walk.Audio = voice;

            // One lure per engineer.
            Lures.RemoveAll(other =>
            {
                // A new lure from the same player ends and removes the old one before it is added,
                // so a player has at most one walk running.
                if (other.By != walk.By) return false;
                EndLure(other);
                return true;
            });
            Lures.Add(walk);
            // Only the thrower gets the reticle countdown.
            if (PlayerAt(skill.By) == local)
                Reticle.Countdown("LURE", walk.Seconds);
        }

        /// <summary>
        /// Seconds between footsteps.
        /// </summary>
        private const float StepEvery = .32f;
        /// <summary>
        /// Seconds between audible noises that monsters can hear.
        /// </summary>
        private const float NoiseEvery = .5f;
        /// <summary>
        /// Range passed to PlayAudibleNoise.
        /// </summary>
        private const float LureNoiseRange = 20;
        /// <summary>
        /// Loudness passed to PlayAudibleNoise.
        /// </summary>
        private const float LureLoudness = .7f;
        /// <summary>
        /// Last argument of PlayAudibleNoise on the host; other clients pass CopyNoise.
        /// </summary>
        private const int HostNoise = 61;
        private const int CopyNoise = 7;
        /// <summary>
        /// Noise count for a LureSeconds walk; longer walks scale it up.
        /// </summary>
        private const int LureNoises = 8;

        /// <summary>
        /// Advances every lure by elapsed time, iterating backwards so finished walks can be
        /// removed in place. Each walk's sound is moved along its path in proportion to elapsed
        /// time over its Seconds.
        /// </summary>
        private static void LureTick()
        {
            for (int i = Lures.Count - 1; i >= 0; i--)
            {
                var walk = Lures[i];
                float time = Time.time - walk.Start;
                // Example: length 8 m, walk of 7 s, 3.5 s elapsed gives the point 4 m along the
                // path.
                var spot = Along(walk.Path, walk.Length * Mathf.Clamp01(time / walk.Seconds));
                if (walk.Audio != null) walk.Audio.transform.position = spot;

                // Catch-up loop: plays every step that has come due since the last frame. A
                // 4-second walk steps at 0, 0.32, ... 3.84 s, thirteen in all.
                while (walk.Steps * StepEvery <= time && walk.Steps * StepEvery < walk.Seconds)
                {
                    walk.Steps++;
                    Step(walk, spot, false);
                }
                // The noise count is LureNoises times Seconds over LureSeconds, rounded: a
                // 10-second walk makes 20 noises, at 0 to 9.5 s.
                while (walk.Noises * NoiseEvery <= time &&
                       walk.Noises < Mathf.RoundToInt(LureNoises * walk.Seconds / LureSeconds))
                {
                    walk.Noises++;
                    if (RoundManager.Instance != null)
                        RoundManager.Instance.PlayAudibleNoise(spot, LureNoiseRange,
                            LureLoudness, 0, false, Host.IsHost ? HostNoise : CopyNoise);
                }

                // The marker is shown again each tick at the current point, so it follows the
                // walk.
                if (walk.Tagged) Markers.Show(walk.Key, spot, null, "LURE",
                    Ui.Off, .5f, false, Vector3.up * .5f, 0, 0, 0, 0);

                // At the end a landing sound plays at the final point before the walk is ended and
                // removed.
                if (time >= walk.Seconds)
                {
                    Step(walk, spot, true);
                    EndLure(walk);
                    Lures.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Ends a lure: the marker goes, and the source is destroyed a little later so the
        /// last footstep isn't cut off.
        /// </summary>
        private static void EndLure(LureWalk walk)
        {
            if (walk.Tagged) Markers.Hide(walk.Key);
            if (walk.Audio != null) UnityEngine.Object.Destroy(walk.Audio.gameObject, 1.5f);
            // Clearing Audio makes later Step calls on this walk return early.
            walk.Audio = null;
        }

        /// <summary>Where the walk is along its polyline.</summary>
        private static Vector3 Along(List<Vector3> path, float meters)
        {
            // Walks the segments, subtracting each length until the remaining distance fits. Path
            // (0,0,0), (3,0,0), (3,0,4) at 5 m leaves 2 m on the 4 m second segment and gives
            // (3,0,2). A zero-length segment returns its end, and distances past the end return
            // the last point.
            for (int i = 1; i < path.Count; i++)
            {
                float step = Vector3.Distance(path[i - 1], path[i]);
                if (meters <= step)
                    return step > 0 ? Vector3.Lerp(path[i - 1], path[i], meters / step) : path[i];
                meters -= step;
            }
            return path[path.Count - 1];
        }

        /// <summary>
        /// Plays one footstep at the walk's current point, using the first surface as the default
        /// when no ground is found.
        /// </summary>
        private static void Step(LureWalk walk, Vector3 spot, bool landing)
        {
            var ship = StartOfRound.Instance;
            if (walk.Audio == null || ship == null || ship.footstepSurfaces == null
                || ship.footstepSurfaces.Length == 0) return;

            var surface = ship.footstepSurfaces[0];
            // Casts from 1 m above the point down 2.5 m and takes the first surface whose tag
            // matches the ground collider.
            if (Physics.Raycast(spot + Vector3.up, Vector3.down, out var ground,
                2.5f, ship.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                foreach (FootstepSurface candidate in ship.footstepSurfaces)
                    if (candidate != null && ground.collider.CompareTag(candidate.surfaceTag))
                    { surface = candidate; break; }

            // The landing plays a jump-land clip where the surface has one.
            var clips = landing && surface.jumpLandSFX != null && surface.jumpLandSFX.Length > 0
                ? surface.jumpLandSFX : surface.clips;
            // Nothing plays when the chosen surface has no clips.
            if (clips == null || clips.Length == 0) return;
            // A random clip from the set; the landing plays at full volume and steps at 0.9.
            var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            if (clip != null) walk.Audio.PlayOneShot(clip, landing ? 1 : .9f);
        }

        // ----------------------------------------------------------------- COVER

        private const float CoverReach = 6f;
        /// <summary>
        /// The host allows half a meter more than the client's 6 m.
        /// </summary>
        private const float CoverHostReach = 6.5f;
        /// <summary>
        /// Meters apart at which a cover breaks; the host allows 2 m more.
        /// </summary>
        private const float CoverBreak = 15f;
        /// <summary>
        /// Fallback length when a cover skill carries none.
        /// </summary>
        private const float CoverSeconds = 12f;
        /// <summary>
        /// The host keeps a cover this long past its end, and accepts a share only this soon after
        /// a real hit.
        /// </summary>
        private const float HitWindow = .5f;
        /// <summary>
        /// Total shared damage after which the coverer is paid once.
        /// </summary>
        private const int CoverXpAt = 20;
        /// <summary>
        /// XP paid for covering.
        /// </summary>
        private const int CoverXp = 5;
        /// <summary>
        /// Most shares the host accepts per cover in one second.
        /// </summary>
        private const int HitsPerSecond = 10;

        // Twelve seconds at Level 1, eighteen at 2, twenty-four at 3.
        private static readonly float[] CoverTime = { 12, 18, 24 };

        /// <summary>
        /// This client's view of covers: covered slot to the coverer and end time, filled by
        /// ShowCover.
        /// </summary>
        private static readonly Dictionary<int, CoverState> Covers = new Dictionary<int, CoverState>();
        /// <summary>
        /// Host's covers, same shape, used to validate shares; a new cover on a slot replaces the
        /// old one.
        /// </summary>
        private static readonly Dictionary<int, CoverState> HostCovers = new Dictionary<int, CoverState>();
        /// <summary>
        /// Host's last hurt time per slot, from the damage postfixes.
        /// </summary>
        private static readonly Dictionary<int, float> HostDamaged = new Dictionary<int, float>();
        /// <summary>
        /// Scratch list of slots to remove, so the dictionary is not changed while it is walked.
        /// </summary>
        private static readonly List<int> Ended = new List<int>();
        /// <summary>
        /// Set while ShowCoverHit applies the coverer's share, so CoverSplit does not split that
        /// damage again.
        /// </summary>
        internal static bool Sharing;
        // Client end: the share goes out from here, the number comes back as a skill.
        private static int _share, _shareFor = -1, _shareBy = -1;
        /// <summary>
        /// Cause of the split hit, sent to the host with the share.
        /// </summary>
        private static CauseOfDeath _shareCause;

        /// <summary>
        /// True when this slot is currently covering someone in this client's view.
        /// </summary>
        private static bool Covering(int slot)
        {
            foreach (var other in Covers)
                if (other.Value.By == slot && Time.time < other.Value.Until) return true;
            return false;
        }

        /// <summary>
        /// Offers cover on a teammate within 6 m. It is blocked when that teammate is covering
        /// someone else, and shows COVERING when this player already covers them.
        /// </summary>
        private static Use FindCover(Aim aim)
        {
            PlayerControllerB other = aim.Teammate;
            if (other == null || aim.TeammateAt > CoverReach) return null;
            if (Covering(SlotOf(other)))
                return new Use { Thing = other, Blocked = true, Label = "COVER: THEY'RE COVERING SOMEONE" };

            if (Covers.TryGetValue(SlotOf(other), out var state)
                && state.By == SlotOf(aim.Player) && Time.time < state.Until)
                return new Use { Thing = other, Blocked = true, Label = $"COVERING {Name(other)}" };

            return new Use { Thing = other, Target = SlotOf(other), Label = $"COVER {Name(other)}" };
        }

        /// <summary>
        /// Host side of Cover. It checks the target is another live player within 6.5 m and not
        /// covering anyone, then stores the cover by target slot, replacing any earlier coverer.
        /// Rank 2 gives 18 seconds.
        /// </summary>
        private static string HostCover(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            PlayerControllerB other = PlayerAt(ask.Target);
            if (!Alive(other) || other == by) return "NO TARGET";
            if (Vector3.Distance(by.transform.position, other.transform.position) > CoverHostReach)
                return "TOO FAR";

            foreach (var covered in HostCovers)
                if (covered.Value.By == ask.Target && Time.time < covered.Value.Until)
                    return "THEY'RE COVERING SOMEONE";
            if (!HostReady(record, "cover")) return "NOT READY";

            float seconds = CoverTime[Mathf.Clamp(record.LevelOf("cover"), 1, 3) - 1];
            HostMark(record, "cover");
            HostCovers[ask.Target] = new CoverState { By = SlotOf(by), Until = Time.time + seconds };
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} covers {other.playerUsername} for {seconds} s");
            Abilities.Approve(record, new Skill
            {
                Kind = "cover", By = SlotOf(by), Target = ask.Target, X = seconds,
            });
            return null;
        }

        /// <summary>
        /// Stores the cover in this client's view for the approved seconds, tells the two players,
        /// and refreshes nametags for the [COVER] tag.
        /// </summary>
        private static void ShowCover(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            PlayerControllerB other = PlayerAt(skill.Target);
            if (by == null || other == null) return;

            float seconds = skill.X > 0 ? skill.X : CoverSeconds;
            Covers[skill.Target] = new CoverState { By = skill.By, Until = Time.time + seconds };

            PlayerControllerB me = Client.Local;
            if (me == by) Reticle.Countdown($"COVERING {Name(other)}", seconds);
            if (me == other) HudLane.Status($"COVERED BY {Name(by)}", Ui.Main, 3, true, Cue.Tip);
            Client.RefreshNametags();
        }

        // Either end ends a cover when time runs out, either player is gone, or they
        // move too far apart.
        private static void CoverTick()
        {
            // The host runs its own table first, with the grace window; each client, the host
            // included, then ends its shown covers.
            if (Host.IsHost) EndCovers(HostCovers, false);
            EndCovers(Covers, true);
        }

        /// <summary>
        /// Removes covers whose time is up, whose players are not both alive, or who are too far
        /// apart. The host table keeps HitWindow grace and a 17 m range; the shown table uses no
        /// grace and 15 m. A cover ending at 112 s is dropped on screen at 112 s but kept on the
        /// host until 112.5 s, so a share from a hit just before the end still finds it.
        /// </summary>
        private static void EndCovers(Dictionary<int, CoverState> covers, bool shown)
        {
            if (covers.Count == 0) return;
            Ended.Clear();
            float window = shown ? 0 : HitWindow;
            float breakRange = shown ? CoverBreak : CoverBreak + 2;
            foreach (var covered in covers)
            {
                PlayerControllerB on = PlayerAt(covered.Key), by = PlayerAt(covered.Value.By);
                if (Time.time < covered.Value.Until + window && Alive(on) && Alive(by)
                    && Vector3.Distance(on.transform.position, by.transform.position) <= breakRange) continue;
                Ended.Add(covered.Key);

                if (shown)
                {
                    var mine = Client.Local;
                    // The broken message appears only when the cover ended before its time ran
                    // out.
                    bool early = Time.time < covered.Value.Until;
                    if (mine != null && mine == by && early) Reticle.Countdown("COVER BROKEN", .6f);
                    if (mine != null && mine == on && early && Alive(mine))
                        HudLane.Status("COVER BROKEN", Ui.Warn, 2);
                }
            }
            // Removal happens after the walk over the dictionary.
            foreach (int slot in Ended) covers.Remove(slot);
            if (shown && Ended.Count > 0) Client.RefreshNametags();
        }

        // The covered player's own client halves the hit and sends the other half on.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void CoverSplit(PlayerControllerB __instance, ref int damageNumber,
            CauseOfDeath causeOfDeath, bool fallDamage)
        {
            // Cleared on every call so the postfix never sends a share left over from an earlier
            // hit.
            _share = 0;
            // No split for re-applied shared damage, hits on another client's player, dead
            // players, hits under 2 (so each half is at least 1), fall damage, or when the player
            // cannot die.
            if (Sharing || Covers.Count == 0 || !__instance.IsOwner || __instance.isPlayerDead
                || damageNumber < 2 || fallDamage || !__instance.AllowPlayerDeath()) return;

            // Uses this client's cover table; an expired cover does not split.
            if (!Covers.TryGetValue(SlotOf(__instance), out var state) || Time.time >= state.Until) return;
            PlayerControllerB other = PlayerAt(state.By);
            // The coverer must be alive and within CoverBreak to take a share.
            if (!Alive(other) || Vector3.Distance(other.transform.position, __instance.transform.position) > CoverBreak) return;

            // Integer halving rounds the share down: a hit of 7 leaves 4 on the covered player and
            // sends 3.
            int split = damageNumber / 2;
            damageNumber -= split;
            _share = split;
            _shareFor = SlotOf(__instance);
            _shareBy = state.By;
            _shareCause = causeOfDeath;
        }

        /// <summary>
        /// Runs after DamagePlayer and sends the stored share to the host, but only for the player
        /// the prefix split for.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        private static void CoverSend(PlayerControllerB __instance)
        {
            if (_share <= 0 || _shareFor != SlotOf(__instance)) return;
            int damage = _share;
            _share = 0;
            // If the halved hit still killed the covered player, no share is sent.
            if (__instance.isPlayerDead || __instance.health <= 0) return;
            // Target is the coverer's slot, X the damage and Y the cause as a number.
            Net.ToHost(new Ask
            {
                Kind = "coverhit", Target = _shareBy, X = damage, Y = (int)_shareCause,
            });
        }

        // The host notes when each player was last hurt, so a share only counts right
        // after a real hit.
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamageOnOtherClients))]
        private static void Damaged(PlayerControllerB __instance)
        {
            // Damage seen on the host is stamped by slot; HostCoverHit refuses shares without a
            // recent stamp.
            if (Host.IsHost) HostDamaged[SlotOf(__instance)] = Time.time;
        }

        /// <summary>
        /// Being made critically injured also counts as a recent hit.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.MakeCriticallyInjuredClientRpc))]
        private static void Injured(PlayerControllerB __instance)
        {
            if (Host.IsHost) HostDamaged[SlotOf(__instance)] = Time.time;
        }

        /// <summary>
        /// Host side of a share, where by is the covered player who sent it. It checks, in order: a
        /// cover exists within its grace and the named coverer matches, the hit is 1 to 100, the
        /// rate limit holds, a real hit landed within HitWindow, and the coverer is alive. It then
        /// broadcasts the share and pays the coverer once.
        /// </summary>
        private static string HostCoverHit(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            int target = SlotOf(by);
            if (!HostCovers.TryGetValue(target, out var state)
                || Time.time >= state.Until + HitWindow || state.By != ask.Target)
                return "NO COVER";

            int hit = Mathf.RoundToInt(ask.X);
            if (hit < 1 || hit > 100) return "BAD HIT";
            // Counts shares in one-second buckets that restart when a second has passed since the
            // bucket began; the eleventh share in a bucket is refused.
            if (Time.time - state.HitsSince >= 1)
            { state.HitsSince = Time.time; state.Hits = 0; }
            if (++state.Hits > HitsPerSecond) return "TOO FAST";

            if (!HostDamaged.TryGetValue(target, out float hurt)
                || Time.time - hurt > HitWindow) return "NO HIT";

            var coverer = PlayerAt(state.By);
            if (!Alive(coverer)) return "NO COVER";

            state.Moved += hit;
            int cause = Mathf.RoundToInt(ask.Y);
            // A cause the enum does not define is sent as 0.
            if (!Enum.IsDefined(typeof(CauseOfDeath), cause)) cause = 0;
            // Sent to every client; only the coverer's client applies the damage in ShowCoverHit.
            Net.SkillToAll(new Skill
            {
                Kind = "coverhit", By = state.By, Target = target, X = hit, Y = cause,
            });

            // Pays once per cover: shares of 8, 8 and 6 reach 22 on the third and pay then. A new
            // cover creates a new state, so it can pay again.
            if (!state.Paid && state.Moved >= CoverXpAt)
            {
                state.Paid = true;
                HostNote(coverer, "Covered a teammate", CoverXp);
                Reviews.Teamwork(Host.Find(Host.IdOf(coverer)), "cover");
            }
            return null;
        }

        // The coverer takes the shared half; the covered one is told who took it.
        private static void ShowCoverHit(Skill skill)
        {
            // Every client receives the share, but only the coverer and the covered player react.
            PlayerControllerB by = PlayerAt(skill.By), on = PlayerAt(skill.Target);
            PlayerControllerB me = Client.Local;
            if (me == null || by == null || on == null) return;
            int hit = Mathf.RoundToInt(skill.X);

            // The coverer's client applies the damage with Sharing set so CoverSplit leaves it
            // whole; the finally block clears the flag even if DamagePlayer throws.
            if (me == by && Alive(me))
            {
                Sharing = true;
                try { me.DamagePlayer(hit, true, true, (CauseOfDeath)Mathf.RoundToInt(skill.Y)); }
                finally { Sharing = false; }
                HudLane.Status($"-{hit} FOR {Name(on)}", Ui.Warn, 2);
            }
            else if (me == on) HudLane.Status($"{Name(by)} TOOK {hit}", Ui.Main, 2);
        }

        /// <summary>
        /// Nametag suffix for a player who is covered or covering in this client's view, empty
        /// otherwise.
        /// </summary>
        internal static string Tag(PlayerControllerB player)
        {
            if (player == null || Covers.Count == 0) return "";
            int slot = SlotOf(player);
            return Covers.ContainsKey(slot) || Covering(slot) ? "  [COVER]" : "";
        }

        // -------------------------------------------------------- DEER IN HEADLIGHTS

        private const float BlindReach = 6f;
        /// <summary>
        /// Host reach to the monster, one meter more than the beam's reach.
        /// </summary>
        private const float BlindHostReach = 7f;
        /// <summary>
        /// Largest angle in degrees between the view and a lit point.
        /// </summary>
        private const float BlindCone = 12f;
        /// <summary>
        /// Stun seconds used when a skill carries none.
        /// </summary>
        private const float BlindSeconds = 2.5f;
        /// <summary>
        /// Battery charge a freeze costs, also the least charge that can freeze.
        /// </summary>
        private const float BlindBattery = .1f;
        /// <summary>
        /// Seconds a frozen monster cannot be frozen again.
        /// </summary>
        private const float Lockout = 10f;
        /// <summary>
        /// Seconds between beam scans.
        /// </summary>
        private const float BlindScan = .1f;
        /// <summary>
        /// Seconds the automatic beam waits after a refusal.
        /// </summary>
        private const float BlindBackoff = 4f;
        /// <summary>
        /// Brightness multiplier and seconds of the flash when a freeze lands.
        /// </summary>
        private const float Flash = 3, FlashFor = .25f;

        /// <summary>
        /// Heights above a monster's origin tested as beam targets, so short and tall monsters can
        /// be caught.
        /// </summary>
        private static readonly float[] BeamHeights = { .6f, 1.6f };
        /// <summary>
        /// Lights currently flashed and the brightness to restore.
        /// </summary>
        private static readonly List<Flare> Flares = new List<Flare>();
        /// <summary>
        /// Host's per-monster lockout end times, set by HostBlind and LockOut.
        /// </summary>
        private static readonly Dictionary<EnemyAI, float> Lockouts = new Dictionary<EnemyAI, float>();
        /// <summary>
        /// Client's lockout end times from ShowBlind, so the automatic beam skips monsters just
        /// frozen.
        /// </summary>
        private static readonly Dictionary<EnemyAI, float> SeenLockouts = new Dictionary<EnemyAI, float>();

        private static float _blindBackoff;
        private static EnemyAI _blindTarget;
        private static float _blindSince, _nextBlindScan;

        // The flashlight that is lit: held, or pocketed and still on.
        private static FlashlightItem LitFlashlight(PlayerControllerB player)
        {
            if (player == null) return null;
            // A held flashlight counts when switched on.
            if (player.currentlyHeldObjectServer is FlashlightItem held && held.isBeingUsed) return held;
            // A pocketed flashlight counts only when on, pocketed and held by this same player.
            if (player.pocketedFlashlight is FlashlightItem pocketed && pocketed.isBeingUsed
                && pocketed.isPocketed && pocketed.playerHeldBy == player) return pocketed;
            return null;
        }

        /// <summary>
        /// Only live monsters whose type can be stunned.
        /// </summary>
        private static bool Stunnable(EnemyAI monster)
            => monster != null && !monster.isEnemyDead && monster.enemyType != null
               && monster.enemyType.canBeStunned;

        /// <summary>
        /// Null when this monster can be stunned now, otherwise the reason it can't.
        /// </summary>
        internal static string StunBlocked(EnemyAI monster)
            => !Stunnable(monster) ? "IT CAN'T BE STUNNED"
                : Lockouts.TryGetValue(monster, out float until) && Time.time < until
                    ? "IT WON'T FALL FOR IT AGAIN YET" : null;

        /// <summary>
        /// Lets other code put a monster under the same ten-second lockout the host checks.
        /// </summary>
        internal static void LockOut(EnemyAI monster)
            => Lockouts[monster] = Time.time + Lockout;

        /// <summary>
        /// Shows the chip while the skill key is not pressed and a stunnable monster is within 6.5
        /// m of the view with a lit flashlight. It is blocked when the battery is under the freeze
        /// cost.
        /// </summary>
        private static Use FindBlind(Aim aim)
        {
            if (Plugin.Keys.Skill.IsPressed()) return null;
            EnemyAI monster = aim.Monster;
            if (!Stunnable(monster) || Vector3.Distance(aim.View.position, monster.transform.position) > 6.5f)
                return null;
            var torch = LitFlashlight(aim.Player);
            if (torch == null) return null;
            if (torch.insertedBattery == null || torch.insertedBattery.charge < BlindBattery)
                return new Use { Thing = monster, Blocked = true, Label = "BATTERY LOW" };
            return new Use { Thing = monster, Id = NetId(monster), Label = "DEER IN HEADLIGHTS" };
        }

        /// <summary>The monster most squarely in the lit flashlight's beam, in reach and
        /// in line of sight, or null.</summary>
        private static EnemyAI InBeam(PlayerControllerB player)
        {
            // Returns null without a lit flashlight with enough charge, a round or a camera.
            var torch = LitFlashlight(player);
            if (torch == null || torch.insertedBattery == null
                || torch.insertedBattery.charge < BlindBattery
                || RoundManager.Instance == null || player.gameplayCamera == null) return null;

            Transform eye = player.gameplayCamera.transform;
            int sight = StartOfRound.Instance.collidersAndRoomMask;
            EnemyAI best = null;
            // The angle limit starts at the cone and shrinks to the best match, so the monster
            // with the smallest angle at either height wins: one at 8 degrees loses to one at 5.
            float angle = BlindCone;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                // Monsters already stunned or still under this client's lockout are skipped.
                if (!Stunnable(enemy) || enemy.stunNormalizedTimer > 0) continue;
                if (SeenLockouts.TryGetValue(enemy, out float seen) && Time.time < seen) continue;
                Vector3 center = enemy.transform.position;
                // The body must be within host reach and each lit point within beam reach, so the
                // host's range check still passes.
                if (Vector3.Distance(eye.position, center) > BlindHostReach) continue;
                foreach (float height in BeamHeights)
                {
                    Vector3 lit = center + Vector3.up * height;
                    if (Vector3.Distance(eye.position, lit) > BlindReach) continue;
                    float off = Vector3.Angle(eye.forward, lit - eye.position);
                    if (off > angle) continue;
                    // A point hidden behind room geometry is skipped.
                    if (Physics.Linecast(eye.position, lit, sight, QueryTriggerInteraction.Ignore)) continue;
                    angle = off;
                    best = enemy;
                }
            }
            return best;
        }

        /// <summary>
        /// Fires Deer in Headlights without a key for the local player who owns the node. Nothing
        /// happens while the HUD is busy, the skill key is pressed, or before ready, pending and
        /// backoff times have passed. Every 0.1 s the beam target is found again; a new target
        /// restarts the charge, and a full charge sends the ask.
        /// </summary>
        private static void BlindTick()
        {
            var player = Client.Local;
            Ability blind = _blind;
            if (blind == null || !Alive(player) || Hud.Busy || Plugin.Keys.Skill.IsPressed()
                || !Client.Owns(player, "deer_in_headlights")
                || Time.time < Mathf.Max(Mathf.Max(blind.ReadyAt, blind.PendingUntil),
                                         _blindBackoff))
            {
                _blindTarget = null;
                return;
            }

            float now = Time.time;
            if (now >= _nextBlindScan)
            {
                _nextBlindScan = now + BlindScan;
                var beamed = InBeam(player);
                if (beamed != _blindTarget) { _blindTarget = beamed; _blindSince = now; }
            }
            if (_blindTarget == null) return;

            // Example: target since 10.0 s, now 10.6 s, Hold 1 gives a charge of 0.6.
            float charge = (now - _blindSince) / blind.Hold;
            Reticle.Hold(_blindTarget, "DEER IN HEADLIGHTS", charge);
            if (charge < 1) return;

            // Sent straight through Abilities.Send with only the monster's id; PendingUntil stops
            // another send until the host replies or the wait runs out.
            Abilities.Send(blind, new Use { Id = NetId(_blindTarget) });
            blind.PendingUntil = now + Abilities.PendingWait;
            Reticle.Fired();
            Plugin.Log.LogInfo("FieldSkills: Deer in Headlights on " + MonsterName(_blindTarget));
            _blindTarget = null;
        }

        /// <summary>
        /// Host side of the beam: the monster must be stunnable, within 7 m and not locked out, and
        /// the user must have a lit flashlight with enough charge. The lockout is set here at once,
        /// before any client shows the stun.
        /// </summary>
        private static string HostBlind(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            NetworkObject obj = Spawned(ask.Id);
            EnemyAI monster = obj != null ? obj.GetComponentInChildren<EnemyAI>() : null;
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
            if (!Stunnable(monster)) return "IT CAN'T BE STUNNED";
            if (Vector3.Distance(by.transform.position, monster.transform.position) > BlindHostReach)
                return "TOO FAR";
            if (Lockouts.TryGetValue(monster, out float until) && Time.time < until)
                return "IT WON'T FALL FOR IT AGAIN YET";

            var torch = LitFlashlight(by);
            if (torch == null) return "NO LIGHT";
            if (torch.insertedBattery == null || torch.insertedBattery.charge < BlindBattery)
                return "BATTERY LOW";
            if (!HostReady(record, "blind")) return "NOT READY";

            HostMark(record, "blind");
            Lockouts[monster] = Time.time + Lockout;
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} froze {MonsterName(monster)} with a flashlight");
            Abilities.Approve(record, new Skill { Kind = "blind", By = SlotOf(by),
                Id = ask.Id, X = BlindSeconds });
            return null;
        }

        /// <summary>
        /// Each client stuns the monster locally on behalf of the user and starts its own lockout.
        /// The user's light flashes, and only the user's client spends the battery.
        /// </summary>
        private static void ShowBlind(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            NetworkObject obj = Spawned(skill.Id);
            EnemyAI monster = obj != null ? obj.GetComponentInChildren<EnemyAI>() : null;
            if (Stunnable(monster))
            {
                monster.SetEnemyStunned(true, skill.X > 0 ? skill.X : BlindSeconds, by);
                SeenLockouts[monster] = Time.time + Lockout;
            }

            var torch = LitFlashlight(by);
            if (torch == null) return;
            // The flashlight's own bulb is flashed only when this client owns it and it is neither
            // in helmet-light mode nor pocketed; otherwise the user's helmet light is.
            Light bulb = torch.IsOwner && !torch.usingPlayerHelmetLight && !torch.isPocketed
                ? torch.flashlightBulb : by.helmetLight;
            // One flare per light; the base brightness is taken before tripling, so FlareTick can
            // put it back.
            if (bulb != null && !Flares.Exists(flare => flare.Light == bulb))
            { Flares.Add(new Flare { Light = bulb, Base = bulb.intensity, Until = Time.time + FlashFor }); bulb.intensity *= Flash; }

            // The beam's owner pays the battery and syncs it.
            if (by == Client.Local && torch.insertedBattery != null)
            {
                // Example: charge 0.25 drops to 0.15 and is synced as 15.
                torch.insertedBattery.charge = Mathf.Max(0, torch.insertedBattery.charge - BlindBattery);
                torch.SyncBatteryServerRpc((int)(torch.insertedBattery.charge * 100));
                HudLane.Status("FROZE IT", Ui.Warn, 1.5f);
            }
        }

        /// <summary>
        /// Restores each flashed light after its time, and drops entries whose light was destroyed.
        /// </summary>
        private static void FlareTick()
        {
            for (int i = Flares.Count - 1; i >= 0; i--)
            {
                var flare = Flares[i];
                if (Time.time >= flare.Until || flare.Light == null)
                {
                    if (flare.Light != null) flare.Light.intensity = flare.Base;
                    Flares.RemoveAt(i);
                }
            }
        }

        // The flashlight sets its own brightness every frame, so the flash is held after it.
        [HarmonyPostfix, HarmonyPatch(typeof(FlashlightItem), "Update")]
        private static void HeldFlare(FlashlightItem __instance)
        {
            // Reapplies the tripled brightness after each flashlight update while its flare lasts.
            if (Flares.Count == 0 || __instance.flashlightBulb == null) return;
            foreach (var flare in Flares)
                if (flare.Light == __instance.flashlightBulb && Time.time < flare.Until)
                    flare.Light.intensity = flare.Base * Flash;
        }

        // ------------------------------------------------------------------ PRY OFF

        private const float PryHostReach = 6f;
        /// <summary>
        /// Seconds a clinging flea is stunned by a pry.
        /// </summary>
        private const float FleaStun = 2f;
        /// <summary>
        /// Amount passed to HealInfection when a skill carries none.
        /// </summary>
        private const float PryHeal = .35f;
        /// <summary>
        /// Range within which pry markers show.
        /// </summary>
        private const float PryMarkRange = 20f;
        private static float _nextPryMarks;
        /// <summary>
        /// Slots that currently show a pry marker, so each marker can be hidden once the teammate
        /// no longer qualifies.
        /// </summary>
        private static readonly HashSet<int> PryMarked = new HashSet<int>();

        /// <summary>What's on the other engineer: "flea", "snakes" or "infection", or null
        /// when there's nothing to pry off.</summary>
        private static string OnThem(PlayerControllerB player)
        {
            // A clinging flea returns at once; snakes rank above infection, so a player with both
            // reads "snakes".
            if (player == null || RoundManager.Instance == null) return null;
            bool snakes = false, infected = false;
            int slot = SlotOf(player);
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null) continue;
                if (enemy is CentipedeAI flea && !flea.isEnemyDead && flea.clingingToPlayer == player) return "flea";
                if (enemy is FlowerSnakeEnemy snake && !snake.isEnemyDead
                    && snake.clingingToPlayer == player) snakes = true;
                if (enemy is CadaverGrowthAI growth)
                {
                    // Infection is read from each cadaver growth by the player's slot.
                    var seed = Infection(growth, slot);
                    if (seed != null && seed.infected) infected = true;
                }
            }
            if (snakes) return "snakes";
            if (infected) return "infection";
            return null;
        }

        /// <summary>The cadaver growth spawned this round, if any.</summary>
        private static CadaverGrowthAI Growth()
        {
            // Returns the first cadaver growth in the spawned list.
            if (RoundManager.Instance == null) return null;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                if (enemy is CadaverGrowthAI growth) return growth;
            return null;
        }

        /// <summary>
        /// Returns null when there is no growth, no infection array, or the slot is outside it.
        /// </summary>
        private static PlayerInfection Infection(CadaverGrowthAI growth, int slot)
            => growth != null && growth.playerInfections != null
               && slot >= 0 && slot < growth.playerInfections.Length
                ? growth.playerInfections[slot] : null;

        /// <summary>Too far gone to pry off.</summary>
        private static bool Bursting(PlayerControllerB player)
        {
            // Bursting means the burst meter has started or the infection meter is full.
            var seed = Infection(Growth(), SlotOf(player));
            return seed != null && (seed.burstMeter > 0 || seed.infectionMeter >= 1);
        }

        /// <summary>
        /// Pry Off needs the aimed teammate within 4 m.
        /// </summary>
        private static Use FindPry(Aim aim)
        {
            PlayerControllerB other = aim.Teammate;
            if (other == null || aim.TeammateAt > 4) return null;
            return PryUse(other);
        }

        /// <summary>
        /// Builds the chip for what is on the teammate, or nothing when OnThem finds nothing; a
        /// bursting infection gives a blocked chip.
        /// </summary>
        private static Use PryUse(PlayerControllerB other)
        {
            string thing = OnThem(other);
            if (thing == null) return null;
            if (thing == "infection" && Bursting(other))
                return new Use { Thing = other, Blocked = true, Label = "TOO LATE: GET THEM AWAY" };
            string verb = thing == "flea" ? "PRYING THE SNARE FLEA OFF "
                        : thing == "snakes" ? "PULLING THE SNAKES OFF " : "PULLING THE GROWTH OFF ";
            return new Use { Thing = other, Target = SlotOf(other), Label = verb + Name(other) };
        }

        /// <summary>
        /// Host side of Pry Off: it checks another live player within 6 m who still has something
        /// on them that is not bursting, then approves. Pay and teamwork credit come after
        /// approval.
        /// </summary>
        private static string HostPry(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            PlayerControllerB other = PlayerAt(ask.Target);
            if (!Alive(other) || other == by) return "NO TARGET";
            if (Vector3.Distance(by.transform.position, other.transform.position) > PryHostReach)
                return "TOO FAR";

            string thing = OnThem(other);
            if (thing == null) return "NOTHING ON THEM";
            if (thing == "infection" && Bursting(other)) return "TOO LATE: GET THEM AWAY";
            if (!HostReady(record, "pry")) return "NOT READY";

            HostMark(record, "pry");
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} pried the {thing} off {other.playerUsername}");
            Abilities.Approve(record, new Skill { Kind = "pry", By = SlotOf(by), Target = ask.Target,
                Text = thing, X = PryHeal });

            SavePay.Pay(record, by, other, "pry");
            Reviews.Teamwork(record, "pry");
            return null;
        }

        /// <summary>
        /// Runs on each client. Each client stuns any flea clinging to the target, crediting the
        /// pryer. Only the target's own client releases snakes (locally and through the server),
        /// heals a non-bursting infection, and calls MakeCriticallyInjured(false) when bleeding
        /// heavily with at least 20 health.
        /// </summary>
        private static void ShowPry(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            PlayerControllerB to = PlayerAt(skill.Target);
            if (to == null || RoundManager.Instance == null) return;

            FlowerSnakeEnemy snakes = null;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy is CentipedeAI flea && !flea.isEnemyDead && flea.clingingToPlayer == to)
                    flea.SetEnemyStunned(true, FleaStun, by);
                if (enemy is FlowerSnakeEnemy flower && !flower.isEnemyDead
                    && flower.clingingToPlayer == to && snakes == null) snakes = flower;
            }

            PlayerControllerB me = Client.Local;
            if (to == me && Alive(me))
            {
                if (snakes != null)
                { snakes.StopClingingOnLocalClient(true); snakes.StopClingingServerRpc(skill.Target); }

                CadaverGrowthAI growth = Growth();
                var seed = Infection(growth, skill.Target);
                // Whether the infection was already bursting is read before healing, to pick the
                // message.
                bool midBurst = skill.Text == "infection" && seed != null
                    && seed.infected && seed.burstMeter > 0;
                if (seed != null && seed.infected && seed.burstMeter <= 0)
                    growth.HealInfection(skill.Target, skill.X > 0 ? skill.X : PryHeal);
                if (me.bleedingHeavily && me.health >= 20) me.MakeCriticallyInjured(false);

                if (midBurst) HudLane.Status("TOO LATE  ·  IT'S BURSTING", Ui.Warn, 2.5f);
                else HudLane.Status("PRIED OFF  ·  " + Name(by), Ui.Main, 2.5f, true, Cue.Tip);
            }
            else if (by == me) HudLane.Status($"PRIED IT OFF {Name(to)}", Ui.Main, 2);

            // The pry marker for this teammate is hidden on every client.
            Markers.Hide("pry:" + skill.Target);
        }

        // Marks teammates nearby who have something on them, for those who can pry it off.
        private static void PryMarks()
        {
            // Runs at most every half second.
            if (Time.time < _nextPryMarks) return;
            _nextPryMarks = Time.time + .5f;
            PlayerControllerB me = Client.Local;
            StartOfRound round = StartOfRound.Instance;
            // Markers show only while the local player is alive and owns Pry Off; otherwise every
            // shown marker is hidden on the next pass.
            bool watching = Alive(me) && Client.Owns(me, "pry_off");
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null) continue;
                int slot = SlotOf(player);
                // A teammate is marked when alive, within PryMarkRange of the local player and
                // carrying something; anyone who stops qualifying loses a marker that was shown.
                if (watching && player != me && Alive(player)
                    && Vector3.Distance(me.transform.position, player.transform.position) <= PryMarkRange
                    && OnThem(player) != null)
                {
                    Markers.Show("pry:" + slot, player.transform.position, player.transform, "!",
                        Ui.Warn, 1, false, Vector3.up * 2.2f, 0, 0, 0, 0);
                    PryMarked.Add(slot);
                }
                else if (PryMarked.Remove(slot)) Markers.Hide("pry:" + slot);
            }
        }

        // ---------------------------------------------------------------- REPROGRAM

        private const float MineHold = 1.2f;
        /// <summary>
        /// Hold time for reprogramming a turret; mines use MineHold.
        /// </summary>
        private const float TurretHold = 1.5f;
        /// <summary>
        /// Horizontal radius in which a monster sets off a rigged mine.
        /// </summary>
        private const float RigRange = 1.4f;
        /// <summary>
        /// Vertical band for that trigger.
        /// </summary>
        private const float RigHeight = 2f;
        /// <summary>
        /// Seconds between the host's rigged-mine checks.
        /// </summary>
        private const float RigPoll = .15f;
        /// <summary>
        /// Radius around a blast within which monsters are credited to the player.
        /// </summary>
        private const float CreditRange = 6f;
        /// <summary>
        /// Sentry length when a skill carries none.
        /// </summary>
        private const float SentrySeconds = 12f;
        /// <summary>
        /// Farthest a sentry targets or keeps a commanded monster.
        /// </summary>
        private const float SentryRange = 25f;
        /// <summary>
        /// Degrees per second a sentry turns; doubled at Turret Command rank 3.
        /// </summary>
        private const float SentryTurn = 95f;
        /// <summary>
        /// Degrees off-target within which a sentry fires.
        /// </summary>
        private const float SentryAim = 6f;
        /// <summary>
        /// Seconds between a sentry's hits on the host.
        /// </summary>
        private const float SentryShot = .5f;
        /// <summary>
        /// Seconds between host retargets.
        /// </summary>
        private const float SentryRetarget = .33f;
        /// <summary>
        /// Seconds after a blast before the kill report is built.
        /// </summary>
        private const float BoomCheck = 1f;
        /// <summary>
        /// Unexploded rigged mines a player may hold at once.
        /// </summary>
        private const int MostRigged = 2;
        /// <summary>
        /// Seconds a Turret Command lasts when a skill carries none.
        /// </summary>
        private const float CommandSeconds = 8f;
        /// <summary>
        /// Turret Command cooldown.
        /// </summary>
        private const float CommandWait = 5f;
        /// <summary>
        /// Aim range for Turret Command.
        /// </summary>
        private const float CommandReach = 40f;
        /// <summary>
        /// Extra sentry seconds at Turret Command rank 2 or higher.
        /// </summary>
        private const float CommandLonger = 8f;
        /// <summary>
        /// Aim range for the Detonator; the host allows two meters more.
        /// </summary>
        private const float DetonateReach = 25f;
        /// <summary>
        /// Detonator cooldown.
        /// </summary>
        private const float DetonateWait = 10f;
        /// <summary>
        /// Next time the host polls rigged mines.
        /// </summary>
        private static float _nextRigPoll;

        /// <summary>
        /// Reprogram reach per Remote Rig rank.
        /// </summary>
        private static readonly float[] RemoteReach = { 10, 18, 25 };
        /// <summary>
        /// Sentry seconds per Reprogram rank.
        /// </summary>
        private static readonly float[] SentryTime = { 12, 18, 24 };
        /// <summary>
        /// Colour given to a rigged mine's lights; emissive materials get twice it.
        /// </summary>
        private static readonly Color Rig = new Color(.1f, 1, .25f);
        /// <summary>
        /// Reads the landmine's private mineActivated field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Landmine, bool> MineArmed
            = AccessTools.FieldRefAccess<Landmine, bool>("mineActivated");
        /// <summary>
        /// Rigged mines on this client, each mapped to its rigger's slot.
        /// </summary>
        private static readonly Dictionary<Landmine, int> Rigged = new Dictionary<Landmine, int>();
        /// <summary>
        /// Copy of the rigged keys, so Rigged can change while they are walked.
        /// </summary>
        private static readonly List<Landmine> RigBuffer = new List<Landmine>();
        /// <summary>
        /// Blasts waiting for their kill report.
        /// </summary>
        private static readonly List<Boom> Booms = new List<Boom>();
        /// <summary>
        /// Running sentries by turret.
        /// </summary>
        private static readonly Dictionary<Turret, Sentry> Sentries = new Dictionary<Turret, Sentry>();
        /// <summary>
        /// Network ids of turrets already turned into sentries; only Clear empties it, so each
        /// turret can be reprogrammed once per round.
        /// </summary>
        private static readonly HashSet<long> SentryUsed = new HashSet<long>();

        /// <summary>
        /// Base reach is 4 m without Remote Rig, otherwise the table entry with the rank clamped to
        /// its length, plus 2 m per Overclock rank. Remote Rig 2 with Overclock 1 gives 18 + 2 = 20
        /// m.
        /// </summary>
        internal static float RigReach(int remoteRig, int overclock)
            => (remoteRig > 0 ? RemoteReach[Mathf.Min(remoteRig, RemoteReach.Length) - 1] : 4) + 2 * overclock;

        internal static float RigReach(PlayerControllerB player)
            => RigReach(Client.LevelOf(player, "remote_rig"), Client.LevelOf(player, "overclock"));

        internal static float RigReach(PlayerRecord record)
            => RigReach(record.LevelOf("remote_rig"), record.LevelOf("overclock"));

        /// <summary>
        /// A turret counts as taken while it is a sentry or once its id has been used.
        /// </summary>
        internal static bool SentryTaken(Turret turret, long id)
            => Sentries.ContainsKey(turret) || SentryUsed.Contains(id);

        /// <summary>
        /// Counts unexploded rigged mines held by a slot.
        /// </summary>
        private static int RiggedBy(int slot)
        {
            int count = 0;
            foreach (var rigged in Rigged)
                if (rigged.Value == slot && rigged.Key != null && !rigged.Key.hasExploded) count++;
            return count;
        }

        /// <summary>
        /// Offers Reprogram on a trap within this player's rig reach. A mine must be unexploded and
        /// switched off, not already rigged, and the player must be under the limit. A turret must
        /// be switched off and not a running or used sentry. Finding a target also sets the shared
        /// hold time for that trap type.
        /// </summary>
        private static Use FindReprogram(Aim aim)
        {
            Component trap = aim.Trap;
            if (trap == null || aim.TrapAt > RigReach(aim.Player)) return null;

            if (trap is Landmine mine)
            {
                if (mine.hasExploded || MineArmed(mine)) return null;
                if (Rigged.ContainsKey(mine))
                    return new Use { Thing = mine, Blocked = true, Label = "THE MINE IS RIGGED" };
                if (RiggedBy(SlotOf(aim.Player)) >= MostRigged)
                    return new Use { Thing = mine, Blocked = true, Label = "TWO MINES RIGGED ALREADY" };
                _reprogram.Hold = MineHold;
                return new Use { Thing = mine, Id = NetId(mine), Label = "REPROGRAMMING THE MINE" };
            }

            if (trap is Turret turret)
            {
                // An active turret offers nothing; it has to be switched off first.
                if (turret.turretActive) return null;
                if (Sentries.ContainsKey(turret))
                    return new Use { Thing = turret, Blocked = true, Label = "SENTRY RUNNING" };
                if (SentryUsed.Contains(NetId(turret)))
                    return new Use { Thing = turret, Blocked = true, Label = "SENTRY: USED TODAY ON THIS TURRET" };
                _reprogram.Hold = TurretHold;
                return new Use { Thing = turret, Id = NetId(turret), Label = "REPROGRAMMING THE TURRET" };
            }
            return null;
        }

        /// <summary>
        /// Host side of Reprogram. The mine is looked for before the turret, the host allows one
        /// extra meter, and the same trap rules are checked again. A turret id goes into SentryUsed
        /// before approval, so a second ask is refused straight away.
        /// </summary>
        private static string HostReprogram(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            NetworkObject obj = Spawned(ask.Id);
            Landmine mine = obj != null ? obj.GetComponentInChildren<Landmine>() : null;
            Turret turret = mine == null && obj != null ? obj.GetComponentInChildren<Turret>() : null;
            if (mine == null && turret == null) return "NOTHING THERE";

            Component thing = mine != null ? (Component)mine : turret;
            float reach = RigReach(record) + 1;
            if (Vector3.Distance(by.transform.position, thing.transform.position) > reach) return "TOO FAR";

            if (mine != null)
            {
                if (mine.hasExploded) return "IT WENT OFF";
                if (MineArmed(mine)) return "SWITCH IT OFF FIRST";
                if (Rigged.ContainsKey(mine)) return "ALREADY RIGGED";
                if (RiggedBy(SlotOf(by)) >= MostRigged) return "TWO MINES RIGGED ALREADY";
            }
            else
            {
                if (turret.turretActive) return "SWITCH IT OFF FIRST";
                if (Sentries.ContainsKey(turret) || SentryUsed.Contains(ask.Id)) return "USED TODAY ON THIS TURRET";
            }
            if (!HostReady(record, "reprogram")) return "NOT READY";

            HostMark(record, "reprogram");
            if (turret != null) SentryUsed.Add(ask.Id);
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} reprogrammed a {(mine != null ? "mine" : "turret")}");
            // Example: Reprogram rank 1 with Turret Command 2 gives 12 + 8 = 20 seconds.
            float seconds = SentryTime[Mathf.Clamp(record.LevelOf("reprogram"), 1, 3) - 1]
                + (record.LevelOf("turret_command") >= 2 ? CommandLonger : 0);
            Abilities.Approve(record, new Skill
            {
                Kind = "reprogram", By = SlotOf(by), Id = ask.Id,
                Text = mine != null ? "mine" : "turret", X = seconds,
            });
            return null;
        }

        /// <summary>
        /// Runs on each client. A mine is recorded as rigged by the player, recoloured, plays its
        /// deactivate sound at raised pitch and gets a shared RIGGED tag for 30 s. A turret becomes
        /// a sentry until its end time and is marked used. Its terminal access is held off a second
        /// past the end, and its animator is set active.
        /// </summary>
        private static void ShowReprogram(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            NetworkObject obj = Spawned(skill.Id);
            if (by == null || obj == null) return;

            if (skill.Text == "mine")
            {
                Landmine mine = obj.GetComponentInChildren<Landmine>();
                if (mine == null || mine.hasExploded) return;
                Rigged[mine] = skill.By;
                foreach (Light light in mine.GetComponentsInChildren<Light>(true))
                    light.color = Rig;
                foreach (Renderer renderer in mine.GetComponentsInChildren<Renderer>(true))
                {
                    // Reading renderer.material gives that renderer its own material instance, so
                    // only this mine changes colour.
                    Material material = renderer.material;
                    if (material.HasProperty("_EmissiveColor"))
                        material.SetColor("_EmissiveColor", Rig * 2);
                }
                if (mine.mineAudio != null && mine.mineDeactivate != null)
                {
                    mine.mineAudio.pitch = 1.4f;
                    mine.mineAudio.PlayOneShot(mine.mineDeactivate);
                }
                Comms.Share(by, "RIGGED", mine.transform.position + Vector3.up * .3f, mine.transform,
                    Ui.Main, 30, false, Vector3.up * .3f, "rigged:" + skill.Id, 0, 0);
                if (Host.IsHost)
                    Plugin.Log.LogInfo($"FieldSkills: a mine is rigged ({RiggedBy(skill.By)} of {MostRigged} for {by.playerUsername})");
                return;
            }

            Turret turret = obj.GetComponentInChildren<Turret>();
            if (turret == null) return;
            SentryUsed.Add(skill.Id);
            var sentry = new Sentry
            {
                By = skill.By, Until = Time.time + (skill.X > 0 ? skill.X : SentrySeconds),
                Key = "sentry:" + skill.Id,
                Turn = SentryTurn * (Client.LevelOf(by, "turret_command") >= 3 ? 2 : 1),
            };
            Sentries[turret] = sentry;
            Passives.HoldOff(obj.GetComponentInChildren<TerminalAccessibleObject>(), sentry.Until - Time.time + 1);
            if (turret.turretAnimator != null) turret.turretAnimator.SetBool("turretActive", true);
            Comms.Share(by, $"SENTRY {Mathf.CeilToInt(sentry.Until - Time.time)}", turret.transform.position,
                turret.transform, Ui.Main, sentry.Until - Time.time, false, Vector3.up * 1, sentry.Key, 0, 0);
        }

        // A rigged mine ignores players stepping on and off it.
        [HarmonyPrefix, HarmonyPatch(typeof(Landmine), "OnTriggerEnter")]
        private static bool RiggedEnter(Landmine __instance)
            => Rigged.Count == 0 || !Rigged.ContainsKey(__instance);

        /// <summary>
        /// Returning false skips the landmine's own trigger handler, so players stepping on or off
        /// a rigged mine do nothing; monsters are handled by RiggedTick.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Landmine), "OnTriggerExit")]
        private static bool RiggedExit(Landmine __instance)
            => Rigged.Count == 0 || !Rigged.ContainsKey(__instance);

        /// <summary>
        /// On every client, drops rigged mines that exploded or were destroyed and hides their
        /// tags. The rest runs on the host only: pending blast reports, then, every RigPoll
        /// seconds, a check for a monster standing on each rigged mine.
        /// </summary>
        private static void RiggedTick()
        {
            if (Rigged.Count > 0)
            {
                RigBuffer.Clear();
                RigBuffer.AddRange(Rigged.Keys);
                foreach (Landmine mine in RigBuffer)
                {
                    if (mine != null && !mine.hasExploded) continue;
                    // The tag key matches the one ShowReprogram shared under the mine's id.
                    if (mine != null) Markers.Hide("rigged:" + NetId(mine));
                    Rigged.Remove(mine);
                }
            }

            if (!Host.IsHost || RoundManager.Instance == null) return;
            BoomTick();
            if (Rigged.Count == 0 || Time.time < _nextRigPoll) return;
            _nextRigPoll = Time.time + RigPoll;

            // The host sets off a rigged mine when a monster walks onto it.
            RigBuffer.Clear();
            RigBuffer.AddRange(Rigged.Keys);
            foreach (Landmine mine in RigBuffer)
            {
                if (mine == null || mine.hasExploded) continue;
                Vector3 at = mine.transform.position;
                EnemyAI walker = null;
                foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                {
                    if (enemy == null || enemy.isEnemyDead) continue;
                    Vector3 there = enemy.transform.position;
                    if (Mathf.Abs(there.y - at.y) > RigHeight) continue;
                    // Distance is measured on the ground plane from the x and z coordinates.
                    if (new Vector2(there.x - at.x, there.z - at.z).magnitude > RigRange) continue;
                    walker = enemy;
                    break;
                }
                if (walker == null) continue;
                Plugin.Log.LogInfo("FieldSkills: " + MonsterName(walker) + " set off a rigged mine");
                // The first qualifying monster sets the mine off, crediting the player who rigged
                // it.
                Blow(mine, Rigged[mine], "RIGGED MINE");
            }
        }

        /// <summary>
        /// Called by the host: credits every live monster within CreditRange to the player and
        /// records it for the report, then explodes the mine through its server RPC.
        /// </summary>
        private static void Blow(Landmine mine, int by, string what)
        {
            PlayerControllerB player = PlayerAt(by);
            Vector3 at = mine.transform.position;
            var boom = new Boom { By = by, At = Time.time, What = what };
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead
                    || Vector3.Distance(enemy.transform.position, at) > CreditRange) continue;
                if (player != null) Tracker.Credit(enemy, player);
                boom.Near.Add(enemy);
            }
            Booms.Add(boom);
            mine.ExplodeMineServerRpc();
        }

        // A second after a blast, tell whoever set it what went down.
        private static void BoomTick()
        {
            // Once a blast is a second old, collects the names of recorded monsters that are now
            // dead. Only when at least one died and the player still exists is the report sent, to
            // that player's client alone.
            for (int i = Booms.Count - 1; i >= 0; i--)
            {
                var boom = Booms[i];
                if (Time.time - boom.At < BoomCheck) continue;
                Booms.RemoveAt(i);
                PlayerControllerB by = PlayerAt(boom.By);
                var down = new List<string>();
                foreach (EnemyAI enemy in boom.Near)
                    if (enemy != null && enemy.isEnemyDead) down.Add(MonsterName(enemy));
                if (by == null || down.Count == 0) continue;
                Net.SkillTo(new[] { by.actualClientId }, new Skill
                {
                    Kind = "rigboom", By = boom.By,
                    Text = boom.What + "  ·  " + string.Join(", ", down) + " DOWN",
                });
            }
        }

        /// <summary>
        /// Only the player named in the report shows it.
        /// </summary>
        private static void ShowRigBoom(Skill skill)
        {
            if (PlayerAt(skill.By) == Client.Local)
                HudLane.Status(skill.Text, Ui.Main, 3, true, Cue.Tip);
        }

        // ---------------------------------------------------------------- DETONATOR

        private static Use FindDetonate(Aim aim)
        {
            // Any unexploded, switched-off mine within 25 m can be blown, rigged or not.
            if (!(aim.Trap is Landmine mine) || aim.TrapAt > DetonateReach || mine.hasExploded
                || MineArmed(mine)) return null;
            long id = NetId(mine);
            if (id == 0) return null;
            return new Use
            {
                Thing = mine, Id = id,
                Label = Rigged.ContainsKey(mine) ? "DETONATOR  ·  BLOW THE RIGGED MINE" : "DETONATOR  ·  BLOW THE MINE",
            };
        }

        /// <summary>
        /// Host side of the Detonator: the mine must be unexploded and switched off and within 27
        /// m. It is blown before approval, crediting the user.
        /// </summary>
        private static string HostDetonate(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            NetworkObject obj = Spawned(ask.Id);
            Landmine mine = obj != null ? obj.GetComponentInChildren<Landmine>() : null;
            if (mine == null) return "NOTHING THERE";
            if (mine.hasExploded) return "IT WENT OFF";
            if (MineArmed(mine)) return "SWITCH IT OFF FIRST";
            if (Vector3.Distance(by.transform.position, mine.transform.position) > DetonateReach + 2)
                return "TOO FAR";
            if (!HostReady(record, "detonate")) return "NOT READY";

            HostMark(record, "detonate");
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} blew a " +
                $"{(Rigged.ContainsKey(mine) ? "rigged" : "switched-off")} mine with the Detonator");
            Blow(mine, SlotOf(by), "DETONATOR");
            Abilities.Approve(record, new Skill { Kind = "detonate", By = SlotOf(by), Id = ask.Id });
            return null;
        }

        /// <summary>
        /// The skill's only effect on clients is a message for the user.
        /// </summary>
        private static void ShowDetonate(Skill skill)
        {
            if (PlayerAt(skill.By) == Client.Local) Say("DETONATOR  ·  MINE BLOWN");
        }

        // ------------------------------------------------------------ TURRET COMMAND

        private static bool HasSentry(int slot)
        {
            // True while a slot owns a sentry whose turret still exists and whose time has not run
            // out.
            foreach (var sentry in Sentries)
                if (sentry.Key != null && sentry.Value.By == slot && Time.time < sentry.Value.Until) return true;
            return false;
        }

        /// <summary>
        /// Offers Turret Command on a live monster within 40 m while the player has a sentry
        /// running.
        /// </summary>
        private static Use FindCommand(Aim aim)
        {
            EnemyAI monster = aim.Monster;
            if (monster == null || monster.isEnemyDead || aim.MonsterAt > CommandReach
                || !HasSentry(SlotOf(aim.Player))) return null;
            long id = NetId(monster);
            if (id == 0) return null;
            return new Use { Thing = monster, Id = id, Label = "TURRET COMMAND  ·  FIRE AT THE " + MonsterName(monster) };
        }

        /// <summary>
        /// Host side of Turret Command: a live monster and a running sentry are needed; range is
        /// not checked again here.
        /// </summary>
        private static string HostCommand(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            NetworkObject obj = Spawned(ask.Id);
            EnemyAI monster = obj != null ? obj.GetComponentInChildren<EnemyAI>() : null;
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
            if (!HasSentry(SlotOf(by))) return "NO SENTRY RUNNING";
            if (!HostReady(record, "turretcmd")) return "NOT READY";

            HostMark(record, "turretcmd");
            Plugin.Log.LogInfo($"FieldSkills: {by.playerUsername} turned their sentries on a {MonsterName(monster)}");
            Abilities.Approve(record, new Skill
            {
                Kind = "turretcmd", By = SlotOf(by), Id = ask.Id, X = CommandSeconds, Text = MonsterName(monster),
            });
            return null;
        }

        /// <summary>
        /// Points every sentry of the player at the monster until the command ends. NextAim 0 makes
        /// the host retarget on its next sentry update.
        /// </summary>
        private static void ShowCommand(Skill skill)
        {
            NetworkObject obj = Spawned(skill.Id);
            EnemyAI monster = obj != null ? obj.GetComponentInChildren<EnemyAI>() : null;
            if (monster == null) return;

            int count = 0;
            foreach (var sentry in Sentries)
            {
                if (sentry.Key == null || sentry.Value.By != skill.By) continue;
                sentry.Value.Command = monster;
                sentry.Value.CommandUntil = Time.time + (skill.X > 0 ? skill.X : CommandSeconds);
                sentry.Value.NextAim = 0;
                count++;
            }
            // Example: two sentries turned on a monster read "2 SENTRIES"; one reads "1 SENTRY".
            if (PlayerAt(skill.By) == Client.Local)
                Say($"TURRET COMMAND  ·  {count} SENTR{(count == 1 ? "Y" : "IES")} ON THE {skill.Text}");
        }

        // The commanded monster, while the command lasts and the turret can see it.
        private static EnemyAI Commanded(Turret turret, Sentry sentry)
        {
            // Returns null once the monster is dead, the command has ended, the turret has no
            // center point, the monster is beyond 25 m, or room geometry blocks the line to 0.8 m
            // above it.
            EnemyAI monster = sentry.Command;
            if (monster == null || monster.isEnemyDead || Time.time >= sentry.CommandUntil
                || turret.centerPoint == null) return null;
            Vector3 from = turret.aimPoint != null ? turret.aimPoint.position : turret.centerPoint.position;
            Vector3 to = monster.transform.position + Vector3.up * .8f;
            if (Vector3.Distance(turret.centerPoint.position, to) > SentryRange) return null;
            return Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMask,
                QueryTriggerInteraction.Ignore) ? null : monster;
        }

        /// <summary>
        /// Shows the message on the tablet when it is open, otherwise on the HUD.
        /// </summary>
        private static void Say(string text)
        {
            if (Tablet.Showing)
            {
                Tablet.Status(text, true);
                return;
            }
            HudLane.Status(text, Ui.Main, 2.5f);
        }

        // ------------------------------------------------------------------ SENTRY

        // A reprogrammed turret runs as a sentry instead of its own Update.
        [HarmonyPrefix, HarmonyPatch(typeof(Turret), "Update")]
        private static bool SentryUpdate(Turret __instance)
        {
            // Turrets that are not sentries run their own Update.
            if (Sentries.Count == 0 || !Sentries.TryGetValue(__instance, out var sentry)) return true;
            // A turret that has become active again, or whose sentry time is up, is ended and
            // handed back to its own Update on the same frame.
            if (__instance.turretActive || Time.time >= sentry.Until)
            {
                EndSentry(__instance, sentry);
                Sentries.Remove(__instance);
                return true;
            }
            // An exception ends the sentry and returns the turret to its own Update, rather than
            // failing again every frame.
            try
            {
                RunSentry(__instance, sentry);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"FieldSkills: a sentry failed: {e}");
                EndSentry(__instance, sentry);
                Sentries.Remove(__instance);
                return true;
            }
            // Returning false skips the turret's own Update while the sentry runs.
            return false;
        }

        /// <summary>
        /// Drives a sentry each frame. The host retargets every SentryRetarget seconds, preferring
        /// a commanded monster over the nearest one in the arc, and broadcasts only changes. Every
        /// client turns the rod toward the target and plays the firing effects when aimed. Only the
        /// host deals hits, once per SentryShot. A noise sounds each second, and the marker shows
        /// the whole seconds left.
        /// </summary>
        private static void RunSentry(Turret turret, Sentry sentry)
        {
            float now = Time.time;
            if (Host.IsHost && now >= sentry.NextAim)
            {
                sentry.NextAim = now + SentryRetarget;
                EnemyAI aimed = Commanded(turret, sentry) ?? SentryTarget(turret);
                if (aimed != sentry.Target)
                {
                    sentry.Target = aimed;
                    Net.SkillToAll(new Skill
                    {
                        Kind = "sentryaim", Id = NetId(turret),
                        Text = aimed != null ? NetId(aimed).ToString() : "",
                    });
                }
            }

            EnemyAI target = sentry.Target;
            bool onTarget = false;
            if (target != null && !target.isEnemyDead && turret.turretRod != null
                && turret.turnTowardsObjectCompass != null)
            {
                Vector3 at = target.transform.position + Vector3.up * .8f;
                turret.turnTowardsObjectCompass.LookAt(at);
                // Turning is limited to Turn times the frame time: at 95 degrees per second and 60
                // frames per second that is about 1.6 degrees a frame.
                turret.turretRod.rotation = Quaternion.RotateTowards(turret.turretRod.rotation,
                    turret.turnTowardsObjectCompass.rotation, sentry.Turn * Time.deltaTime);
                Transform barrel = turret.aimPoint != null ? turret.aimPoint : turret.turretRod;
                onTarget = Vector3.Angle(barrel.forward, at - barrel.position) <= SentryAim;
            }
            Firing(turret, sentry, onTarget);

            if (onTarget && Host.IsHost && now >= sentry.NextShot)
            {
                sentry.NextShot = now + SentryShot;
                PlayerControllerB by = PlayerAt(sentry.By);
                if (by != null) Tracker.Credit(target, by);
                // Each hit is credited to the sentry's owner before it is sent through the enemy's
                // server RPC.
                target.HitEnemyServerRpc(1, -1, true, -1);
            }

            if (now >= sentry.NextNoise && RoundManager.Instance != null)
            {
                sentry.NextNoise = now + 1;
                // The host passes 0 as the last argument and other clients pass CopyNoise.
                RoundManager.Instance.PlayAudibleNoise(turret.transform.position, 15, .9f, 0, false,
                    Host.IsHost ? 0 : CopyNoise);
            }

            // The marker is relabelled only when the rounded-up seconds change.
            int second = Mathf.CeilToInt(sentry.Until - now);
            if (second != sentry.Second)
            {
                sentry.Second = second;
                if (Markers.Has(sentry.Key))
                    Markers.Relabel(sentry.Key, $"{Name(PlayerAt(sentry.By))}  ·  SENTRY {second}");
            }
        }

        // The nearest monster in the turret's arc and line of sight.
        private static EnemyAI SentryTarget(Turret turret)
        {
            // Picks the nearest live monster within 25 m of the turret's center, inside its
            // rotationRange angle from forwardFacingPos, with a clear line from the barrel. The
            // limit shrinks to each better distance as the list is scanned.
            if (RoundManager.Instance == null || turret.centerPoint == null || turret.forwardFacingPos == null)
                return null;
            Vector3 from = turret.aimPoint != null ? turret.aimPoint.position : turret.centerPoint.position;
            int sight = StartOfRound.Instance.collidersAndRoomMask;
            EnemyAI best = null;
            float nearest = SentryRange;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                Vector3 at = enemy.transform.position + Vector3.up * .8f;
                float distance = Vector3.Distance(turret.centerPoint.position, at);
                if (distance > nearest) continue;
                if (Vector3.Angle(at - turret.centerPoint.position, turret.forwardFacingPos.forward) > turret.rotationRange) continue;
                if (Physics.Linecast(from, at, sight, QueryTriggerInteraction.Ignore)) continue;
                nearest = distance;
                best = enemy;
            }
            return best;
        }

        /// <summary>
        /// Each client, the host included, sets the sentry's target from the broadcast id; an id
        /// that does not resolve clears it.
        /// </summary>
        private static void ShowSentryAim(Skill skill)
        {
            NetworkObject obj = Spawned(skill.Id);
            Turret turret = obj != null ? obj.GetComponentInChildren<Turret>() : null;
            if (turret == null || !Sentries.TryGetValue(turret, out var sentry)) return;

            EnemyAI target = null;
            if (long.TryParse(skill.Text, out long id))
            {
                NetworkObject aimed = Spawned(id);
                if (aimed != null) target = aimed.GetComponentInChildren<EnemyAI>();
            }
            sentry.Target = target;
        }

        /// <summary>
        /// Acts only when the firing state changes. On sets turret mode 2 and plays the firing
        /// sounds and bullets; off sets mode 0, stops the audio and lets the particles finish.
        /// </summary>
        private static void Firing(Turret turret, Sentry sentry, bool on)
        {
            if (sentry.Firing == on) return;
            sentry.Firing = on;
            if (on)
            {
                if (turret.turretAnimator != null) turret.turretAnimator.SetInteger("TurretMode", 2);
                if (turret.mainAudio != null)
                {
                    turret.mainAudio.clip = turret.firingSFX;
                    turret.mainAudio.Play();
                }
                if (turret.farAudio != null)
                {
                    turret.farAudio.clip = turret.firingFarSFX;
                    turret.farAudio.Play();
                }
                if (turret.bulletParticles != null) turret.bulletParticles.Play(true);
                return;
            }
            if (turret.turretAnimator != null) turret.turretAnimator.SetInteger("TurretMode", 0);
            if (turret.mainAudio != null) turret.mainAudio.Stop();
            if (turret.farAudio != null) turret.farAudio.Stop();
            if (turret.bulletParticles != null)
                turret.bulletParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Debug text with one entry per sentry, joined by semicolons.
        /// </summary>
        internal static string TestSentries()
        {
            if (Sentries.Count == 0) return "no sentries";
            var lines = new List<string>();
            foreach (var pair in Sentries)
            {
                Sentry sentry = pair.Value;
                lines.Add(string.Format("{0} by slot {1}: {2:0.0} s left, target {3}, ",
                        pair.Key != null ? pair.Key.name : "gone", sentry.By, sentry.Until - Time.time,
                        sentry.Target != null ? MonsterName(sentry.Target) : "none")
                    + string.Format("command {0}, turn {1:0}, firing {2}",
                        sentry.Command != null && Time.time < sentry.CommandUntil ? MonsterName(sentry.Command) : "none",
                        sentry.Turn, sentry.Firing));
            }
            return string.Join("; ", lines);
        }

        /// <summary>
        /// Marks the sentry as firing first so Firing(false) runs its stop branch whatever the
        /// state was. It then puts the turret back in detection mode, sets the animator to the
        /// turret's real active state and hides the marker.
        /// </summary>
        private static void EndSentry(Turret turret, Sentry sentry)
        {
            sentry.Firing = true;
            Firing(turret, sentry, false);
            turret.turretMode = TurretMode.Detection;
            if (turret.turretAnimator != null)
            {
                turret.turretAnimator.SetInteger("TurretMode", 0);
                turret.turretAnimator.SetBool("turretActive", turret.turretActive);
            }
            Markers.Hide(sentry.Key);
            if (Host.IsHost)
                Plugin.Log.LogInfo("FieldSkills: a sentry ended (" +
                    (turret.turretActive ? "its code timer ran out" : "time's up") + ")");
        }

        // ------------------------------------------------------------------ state

        private sealed class LureWalk
        {
            /// <summary>
            /// Thrower's slot, used for the one-lure-per-player rule and the countdown.
            /// </summary>
            internal int By;
            /// <summary>
            /// Footsteps played so far; LureTick plays one each StepEvery seconds.
            /// </summary>
            internal int Steps;
            /// <summary>
            /// Noises made so far.
            /// </summary>
            internal int Noises;
            /// <summary>
            /// Polyline the sound follows, from the host.
            /// </summary>
            internal List<Vector3> Path;
            /// <summary>
            /// Time the walk started on this client.
            /// </summary>
            internal float Start;
            /// <summary>
            /// Total polyline length in meters.
            /// </summary>
            internal float Length;
            /// <summary>
            /// Positional source; null once EndLure has run.
            /// </summary>
            internal AudioSource Audio;
            /// <summary>
            /// Marker key, "lure:" plus the thrower's slot.
            /// </summary>
            internal string Key;
            /// <summary>
            /// Whether this client shows the marker.
            /// </summary>
            internal bool Tagged;
            /// <summary>
            /// Walk length in seconds.
            /// </summary>
            internal float Seconds = LureSeconds;
        }

        /// <summary>
        /// One cover, keyed by the covered slot in Covers or HostCovers.
        /// </summary>
        private sealed class CoverState
        {
            /// <summary>
            /// Coverer's slot.
            /// </summary>
            internal int By;
            /// <summary>
            /// Shared damage moved so far, checked against CoverXpAt.
            /// </summary>
            internal int Moved;
            /// <summary>
            /// Shares in the current one-second bucket.
            /// </summary>
            internal int Hits;
            /// <summary>
            /// Time the cover ends.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Start of the current bucket.
            /// </summary>
            internal float HitsSince;
            /// <summary>
            /// Whether the XP for this cover was paid.
            /// </summary>
            internal bool Paid;
        }

        /// <summary>
        /// A light flashed by a freeze.
        /// </summary>
        private sealed class Flare
        {
            /// <summary>
            /// The flashed light.
            /// </summary>
            internal Light Light;
            /// <summary>
            /// Brightness to restore.
            /// </summary>
            internal float Base;
            /// <summary>
            /// Time the flash ends.
            /// </summary>
            internal float Until;
        }

        /// <summary>
        /// A blast waiting for its kill report.
        /// </summary>
        private sealed class Boom
        {
            /// <summary>
            /// Slot credited with the blast.
            /// </summary>
            internal int By;
            /// <summary>
            /// Time of the blast.
            /// </summary>
            internal float At;
            /// <summary>
            /// Report prefix, such as RIGGED MINE or DETONATOR.
            /// </summary>
            internal string What;
            /// <summary>
            /// Live monsters within CreditRange at the blast.
            /// </summary>
            internal readonly List<EnemyAI> Near = new List<EnemyAI>();
        }

        /// <summary>
        /// A turret running as a sentry.
        /// </summary>
        private sealed class Sentry
        {
            /// <summary>
            /// Owner's slot.
            /// </summary>
            internal int By;
            /// <summary>
            /// Time the sentry ends.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Earliest time of the host's next hit.
            /// </summary>
            internal float NextShot;
            /// <summary>
            /// Time of the next noise.
            /// </summary>
            internal float NextNoise;
            /// <summary>
            /// Time of the next host retarget; 0 forces one now.
            /// </summary>
            internal float NextAim;
            /// <summary>
            /// Time the command ends.
            /// </summary>
            internal float CommandUntil;
            /// <summary>
            /// Current target, set by the host or by a sentryaim skill.
            /// </summary>
            internal EnemyAI Target;
            /// <summary>
            /// Commanded monster, preferred while the command lasts and the turret can see it.
            /// </summary>
            internal EnemyAI Command;
            /// <summary>
            /// Whether firing effects are playing.
            /// </summary>
            internal bool Firing;
            /// <summary>
            /// Marker key, "sentry:" plus the turret's id.
            /// </summary>
            internal string Key;
            /// <summary>
            /// Last whole seconds shown; -1 forces the first relabel.
            /// </summary>
            internal int Second = -1;
            /// <summary>
            /// Turn speed in degrees per second.
            /// </summary>
            internal float Turn = SentryTurn;
        }
    }
}
