/*
 * Lets a crewmate point at something, call a short-lived danger mark on a monster, or send a
 * Mayday, and draws what teammates send. A ping starts on the caller's client: Callout scans along
 * the view and Send picks the nearest hit and sends an Ask to the host. The host re-finds the
 * object in HostCallout, checks range and rate, names it, and approves a Skill; ShowCallout then
 * draws it on each client through Share and the shared Markers. A Mayday follows the same path:
 * HostMayday records a HostCall and ShowMayday records a client-side Call, while Tick drives the
 * tip, the client Mayday upkeep and, on the host only, stress tracking and answer bonuses. All
 * state is static and shared across rounds, and RegisterAbilities must run before any of these
 * asks or skills are routed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex
{
    // Drawing someone's attention to something: a ping, a marked monster, a Mayday. The shared
    // Markers do the drawing.
    internal static class Comms
    {
        // How far a Ping reaches; each Tablet Refit adds a little more, and a walkie between two
        // crewmates carries it half again further
        private const float BaseReach = 30f;
        /// <summary>
        /// Reach is BaseReach plus this times the refit level clamped to 0..3, so 30, 50, 70 or 90
        /// m; the host allows 5 m more than that.
        /// </summary>
        private const float BoosterReach = 20f;
        // A second Ping from one crewmate inside this window is refused by the host
        private const float HostGap = 2.5f;
        // A monster or item is only named when the caller is within this distance of it
        private const float NamedWithin = 60f;
        // How long a player waits between two calls at anything at all, so a ping can't be held
        // down; a call inside this window answers with "PING  ·  READY IN"
        internal const float CalloutGap = 3f;
        // How long a monster Ping stays on screen
        private const float MonsterSeconds = 6f;
        // How long any other Ping stays on screen
        private const float MarkSeconds = 8f;
        // What one caller may hold on a teammate's screen at once: a spray of pings becomes three
        // markers that just blink out in turn, instead of twenty alerts on one client
        private const int PerCaller = 3;
        // How long a Mayday waits for an answer before it's given up on
        internal const float MaydaySeconds = 45f;
        // How long a player waits from one Mayday to the next: a button that demands help over
        // and over on a quiet planet would be ignored, and then a call somebody needs knows it
        internal const float MaydayCooldown = 30f;
        // How far another survivor has to be when a Mayday is let off to get credit for answering,
        // and how close they have to come to the caller to count as having answered
        private const float AnswerFrom = 20f;
        /// <summary>
        /// An answerer has to come within this distance of the caller, or of the caller's body if
        /// they died.
        /// </summary>
        private const float AnswerAt = 4f;
        // Somebody being hurt right now, or within this long of having been, is what counts as
        // "in trouble" for a Mayday's answer bonus
        private const float StressWindow = 10f;
        /// <summary>
        /// A living monster that targets a player and is moving toward them within this distance
        /// marks that player as stressed.
        /// </summary>
        private const float ChaseRange = 26f;
        /// <summary>
        /// Health below this counts as stressed on its own, with no monster needed.
        /// </summary>
        private const int StressHealth = 50;
        // A small bonus for coming running when somebody's crying for help
        private const int AnswerXp = 10;
        // Better Scanner widens a scan node's range; when it isn't installed this is null and the
        // node's own maxRange is used
        private static readonly MethodInfo ScannerRange = AccessTools.Method("MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player.BetterScanner:GetAdditionalMaximumScanNodeRange");
        /// <summary>
        /// Once Better Scanner's method throws for any reason other than a NullReferenceException,
        /// it is never tried again and the node's own range is used.
        /// </summary>
        private static bool _scannerFailed;
        /// <summary>
        /// Starts well in the past so the very first ping is never refused: 3 − (t + 99) is
        /// negative.
        /// </summary>
        private static float _lastCallout = -99f;
        /// <summary>
        /// Host-side time of each record's last accepted callout. It is keyed by PlayerRecord.Id
        /// and written only when a callout passes every check.
        /// </summary>
        private static readonly Dictionary<string, float> LastCall = new Dictionary<string, float>();
        // Each caller's calls on this client, oldest first, so a fourth ping clears the first
        private static readonly Dictionary<int, Queue<string>> Live = new Dictionary<int, Queue<string>>();
        // What each shown callout pinned to, so a fresh one whose target is already on screen can clear it
        private static readonly Dictionary<string, KeyValuePair<Transform, Vector3>> Spots = new Dictionary<string, KeyValuePair<Transform, Vector3>>();
        /// <summary>
        /// Numbers each callout key so two pings from one sender never share a marker key.
        /// </summary>
        private static int _seq;

        // How long each danger_sense Level keeps a danger ping's marker on screen and how garbled it draws
        private static readonly float[] DangerSeconds = { 3f, 5f, 8f };
        /// <summary>
        /// Indexed by danger_sense level minus one, like DangerSeconds: level 1 draws 55% garbled,
        /// level 3 clean.
        /// </summary>
        private static readonly float[] DangerGarble = { 0.55f, 0.25f, 0f };
        /// <summary>
        /// Seconds between danger pings for one monster.
        /// </summary>
        internal const float DangerGap = 8f;
        /// <summary>
        /// Host-side time of the last danger ping per "recordId:objectId", so the 7-second limit
        /// applies per monster and not across different ones.
        /// </summary>
        private static readonly Dictionary<string, float> HostDanger = new Dictionary<string, float>();

        /// <summary>
        /// −1 means the tip countdown is unarmed (on the ship), and float.MaxValue means it has
        /// already fired for this landing.
        /// </summary>
        private static float _tipAt = -1f;
        /// <summary>
        /// A placeholder object used as the Use's Thing, because a Mayday has no world object to
        /// point at.
        /// </summary>
        private static readonly object MaydayTarget = new object();
        /// <summary>
        /// Host-side send time of each record's last Mayday, cleared when the round returns to the
        /// ship.
        /// </summary>
        private static readonly Dictionary<string, float> MaydayAt = new Dictionary<string, float>();
        /// <summary>
        /// Host-side live Mayday per caller slot; a new Mayday from the same slot replaces the old
        /// one.
        /// </summary>
        private static readonly Dictionary<int, HostCall> HostCalls = new Dictionary<int, HostCall>();
        /// <summary>
        /// Host-side last time each player slot was hurt or chased, refreshed every half second by
        /// HostTick.
        /// </summary>
        private static readonly Dictionary<int, float> Stress = new Dictionary<int, float>();
        /// <summary>
        /// Local end of this client's own Mayday cooldown; it resets to 0 on the ship.
        /// </summary>
        private static float _maydayReadyAt;
        /// <summary>
        /// Collects finished slots so HostCalls is only changed after the loop over it ends.
        /// </summary>
        private static readonly List<int> Ended = new List<int>();
        /// <summary>
        /// Client-side live Maydays keyed by caller slot, including the local player's own.
        /// </summary>
        private static readonly Dictionary<int, Call> Calls = new Dictionary<int, Call>();
        /// <summary>
        /// Collects ended Maydays so Calls is only changed after MaydayTick's loop ends.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();
        /// <summary>
        /// HostTick's work runs at most every half second; this holds the next allowed time.
        /// </summary>
        private static float _nextHost;

        // The host's half of an answered Mayday: who called, when it stops counting, and the
        // teammates far enough away to get credit for being the ones who showed up rather than wandered
        private sealed class HostCall
        {
            internal int Slot;
            internal float Until;
            /// <summary>
            /// Fixed when the Mayday is sent; a call that wasn't stressed then never pays a bonus,
            /// even if trouble starts later.
            /// </summary>
            internal bool Stressed;
            /// <summary>
            /// Set on the first answer so only one teammate is credited per call.
            /// </summary>
            internal bool Answered;
            /// <summary>
            /// A call sent from inside the ship isn't ended by its caller being in the ship.
            /// </summary>
            internal bool FromShip;
            /// <summary>
            /// Player slots that were alive, controlled and at least AnswerFrom away when the call
            /// went out; only these can earn the bonus.
            /// </summary>
            internal readonly List<int> Far = new List<int>();
        }

        /// <summary>
        /// Each client's own record of a running Mayday, used to keep its marker and label current.
        /// </summary>
        private sealed class Call
        {
            internal PlayerControllerB Caller;
            internal float Until;
            /// <summary>
            /// Set once the caller dies, after the marker has been re-pinned to the body.
            /// </summary>
            internal bool Dead;
            /// <summary>
            /// The caller's inside/outside state as last shown in the label; a change triggers a
            /// relabel.
            /// </summary>
            internal bool Inside;
            internal bool FromShip;
            /// <summary>
            /// Marker key "mayday:slot", so every client shows and hides the same marker.
            /// </summary>
            internal string Key;
        }

        /// <summary>
        /// The numeric values travel as Skill.X and the names as Ask.Node, and ShowCallout casts X
        /// back, so existing values must not be renumbered. Only the host ever sets Mimic.
        /// </summary>
        private enum Mark
        {
            Spot = 0,
            Monster = 1,
            Item = 2,
            Player = 3,
            Body = 4,
            Door = 5,
            Exit = 6,
            Trap = 7,
            Mimic = 8
        }

        /// <summary>
        /// Does nothing until a round object exists. The tip and Mayday upkeep run on every client,
        /// and stress and answer checks only on the host.
        /// </summary>
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            Tip(round);
            MaydayTick(round);
            if (Host.IsHost) HostTick(round);
        }

        // One Ping, the same thing whether it was tapped or sent from the tablet's menu. When the scan
        // finds nothing, the locked target is tried instead
        internal static string Callout(PlayerControllerB player, Component locked = null)
        {
            // Null means a ping was sent; any other return is text to show, empty when there is no
            // living player with a camera.
            if (player == null || player.isPlayerDead || player.gameplayCamera == null) return "";
            // The wait is checked before scanning, so a refused ping doesn't restart the wait.
            string wait = TooSoon();
            if (wait != null) return wait;
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return "";
            // Adds fixed layer bits to the round's collider mask so the scan can stop on more
            // kinds of object than walls and rooms.
            int mask = round.collidersAndRoomMask | 8 | 64 | 512 | 524288 | 1048576 | 2097152;
            // Send returns null when the scan hit nothing it can mark.
            string said = Send(Abilities.Scan(player, player.gameplayCamera.transform, ReachOf(player), mask));
            // If the scan found nothing, the locked target is tried instead, aimed at directly.
            if (said == null && locked != null) said = Send(Abilities.AimAt(player, locked));
            if (said == null) return $"PING  ·  NOTHING WITHIN {ReachOf(player):0} m";
            // The timestamp is set only on success, so an empty ping doesn't start the 3-second
            // wait.
            _lastCallout = Time.time;
            return null;
        }

        // The one gate every call shares
        internal static float PingLeft => Mathf.Max(0f, CalloutGap - (Time.time - _lastCallout));

        private static string TooSoon()
        {
            float left = CalloutGap - (Time.time - _lastCallout);
            // Rounds up, so 1.8 s left reads "READY IN 2 S" and never "READY IN 0".
            return left > 0f ? $"PING  ·  READY IN {Mathf.CeilToInt(left)} S" : null;
        }

        // One Ping, and the line it says about itself can't disagree with the marker it puts down
        private static string Send(Aim aim)
        {
            // Spot is the fallback: a plain point on whatever surface the ray hit.
            Mark mark = Mark.Spot;
            // A negative distance means "not hit". With no surface hit, best stays at MaxValue
            // unless something else was hit.
            float best = aim.PointAt >= 0f ? aim.PointAt : float.MaxValue;
            // Uses <=, so a later kind wins a tie. Monster is checked last and so beats anything
            // at the same distance, and Trap first and so loses ties.
            void Nearer(float at, Mark kind) { if (at >= 0f && at <= best) { best = at; mark = kind; } }
            Nearer(aim.TrapAt, Mark.Trap);
            // An EntranceTeleport is marked as an exit; any other door is a plain door.
            Nearer(aim.DoorAt, aim.Door is EntranceTeleport ? Mark.Exit : Mark.Door);
            Nearer(aim.ItemAt, Mark.Item);
            Nearer(aim.BodyAt, Mark.Body);
            Nearer(aim.TeammateAt, Mark.Player);
            Nearer(aim.MonsterAt, Mark.Monster);
            // Nothing at all was hit, so nothing is sent and Callout reports "NOTHING WITHIN".
            if (best == float.MaxValue) return null;
            Transform view = aim.View;
            // By default the point lies along the view ray at the chosen distance; some kinds move
            // it onto the object itself below.
            Ask ask = new Ask { Kind = "callout", Node = mark.ToString(), Point = view.position + view.forward * best };
            switch (mark)
            {
                case Mark.Monster:
                    // NetId is 0 for anything not spawned on the network, and the host then skips
                    // its lookup, which Monster doesn't survive.
                    ask.Id = NetId(aim.Monster);
                    // Tells the host whether the caller is within the monster's scan-node range;
                    // the host only names it if this is set.
                    ask.Flag = InScanRange(aim.Monster, best);
                    break;
                case Mark.Item:
                    // The item itself, by the same arithmetic the host will use to find it again,
                    // and whether the caller's close enough to have read its name
                    ask.Id = NetId(aim.Item);
                    ask.Flag = InScanRange(aim.Item, best);
                    ask.Point = aim.Item.transform.position;
                    break;
                case Mark.Player:
                    // The client id goes into Target because the host uses it directly as an index
                    // into allPlayerScripts.
                    ask.Target = (int)aim.Teammate.playerClientId;
                    break;
                case Mark.Body:
                    ask.Target = aim.Body.playerObjectId;
                    break;
                case Mark.Door:
                case Mark.Exit:
                    ask.Id = NetId(aim.Door);
                    break;
                case Mark.Trap:
                    ask.Id = NetId(aim.Trap);
                    // Raised 0.3 m so the marker sits just above the trap rather than inside it.
                    ask.Point = aim.Trap.transform.position + Vector3.up * 0.3f;
                    break;
            }
            // Sent without waiting; the text returned below describes the local pick even if the
            // host later refuses it.
            Net.ToHost(ask);
            // For example "Monster 12 m away", using the enum name and the rounded distance.
            return $"{mark} {best:0} m away";
        }

        /// <summary>
        /// Returns 0 for anything that isn't a spawned NetworkBehaviour, which both sides treat as
        /// "no object".
        /// </summary>
        private static long NetId(Component thing)
        {
            NetworkBehaviour network = thing as NetworkBehaviour;
            return network != null && network.NetworkObject != null && network.NetworkObject.IsSpawned
                ? (long)network.NetworkObjectId
                : 0;
        }

        // Whether the thing's scan node would reach this far: its maxRange, widened by Better Scanner
        // when that is installed, times the shared scan factor
        private static bool InScanRange(Component thing, float distance)
        {
            // No scan node means the thing can't be named, so this returns false.
            ScanNodeProperties node = thing.GetComponentInChildren<ScanNodeProperties>();
            if (node == null) return false;
            int range = node.maxRange;
            if (ScannerRange != null && !_scannerFailed)
            {
                try
                {
                    // Better Scanner is handed the node's own range and the node, and its result
                    // replaces the range.
                    range = (int)ScannerRange.Invoke(null, new object[] { range, node });
                }
                catch (Exception ex)
                {
                    // A NullReferenceException inside the call is ignored for this call only; any
                    // other failure disables the lookup for good and is logged once.
                    if (!(ex.InnerException is NullReferenceException))
                    {
                        _scannerFailed = true;
                        Plugin.Log.LogWarning($"Comms: Better Scanner's range couldn't be read: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }
            }
            // For example, a maxRange of 20 and a factor of 1.5 allow things up to 30 m away.
            return distance <= range * RpgApi.ScanFactor();
        }

        // On the host: re-find whatever the ray plus NetworkObjectId identified, and only pass it along if the caller
        // was within the caller's own reach of that actual object too (so a modified client can't call out anything it
        // could just read, it has to be physically able to see it)
        internal static string HostCallout(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Measures from where the caller actually stands on the host, not from anything the
            // client claims.
            return HostCalloutFrom(record, by, ask, by.transform.position);
        }

        // The same checks, measured from a given point instead of the caller's own position
        internal static string HostCalloutFrom(PlayerRecord record, PlayerControllerB by, Ask ask, Vector3 from)
        {
            StartOfRound round = StartOfRound.Instance;
            // 5 m of slack over the caller's reach: 35 m with no refit, 95 m at refit 3.
            float within = ReachOf(by) + 5f;
            // The refit level decides naming: level 1 names things and crewmates, and level 3 adds
            // scrap value.
            int refit = Mathf.Clamp(record.LevelOf("tablet_refit"), 0, 3);
            // The claimed point is checked first, before any lookup, and the resolved point is
            // checked again at the end.
            if (Vector3.Distance(from, ask.Point) > within) return "TOO FAR";
            // Per-record limit of one accepted callout every 2.5 s; refused calls don't update the
            // time.
            if (LastCall.TryGetValue(record.Id, out float before) && Time.time - before < HostGap) return "TOO FAST";
            // Somebody keying fake callout kinds at the host is nobody's legitimate ping; any unknown kind is refused
            if (!Enum.TryParse(ask.Node, out Mark mark)) return "NOTHING THERE";
            // With Id 0 no lookup happens and spawned stays null; a non-zero Id that isn't
            // currently spawned is refused.
            NetworkObject spawned = null;
            if (ask.Id != 0 && (NetworkManager.Singleton == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)ask.Id, out spawned) || spawned == null))
                return "NOTHING THERE";
            // Starts as the claimed point; Monster, Item, Player and Body replace it with the
            // object's real position so the final range check can't be fooled.
            Vector3 point = ask.Point;
            int target = -1;
            string name;
            switch (mark)
            {
                case Mark.Monster:
                    // Monster requires a real Id, because spawned is null otherwise and the ping
                    // is refused.
                    EnemyAI monster = spawned != null ? spawned.GetComponentInChildren<EnemyAI>() : null;
                    if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
                    // A mimic is named as what it passes for, not what it is
                    if (monster is MaskedPlayerEnemy masked)
                    {
                        // The kind changes to Mimic so clients draw it like a crewmate, in the
                        // main colour, with no monster alert.
                        mark = Mark.Mimic;
                        // Below refit 1 every mimic reads CREWMATE, just as a real crewmate would.
                        name = refit >= 1 ? PassesFor(masked, round).ToUpperInvariant() : "CREWMATE";
                        point = masked.transform.position;
                    }
                    else
                    {
                        // A monster is named only with refit ≥ 1, the caller's scan-range flag,
                        // and the caller within 60 m of the monster's actual position; otherwise
                        // it reads CONTACT.
                        name = refit >= 1 && ask.Flag && Vector3.Distance(from, monster.transform.position) <= NamedWithin && monster.enemyType != null
                            ? monster.enemyType.enemyName.ToUpperInvariant()
                            : "CONTACT";
                    }
                    break;
                case Mark.Item:
                    GrabbableObject thing = spawned != null ? spawned.GetComponent<GrabbableObject>() : null;
                    if (thing == null || thing.itemProperties == null) return "NOTHING THERE";
                    bool named = refit >= 1 && ask.Flag && Vector3.Distance(from, thing.transform.position) <= NamedWithin;
                    // A missing item name becomes an empty string, which falls back to SCRAP or
                    // ITEM below.
                    string called = (thing.itemProperties.itemName ?? "").ToUpperInvariant();
                    // Unnamed gives SCRAP or ITEM. Named scrap at refit 3 adds its value, as in
                    // "NAME  $40". Named at refit 1 or 2 gives the name alone.
                    name = !named || called.Length == 0
                        ? (thing.itemProperties.isScrap ? "SCRAP" : "ITEM")
                        : thing.itemProperties.isScrap && refit >= 3
                            ? $"{called}  ${thing.scrapValue}"
                            : called;
                    point = thing.transform.position;
                    break;
                case Mark.Player:
                case Mark.Body:
                    // Target came from the client, so it is range-checked before being used as an
                    // index.
                    if (ask.Target < 0 || ask.Target >= round.allPlayerScripts.Length) return "NOTHING THERE";
                    PlayerControllerB marked = round.allPlayerScripts[ask.Target];
                    // A player can't mark themselves.
                    if (marked == null || marked == by) return "NOTHING THERE";
                    bool dead = mark == Mark.Body;
                    // A Body ping needs a dead player; a Player ping needs a controlled, living
                    // one.
                    if (dead ? !marked.isPlayerDead : !marked.isPlayerControlled || marked.isPlayerDead) return "NOTHING THERE";
                    name = refit < 1
                        ? (dead ? "BODY" : "CREWMATE")
                        : dead ? "BODY  ·  " + marked.playerUsername.ToUpperInvariant() : marked.playerUsername.ToUpperInvariant();
                    target = ask.Target;
                    // A body ping marks the body itself and a crewmate ping the crewmate, not wherever the
                    // caller's crosshair happened to settle
                    point = dead ? (marked.deadBody != null ? marked.deadBody.transform.position : point) : marked.transform.position;
                    break;
                case Mark.Door:
                    // With Id 0 a door ping is accepted at the claimed point; with an object, that
                    // object must have a DoorLock.
                    if (spawned != null && spawned.GetComponentInChildren<DoorLock>() == null) return "NOTHING THERE";
                    name = "DOOR";
                    break;
                case Mark.Exit:
                    EntranceTeleport exit = spawned != null ? spawned.GetComponentInChildren<EntranceTeleport>() : null;
                    if (spawned != null && exit == null) return "NOTHING THERE";
                    // entranceId 0 reads MAIN ENTRANCE; any other id, or no object at all, reads
                    // FIRE EXIT.
                    name = exit != null && exit.entranceId == 0 ? "MAIN ENTRANCE" : "FIRE EXIT";
                    break;
                case Mark.Trap:
                    // Takes the first of Turret, Landmine or SpikeRoofTrap found under the object;
                    // with no object or none of those, the name is just TRAP.
                    Component trap = spawned != null
                        ? (Component)spawned.GetComponentInChildren<Turret>() ?? spawned.GetComponentInChildren<Landmine>() ?? (Component)spawned.GetComponentInChildren<SpikeRoofTrap>()
                        : null;
                    name = trap is Turret ? "TURRET" : trap is Landmine ? "MINE" : trap is SpikeRoofTrap ? "SPIKE TRAP" : "TRAP";
                    break;
                default:
                    // Spot and any other kind not handled above mark a bare point.
                    name = "HERE";
                    break;
            }
            // The second range check, now against the object's real position.
            if (Vector3.Distance(from, point) > within) return "TOO FAR";
            // Stamped only after every check has passed, so refused calls don't use up the
            // caller's rate limit.
            LastCall[record.Id] = Time.time;
            Plugin.Log.LogInfo($"Comms: {by.playerUsername} called out {name} ({mark}, {Vector3.Distance(from, point):0} m away)");
            // X carries the final kind (Mimic included), Text the host-chosen name and A the
            // resolved point; ShowCallout reads exactly these.
            Abilities.Approve(record, new Skill
            {
                Kind = "callout",
                By = (int)by.playerClientId,
                Target = target,
                Id = ask.Id,
                A = point,
                Text = name,
                X = (int)mark
            });
            return null;
        }

        // Whose name a mimic goes by: the player it is mimicking when the game knows one, otherwise a
        // crewmate picked by its network id, so every client names it the same
        private static string PassesFor(MaskedPlayerEnemy masked, StartOfRound round)
        {
            // Uses the name of the player it copies when it has one.
            if (masked.mimickingPlayer != null && !string.IsNullOrEmpty(masked.mimickingPlayer.playerUsername)) return masked.mimickingPlayer.playerUsername;
            // Counts controlled or dead players, so a crewmate who died still keeps their place in
            // the pick.
            List<PlayerControllerB> crew = round.allPlayerScripts.Where(player => player != null && (player.isPlayerControlled || player.isPlayerDead)).ToList();
            if (crew.Count <= 0) return "EMPLOYEE";
            // For example, id 13 with 4 crewmates gives index 1. The pick is the same on every
            // client only while they list the crew in the same order.
            return crew[(int)(masked.NetworkObjectId % (ulong)crew.Count)].playerUsername;
        }

        // Drawing it, on whichever client this landed on (the caller included; the host already stopped it above if it was never valid)
        private static void ShowCallout(Skill skill)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB player = PlayerAt(skill.By);
            if (player == null || round == null) return;
            // The tablet badge is raised for other people's pings, never for your own.
            if (player != Client.Local) TabletBadge.Pinged();
            // Rounds X back to the enum value the host sent.
            Mark mark = (Mark)Mathf.RoundToInt(skill.X);
            Transform who = null;
            Vector3 offset = Vector3.zero;
            float seconds = MarkSeconds;
            switch (mark)
            {
                case Mark.Monster:
                    // A caller who owns "spotter" keeps a monster ping up for 12 s instead of 6.
                    seconds = Client.Owns(player, "spotter") ? 12f : MonsterSeconds;
                    NetworkObject spawned = Spawned(skill.Id);
                    if (spawned != null) who = spawned.transform;
                    // Keeps the marker at the exact point pinged, relative to a monster that
                    // moves.
                    if (who != null) offset = skill.A - who.position;
                    break;
                case Mark.Item:
                    // With no spawned item the marker stays at the fixed point skill.A.
                    who = Spawned(skill.Id) != null ? Spawned(skill.Id).transform : null;
                    offset = Vector3.up * 0.3f;
                    break;
                case Mark.Player:
                    who = PlayerAt(skill.Target) != null ? PlayerAt(skill.Target).transform : null;
                    offset = Vector3.up * 1.1f;
                    break;
                // What a mimic is said to be, not what it is, so this is the same mark a crewmate
                // would get, with none of the alarm a monster mark goes round with
                case Mark.Mimic:
                    NetworkObject disguise = Spawned(skill.Id);
                    who = disguise != null ? disguise.transform : null;
                    offset = Vector3.up * 1.1f;
                    break;
                case Mark.Body:
                    PlayerControllerB body = PlayerAt(skill.Target);
                    who = body != null && body.deadBody != null ? body.deadBody.transform : null;
                    offset = Vector3.up * 0.3f;
                    break;
            }
            // Only a real monster gets the warning colour; a mimic and everything else use the
            // main colour.
            Color color = mark == Mark.Monster ? Ui.Warn : Ui.Main;
            // Only monster pings get a ring width and an alert. The distance readout shows only
            // when the caller's refit is at least 2.
            bool close = Share(player, skill.Text, skill.A, who, color, seconds, mark == Mark.Monster, offset, null, mark == Mark.Monster ? Width(who) : 0, 0, RefitOf(player) >= 2);
            // The monster highlight is added only when the viewer is close enough to see the
            // marker, and reaches 1.5 times the caller's reach.
            if (mark == Mark.Monster && who != null && close) WorldHighlight.ShowMonster("callout:m:" + skill.Id, who, seconds, HighlightMode.Tablet, ReachOf(player) * 1.5f);
        }

        // How wide a monster ping's ring has to be to still enclose it: its largest dimension,
        // kept between half a metre and eight
        internal static float Width(Transform monster)
        {
            // Returns 1 m when there is no monster or nothing to measure.
            if (monster == null) return 1f;
            Renderer[] renderers = monster.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return 1f;
            // The first renderer always sets the starting bounds, even if it is disabled or a
            // particle renderer; the rest are added only when enabled and not particles.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                if (renderers[i].enabled && !(renderers[i] is ParticleSystemRenderer)) bounds.Encapsulate(renderers[i].bounds);
            // For example, bounds of 1.2 × 2.4 × 0.8 give 2.4; a size of 10 is capped at 8, and
            // 0.2 is raised to 0.5.
            return Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z), 0.5f, 8f);
        }

        // A danger ping: a monster marked for a few seconds, shorter and more garbled the lower the
        // sender's danger_sense Level is.

        internal static void DangerPing(EnemyAI monster)
        {
            // Only the object id and the monster's current position are sent; the host works out
            // duration and garble from its own record.
            if (monster == null || monster.NetworkObject == null) return;
            Net.ToHost(new Ask { Kind = "dangerping", Id = (long)monster.NetworkObject.NetworkObjectId, Point = monster.transform.position });
        }

        // On the host: the sender names WHICH enemy it means, so an object id is all that has to come along;
        // the messiness and the duration are both taken from the sender's own record, defaulting to
        // the WORST answer here if it somehow doesn't have one
        private static string HostDangerPing(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Clamped to 1..3, so a missing or zero level gets level 1's short, garbled mark.
            int level = Mathf.Clamp(record.LevelOf("danger_sense"), 1, 3);
            // Id 0 or an id that isn't spawned gives null, and the ping is refused.
            EnemyAI monster = Spawned(ask.Id) is NetworkObject spawned ? spawned.GetComponentInChildren<EnemyAI>() : null;
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
            // The distance is measured from the sender's real position to the monster's real
            // position, not from the point the client sent.
            // The reach is 20 m at level 1, 26 at 2 and 32 at 3.
            if (Vector3.Distance(by.transform.position, monster.transform.position) > 8f + 6f * level + 6f) return "TOO FAR";
            string key = record.Id + ":" + ask.Id;
            // One ping per sender per monster every 7 s; pings at different monsters are not
            // limited by each other.
            if (HostDanger.TryGetValue(key, out float before) && Time.time - before < 7f) return "TOO FAST";
            HostDanger[key] = Time.time;
            string name = monster.enemyType != null ? monster.enemyType.enemyName.ToUpperInvariant() : "CONTACT";
            Abilities.Approve(record, new Skill
            {
                Kind = "dangerping",
                By = (int)by.playerClientId,
                Id = ask.Id,
                A = monster.transform.position,
                Text = "DANGER  ·  " + name,
                Y = DangerSeconds[level - 1],
                Z = DangerGarble[level - 1]
            });
            return null;
        }

        private static void ShowDangerPing(Skill skill)
        {
            PlayerControllerB player = PlayerAt(skill.By);
            if (player == null) return;
            NetworkObject spawned = Spawned(skill.Id);
            Transform who = spawned != null ? spawned.transform : null;
            // Falls back to the monster duration if Y never arrived.
            float seconds = skill.Y > 0 ? skill.Y : MonsterSeconds;
            // A fixed key bypasses the per-caller queue in Share, so a repeat ping at the same
            // monster redraws one marker instead of stacking.
            bool close = Share(player, skill.Text, skill.A, who, Ui.Warn, seconds, true, who != null ? skill.A - who.position : Vector3.zero, "danger:" + skill.By + ":" + skill.Id, Width(who), skill.Z, true);
            // Your own danger ping highlights in personal mode; everyone else's in tablet mode,
            // out to 65 m.
            if (who != null && close) WorldHighlight.ShowMonster("danger:" + skill.By + ":" + skill.Id, who, seconds, player == Client.Local ? HighlightMode.Personal : HighlightMode.Tablet, 65f);
        }

        // A crewmate's markers never stack for one sender: a new pin from somebody replaces their OLD
        // one if that was still on screen on the same target or close to the same point (their
        // crosshair wandered), otherwise it counts toward the same small limit of live markers any
        // ONE sender is allowed at once, so a signal can't be spammed into clutter.
        internal static bool Share(PlayerControllerB caller, string text, Vector3 point, Transform follow, Color color, float seconds, bool alert, Vector3 offset = default, string key = null, float world = 0, float garble = 0, bool distance = true)
        {
            // Nothing is drawn when there is no living viewer; Signal also fills in walkie, reach
            // and scale.
            if (caller == null || !Signal(caller, out bool walkie, out float reach, out float scale)) return false;
            int sender = (int)caller.playerClientId;
            // Only callouts come in without a key; danger pings and other keyed markers skip the
            // queue and limit.
            if (key == null)
            {
                if (!Live.TryGetValue(sender, out Queue<string> mine)) Live[sender] = mine = new Queue<string>();
                // Drops from the front while the queue is full or its oldest entry is no longer
                // shown. For example, with three live, the first is hidden, leaving room for the
                // new one.
                while (mine.Count > 0 && (mine.Count >= PerCaller || !Markers.Has(mine.Peek()))) { string oldest = mine.Dequeue(); Markers.Hide(oldest); Spots.Remove(oldest); }
                // The one this new spot replaces goes now rather than waiting for its own countdown to expire
                foreach (string name in mine)
                    if (Spots.TryGetValue(name, out KeyValuePair<Transform, Vector3> spot) &&
                        (follow != null ? spot.Key == follow : spot.Key == null && (spot.Value - point).sqrMagnitude < 1f))
                    { Markers.Hide(name); }
                // Pre-increments, so keys start at 1 and stay unique on this client.
                key = $"callout:{sender}:{++_seq}";
                mine.Enqueue(key);
                Spots[key] = new KeyValuePair<Transform, Vector3>(follow, point);
            }
            // For example "NAME  ·  MONSTER  ·  WALKIE" when the signal travelled by walkie.
            string words = caller.playerUsername.ToUpperInvariant() + "  ·  " + text + (walkie ? "  ·  WALKIE" : "");
            // The position the marker actually sits at, which is what closeness is judged by.
            Vector3 mark = follow != null ? follow.position + offset : point;
            Markers.Show(key, point, follow, words, color, seconds, distance, offset, garble, world, reach, scale);
            // Only something actually close enough to draw anything gets to announce itself
            PlayerControllerB viewer = Viewer();
            // Uses the reach from Signal, so the walkie's boost also widens who hears the sound.
            bool close = viewer != null && Vector3.Distance(viewer.transform.position, mark) <= reach;
            // Monster and danger marks use the warning sound, slightly quieter than the normal
            // callout sound.
            if (close) Sfx.Play(alert ? Cue.Warning : Cue.Callout, alert ? 0.4f : 0.5f);
            return close;
        }

        // Whose point of view every marker is placed and judged from: you alive, or the crewmate you're spectating
        private static PlayerControllerB Viewer()
        {
            PlayerControllerB local = Client.Local;
            if (local == null) return null;
            // A dead local player sees through the crewmate they are spectating.
            PlayerControllerB seen = local.isPlayerDead ? local.spectatedPlayerScript : local;
            // Null when the viewed player is dead or not controlled, which stops all drawing.
            return seen != null && !seen.isPlayerDead && seen.isPlayerControlled ? seen : null;
        }

        internal static int RefitOf(PlayerControllerB player) => Mathf.Clamp(Client.LevelOf(player, "tablet_refit"), 0, 3);
        /// <summary>
        /// At refit 0 this is 30 m and at refit 3 it is 90 m.
        /// </summary>
        internal static float ReachOf(PlayerControllerB player) => BaseReach + BoosterReach * RefitOf(player);

        // Whether a signal reaches its viewer, how far it carries and how small it draws: a tablet alone
        // at its own range, a walkie between two crewmates half again further and never any smaller
        private static bool Signal(PlayerControllerB caller, out bool walkie, out float reach, out float scale)
        {
            int refit = RefitOf(caller);
            reach = ReachOf(caller);
            // Refit 3 draws markers at half the size.
            scale = refit >= 3 ? 0.45f : 0.9f;
            walkie = false;
            PlayerControllerB viewer = Viewer();
            if (viewer == null) return false;
            // Needs a walkie switched on at both ends, and never applies to your own pings.
            if (viewer != caller && WalkieOn(caller) && WalkieOn(viewer))
            {
                walkie = true;
                // For example, 50 m at refit 1 becomes 75 m.
                reach *= 1.5f;
                // Zero scale on a walkie signal keeps the marker from drawing any smaller, as the
                // comment above describes.
                scale = 0f;
            }
            return true;
        }

        private static bool WalkieOn(PlayerControllerB player)
        {
            // Any walkie in the inventory counts, whether or not it is the held item.
            foreach (GrabbableObject thing in player.ItemSlots)
                if (thing is WalkieTalkie && thing.isBeingUsed) return true;
            return false;
        }

        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            // Returns null for any slot outside the player array, including −1.
            return round != null && slot >= 0 && slot < round.allPlayerScripts.Length ? round.allPlayerScripts[slot] : null;
        }

        private static NetworkObject Spawned(long id)
        {
            // Id 0 never looks anything up and always means "no object".
            if (id == 0 || NetworkManager.Singleton == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject found)) return null;
            return found;
        }

        private static void Tip(StartOfRound round)
        {
            // Back on the ship the countdown resets; the tip shows a few seconds after landing, once
            if (round.inShipPhase || !round.shipHasLanded) { _tipAt = -1f; return; }
            // Arms a 6-second delay on the first tick after landing.
            if (_tipAt < 0f) _tipAt = Time.time + 6f;
            if (Time.time < _tipAt || _tipAt == float.MaxValue) return;
            // Marks the tip as fired for this landing before the checks below, so a dead player or
            // missing HUD doesn't get it retried until the next landing.
            _tipAt = float.MaxValue;
            PlayerControllerB local = Client.Local;
            if (local == null || local.isPlayerDead || HUDManager.Instance == null || Career.IsSeen("tip:callout")) return;
            // What each click does: a quick one pings, a hold holds up the tablet, which is where
            // every skill lives; the Mayday is its own key.
            string ping = Keybinds.Name(Plugin.Keys.Skill);
            string mayday = Keybinds.Name(Plugin.Keys.Mayday);
            HUDManager.Instance.DisplayTip("PING", "Tap " + ping + " to mark what you're looking at for your crew, and hold " + ping + " to raise your tablet and use your skills. Hold " + mayday + " for a Mayday.");
            // Recorded in the career so the tip never shows again once it has been seen.
            Career.MarkSeen("tip:callout");
        }

        // Comms has no gadget to buy: a Mayday is just a thing YOU can do, shown on the tablet
        // while on a moon
        private static Use FindMayday(Aim aim)
        {
            // Nothing is offered unless the aim asks for a Mayday and the ship is down on a moon.
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB player = aim.Player;
            if (!aim.Mayday || round == null || round.inShipPhase || !round.shipHasLanded) return null;
            // Your own live Mayday blocks the button until it ends.
            if (MaydayLive(player)) return new Use { Thing = MaydayTarget, Blocked = true, Label = "MAYDAY SENT" };
            // The local cooldown, rounded up, as in "READY IN 12 s".
            if (Time.time < _maydayReadyAt) return new Use { Thing = MaydayTarget, Blocked = true, Label = $"MAYDAY: READY IN {Mathf.CeilToInt(_maydayReadyAt - Time.time)} s" };
            // Targets your own slot; the host checks again in HostMayday.
            return new Use { Thing = MaydayTarget, Target = (int)player.playerClientId, Label = "MAYDAY  ·  CALLING FOR HELP" };
        }

        // On the host: a Mayday is only allowed on a moon and after the cooldown; it notes whether the
        // caller is in trouble and which teammates are far enough away to earn credit for answering
        internal static string HostMayday(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            StartOfRound round = StartOfRound.Instance;
            // Ship phase, or a ship that hasn't landed, refuses the call.
            if (round.inShipPhase || !round.shipHasLanded) return "ONLY ON THE MOON";
            // On the host, which knows when it last went out, not allowed again until the cooldown's run
            if (MaydayAt.TryGetValue(record.Id, out float sent) && Time.time - sent < MaydayCooldown - 3f) return "NOT READY";
            // Stamped before the remaining setup, so a second request in the same moment is
            // refused.
            MaydayAt[record.Id] = Time.time;
            int slot = (int)by.playerClientId;
            // Put the caller on every radar map for the duration of the Mayday; only the host may
            // change the radar target, and it syncs to everyone
            if (round.mapScreen != null)
            {
                // Finds the caller's entry by transform; a caller not on the radar list leaves the
                // map target unchanged.
                int targeted = round.mapScreen.radarTargets.FindIndex(target => target != null && target.transform == by.transform);
                if (targeted >= 0) round.mapScreen.SwitchRadarTargetAndSync(targeted);
            }
            // Stressed if health is below 50, or hurt or chased within the last 10 s. FromShip
            // stops a call sent from the ship from ending at once.
            HostCall call = new HostCall { Slot = slot, Until = Time.time + MaydaySeconds, Stressed = by.health < StressHealth || (Stress.TryGetValue(slot, out float since) && Time.time - since <= StressWindow), FromShip = by.isInHangarShipRoom };
            foreach (PlayerControllerB other in round.allPlayerScripts)
                if (other != null && other != by && other.isPlayerControlled && !other.isPlayerDead && Vector3.Distance(other.transform.position, by.transform.position) >= AnswerFrom) call.Far.Add((int)other.playerClientId);
            // Replaces any earlier HostCall for this slot.
            HostCalls[slot] = call;
            // X carries the duration, which ShowMayday uses for the marker and the deadline.
            Abilities.Approve(record, new Skill { Kind = "mayday", Target = slot, By = slot, X = MaydaySeconds });
            Plugin.Log.LogInfo($"Comms: {by.playerUsername} sent a Mayday ({(call.Stressed ? "in trouble" : "not hurt or chased")}, {call.Far.Count} teammates far enough to answer)");
            return null;
        }

        // On the host: a Mayday that outlasts its own timer, or whose caller has already gone where it can't even reach them (back on the
        // ship, or disconnected), ends with no bonus; all of them carry on a moon round only.
        private static void HostTick(StartOfRound round)
        {
            // Returning to the ship clears all Mayday and stress state, along with the host's
            // cooldowns.
            if (round.inShipPhase)
            {
                MaydayAt.Clear();
                HostCalls.Clear();
                Stress.Clear();
                return;
            }
            // Everything below runs at most twice a second.
            if (Time.time < _nextHost) return;
            _nextHost = Time.time + 0.5f;
            List<EnemyAI> monsters = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                bool worried = player.health < StressHealth;
                if (!worried && monsters != null)
                    foreach (EnemyAI monster in monsters)
                        if (monster != null && !monster.isEnemyDead && monster.targetPlayer == player && monster.movingTowardsTargetPlayer && Vector3.Distance(monster.transform.position, player.transform.position) <= ChaseRange)
                        {
                            worried = true;
                            break;
                        }
                // Records the time, not a flag, so Stressed can look back up to StressWindow
                // seconds.
                if (worried) Stress[(int)player.playerClientId] = Time.time;
            }
            Ended.Clear();
            foreach (KeyValuePair<int, HostCall> pair in HostCalls)
            {
                HostCall call = pair.Value;
                PlayerControllerB caller = PlayerAt(call.Slot);
                // A call ends on timeout, a caller who is missing or disconnected (neither
                // controlled nor dead), or a living caller back in the ship when the call didn't
                // start there.
                if (caller == null || Time.time >= call.Until || ((!caller.isPlayerControlled && !caller.isPlayerDead) || (caller.isInHangarShipRoom && !caller.isPlayerDead && !call.FromShip))) { Ended.Add(pair.Key); continue; }
                // Calls already answered, or not stressed when sent, stay live but pay nothing.
                if (call.Answered || !call.Stressed) continue;
                // A dead caller is answered by reaching the body, if one exists.
                Vector3 at = caller.isPlayerDead && caller.deadBody != null ? caller.deadBody.transform.position : caller.transform.position;
                foreach (int slot in call.Far)
                {
                    PlayerControllerB other = PlayerAt(slot);
                    if (other == null || !other.isPlayerControlled || other.isPlayerDead || Vector3.Distance(other.transform.position, at) > AnswerAt) continue;
                    // Set before paying, and the loop breaks, so only the first teammate to arrive
                    // is credited.
                    call.Answered = true;
                    // Only a positive award sends a note to that player's client.
                    int earned = Host.Bonus(Host.Find(Host.IdOf(other)), "Answered a Mayday", AnswerXp, true);
                    if (earned > 0) Net.SendNote(other.actualClientId, new Note { Label = "ANSWERED A MAYDAY", Xp = earned });
                    Plugin.Log.LogInfo($"Comms: {other.playerUsername} answered {caller.playerUsername}'s Mayday (+{earned} bonus XP)");
                    break;
                }
            }
            // Removed only after the loop, since HostCalls can't change while it is being
            // iterated.
            foreach (int slot in Ended) HostCalls.Remove(slot);
        }

        // Any crewmate's Mayday (your own included) still running for this player, for the HUD's timer readout
        internal static bool MaydayLive(PlayerControllerB player) => player != null && Calls.TryGetValue((int)player.playerClientId, out Call call) && Time.time < call.Until;

        // Whether somebody ELSE's Mayday is still live
        internal static bool MaydayFromOthers(PlayerControllerB local)
        {
            // Counts only calls whose deadline hasn't passed on this client.
            foreach (Call call in Calls.Values)
                if (call.Caller != null && call.Caller != local && Time.time < call.Until) return true;
            return false;
        }

        /// <summary>
        /// Draws a 20-second Mayday locally only, without any host record or HostCall, so it can't
        /// earn a bonus; shown for yourself, it also starts your local cooldown.
        /// </summary>
        internal static string TestMayday(PlayerControllerB caller)
        {
            if (caller == null) return "no caller";
            ShowMayday(new Skill { Kind = "mayday", Target = (int)caller.playerClientId, By = (int)caller.playerClientId, X = 20f });
            return $"a Mayday from {caller.playerUsername} shown";
        }

        internal static float MaydayLeft(PlayerControllerB player)
        {
            // Returns 0 for no player or no call, never a negative number.
            return player != null && Calls.TryGetValue((int)player.playerClientId, out Call call) ? Mathf.Max(0f, call.Until - Time.time) : 0f;
        }

        // Drawing it, on every client: for everyone else a marker over the caller until the deadline passes
        // and a warning sound for whoever's alive; the caller themselves instead starts the cooldown
        // before they can send another.
        private static void ShowMayday(Skill skill)
        {
            PlayerControllerB caller = PlayerAt(skill.Target);
            if (caller == null) return;
            // Falls back to the full 45 s if X is missing.
            float seconds = skill.X > 0 ? skill.X : MaydaySeconds;
            Call call = new Call { Caller = caller, Until = Time.time + seconds, Inside = caller.isInsideFactory, FromShip = caller.isInHangarShipRoom, Key = "mayday:" + skill.Target };
            // Replaces any earlier call from the same caller on this client.
            Calls[skill.Target] = call;
            PlayerControllerB viewer = Client.Local;
            // The caller sees no marker over themselves, only the cooldown and an alarm.
            if (caller == viewer)
            {
                // The local cooldown counts from when the host's approval arrives.
                _maydayReadyAt = Time.time + MaydayCooldown;
                // The cooldown on the reticle's chip
                Reticle.SetChip("mayday", "M", _maydayReadyAt, MaydayCooldown, -1);
                HudLane.Status("MAYDAY SENT", Ui.Alarm);
                HudLane.Glow(Ui.Alarm, 0.12f, 0.25f);
                Sfx.Play(Cue.Warning, 0.6f);
                Specialties.MaydaySave(caller);
                return;
            }
            // Everyone else gets a marker pinned 1.1 m above the caller, lasting until the
            // deadline.
            Markers.Show(call.Key, caller.transform.position, caller.transform, Label(call), Ui.Alarm, seconds, true, Vector3.up * 1.1f);
            // Dead or missing viewers see the marker but get no sound.
            if (viewer != null && !viewer.isPlayerDead) Sfx.Play(Cue.Warning, 0.5f);
        }

        private static string Label(Call call)
        {
            // Once the caller dies the label reads BODY; until then it shows the name and inside
            // or outside.
            return call.Dead ? "MAYDAY  ·  BODY" : "MAYDAY  ·  " + call.Caller.playerUsername.ToUpperInvariant() + "  ·  " + (call.Inside ? "INSIDE" : "OUTSIDE");
        }

        // Either a Mayday can no longer be answered (the round's over, the caller's gone, the deadline's passed) or the
        // caller has just died: the marker is re-pinned to the body itself, so answering one means finding the BODY
        private static void MaydayTick(StartOfRound round)
        {
            // Landing back on the ship clears the local Mayday cooldown.
            if (round.inShipPhase) _maydayReadyAt = 0f;
            if (Calls.Count == 0) return;
            PlayerControllerB local = Client.Local;
            Gone.Clear();
            foreach (KeyValuePair<int, Call> pair in Calls)
            {
                Call call = pair.Value;
                PlayerControllerB caller = call.Caller;
                // The same end rules as the host, plus ship phase, judged by this client's own
                // clock.
                if (round.inShipPhase || caller == null || Time.time >= call.Until || (caller.isInHangarShipRoom && !caller.isPlayerDead && !call.FromShip) || (!caller.isPlayerControlled && !caller.isPlayerDead)) { Gone.Add(pair.Key); continue; }
                // Your own call has no marker to update.
                if (caller == local) continue;
                if (caller.isPlayerDead && !call.Dead)
                {
                    call.Dead = true;
                    Transform body = caller.deadBody != null ? caller.deadBody.transform : null;
                    // Showing again with the same key re-pins the marker to the body for the time
                    // left, or leaves it where the caller fell if there is no body.
                    Markers.Show(call.Key, caller.transform.position, body, Label(call), Ui.Alarm, call.Until - Time.time, true, body != null ? Vector3.up * 0.3f : Vector3.zero);
                }
                else if (!call.Dead && call.Inside != caller.isInsideFactory)
                {
                    // The new state is kept so the label is only rewritten when inside/outside
                    // changes.
                    call.Inside = caller.isInsideFactory;
                    Markers.Relabel(call.Key, Label(call));
                }
            }
            // Hides each marker before forgetting its call, so no marker is left behind.
            foreach (int slot in Gone) { Markers.Hide(Calls[slot].Key); Calls.Remove(slot); }
        }

        /// <summary>
        /// Routes the asks and skills to the handlers above; until this runs, Callout and
        /// DangerPing reach the host and nothing answers them here.
        /// </summary>
        private static void RegisterAbilities()
        {
            // The tablet's own button, not a station: nothing to walk up to and no Shop entry
            Abilities.Register(new Ability { Id = "mayday", Slot = Slot.Mayday, Order = 0, Hold = 2f, NoChip = true, Find = FindMayday, Host = HostMayday });
            // Callouts are only accepted from living players; danger pings also need danger_sense.
            Abilities.OnAsk("callout", HostCallout, Who.Alive, null);
            Abilities.OnAsk("dangerping", HostDangerPing, Who.Alive, "danger_sense");
            Abilities.OnSkill("dangerping", ShowDangerPing);
            Abilities.OnSkill("callout", ShowCallout);
            Abilities.OnSkill("mayday", ShowMayday);
        }

        // Marks a given target as if the local player had pinged it
        internal static string TestCallout(object target)
        {
            // Skips the wait check but still starts the wait when something is marked, so the next
            // real ping waits as usual.
            PlayerControllerB player = Client.Local;
            if (player == null || player.gameplayCamera == null) return "no player";
            string said = Send(Abilities.AimAt(player, target));
            if (said != null) _lastCallout = Time.time;
            return said == null ? "callout: nothing to mark" : "callout: sent (" + said + ")";
        }
    }
}
