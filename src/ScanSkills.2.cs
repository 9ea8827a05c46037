using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BrariDex;

// Sonar Sweep pings every threat and crewmate within range. Loot Sense marks the best scrap worth the
// walk and measures the route, not the straight line. Mark Target names one monster and everyone in
// the game hurts it a little more. Vital Signs shows the health of hurt crewmates nearby.

[HarmonyPatch]
internal static class ScanSkills
{
    private const float SonarSeconds = 6f;
    private const float SonarSpeed = 40f;            // fast, so the pings land before you walk past them
    private const int SonarMonsters = 6;
    private const int SonarCrew = 3;
    private const float LootSeconds = 8f;
    private const int LootCount = 3;                 // the best few, not everything on the floor
    private const float VitalReach = 40f;
    private const float VitalEvery = 0.5f;
    private const float MarkReach = 25f;

    private static readonly float[] SonarReach = { 25f, 35f, 45f };
    private static readonly float[] SonarWait = { 90f, 75f, 60f };
    private static readonly float[] LootReach = { 30f, 45f, 60f };
    private static readonly float[] LootWait = { 120f, 100f, 80f };
    private static readonly float[] MarkSeconds = { 10f, 12f, 15f };
    private static readonly float[] MarkBonus = { 0.25f, 0.35f, 0.5f };
    private static readonly float[] MarkWait = { 60f, 50f, 40f };

    /// <summary>
    /// Clamped to 1..3 so that Level minus one always indexes the three-entry tables below. A null
    /// record counts as level 1.
    /// </summary>
    private static int Level(PlayerRecord record, string node) => Mathf.Clamp(record?.LevelOf(node) ?? 1, 1, 3);

    private static int Level(PlayerControllerB player, string node) => Mathf.Clamp(Client.LevelOf(player, node), 1, 3);

    private static void RegisterAbilities()
    {
        // Sonar Sweep is the careful job's question: what else is down here with me.
        Abilities.Register(new Ability
        {
            Id = "sonar", Node = "sonar_sweep", Letter = "N", Slot = Slot.Stand, Order = 44,
            Hold = 0.4f, Local = true, TabOnly = true,
            WaitFor = record => SonarWait[Level(record, "sonar_sweep") - 1],
            Find = FindSonar, Fire = (ability, use) => Sonar(Client.Local)
        });

        // Loot Sense is the other answer: where the money is, instead of what is looking at you.
        Abilities.Register(new Ability
        {
            Id = "lootsense", Node = "loot_sense", Letter = "A", Slot = Slot.Stand, Order = 45,
            Hold = 0.4f, Local = true, TabOnly = true,
            WaitFor = record => LootWait[Level(record, "loot_sense") - 1],
            Find = FindLoot, Fire = (ability, use) => LootSense(Client.Local)
        });

        // Mark Target is asked of the host: the monster is a network object, and the host finds it
        // by id in its own spawn manager.
        Abilities.Register(new Ability
        {
            Id = "marktarget", Node = "mark_target", Letter = "Y", Slot = Slot.Stand, Order = 21,
            Hold = 0.4f, Hints = true, Group = "MONSTERS",
            WaitFor = record => MarkWait[Level(record, "mark_target") - 1],
            Find = FindMark, Host = HostMarkTarget
        });
        Abilities.OnSkill("marktarget", ShowMark);
    }

    // One tick a frame: due pings are shown, and the vital-signs marks of hurt crewmates are kept up to date.

