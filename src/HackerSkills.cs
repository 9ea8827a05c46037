using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameNetcodeStuff;
using Unity.Netcode;
using DradeBex;

namespace BrariDex
{
    /// <summary>
    /// The hacker's five skills. Each is asked for by the hacker, checked by the host and shown on every machine.
    ///
    ///  - Backdoor: opens or closes a powered big door in reach, and from level 2 cracks a locked door. The reach grows with the level, and the wait gets shorter.
    ///  - Lockdown: locks a door for a while, longer by level.
    ///  - Ghost Signal: a monster can't target or touch the hacker for a few seconds - at the top level, anyone.
    ///  - Door Web: locks every door around a monster for a while.
    ///  - Blackout: cuts the lights and the big doors within reach of the hacker for a few seconds.
    ///
    /// The reaches grow with the Long Range Antenna, and Lockdown and Door Web reach further with the Hacker Tablet.
    /// </summary>
    [HarmonyPatch]
    internal static class HackerSkills
    {
        /// <summary>
        /// How far the Door Web locks doors from the monster, in metres, measured across the floor.
        /// </summary>
        private const float WebRadius = 10f;

        /// <summary>
        /// How far below and above the monster a door counts, in metres. The height of a storey, roughly, so the web doesn't reach up or down another one.
        /// </summary>
        private const float WebHeight = 3f;

        /// <summary>
        /// Seconds to wait out after a successful Door Web.
        /// </summary>
        private const float WebWait = 60f;

        /// <summary>
        /// How often the doors the web looks through are looked up again, in seconds.
        /// </summary>
        private const float DoorListEvery = 2f;

        /// <summary>
        /// How far from the hacker the Blackout reaches, in metres.
        /// </summary>
        private const float BlackoutRadius = 20f;

        /// <summary>
        /// How many seconds the lights and the big doors stay off once Blackout succeeds.
        /// </summary>
        private const float BlackoutSeconds = 8f;

        /// <summary>
        /// Seconds to wait out after a successful blackout.
        /// </summary>
        private const float BlackoutWait = 90f;

        /// <summary>
        /// How far the Lockdown reaches without the Hacker Tablet, in metres, before the antenna.
        /// </summary>
        private const float LockReach = 6f;

        /// <summary>
        /// Seconds a Lockdown holds a door when the host sent no time.
        /// </summary>
        private const float LockSeconds = 20f;

        /// <summary>
        /// Seconds to wait out after a successful Lockdown.
        /// </summary>
        private const float LockWait = 40f;

        /// <summary>
        /// How far the Ghost Signal reaches out to a monster, in metres, before the antenna.
        /// </summary>
        private const float GhostReach = 12f;

        /// <summary>
        /// Seconds a Ghost Signal lasts when the host sent no time.
        /// </summary>
        private const float GhostSeconds = 4f;

        /// <summary>
        /// Seconds to wait out after a successful Ghost Signal.
        /// </summary>
        private const float GhostWait = 45f;

        /// <summary>
        /// Seconds a successful Ghost Signal gets by its level, one to three.
        /// </summary>
        private static readonly float[] GhostTime = { 4f, 6f, 8f };

        /// <summary>
        /// How far the Backdoor reaches, in metres, by its level, one to three.
        /// </summary>
        private static readonly float[] BackdoorReach = { 12f, 20f, 30f };

        /// <summary>
        /// Seconds to wait out after a successful Backdoor, by the hacker's level, one to three.
        /// </summary>
        private static readonly float[] BackdoorWait = { 20f, 15f, 10f };

        /// <summary>
        /// Seconds the locks stay on by the Door Web's level, one to three.
        /// </summary>
        private static readonly float[] WebTime = { 10f, 15f, 20f };

        /// <summary>
        /// Seconds a Lockdown holds a door by its level, one to three.
        /// </summary>
        private static readonly float[] LockTime = { 20f, 30f, 40f };

        /// <summary>
        /// What the Blackout's use is over - it isn't aimed at anything.
        /// </summary>
        private static readonly object BlackoutThing = new object();

        /// <summary>
        /// The big doors' own open and power flags.
        /// </summary>
        internal static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> DoorOpen =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isDoorOpen");
        internal static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> Powered =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isPoweredOn");

        /// <summary>
        /// When each door locked by a Lockdown or a Door Web is let go again, by this machine's clock.
        /// </summary>
        private static readonly Dictionary<DoorLock, float> Locked = new Dictionary<DoorLock, float>();

        /// <summary>
        /// The doors in the level, looked up again every DoorListEvery seconds.
        /// </summary>
        private static readonly List<DoorLock> Doors = new List<DoorLock>();

        /// <summary>
        /// The lights the blackout is holding off, and when each one comes back on.
        /// </summary>
        private static readonly Dictionary<Animator, float> DarkLights = new Dictionary<Animator, float>();

        /// <summary>
        /// The big doors the blackout has switched off, and when each one's power comes back.
        /// </summary>
        private static readonly Dictionary<TerminalAccessibleObject, float> DarkDoors = new Dictionary<TerminalAccessibleObject, float>();

        /// <summary>
        /// The lights and doors coming back this tick, kept so a tick allocates nothing.
        /// </summary>
        private static readonly List<Animator> LightsBack = new List<Animator>();
        private static readonly List<TerminalAccessibleObject> DoorsBack = new List<TerminalAccessibleObject>();

        /// <summary>
        /// The time at which the door list is next searched again.
        /// </summary>
        private static float _nextDoors;

        /// <summary>
        /// The round's breaker box, found once a round.
        /// </summary>
        private static BreakerBox _breaker;
        /// <summary>
        /// The round the breaker box was looked up in. A different round triggers a new lookup.
        /// </summary>
        private static RoundManager _breakerFrom;

        /// <summary>
        /// Which monsters are being jammed, against whom, and until when.
        /// </summary>
        private sealed class Jamming
        {
            internal EnemyAI Monster;
            internal PlayerControllerB Player;
            internal float Until;
            /// <summary>
            /// When set, the jam covers every player and Player no longer matters.
            /// </summary>
            internal bool Everyone;
        }
        /// <summary>
        /// A monster can have several jams at once, against different players or with different end
        /// times.
        /// </summary>
        private static readonly List<Jamming> Jams = new List<Jamming>();

