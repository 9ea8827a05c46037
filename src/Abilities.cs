/*
 * Runs the player's aimed skills once a frame. Tick reads the skill and mayday keys. Look builds
 * an Aim from a view raycast and a near-miss pass, and Choose walks the sorted skill list for the
 * first skill whose Find accepts that aim. A hold that lasts long enough calls Activate, which
 * runs the skill's Fire or sends an Ask to the host: a local skill starts its wait at once, any
 * other is marked pending. On the host, HostAsk checks life state and node ownership before the
 * kind's handler runs, and approvals come back through OnSkill(Skill), which starts the user's
 * wait and runs each machine's show callback. Ready loads skills lazily, and Sort reorders the
 * shared list only after it changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrariDex
{
    /// The player's active skills. The skill key is read once a frame; held against whatever the player
    /// aims at, it runs the first skill that can act on it, and the host approves skills that are not local.
    /// Any type in this assembly may add skills of its own through a static RegisterAbilities method.
    internal static class Abilities
    {
        /// A press of the skill key shorter than this is a tap, not a hold.
        internal const float TapSeconds = 0.22f;
        /// How far the aim reaches.
        internal const float HoldRange = 42f;
        /// How long a skill sent to the host waits on its answer before it may be tried again.
        internal const float PendingWait = 3.0f;

        /// <summary>
        /// Cleared by Register, so the next Tick or Strip re-sorts _all before Choose relies on its
        /// slot order.
        /// </summary>
        static bool _sorted;
        /// <summary>
        /// True from the frame a key press is first seen until the frame it is seen released; Tick
        /// uses this edge to start holds and to detect taps.
        /// </summary>
        static bool _down;
        /// <summary>
        /// Set once a hold completes, so one press fires at most one skill; only a new press clears
        /// it.
        /// </summary>
        static bool _fired;
        /// <summary>
        /// Whether the current press began with the mayday key down; such a press stays on the
        /// held-skill path even after mayday is released, until both keys are up.
        /// </summary>
        static bool _maydayKey;
        /// <summary>
        /// Time.time when the current press began, compared against TapSeconds to tell taps from
        /// holds.
        /// </summary>
        static float _downAt;
        /// <summary>
        /// When the current hold began; reset whenever its skill, target or watched player changes,
        /// and held at the current time while the skill still waits.
        /// </summary>
        static float _holdStart;
        /// <summary>
        /// Next Time.time at which Tick refreshes the chips.
        /// </summary>
        static float _nextChips;
        /// <summary>
        /// The skill, target and watched player the running hold was last measured against; Tick
        /// compares them each frame to decide whether to restart the hold.
        /// </summary>
        static Ability _holding;
        static object _holdThing;
        static PlayerControllerB _watched;
        /// <summary>
        /// The StartOfRound instance _maxSeen belongs to; a different instance clears the table.
        /// </summary>
        static StartOfRound _maxRound;
        const float HintEvery = 0.1f;
        /// <summary>
        /// Unscaled time at which the cached _hint is next recomputed; set to zero to force an
        /// update on the following idle frame.
        /// </summary>
        static float _nextHint;
        static string _hint;
        /// <summary>
        /// Set by TestMaydayHold so the mayday key counts as held without real input.
        /// </summary>
        internal static bool TestMaydayHeld;
        /// How far off the aim a teammate or monster may be and still be picked.
        const float StickyDegrees = 10f;
        /// <summary>
        /// Upper bound on the cross product of the unit look vector and the offset, which is the
        /// target's distance from the aim line; a far target must also lie within 1.5 units of the
        /// line, not just within StickyDegrees.
        /// </summary>
        const float StickySide = 1.5f;

        /// Raised when a dead player taps the skill key.
        internal static event Action<PlayerControllerB> DeadTap;

        /// Adds a skill, replacing any with the same id.
        internal static void Register(Ability ability)
        {
            // A skill with no id or no Find could never be chosen, so it is ignored.
            if (ability == null || string.IsNullOrEmpty(ability.Id) || ability.Find == null) return;
            // Removing first makes a second registration of an id replace the old entry; Added is
            // then its insertion position, used as the last sort key.
            _all.RemoveAll(other => other.Id == ability.Id);
            ability.Added = _all.Count;
            // A skill with no node, or a node missing from the tree, gets int.MaxValue and so
            // sorts after tree skills of the same slot and order.
            var nodeIndex = ability.Node != null ? Tree.Nodes.FindIndex(node => node.Id == ability.Node) : -1;
            ability.TreeIndex = nodeIndex < 0 ? int.MaxValue : nodeIndex;
            // Skills without a group get one from their slot; slots not listed stay null.
            if (ability.Group == null)
                ability.Group = ability.Slot == Slot.Teammate || ability.Slot == Slot.Body ? "CREW"
                    : ability.Slot == Slot.Trap ? "TRAPS" : ability.Slot == Slot.Door ? "DOORS" : null;
            _all.Add(ability);
            _sorted = false;
            // A skill carrying its own host handler registers it under its id, with the same Who
            // and node rule that HostAsk will enforce.
            if (ability.Host != null) OnAsk(ability.Id, ability.Host, ability.Who, ability.Node);
        }

        /// The host's check for an ask of this kind, and who may make it.
        internal static void OnAsk(string kind, Func<PlayerRecord, PlayerControllerB, Ask, string> handler,
                                   Who who = Who.Alive, string node = null)
        {
            // A later call for the same kind overwrites the earlier handler; an empty kind or null
            // handler is ignored.
            if (!string.IsNullOrEmpty(kind) && handler != null)
                _hosts[kind] = new Hosted { Handler = handler, Who = who, Node = node };
        }

        /// What every machine shows when the host approves a skill of this kind.
        internal static void OnSkill(string kind, Action<Skill> show)
        {
            // One show callback per kind; a later call replaces the earlier one.
            if (!string.IsNullOrEmpty(kind) && show != null) _shows[kind] = show;
        }

        internal static Ability Get(string id)
        {
            // Matches either the id or the node, returning whichever matching skill sits first in
            // the list; heal and heal_near share the field_medic node, so a node lookup returns
            // one of them.
            return _all.Find(ability => ability.Id == id || ability.Node == id);
        }

        static void Ready()
        {
            // _loaded is set before anything registers, so a call back into Ready during loading
            // returns at once instead of loading twice.
            if (_loaded) return;
            _loaded = true;
            // Built-ins go first, so a RegisterAbilities method that registers the same id
            // replaces the built-in skill.
            Builtin();
            // Every other type in this assembly may register skills through a static RegisterAbilities method.
            {
                Type[] loaded;
                try
                {
                    // GetTypes throws if some types fail to load; the exception's Types array
                    // still holds the loaded ones, with nulls for the rest, hence the null check
                    // below.
                    loaded = typeof(Abilities).Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException error)
                {
                    loaded = error.Types;
                }
                foreach (var type in loaded)
                {
                    if (type == null || type == typeof(Abilities)) continue;
                    try
                    {
                        // Only a parameterless static method of that exact name counts, public or
                        // not.
                        var method = type.GetMethod("RegisterAbilities",
                                                   BindingFlags.Public | BindingFlags.NonPublic |
                                                   BindingFlags.Static,
                                                   null, Type.EmptyTypes, null);
                        if (method != null) method.Invoke(null, null);
                    }
                    catch (Exception error)
                    {
                        // Invoke wraps the method's own exception in a TargetInvocationException,
                        // so the inner message is the informative one.
                        var message = error.InnerException != null
                            ? error.InnerException.Message
                            : error.Message;
                        Plugin.Log.LogWarning("Abilities: " + type.Name + " couldn't register its skills: " +
                                              message);
                    }
                }
            }
            // Subscribed once, after loading, so host refusals can clear pending skills.
            Client.Replied += OnReply;
            Plugin.Log.LogInfo("Abilities: " + _all.Count + " X skills and " + _hosts.Count +
                               " host checks registered");
        }

        static bool _loaded;

        /// By slot, then order, then place in the tree, then the order they were registered in.
        static void Sort()
        {
            if (_sorted) return;
            _sorted = true;
            // Example: two Teammate skills with Order 10 and 0 put the Order 0 one first; equal
            // orders fall to tree position and then registration order, so no two skills ever
            // compare equal.
            _all.Sort((a, b) =>
            {
                var order = a.Slot.CompareTo(b.Slot);
                if (order == 0) order      = a.Order.CompareTo(b.Order);
                if (order == 0) order      = a.TreeIndex.CompareTo(b.TreeIndex);
                return order == 0 ? a.Added.CompareTo(b.Added) : order;
            });
        }

        /// How long this player waits before using the skill again.
        internal static float Wait(PlayerRecord record, string id)
        {
            // An unknown id yields 0 rather than an error.
            Ready();
            var mine = Get(id);
            return mine == null ? 0f : Wait(record, mine);
        }

        /// The skill's wait for this player, scaled by fate perks and other mods' cooldown factors.
        internal static float Wait(PlayerRecord record, Ability ability)
        {
            // WaitFor replaces the fixed Wait only when a record exists; e.g. Wait 20 with a perk
            // factor of 0.5 and a cooldown factor of 1 gives 10 seconds.
            return (ability.WaitFor != null && record != null ? ability.WaitFor(record) : ability.Wait) * FatePerks.WaitFactor(record, ability) * RpgApi.CooldownFactor();
        }

        /// Once a frame: refreshes the chips and reads the skill and mayday keys.
        internal static void Tick()
        {
            Ready();
            Sort();
            var me = Client.Local;
            // The chips are refreshed twice a second.
            if (Time.time >= _nextChips)
            {
                // Twice a second is enough for chip ownership and wait changes.
                _nextChips = Time.time + 0.5f;
                Chips(me);
            }
            // Keys count only while no menu is open and no chat is being typed.
            var free = me != null && !Hud.Busy && !me.isTypingChat;
            var mayDay = free && (Plugin.Keys.Mayday.IsPressed() || TestMaydayHeld);
            // Tablet.TestHeld stands in for the skill key during tests, as TestMaydayHeld does for
            // mayday.
            var use = free && (Plugin.Keys.Skill.IsPressed() || Tablet.TestHeld);
            // A living player's skill key taps or goes to the tablet; held skills below are for mayday and the dead.
            if (me != null && !me.isPlayerDead && !mayDay)
            {
                // A press that began as mayday skips this branch until released, so switching keys
                // mid-hold cannot turn it into a tap.
                if (!_down || !_maydayKey)
                {
                    if (use)
                    {
                        // The press edge: record its start, clear the fired flag and drop any hold
                        // left from before.
                        if (!_down)
                        {
                            _down = true;
                            _fired = false;
                            _downAt = Time.time;
                            _maydayKey = false;
                            Let();
                        }
                        // Clearing the throttle makes the hint recompute on the first frame after
                        // release.
                        _nextHint = 0f;
                    }
                    else
                    {
                        // Released before TapSeconds is a tap: down at 10.00 and up at 10.15 taps;
                        // up at 10.30 does not, since the tablet already saw the key as held.
                        if (_down && !Hud.Busy && Time.time - _downAt < TapSeconds) Tap(me);
                        _down = false;
                    }
                    // The tablet sees the key as held only once the press outlasts TapSeconds.
                    Tablet.Frame(me, (_down && Time.time - _downAt >= TapSeconds), free);
                    if (!_down) Hint(me, free);
                    return;
                }
            }
            // Held skills never open the tablet.
            Tablet.Frame(me, false, free);
            // Neither key is down: handle the release and show idle hints.
            if (!mayDay && !use)
            {
                // A dead player's quick press is a tap too, but not after a mayday press or once a
                // skill fired.
                if (_down && !_maydayKey && !Hud.Busy && me != null && !_fired && Time.time - _downAt < TapSeconds)
                    Tap(me);
                _down = false;
                Let();
                Hint(me, free);
                return;
            }
            _nextHint = 0f;
            // Start of a mayday or dead-player press; _maydayKey remembers which kind it is.
            if (!_down)
            {
                _down = true;
                _fired = false;
                _downAt = Time.time;
                _maydayKey = mayDay;
            }
            // After a skill fires the key must be released before another hold can begin.
            if (_fired) return;

            // Slot.Dead is passed as the last slot to consider; when nothing fits, any running
            // hold is dropped so progress cannot carry over.
            var aim = Look(me);
            if (aim != null) aim.Mayday = _maydayKey;
            Ability chosen = null;
            var chosenUse = aim != null ? Choose(aim, out chosen, Slot.Dead) : null;
            if (chosenUse == null) { Let(); return; }

            // A skill that burns health is blocked while the player has too little of it.
            if (!chosenUse.Blocked && FatePerks.TooHurt(chosen, me))
                chosenUse = new Use { Thing = chosenUse.Thing, Blocked = true, Label = "BURNOUT: NEEDS 15 HEALTH" };
            // A blocked choice shows its reason and drops the hold, so progress starts from zero
            // once the block lifts.
            if (chosenUse.Blocked) { Let(); Reticle.Legacy(chosenUse.Label); return; }

            // NoChip skills arm the reticle without a chip.
            Reticle.Arm(chosen.NoChip ? null : chosen.Id);
            // The hold starts over whenever the skill, its target or the watched player changes; a skill
            // still waiting shows the time left instead.
            var over = chosenUse.Thing ?? chosen;
            if (chosen != _holding || over != _holdThing || aim.Watched != _watched)
            {
                _holding   = chosen;
                _holdThing = over;
                _watched   = aim.Watched;
                _holdStart = Time.time;
            }
            var now = Time.time;
            // The later of the cooldown end and the host-answer deadline; PendingUntil is -1 when
            // nothing is pending.
            var readyAt = Mathf.Max(chosen.ReadyAt, chosen.PendingUntil);
            if (now < readyAt)
            {
                // Keeping the start at now means the hold only begins counting once the wait is
                // over.
                _holdStart = now;
                Reticle.Wait(over, chosenUse.Label, readyAt - now);
                return;
            }
            // Elapsed time over the skill's Hold, floored at 0.05 s so a zero Hold cannot divide
            // by zero; e.g. Hold 1.5 held for 0.75 s gives 0.5.
            var progress = (now - _holdStart) / Mathf.Max(0.05f, chosen.Hold);
            Reticle.Hold(over, chosenUse.Label, progress);
            if (progress < 1f) return;
            // Fires once progress reaches 1, then marks the press as spent and drops the hold.
            Activate(chosen, chosenUse);
            _fired = true;
            Let();
        }

        /// Drops the running hold.
        static void Let()
        {
            // Clearing these makes the next frame's comparison in Tick see a change and restart
            // _holdStart.
            _holding      = null;
            _holdThing    = null;
            _watched      = null;
            Reticle.Arm(null);
        }

        static void Hint(PlayerControllerB player, bool free)
        {
            // Hints only for a free, living player with the setting on, and never over something
            // the reticle already shows.
            if (!free || player.isPlayerDead || Settings.SkillHints == null || !Settings.SkillHints.Value ||
                Reticle.Showing)
            {
                _hint = null;
                return;
            }
            // Unscaled time keeps the throttle running when the game's time scale is changed.
            if (Time.unscaledTime >= _nextHint)
            {
                _nextHint = Time.unscaledTime + HintEvery;
                _hint = HintFor(player);
            }
            // The cached hint is redrawn every frame between recomputes.
            if (_hint != null) Reticle.Legacy(_hint);
        }

        static string HintFor(PlayerControllerB player)
        {
            var aim = Look(player);
            if (aim == null) return null;
            Ability chosen;
            // Only slots up to Slot.Button are tried here; a blocked pick gives no hint rather
            // than its reason.
            var use = Choose(aim, out chosen, Slot.Button);
            if (use != null) return use.Blocked ? null : HintText(chosen, use, player);
            // Otherwise a standing skill the player owns that offers hints.
            foreach (var other in _all)
            {
                // Standing skills need no target, so they are tried against the same aim, skipping
                // dead-only ones, unowned ones and those not flagged Hints.
                if (other.Slot != Slot.Stand || other.Who == Who.Dead) continue;
                if (other.Node != null && !Client.Owns(player, other.Node)) continue;
                if (!other.Hints) continue;
                Use held;
                try
                {
                    held = other.Find(aim);
                }
                catch
                {
                    // A throwing Find is skipped quietly here, unlike in Choose, which logs it.
                    continue;
                }
                if (held != null && !held.Blocked) return HintText(other, held, player);
            }
            return null;
        }

        static string HintText(Ability ability, Use use, PlayerControllerB player)
        {
            // No hint while the skill would be blocked for too little health.
            if (FatePerks.TooHurt(ability, player)) return null;
            var left = Mathf.Max(ability.ReadyAt, ability.PendingUntil) - Time.time;
            // Within half a second of ready it shows the key combination; otherwise the wait
            // rounded up, e.g. 3.2 s left shows READY IN 4 S.
            return left <= 0.5f
                ? Keybinds.Name(Plugin.Keys.Skill).ToUpperInvariant() + " + LMB  \u00b7  " + use.Label
                : use.Label + "  \u00b7  READY IN " + Mathf.CeilToInt(left) + " S";
        }

        static void Tap(PlayerControllerB player)
        {
            // A dead player's tap goes to each DeadTap listener in turn, so one listener throwing
            // does not stop the rest.
            if (player.isPlayerDead)
            {
                if (DeadTap == null) return;
                foreach (var listener in DeadTap.GetInvocationList())
                {
                    try
                    {
                        ((Action<PlayerControllerB>)listener)(player);
                    }
                    catch (Exception error)
                    {
                        Plugin.Log.LogWarning("Abilities: a dead player's tap failed: " + error);
                    }
                }
                return;
            }
            // A living player's tap posts their callout as a warning status.
            HudLane.Status(Comms.Callout(player), Ui.Warn);
        }

        /// The first usable skill for this aim, in sorted order up to `last`; failing that, the first
        /// blocked one of its slot, so its reason can be shown.
        internal static Use Choose(Aim aim, out Ability chosen, Slot last = Slot.Dead,
                                   Func<Use, bool> keep = null, Func<Ability, bool> allow = null)
        {
            // blockedRank only matters once blocked is set, so its starting value is never read.
            chosen = null;
            var dead = aim.Player.isPlayerDead;
            Use blocked   = null;
            Ability blockedBy = null;
            var blockedRank   = Slot.Teammate;
            foreach (var ability in _all)
            {
                // _all is sorted by slot first, so the first skill past last ends the search.
                if (ability.Slot > last) break;
                // Once something is blocked, only the rest of that slot is tried: a usable skill
                // there still wins, a later slot cannot.
                if (blocked != null && ability.Slot != blockedRank) break;
                if (ability.TabOnly) continue;
                // Alive-only skills are skipped for the dead and dead-only skills for the living.
                if (dead ? ability.Who == Who.Alive : ability.Who == Who.Dead) continue;
                // Mayday skills match only mayday aims, and every other skill only non-mayday
                // aims.
                if ((ability.Slot == Slot.Mayday) != aim.Mayday) continue;
                if (ability.Node != null && !Client.Owns(aim.Player, ability.Node)) continue;
                if (allow != null && !allow(ability)) continue;
                Use use;
                try
                {
                    // A Find that throws is logged and treated as not applying.
                    use = ability.Find(aim);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Abilities: " + ability.Id + "'s aim check failed: " + error.Message);
                    continue;
                }
                if (use == null) continue;
                if (keep != null && !keep(use)) continue;
                // The first usable skill wins at once; only the first blocked one is kept for its
                // reason.
                if (!use.Blocked) { chosen = ability; return use; }
                if (blocked == null) { blocked = use; blockedBy = ability; blockedRank = ability.Slot; }
            }
            // Both stay null when nothing matched at all.
            chosen = blockedBy;
            return blocked;
        }

        internal static string TestMaydayHold(bool held)
        {
            // Lets tests hold the mayday key; Tick reads TestMaydayHeld alongside the real key.
            TestMaydayHeld = held;
            return "Mayday key " + (held ? "held" : "let go");
        }

        /// Fires the skill. A local skill pays its wait at once; any other waits on the host's answer.
        internal static void Activate(Ability ability, Use use)
        {
            try
            {
                // Fire replaces the default Send: hack's Fire acts locally, while heal_near's
                // sends its Use as heal.
                if (ability.Fire != null) ability.Fire(ability, use);
                else Send(ability, use);
            }
            catch (Exception error)
            {
                // On failure nothing is charged: no wait, no pending mark and no reticle flash.
                Plugin.Log.LogWarning("Abilities: " + ability.Id + " failed: " + error);
                return;
            }
            Reticle.Fired();
            // A local skill starts its wait, updates its chip and applies its health cost
            // immediately.
            if (ability.Local)
            {
                ability.ReadyAt = Time.time + Wait(Client.Me, ability);
                Chip(ability, Client.Me);
                FatePerks.Burn(ability);
            }
            else
            {
                // Any other skill is blocked for up to PendingWait; an approval in OnSkill or a
                // refusal in OnReply clears it sooner.
                ability.PendingUntil = Time.time + PendingWait;
            }
            Plugin.Log.LogInfo("Abilities: used " + ability.Id + ": " + use.Label);
        }

        internal static void Send(Ability ability, Use use)
        {
            // The Ask's Kind is the skill's id, which must match a kind registered with OnAsk for
            // HostAsk to check it.
            Net.ToHost(new Ask
            {
                Kind = ability.Id, Target = use.Target, Id = use.Id, Point = use.Point, Flag = use.Flag,
                Node = use.Node, X = use.X, Y = use.Y
            });
        }

        /// A refused ask may be tried again at once.
        static void OnReply(Reply reply)
        {
            // Approvals are handled in OnSkill, so only refusals matter here.
            if (reply == null || reply.Ok) return;
            foreach (var ability in _all)
                if ((ability.Approved ?? ability.Id) == reply.Kind) ability.PendingUntil = -1f;
        }

        /// What the player aims at - through the spectator camera while dead.
        internal static Aim Look(PlayerControllerB player)
        {
            var round = StartOfRound.Instance;
            if (round == null) return null;
            Transform view;
            PlayerControllerB watched = null;
            if (player.isPlayerDead)
            {
                // A dead player aims through the spectator camera and records whom they watch,
                // which Tick compares to restart holds.
                watched = player.spectatedPlayerScript;
                view = round.spectateCamera != null ? round.spectateCamera.transform : null;
            }
            else
            {
                view = player.gameplayCamera != null ? player.gameplayCamera.transform : null;
            }
            if (view == null) return null;
            // A mask of -1 hits every layer; Sticky then fills in teammates and monsters the ray
            // missed.
            var aim = Scan(player, view, HoldRange, -1);
            aim.Watched = watched;
            Sticky(aim);
            return aim;
        }

        /// A teammate or monster close to the line of sight counts as aimed at when the ray missed.
        static void Sticky(Aim aim)
        {
            var round = StartOfRound.Instance;
            if (round == null || aim.View == null) return;
            var from  = aim.View.position;
            var look  = aim.View.forward;
            var walls = round.collidersAndRoomMaskAndDefault;
            // The teammate pass runs only for a living player whose ray found no crew, body, trap
            // or door.
            if (aim.Teammate == null && aim.Body == null && aim.Trap == null && aim.Door == null &&
                aim.BigDoor == null && !aim.Player.isPlayerDead)
            {
                // best starts at StickyDegrees and Near lowers it on each match, so the loop ends
                // with the player closest to the aim line.
                var best = StickyDegrees;
                foreach (var other in round.allPlayerScripts)
                {
                    float distance;
                    // Aimed at chest height, 1.2 units above the player's position.
                    if (other != null && other != aim.Player && other.isPlayerControlled && !other.isPlayerDead &&
                        Near(from, look, other.transform.position + Vector3.up * 1.2f, walls, ref best, out distance))
                    {
                        aim.Teammate   = other;
                        aim.TeammateAt = distance;
                    }
                }
            }
            // The monster pass runs whenever the ray missed a monster, even for a dead player.
            if (aim.Monster == null && RoundManager.Instance != null)
            {
                var best = StickyDegrees;
                foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
                {
                    float distance;
                    if (enemy != null && !enemy.isEnemyDead &&
                        Near(from, look, enemy.transform.position + Vector3.up * 0.8f, walls, ref best, out distance))
                    {
                        aim.Monster   = enemy;
                        aim.MonsterAt = distance;
                    }
                }
            }
        }

        static bool Near(Vector3 from, Vector3 look, Vector3 point, int walls, ref float best, out float distance)
        {
            var toward = point - from;
            distance = toward.magnitude;
            // Too close, under 0.3 units, or beyond HoldRange does not count.
            if (distance < 0.3f || distance > HoldRange) return false;
            var angle = Vector3.Angle(look, toward);
            // Both the angle and the side distance must fit: a target 20 units away at 5 degrees
            // is 20 × sin 5° ≈ 1.74 units off the line and fails; at 10 units it is 0.87 and
            // passes.
            if (angle >= best || Vector3.Cross(look, toward).magnitude > StickySide) return false;
            // Anything on the wall mask between eye and target rejects it.
            if (Physics.Linecast(from, point, walls, QueryTriggerInteraction.Ignore)) return false;
            // Tightening best means later candidates must be closer to the aim line to replace
            // this one.
            best = angle;
            return true;
        }

        /// The nearest living teammate within reach and in sight that passes `needs`.
        internal static PlayerControllerB NearestTeammate(PlayerControllerB player, float reach,
                                                          Func<PlayerControllerB, bool> needs)
        {
            var round = StartOfRound.Instance;
            if (round == null || player == null) return null;
            // Without a camera, eyes are taken 1.6 units above the player's position.
            var eyes = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up * 1.6f;
            PlayerControllerB nearest = null;
            // best starts at reach and shrinks to each accepted distance, so the nearest passing
            // teammate wins.
            var best = reach;
            foreach (var other in round.allPlayerScripts)
            {
                if (other == null || other == player || !other.isPlayerControlled || other.isPlayerDead) continue;
                // Distance is measured between positions, while the line of sight runs from the
                // eyes to the teammate's chest.
                var distance = Vector3.Distance(player.transform.position, other.transform.position);
                if (distance > best || !needs(other)) continue;
                if (Physics.Linecast(eyes, other.transform.position + Vector3.up * 1.2f,
                                     round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
                nearest = other;
                best    = distance;
            }
            return nearest;
        }

        /// Everything along the view ray, nearest first, up to the first solid surface.
        internal static Aim Scan(PlayerControllerB player, Transform view, float range, int mask)
        {
            var aim = new Aim
            {
                Player = player, View = view, Held = player.currentlyHeldObjectServer,
                LookingUp = view.forward.y >= 0.94f
            };
            // Triggers are included so trigger colliders can be classified too.
            var count = Physics.RaycastNonAlloc(view.position, view.forward, _hits, range, mask,
                                                QueryTriggerInteraction.Collide);
            // A full buffer may have dropped the nearest hits, so the ray is shortened until it fits.
            while (count == _hits.Length && range > 2f)
            {
                // Halving stops once range is at most 2: 42 → 21 → 10.5 → 5.25 → 2.625 → 1.3125.
                range *= 0.5f;
                count = Physics.RaycastNonAlloc(view.position, view.forward, _hits, range, mask,
                                                QueryTriggerInteraction.Collide);
            }
            // RaycastNonAlloc returns hits in no set order, so they are sorted nearest first
            // before classifying.
            Array.Sort(_hits, 0, count, _nearest);
            for (var i = 0; i < count; i++)
            {
                var hit = _hits[i];
                if (hit.collider == null) continue;
                var someone = hit.collider.GetComponentInParent<PlayerControllerB>();
                // The player's own colliders are ignored.
                if (someone == player) continue;
                var body = Classify(aim, hit.collider, hit.distance);
                // Each hit is classified before this check, so triggers, players and bodies in
                // front are filed and the ray continues; the first other solid collider becomes
                // the aim point and ends the scan.
                if (hit.collider.isTrigger || someone != null || body) continue;
                aim.Point   = hit.point;
                aim.PointAt = hit.distance;
                aim.PointOn = hit.collider;
                break;
            }
            return aim;
        }

        /// Files what was hit under the first free kind it is; true when it is a body.
        internal static bool Classify(Aim aim, Component on, float distance)
        {
            // Each kind keeps only its first entry; since Scan feeds hits nearest first, that is
            // the nearest.
            var someone = on.GetComponentInParent<PlayerControllerB>();
            if (someone != null && someone != aim.Player && someone.isPlayerControlled && !someone.isPlayerDead &&
                aim.Teammate == null)
            {
                aim.Teammate   = someone;
                aim.TeammateAt = distance;
            }
            var body = on.GetComponentInParent<DeadBodyInfo>();
            // A ragdoll held as an item still counts as its body.
            if (body == null) body = on.GetComponentInParent<RagdollGrabbableObject>()?.ragdoll;
            if (body != null && aim.Body == null)
            {
                aim.Body   = body;
                aim.BodyAt = distance;
            }
            var code = on.GetComponentInParent<TerminalAccessibleObject>();
            // A terminal-code object maps to its trap through Passives.TrapOf.
            Component trap = code != null ? Passives.TrapOf(code) : null;
            if (trap == null)
            {
                // Without a code-mapped trap, the hit may be on a turret, landmine or spike trap
                // directly, whose code object is then looked for beside it.
                trap = (Component)on.GetComponentInParent<Turret>() ??
                       (Component)on.GetComponentInParent<Landmine>() ??
                       on.GetComponentInParent<SpikeRoofTrap>();
                if (trap != null && code == null)
                    code = trap.GetComponentInChildren<TerminalAccessibleObject>() ??
                           trap.GetComponentInParent<TerminalAccessibleObject>();
            }
            // Codes on big doors are filed as BigDoor, separately from traps.
            if (code != null && code.isBigDoor && aim.BigDoor == null)
            {
                aim.BigDoor   = code;
                aim.BigDoorAt = distance;
            }
            if (trap != null && aim.Trap == null)
            {
                aim.Trap   = trap;
                // The trap is filed with its code, which can be null when none was found.
                aim.Code   = code;
                aim.TrapAt = distance;
            }
            // Either a locked door or an entrance teleport counts as a door.
            var door = (Component)on.GetComponentInParent<DoorLock>() ?? on.GetComponentInParent<EntranceTeleport>();
            if (door != null && aim.Door == null)
            {
                aim.Door   = door;
                aim.DoorAt = distance;
            }
            var trigger = on.GetComponentInParent<InteractTrigger>();
            if (trigger != null && aim.Trigger == null)
            {
                aim.Trigger   = trigger;
                aim.TriggerAt = distance;
            }
            var collision = on.GetComponent<EnemyAICollisionDetect>();
            // An enemy's collision detector points to its main script; other colliders look for an
            // EnemyAI in their parents.
            var monster   = collision != null ? collision.mainScript : on.GetComponentInParent<EnemyAI>();
            if (monster != null && !monster.isEnemyDead && aim.Monster == null)
            {
                aim.Monster   = monster;
                aim.MonsterAt = distance;
            }
            var item = on.GetComponentInParent<GrabbableObject>();
            // An item counts only when it is not a body and not being held.
            if (item != null && body == null && !item.isHeld && aim.Item == null)
            {
                aim.Item   = item;
                aim.ItemAt = distance;
            }
            return body != null;
        }

        /// A player's maximum health: the local player's own, otherwise the highest seen this round.
        internal static int KnownMax(PlayerControllerB player)
        {
            if (player == null) return Health.Base;
            // The local player's maximum is known exactly; others are estimated below.
            if (player == Client.Local) return Health.Max(player);
            // A new round instance starts the table over.
            if (_maxRound != StartOfRound.Instance)
            {
                _maxRound = StartOfRound.Instance;
                _maxSeen.Clear();
            }
            // Keyed by Steam id, or by client id when the Steam id is 0.
            var key = player.playerSteamId != 0 ? player.playerSteamId : player.playerClientId;
            int max;
            _maxSeen.TryGetValue(key, out max);
            // The remembered value only rises and never drops below Health.Base: a teammate seen
            // at 130 and later at 90 still gives 130.
            max = Mathf.Max(Health.Base, max, player.health);
            _maxSeen[key] = max;
            return max;
        }

        /// The owned skills that show a chip, in sorted order.
        internal static List<Ability> Strip(PlayerControllerB player)
        {
            Ready();
            Sort();
            var strip = new List<Ability>();
            if (player == null) return strip;
            foreach (var ability in _all)
            {
                // Chips are for owned tree skills usable while alive, excluding mayday skills and
                // NoChip ones.
                if (!ability.NoChip && ability.Node != null && ability.Who != Who.Dead &&
                    ability.Slot != Slot.Mayday && Client.Owns(player, ability.Node))
                    strip.Add(ability);
            }
            return strip;
        }

        internal static string ShortName(Ability ability)
        {
            if (ability == null) return "";
            // A chip name from the reticle wins, then the tree node's label, then the id,
            // upper-cased.
            var name = Reticle.ChipName(ability.Id);
            if (name != null) return name;
            var node = Tree.Get(ability.Node);
            return (node != null && node.Label != null ? node.Label : ability.Id).ToUpperInvariant();
        }

        /// How far a player's aim reaches: the same HoldRange the skill key's own scan uses, so the
        /// tablet finds nothing the key couldn't act on.
        internal static float LookRange(PlayerControllerB player)
        {
            return HoldRange;
        }

        /// What to do with the mouse to use the skill: a click for one with no real hold, otherwise
        /// the hold and its length, e.g. "HOLD LMB 1.5 s".
        internal static string Click(Ability ability)
        {
            if (ability == null) return "";
            // Hold 1 gives HOLD LMB 1 s; a Hold of 0.2, within TapSeconds, gives CLICK LMB.
            return ability.Hold <= TapSeconds ? "CLICK LMB" : "HOLD LMB " + ability.Hold.ToString("0.#") + " s";
        }

        static void Chips(PlayerControllerB player)
        {
            var me = Client.Me;
            foreach (var ability in _all)
            {
                if (ability.NoChip) continue;
                // A chip shows when its node is owned, and for a dead-only skill only while the
                // player is dead; otherwise it is removed.
                var shown = player != null && me != null && !(ability.Who == Who.Dead && !player.isPlayerDead) &&
                            ability.Node != null && Client.Owns(player, ability.Node);
                if (shown) Chip(ability, me);
                else Reticle.RemoveChip(ability.Id);
            }
        }

        static void Chip(Ability ability, PlayerRecord me)
        {
            if (ability.NoChip || me == null) return;
            // -1 charges left and 0 max mean the skill does not count charges.
            var left = ability.Charges > 0 && ability.ChargesLeft != null ? ability.ChargesLeft(me) : -1;
            var max  = ability.Charges <= 0 ? 0 : ability.ChargesMax != null ? ability.ChargesMax(me) : ability.Charges;
            // The chip gets the skill's ready time and full wait, from which the reticle can show
            // time left.
            Reticle.SetChip(ability.Id, ability.Letter, ability.ReadyAt, Wait(me, ability), left, max);
        }

        /// A skill the host approved: the one who used it starts its wait, and every machine shows it.
        internal static bool OnSkill(Skill skill)
        {
            // A null skill counts as handled.
            if (skill == null) return true;
            Ready();
            var me = Client.Local;
            // Only the user's own machine starts the wait.
            if (me != null && skill.By == (int)me.playerClientId)
            {
                var record = Client.Me;
                var burnt  = false;
                foreach (var ability in _all)
                {
                    // Every skill answering as this kind starts its wait, e.g. heal and heal_near,
                    // but the health cost is paid once.
                    if ((ability.Approved ?? ability.Id) != skill.Kind) continue;
                    ability.PendingUntil = -1f;
                    ability.ReadyAt = Time.time + Wait(record, ability);
                    Chip(ability, record);
                    if (!burnt) FatePerks.Burn(ability);
                    burnt = true;
                }
            }
            Action<Skill> show;
            // An unknown kind returns false; a show that throws is logged and still counts as
            // handled.
            if (!_shows.TryGetValue(skill.Kind ?? "", out show)) return false;
            try
            {
                show(skill);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Abilities: showing " + skill.Kind + " failed: " + error);
            }
            return true;
        }

        /// The player behind a client id - a living one first, then a dead one.
        internal static PlayerControllerB Sender(ulong sender)
        {
            var round = StartOfRound.Instance;
            if (round == null) return null;
            // A controlled player with the id is preferred; a dead player is matched only when no
            // controlled one has it.
            foreach (var player in round.allPlayerScripts)
                if (player != null && player.isPlayerControlled && player.actualClientId == sender) return player;
            foreach (var player in round.allPlayerScripts)
                if (player != null && player.isPlayerDead && player.actualClientId == sender) return player;
            return null;
        }

        /// <summary>
        /// The shared skill list, kept in Sort's order; Choose, Strip and Chips all walk it.
        /// </summary>
        readonly static List<Ability> _all = new List<Ability>();
        /// <summary>
        /// Host checks by ask kind, and show callbacks by skill kind.
        /// </summary>
        readonly static Dictionary<string, Hosted> _hosts = new Dictionary<string, Hosted>();
        readonly static Dictionary<string, Action<Skill>> _shows = new Dictionary<string, Action<Skill>>();

        /// <summary>
        /// One kind's host rule: its handler plus who may ask and which node they must own.
        /// </summary>
        sealed class Hosted
        {
            internal Func<PlayerRecord, PlayerControllerB, Ask, string> Handler;
            internal Who Who;
            internal string Node;
        }

        /// <summary>
        /// One buffer shared by every Scan and overwritten each call; up to 128 hits before Scan
        /// shortens the ray.
        /// </summary>
        readonly static RaycastHit[] _hits = new RaycastHit[128];
        readonly static IComparer<RaycastHit> _nearest = Comparer<RaycastHit>.Create(
            (a, b) => a.distance.CompareTo(b.distance));
        /// <summary>
        /// Highest health seen for each player this round, read by KnownMax.
        /// </summary>
        readonly static Dictionary<ulong, int> _maxSeen = new Dictionary<ulong, int>();
        /// <summary>
        /// A fixed object used as taunt's Thing, so Tick sees the same hold target every frame and
        /// the hold keeps progressing.
        /// </summary>
        readonly static object TauntTarget = new object();

        /// The host's check of an ask: null when there is nothing to check, otherwise the check's answer.
        /// <param name="record">The host's record of the sender.</param>
        /// <param name="ask">The request as it arrived.</param>
        internal static string HostAsk(PlayerRecord record, ulong sender, Ask ask)
        {
            Ready();
            Hosted hosted;
            // An unknown or empty kind returns null, so the ask goes unchecked.
            if (ask == null || string.IsNullOrEmpty(ask.Kind) || !_hosts.TryGetValue(ask.Kind, out hosted))
            {
                Plugin.Log.LogInfo("Abilities: no host check for the ask '" + (ask != null ? ask.Kind : null) +
                                   "', so it was ignored");
                return null;
            }
            var someone = Sender(sender);
            // Checks run in order: the sender is in the game, is alive or dead as required, and
            // owns the node, before the kind's handler runs.
            if (someone == null) return "NOT IN THE GAME";
            if (hosted.Who == Who.Alive && (someone.isPlayerDead || !someone.isPlayerControlled))
                return "NOT WHILE DEAD";
            if (hosted.Who == Who.Dead && !someone.isPlayerDead) return "ONLY WHILE DEAD";
            // A missing node is named by its tree label, else the perk's name, else the raw node
            // id.
            if (hosted.Node != null && !record.Has(hosted.Node))
            {
                var node  = Tree.Get(hosted.Node);
                var label = node != null ? node.Label : null;
                if (label == null)
                {
                    var perk = Perks.Get(hosted.Node);
                    label = perk != null && perk.Name != null ? perk.Name : hosted.Node;
                }
                return "NEEDS " + label.ToUpperInvariant();
            }
            try
            {
                return hosted.Handler(record, someone, ask);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Abilities: the host's check of " + record.Name + "'s " + ask.Kind +
                                      " failed: " + error);
                // A handler that throws answers FAILED.
                return "FAILED";
            }
        }

        /// Tells everyone of a skill the host approved.
        internal static void Approve(PlayerRecord record, Skill skill)
        {
            // Broadcasts to every machine, where OnSkill(Skill) starts the user's wait and shows
            // it.
            Net.SkillToAll(skill);
        }

        static void Builtin()
        {
            // Heal needs an aimed teammate within SkillRange whose health is below their known
            // maximum.
            Register(new Ability
            {
                Id = "heal", Node = "field_medic", Letter = "M", Slot = Slot.Teammate, Order = 10, Hold = 1f,
                Wait = 20f,
                Find = aim =>
                {
                    var mate = aim.Teammate;
                    if (mate == null || aim.TeammateAt > Passives.SkillRange) return null;
                    if (mate.health >= KnownMax(mate)) return null;
                    return new Use
                    {
                        Thing = mate, Target = (int)mate.playerClientId,
                        Label = "HEALING " + mate.playerUsername.ToUpperInvariant()
                    };
                }
            });
            // A standing twin of heal with the nearest hurt teammate in sight; it sends as heal
            // and shares its approval, so both start their waits together.
            Register(new Ability
            {
                Id = "heal_near", Node = "field_medic", Letter = "M", Slot = Slot.Stand, Order = -6, Hold = 1f,
                Wait = 20f, NoChip = true, Hints = true, Approved = "heal",
                Find = aim =>
                {
                    var mate = NearestTeammate(aim.Player, Passives.SkillRange, other => other.health < KnownMax(other));
                    if (mate == null) return null;
                    return new Use
                    {
                        Thing = mate, Target = (int)mate.playerClientId,
                        Label = "HEALING " + mate.playerUsername.ToUpperInvariant()
                    };
                },
                Fire = (ability, use) => Send(Get("heal"), use)
            });
            // Revive needs a dead player's body within reach, inside the ship unless the user may
            // revive anywhere, and a revive left this quota.
            Register(new Ability
            {
                Id = "revive", Node = "revive", Letter = "R", Slot = Slot.Body, Order = 0, Hold = 1.5f, Wait = 3f,
                Find = aim =>
                {
                    var body = aim.Body;
                    if (body == null || aim.BodyAt > Passives.SkillRange || body.playerScript == null || !body.playerScript.isPlayerDead)
                        return null;
                    var me = Client.Me;
                    if (!body.isInShip && (me == null || !Passives.RevivesAnywhere(me)))
                        return new Use { Thing = body, Blocked = true, Label = "REVIVE: BRING THE BODY INTO THE SHIP FIRST" };
                    var uses = me != null ? CrewSkills.UsesOf(me, "revive", false) : null;
                    if (uses != null && uses.RevivesUsed >= Passives.RevivesAllowed(uses))
                        return new Use { Thing = body, Blocked = true, Label = "REVIVE: USED UP THIS QUOTA" };
                    return new Use
                    {
                        Thing = body, Target = body.playerObjectId,
                        Label = "REVIVING " + body.playerScript.playerUsername.ToUpperInvariant()
                    };
                }
            });
            // Hack is local: it switches off a trap that is on and within rig reach, and its wait
            // starts at once.
            Register(new Ability
            {
                Id = "hack", Node = "field_hacker", Letter = "H", Slot = Slot.Trap, Order = 0, Hold = 1.5f,
                Wait = 15f, Local = true,
                Find = aim =>
                {
                    if (aim.Code == null || aim.Trap == null || aim.TrapAt > FieldSkills.RigReach(aim.Player))
                        return null;
                    var name = Passives.TrapName(aim.Code);
                    if (name == null) return null;
                    if (!Passives.TrapIsOn(aim.Trap))
                        return new Use { Thing = aim.Code, Blocked = true, Label = "THE " + name + " IS OFF" };
                    return new Use { Thing = aim.Code, Label = "SWITCHING OFF THE " + name };
                },
                Fire = (ability, use) => Passives.HackTrap((TerminalAccessibleObject)use.Thing, Client.Local)
            });
            // Taunt needs no target; its wait comes from the user's taunt level.
            Register(new Ability
            {
                Id = "taunt", Node = "taunt", Letter = "T", Slot = Slot.Stand, Order = 10, Hold = 1f,
                WaitFor = record => Specialties.TauntCooldown(record.LevelOf("taunt")),
                Find = aim => new Use
                {
                    Thing = TauntTarget, Target = (int)aim.Player.playerClientId,
                    Label = "TAUNTING THE MONSTERS NEAR YOU"
                }
            });
            // The three host-approved built-ins share one handler; hack needs none because it is
            // local.
            foreach (var kind in new[] { "heal", "revive", "taunt" })
                OnAsk(kind, (record, by, ask) => Passives.HostSkill(record, by.actualClientId, ask));
        }

        /// Uses a skill on a given target without aiming, for testing.
        internal static string TestUse(string kind, object target)
        {
            Ready();
            Sort();
            var me = Client.Local;
            if (me == null) return "no player";
            // callout is not a skill and goes to its own test.
            if (kind == "callout") return Comms.TestCallout(target);
            var ability = Get(kind);
            if (ability == null) return "no skill '" + kind + "'";
            var aim = AimAt(me, target);
            // The aim is shaped for the skill's slot, so mayday and look-up skills can pass their
            // Find.
            aim.Mayday    = ability.Slot == Slot.Mayday;
            aim.LookingUp = ability.Slot == Slot.ItemUp;
            Use use;
            try
            {
                use = ability.Find(aim);
            }
            catch (Exception error)
            {
                return ability.Id + ": the aim check threw " + error.Message;
            }
            if (use == null) return ability.Id + ": nothing to use it on";
            if (use.Blocked) return ability.Id + ": blocked: " + use.Label;
            Activate(ability, use);
            // Notes when the skill's node is not owned, since the host is then expected to refuse
            // it.
            return ability.Id + ": sent '" + use.Label + "'" +
                   (Client.Owns(me, ability.Node ?? "") || ability.Node == null
                       ? ""
                       : " (not owned: the host should refuse it)");
        }

        /// An aim at a given component or point, as if the player looked at it.
        internal static Aim AimAt(PlayerControllerB player, object target)
        {
            // Without a camera the player's own transform stands in for the view.
            var view = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            var aim = new Aim
            {
                Player = player, View = view, Held = player.currentlyHeldObjectServer,
                LookingUp = view.forward.y >= 0.94f,
                Watched = player.isPlayerDead ? player.spectatedPlayerScript : null
            };
            // A component is classified as if the ray had hit it; a bare point only sets the aim
            // point.
            if (target is Component thing)
            {
                var distance = Vector3.Distance(view.position, thing.transform.position);
                Classify(aim, thing, distance);
                aim.Point   = thing.transform.position;
                aim.PointAt = distance;
            }
            else if (target is Vector3 point)
            {
                aim.Point   = point;
                aim.PointAt = Vector3.Distance(view.position, point);
            }
            return aim;
        }
    }
}
