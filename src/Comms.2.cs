/*
 * Lets a player mark what they are looking at, flag a monster as a danger, or send a Mayday. Each
 * request goes to the host, either through Net.ToHost or through the Mayday ability. The host
 * checks range, rate and the object itself, then Abilities.Approve sends back a Skill that
 * ShowCallout, ShowDangerPing or ShowMayday draws on every client. Tick drives the timed work: the
 * controls tip, this client's Mayday marker upkeep and, on the host, a half-second pass that
 * records hurt or chased players and pays the answer bonus. The host-only dictionaries hold rate
 * limits and live calls, while Calls, Live and the timers hold what this client shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex
{
    /// <summary>
    /// Crew Comms: the callout naming what the player is looking at, the danger ping, and the Mayday asking
    /// the team for help. All of them ride the same rule as every other skill: the client asks, the host
    /// decides range, cooldown and XP, then the answer comes back as the shared protocol's skill message
    /// and each client puts it on screen.
    /// </summary>
    internal static class Comms
    {
        /// <summary>
        /// A callout reaches 30 m plus 20 m per signal_booster level, so level 2 gives 70 m.
        /// </summary>
        private const float BaseReach = 30f;
        private const float BoosterReach = 20f;

        /// <summary>
        /// The host's HostGap of 2.5 s is shorter than this client gap, so a client honouring its
        /// own 3 s gap still passes the host check when message timing varies by up to half a
        /// second.
        /// </summary>
        private const float CalloutGap = 3f;
        private const float HostGap = 2.5f;
        // Named what it is. Past this it is CONTACT (or ITEM) rather than its name.
        private const float NamedWithin = 60f;

        private const float MonsterSeconds = 6f;
        private const float MarkSeconds = 8f;

        /// <summary>
        /// Caps the un-keyed callout markers one caller can have up at once on this client; Share
        /// enforces it.
        /// </summary>
        private const int PerCaller = 3;
        internal const float MaydaySeconds = 45f;
        /// <summary>
        /// The host accepts a new Mayday from the same player after MaydayCooldown minus 3 s, which
        /// is 27 s, while the caller's own client waits the full 30 s.
        /// </summary>
        internal const float MaydayCooldown = 30f;
        // Teammates at least this far away when the Mayday lands earn the answer bonus by getting within AnswerAt of the caller.
        private const float AnswerFrom = 20f;
        private const float AnswerAt = 4f;
        // A Mayday counts as stressed if the caller has been hurt or had an enemy on them in the last ten seconds.
        private const float StressWindow = 10f;
        /// <summary>
        /// An enemy counts as chasing only when it targets the player, is moving towards them and
        /// is within this many metres.
        /// </summary>
        private const float ChaseRange = 26f;
        /// <summary>
        /// Health under 50 counts as in trouble without any enemy near.
        /// </summary>
        private const int StressHealth = 50;
        private const int AnswerXp = 10;
        internal const float DangerGap = 8f;

        // Any failure other than a NullReferenceException turns the Better Scanner lookup off for good.
        private static readonly MethodInfo ScannerRange = AccessTools.Method("MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player.BetterScanner:GetAdditionalMaximumScanNodeRange");
        private static bool _scannerFailed;

        /// <summary>
        /// Starts far in the past so the very first callout passes the gap check even at Time.time
        /// zero.
        /// </summary>
        private static float _lastCallout = -99f;
        /// <summary>
        /// Increasing counter that makes each un-keyed callout marker key unique, such as
        /// "callout:2:17".
        /// </summary>
        private static int _seq;

        // The host's last approved callout per player.
        private static readonly Dictionary<string, float> LastCall = new Dictionary<string, float>();

        // One player's live callouts, oldest first, so a fourth one replaces the oldest.
        private static readonly Dictionary<int, Queue<string>> Live = new Dictionary<int, Queue<string>>();

        /// <summary>
        /// Runs the client-side tip and Mayday upkeep first, then the host pass only on the host;
        /// nothing runs while there is no round.
        /// </summary>
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            Tip(round);
            MaydayTick(round);
            if (Host.IsHost)
            {
                HostTick(round);
            }
        }

        // --- The callout ---

        // Marks whatever the player's camera is looking at.
        internal static void Callout(PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead || player.gameplayCamera == null)
            {
                return;
            }
            if (Time.time - _lastCallout < CalloutGap)
            {
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            // Adds a fixed set of layers to the round's collider mask so the scan ray can also
            // land on objects on those layers.
            const int PingLayers = 8 | 64 | 512 | 524288 | 1048576 | 2097152;
            int mask = round.collidersAndRoomMask | PingLayers;
            Aim aim = Abilities.Scan(player, player.gameplayCamera.transform, ReachOf(player), mask);
            // Only a callout that was actually sent starts the 3 s gap, so looking at nothing
            // costs no wait.
            if (Send(aim) != null)
            {
                _lastCallout = Time.time;
            }
        }

        // Marks a given thing rather than what the camera ray hits.
        internal static void CalloutAt(Component target)
        {
            // Same checks and client gap as Callout, but the aim is built towards a given
            // component instead of from a camera ray.
            PlayerControllerB player = Client.Local;
            if (player == null || player.isPlayerDead || player.gameplayCamera == null || target == null)
            {
                return;
            }
            if (Time.time - _lastCallout < CalloutGap)
            {
                return;
            }
            if (Send(Abilities.AimAt(player, target)) != null)
            {
                _lastCallout = Time.time;
            }
        }

        /// <summary>
        /// Debug path that skips the dead check and the client gap, yet still stamps _lastCallout
        /// when something was sent.
        /// </summary>
        internal static string TestCallout(object target)
        {
            PlayerControllerB player = Client.Local;
            if (player == null || player.gameplayCamera == null)
            {
                return "no player";
            }
            string sent = Send(Abilities.AimAt(player, target));
            if (sent != null)
            {
                _lastCallout = Time.time;
            }
            return sent == null ? "callout: nothing to mark" : "callout: sent (" + sent + ")";
        }

        // Works out what the caller is looking at and sends it to the host. Returns a short description,
        // or null when there was nothing to mark.
        private static string Send(Aim aim)
        {
            // Defaults to a plain spot at the surface the view hits; PointAt below zero means the
            // ray hit nothing.
            Mark mark = Mark.Spot;
            float best = aim.PointAt >= 0f ? aim.PointAt : float.MaxValue;
            // Keeps the nearest hit. Because the test is <=, a later candidate wins a tie, so the
            // order of the calls below decides equal distances: with a trap and an item both at 5
            // m, Item wins.
            void Nearer(float at, Mark kind)
            {
                if (at >= 0f && at <= best)
                {
                    best = at;
                    mark = kind;
                }
            }
            Nearer(aim.TrapAt, Mark.Trap);
            // An entrance teleport is an exit; anything else there is a door.
            Nearer(aim.DoorAt, aim.Door is EntranceTeleport ? Mark.Exit : Mark.Door);
            Nearer(aim.ItemAt, Mark.Item);
            Nearer(aim.BodyAt, Mark.Body);
            Nearer(aim.TeammateAt, Mark.Player);
            Nearer(aim.MonsterAt, Mark.Monster);
            // Still MaxValue means no surface and no candidate was hit, so no ask is sent.
            if (best == float.MaxValue)
            {
                return null;
            }

            Transform look = aim.View;
            // The point lies along the caller's view at the chosen distance. Items and traps
            // replace it with the object's own position below.
            Ask ask = new Ask { Kind = "callout", Node = mark.ToString(), Point = look.position + look.forward * best };
            switch (mark)
            {
                case Mark.Monster:
                    ask.Id = NetId(aim.Monster);
                    // Flag tells the host whether the thing was inside its scan range; the host
                    // only names a monster or item when this is set.
                    ask.Flag = InScanRange(aim.Monster, best);
                    break;
                case Mark.Item:
                    ask.Id = NetId(aim.Item);
                    ask.Flag = InScanRange(aim.Item, best);
                    ask.Point = aim.Item.transform.position;
                    break;
                case Mark.Player:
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
                    // Raised 0.3 m so the marker sits just above the trap's origin.
                    ask.Point = aim.Trap.transform.position + Vector3.up * 0.3f;
                    break;
            }
            Net.ToHost(ask);
            // The text is for the caller and tests only, for example "Monster 12 m away".
            return (mark) + " " + (best).ToString("0") + " m away";
        }

        /// <summary>
        /// Returns 0 for anything that is not a spawned network object. On the host, an id of 0
        /// skips the spawned-object lookup and leaves networked null.
        /// </summary>
        private static long NetId(Component thing)
        {
            NetworkBehaviour networked = thing as NetworkBehaviour;
            return networked != null && networked.NetworkObject != null && networked.NetworkObject.IsSpawned
                ? (long)networked.NetworkObjectId
                : 0L;
        }

        // Within the scan node's range, with Better Scanner's extra range and the scan factor applied.
        private static bool InScanRange(Component thing, float distance)
        {
            // Without a scan node nothing counts as in range, so the host falls back to CONTACT or
            // ITEM.
            ScanNodeProperties node = thing.GetComponentInChildren<ScanNodeProperties>();
            if (node == null)
            {
                return false;
            }
            int range = node.maxRange;
            if (ScannerRange != null && !_scannerFailed)
            {
                try
                {
                    // The method is called statically with the base range and the node, and its
                    // result replaces the range.
                    range = (int)ScannerRange.Invoke(null, new object[] { range, node });
                }
                catch (Exception error)
                {
                    // A NullReferenceException inside the call leaves the lookup enabled for the
                    // next try; any other failure sets _scannerFailed and logs once.
                    if (!(error.InnerException is NullReferenceException))
                    {
                        _scannerFailed = true;
                        Plugin.Log.LogWarning("Comms: Better Scanner's range couldn't be read: " + (error.InnerException?.Message ?? error.Message));
                    }
                }
            }
            // For example, a maxRange of 20 with a scan factor of 1.5 allows 30 m, so a thing 25 m
            // away passes.
            return distance <= range * RpgApi.ScanFactor();
        }

        // --- Host side: check the ask, then call it out to whoever is close enough ---

        internal static string HostCallout(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Uses the caller's current position as the place the reach is measured from.
            return HostCalloutFrom(record, by, ask, by.transform.position);
        }

        // `from` is where the caller is taken to stand; the reach gets five metres of slack.
        internal static string HostCalloutFrom(PlayerRecord record, PlayerControllerB by, Ask ask, Vector3 from)
        {
            StartOfRound round = StartOfRound.Instance;
            // For example, signal_booster level 1 gives 30 + 20 + 5 = 55 m.
            float reach = ReachOf(by) + 5f;
            // The first range check uses the point the client claimed, before any object lookup.
            if (Vector3.Distance(from, ask.Point) > reach)
            {
                return "TOO FAR";
            }
            // Throttled per player record id; the time is only stamped further down, when a
            // callout is approved.
            if (LastCall.TryGetValue(record.Id, out float last) && Time.time - last < HostGap)
            {
                return "TOO FAST";
            }
            // Turns the mark name back into the enum, and refuses anything that does not parse.
            if (!Enum.TryParse(ask.Node, out Mark mark))
            {
                return "NOTHING THERE";
            }

            NetworkObject networked = null;
            // A nonzero id has to name a spawned network object. A zero id passes here with
            // networked left null.
            if (ask.Id != 0L && (NetworkManager.Singleton == null
                || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)ask.Id, out networked)
                || networked == null))
            {
                return "NOTHING THERE";
            }

            Vector3 point = ask.Point;
            // -1 means the callout is not about a player; only Player and Body marks set a slot.
            int target = -1;
            string text;
            switch (mark)
            {
                case Mark.Monster:
                    // An id of 0 leaves networked null, so a monster mark without a spawned enemy
                    // is refused.
                    EnemyAI enemy = networked != null ? networked.GetComponentInChildren<EnemyAI>() : null;
                    if (enemy == null || enemy.isEnemyDead)
                    {
                        return "NOTHING THERE";
                    }
                    // A masked enemy is called out by the name it passes for.
                    if (enemy is MaskedPlayerEnemy masked)
                    {
                        // Mimic is chosen only here on the host, so clients never ask for it
                        // directly.
                        mark = Mark.Mimic;
                        text = PassesFor(masked, round).ToUpperInvariant();
                        point = masked.transform.position;
                    }
                    else
                    {
                        // A monster is named only if the client reported it in scan range and the
                        // host finds it within 60 m; otherwise it is CONTACT.
                        text = ask.Flag && Vector3.Distance(from, enemy.transform.position) <= NamedWithin && enemy.enemyType != null
                            ? enemy.enemyType.enemyName.ToUpperInvariant()
                            : "CONTACT";
                    }
                    break;
                case Mark.Item:
                    GrabbableObject grabbable = networked != null ? networked.GetComponent<GrabbableObject>() : null;
                    if (grabbable == null || grabbable.itemProperties == null)
                    {
                        return "NOTHING THERE";
                    }
                    // The same two conditions as for monsters decide whether an item is named.
                    bool named = ask.Flag && Vector3.Distance(from, grabbable.transform.position) <= NamedWithin;
                    // For example, named scrap worth 45 reads "SCRAP $45"; a named tool shows its
                    // item name; unnamed ones read SCRAP or ITEM.
                    text = grabbable.itemProperties.isScrap
                        ? named ? "SCRAP $" + grabbable.scrapValue : "SCRAP"
                        : named ? grabbable.itemProperties.itemName.ToUpperInvariant() : "ITEM";
                    point = grabbable.transform.position;
                    break;
                case Mark.Player:
                case Mark.Body:
                    // The target slot is checked against the player array before it is indexed.
                    if (ask.Target < 0 || ask.Target >= round.allPlayerScripts.Length)
                    {
                        return "NOTHING THERE";
                    }
                    PlayerControllerB who = round.allPlayerScripts[ask.Target];
                    // A player cannot call out themselves.
                    if (who == null || who == by)
                    {
                        return "NOTHING THERE";
                    }
                    bool dead = mark == Mark.Body;
                    // A Body mark needs a dead player; a Player mark needs one who is controlled
                    // and alive.
                    if (dead ? !who.isPlayerDead : !who.isPlayerControlled || who.isPlayerDead)
                    {
                        return "NOTHING THERE";
                    }
                    text = dead ? "BODY  ·  " + who.playerUsername.ToUpperInvariant() : who.playerUsername.ToUpperInvariant();
                    target = ask.Target;
                    // A body is marked where it lies, a living player where they stand.
                    point = dead ? (who.deadBody != null ? who.deadBody.transform.position : point) : who.transform.position;
                    break;
                case Mark.Door:
                    // The question asks about a door; it should not answer with a hatch or a fence.
                    if (networked != null && networked.GetComponentInChildren<DoorLock>() == null)
                    {
                        return "NOTHING THERE";
                    }
                    text = "DOOR";
                    break;
                case Mark.Exit:
                    EntranceTeleport exit = networked != null ? networked.GetComponentInChildren<EntranceTeleport>() : null;
                    // With id 0 the check is skipped, exit stays null and the text falls through
                    // to FIRE EXIT.
                    if (networked != null && exit == null)
                    {
                        return "NOTHING THERE";
                    }
                    // entranceId 0 is read as the main entrance; every other id reads FIRE EXIT.
                    text = exit != null && exit.entranceId == 0 ? "MAIN ENTRANCE" : "FIRE EXIT";
                    break;
                case Mark.Trap:
                    // Tries a turret first, then a landmine, then a spike trap. With no match, or
                    // an id of 0, the text is the generic TRAP.
                    Component turret = networked == null ? null : networked.GetComponentInChildren<Turret>() ?? (Component)networked.GetComponentInChildren<Landmine>() ?? networked.GetComponentInChildren<SpikeRoofTrap>();
                    text = turret is Turret ? "TURRET" : turret is Landmine ? "MINE" : turret is SpikeRoofTrap ? "SPIKE TRAP" : "TRAP";
                    break;
                default:
                    // Only Spot reaches the default case, and it is marked as HERE.
                    text = "HERE";
                    break;
            }
            // The second reach check uses the host-resolved position, because the object may stand
            // elsewhere than the point the client sent.
            if (Vector3.Distance(from, point) > reach)
            {
                return "TOO FAR";
            }

            // Only an approved callout stamps the host gap, so refused asks do not delay the next
            // one.
            LastCall[record.Id] = Time.time;
            Plugin.Log.LogInfo($"Comms: {by.playerUsername} called out {text} ({mark}, {Vector3.Distance(from, point):0} m away)");
            // X carries the mark as its integer value, and ShowCallout casts it back.
            Abilities.Approve(record, new Skill { Kind = "callout", By = (int)by.playerClientId, Target = target, Id = ask.Id, A = point, Text = text, X = (int)mark });
            return null;
        }

        // The name a masked enemy passes for: the player it mimics, or else a crew member picked by its
        // network id, so every peer names it the same.
        private static string PassesFor(MaskedPlayerEnemy masked, StartOfRound round)
        {
            if (masked.mimickingPlayer != null && !string.IsNullOrEmpty(masked.mimickingPlayer.playerUsername))
            {
                return masked.mimickingPlayer.playerUsername;
            }
            // The crew counts players who are controlled or dead, so the dead still take part in
            // the pick.
            List<PlayerControllerB> crew = round.allPlayerScripts.Where(player => player != null && (player.isPlayerControlled || player.isPlayerDead)).ToList();
            // With no crew at all, a generic name is used instead.
            if (crew.Count <= 0)
            {
                return "EMPLOYEE";
            }
            // For example, network id 13 with a crew of 4 picks index 13 % 4 = 1.
            return crew[(int)(masked.NetworkObjectId % (ulong)crew.Count)].playerUsername;
        }

        // --- Caller side: the marker ---

        private static void ShowCallout(Skill skill)
        {
            StartOfRound round = StartOfRound.Instance;
            // skill.By is the caller's player slot, as set by the host.
            PlayerControllerB caller = PlayerAt(skill.By);
            if (caller == null || round == null)
            {
                return;
            }
            // The tablet badge is only bumped for pings from other players.
            if (caller != Client.Local)
            {
                TabletBadge.Pinged();
            }
            // Rounds the float back to the mark's integer value that the host put in X.
            Mark mark = (Mark)Mathf.RoundToInt(skill.X);
            Transform anchor = null;
            Vector3 point = Vector3.zero;
            // Marks other than monsters stay up 8 s; monsters get 6 s, or 12 s when the caller has
            // the spotter skill.
            float seconds = 8f;
            switch (mark)
            {
                case Mark.Monster:
                    seconds = Client.Owns(caller, "spotter") ? 12f : 6f;
                    Unity.Netcode.NetworkObject monster = Spawned(skill.Id);
                    if (monster != null)
                    {
                        anchor = monster.transform;
                    }
                    if (anchor != null)
                    {
                        // Keeps the aimed point as an offset from the monster, so the marker
                        // follows the monster and stays on the same spot.
                        point = skill.A - anchor.position;
                    }
                    break;
                case Mark.Item:
                    // Items float 0.3 m above their origin; players and mimics 1.1 m.
                    anchor = Spawned(skill.Id) != null ? Spawned(skill.Id).transform : null;
                    point = Vector3.up * 0.3f;
                    break;
                case Mark.Player:
                    anchor = PlayerAt(skill.Target) != null ? PlayerAt(skill.Target).transform : null;
                    point = Vector3.up * 1.1f;
                    break;
                case Mark.Mimic:
                    Unity.Netcode.NetworkObject mimic = Spawned(skill.Id);
                    anchor = mimic != null ? mimic.transform : null;
                    point = Vector3.up * 1.1f;
                    break;
                case Mark.Body:
                    PlayerControllerB body = PlayerAt(skill.Target);
                    // A body mark follows the dead body when it exists; otherwise it stays at
                    // skill.A.
                    anchor = body != null && body.deadBody != null ? body.deadBody.transform : null;
                    point = Vector3.up * 0.3f;
                    break;
            }
            // Only monster marks use the warning colour, the alert cue and the width, so they are
            // placed beside the monster.
            Share(caller, skill.Text, skill.A, anchor, mark == Mark.Monster ? Ui.Warn : Ui.Main, seconds, mark == Mark.Monster, point, null, mark == Mark.Monster ? Width(anchor) : 0f, 0f);
        }

        // The span of what the monster is, so its mark can be put beside it rather than in front of it.
        // Skips disabled renderers and particle systems after the first renderer.
        internal static float Width(Transform monster)
        {
            // With nothing to measure, a width of 1 is used.
            if (monster == null)
            {
                return 1f;
            }
            Renderer[] renderers = monster.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return 1f;
            }
            // The first renderer is always included; only the later ones are filtered.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                if (renderers[i].enabled && !(renderers[i] is ParticleSystemRenderer))
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
            // Takes the largest side, clamped to 0.5–8; for example, bounds of 2 × 3 × 1 give 3,
            // and a 12 m span gives 8.
            return Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z), 0.5f, 8f);
        }

        // --- The danger ping ---

        // Per danger sense level: how long the mark stays up and how garbled its text is.
        private static readonly float[] DangerSeconds = new float[] { 3f, 5f, 8f };
        /// <summary>
        /// Indexed by danger sense level minus one: level 1 shows 3 s with 55 % garble, level 3
        /// shows 8 s with none.
        /// </summary>
        private static readonly float[] DangerGarble = new float[] { 0.55f, 0.25f, 0f };
        /// <summary>
        /// Keyed by "recordId:networkId", so each player's limit is per monster.
        /// </summary>
        private static readonly Dictionary<string, float> HostDanger = new Dictionary<string, float>();

        // Asks the host to flag a monster for the crew.
        internal static void DangerPing(EnemyAI monster)
        {
            // A monster without a NetworkObject has no id the host could look up, so no ask is
            // sent.
            if (monster == null || monster.NetworkObject == null)
            {
                return;
            }
            Net.ToHost(new Ask { Kind = "dangerping", Id = (long)monster.NetworkObject.NetworkObjectId, Point = monster.transform.position });
        }

        private static string HostDangerPing(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // A level of 0 or below is treated as 1, and anything above 3 as 3.
            int level = Mathf.Clamp(record.LevelOf("danger_sense"), 1, 3);
            Unity.Netcode.NetworkObject networked = Spawned(ask.Id);
            EnemyAI monster = networked != null ? networked.GetComponentInChildren<EnemyAI>() : null;
            if (monster == null || monster.isEnemyDead)
            {
                return "NOTHING THERE";
            }
            // The reach grows with level: 20 m at level 1, 26 m at level 2, 32 m at level 3.
            if (Vector3.Distance(by.transform.position, monster.transform.position) > 8f + 6f * level + 6f)
            {
                return "TOO FAR";
            }
            string key = record.Id + ":" + ask.Id;
            // A player can ping the same monster once every 7 s, while pinging a different monster
            // is not held back.
            if (HostDanger.TryGetValue(key, out float last) && Time.time - last < 7f)
            {
                return "TOO FAST";
            }
            HostDanger[key] = Time.time;
            string name = monster.enemyType != null ? monster.enemyType.enemyName.ToUpperInvariant() : "CONTACT";
            // Y carries the marker's seconds and Z its garble, both from the caller's level.
            Abilities.Approve(record, new Skill { Kind = "dangerping", By = (int)by.playerClientId, Id = ask.Id, A = monster.transform.position, Text = "DANGER  ·  " + name, Y = DangerSeconds[level - 1], Z = DangerGarble[level - 1] });
            return null;
        }

        private static void ShowDangerPing(Skill skill)
        {
            PlayerControllerB caller = PlayerAt(skill.By);
            if (caller == null)
            {
                return;
            }
            Unity.Netcode.NetworkObject monster = Spawned(skill.Id);
            Transform anchor = monster != null ? monster.transform : null;
            // The key is per caller and monster, so a repeat ping reuses one marker key. If Y is
            // not set, the mark stays up 6 s.
            Share(caller, skill.Text, skill.A, anchor, Ui.Warn, skill.Y > 0f ? skill.Y : 6f, true, anchor != null ? skill.A - anchor.position : Vector3.zero, key: "danger:" + skill.By + ":" + skill.Id, world: Width(anchor), garble: skill.Z);
        }

        // Puts one caller's mark up on this client, prefixed with the caller's name. Without a key a
        // caller keeps at most three callouts, the oldest giving way. Returns whether the viewer is
        // within reach of the mark, which is when the cue plays.
        internal static bool Share(PlayerControllerB caller, string text, Vector3 point, Transform follow, Color color, float seconds, bool alert, Vector3 offset = default, string key = null, float world = 0f, float garble = 0f)
        {
            // Signal fails when there is no living player to watch, and then nothing is shown and
            // no cue plays.
            if (caller == null || !Signal(caller, out bool walkie, out float reach, out float scale))
            {
                return false;
            }
            int id = (int)caller.playerClientId;
            if (key == null)
            {
                if (!Live.TryGetValue(id, out Queue<string> open))
                {
                    Live[id] = open = new Queue<string>();
                }
                // Expired marks are dropped here too, along with the oldest past the limit.
                while (open.Count > 0 && (open.Count >= PerCaller || !Markers.Has(open.Peek())))
                {
                    Markers.Hide(open.Dequeue());
                }
                // Only un-keyed callouts join the per-caller queue; keyed marks such as danger
                // pings stay out of the limit.
                key = "callout:" + id + ":" + (++_seq);
                open.Enqueue(key);
            }
            string annotated = (caller.playerUsername).ToUpperInvariant() + "  ·  " + text + (walkie ? "  ·  WALKIE" : "");
            // The marker's actual position, used for the hearing check below.
            Vector3 at = follow != null ? follow.position + offset : point;
            Markers.Show(key, point, follow, annotated, color, seconds, true, offset, garble, world, reach, scale);
            PlayerControllerB viewer = Viewer();
            // The cue only plays for a viewer within the caller's reach of the mark; the marker
            // itself is shown regardless of distance.
            bool heard = viewer != null && Vector3.Distance(viewer.transform.position, at) <= reach;
            if (heard)
            {
                Sfx.Play(alert ? Cue.Warning : Cue.Select, alert ? 0.4f : 0.5f);
            }
            return heard;
        }

        private static PlayerControllerB Viewer()
        {
            PlayerControllerB self = Client.Local;
            if (self == null)
            {
                return null;
            }
            // A dead local player watches through the player they spectate.
            PlayerControllerB stand = self.isPlayerDead ? self.spectatedPlayerScript : self;
            // Returns null when the spectated player is dead or not controlled.
            return stand != null && !stand.isPlayerDead && stand.isPlayerControlled ? stand : null;
        }

        // How far away a callout at another player reaches, rather than how far their own screen shows.
        internal static float ReachOf(PlayerControllerB player)
        {
            // The caller's booster level sets the reach, whoever is watching.
            return BaseReach + BoosterReach * Client.LevelOf(player, "signal_booster");
        }

        // The reach and marker scale of a caller's marks for this viewer; false when nobody alive is watching.
        private static bool Signal(PlayerControllerB caller, out bool walkie, out float reach, out float scale)
        {
            int boost = Client.LevelOf(caller, "signal_booster");
            reach = ReachOf(caller);
            // Booster level 3 halves the marker scale from 0.9 to 0.45.
            scale = boost >= 3 ? 0.45f : 0.9f;
            walkie = false;
            PlayerControllerB viewer = Viewer();
            if (viewer == null)
            {
                return false;
            }
            // Both running talkies, not merely both held: a walkie that is switched off is just a thing
            // on a belt.
            if (viewer != caller && WalkieOn(caller) && WalkieOn(viewer))
            {
                walkie = true;
                // A walkie link adds half again to the reach, for example 50 m becomes 75 m, and
                // sets the scale to 0.
                reach *= 1.5f;
                scale = 0f;
            }
            return true;
        }

        private static bool WalkieOn(PlayerControllerB player)
        {
            // Only an item that is a WalkieTalkie and is in use counts.
            foreach (GrabbableObject item in player.ItemSlots)
            {
                if (item is WalkieTalkie && item.isBeingUsed)
                {
                    return true;
                }
            }
            return false;
        }

        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            // Out-of-range slots, such as the -1 used for no target, give null.
            return round != null && slot >= 0 && slot < round.allPlayerScripts.Length
                ? round.allPlayerScripts[slot]
                : null;
        }

        private static NetworkObject Spawned(long id)
        {
            // An id of 0 is never looked up and gives null.
            return id != 0L && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject networked)
                ? networked
                : null;
        }

        // --- The Mayday ---

        // Shows the controls tip once per save, six seconds after the ship lands.
        private static float _tipAt = -1f;

        private static void Tip(StartOfRound round)
        {
            // Resetting while in orbit or before landing restarts the six-second wait on each
            // landing.
            if (round.inShipPhase || !round.shipHasLanded)
            {
                _tipAt = -1f;
                return;
            }
            if (_tipAt < 0f)
            {
                _tipAt = Time.time + 6f;
            }
            // float.MaxValue marks the tip as handled for this landing.
            if (Time.time < _tipAt || _tipAt == float.MaxValue)
            {
                return;
            }
            // Set before the checks below, so a dead or missing player is not retried this
            // landing.
            _tipAt = float.MaxValue;
            PlayerControllerB self = Client.Local;
            if (self == null || self.isPlayerDead || HUDManager.Instance == null)
            {
                return;
            }
            if (Career.IsSeen("tip:callout"))
            {
                return;
            }
            HUDManager.Instance.DisplayTip("PING", "Tap Q to mark what you're looking at for your crew, and hold Q for your skill. Hold X for a Mayday.");
            Career.MarkSeen("tip:callout");
        }

        // The host keeps HostCalls to pay the answer bonus; every client keeps Calls to show the markers.
        private static readonly object MaydayTarget = new object();
        /// <summary>
        /// Host: last accepted Mayday time per player record id, for the 27 s check.
        /// </summary>
        private static readonly Dictionary<string, float> MaydayAt = new Dictionary<string, float>();
        private static readonly Dictionary<int, HostCall> HostCalls = new Dictionary<int, HostCall>();
        /// <summary>
        /// Host: per player slot, the last time that player was below 50 health or chased.
        /// </summary>
        private static readonly Dictionary<int, float> Stress = new Dictionary<int, float>();
        /// <summary>
        /// Collects ended calls so they are removed only after the loop over HostCalls.
        /// </summary>
        private static readonly List<int> Ended = new List<int>();
        /// <summary>
        /// This client's own Mayday cooldown end; zero means it is ready.
        /// </summary>
        private static float _maydayReadyAt;
        /// <summary>
        /// Host: the next time the stress and answer pass may run, half a second apart.
        /// </summary>
        private static float _nextHost;

        /// <summary>
        /// Host-side record of one live Mayday, keyed by the caller's slot.
        /// </summary>
        private sealed class HostCall
        {
            internal int Slot;
            /// <summary>
            /// Time.time at which the call runs out, 45 s after it was accepted.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Decided when the call is made; only stressed calls can pay the answer bonus.
            /// </summary>
            internal bool Stressed;
            // The answer bonus is paid once per call.
            internal bool Answered;
            // A call made from the ship does not end because the caller is in the ship.
            internal bool FromShip;
            /// <summary>
            /// Slots of the teammates who were at least 20 m away when the call was made; only they
            /// can answer it.
            /// </summary>
            internal readonly List<int> Far = new List<int>();
        }

        // Offered only while the ship is landed on a moon.
        private static Use FindMayday(Aim aim)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB self = aim.Player;
            // The Mayday is offered only when the aim asks for it and the ship has landed.
            if (!aim.Mayday || round == null || round.inShipPhase || !round.shipHasLanded)
            {
                return null;
            }
            // A caller whose own Mayday is still showing sees it as blocked rather than sending
            // again.
            if (MaydayLive(self))
            {
                return new Use { Thing = MaydayTarget, Blocked = true, Label = "MAYDAY SENT" };
            }
            if (Time.time < _maydayReadyAt)
            {
                // Rounds up the wait, so 12.3 s left reads "13 s".
                return new Use { Thing = MaydayTarget, Blocked = true, Label = "MAYDAY: READY IN " + Mathf.CeilToInt(_maydayReadyAt - Time.time) + " s" };
            }
            return new Use { Thing = MaydayTarget, Target = (int)self.playerClientId, Label = "MAYDAY  ·  CALLING FOR HELP" };
        }

        // The host's say. "In trouble" is the answer's precondition, so it is decided here: low health,
        // or a monster on them, and never because the caller asked.
        internal static string HostMayday(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round.inShipPhase || !round.shipHasLanded)
            {
                return "ONLY ON THE MOON";
            }
            // The 3 s slack below the client's 30 s cooldown keeps small timing differences from
            // refusing a call the client allowed.
            if (MaydayAt.TryGetValue(record.Id, out float last) && Time.time - last < MaydayCooldown - 3f)
            {
                return "NOT READY";
            }
            // Stamped before the call is built, so the accepted call starts the host cooldown.
            MaydayAt[record.Id] = Time.time;

            int slot = (int)by.playerClientId;
            // Points the ship's monitor at the caller.
            if (round.mapScreen != null)
            {
                // Looks for the caller's transform in the monitor's radar list; if it is not
                // there, the monitor is left alone.
                int index = round.mapScreen.radarTargets.FindIndex((TransformAndName target) => target != null && target.transform == by.transform);
                if (index >= 0)
                {
                    round.mapScreen.SwitchRadarTargetAndSync(index);
                }
            }
            HostCall call = new HostCall {
                Slot = slot,
                Until = Time.time + MaydaySeconds,
                Stressed = by.health < StressHealth || (Stress.TryGetValue(slot, out float hurt) && Time.time - hurt <= StressWindow),
                FromShip = by.isInHangarShipRoom
            };
            foreach (PlayerControllerB other in round.allPlayerScripts)
            {
                // The far list is a snapshot taken now; teammates who are farther away later are
                // not added.
                if (other != null && other != by && other.isPlayerControlled && !other.isPlayerDead && Vector3.Distance(other.transform.position, by.transform.position) >= AnswerFrom)
                {
                    call.Far.Add((int)other.playerClientId);
                }
            }
            // A new call from the same slot replaces the host's earlier one.
            HostCalls[slot] = call;
            // X carries the call length in seconds, which ShowMayday uses for the marker.
            Abilities.Approve(record, new Skill { Kind = "mayday", Target = slot, By = slot, X = MaydaySeconds });
            Plugin.Log.LogInfo($"Comms: {by.playerUsername} sent a Mayday ({(call.Stressed ? "in trouble" : "not hurt or chased")}, {call.Far.Count} teammates far enough to answer)");
            return null;
        }

        private static void HostTick(StartOfRound round)
        {
            // Back in orbit, every host record is cleared, so cooldowns and live calls do not
            // carry over to the next landing.
            if (round.inShipPhase)
            {
                MaydayAt.Clear();
                HostCalls.Clear();
                Stress.Clear();
                LastCall.Clear();
                return;
            }
            if (Time.time < _nextHost)
            {
                return;
            }
            // The stress and answer checks run at most every half second.
            _nextHost = Time.time + 0.5f;

            List<EnemyAI> spawned = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }
                // Low health alone counts as chased, and then the enemy scan is skipped.
                bool chased = player.health < StressHealth;
                if (!chased && spawned != null)
                {
                    foreach (EnemyAI enemy in spawned)
                    {
                        if (enemy != null && !enemy.isEnemyDead && enemy.targetPlayer == player && enemy.movingTowardsTargetPlayer && Vector3.Distance(enemy.transform.position, player.transform.position) <= ChaseRange)
                        {
                            chased = true;
                            break;
                        }
                    }
                }
                if (chased)
                {
                    // Only the time is recorded; HostMayday compares it against the 10 s window
                    // when a call is made.
                    Stress[(int)player.playerClientId] = Time.time;
                }
            }

            // A call ends when it runs out, when the caller leaves, or when they step into the ship after
            // calling from outside it.
            Ended.Clear();
            foreach (KeyValuePair<int, HostCall> pair in HostCalls)
            {
                HostCall call = pair.Value;
                PlayerControllerB caller = PlayerAt(call.Slot);
                // A call also ends when its caller is neither controlled nor dead.
                if (caller == null || Time.time >= call.Until || (!caller.isPlayerControlled && !caller.isPlayerDead) || (caller.isInHangarShipRoom && !caller.isPlayerDead && !call.FromShip))
                {
                    Ended.Add(pair.Key);
                    continue;
                }
                // Answered and unstressed calls stay live but pay nothing.
                if (call.Answered || !call.Stressed)
                {
                    continue;
                }
                // A dead caller is reached at their body.
                Vector3 at = caller.isPlayerDead && caller.deadBody != null ? caller.deadBody.transform.position : caller.transform.position;
                foreach (int slot in call.Far)
                {
                    PlayerControllerB who = PlayerAt(slot);
                    // An answerer must be alive, controlled and within 4 m of the caller or the
                    // caller's body.
                    if (who == null || !who.isPlayerControlled || who.isPlayerDead || Vector3.Distance(who.transform.position, at) > AnswerAt)
                    {
                        continue;
                    }
                    // Set before the bonus is paid, so each call pays once.
                    call.Answered = true;
                    int bonus = Host.Bonus(Host.Find(Host.IdOf(who)), "Answered a Mayday", AnswerXp, true);
                    // A note is sent only when the host actually gave some bonus XP.
                    if (bonus > 0)
                    {
                        Net.SendNote(who.actualClientId, new Note { Label = "ANSWERED A MAYDAY", Xp = bonus });
                    }
                    Plugin.Log.LogInfo($"Comms: {who.playerUsername} answered {caller.playerUsername}'s Mayday (+{bonus} bonus XP)");
                    // Only the first teammate who gets close is paid.
                    break;
                }
            }
            foreach (int slot in Ended)
            {
                HostCalls.Remove(slot);
            }
        }

        internal static bool MaydayLive(PlayerControllerB player)
        {
            // True while this client still shows a live Mayday from the player.
            return player != null && Calls.TryGetValue((int)player.playerClientId, out Call live) && Time.time < live.Until;
        }

        internal static bool MaydayFromOthers(PlayerControllerB local)
        {
            // True when any other player's Mayday is still running on this client.
            foreach (Call call in Calls.Values)
            {
                if (call.Caller != null && call.Caller != local && Time.time < call.Until)
                {
                    return true;
                }
            }
            return false;
        }

        // Shows a fake Mayday from the given caller for twenty seconds through the normal local path,
        // so the audible cue and the sender cooldown can be checked without a second client.
        internal static string TestMayday(PlayerControllerB caller)
        {
            if (caller == null)
            {
                return "no caller";
            }
            // X of 20 makes the marker last twenty seconds instead of the default 45.
            ShowMayday(new Skill { Kind = "mayday", Target = (int)caller.playerClientId, By = (int)caller.playerClientId, X = 20f });
            return "a Mayday from " + caller.playerUsername + " shown";
        }

        internal static float MaydayLeft(PlayerControllerB player)
        {
            // Seconds left on the player's shown Mayday, never below zero; 0 when there is none.
            return player != null && Calls.TryGetValue((int)player.playerClientId, out Call live) ? Mathf.Max(0f, live.Until - Time.time) : 0f;
        }

        /// <summary>
        /// Client-side record of one shown Mayday, keyed by the caller's slot in Calls.
        /// </summary>
        private sealed class Call
        {
            internal PlayerControllerB Caller;
            internal float Until;
            /// <summary>
            /// Set once the caller has died, after which the label reads BODY and stops changing.
            /// </summary>
            internal bool Dead;
            // Whether the caller was inside when the label was last written.
            internal bool Inside;
            /// <summary>
            /// Lets a call made from the ship stay up while the caller is in it.
            /// </summary>
            internal bool FromShip;
            /// <summary>
            /// The marker key, "mayday:" plus the caller's slot, shared by show, relabel and hide.
            /// </summary>
            internal string Key;
        }

        private static readonly Dictionary<int, Call> Calls = new Dictionary<int, Call>();

        private static void ShowMayday(Skill skill)
        {
            // skill.Target is the caller's slot.
            PlayerControllerB caller = PlayerAt(skill.Target);
            if (caller == null)
            {
                return;
            }
            // Uses the seconds sent by the host, or 45 s when none came.
            float seconds = skill.X > 0f ? skill.X : MaydaySeconds;
            Call call = new Call { Caller = caller, Until = Time.time + seconds, Inside = caller.isInsideFactory, FromShip = caller.isInHangarShipRoom, Key = "mayday:" + skill.Target };
            Calls[skill.Target] = call;
            PlayerControllerB self = Client.Local;
            // The caller gets the cooldown chip, status line, glow and loud tone, but no marker on
            // themselves.
            if (caller == self)
            {
                // Starts the full 30 s cooldown that FindMayday checks.
                _maydayReadyAt = Time.time + MaydayCooldown;
                Reticle.SetChip("mayday", "M", _maydayReadyAt, MaydayCooldown, -1, 0);
                HudLane.Status("MAYDAY SENT", Ui.Alarm, 3f);
                HudLane.Glow(Ui.Alarm, 0.12f, 0.25f);
                Sfx.Play(Cue.Warning, 0.6f);
                Specialties.MaydaySave(caller);
                return;
            }
            // Everyone else gets a marker following the caller, labelled inside or outside.
            Markers.Show(call.Key, caller.transform.position, caller.transform, Label(call), Ui.Alarm, seconds, true, Vector3.up * 1.1f, 0f, 0f, 0f, 0f);
            if (self != null && !self.isPlayerDead)
            {
                // A fainter tone than the caller's own.
                Sfx.Play(Cue.Warning, 0.5f);
            }
        }

        private static string Label(Call call)
        {
            // A dead caller's label drops the name and the inside or outside part.
            return call.Dead
                ? "MAYDAY  ·  BODY"
                : "MAYDAY  ·  " + call.Caller.playerUsername.ToUpperInvariant() + "  ·  " + (call.Inside ? "INSIDE" : "OUTSIDE");
        }

        /// <summary>
        /// Collects ended calls so they are removed only after the loop over Calls.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();

        private static void MaydayTick(StartOfRound round)
        {
            // Landing afresh always starts with the Mayday ready.
            if (round.inShipPhase)
            {
                _maydayReadyAt = 0f;
            }
            if (Calls.Count == 0)
            {
                return;
            }
            PlayerControllerB self = Client.Local;
            Gone.Clear();
            foreach (KeyValuePair<int, Call> pair in Calls)
            {
                Call call = pair.Value;
                PlayerControllerB caller = call.Caller;
                // The end rules match the host's, and in orbit every call is dropped.
                if (round.inShipPhase || caller == null || Time.time >= call.Until || (caller.isInHangarShipRoom && !caller.isPlayerDead && !call.FromShip) || (!caller.isPlayerControlled && !caller.isPlayerDead))
                {
                    Gone.Add(pair.Key);
                    continue;
                }
                // The caller's own call has no marker to update.
                if (caller == self)
                {
                    continue;
                }
                // When the caller dies, the marker moves to the body, or stays at the last
                // position if there is no body, for the time that is left.
                if (caller.isPlayerDead && !call.Dead)
                {
                    call.Dead = true;
                    Transform body = caller.deadBody != null ? caller.deadBody.transform : null;
                    Markers.Show(call.Key, caller.transform.position, body, Label(call), Ui.Alarm, call.Until - Time.time, true, body != null ? Vector3.up * 0.3f : Vector3.zero, 0f, 0f, 0f, 0f);
                }
                else if (!call.Dead && call.Inside != caller.isInsideFactory)
                {
                    call.Inside = caller.isInsideFactory;
                    Markers.Relabel(call.Key, Label(call));
                }
            }
            foreach (int slot in Gone)
            {
                // Hides the marker before the entry is removed, while its key is still at hand.
                Markers.Hide(Calls[slot].Key);
                Calls.Remove(slot);
            }
        }

        // --- Registration ---

        private static void RegisterAbilities()
        {
            // The Mayday is a held ability, 2 s to trigger; FindMayday decides whether it is
            // offered and HostMayday whether it goes through.
            Abilities.Register(new Ability { Id = "mayday", Slot = Slot.Mayday, Order = 0, Hold = 2f, NoChip = true, Find = FindMayday, Host = HostMayday });
            Abilities.OnAsk("callout", HostCallout, Who.Alive, null);
            // Danger pings name the danger_sense skill, where callouts pass null.
            Abilities.OnAsk("dangerping", HostDangerPing, Who.Alive, "danger_sense");
            Abilities.OnSkill("dangerping", ShowDangerPing);
            Abilities.OnSkill("callout", ShowCallout);
            Abilities.OnSkill("mayday", ShowMayday);
        }

        /// <summary>
        /// Marks travel as integers in Skill.X, so the order of these values has to be the same on
        /// the host and on every client.
        /// </summary>
        private enum Mark
        {
            Spot,
            Monster,
            Item,
            Player,
            Body,
            Door,
            Exit,
            Trap,
            Mimic
        }
    }
}