        /// <summary>
        /// The eyes shown over a jammed monster, with the seconds left underneath.
        /// </summary>
        private sealed class EyeMark
        {
            internal Canvas Canvas;
            internal RectTransform Root;
            internal CanvasGroup Group;
            internal TextMeshProUGUI Seconds;
            /// <summary>
            /// The monster this mark is showing this frame. It is reassigned whenever the mark is
            /// reused.
            /// </summary>
            internal EnemyAI Monster;
        }
        private static readonly List<EyeMark> Eyes = new List<EyeMark>();
        /// <summary>
        /// The eye sprite, drawn once and shared by every mark.
        /// </summary>
        private static Sprite _eye;

        /// <summary>
        /// When the host last approved each skill for each player.
        /// </summary>
        private static readonly Dictionary<string, float> HostUsed = new Dictionary<string, float>();

        /// <summary>
        /// Registers the five skills, and what each shows on every machine once the host approves it.
        /// </summary>
        private static void RegisterAbilities()
        {
            Abilities.Register(new Ability
            {
                Id = "backdoor", Node = "backdoor", Letter = "B", Slot = Slot.Door, Order = 5,
                Hold = 0.8f,
                WaitFor = record => BackdoorWait[Mathf.Clamp(record.LevelOf("backdoor"), 1, 3) - 1],
                Find = FindBackdoor, Host = HostBackdoor,
                Fire = (ability, use) =>
                   {
                      // A door to crack goes to Lockpick.Begin with the Backdoor's reach and the
                      // use. A big door is sent straight to the host.
                      var keypad = use.Thing as DoorLock;
                      if (keypad != null)
                          Lockpick.Begin(keypad, Lockpick.Mode.Crack, 0,
                                         BackdoorReachOf(Client.Local), ability, use);
                      else Abilities.Send(ability, use);
                   },
            });
            Abilities.Register(new Ability
            {
                Id = "lockdown", Node = "lockdown", Letter = "K", Slot = Slot.Door, Order = 6,
                Hold = 0.6f, Wait = LockWait,
                Find = FindLockdown, Host = HostLockdown,
            });
            Abilities.Register(new Ability
            {
                Id = "ghostsignal", Node = "ghost_signal", Letter = "G", Slot = Slot.Stand, Order = 20,
                Hold = 0.4f, Wait = GhostWait, Hints = true, Group = "MONSTERS",
                Find = FindGhost, Host = HostGhost,
            });
            Abilities.Register(new Ability
            {
                Id = "doorweb", Node = "door_web", Letter = "W", Slot = Slot.Stand, Order = 22,
                Hold = 0.5f, Wait = WebWait, Hints = true, Group = "MONSTERS",
                Find = FindWeb, Host = HostWeb,
            });
            Abilities.Register(new Ability
            {
                Id = "blackout", Node = "blackout", Letter = "O", Slot = Slot.Stand, Order = 44,
                Hold = 0.5f, Wait = BlackoutWait, TabOnly = true,
                Find = FindBlackout, Host = HostBlackout,
            });

            Abilities.OnSkill("backdoor", ShowBackdoor);
            Abilities.OnSkill("lockdown", ShowLockdown);
            Abilities.OnSkill("ghostsignal", ShowGhost);
            Abilities.OnSkill("doorweb", ShowWeb);
            Abilities.OnSkill("blackout", ShowBlackout);
        }

        /// <summary>
        /// The Long Range Antenna's reach multiplier: half again per level, up to level three.
        ///
        /// Antenna(Record) is for the host's side, which has the hacker's record and not their body.
        /// </summary>
        internal static float Antenna(PlayerControllerB player)
        {
            // Each antenna level adds half: level 0 gives ×1, 1 gives ×1.5, 2 gives ×2 and 3 gives
            // ×2.5.
            return 1f + 0.5f * Mathf.Clamp(Client.LevelOf(player, "long_range_antenna"), 0, 3);
        }
        internal static float Antenna(PlayerRecord record)
        {
            // A null record counts as antenna level 0, so its multiplier is 1.
            return 1f + 0.5f * Mathf.Clamp(record?.LevelOf("long_range_antenna") ?? 0, 0, 3);
        }

        /// <summary>
        /// How far the Backdoor reaches this hacker - by its level, times the antenna.
        /// </summary>
        internal static float BackdoorReachOf(PlayerControllerB player)
        {
            // A Backdoor at level 3 (30 m) with antenna level 2 (×2) reaches 60 m.
            return BackdoorReach[Mathf.Clamp(Client.LevelOf(player, "backdoor"), 1, 3) - 1]
                 * Antenna(player);
        }
        internal static float BackdoorReachOf(PlayerRecord record)
        {
            return BackdoorReach[Mathf.Clamp(record.LevelOf("backdoor"), 1, 3) - 1] * Antenna(record);
        }

        /// <summary>
        /// What the Backdoor is over: a big door to open or close without touching it, or from level 2 a locked door to crack. A big door wins if both are at hand.
        /// </summary>
        private static Use FindBackdoor(Aim aim)
        {
            int level = Mathf.Clamp(Client.LevelOf(aim.Player, "backdoor"), 1, 3);
            float reach = BackdoorReachOf(aim.Player);

            if (aim.BigDoor != null && aim.BigDoorAt <= reach)
            {
                // An unpowered big door gets a blocked use with no id, so it can't be sent.
                if (!Powered(aim.BigDoor))                              // no power
                    return new Use { Thing = aim.BigDoor, Blocked = true,
                                     Label = "BACKDOOR  ·  NO POWER" };
                return new Use { Thing = aim.BigDoor, Id = NetId(aim.BigDoor),
                                 Label = DoorOpen(aim.BigDoor) ? "BACKDOOR  ·  CLOSE THE DOOR"
                                                               : "BACKDOOR  ·  OPEN THE DOOR" };
            }

            // Cracking needs level 2. A big door in reach is checked first, so it wins over a
            // locked door.
            if (level >= 2 && aim.Door is DoorLock keypad && keypad.isLocked
                && aim.DoorAt <= reach)
                return new Use { Thing = keypad, Id = NetId(keypad),
                                 Label = "BACKDOOR  ·  CRACK THE LOCK" };

            return null;
        }

