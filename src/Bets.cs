/*
 * Runs a side game for dead spectators: the host keeps every bet in Today, and each client keeps
 * the host's last broadcast plus its own picks. A tap in Tap sends an Ask to the host, where
 * HostBet validates and stores it. HostTick locks bets after a quiet period and periodically sends
 * the pool string to the dead players, and OnPool parses it back into Pool and Mine on each
 * client. LiftOff scores every bet against the made-it-back set and sends XP toasts, then DayEnded
 * writes the report lines and empties Today. Tick draws the client strip every frame, but redraws
 * text only when a packed state key changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DradeBex;
using GameNetcodeStuff;
using System.Reflection;

namespace BrariDex
{
    /// <summary>
    /// Bets: while dead and watching a living player, bet whether they make it back to the ship.
    /// Your bets show in a strip over the spectate screen, with how the whole pool is leaning.
    /// Up to three bets a day, one per player. A bet locks after five quiet seconds (retargeting
    /// resets it). At lift-off: right -> +5 XP (+10 on the last one standing), wrong -> nothing.
    /// A player doubted by two or more who makes it back anyway gets +10.
    /// </summary>
    internal static class Bets
    {
        /// <summary>
        /// Compared against Time.time - Changed in HostTick. Each accepted change in HostBet
        /// restarts this window, so a bet changed at t=12 locks no earlier than t=17.
        /// </summary>
        private const float LockAfter = 5f;    // quiet seconds before lock-in
        /// <summary>
        /// Measured from LockedAt to the lift-off time in LiftOff. A bet locked at t=100 with
        /// lift-off at t=115 gives 15 &lt; 20, so it is void.
        /// </summary>
        private const float VoidBefore = 20f;  // bets locked inside this many of lift-off do not count
        private const int MaxBets = 3;         // one player at a time, up to three
        /// <summary>
        /// BetXp is also quoted in the strip's help text and in the test toast, so changing it
        /// changes what players are told.
        /// </summary>
        private const int BetXp = 5, StandBetXp = 10, ProvedXp = 10;

        /// <summary>One entry of the pool the host sends out: who bet, on whom, which way,
        /// and whether it is locked.</summary>
        private struct Call { internal int By, Target; internal bool Back, Locked; }

        /// <summary>
        /// Host-side record of one bet. ById is the PlayerRecord id used for limits and rewards, By
        /// is the bettor's client id as written into the pool, and Target is the slot handed to
        /// PlayerAt.
        /// </summary>
        private sealed class Bet
        {
            internal string ById;
            /// <summary>
            /// Xp stays 0 unless LiftOff pays out a win. DayEnded reports it as the event value.
            /// </summary>
            internal int By, Target, Xp;
            /// <summary>
            /// Valid only has meaning once Locked is set. HostTick fixes it at lock time, and
            /// LiftOff treats an invalid bet as void.
            /// </summary>
            internal bool Back, Locked, Valid;
            /// <summary>For the five quiet seconds.</summary>
            internal float Changed, LockedAt;
            /// <summary>won, lost, or void - empty until lift-off decides.</summary>
            internal string Result = "";
        }
        /// <summary>
        /// Filled only by HostBet and emptied by NewRound and DayEnded. It holds at most MaxBets
        /// entries per bettor and one per bettor-target pair.
        /// </summary>
        private static readonly List<Bet> Today = new List<Bet>();
        /// <summary>The pool as last sent by the host.</summary>
        private static readonly List<Call> Pool = new List<Call>();
        /// <summary>
        /// _poolDirty asks HostTick to resend the pool. _resolved is set by LiftOff so the day is
        /// scored once and HostBet refuses afterwards.
        /// </summary>
        private static bool _poolDirty, _resolved;
        /// <summary>
        /// Earliest Time.time for the next pool broadcast, which keeps sends at least half a second
        /// apart.
        /// </summary>
        private static float _nextPool;

        /// <summary>Who's back, snapshotted at lift-off - the ship moves, so this can't be asked
        /// later. The day's report reads it.</summary>
        private static readonly HashSet<int> Made = new HashSet<int>();
        /// <summary>
        /// Dead count seen at the last HostTick. A change marks the pool dirty so that newly dead
        /// players receive a copy.
        /// </summary>
        private static int _deadSeen;

        /// <summary>
        /// _testUntil is the unscaled time the preview strip runs until. _refusedUntil is when the
        /// refusal note gives way to the pool count again.
        /// </summary>
        private static float _testUntil, _refusedUntil;
        private static string _refused;

        /// <summary>Clears the day's bets.</summary>
        internal static void NewRound()
        {
            // Only bet data and the client copies are reset here. Timers and the UI are left as
            // they are.
            Today.Clear();
            Made.Clear();
            _poolDirty = _resolved = false;
            _deadSeen = 0;
            Mine.Clear();
            Pool.Clear();
        }

        private static PlayerControllerB PlayerAt(int slot)
        {
            var round = StartOfRound.Instance;
            // Returns null for any slot outside allPlayerScripts or before StartOfRound exists, so
            // callers need only a null check.
            return round != null && slot >= 0 && slot < round.allPlayerScripts.Length ? round.allPlayerScripts[slot] : null;
        }

        private static bool Alive(PlayerControllerB p)
        {
            // A slot that no one controls counts as not alive, as does a dead player.
            return p != null && p.isPlayerControlled && !p.isPlayerDead;
        }

        // My picks, by target.
        private static readonly Dictionary<int, int> Mine = new Dictionary<int, int>(); // target -> 1 back / 2 doesn't

        private static void RegisterAbilities()
        {
            // Bets arrive as Asks from dead players and the pool comes back as a Skill. The
            // dead-tap key feeds Tap, and host replies feed OnReply.
            Abilities.OnAsk("bet", HostBet, Who.Dead, null);
            Abilities.OnSkill("betpool", OnPool);
            Abilities.DeadTap += Tap;
            Client.Replied += OnReply;
        }

        /// <summary>Host: validate and store a bet, or take it off.</summary>
        private static string HostBet(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            var round = StartOfRound.Instance;
            // Bets are refused in orbit, before landing, and once LiftOff has scored the day.
            if (round == null || round.inShipPhase || !round.shipHasLanded || _resolved) return "NOT NOW";
            if (round.shipIsLeaving) return "SHIP LEAVING";
            var target = PlayerAt(ask.Target);
            // Refuses self-bets and bets on dead players, including a target who died between the
            // tap and its arrival.
            if (!Alive(target) || target == by) return "NO TARGET";
            // Matched by record id rather than client id, so the one-bet-per-target rule follows
            // the PlayerRecord.
            var existing = Today.Find(other => other.ById == record.Id && other.Target == ask.Target);
            // A locked bet can't be changed or taken off.
            if (existing != null && existing.Locked) return "LOCKED";
            // This is checked before the in-ship test, so a bet can still be taken off after its
            // target has entered the ship. Cancelling a bet that doesn't exist still returns
            // success.
            if (ask.Node == "cancel") // the bet taken off
            {
                if (existing != null) Today.Remove(existing);
                _poolDirty = true;
                return null;
            }
            // A new or changed bet needs its target to be outside the ship.
            if (target.isInHangarShipRoom) return "IN THE SHIP";
            if (existing == null)
            {
                // The limit only applies to a new target. Changing the direction of an existing
                // bet never hits it.
                if (Today.Count(other => other.ById == record.Id) >= MaxBets) return "3 BETS A DAY";
                existing = new Bet { ById = record.Id, Target = ask.Target };
                Today.Add(existing);
            }
            // By is refreshed on every change, and Changed restarts the lock countdown, so
            // flipping direction delays the lock.
            existing.By = (int)by.playerClientId;
            existing.Back = ask.Flag;
            existing.Changed = Time.time;
            _poolDirty = true;
            return null;
        }

        /// <summary>Host, every tick: lock bets that have gone quiet, push the pool to the dead.</summary>
        internal static void HostTick(StartOfRound round)
        {
            // No locking and no broadcasts happen in orbit.
            if (round.inShipPhase) return;
            foreach (var bet in Today)
            {
                // Skips bets that are already locked or were changed less than LockAfter seconds
                // ago.
                if (bet.Locked || Time.time - bet.Changed < LockAfter) continue;
                bet.Locked = true;
                bet.LockedAt = Time.time;
                var target = PlayerAt(bet.Target);
                // Validity is judged once, at the moment of locking. Later movement by the target
                // doesn't change it.
                bet.Valid = Alive(target) && Awards.Far(target); // too close to the ship is a free bet
                _poolDirty = true;
                Plugin.Log.LogInfo($"Bets: {Host.Find(bet.ById)?.Name} bet {target?.playerUsername} {(bet.Back ? "makes it back" : "doesn't")}, locked{(bet.Valid ? "" : ", void: too close to the ship")}");
            }
            int dead = 0;
            foreach (var player in round.allPlayerScripts) if (player != null && player.isPlayerDead) dead++;
            // Only marks the pool dirty when there are bets to show.
            if (dead != _deadSeen) { _deadSeen = dead; if (Today.Count > 0) _poolDirty = true; }
            // Broadcasts only when something changed, and at most once every 0.5 s.
            if (!_poolDirty || Time.time < _nextPool) return;
            _poolDirty = false;
            _nextPool = Time.time + 0.5f;
            // Recipients are all dead players, addressed by actualClientId.
            var watchers = round.allPlayerScripts
                .Where(player => player != null && player.isPlayerDead)
                .Select(player => player.actualClientId).ToList();
            if (watchers.Count == 0) return;
            // Each bet becomes By,Target,Back,Locked with 1/0 flags, and the bets are joined by
            // semicolons, for example 0,2,1,1;3,2,0,0. OnPool parses the fields in the same order.
            var poolText = string.Join(";", Today.Select(bet => $"{bet.By},{bet.Target},{(bet.Back ? 1 : 0)},{(bet.Locked ? 1 : 0)}"));
            Net.SkillTo(watchers, new Skill { Kind = "betpool", Text = poolText });
        }

        /// <summary>Host, lift-off: resolve every bet right now - right, wrong, or void - and
        /// reward the winners. Void is a bet that never locked, was locked too close to the ship,
        /// was locked inside 20 s of lift-off, or a "doesn't make it back" bet when
        /// Awards.VotedOut is set. Void bets never count toward proving anyone wrong.</summary>
        internal static void LiftOff(HashSet<int> madeItBack)
        {
            // Guards against a second lift-off call, which would pay out twice.
            if (_resolved) return;
            _resolved = true;
            Made.Clear();
            // Elements are copied, so later changes to the caller's set don't reach the report.
            Made.UnionWith(madeItBack);
            float now = Time.time;
            foreach (var bet in Today)
            {
                var record = Host.Find(bet.ById);
                // Any one of the four void conditions is enough. A live bet wins when Made
                // membership matches Back: betting back on a player in Made wins, and betting
                // doesn't on the same player loses.
                bool voided = !bet.Locked || !bet.Valid || now - bet.LockedAt < VoidBefore
                    || (!bet.Back && Awards.VotedOut);
                bet.Result = voided ? "void" : Made.Contains(bet.Target) == bet.Back ? "won" : "lost";
                // A bet whose bettor has no record is still resolved for the report, but it is
                // neither paid nor announced.
                if (record == null) continue;
                if (bet.Result == "won")
                {
                    // A win on a player that Awards.WasStanding reports pays StandBetXp instead of
                    // BetXp.
                    bool last = Awards.WasStanding(PlayerAt(bet.Target));
                    // Xp stores what Host.Bonus returns, which is what the toast and the report
                    // then show.
                    bet.Xp = Host.Bonus(record, last ? "Bet won (Last Stand)" : "Bet won", last ? StandBetXp : BetXp, true);
                    Send(record, "betwon", bet.Xp);
                }
                else if (bet.Result == "lost") Send(record, "betlost", 0);
                Plugin.Log.LogInfo($"Bets: {record.Name}'s bet on {PlayerAt(bet.Target)?.playerUsername}: {bet.Result}{(bet.Xp > 0 ? $" +{bet.Xp}" : "")}");
            }
            // Doubters (not void): a player doubted by two or more who makes it back gets +10.
            foreach (var group in Today.Where(bet => bet.Result != "void" && !bet.Back).GroupBy(bet => bet.Target))
            {
                if (!Made.Contains(group.Key)) continue;
                if (group.Select(bet => bet.ById).Distinct().Count() < 2) continue; // a single doubter is not enough
                var target = PlayerAt(group.Key);
                // The bonus goes to the target's own record, looked up from the player object.
                var record = target != null ? Host.Find(Host.IdOf(target)) : null;
                if (record == null) continue;
                int gained = Host.Bonus(record, "Proved them wrong", ProvedXp, true);
                Send(record, "proved", gained);
                Plugin.Log.LogInfo($"Bets: {record.Name} proved {group.Count()} doubters wrong (+{gained})");
            }
        }

        /// <summary>One result for the player's toast, with the XP.</summary>
        private static void Send(PlayerRecord record, string kind, int xp)
        {
            // Every result toast travels as a clutch skill to a single client, with the outcome in
            // Text and the XP in X.
            Net.SkillTo(new[] { record.ClientId }, new Skill { Kind = "clutch", Text = kind, X = xp });
        }

        /// <summary>Host, before the report goes out: one line per target on who bet which way,
        /// then one event per resolved bet.</summary>
        internal static void DayEnded(DayReport report)
        {
            // Writes one pool line per target that has at least one non-void bet. Bettors whose
            // record is gone are left out of the names.
            foreach (var group in Today.GroupBy(bet => bet.Target))
            {
                var player = PlayerAt(group.Key);
                var id = player != null ? Host.IdOf(player) : null;
                if (id == null) continue;
                var bets = group.Where(bet => bet.Result != "void").ToList();
                if (bets.Count == 0) continue;
                var who = player.playerUsername;
                var against = bets.Where(bet => !bet.Back).Select(bet => Host.Find(bet.ById)?.Name).Where(n => n != null).ToList();
                var making = bets.Where(bet => bet.Back).Select(bet => Host.Find(bet.ById)?.Name).Where(n => n != null).ToList();
                // For a target who made it back, with doubters A and B and one backer C, the text
                // becomes "<name> made it back. A and B bet they wouldn't. C bet they would."
                var text = Made.Contains(group.Key) ? $"{who} made it back." : $"{who} didn't make it back.";
                if (against.Count > 0) text += $" {Names(against)} bet they wouldn't.";
                if (making.Count > 0) text += $" {Names(making)} bet they would.";
                report.Events.Add(new DayEvent { Id = id, Kind = "betpool", Text = text });
            }
            // Only bets that LiftOff resolved, void ones included, have a non-empty Result and get
            // an event, so a day without a lift-off reports none.
            foreach (var bet in Today)
                if (bet.Result != "") report.Events.Add(new DayEvent { Id = bet.ById, Kind = "bet", Text = bet.Result.ToUpperInvariant(), Value = bet.Xp });
            // Cleared here so the next day's limits start from zero even without a NewRound call.
            Today.Clear();
        }

        private static string Names(List<string> names)
        {
            // Joins with commas and a final "and", so [A, B, C] gives "A, B and C". An empty list
            // would index out of range, and both callers only pass non-empty lists.
            return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        static void OnPool(Skill skill)
        {
            // The pool is replaced wholesale on each broadcast, never merged.
            Pool.Clear();
            foreach (var line in (skill.Text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(',');
                // Skips entries with fewer than four fields or non-numeric ids. Any flag other
                // than "1" reads as false.
                if (parts.Length < 4 || !int.TryParse(parts[0], out int by) || !int.TryParse(parts[1], out int target)) continue;
                Pool.Add(new Call { By = by, Target = target, Back = parts[2] == "1", Locked = parts[3] == "1" });
            }
            var local = Client.Local;
            if (local == null) return;
            int me = (int)local.playerClientId;
            Mine.Clear();
            // Mine is rebuilt from the host's view, which overwrites any local pick the host
            // hasn't echoed yet.
            foreach (var call in Pool) if (call.By == me) Mine[call.Target] = call.Back ? 1 : 2;
        }

        /// <summary>
        /// True only when the host's last pool holds a locked bet by this client on the target.
        /// Before any pool arrives, it is false.
        /// </summary>
        static bool LockedMine(int target)
        {
            var local = Client.Local;
            if (local == null) return false;
            foreach (var call in Pool)
                if (call.By == (int)local.playerClientId && call.Target == target) return call.Locked;
            return false;
        }

        /// <summary>Only on a living player outside the ship, while the ship is down and not leaving.</summary>
        static bool CanBetOn(PlayerControllerB watched, StartOfRound round)
        {
            // A client-side subset of HostBet's checks that decides whether the strip is offered.
            // The host's own checks still decide whether a bet is accepted.
            return round != null && !round.inShipPhase && !round.shipIsLeaving && Alive(watched) && !watched.isInHangarShipRoom;
        }

        /// <summary>
        /// Getters from the SpectateEnemies API, found by reflection on first use. They stay null
        /// when the API isn't present.
        /// </summary>
        static Func<bool> _spectateLoaded, _spectating;
        /// <summary>
        /// Set after the first lookup so the assembly scan runs only once.
        /// </summary>
        static bool _looked;

        static void Tap(PlayerControllerB player)
        {
            var round = StartOfRound.Instance;
            // Not while SpectateEnemies is watching an enemy
            if (!CanBetOn(player.spectatedPlayerScript, round) || SpectatingEnemies()) return;
            // This client id is the value HostBet passes to PlayerAt.
            int target = (int)player.spectatedPlayerScript.playerClientId;
            if (LockedMine(target)) { Refused("LOCKED"); return; } // locked: nothing to send
            Mine.TryGetValue(target, out int mine);
            // The limit only blocks a new target. Cycling an existing pick is always allowed
            // locally.
            if (mine == 0 && Mine.Count >= MaxBets) { Refused("3 BETS A DAY"); return; }
            mine = (mine + 1) % 3; // none > back > doesn't > none; a third press on the same one takes the bet off
            if (mine == 0) Mine.Remove(target); else Mine[target] = mine;
            Sfx.Play(Cue.Press, 0.5f);
            // Mine is updated before the host answers. OnReply rolls it back from Pool on a
            // refusal; otherwise the next pool confirms it.
            Net.ToHost(new Ask { Kind = "bet", Target = target, Flag = mine == 1, Node = mine == 0 ? "cancel" : null });
            // Forces Tick to redraw the strip with the new pick.
            _shownKey = -1;
        }

        static void OnReply(Reply reply)
        {
            // Only failed bet replies matter here. Successes are confirmed by the next pool.
            if (reply == null || reply.Kind != "bet" || reply.Ok) return;
            Refused(reply.Reason);
            // The host's pool is the truth: restore our picks from it.
            Mine.Clear();
            var local = Client.Local;
            if (local != null) foreach (var call in Pool)
                if (call.By == (int)local.playerClientId) Mine[call.Target] = call.Back ? 1 : 2;
        }

        static void Refused(string reason)
        {
            _refused = reason;
            // The note replaces the pool count for 1.5 s of unscaled time.
            _refusedUntil = Time.unscaledTime + 1.5f;
            _shownKey = -1;
            Sfx.Play(Cue.Deny, 0.5f);
        }

        internal static bool SpectatingEnemies()
        {
            if (!_looked)
            {
                _looked = true;
                // Scans every loaded assembly and stops at the first one that defines the API
                // type, whether or not its properties could be bound.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type api;
                    // GetType can throw for some assemblies, and those are skipped.
                    try { api = assembly.GetType("SpectateEnemy.SpectateEnemiesAPI", false); }
                    catch { continue; }
                    if (api == null) continue;
                    try
                    {
                        var flags = BindingFlags.Public | BindingFlags.Static;
                        var loaded = api.GetProperty("IsLoaded", flags)?.GetGetMethod();
                        var spectating = api.GetProperty("IsSpectatingEnemies", flags)?.GetGetMethod();
                        if (loaded != null && spectating != null)
                        {
                            // Bound as static getters, so each later check costs a delegate call
                            // instead of a reflection lookup.
                            _spectateLoaded = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), loaded);
                            _spectating = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), spectating);
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogInfo($"Bets: SpectateEnemies' API couldn't be read: {e.Message}"); }
                    break;
                }
            }
            if (_spectating == null) return false;
            // A getter that throws reads as not spectating enemies.
            try { return _spectateLoaded() && _spectating(); }
            catch { return false; }
        }

        // The strip: your pick, its lock, which way the pool is leaning.
        static Canvas _canvas;
        /// <summary>
        /// Built by Build on the first frame that has something to show, and kept from then on.
        /// </summary>
        static RectTransform _root, _strip;
        static TextMeshProUGUI _stand, _back, _doesnt, _pool, _note, _key, _help;
        static Image _backFill, _doesntFill, _lock;
        /// <summary>
        /// Packed UI state that was last drawn. Setting it to -1 forces the next Tick to redraw.
        /// </summary>
        static long _shownKey = -1;
        /// <summary>
        /// Next unscaled time at which Place recomputes the strip position.
        /// </summary>
        static float _nextPlace;
        /// <summary>
        /// Cache so the stand-line string is only rebuilt when the name changes.
        /// </summary>
        static string _standFor, _standLine;

        static void Build()
        {
            // _pool and _note share one rectangle, and Tick shows one or the other.
            _canvas = Hud.NewCanvas("BrariDex Bets", 73);
            _root = Ui.Empty(_canvas.transform, "Root");
            Ui.Stretch(_root);
            _strip = Ui.Empty(_root, "Bets");
            // Centred anchors make anchoredPosition an offset from the centre of _root, which is
            // what Place writes.
            _strip.anchorMin = _strip.anchorMax = _strip.pivot = new Vector2(0.5f, 0.5f);
            _strip.sizeDelta = new Vector2(560, 30);
            Ui.Stretch(Ui.Panel(_strip, "Back", new Color(0f, 0f, 0f, 0.6f)).rectTransform);
            Ui.Frame(_strip, Ui.Main);
            _key = Ui.Place(Ui.Label(_strip, "", 15, Ui.Main, TextAlignmentOptions.MidlineLeft), 10, 3, 80, 24);
            _help = Ui.Place(Ui.Label(_strip, "", 13, Ui.InkSoft, TextAlignmentOptions.Center), -70, 32, 700, 20);
            _help.characterSpacing = 1f;
            _backFill = Ui.Place(Ui.Panel(_strip, "Back option", Ui.Main), 92, 4, 150, 22);
            _back = Ui.Label(_backFill.transform, "MAKES IT BACK", 14, Ui.Ink, TextAlignmentOptions.Center);
            Ui.Stretch(_back.rectTransform);
            _doesntFill = Ui.Place(Ui.Panel(_strip, "Doesn't option", Ui.Main), 250, 4, 104, 22);
            _doesnt = Ui.Label(_doesntFill.transform, "DOESN'T", 14, Ui.Ink, TextAlignmentOptions.Center);
            Ui.Stretch(_doesnt.rectTransform);
            _lock = Ui.Place(Ui.Panel(_strip, "Lock", Ui.Main), 364, 9, 12, 12);
            _pool = Ui.Place(Ui.Label(_strip, "", 14, Ui.InkSoft, TextAlignmentOptions.MidlineRight), 384, 3, 166, 24);
            _note = Ui.Place(Ui.Label(_strip, "", 14, Ui.Warn, TextAlignmentOptions.MidlineRight), 384, 3, 166, 24);
            // The stand line hangs off _root rather than the strip, so it can show while the strip
            // is hidden.
            _stand = Ui.Label(_root, "", 16, Ui.Warn, TextAlignmentOptions.Center);
            _stand.rectTransform.anchorMin = _stand.rectTransform.anchorMax = _stand.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _stand.rectTransform.sizeDelta = new Vector2(700, 24);
            _stand.characterSpacing = 2f;
        }

        internal static void Tick()
        {
            var round = StartOfRound.Instance;
            var local = Client.Local;
            // Client copies are dropped once back in orbit, so the next landing starts with no
            // picks.
            if (round != null && round.inShipPhase
                && (Mine.Count > 0 || Pool.Count > 0)) { Mine.Clear(); Pool.Clear(); _shownKey = -1; }
            float now = Time.unscaledTime;
            // During a Test preview the strip shows fixed sample data, whatever the death or
            // spectate state.
            bool test = now < _testUntil;
            bool show = local != null && local.isPlayerDead && round != null && !round.inShipPhase;
            var watched = show ? local.spectatedPlayerScript : null;
            // Hidden while the HUD is busy with another panel.
            if (show && Hud.Busy) show = false;
            // The strip needs a dead local player, a free HUD, a bettable watched player and no
            // enemy spectating.
            bool strip = test || (show && CanBetOn(watched, round) && !SpectatingEnemies());
            string stand = test ? "BACON IS THE LAST ONE STANDING"
                : show && Awards.StandName != null ? StandLine(Awards.StandName) : null;
            if (_canvas == null)
            {
                // Nothing is built until something first needs showing.
                if (!strip && stand == null) return;
                Build();
            }
            // The stand line needs a dead viewer or a visible strip. It hides while the ship is
            // leaving, except in preview.
            bool standShown = stand != null && (strip || show) && (round == null || !round.shipIsLeaving || test);
            if (_strip.gameObject.activeSelf != strip) _strip.gameObject.SetActive(strip);
            if (_stand.gameObject.activeSelf != standShown) _stand.gameObject.SetActive(standShown);
            if (!strip && !standShown) return;
            // Repositioning is throttled to twice a second because it reads HUD rectangles.
            if (now >= _nextPlace) { _nextPlace = now + 0.5f; Place(); }
            if (standShown && _stand.text != stand) _stand.text = stand;
            if (!strip) return;
            int target = test ? -2 : (int)watched.playerClientId;  // the placeholder while testing
            // The player's own pick from Mine, or 0 when there is none. The preview uses a "back"
            // pick.
            int mine = test ? 1 : Mine.TryGetValue(target, out int m) ? m : 0;
            bool locked = test || LockedMine(target);
            int back = 0, doesnt = 0, me = local != null ? (int)local.playerClientId : -1;
            if (test) { back = 2; doesnt = 1; }  // two backing, one doubting - so the test shows exactly as live
            else foreach (var call in Pool)
                if (call.Target == target && call.By != me) { if (call.Back) back++; else doesnt++; }
            bool refused = now < _refusedUntil;
            // Packs target, pick, lock, both counts and refusal into one number, with the counts
            // capped at 255 so each field keeps its own slot. For target 1, mine 2, locked, back
            // 3, doesnt 1 and not refused: (5*4+2)*2+1 = 45, then *256+3 = 11523, then *512 =
            // 5899776, then +1*2 gives 5899778.
            long key = ((((target + 4) * 4L + mine) * 2 + (locked ? 1 : 0)) * 256 + Mathf.Min(back, 255)) * 512L
                + Mathf.Min(doesnt, 255) * 2 + (refused ? 1 : 0);
            // When the state is unchanged, all text and colour work is skipped this frame.
            if (key == _shownKey) return;
            _shownKey = key;
            Option(_backFill, _back, mine == 1);
            Option(_doesntFill, _doesnt, mine == 2);
            // The lock icon shows only for a pick that is locked.
            _lock.enabled = locked && mine != 0;
            _pool.text = back + doesnt > 0 ? $"POOL {back}{UiKit.Glyph('▲')} {doesnt}{UiKit.Glyph('▼')}" : "";
            _pool.enabled = !refused;
            _note.text = refused ? _refused ?? "" : "";
            string picker = Keybinds.Name(Plugin.Keys.Skill);
            _key.text = $"[{picker}] BET";
            string them = test ? "BACON" : watched != null ? (watched.playerUsername ?? "THEM").ToUpperInvariant() : "THEM";
            // Chooses one of three help lines: locked, no pick yet, or a pick still inside its
            // quiet window.
            _help.text = locked && mine != 0
                ? $"LOCKED IN ON {them}  ·  +{BetXp} XP IF YOU'RE RIGHT AT LIFT-OFF"
                : mine == 0
                    ? $"TAP {picker}: BET {them} MAKES IT BACK  ·  TAP AGAIN: DOESN'T  ·  AGAIN: NO BET"
                    : $"TAP {picker} TO CHANGE  ·  LOCKS {LockAfter:0} s AFTER YOUR LAST TAP  ·  +{BetXp} XP IF YOU'RE RIGHT";
        }

        static string StandLine(string name)
        {
            if (name != _standFor) { _standFor = name; _standLine = name.ToUpperInvariant() + " IS THE LAST ONE STANDING"; }
            return _standLine;
        }

        static void Option(Image fill, TextMeshProUGUI label, bool chosen)
        {
            // An unchosen option gets a fully transparent fill, so only its label stays visible.
            fill.color = chosen ? Ui.Main : new Color(0f, 0f, 0f, 0f);
            label.color = chosen ? Ui.Back : Ui.InkSoft;
        }

        static void Place()
        {
            var hud = HUDManager.Instance;
            // Fallback position used when the HUD's spectate text is missing.
            var pos = new Vector2(0, -330);
            if (hud != null && hud.spectatingPlayerText != null)
            {
                var name = Edge(hud.spectatingPlayerText, false);
                var hold = hud.holdButtonToEndGameEarlyText != null && hud.holdButtonToEndGameEarlyText.enabled
                    && hud.holdButtonToEndGameEarlyText.text.Length > 0 ? Edge(hud.holdButtonToEndGameEarlyText, true) : null;
                // If the hold-to-end text sits more than 30 units below the name, the strip goes
                // midway between them; otherwise it goes 20 below the name. With the name's bottom
                // at -300 and the hold text's top at -380, -380 < -330, so y = -340.
                if (name != null)
                    pos = hold != null && hold.Value.y < name.Value.y - 30
                        ? new Vector2(name.Value.x, (name.Value.y + hold.Value.y) / 2)
                        : name.Value + new Vector2(0, -20);
            }
            _strip.anchoredPosition = pos;
            // The stand line sits 30 units above the strip.
            _stand.rectTransform.anchoredPosition = pos + new Vector2(0, 30);
        }

        /// <summary>
        /// Returns the bottom-centre, or the top-centre when top is true, of a text's rect in
        /// _root's local space. Returns null if the text has no canvas or the point can't be
        /// mapped.
        /// </summary>
        static Vector2? Edge(TMP_Text text, bool top)
        {
            var screen = text.canvas;
            if (screen == null) return null;
            // An overlay canvas maps to the screen with a null camera.
            var camera = screen.renderMode == RenderMode.ScreenSpaceOverlay ? null : screen.worldCamera;
            var r = text.rectTransform.rect;
            var point = text.rectTransform.TransformPoint(new Vector3(r.center.x, top ? r.yMax : r.yMin, 0));
            var screenPoint = RectTransformUtility.WorldToScreenPoint(camera, point);
            // The reverse mapping into _root uses a null camera, as for an overlay canvas.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screenPoint, null, out var local) ? local : (Vector2?)null;
        }

        internal static void Test()
        {
            // Shows the preview for 3 s, forcing a redraw and an immediate reposition.
            _testUntil = Time.unscaledTime + 3;
            _shownKey = -1;
            _nextPlace = 0;
            Plugin.Log.LogInfo("Bets test: the strip for 3 s");
            Awards.HudStamp($"BET WON +{BetXp} XP", Ui.Main, 2f, Cue.XpUp);
        }
    }
}
