/*
 * Runs three tablet skills on the local client, plus Mark Target, which the host must approve.
 * RegisterAbilities gives Abilities each skill's cooldown, aim check and action. Sonar queues
 * timed pings and LootSense snapshots scrap for a timed window. The host's check approves Mark
 * Target, and ShowMark fills Marked, which the damage patch reads on each hit. Tick must run every
 * frame: it releases due pings and drives Vital Signs, the loot refresh and the CRIT timeout. All
 * state is static, so Tick clears it once when the ship returns to orbit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;
namespace BrariDex
{
/// <summary>Scouting skills. <c>Sonar Sweep</c> shows the nearest monsters and crewmates within range
/// through the walls. <c>Loot Sense</c> marks the most valuable scrap nearby for a few seconds.
/// <c>Mark Target</c>, approved by the host, makes a monster take extra damage for a while.
/// <c>Vital Signs</c> shows hurt crewmates' health nearby while the tablet is open.</summary>
[HarmonyPatch]
static class ScanSkills
{
    // ---------- Ability definitions ----------

    private static int Level(PlayerRecord record, string node) => Mathf.Clamp(record?.LevelOf(node) ?? 1, 1, 3);

    /// <summary>
    /// Like the record overload above, this clamps to 1..3 so every three-entry table below can be
    /// indexed with level - 1; a reported level of 5 reads index 2.
    /// </summary>
    private static int Level(PlayerControllerB player, string node) => Mathf.Clamp(Client.LevelOf(player, node), 1, 3);

    /// <summary>
    /// Each table holds one value per level 1 to 3, in metres or seconds; the Wait tables are the
    /// cooldowns handed to Abilities through WaitFor.
    /// </summary>
    private static readonly float[] SonarReach = { 25f, 35f, 45f };
    private static readonly float[] SonarWait = { 90f, 75f, 60f };
    private static readonly float[] LootReach = { 12f, 16f, 20f };
    private static readonly float[] LootSeconds = { 6f, 9f, 12f };
    private static readonly float[] LootWait = { 60f, 50f, 40f };
    private static readonly float[] MarkSeconds = { 10f, 12f, 15f };
    /// <summary>
    /// Extra damage as a fraction of each hit: at level 2, 0.35 turns a 20-point hit into 27.
    /// </summary>
    private static readonly float[] MarkBonus = { 0.25f, 0.35f, 0.5f };
    private static readonly float[] MarkWait = { 60f, 50f, 40f };

    /// <summary>
    /// Must run before any of these skills can be aimed. Mark Target has no Fire; it goes through
    /// Host, and its effect arrives through the OnSkill handler registered below.
    /// </summary>
    private static void RegisterAbilities()
    {
        Abilities.Register(new Ability
        {
            Id = "sonar",
            Node = "sonar_sweep",
            Letter = "N",
            Slot = Slot.Stand,
            Order = 44,
            Hold = 0f,
            Local = true,
            TabOnly = true,
            WaitFor = r => SonarWait[Level(r, "sonar_sweep") - 1],
            Find = FindSonar,
            Fire = (a, _) => Sonar(Client.Local),
        });

        Abilities.Register(new Ability
        {
            Id = "lootsense",
            Node = "loot_sense",
            Letter = "A",
            Slot = Slot.Stand,
            Order = 45,
            Hold = 0f,
            Local = true,
            TabOnly = true,
            WaitFor = r => LootWait[Level(r, "loot_sense") - 1],
            Find = FindLoot,
            Fire = (a, _) => LootSense(Client.Local),
        });

        Abilities.Register(new Ability
        {
            Id = "marktarget",
            Node = "mark_target",
            Letter = "Y",
            Slot = Slot.Stand,
            Order = 21,
            Hold = 0.4f,
            Hints = true,
            Group = "MONSTERS",
            WaitFor = r => MarkWait[Level(r, "mark_target") - 1],
            Find = FindMark,
            Host = HostMarkTarget,
        });
        // ShowMark handles every approved marktarget skill and is the only place Marked gets
        // filled.
        Abilities.OnSkill("marktarget", ShowMark);
    }

    /// <summary>
    /// Fixed tokens used as Use.Thing for the self-centred skills, which have no object in the
    /// world to point at.
    /// </summary>
    private static readonly object SonarThing = new object();
    private static readonly object LootThing = new object();

    // ---------- Sonar Sweep ----------

    private static Use FindSonar(Aim aim)
    {
        // With no round or while in orbit the skill is still offered, but blocked.
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            return new Use { Thing = SonarThing, Blocked = true, Label = "SONAR SWEEP  ·  NOT IN ORBIT" };
        float reach = SonarReach[Level(aim.Player, "sonar_sweep") - 1];
        return new Use { Thing = SonarThing, Label = $"SONAR SWEEP  ·  {reach:0} m AROUND YOU" };
    }

    /// <summary>Show every monster and crewmate within range, nearest first and capped in number. Each
    /// one is marked when the pulse reaches it and the marker follows it for the time of the sweep.</summary>
    private static void Sonar(PlayerControllerB player)
    {
        // A null local player does nothing; no cooldown-side effect happens here.
        if (player == null) return;
        float reach = SonarReach[Level(player, "sonar_sweep") - 1];
        Vector3 from = player.transform.position;
        float now = Time.unscaledTime;

        // Drops pings still travelling from an earlier sweep so a new sweep never doubles them;
        // markers already on screen are left to expire on their own.
        Pending.RemoveAll(p => p.Key.StartsWith("sonar:"));
        int monsters = 0, crew = 0;

        // Monsters, nearest first, a capped number of them so the screen does not fill up.
        if (RoundManager.Instance != null)
        foreach (var monster in RoundManager.Instance.SpawnedEnemies
            .Where(monster => monster != null && !monster.isEnemyDead)
            .OrderBy(monster => Vector3.Distance(from, monster.transform.position)))
        {
            // The distance is measured again because the ordering keeps only the order, not the
            // value.
            float distance = Vector3.Distance(from, monster.transform.position);
            if (distance > reach) break;          // nearest first, so the rest are further off
            // Caps monsters at MaxSonarMonsters even when more are in reach.
            if (monsters >= MaxSonarMonsters) break;
            monsters++;
            string name = monster.enemyType != null ? monster.enemyType.enemyName.ToUpperInvariant() : "CONTACT";
            // The marker appears when the pulse would reach the monster: at 40 m/s, one 20 m away
            // shows 0.5 s after the sweep. Keys by instance id keep one ping per monster.
            Pending.Add(new Ping { At = now + distance / PulseSpeed, Key = "sonar:m:" + monster.GetInstanceID(),
                Follow = monster.transform, Label = name, Color = Ui.Warn, Width = Comms.Width(monster.transform) });
        }

        // Crewmates, the same way.
        foreach (var mate in StartOfRound.Instance.allPlayerScripts
            .Where(mate => mate != null && mate != player && mate.isPlayerControlled && !mate.isPlayerDead)
            .OrderBy(mate => Vector3.Distance(from, mate.transform.position)))
        {
            float distance = Vector3.Distance(from, mate.transform.position);
            if (distance > reach) break;
            if (crew >= MaxSonarCrew) break;
            crew++;
            // Crewmates are keyed by client id and raised 1.1 m so the label sits above the body;
            // they get no Width.
            Pending.Add(new Ping { At = now + distance / PulseSpeed, Key = "sonar:p:" + mate.playerClientId,
                Follow = mate.transform, Label = mate.playerUsername.ToUpperInvariant(), Color = Ui.Main,
                Offset = Vector3.up * 1.1f });
        }
        // One sound for the whole pulse.
        Sfx.Play(Cue.Scan, 0.6f);
        Tablet.Glitch(0.15f, 0.1f);
        // The final argument is true exactly when no monster was found.
        Tablet.Status(monsters + crew == 0
                ? $"SONAR  ·  NOTHING WITHIN {reach:0} m"
                : $"SONAR  ·  {monsters} MONSTER{(monsters == 1 ? "" : "S")}  ·  {crew} CREWMATE{(crew == 1 ? "" : "S")}",
            monsters == 0);
        Plugin.Log.LogInfo($"ScanSkills: Sonar Sweep {reach:0} m: {monsters} monsters, {crew} crewmates");
    }

    // ---------- Loot Sense ----------

    private static readonly List<GrabbableObject> LootItems = new List<GrabbableObject>();
    /// <summary>
    /// Doubles as the on/off switch for the sweep: 0 means none is running.
    /// </summary>
    private static float _lootUntil;
    /// <summary>
    /// Next unscaled time LootTick may redraw; it throttles the redraw to LootEvery.
    /// </summary>
    private static float _nextLoot;
    private static float _lootRange;
    private const float LootEvery = 0.5f;
    /// <summary>
    /// Markers live LootEvery + LootLinger = 2.5 s, so each 0.5 s refresh renews them, and they
    /// fade at most 2.5 s after an item stops qualifying.
    /// </summary>
    private const float LootLinger = 2f;
    private const int LootCount = 5;

    private static Use FindLoot(Aim aim)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            return new Use { Thing = LootThing, Blocked = true, Label = "LOOT SENSE  ·  NOT IN ORBIT" };
        int level = Level(aim.Player, "loot_sense");
        return new Use { Thing = LootThing,
            Label = $"LOOT SENSE  ·  SCAN {LootReach[level - 1]:0} m AROUND YOU FOR {LootSeconds[level - 1]:0} S" };
    }

    /// <summary>
    /// Snapshots every scrap item with a positive value in the scene once; scrap spawned later is
    /// not seen by this sweep.
    /// </summary>
    private static void LootSense(PlayerControllerB player)
    {
        if (player == null) return;
        int level = Level(player, "loot_sense");
        _lootRange = LootReach[level - 1];
        _lootUntil = Time.unscaledTime + LootSeconds[level - 1];
        // Zero makes the very next Tick draw markers at once.
        _nextLoot = 0f;
        LootItems.Clear();
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
            if (item != null && item.itemProperties != null && item.itemProperties.isScrap && item.scrapValue > 0)
                LootItems.Add(item);
        Sfx.Play(Cue.Scan, 0.6f);
        Tablet.Status($"LOOT SENSE  ·  SCANNING {_lootRange:0} m FOR {LootSeconds[level - 1]:0} S", true);
        Plugin.Log.LogInfo($"ScanSkills: Loot Sense level {level}: {_lootRange:0} m for {LootSeconds[level - 1]:0} s, {LootItems.Count} scrap in the scene");
    }

    /// <summary>
    /// Ends the sweep and drops the snapshot when time runs out or the player is missing or dead;
    /// otherwise redraws at most every LootEvery seconds.
    /// </summary>
    private static void LootTick(PlayerControllerB player, float now)
    {
        if (_lootUntil <= 0f) return;
        if (player == null || player.isPlayerDead || now >= _lootUntil)
        {
            _lootUntil = 0f;
            LootItems.Clear();
            return;
        }
        if (now < _nextLoot) return;
        _nextLoot = now + LootEvery;

        // The few scrap worth pointing at, best first, that are still there, not on someone, not already
        // on board, and close enough to belong to this sweep.
        Vector3 from = player.transform.position;
        // Positions already marked in this refresh, used for the cap and the grouping check.
        List<Vector3> taken = new List<Vector3>();
        foreach (var item in LootItems.Where(item => item != null && !item.deactivated && !item.isHeld
                && !item.isHeldByEnemy && !item.isPocketed
                && !item.isInShipRoom && !item.isInElevator
                && item.isInFactory == player.isInsideFactory   // same side of the facility door as the player
                && Vector3.Distance(from, item.transform.position) <= _lootRange)
            .OrderByDescending(item => item.scrapValue))
        {
            if (taken.Count >= LootCount) break;
            Vector3 at = item.transform.position;
            // Two pieces sitting together get one marker, not two.
            if (taken.Exists(other => Vector3.Distance(other, at) < 2.5f)) continue;
            taken.Add(at);
            // Keyed by instance id, so each refresh renews the same marker rather than adding one.
            Markers.Show("loot:" + item.GetInstanceID(), at, item.transform,
                $"${item.scrapValue}", Hud.Gold, LootEvery + LootLinger, distance: true, world: 0.8f);
        }
    }

    // ---------- Vital Signs ----------

    private static float _nextVital;
    private const float VitalReach = 40f;
    private const float VitalEvery = 0.5f;
    private static void VitalSigns(PlayerControllerB player, float now)
    {
        // Runs at most every VitalEvery seconds and only while the tablet is showing.
        if (now < _nextVital || player == null || player.isPlayerDead || !Tablet.Showing) return;
        if (!Client.Owns(player, "vital_signs")) return;
        // The clock advances only after the ownership check, so a player without the skill is
        // re-checked every frame.
        _nextVital = now + VitalEvery;
        foreach (var mate in StartOfRound.Instance.allPlayerScripts)
        {
            if (mate == null || mate == player || !mate.isPlayerControlled || mate.isPlayerDead) continue;
            // Only crewmates below their known maximum are shown.
            int max = Abilities.KnownMax(mate);
            if (mate.health >= max) continue;
            if (Vector3.Distance(player.transform.position, mate.transform.position) > VitalReach) continue;
            // With a maximum of 100: 20 HP or less, or critically injured, is Alarm; 21 to 49 is
            // Warn; 50 to 99 is Main.
            Color color = mate.criticallyInjured || mate.health <= 20 ? Ui.Alarm
                : mate.health * 2 < max ? Ui.Warn : Ui.Main;
            // Lasting 1.1 s, the marker outlives the 0.5 s refresh and vanishes about 0.6 s after
            // the mate heals, leaves range or the tablet closes.
            Markers.Show("vital:" + mate.playerClientId, mate.transform.position, mate.transform,
                $"{mate.playerUsername.ToUpperInvariant()}  ·  {mate.health} HP", color, VitalEvery + 0.6f,
                distance: true, offset: Vector3.up * 1.1f);
        }
    }

    // ---------- Mark Target ----------

    private const float MarkReach = 25f;
    /// <summary>
    /// Monster to its expiry in Time.time and its bonus fraction. Entries go stale silently and are
    /// only removed when the monster is hit after expiry, or by Clear.
    /// </summary>
    private static readonly Dictionary<EnemyAI, (float Until, float Bonus)> Marked = new Dictionary<EnemyAI, (float, float)>();

    private static Use FindMark(Aim aim)
    {
        var monster = aim.Monster;
        // Returning null offers nothing when there is no live monster within MarkReach; an
        // unkillable one gets a blocked offer instead.
        if (monster == null || monster.isEnemyDead || aim.MonsterAt > MarkReach) return null;
        if (monster.enemyType == null || !monster.enemyType.canDie)
            return new Use { Thing = monster, Blocked = true, Label = "MARK TARGET  ·  IT CAN'T BE KILLED" };
        int level = Level(aim.Player, "mark_target");
        // Id is the network object id, 0 when the monster is not spawned on the network, which the
        // host then treats as nothing there.
        return new Use { Thing = monster, Id = NetId(monster),
            Label = $"MARK TARGET  ·  +{MarkBonus[level - 1] * 100:0}% DAMAGE FOR {MarkSeconds[level - 1]:0} S" };
    }

    /// <summary>
    /// Runs on the host and returns a refusal text, or null once approved. It repeats FindMark's
    /// checks against the host's own state.
    /// </summary>
    private static string HostMarkTarget(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        var monster = Spawned(ask.Id)?.GetComponentInChildren<EnemyAI>();
        if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
        if (monster.enemyType == null || !monster.enemyType.canDie) return "IT CAN'T BE KILLED";
        // Allows 3 m of slack over MarkReach, so a monster up to 28 m away still passes.
        if (Vector3.Distance(by.transform.position, monster.transform.position) > MarkReach + 3f) return "TOO FAR";
        if (!HostReady(record, "marktarget")) return "NOT READY";
        // Use is recorded before approval; HostReady compares against this time on the next
        // request.
        HostUsed[$"marktarget:{record.Id}"] = Time.time;
        int level = Level(record, "mark_target");
        // X carries the duration in seconds and Y the bonus fraction, both from the host's view of
        // the level.
        Abilities.Approve(record, new Skill { Kind = "marktarget", By = (int)by.playerClientId, Id = ask.Id, X = MarkSeconds[level - 1], Y = MarkBonus[level - 1] });
        return null;
    }

    private static void ShowMark(Skill skill)
    {
        var monster = Spawned(skill.Id)?.GetComponentInChildren<EnemyAI>();
        if (monster == null || monster.isEnemyDead) return;
        // Marking again overwrites expiry and bonus; removing the monster from Critted lets the
        // first hit after the new mark crit again.
        Marked[monster] = (Time.time + skill.X, skill.Y);
        Critted.Remove(monster);
        Markers.Show("marktarget:" + skill.Id, monster.transform.position, monster.transform,
            $"MARKED  ·  +{skill.Y * 100f:0}%", Ui.Warn, skill.X, distance: true, world: Comms.Width(monster.transform));
        WorldHighlight.ShowMonster("marktarget:" + skill.Id, monster.transform, skill.X, HighlightMode.Tablet);
        Plugin.Log.LogInfo($"ScanSkills: {(monster.enemyType != null ? monster.enemyType.enemyName : "a monster")} marked for {skill.X:0} s, +{skill.Y * 100f:0}% damage");
    }

    /// <summary>
    /// Monsters whose first marked hit has already taken the extra point.
    /// </summary>
    private static readonly HashSet<EnemyAI> Critted = new HashSet<EnemyAI>();           // got its point already
    /// <summary>
    /// Marker id to when the CRIT label is swapped back and the text it is restored to.
    /// </summary>
    private static readonly Dictionary<string, (float Until, string Text)> CritLabels = new Dictionary<string, (float, string)>();
    private const float CritShown = 1.2f;
    /// <summary>
    /// Fractional bonus damage carried between hits of each marked monster.
    /// </summary>
    private static readonly Dictionary<EnemyAI, float> Owed = new Dictionary<EnemyAI, float>();

    /// <summary>A marked monster takes a little more. Damage is whole, so the bonus piles up as a
    /// fraction and lands as whole points. The first hit after marking gets one point more, and the
    /// marker briefly reads CRIT.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
    static void MarkedHit(EnemyAI __instance, ref int force)
    {
        if (force <= 0 || __instance == null) return;
        if (!Marked.TryGetValue(__instance, out var mark)) return;
        // An expired mark is only noticed here, on the next hit, and dropped along with its
        // carried fraction.
        if (Time.time >= mark.Until || __instance.isEnemyDead)
        {
            Marked.Remove(__instance);
            Owed.Remove(__instance);
            return;
        }
        // With bonus 0.25 and hits of 1, the fraction grows 0.25 a hit and the fourth hit lands 1
        // extra point; with bonus 0.35 and a hit of 3, owed is 1.05, so 1 lands and 0.05 carries.
        Owed.TryGetValue(__instance, out float owed);
        owed += force * mark.Bonus;
        int extra = Mathf.FloorToInt(owed);
        Owed[__instance] = owed - extra;
        // Add is true only the first time since the mark, so the extra point and the CRIT label
        // come once per mark.
        if (Critted.Add(__instance))
        {
            extra += 1;
            string id = "marktarget:" + NetId(__instance);
            CritLabels[id] = (Time.unscaledTime + CritShown, $"MARKED  ·  +{mark.Bonus * 100f:0}%");
            Markers.Relabel(id, "CRIT  ·  +1");
        }
        // force is passed by reference, so the game's hit uses the raised value.
        force += extra;
    }

    /// <summary>
    /// Copies the keys so entries can be removed while looping.
    /// </summary>
    private static void CritTick(float now)
    {
        if (CritLabels.Count == 0) return;
        foreach (var id in CritLabels.Keys.ToList())
            if (now >= CritLabels[id].Until) { Markers.Relabel(id, CritLabels[id].Text); CritLabels.Remove(id); }
    }

    // ---------- clocks ----------

    class Ping
    {
        /// <summary>
        /// Unscaled time at which the pulse reaches this contact and the marker is shown.
        /// </summary>
        public float At;
        /// <summary>
        /// Set only for monster pings.
        /// </summary>
        public float Width;
        public string Key;
        public string Label;
        public Transform Follow;
        public Color Color;
        public Vector3 Offset;
    }

    /// <summary>
    /// Pings queued by Sonar and released by Tick once their time comes.
    /// </summary>
    private static readonly List<Ping> Pending = new List<Ping>();

    private const float PulseSpeed = 40f; // metres a second the pulse travels
    /// <summary>
    /// Marker and highlight lifetime, counted from when each ping fires, so distant contacts vanish
    /// later than near ones.
    /// </summary>
    private const float SonarSeconds = 6f;
    private const int MaxSonarMonsters = 6;
    private const int MaxSonarCrew = 3;

    /// <summary>
    /// Key is kind:recordId, value is the Time.time of the last approved use.
    /// </summary>
    private static readonly Dictionary<string, float> HostUsed = new Dictionary<string, float>();

    private static NetworkObject Spawned(long id)
    {
        // Zero always means no object, matching what NetId returns for unspawned components.
        if (id == 0 || NetworkManager.Singleton == null) return null;
        return NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out var found) ? found : null;
    }
    /// <summary>
    /// Gives 0 for components that are not network behaviours or whose network object is not
    /// spawned.
    /// </summary>
    private static long NetId(Component thing)
    {
        if (!(thing is NetworkBehaviour behaviour) || behaviour.NetworkObject == null
            || !behaviour.NetworkObject.IsSpawned) return 0;
        return (long)behaviour.NetworkObjectId;
    }
    /// <summary>
    /// Allows one second of slack: with a 60 s wait, a second use passes 59 s after the first.
    /// </summary>
    private static bool HostReady(PlayerRecord record, string kind) =>
        !HostUsed.TryGetValue(kind + ":" + record.Id, out float last) || Time.time - last >= Abilities.Wait(record, kind) - 1f;

    // ---------- clock ----------

    private static bool _cleared;
    /// <summary>
    /// Must be called every frame. _cleared makes Clear run only on the first frame of each orbit
    /// phase.
    /// </summary>
    internal static void Tick()
    {
        if (StartOfRound.Instance == null) return;
        if (StartOfRound.Instance.inShipPhase)
        {
            if (!_cleared) Clear();
            _cleared = true;
            return;
        }
        _cleared = false;
        float now = Time.unscaledTime;
        // Walking backwards keeps RemoveAt from skipping the next entry.
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            var ping = Pending[i];
            if (now < ping.At) continue;
            Pending.RemoveAt(i);
            // A contact destroyed before the pulse reached it is dropped without a marker.
            if (ping.Follow == null) continue;
            Markers.Show(ping.Key, ping.Follow.position + ping.Offset, ping.Follow, ping.Label,
                ping.Color, SonarSeconds, distance: true, offset: ping.Offset, world: ping.Width);
            // A monster the pulse finds is highlighted for the time of the sweep.
            if (ping.Key.StartsWith("sonar:m:"))
                WorldHighlight.ShowMonster(ping.Key, ping.Follow, SonarSeconds, HighlightMode.Tablet);
        }
        // May be null; each helper below returns early for a null player.
        var player = Client.Local;
        VitalSigns(player, now);
        LootTick(player, now);
        CritTick(now);
    }

    /// <summary>
    /// Resets round state but leaves HostUsed, _nextVital and markers already on screen alone.
    /// </summary>
    private static void Clear()
    {
        _lootUntil = 0f;
        LootItems.Clear();
        Critted.Clear();
        CritLabels.Clear();
        Pending.Clear();
        Marked.Clear();      // a fresh round, fresh marks
        Owed.Clear();
    }

    /// <summary>
    /// Lists only marks whose expiry has not passed, although expired entries may still sit in
    /// Marked.
    /// </summary>
    internal static string TestState() =>
        $"sonar pending {Pending.Count}, marked: " +
        string.Join(", ", Marked.Where(pair => pair.Key != null && Time.time < pair.Value.Until)
            .Select(pair => $"{pair.Key.enemyType?.enemyName} +{pair.Value.Bonus * 100f:0}%"));
}
}