        private static string HostBackdoor(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            int level = Mathf.Clamp(record.LevelOf("backdoor"), 1, 3);
            NetworkObject obj = Spawned(ask.Id);
            if (obj == null) return "NOTHING THERE";
            // A little more than the claimed reach: the hacker's own body moved a little since the look.
            float reach = BackdoorReachOf(record) + 2f;

            TerminalAccessibleObject door = obj.GetComponentInChildren<TerminalAccessibleObject>();
            if (door != null && door.isBigDoor)
            {
                if (Vector3.Distance(by.transform.position, door.transform.position) > reach)
                    return "TOO FAR";
                if (!Powered(door))
                    return "NO POWER";
                if (!Ready(record, "backdoor"))
                    return "NOT READY";
                Mark(record, "backdoor");
                // This toggles the door. X carries the outcome to every machine: 0 closes, 1 opens
                // and 2 cracks a lock. ShowBackdoor reads it back the same way.
                bool opened = !DoorOpen(door);
                Abilities.Approve(record, new Skill { Kind = "backdoor", By = (int)by.playerClientId,
                                                      Id = ask.Id, X = opened ? 1 : 0,
                                                      Text = opened ? "DOOR OPENED" : "DOOR CLOSED" });
                Plugin.Log.LogInfo($"HackerSkills: {by.playerUsername} "
                    + $"{(opened ? "opened" : "closed")} a big door with Backdoor");
                return null;
            }

            DoorLock keypad = obj.GetComponentInChildren<DoorLock>();
            if (keypad == null || level < 2) return "NOTHING THERE";
            if (!keypad.isLocked) return "NOT LOCKED";
            if (Vector3.Distance(by.transform.position, keypad.transform.position) > reach)
                return "TOO FAR";
            if (!Ready(record, "backdoor")) return "NOT READY";
            Mark(record, "backdoor");
            Abilities.Approve(record, new Skill { Kind = "backdoor", By = (int)by.playerClientId,
                                                  Id = ask.Id, X = 2, Text = "DOOR UNLOCKED" });
            return null;
        }

        private static void ShowBackdoor(Skill skill)
        {
            NetworkObject obj = Spawned(skill.Id);
            if (obj == null) return;
            // 2 means a lock was cracked. Otherwise more than 0.5 means open and anything less
            // means closed.
            if (skill.X >= 2)
                Lockpick.Unlock(obj.GetComponentInChildren<DoorLock>());
            else
            {
                TerminalAccessibleObject big = obj.GetComponentInChildren<TerminalAccessibleObject>();
                big?.SetDoorOpen(skill.X > 0.5f);
            }
            if (PlayerAt(skill.By) == Client.Local)
                HudLane.Status($"BACKDOOR  ·  {skill.Text}", Ui.Main, 2.5f);
        }

        // ------------------------------ Lockdown -------------------------------- //

        /// <summary>
        /// What the Lockdown is over: an unlocked door in reach. A locked one is shown as such, unless the hacker has Backdoor to crack it.
        /// </summary>
        private static Use FindLockdown(Aim aim)
        {
            bool tablet = HackerTablet.Carries(Client.Me);
            if (aim.Door is DoorLock door && aim.DoorAt <= LockReachOf(tablet, Antenna(aim.Player)))
            {
                if (door.isLocked)
                {
                    // With Backdoor owned, a locked door is left to Backdoor and Lockdown offers
                    // nothing. Without it, a blocked label explains why.
                    if (!Client.Owns(aim.Player, "backdoor"))
                        return new Use { Thing = door, Blocked = true,
                                         Label = "LOCKDOWN  ·  ALREADY LOCKED" };
                    return null;
                }
                return new Use { Thing = door, Id = NetId(door), Flag = tablet,
                                 Label = "LOCKDOWN  ·  LOCK THE DOOR" };
            }
            return null;
        }

        private static string HostLockdown(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            DoorLock door = Spawned(ask.Id)?.GetComponentInChildren<DoorLock>();
            if (door == null) return "NOTHING THERE";
            if (door.isLocked) return "ALREADY LOCKED";
            // The client already said whether the hacker carried the tablet, and the host doesn't see their body. A little more than the claimed reach: the body moved a little since the look.
            float reach = LockReachOf(ask.Flag && HackerTablet.Carries(record), Antenna(record));
            if (Vector3.Distance(by.transform.position, door.transform.position) > reach + 2f)
                return "TOO FAR";
            if (!Ready(record, "lockdown")) return "NOT READY";
            Mark(record, "lockdown");
            Abilities.Approve(record, new Skill { Kind = "lockdown", By = (int)by.playerClientId,
                                                  Id = ask.Id, X = LockTimeOf(record) });
            return null;
        }

        /// <summary>
        /// How long a Lockdown holds a door, by the hacker's level - 20 seconds at one, 30 at two, and 40 at three.
        /// </summary>
        internal static float LockTimeOf(PlayerRecord record)
        {
            return LockTime[Mathf.Clamp(record.LevelOf("lockdown"), 1, 3) - 1];
        }

        /// <summary>
        /// How far the Lockdown and the Door Web reach: six metres, 25 with the Hacker Tablet carried, times the antenna.
        /// </summary>
        private static float LockReachOf(bool hackerTablet, float antenna)
        {
            // Without the tablet and with antenna level 1, the reach is 6 × 1.5 = 9 m. With the
            // tablet and antenna level 3, it's 25 × 2.5 = 62.5 m.
            return (hackerTablet ? 25f : LockReach) * antenna;
        }

        /// <summary>
        /// How long the door's still held locked for - 0 once it isn't, and for a door no Lockdown or Door Web is holding.
        /// </summary>
        internal static float LockedFor(DoorLock door)
        {
            // A door no longer held, a null door and a door whose time has passed all give 0.
            return door != null && Locked.TryGetValue(door, out float until)
                ? Mathf.Max(0f, until - Time.time) : 0f;
        }