    internal static void Tick()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }

        // On the ship nothing is down here: clear once, and arm again when the round lands.
        if (round.inShipPhase)
        {
            // Clears only on the first ship-phase frame. Landing resets the flag so the next
            // departure clears again.
            if (!_cleared)
            {
                Clear();
            }
            _cleared = true;
            return;
        }
        _cleared = false;

        float now = Time.unscaledTime;
        // Walks backwards because RemoveAt inside the loop would skip the next ping if it walked
        // forwards.
        for (int index = Pending.Count - 1; index >= 0; index--)
        {
            Ping ping = Pending[index];
            if (now < ping.At)
            {
                continue;
            }

            Pending.RemoveAt(index);
            // A due ping is removed whether or not it is shown. If its target was destroyed before
            // the ping arrived, Unity's null check fails and nothing appears.
            if (ping.Follow != null)
            {
                Markers.Show(ping.Key, ping.Follow.position + ping.Offset, ping.Follow, ping.Label,
                    ping.Color, SonarSeconds, true, ping.Offset, 0f, ping.Width, 0f, 0f);
            }
        }

        VitalSigns(Client.Local, now);
    }

    private static void Clear()
    {
        Pending.Clear();
        Marked.Clear();
        Owed.Clear();
    }

    // ---- Sonar ---------------------------------------------------------------

    private static Use FindSonar(Aim aim)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            return new Use { Thing = SonarThing, Blocked = true, Label = "SONAR SWEEP  ·  NOT IN ORBIT" };
        }
        return new Use { Thing = SonarThing, Label = $"SONAR SWEEP  ·  {SonarReach[Level(aim.Player, "sonar_sweep") - 1]:0} m AROUND YOU" };
    }

    private static void Sonar(PlayerControllerB player)
    {
        if (player == null)
        {
            return;
        }
        float reach = SonarReach[Level(player, "sonar_sweep") - 1];

        Vector3 from = player.transform.position;
        float now = Time.unscaledTime;
        // Pressing it again starts fresh: pings still on their way from the last sweep are dropped.
        Pending.RemoveAll(ping => ping.Key.StartsWith("sonar:"));

        int monsters = 0;
        RoundManager rounds = RoundManager.Instance;
        if (rounds != null)
        {
            IEnumerable<EnemyAI> alive = rounds.SpawnedEnemies
                .Where(monster => monster != null && !monster.isEnemyDead)
                .OrderBy(monster => Vector3.Distance(from, monster.transform.position));
            foreach (EnemyAI monster in alive)
            {
                float distance = Vector3.Distance(from, monster.transform.position);
                // The list is sorted nearest first, so the first one out of reach ends the scan.
                if (distance > reach || monsters >= SonarMonsters)
                {
                    break;
                }

                monsters++;
                string name = monster.enemyType != null ? monster.enemyType.enemyName.ToUpperInvariant() : "CONTACT";
                Pending.Add(new Ping
                {
                    At = now + (distance / SonarSpeed), Key = $"sonar:m:{monster.GetInstanceID()}",
                    Follow = monster.transform, Label = name, Color = Ui.Warn,
                    Width = Comms.Width(monster.transform)
                });
            }
        }

        int crewmates = 0;
        IEnumerable<PlayerControllerB> mates = StartOfRound.Instance.allPlayerScripts
            .Where(mate => mate != null && mate != player && mate.isPlayerControlled && !mate.isPlayerDead)
            .OrderBy(mate => Vector3.Distance(from, mate.transform.position));
        foreach (PlayerControllerB mate in mates)
        {
            float distance = Vector3.Distance(from, mate.transform.position);
            if (distance > reach || crewmates >= SonarCrew)
            {
                break;
            }

            crewmates++;
            Pending.Add(new Ping
            {
                At = now + (distance / SonarSpeed), Key = $"sonar:p:{mate.playerClientId}",
                Follow = mate.transform, Label = mate.playerUsername.ToUpperInvariant(), Color = Ui.Main,
                Offset = Vector3.up * 1.1f
            });
        }

        Sfx.Play(Cue.Scan, 0.6f, 1f);
        Tablet.Glitch(0.15f, 0.10f);
        Tablet.Status(monsters + crewmates == 0
            ? $"SONAR  ·  NOTHING WITHIN {reach:0} m"
            : $"SONAR  ·  {monsters} MONSTER{(monsters == 1 ? "" : "S")}  ·  {crewmates} CREWMATE{(crewmates == 1 ? "" : "S")}",
            alert: monsters == 0);
        Plugin.Log.LogInfo($"ScanSkills: Sonar Sweep {reach:0} m: {monsters} monsters, {crewmates} crewmates");
    }

    // ---- Loot Sense -----------------------------------------------------------

    private static Use FindLoot(Aim aim)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
        {
            return new Use { Thing = LootThing, Blocked = true, Label = "LOOT SENSE  ·  NOT IN ORBIT" };
        }
        return new Use { Thing = LootThing, Label = $"LOOT SENSE  ·  THE BEST SCRAP WITHIN {LootReach[Level(aim.Player, "loot_sense") - 1]:0} m" };
    }

    // The most valuable loose scrap on this side of the facility door; Walk() measures the route,
    // so each mark tells how far it really is on foot.
    private static void LootSense(PlayerControllerB player)
    {
        if (player == null)
        {
            return;
        }
        float reach = LootReach[Level(player, "loot_sense") - 1];

        Vector3 from = player.transform.position;
        // Takes three times the number to show (nine), so that clustered or unreachable pieces can
        // be skipped and three may still be found. Only these nine are pathed. If all of them are
        // skipped, fewer than three are marked.
        List<GrabbableObject> best = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(item => item != null && item.itemProperties != null && item.itemProperties.isScrap
                && item.scrapValue > 0 && !item.deactivated && !item.isHeld && !item.isHeldByEnemy
                && !item.isPocketed && !item.isInShipRoom && !item.isInElevator
                && item.isInFactory == player.isInsideFactory
                && Vector3.Distance(from, item.transform.position) <= reach)
            .OrderByDescending(item => item.scrapValue)
            .Take(LootCount * 3)
            .ToList();

        // One path object is reused for every Walk call instead of allocating one per item.
        NavMeshPath path = new NavMeshPath();
        List<Vector3> marked = new List<Vector3>();
        int shown = 0;
        foreach (GrabbableObject item in best)
        {
            if (shown >= LootCount)
            {
                break;
            }

            // Pieces lying a fist apart get one ping, not a cluster.
            Vector3 at = item.transform.position;
            // Distances are compared against positions already marked, not against candidates that
            // were skipped.
            if (marked.Exists(other => Vector3.Distance(other, at) < 2.5f))
            {
                continue;
            }

            float walk = Walk(from, at, path);
            // A piece with no complete route is skipped, and it neither blocks nearby pieces nor
            // counts toward the three.
            if (walk < 0f)
            {
                continue;
            }
            marked.Add(at);
            shown++;
            Markers.Show($"loot:{item.GetInstanceID()}", item.transform.position, item.transform,
                $"${item.scrapValue}  ·  {walk:0} m WALK", Hud.Gold, 8f, false, Vector3.zero, 0f, 0.8f, 0f, 0f);
        }

        Sfx.Play(Cue.Scan, 0.6f, 1f);
        Tablet.Status(shown == 0 ? $"LOOT SENSE  ·  NOTHING WITHIN {reach:0} m" : $"LOOT SENSE  ·  THE BEST {shown} MARKED", alert: shown > 0);
        Plugin.Log.LogInfo($"ScanSkills: Loot Sense {reach:0} m: {best.Count} candidates, {shown} marked");
    }

    // Distance along the NavMesh, not as the crow flies; -1 when there is no complete route.
    private static float Walk(Vector3 from, Vector3 to, NavMeshPath path)
    {
        // Both ends are snapped to the nearest mesh point within 3 m, because a player or an item
        // on a shelf is rarely exactly on the mesh.
        if (!NavMesh.SamplePosition(from, out NavMeshHit a, 3f, NavMesh.AllAreas)
            || !NavMesh.SamplePosition(to, out NavMeshHit b, 3f, NavMesh.AllAreas))
        {
            return -1f;
        }
        if (!NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete
            || path.corners.Length < 2)
        {
            return -1f;
        }

        float metres = 0f;
        // The corner-to-corner lengths are summed. Corners (0,0,0), (3,0,0), (3,0,4) give 3 + 4 =
        // 7 m, where the straight line is 5 m.
        for (int index = 1; index < path.corners.Length; index++)
        {
            metres += Vector3.Distance(path.corners[index - 1], path.corners[index]);
        }
        return metres;
    }

    // ---- Vital signs ----------------------------------------------------------

    // A player who owns the perk sees the health of hurt crewmates nearby over their heads. Read
    // locally off the synced health, so it follows them through walls.
    private static void VitalSigns(PlayerControllerB player, float now)
    {
        if (now < _nextVital || player == null || player.isPlayerDead || !Tablet.Showing
            || !Client.Owns(player, "vital_signs"))
        {
            return;
        }
        // Refreshes every 0.5 s while each marker lasts 1.1 s, so markers overlap between
        // refreshes. A crewmate who heals or leaves the 40 m reach fades within 1.1 s.
        _nextVital = now + VitalEvery;
        const float reach = VitalReach;

        foreach (PlayerControllerB mate in StartOfRound.Instance.allPlayerScripts)
        {
            if (mate == null || mate == player || !mate.isPlayerControlled || mate.isPlayerDead)
            {
                continue;
            }
            // Measured against the crewmate's known maximum, which may sit above the vanilla 100.
            int healthMax = Abilities.KnownMax(mate);
            // Crewmates at or above their maximum are skipped, so only hurt ones are shown.
            if (mate.health >= healthMax || Vector3.Distance(player.transform.position, mate.transform.position) > reach)
            {
                continue;
            }

            // Alarm when critically injured or at 20 HP or less, warn below half, and main
            // otherwise. With a maximum of 100, 45 HP is warn and 60 HP is main. Doubling the
            // health avoids integer division.
            Color tone = mate.criticallyInjured || mate.health <= 20 ? Ui.Alarm
                : mate.health * 2 < healthMax ? Ui.Warn : Ui.Main;
            Markers.Show($"vital:{mate.playerClientId}", mate.transform.position, mate.transform,
                $"{mate.playerUsername.ToUpperInvariant()}  ·  {mate.health} HP", tone, 1.1f, true, Vector3.up * 1.1f, 0f, 0f, 0f, 0f);
        }
    }

    // ---- Mark Target ----------------------------------------------------------

    // The monster under the player's sight, if it is close enough and can die.
    private static Use FindMark(Aim aim)
    {
        EnemyAI monster = aim.Monster;
        if (monster == null || monster.isEnemyDead || aim.MonsterAt > MarkReach)
        {
            return null;
        }
        if (monster.enemyType == null || !monster.enemyType.canDie)
        {
            return new Use { Thing = monster, Blocked = true, Label = "MARK TARGET  ·  IT CAN'T BE KILLED" };
        }

        int level = Level(aim.Player, "mark_target");
        return new Use { Thing = monster, Id = NetId(monster), Label = $"MARK TARGET  ·  +{MarkBonus[level - 1] * 100f:0}% DAMAGE FOR {MarkSeconds[level - 1]:0} S" };
    }

    // The host re-finds the monster by id: a request naming a dead one is safe anywhere.
    private static string HostMarkTarget(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        NetworkObject net = Spawned(ask.Id);
        EnemyAI monster = net?.GetComponentInChildren<EnemyAI>();
        if (monster == null || monster.isEnemyDead)
        {
            return "NOTHING THERE";
        }
        if (monster.enemyType == null || !monster.enemyType.canDie)
        {
            return "IT CAN'T BE KILLED";
        }
        // The host allows 28 m, which is 3 m more than the client's 25 m check. A request that
        // passed on the client is then not refused over a few metres moved in between.
        if (Vector3.Distance(by.transform.position, monster.transform.position) > 28f)
        {
            return "TOO FAR";
        }
        if (!HostReady(record, "marktarget"))
        {
            return "NOT READY";
        }

        // The use is stamped before Approve, keyed per kind and player, so a second request is
        // caught by HostReady.
        HostUsed[$"marktarget:{record.Id}"] = Time.time;
        int level = Level(record, "mark_target");
        Abilities.Approve(record, new Skill { Kind = "marktarget", By = (int)by.playerClientId, Id = ask.Id, X = MarkSeconds[level - 1], Y = MarkBonus[level - 1] });
        return null;
    }

    // Every client records the mark, so each one's HitEnemyOnLocalClient adds the same bonus.

    private static void ShowMark(Skill skill)
    {
        NetworkObject net = Spawned(skill.Id);
        EnemyAI monster = net?.GetComponentInChildren<EnemyAI>();
        if (monster == null || monster.isEnemyDead)
        {
            return;
        }

        // A new mark on the same monster replaces its expiry and bonus rather than stacking. This
        // uses scaled Time.time, unlike the pings, which use unscaled time.
        Marked[monster] = (Time.time + skill.X, skill.Y);
        Markers.Show($"marktarget:{skill.Id}", monster.transform.position, monster.transform,
            $"MARKED  ·  +{skill.Y * 100f:0}%", Ui.Warn, skill.X, true, Vector3.zero, 0f, Comms.Width(monster.transform), 0f, 0f);
        Plugin.Log.LogInfo($"ScanSkills: {monster.enemyType?.enemyName ?? "a monster"} marked for {skill.X:0} s, +{skill.Y * 100f:0}% damage");
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
    private static void MarkedHit(EnemyAI __instance, ref int force)
    {
        // Hits with no force, or on unmarked monsters, are left untouched.
        if (force <= 0 || __instance == null || !Marked.TryGetValue(__instance, out (float Until, float Bonus) mark))
        {
            return;
        }
        // Expired or dead marks are only removed here, on the next hit. Monsters never hit again
        // stay in the table until Clear.
        if (Time.time >= mark.Until || __instance.isEnemyDead)
        {
            Marked.Remove(__instance);
            Owed.Remove(__instance);
            return;
        }

        // The bonus is carried as a fraction between hits, so small hits still add up to whole
        // extra damage points over time.
        Owed.TryGetValue(__instance, out float carried);
        // With a 0.25 bonus, four 1-point hits carry 0.25, 0.5, 0.75, then 1.0, so the fourth hit
        // deals 2. A 3-point hit at 0.35 carries 1.05, which adds 1 and owes 0.05.
        carried += force * mark.Bonus;
        int extra = Mathf.FloorToInt(carried);
        Owed[__instance] = carried - extra;
        force += extra;
    }

    // ---- Plumbing -------------------------------------------------------------

    private static NetworkObject Spawned(long id)
    {
        // An id of 0 means no spawned object, which is what NetId returns. The host then answers
        // NOTHING THERE.
        return id != 0 && NetworkManager.Singleton != null
            && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject found)
                ? found : null;
    }

    private static long NetId(Component thing)
    {
        // Anything that is not a spawned network behaviour gets 0.
        return (thing as NetworkBehaviour) is NetworkBehaviour net && net.NetworkObject != null && net.NetworkObject.IsSpawned
            ? (long)net.NetworkObjectId : 0;
    }

    private static bool HostReady(PlayerRecord record, string kind)
    {
        // Accepts one second before the full wait, so a client whose own cooldown has just run out
        // is not refused by the host. A level 1 mark with a 60 s wait passes at 59 s.
        return !HostUsed.TryGetValue($"{kind}:{record.Id}", out float last) || Time.time - last >= Abilities.Wait(record, kind) - 1f;
    }

    // ---- For tests ------------------------------------------------------------

    internal static string TestState()
    {
        // Expired marks still in the table are filtered out here.
        IEnumerable<string> marks = Marked.Where(pair => pair.Key != null && Time.time < pair.Value.Until)
            .Select(pair => $"{pair.Key.enemyType?.enemyName} +{pair.Value.Bonus * 100f:0}%");
        return $"sonar pending {Pending.Count}, marked: {string.Join(", ", marks)}";
    }

    private sealed class Ping
    {
        internal float At;
        internal string Key;
        internal Transform Follow;
        internal string Label;
        internal Color Color;
        internal Vector3 Offset;
        internal float Width;
    }

    private static readonly object SonarThing = new object();
    private static readonly object LootThing = new object();
    private static readonly List<Ping> Pending = new List<Ping>();
    /// <summary>
    /// Keyed by the monster object itself. Entries last until the next hit after expiry or until
    /// the ship phase clears them.
    /// </summary>
    private static readonly Dictionary<EnemyAI, (float Until, float Bonus)> Marked = new Dictionary<EnemyAI, (float, float)>();
    // The fraction each marked monster is still owed after the whole damage points already added.

    private static readonly Dictionary<EnemyAI, float> Owed = new Dictionary<EnemyAI, float>();
    /// <summary>
    /// Clear never empties this, so host cooldowns carry over from one round to the next.
    /// </summary>
    private static readonly Dictionary<string, float> HostUsed = new Dictionary<string, float>();

    private static float _nextVital;
    private static bool _cleared;
}