        private static void ShowLockdown(Skill skill)
        {
            DoorLock door = Spawned(skill.Id)?.GetComponentInChildren<DoorLock>();
            // A door already locked by the time this runs isn't put in Locked, so this skill never
            // releases a lock it didn't set.
            if (door == null || door.isLocked) return;

            // The door's own lock is set long; Tick lets it go when the skill's time is up.
            float seconds = skill.X > 0 ? skill.X : LockSeconds;
            door.LockDoor(30f);
            Locked[door] = Time.time + seconds;
            if (PlayerAt(skill.By) == Client.Local)
                HudLane.Status($"LOCKDOWN  ·  {seconds:0} s", Ui.Main, 2.5f);
        }

        // -------------------------- Ghost Signal -------------------------------- //

        /// <summary>
        /// What the Ghost Signal is over: a living monster within reach.
        /// </summary>
        private static Use FindGhost(Aim aim)
        {
            EnemyAI monster = aim.Monster;
            if (monster == null || monster.isEnemyDead || aim.MonsterAt > GhostReach * Antenna(aim.Player))
                return null;
            return new Use { Thing = monster, Id = NetId(monster),
                             Label = "GHOST SIGNAL  ·  IT CAN'T SEE OR HURT YOU" };
        }

        private static string HostGhost(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            EnemyAI monster = Spawned(ask.Id)?.GetComponentInChildren<EnemyAI>();
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
            // This allows 2 m beyond the claimed reach, the same slack as the other skills.
            if (Vector3.Distance(by.transform.position, monster.transform.position)
                > GhostReach * Antenna(record) + 2f) return "TOO FAR";
            if (!Ready(record, "ghostsignal")) return "NOT READY";
            Mark(record, "ghostsignal");
            // Only the last level sets Y, which makes the jam cover everyone. Level 1 gives 4 s,
            // level 2 gives 6 s, and level 3 gives 8 s with everyone covered.
            int level = Mathf.Clamp(record.LevelOf("ghost_signal"), 1, GhostTime.Length);
            Abilities.Approve(record, new Skill { Kind = "ghostsignal", By = (int)by.playerClientId,
                Id = ask.Id, X = GhostTime[level - 1], Y = level == GhostTime.Length ? 1 : 0 });
            return null;
        }

        private static void ShowGhost(Skill skill)
        {
            EnemyAI monster = Spawned(skill.Id)?.GetComponentInChildren<EnemyAI>();
            PlayerControllerB by = PlayerAt(skill.By);
            if (monster == null || by == null) return;

            // If the host sent no time, the default length is used.
            float seconds = skill.X > 0 ? skill.X : GhostSeconds;
            // Y comes over as a float, so anything above 0.5 counts as set.
            bool everyone = skill.Y > 0.5f;
            Jam(monster, by, seconds, everyone);

            if (by != Client.Local) return;                     // only the hacker is told
            string text = $"GHOST SIGNAL  ·  {seconds:0} S  ·  "
                        + (everyone ? "IT CAN'T HURT ANYONE" : "IT CAN'T SEE OR HURT YOU");
            HudLane.Status(text, Ui.Main, 2.5f);
            if (Tablet.Showing) Tablet.Status(text, true);
        }

        // ---------------------------- Door Web ---------------------------------- //

        /// <summary>
        /// The number of unlocked doors that can be locked within the web's reach of a point, and - if asked - the doors themselves, for the host. A pair of twin doors counts as one.
        /// </summary>
        private static int WebDoors(Vector3 at, List<DoorLock> into)
        {
            // The door list is searched again every DoorListEvery seconds, or on every call while
            // it's empty. In a level with no doors, that means a search on every call.
            if (Time.time >= _nextDoors || Doors.Count == 0)
            {
                _nextDoors = Time.time + DoorListEvery;
                Doors.Clear();
                Doors.AddRange(UnityEngine.Object.FindObjectsOfType<DoorLock>());
            }
            int count = 0;
            foreach (DoorLock door in Doors)
            {
                // Destroyed doors stay in the list as Unity nulls until the next search, so
                // they're skipped here.
                if (door == null || door.isLocked || !door.canBeLocked) continue;
                if (!Around(door, at)) continue;
                into?.Add(door);
                DoorLock twin = door.twinDoor;
                // Of a twin pair, only the door with the lower instance id is counted, unless its
                // twin is out of reach. With ids 40 and 52 both in reach, door 40 counts (52 > 40)
                // and door 52 doesn't. Both doors still go into the list.
                if (twin == null || twin.GetInstanceID() > door.GetInstanceID() || !Around(twin, at))
                    count++;                                // a twin counts as one door
            }
            return count;
        }

        /// <summary>
        /// Whether a door is within the web's reach of a point. WebRadius round, WebHeight up and down.
        /// </summary>
        private static bool Around(DoorLock door, Vector3 at)
        {
            Vector3 position = door.transform.position;
            // The web reaches 3 m up or down and 10 m across the floor, making a cylinder. A door
            // 2 m higher and 9 m away counts, and one 4 m higher doesn't.
            if (Mathf.Abs(position.y - at.y) > WebHeight) return false;
            return new Vector2(position.x - at.x, position.z - at.z).magnitude <= WebRadius;
        }

        /// <summary>
        /// What the Door Web is over: a living monster in reach, with doors around it to lock.
        /// </summary>
        private static Use FindWeb(Aim aim)
        {
            EnemyAI monster = aim.Monster;
            bool tablet = HackerTablet.Carries(Client.Me);
            if (monster == null || monster.isEnemyDead
                || aim.MonsterAt > LockReachOf(tablet, Antenna(aim.Player))) return null;
            int doors = WebDoors(monster.transform.position, null);
            long id = NetId(monster);
            // With no doors to lock, or a monster with no network id, nothing is offered.
            if (doors == 0 || id == 0) return null;
            return new Use { Thing = monster, Id = id, Flag = tablet,
                             Label = $"DOOR WEB  ·  LOCK {doors} DOOR"
                                   + $"{(doors == 1 ? "" : "S")} AROUND THE " + FieldSkills.MonsterName(monster) };
        }

        private static string HostWeb(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            EnemyAI monster = Spawned(ask.Id)?.GetComponentInChildren<EnemyAI>();
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
            // The client already said whether the hacker carried the tablet, and the host doesn't see their body. A little more than the claimed reach: it moved a little since the look.
            float reach = LockReachOf(ask.Flag && HackerTablet.Carries(record), Antenna(record));
            if (Vector3.Distance(by.transform.position, monster.transform.position) > reach + 2f)
                return "TOO FAR";
            var doors = new List<DoorLock>();
            WebDoors(monster.transform.position, doors);
            // The host counts the doors again around the monster's position on its own machine, so
            // the number in the client's label isn't relied on.
            if (doors.Count == 0) return "NO DOORS NEAR IT";
            if (!Ready(record, "doorweb")) return "NOT READY";
            Mark(record, "doorweb");

            int level = Mathf.Clamp(record.LevelOf("door_web"), 1, WebTime.Length);
            var approved = new Skill { Kind = "doorweb", By = (int)by.playerClientId, Id = ask.Id,
                                       X = WebTime[level - 1],
                                       Text = FieldSkills.MonsterName(monster) };
            foreach (DoorLock door in doors)
            {
                long id = NetId(door);
                // A door with no network id can't be named to other machines. It is neither listed
                // nor shut, though the log count still includes it.
                if (id == 0) continue;
                approved.Ids.Add(id);
                Shut(door);                 // an open door is shut before it's locked
            }
            Plugin.Log.LogInfo($"HackerSkills: {by.playerUsername} webbed {doors.Count} door(s) "
                             + $"around a {approved.Text.ToLowerInvariant()} for {approved.X:0} s");
            Abilities.Approve(record, approved);
            return null;
        }

        /// <summary>
        /// Closes an open door, through the same RPC the base game uses to shut one.
        /// </summary>
        private static void Shut(DoorLock door)
        {
            AnimatedObjectTrigger hinge = door.GetComponent<AnimatedObjectTrigger>();
            // Only a door whose trigger reads as open is animated and closed. A closed door is
            // left alone.
            if (hinge == null || !hinge.boolValue) return;
            hinge.TriggerAnimationNonPlayer(false, true, true);
            door.CloseDoorNonPlayerServerRpc();
        }

        private static void ShowWeb(Skill skill)
        {
            // If the host sent no time, the level-1 length is used.
            float seconds = skill.X > 0 ? skill.X : WebTime[0];
            int shut = 0;
            foreach (long id in skill.Ids)
            {
                DoorLock door = Spawned(id)?.GetComponentInChildren<DoorLock>();
                // A door already locked on this machine is skipped and left out of Locked, so the
                // web never releases it.
                if (door == null || door.isLocked) continue;

                // The door's own lock is set long; Tick lets it go when the web's time is up.
                door.LockDoor(30f);
                Locked[door] = Time.time + seconds;
                // This counts the doors locked on this machine, which can be fewer than the host
                // listed.
                shut++;
            }
            if (PlayerAt(skill.By) == Client.Local)
                Say($"DOOR WEB  ·  {shut} DOOR" + $"{(shut == 1 ? "" : "S")} LOCKED AROUND THE "
                    + $"{skill.Text} FOR {seconds:0} S");
        }

        // -------------------------- Blackout ------------------------------------ //

        /// <summary>
        /// Whether the facility's power is out - switched off for good, or at the round's breaker box, which is found once a round.
        /// </summary>
        internal static bool PowerOut()
        {
            RoundManager round = RoundManager.Instance;
            if (round == null) return false;
            if (round.powerOffPermanently) return true;
            // The lookup runs again when the round changes, or on every call while the round has
            // no breaker box.
            if (_breakerFrom != round || _breaker == null)
            {
                _breakerFrom = round;
                _breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            }
            return _breaker != null && !_breaker.isPowerOn;
        }

        /// <summary>
        /// What the Blackout is over at all - standing in the building, with the building's power still on.
        /// </summary>
        private static Use FindBlackout(Aim aim)
        {
            if (!aim.Player.isInsideFactory)
                return new Use { Thing = BlackoutThing, Blocked = true,
                                 Label = "BLACKOUT  ·  ONLY INSIDE THE FACILITY" };
            // With the power already out, the skill still shows but is blocked.
            if (PowerOut()) return new Use { Thing = BlackoutThing, Blocked = true,
                                             Label = "BLACKOUT  ·  THE POWER IS OUT ALREADY" };
            return new Use { Thing = BlackoutThing,
                             Label = $"BLACKOUT  ·  CUT THE POWER WITHIN {BlackoutRadius:0} M "
                                   + $"FOR {BlackoutSeconds:0} S" };
        }

        private static string HostBlackout(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            if (!by.isInsideFactory) return "ONLY INSIDE";
            if (PowerOut()) return "THE POWER IS OUT ALREADY";
            if (!Ready(record, "blackout")) return "NOT READY";
            Mark(record, "blackout");
            Plugin.Log.LogInfo($"HackerSkills: {by.playerUsername} cut the power within "
                             + $"{BlackoutRadius:0} m for {BlackoutSeconds:0} s");
            Abilities.Approve(record, new Skill { Kind = "blackout", By = (int)by.playerClientId,
                                                  A = by.transform.position, X = BlackoutSeconds });
            return null;
        }

        /// <summary>
        /// The blackout, on every machine, around the point the hacker stood at when the host agreed: the lights and the big doors go off, and on the hacker's machine the traps too.
        /// </summary>
        private static void ShowBlackout(Skill skill)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null) return;
            // If the host sent no time, the default length is used.
            float seconds = skill.X > 0 ? skill.X : BlackoutSeconds;
            float until = Time.time + seconds;
            Vector3 at = skill.A;
            PlayerControllerB hacker = PlayerAt(skill.By);
            bool isHacker = hacker == Client.Local;

            int lights = 0, doors = 0, traps = 0;
            if (round.allPoweredLightsAnimators != null)
                foreach (Animator lamp in round.allPoweredLightsAnimators)
                {
                    // The blackout's reach is a sphere of 20 m around the point, unlike the web's
                    // cylinder.
                    if (lamp == null || Vector3.Distance(lamp.transform.position, at) > BlackoutRadius)
                        continue;
                    // A light already held keeps the later of the two times.
                    lamp.SetBool("on", false);
                    DarkLights[lamp] = DarkLights.TryGetValue(lamp, out float held)
                        ? Mathf.Max(held, until) : until;
                    lights++;
                }

            foreach (TerminalAccessibleObject code in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
            {
                if (code == null || Vector3.Distance(code.transform.position, at) > BlackoutRadius)
                    continue;
                if (code.isBigDoor)
                {
                    // A powered big door is switched off through its own power switch; one already held keeps the later time.
                    if (DarkDoors.TryGetValue(code, out float held))
                        DarkDoors[code] = Mathf.Max(held, until);
                    else if (Powered(code))
                        try
                        {
                            code.OnPowerSwitch(false);
                            DarkDoors[code] = until;
                            doors++;
                        }
                        catch (Exception exception)
                        {
                            Plugin.Log.LogInfo($"HackerSkills: a big door didn't take the blackout: {exception.Message}");
                        }
                }
                else if (isHacker)
                {
                    // A trap in reach is switched off if it's on, and held off for the blackout.
                    Component trap = Passives.TrapOf(code);
                    if (trap != null)
                    {
                        if (Passives.TrapIsOn(trap))
                        {
                            Passives.SwitchOff(code);
                            traps++;
                        }
                        // A trap is held off for the whole blackout even if it was already off,
                        // but it's counted only when it was on.
                        Passives.HoldOff(code, seconds);
                    }
                }
            }

            PlayerControllerB local = Client.Local;
            // Any local player within reach of the point gets the glitch, not only the hacker.
            if (local != null && Vector3.Distance(local.transform.position, at) <= BlackoutRadius
                && Tablet.Showing)
                Tablet.Glitch(1f, 0.6f);

            if (isHacker)
                Say($"BLACKOUT  ·  {lights} LIGHTS, {traps} TRAPS, {doors} BIG DOORS  ·  {seconds:0} S");
            // The host's log includes traps only when the host is the hacker, because traps are
            // counted only there.
            if (Host.IsHost)
                Plugin.Log.LogInfo($"HackerSkills: blackout: {lights} lights, {doors} big doors"
                                 + (isHacker ? $", {traps} traps" : ""));
        }

        /// <summary>
        /// Brings the blackout's lights and doors back when their time is up. If the facility's own power has gone out in the meantime, they're let go and left off. Between rounds everything held is forgotten.
        /// </summary>
        private static void BlackoutTick()
        {
            if (DarkLights.Count == 0 && DarkDoors.Count == 0) return;
            StartOfRound starter = StartOfRound.Instance;
            // Between rounds the entries are only forgotten. Nothing is switched back on here.
            if (starter == null || starter.inShipPhase)         // between rounds
            {
                DarkLights.Clear();
                DarkDoors.Clear();
                return;
            }

            float now = Time.time;
            // The due keys are gathered first and removed afterwards, because a Dictionary can't
            // be changed while it's being enumerated.
            LightsBack.Clear();
            foreach (var parked in DarkLights)
                if (parked.Key == null || now >= parked.Value) LightsBack.Add(parked.Key);
            DoorsBack.Clear();
            foreach (var parked in DarkDoors)
                if (parked.Key == null || now >= parked.Value) DoorsBack.Add(parked.Key);
            if (LightsBack.Count == 0 && DoorsBack.Count == 0) return;

            // The facility's power is checked once for the whole batch. While it's out, the due
            // entries are still dropped, but their lights and doors stay off.
            bool onAgain = !PowerOut();
            foreach (Animator lamp in LightsBack)
            {
                DarkLights.Remove(lamp);
                if (onAgain && lamp != null) lamp.SetBool("on", true);
            }
            foreach (TerminalAccessibleObject code in DoorsBack)
            {
                DarkDoors.Remove(code);
                if (!onAgain || code == null) continue;
                try { code.OnPowerSwitch(true); }
                catch (Exception exception)
                {
                    Plugin.Log.LogInfo($"HackerSkills: a big door didn't come back from the blackout: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// A line for the hacker - the tablet's status line when it's open, the HUD's otherwise.
        /// </summary>
        private static void Say(string text)
        {
            if (Tablet.Showing) Tablet.Status(text, true);
            else HudLane.Status(text, Ui.Main, 2.5f);
        }

        // -------- keeping a jammed monster off its player -------- //

        /// <summary>
        /// Jams a monster against one player for a while.
        /// </summary>
        internal static void Ghost(EnemyAI monster, PlayerControllerB player, float seconds)
            => Jam(monster, player, seconds, false);

        private static void Jam(EnemyAI monster, PlayerControllerB player, float seconds, bool everyone)
        {
            Jams.Add(new Jamming { Monster = monster, Player = player,
                                   Until = Time.time + seconds, Everyone = everyone });
        }

        /// <summary>
        /// Whether a running jam keeps this monster off this player - off every player, for a jam on everyone. A jam since run out is nothing; Tick takes them out of the list.
        /// </summary>
        internal static bool Shields(EnemyAI monster, PlayerControllerB player)
        {
            for (int i = 0; i < Jams.Count; i++)
            {
                Jamming jam = Jams[i];
                if (jam.Monster != monster || (!jam.Everyone && jam.Player != player)) continue;
                // An expired jam is passed over without stopping the scan, because a later jam on
                // the same monster may still be running.
                if (Time.time < jam.Until) return true;
            }
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PlayerIsTargetable))]
        private static void NotTargetable(EnemyAI __instance, PlayerControllerB playerScript,
                                          ref bool __result)
        {
            // This only ever turns a true into false and never makes a player targetable. The
            // count check skips the scan when nothing is jammed.
            if (__result && Jams.Count > 0 && Shields(__instance, playerScript)) __result = false;
        }

        /// <summary>
        /// PumaAI's PlayerIsTargetable gets the same postfix as the base method's. A postfix on
        /// EnemyAI's version doesn't run for an override that skips the base call.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PumaAI), nameof(PumaAI.PlayerIsTargetable))]
        private static void PumaNotTargetable(EnemyAI __instance, PlayerControllerB playerScript,
                                              ref bool __result)
            => NotTargetable(__instance, playerScript, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.MeetsStandardPlayerCollisionConditions))]
        private static void NoTouch(EnemyAI __instance, ref PlayerControllerB __result)
        {
            // A null result means no player counts as touching the monster.
            if (__result != null && Jams.Count > 0 && Shields(__instance, __result)) __result = null;
        }

        /// <summary>
        /// Every jam standing, who it's on and for how long, for the local test.
        /// </summary>
        internal static string TestJams()
        {
            return (Jams.Count == 0 ? "no jams"
                    : string.Join("; ", System.Linq.Enumerable.Select(Jams, jam =>
                          $"{(jam.Monster != null ? jam.Monster.name : "gone")}: "
                        + $"{(jam.Everyone ? "everyone" : jam.Player != null ? jam.Player.playerUsername : "?")}, "
                        + $"{jam.Until - Time.time:0.0} s left")))
                 + $", eyes shown {System.Linq.Enumerable.Count(Eyes, eye => eye.Canvas != null && eye.Canvas.gameObject.activeSelf)}";
        }

        /// <summary>
        /// How far the blackout has got, for the local test - the lights and doors still held, and how many of the lights are actually off.
        /// </summary>
        internal static string TestBlackout()
        {
            int offNow = 0;
            foreach (Animator lamp in DarkLights.Keys)
                if (lamp != null && !lamp.GetBool("on")) offNow++;
            return $"{DarkLights.Count} lights held dark ({offNow} off now), "
                 + $"{DarkDoors.Count} big doors held open, facility power out {PowerOut()}";
        }

        // -------------------- the mark over the thing being watched -------------- //

        /// <summary>
        /// Shows one eye mark over each jammed monster, faded with the tablet, and hides the marks left over.
        /// </summary>
        private static void JamMarks()
        {
            int shown = 0;
            Camera camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            PlayerControllerB local = Client.Local;
            // A dead or missing local player sees the marks at full strength. Otherwise they fade
            // with the tablet, and at 0 every mark is hidden.
            float alpha = local == null || local.isPlayerDead ? 1f : Tablet.Lift;
            if (camera != null && Runner.Root != null && alpha > 0f)
                foreach (Jamming jam in Jams)
                {
                    bool marked = false;
                    // Only the marks placed so far this frame are checked, so a monster with
                    // several jams gets only one mark.
                    for (int i = 0; i < shown; i++)
                        marked |= Eyes[i].Monster == jam.Monster;
                    if (marked) continue;

                    // The latest of the monster's jams is the one shown.
                    float until = 0f;
                    // The mark counts down to the latest end among all the monster's jams.
                    foreach (Jamming other in Jams)
                        if (other.Monster == jam.Monster) until = Mathf.Max(until, other.Until);
                    if (shown == Eyes.Count) Eyes.Add(NewEye());
                    // A mark whose canvas has been destroyed is built again in the same slot.
                    if (Eyes[shown].Canvas == null) Eyes[shown] = NewEye();
                    EyeMark mark = Eyes[shown++];
                    mark.Monster = jam.Monster;
                    mark.Group.alpha = alpha;
                    PlaceEye(mark, camera, until);
                }
            // Spare marks are hidden rather than destroyed, so they can be used again later.
            for (int i = shown; i < Eyes.Count; i++)
                if (Eyes[i].Canvas != null && Eyes[i].Canvas.gameObject.activeSelf)
                    Eyes[i].Canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds one eye mark: the eyes, with the seconds left underneath.
        /// </summary>
        private static EyeMark NewEye()
        {
            Canvas canvas = SkillPresence.WorldCanvas("BrariDex Ghost Signal", new Vector2(120, 110), Runner.Root);
            RectTransform root = (RectTransform)canvas.transform;
            CanvasGroup group = canvas.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = false;

            // The eyes at the top, and the seconds the jam has left underneath them.
            var eye = new GameObject("Eye", typeof(RectTransform)).AddComponent<Image>();
            eye.transform.SetParent(root, false);
            eye.sprite = EyeSprite();
            eye.color = Ui.Main;
            eye.raycastTarget = false;
            eye.rectTransform.anchorMin = eye.rectTransform.anchorMax = new Vector2(0.5f, 1);
            eye.rectTransform.pivot = new Vector2(0.5f, 1);
            eye.rectTransform.sizeDelta = new Vector2(96, 64);

            var seconds = Ui.Label(root, "", 30f, Ui.Main, TextAlignmentOptions.Center, false);
            seconds.rectTransform.anchorMin = seconds.rectTransform.anchorMax = new Vector2(0.5f, 0);
            seconds.rectTransform.pivot = new Vector2(0.5f, 0);
            seconds.rectTransform.sizeDelta = new Vector2(120, 40f);

            return new EyeMark { Canvas = canvas, Root = root, Group = group, Seconds = seconds };
        }

        /// <summary>
        /// Places one eye over its monster, facing the camera and scaled with the distance, and sets the seconds left.
        /// </summary>
        private static void PlaceEye(HackerSkills.EyeMark mark, Camera camera, float until)
        {
            EnemyAI monster = mark.Monster;
            // Above the monster's eye when it has one, otherwise a fixed height above its body.
            float lift = monster.eye != null ? Mathf.Max(monster.eye.position.y - monster.transform.position.y + 0.7f, 1.2f) : 2.4f;
            Vector3 place = monster.transform.position + Vector3.up * lift;
            Vector3 from = camera.transform.position;
            float away = Vector3.Distance(from, place);

            mark.Root.position = place;
            // When the camera is almost at the mark there's no direction to look along, so the
            // camera's own rotation is used.
            mark.Root.rotation = away > 0.01f ? Quaternion.LookRotation(place - from, Vector3.up)
                                               : camera.transform.rotation;
            // The scale grows with distance so the mark keeps a roughly steady size on screen. At
            // 10 m the scale is 0.009, and anything nearer than 2 m stays at 0.0018.
            mark.Root.localScale = Vector3.one * (0.0009f * Mathf.Clamp(away, 2f, 45f));

            // The seconds are rounded up, so 3.2 s left shows as "4 S", and 0 shows only once the
            // time is up.
            string text = $"{Mathf.CeilToInt(Mathf.Max(0, until - Time.time))} S";
            // The text is set only when it changes, so the label isn't rebuilt every frame.
            if (mark.Seconds.text != text) mark.Seconds.text = text;
            if (!mark.Canvas.gameObject.activeSelf) mark.Canvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// The signal's eye, drawn the first time it's needed, pixel by pixel. 96x64, white on clear: an almond outline and a round pupil, with a slash across them and a gap cut round the slash.
        /// </summary>
        private static Sprite EyeSprite()
        {
            if (_eye != null) return _eye;

            var pixels = new Color32[96 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 96; x++)
                {
                    // This is the pixel's centre, measured from the image's centre at (48, 32).
                    float dx = x + 0.5f - 48, dy = y + 0.5f - 32;
                    // This is the outline's half-height at this column: 24 px in the middle,
                    // falling to 0 at 44 px either side.
                    float halfHeight = Mathf.Max(0f, 1f - dx * dx / (44f * 44f)) * 24f;
                    // The outline is about 2.5 px thick on each side of the curve, fading over one
                    // pixel.
                    float almond = Mathf.Abs(dx) <= 44f ? Mathf.Clamp01(2.5f - Mathf.Abs(Mathf.Abs(dy) - halfHeight)) : 0f;
                    // The pupil is a disc of radius 11 px with a one-pixel soft edge.
                    float pupil = Mathf.Clamp01(11f - Mathf.Sqrt(dx * dx + dy * dy));
                    float toSlash = Segment(dx, dy, -40, 27, 40, -27);   // the slash
                    // The outline and pupil are cut away within 4 px of the slash and fade back in
                    // by 6 px, while the slash itself is drawn out to 3.5 px. A pixel 5 px from
                    // the slash keeps half its shape.
                    float lit = Mathf.Max(Mathf.Max(almond, pupil) * Mathf.Clamp01((toSlash - 4) / 2f),
                                          Mathf.Clamp01(3.5f - toSlash));
                    // The colour is always white, with the shape carried only in the alpha. Rows
                    // run from the bottom, as SetPixels32 expects.
                    pixels[y * 96 + x] = new Color32(255, 255, 255, (byte)(lit * 255));
                }

            var texture = new Texture2D(96, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            texture.Apply();
            // The sprite is drawn once and cached, at 100 pixels per unit.
            return _eye = Sprite.Create(texture, new Rect(0, 0, 96, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Distance from a point to a line segment.
        /// </summary>
        private static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay;
            // t is the position along the segment, clamped to its ends. For the point (0, 0) and
            // the segment from (-2, 0) to (2, 0), t is 0.5 and the distance is 0.
            float t = Mathf.Clamp01((((px - ax) * vx) + ((py - ay) * vy)) / (vx * vx + vy * vy));
            float dx = ax + t * vx - px, dy = ay + t * vy - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Each frame: drops jams that have run out, keeps a jammed monster's owner from targeting the jammed player, updates the eye marks and the blackout, and lets go of locked doors whose time is up.
        /// </summary>
        internal static void Tick()
        {
            // The loop runs backwards so RemoveAt doesn't shift the jams still to be visited.
            for (int i = Jams.Count - 1; i >= 0; i--)
            {
                Jamming jam = Jams[i];
                EnemyAI monster = jam.Monster;
                if (monster == null || monster.isEnemyDead || Time.time >= jam.Until)
                {
                    Jams.RemoveAt(i);
                    continue;
                }
                // Only the monster's owner drops its target.
                if (!monster.IsOwner || monster.targetPlayer == null) continue;
                // A jam on one player leaves the monster's other targets alone. A jam on everyone
                // clears any target.
                if (!jam.Everyone && monster.targetPlayer != jam.Player) continue;
                monster.targetPlayer = null;
                monster.movingTowardsTargetPlayer = false;
            }
            JamMarks();
            BlackoutTick();
            // The door release comes last, so this early return skips only that and never the
            // marks or the blackout.
            if (Locked.Count == 0) return;
            List<DoorLock> done = null;
            foreach (var locked in Locked)
                if (locked.Key == null || Time.time >= locked.Value) (done ??= new List<DoorLock>()).Add(locked.Key);
            if (done == null) return;
            foreach (DoorLock door in done)
            {
                Locked.Remove(door);
                Lockpick.Unlock(door);
            }
        }

        /// <summary>
        /// The host's cooldown check for a skill, with a second of slack.
        /// </summary>
        private static bool Ready(PlayerRecord record, string kind)
        {
            // The key is the skill and the player's record id, so each player's cooldown for each
            // skill is separate. A use up to a second early still passes. At a 45-second wait, a
            // skill marked at 100 s is ready again from 144 s.
            return !HostUsed.TryGetValue($"{kind}:{record.Id}", out float at)
                || Time.time - at >= Abilities.Wait(record, kind) - 1f;
        }

        /// <summary>
        /// Marks a skill used now, on the host's clock.
        /// </summary>
        private static void Mark(PlayerRecord record, string kind)
        {
            HostUsed[$"{kind}:{record.Id}"] = Time.time;
        }

        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound starter = StartOfRound.Instance;
            // A slot outside the player array, or a missing StartOfRound, gives null.
            return starter != null && slot >= 0 && slot < starter.allPlayerScripts.Length
                ? starter.allPlayerScripts[slot] : null;
        }

        /// <summary>
        /// The spawned network object with this id, or null.
        /// </summary>
        private static NetworkObject Spawned(long id)
        {
            // 0 never names an object here, so it gives null without a lookup.
            return id != 0 && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject obj)
                ? obj : null;
        }

        /// <summary>
        /// An object's network id, 0 if it can't be sent.
        /// </summary>
        private static long NetId(Component thing)
        {
            // 0 stands for an object that can't be sent: either not networked or not spawned.
            return thing is NetworkBehaviour networked && networked.NetworkObject != null
                && networked.NetworkObject.IsSpawned ? (long)networked.NetworkObjectId : 0;
        }
    }
}
