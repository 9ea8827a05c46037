/*
 * Tracks the events of a day on a moon on the host and turns them into awards. These are clutch
 * stamps for players who make it onto the ship in tight spots, write-ups for hits, falls, cruiser
 * deaths and abandonment, a last stand for a lone survivor, commendations between crewmates in
 * orbit, and Employee of the Day. Harmony patches on game RPCs and on the ship's leave sequence
 * fill host-side sets keyed by player slot. Tick runs HostTick every frame, LiftOff judges the
 * clutches once at takeoff, and DayEnded picks Employee of the Day and moves the queued events
 * into the report. Results reach players as Skill messages, and client handlers queue HUD stamps,
 * slips and banners that Tick shows one at a time. NewRound must run before each day so the
 * per-day sets and flags start empty.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DradeBex;

namespace BrariDex
{
    /// <summary>
    /// The day's awards: clutch stamps, write-ups, the last stand, commendations and Employee of
    /// the Day, and how they show on the HUD. Decided on the host; each player's game shows the
    /// stamps, slips and notices sent to it.
    /// </summary>
    [HarmonyPatch]
    internal static class Awards
    {
        // XP for each award.
        private const int EotdXp = 10;
        /// <summary>
        /// Each XP value is the base passed to Host.Bonus, and the value Bonus returns is the one
        /// that is logged and sent.
        /// </summary>
        private const int SoleSurvivorXp = 25;
        private const int UnderTheWireXp = 10;
        private const int ByAThreadXp = 5;
        private const int CommendXp = 10;
        private const int HallSize = 5;     // plaque banners kept
        /// <summary>
        /// Distance in metres from the ship door node at or beyond which Far counts a player
        /// outdoors as far away.
        /// </summary>
        private const float FarFromShip = 40f;
        private const float SlipEvery = 60f; // a coworker gets a write-up slip this often, at most
        private const float CruiserReach = 6f;   // metres: close enough to count as hit or riding
        private const float CruiserSpeed = 5f;   // fast enough to count as run over

        private static PlayerControllerB _stand;   // the lone survivor
        /// <summary>
        /// Set once the lone survivor has company again. From then on Standing is null and the
        /// stand no longer counts pickups or Sole Survivor, but _stand stays set, so WasStanding
        /// still matches and a new stand cannot start this round.
        /// </summary>
        private static bool _standOver;
        /// <summary>
        /// Guards Leaving so that only the first ShipLeave of the round takes the snapshot of who
        /// was outside.
        /// </summary>
        private static bool _leaving;
        /// <summary>
        /// Set at lift-off. It stops HostTick's last-stand checks and makes LiftOff judge only
        /// once.
        /// </summary>
        private static bool _lifted;
        /// <summary>
        /// Set on the host when the early-leave vote passes; LiftOff treats it like an automatic
        /// departure.
        /// </summary>
        private static bool _votedOut;
        internal static float LeaveAt => _leaveAt; // Time of the ship leaving
        internal static bool VotedOut => _votedOut;
        /// <summary>
        /// Null before any stand begins and again once the stand is over.
        /// </summary>
        internal static PlayerControllerB Standing => _stand != null && !_standOver ? _stand : null;
        /// <summary>
        /// Stays true for the stand's player after the stand ends, until NewRound clears _stand.
        /// </summary>
        internal static bool WasStanding(PlayerControllerB player) => player != null && player == _stand;

        // host
        private static readonly Dictionary<string, int> SavesToday = new();
        /// <summary>
        /// Keys are "id:kind" for clutches and "id:w:kind" for write-ups, so each player gets each
        /// clutch and each write-up kind at most once per round. A false result from HashSet.Add is
        /// the duplicate check.
        /// </summary>
        private static readonly HashSet<string> Done = new();
        /// <summary>
        /// Day events queued for the report; DayEnded moves them across and empties the list.
        /// </summary>
        private static readonly List<DayEvent> Events = new();
        /// <summary>
        /// Number of players alive on the first tick after the ship has landed, or -1 until then.
        /// The last stand needs at least 2 here, so a crew that lands alone never gets one.
        /// </summary>
        private static int _landed = -1;
        /// <summary>
        /// Scrap the lone survivor picked up outside the ship during the stand. It is counted only
        /// once each item reaches the ship.
        /// </summary>
        private static readonly HashSet<GrabbableObject> StandItems = new();
        /// <summary>
        /// Record Id mapped to the time of the last slip sent. NewRound does not clear it, so the
        /// limit carries across rounds.
        /// </summary>
        private static readonly Dictionary<string, float> SlipAt = new();
        /// <summary>
        /// Clutch keys mapped to display names and base XP. The same keys travel in the Skill text
        /// and select the case in OnClutch.
        /// </summary>
        private static readonly Dictionary<string, (string Name, int Xp)> ClutchKinds = new()
        {
            ["sole"] = ("Sole Survivor", SoleSurvivorXp),
            ["wire"] = ("Under the Wire", UnderTheWireXp),
            ["thread"] = ("By a Thread", ByAThreadXp),
        };
        /// <summary>
        /// Used on both sides: the host checks the kind here, and each client looks up the slip's
        /// title and text under the same key it was sent.
        /// </summary>
        private static readonly Dictionary<string, (string Title, string Text)> WriteUps = new()
        {
            ["violence"] = ("WORKPLACE VIOLENCE", "Melee contact with a coworker was reported. Assailant: you."),
            ["abandon"] = ("ABANDONMENT", "Coworker reported missing after takeoff. Lever operator: you."),
            ["gravity"] = ("FAILURE TO OBSERVE GRAVITY", "Employee descended faster than policy allows. Employee: you."),
            ["driving"] = ("RECKLESS DRIVING", "A coworker did not survive the Company vehicle. Driver: you."),
        };
        /// <summary>
        /// Time.time of ShipLeave on the host, or -1 until the ship starts to leave.
        /// </summary>
        private static float _leaveAt = -1f;
        /// <summary>
        /// Slot of the player whose EndGameServerRpc was last accepted, or -1. PlayerAt(-1) is
        /// null, so the abandonment checks are skipped when nobody pulled the lever.
        /// </summary>
        private static int _leverBy = -1;
        private static readonly HashSet<int> AliveAtLever = new();  // crew slots alive when the lever went
        private static readonly HashSet<int> FarAtLever = new();    // ...and outside the ship
        private static readonly HashSet<int> OutsideAtLeave = new(); // outside when it actually left
        private static readonly HashSet<int> CritOutside = new();   // went critical outside, any time today
        /// <summary>
        /// Slots alive and inside the elevator at lift-off. Back and Bets read it.
        /// </summary>
        private static readonly HashSet<int> MadeItBack = new();
        /// <summary>
        /// Each slot's aliveness on the previous HostTick, used to catch the tick on which a player
        /// dies.
        /// </summary>
        private static bool[] _alive = new bool[0];
        /// <summary>
        /// Deaths noted by HostTick and waiting for the half-second before they are judged.
        /// </summary>
        private static readonly List<Death> Deaths = new();
        /// <summary>
        /// StampIds and StampNames are parallel arrays, with the same index pairing an id with its
        /// label. StampIds is also the set of stamps HostCommend accepts.
        /// </summary>
        internal static readonly string[] StampIds = { "saved", "carried", "callout", "death" };
        internal static readonly string[] StampNames = { "SAVED MY LIFE", "CARRIED THE TEAM", "BEST CALLOUT", "BEST DEATH" };

        /// <summary>
        /// One noted death: who died, when, and the driven cruisers as they were at that moment.
        /// </summary>
        private sealed class Death
        {
            internal PlayerControllerB Player;
            internal float At;
            internal List<Car> Cars;
        }

        /// <summary>
        /// A snapshot of one driven vehicle. Keeping its position and speed from the moment of
        /// death means the later check uses where the car was then, not where it is half a second
        /// on.
        /// </summary>
        private struct Car
        {
            internal PlayerControllerB Driver;
            internal PlayerControllerB Passenger;
            internal Vector3 Position;
            internal float Speed;
        }

        // client: last stand display
        internal static int StandSlot { get; private set; } = -1; // -1: nobody has one
        /// <summary>
        /// Username sent with the stand, shown while StandSlot is set; null otherwise.
        /// </summary>
        internal static string StandName { get; private set; }
        /// <summary>
        /// True only on the stand player's own game. It drives the pulsing red frame.
        /// </summary>
        private static bool _standLocal;

        /// <summary>
        /// Resets the host's per-round state. SlipAt and the client-side stand display are left as
        /// they are.
        /// </summary>
        internal static void NewRound()
        {
            SavesToday.Clear();
            Done.Clear();
            Events.Clear();
            _landed = -1;
            _stand = null;
            _standOver = _leaving = _lifted = _votedOut = false;
            StandItems.Clear();
            _leaveAt = -1f;
            _leverBy = -1;
            AliveAtLever.Clear(); FarAtLever.Clear(); OutsideAtLeave.Clear(); CritOutside.Clear(); MadeItBack.Clear();
            _alive = new bool[0];
            Deaths.Clear();
            Bets.NewRound();
        }

        // Landing: commendations and the list of who worked start over.
        internal static void Landing()
        {
            foreach (var player in Host.Players)
            {
                // The commend list is replaced with a new one, so yesterday's stamps do not carry
                // into the new day's count of givers.
                player.CommendedToday = false;
                player.Commends = new List<Commend>();
            }
            Host.Run.Worked = new List<string>();
        }

        // Fired: Employee of the Day, the hall and the worked list start over.
        internal static void Fired()
        {
            Host.Run.Eotd = new Eotd();
            Host.Run.Hall = new List<Eotd>();
            Host.Run.Worked = new List<string>();
        }

        // Host: each rescue counts toward Employee of the Day.
        internal static void Saved(PlayerRecord record)
        {
            // A rescue with no record is ignored.
            if (record is null) return;
            // TryGetValue leaves saves at 0 for an unseen Id, so the first rescue stores 1.
            SavesToday.TryGetValue(record.Id, out int saves);
            SavesToday[record.Id] = saves + 1;
        }

        /// <summary>
        /// The client id doubles as the index into allPlayerScripts everywhere in this file.
        /// </summary>
        private static int Slot(PlayerControllerB player) => (int) player.playerClientId;
        /// <summary>
        /// Null for a null player; otherwise whatever Host.Find gives for the player's Id.
        /// </summary>
        private static PlayerRecord RecordOf(PlayerControllerB player) =>
            player != null ? Host.Find(Host.IdOf(player)) : null;
        /// <summary>
        /// Empty slots are not player-controlled, so they never count as alive.
        /// </summary>
        private static bool Alive(PlayerControllerB player) =>
            player != null && player.isPlayerControlled && !player.isPlayerDead;
        /// <summary>
        /// Returns null for any slot outside the array, including -1.
        /// </summary>
        private static PlayerControllerB PlayerAt(int slot)
        {
            var round = StartOfRound.Instance;
            if (round == null || slot < 0 || slot >= round.allPlayerScripts.Length) return null;
            return round.allPlayerScripts[slot];
        }
        // About to leave: inside the building, or standing somewhere no ramp reaches.
        internal static bool Far(PlayerControllerB player)
        {
            var round = StartOfRound.Instance;
            if (player == null || round == null) return false;
            if (player.isInsideFactory) return true;
            // With no door node, a player outdoors never counts as far. For example, 39.9 m from
            // the door is not far, but 40 m is.
            return round.shipDoorNode != null &&
                Vector3.Distance(player.transform.position, round.shipDoorNode.position) >= FarFromShip;
        }

        /// <summary>
        /// Runs every frame on the host while on a moon. It notes deaths, judges them after a short
        /// wait, and starts or ends the last stand.
        /// </summary>
        private static void HostTick(StartOfRound round)
        {
            if (round.inShipPhase) return;
            var all = round.allPlayerScripts;
            // Resizing throws away the previous flags, so nobody is noted as dying on the tick the
            // player count changes.
            if (_alive.Length != all.Length) _alive = new bool[all.Length];
            // Taken once, on the first tick after landing; _landed stays fixed for the rest of the
            // round.
            if (_landed < 0 && round.shipHasLanded) _landed = System.Linq.Enumerable.Count(all, Alive);

            int alive = 0;
            PlayerControllerB lone = null;
            for (int i = 0; i < all.Length; i++)
            {
                var player = all[i];
                bool aliveNow = Alive(player);
                // Only an alive-to-dead change is noted; a player who merely stops being
                // controlled is not.
                if (_alive[i] && !aliveNow && player != null && player.isPlayerDead)
                {
                    // Noted with the cruisers where they are now; judged half a second later.
                    Deaths.Add(new Death { Player = player, At = Time.time, Cars = Cars() });
                }
                _alive[i] = aliveNow;
                // lone ends as the last alive player in slot order. It matters only when alive is
                // 1.
                if (aliveNow) { alive++; lone = player; }
            }

            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = Deaths.Count - 1; i >= 0; i--)
            {
                var death = Deaths[i];
                // A death noted at 10.0 s waits and is judged on the first tick at or after 10.5
                // s.
                if (Time.time - death.At < 0.5f) continue;
                Deaths.RemoveAt(i);
                // A player revived within the wait is dropped without a judgment.
                if (death.Player != null && death.Player.isPlayerDead) Died(death);
            }

            // The stand needs a crew that landed with two or more, and it is not started or ended
            // once the ship is leaving or has lifted.
            if (_landed < 2 || round.shipIsLeaving || _lifted) return;

            // When alive is 1, lone is that player. It must be outside the ship room for the stand
            // to begin.
            if (_stand == null && alive == 1 && !lone.isInHangarShipRoom)
            {
                _stand = lone;
                Plugin.Log.LogInfo($"Awards: {lone.playerUsername} is the last one standing");
                Host.AddLog("award", Host.IdOf(lone), $"{lone.playerUsername} is the last one standing");
                // X = 1 turns the stand on for every client. Target and By are the survivor's
                // slot, and Text is the name shown.
                Net.SkillToAll(new Skill { Kind = "laststand", Target = Slot(lone), By = Slot(lone), X = 1, Text = lone.playerUsername });
            }
            else if (_stand != null && !_standOver && alive > 1)
            {
                _standOver = true;
                Plugin.Log.LogInfo($"Awards: {_stand.playerUsername}'s Last Stand is over");
                Net.SkillToAll(new Skill { Kind = "laststand", Target = Slot(_stand), By = Slot(_stand), X = 0, Text = _stand.playerUsername });
            }
        }

        // Host: scrap the last survivor picks up counts for them once it is in the ship (LastStandValue).
        internal static void Grabbed(PlayerControllerB player, GrabbableObject item)
        {
            if (!Host.IsHost || player == null || item == null) return;
            // Only pickups by the stand player during the stand, and only items not already in the
            // ship, are counted.
            if (player != _stand || _standOver || item.isInShipRoom) return;
            // Only scrap counts, and bodies are excluded.
            if (item.itemProperties != null && item.itemProperties.isScrap && item is not RagdollGrabbableObject)
                StandItems.Add(item);
        }

        /// <summary>
        /// Sums scrapValue for stand items now in the ship. For example, items worth 40 and 65 in
        /// the ship and one worth 30 still outside give 105.
        /// </summary>
        internal static float LastStandValue(string id)
        {
            // Any other player, or no stand at all, gives 0.
            if (_stand == null || Host.IdOf(_stand) != id) return 0f;
            float total = 0f;
            foreach (var item in StandItems)
                if (item != null && item.isInShipRoom) total += item.scrapValue;
            return total;
        }

        // The cruisers out right now that have a driver.
        private static List<Car> Cars()
        {
            var found = new List<Car>();
            foreach (var vehicle in Object.FindObjectsOfType<VehicleController>())
            {
                // Vehicles with no driver are skipped, so nobody is blamed for an empty cruiser or
                // one with only a passenger.
                if (vehicle == null || vehicle.currentDriver == null) continue;
                found.Add(new Car
                {
                    Driver = vehicle.currentDriver, Passenger = vehicle.currentPassenger,
                    Position = vehicle.transform.position, Speed = vehicle.averageVelocity.magnitude,
                });
            }
            return found;
        }

        // A fall is a write-up for the one who fell; a death by a cruiser is one for its driver.
        private static void Died(Death death)
        {
            var player = death.Player;
            var cause = player.causeOfDeath;
            // A fall is charged to the victim, and no cruiser check is made.
            if (cause == CauseOfDeath.Gravity) { WriteUp(player, "gravity"); return; }
            if (cause == CauseOfDeath.Inertia || cause == CauseOfDeath.Crushing)
            {
                var driver = Driver(player, cause, death.Cars);
                if (driver != null) WriteUp(driver, "driving");
            }
        }

        /// <summary>
        /// Returns the driver of the first car that fits, in FindObjectsOfType order, or null.
        /// </summary>
        private static PlayerControllerB Driver(PlayerControllerB victim, CauseOfDeath cause, List<Car> cars)
        {
            foreach (var car in cars)
            {
                // A driver is never blamed for their own death.
                if (car.Driver == null || car.Driver == victim) continue;
                float gap = Vector3.Distance(victim.placeOfDeath, car.Position);
                // Inertia blames the driver when the victim was their passenger or died within 6
                // m. For example, a gap of 5.5 m counts.
                if (cause == CauseOfDeath.Inertia &&
                    (car.Passenger == victim || gap <= CruiserReach)) return car.Driver;
                // Crushing also needs the car moving faster than 5 m/s; a car 3 m away at 4 m/s is
                // not blamed.
                if (cause == CauseOfDeath.Crushing && gap <= CruiserReach && car.Speed > CruiserSpeed) return car.Driver;
            }
            return null;
        }

        // -- host: hits --
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayerFromOtherClientServerRpc))]
        private static void Hit(PlayerControllerB __instance, int playerWhoHit)
        {
            var round = StartOfRound.Instance;
            // Hits in orbit do not count.
            if (!Host.IsHost || round == null || round.inShipPhase || __instance == null) return;
            // Self-damage is ignored.
            if (playerWhoHit == Slot(__instance)) return;
            var assailant = PlayerAt(playerWhoHit);
            // A dead or unknown hitter gets nothing. Done limits this to one violence write-up per
            // player per round.
            if (Alive(assailant)) WriteUp(assailant, "violence");
        }

        // -- host: abandonment --
        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndGameServerRpc))]
        private static void Lever(StartOfRound __instance, int playerClientId)
        {
            // Only a lever pulled after landing counts, never an automatic departure.
            if (!Host.IsHost || !__instance.shipHasLanded || __instance.shipLeftAutomatically) return;
            // Once the ship is leaving, a later call replaces the snapshot only when it comes from
            // slot 0.
            if (__instance.shipIsLeaving && playerClientId != 0) return;
            _leverBy = playerClientId;
            // The snapshot is replaced, not merged, so it reflects only the latest accepted call.
            AliveAtLever.Clear(); FarAtLever.Clear();
            foreach (var player in __instance.allPlayerScripts)
                if (Alive(player))
                {
                    AliveAtLever.Add(Slot(player));
                    if (Far(player)) FarAtLever.Add(Slot(player));
                }
        }

        // Host: the ship starts to leave; note who is still outside.
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        private static void Leaving(StartOfRound __instance)
        {
            // Only the first ShipLeave of the round records anything.
            if (!Host.IsHost || _leaving) return;
            _leaving = true;
            _leaveAt = Time.time;
            OutsideAtLeave.Clear();
            foreach (var player in __instance.allPlayerScripts)
                if (Alive(player) && !player.isInElevator) OutsideAtLeave.Add(Slot(player));
        }

        // Host: the crew voted to leave early; a late return then counts as Under the Wire.
        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetShipLeaveEarlyClientRpc))]
        private static void VotedToLeave()
        {
            // Only the host records the vote; clients ignore it.
            if (Host.IsHost) _votedOut = true;
        }

        // Host: went down outside, remembered even across a revive.
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.MakeCriticallyInjuredClientRpc))]
        private static void Critical(PlayerControllerB __instance)
        {
            var round = StartOfRound.Instance;
            if (Host.IsHost && round != null && !round.inShipPhase && __instance != null &&
                !__instance.isInHangarShipRoom) CritOutside.Add(Slot(__instance));
        }

        // Host: the moment it actually lifts; the first snapshot is who made it.
        [HarmonyPrefix, HarmonyPatch(typeof(ElevatorAnimationEvents), nameof(ElevatorAnimationEvents.ElevatorFullyRunning))]
        private static void LiftOff()
        {
            var round = StartOfRound.Instance;
            if (!Host.IsHost || round == null || _lifted || !_leaving) return;
            // The flag is set before the work, so a failure part-way is logged once and never
            // retried.
            _lifted = true;
            try
            {
                MadeItBack.Clear();
                foreach (var player in round.allPlayerScripts)
                    if (Alive(player) && player.isInElevator) MadeItBack.Add(Slot(player));

                // True for a clock or vote departure; false when someone pulled the lever.
                bool forced = round.shipLeftAutomatically || _votedOut; // the clock or the vote, not the lever

                foreach (int slot in MadeItBack)
                {
                    var player = PlayerAt(slot);
                    // For example, the clock forces the ship off, a player is still outside as it
                    // starts to leave, and they are in the elevator at lift-off: Under the Wire.
                    // After a lever pull, they also needed to be far away when the lever went.
                    if (OutsideAtLeave.Contains(slot))
                    {
                        // Outside as it left: made it if the leave was forced or they were far at the lever.
                        if (forced || FarAtLever.Contains(slot)) Clutch(player, "wire"); // Under the Wire
                    }
                    // Can stack with Under the Wire for the same player.
                    if (CritOutside.Contains(slot)) Clutch(player, "thread");            // By a Thread
                }
                // Sole Survivor needs the stand still running and the stand player as the only one
                // aboard.
                if (_stand != null && !_standOver && MadeItBack.Count == 1 &&
                    MadeItBack.Contains(Slot(_stand))) Clutch(_stand, "sole");           // Sole Survivor

                // The lever puller left behind someone alive when the lever went.
                var puller = PlayerAt(_leverBy);
                // An automatic departure is nobody's fault, so there is no abandonment write-up.
                if (puller != null && !round.shipLeftAutomatically)
                    foreach (var player in round.allPlayerScripts)
                    {
                        // Stops at the first living player left behind who was alive at the lever,
                        // so this path gives at most one write-up.
                        if (player == puller || !Alive(player) || player.isInElevator) continue;
                        if (AliveAtLever.Contains(Slot(player))) { WriteUp(puller, "abandon"); break; }
                    }

                Bets.LiftOff(MadeItBack);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Awards: lift-off failed: {e}"); }
        }

        /// <summary>
        /// True when the slot was aboard at lift-off this round.
        /// </summary>
        internal static bool Back(int slot) => MadeItBack.Contains(slot);

        private static void Clutch(PlayerControllerB player, string kind)
        {
            var record = RecordOf(player);
            // An unknown kind or a player without a record is ignored.
            if (record is null || !ClutchKinds.TryGetValue(kind, out var info)) return;
            // The second attempt at the same clutch for the same player returns here, before any
            // XP.
            if (!Done.Add(record.Id + ":" + kind)) return;
            int xp = Host.Bonus(record, info.Name, info.Xp);
            Plugin.Log.LogInfo($"Awards: {record.Name} {info.Name} (+{xp})");
            Host.AddLog("award", record.Id, $"{record.Name}: {info.Name}");
            Events.Add(new DayEvent { Id = record.Id, Kind = "clutch", Text = info.Name, Value = xp });
            // The stamp carries the XP actually granted, not the base value.
            Stamp(player, kind, xp);
        }

        /// <summary>
        /// Sends the stamp only to that player's client. The kind string selects the case in
        /// OnClutch.
        /// </summary>
        internal static void Stamp(PlayerControllerB player, string kind, int xp)
        {
            if (player != null)
                Net.SkillTo(new[] { player.actualClientId },
                    new Skill { Kind = "clutch", Text = kind, X = xp, Target = Slot(player) });
        }

        private static void WriteUp(PlayerControllerB offender, string kind)
        {
            var record = RecordOf(offender);
            if (record is null || !WriteUps.TryGetValue(kind, out var info)) return;
            // Each write-up kind is recorded at most once per player per round.
            if (!Done.Add(record.Id + ":w:" + kind)) return;
            Reviews.WriteUp(record);
            Events.Add(new DayEvent { Id = record.Id, Kind = "writeup", Text = info.Title });
            Host.AddLog("note", record.Id, $"Write-up for {record.Name}: {info.Title.ToLowerInvariant()}");
            Plugin.Log.LogInfo($"Awards: write-up for {record.Name}: {info.Title}");
            // The slip itself is rate-limited per player.
            if (SlipAt.TryGetValue(record.Id, out float at) && Time.time - at < SlipEvery) return;
            SlipAt[record.Id] = Time.time;
            Net.SkillTo(new[] { offender.actualClientId },
                new Skill { Kind = "writeup", Text = kind, Target = Slot(offender) });
        }

        // Host: abandonment write-ups for those who died left behind, Employee of the Day and the
        // bets; the day's events then land in the report.
        internal static void DayEnded(StartOfRound round, DayReport report, List<DayMember> members)
        {
            // Does nothing off the host or without a report and crew list.
            if (!Host.IsHost || report is null || members is null) return;
            try
            {
                var puller = PlayerAt(_leverBy);
                // Catches crewmates who died of abandonment. Done keeps this and the LiftOff check
                // to a single abandon write-up for the puller.
                if (puller != null && !round.shipLeftAutomatically)
                    foreach (var member in members)
                        if (member.Died && member.Player != puller &&
                            member.Player.causeOfDeath == CauseOfDeath.Abandoned &&
                            AliveAtLever.Contains(Slot(member.Player))) WriteUp(puller, "abandon");

                EmployeeOfTheDay(round, members);

                Bets.DayEnded(report);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Awards: the day's awards failed: {e}"); }
            // The events are moved even if the awards above threw, and the list is emptied for the
            // next day.
            report.Events.AddRange(Events);
            Events.Clear();
            // The worked list is what HostCommend checks for both giver and target in orbit.
            Host.Run.Worked = System.Linq.Enumerable.Select(members, member => member.Record.Id).ToList(); // who reviews the day
        }

        private static void EmployeeOfTheDay(StartOfRound round, List<DayMember> members)
        {
            // A crew of one never gets Employee of the Day.
            if (members.Count < 2) return; // a crew of one: nothing to decide
            var scored = members.Select(member =>
            {
                string id = member.Record.Id;
                int saves = SavesToday.TryGetValue(id, out int count) ? count : 0;
                // For example, scrap XP of 140 capped to 100, plus 20 kill XP, plus 2 saves at 15
                // each, gives 150.
                int score = Mathf.Min(member.ScrapXp, 100) + Tracker.KillXp(id) + Tracker.BodyXp(id)
                          + Tracker.ApparatusXp(id) + 15 * saves;
                // The random roll breaks ties that remain after the survivor rule.
                return (Member: member, Score: score, Roll: Random.value);
            })
                .OrderByDescending(entry => entry.Score)
                .ThenBy(entry => entry.Member.Died ? 1 : 0) // a tie goes to the one who finished the day
                .ThenBy(entry => entry.Roll)
                .ToList();
            var top = scored[0];
            // The top score is the highest, so a score of 0 or less means every score is 0 or
            // less.
            if (top.Score <= 0) return; // nobody scored anything: no winner

            var run = Host.Run;
            // In a crew of three or fewer, yesterday's Employee of the Day yields to the runner-up
            // when leading by less than a quarter.
            if (members.Count <= 3 && top.Member.Record.Id == run.Eotd.Id && scored.Count > 1 &&
                top.Score < scored[1].Score * 1.25f) top = scored[1];
            var record = top.Member.Record;
            int bonus = Host.Bonus(record, "Employee of the Day", EotdXp);
            var eotd = new Eotd
            {
                Id = record.Id,
                Name = record.Name,
                Value = top.Member.Dollars,
                Kills = Tracker.KillCount(record.Id),
                Day = round.gameStats is not null ? round.gameStats.daysSpent + 1 : 0,
            };
            run.Eotd = eotd;
            run.Hall ??= new List<Eotd>();
            // The hall is kept newest first and trimmed to the first HallSize entries.
            run.Hall.Insert(0, eotd);
            if (run.Hall.Count > HallSize) run.Hall.RemoveRange(HallSize, run.Hall.Count - HallSize);
            string reason = Reason(eotd);
            Events.Add(new DayEvent { Id = record.Id, Kind = "eotd", Text = reason, Value = eotd.Day });
            Host.AddLog("award", record.Id, $"{record.Name} is Employee of the Day: {reason.ToLowerInvariant()}");
            Plugin.Log.LogInfo(
                $"Awards: Employee of the Day {record.Name} with {top.Score} ({reason}, +{bonus}); scores {string.Join(", ", scored.Select(entry => $"{entry.Member.Record.Name} {entry.Score}"))}");
        }

        // "$318 OF SCRAP · 4 KILLS" — the plaque's subtitle and the banner's.
        internal static string Reason(Eotd eotd)
        {
            if (eotd is null) return "";
            string scrap = $"${eotd.Value} OF SCRAP";
            return eotd.Kills > 0 ? $"{scrap} {UiKit.Glyph('·')} {eotd.Kills} KILL{(eotd.Kills == 1 ? "" : "S")}" : scrap;
        }

        /// <summary>
        /// Unknown ids come back upper-cased; null gives an empty string.
        /// </summary>
        internal static string StampName(string id)
        {
            int i = System.Array.IndexOf(StampIds, id);
            return i < 0 ? (id ?? "").ToUpperInvariant() : StampNames[i];
        }

        // -- abilities --
        private static void RegisterAbilities()
        {
            // Commend: any player may ask; the reply, if any, is the refusal.
            Abilities.OnAsk("commend", HostCommend, Who.Any);
            Abilities.OnSkill("laststand", OnLastStand);
            Abilities.OnSkill("clutch", OnClutch);
            Abilities.OnSkill("writeup", OnWriteUp);
            Abilities.OnSkill("commended", OnCommended);
        }

        // Host: decides the commendation, stamps both players' books, and reports the star to
        // the receiver. Refusals are a few honest words; they show on the giver's console.
        private static string HostCommend(PlayerRecord giver, PlayerControllerB by, Ask ask)
        {
            var round = StartOfRound.Instance;
            if (round == null || !round.inShipPhase) return "IN ORBIT ONLY";
            // No worked list is treated as nobody having worked.
            var worked = Host.Run.Worked ?? new List<string>();
            if (!worked.Contains(giver.Id)) return "YOU DIDN'T WORK TODAY";
            if (giver.CommendedToday) return "ONE A DAY";
            // Only the four known stamp ids are accepted.
            if (System.Array.IndexOf(StampIds, ask.Node) < 0) return "UNKNOWN STAMP";
            var target = RecordOf(PlayerAt(ask.Target));
            if (target is null || !target.Online) return "NOT HERE";
            // Records are compared by reference, so this relies on Host handing back one object
            // per player.
            if (ReferenceEquals(target, giver)) return "NOT YOURSELF";
            if (!worked.Contains(target.Id)) return "THEY DIDN'T WORK TODAY";

            giver.CommendedToday = true;
            target.Commends ??= new List<Commend>();
            target.Commends.Add(new Commend { From = giver.Id, Name = giver.Name, Stamp = ask.Node });
            // Someone who worked with them noticed it.
            Reviews.Teamwork(target, "commend");
            // Counts distinct givers, so one giver's repeated stamps on other days would still
            // count once.
            int givers = target.Commends.Select(stamp => stamp.From).Distinct().Count();
            Net.SkillTo(new[] { target.ClientId },
                new Skill { Kind = "commended", Text = ask.Node + "|" + giver.Name, By = Slot(by), Target = ask.Target });
            Host.AddLog("award", target.Id, $"{giver.Name} commended {target.Name}: {StampName(ask.Node).ToLowerInvariant()}");
            Plugin.Log.LogInfo($"Awards: {giver.Name} commended {target.Name} ({StampName(ask.Node)}), {givers} giver(s) today");

            // Two different people make a round of it; the second one pays out.
            int xp = givers == 2 ? Host.Bonus(target, "Commended", CommendXp) : 0;
            if (xp > 0)
                Host.PayNow("COMMENDATION", new DayEvent
                {
                    Id = target.Id, Kind = "commend", Text = $"{target.Name} was commended by {givers} teammates", Value = xp,
                });
            else { Host.Save(); Host.Broadcast(); }
            return null;
        }

        // -- presentation --

        // Queued stamps land one after another, each given its own few seconds.
        // Dropped after half a minute; at most six kept.
        private sealed class Pending
        {
            internal System.Action Show;
            internal float Until;
            internal float Seconds;
        }
        /// <summary>
        /// Waiting client displays, oldest first.
        /// </summary>
        private static readonly List<Pending> Queue = new();
        /// <summary>
        /// Unscaled time before which the next queued item may not show.
        /// </summary>
        private static float _nextShow;

        /// <summary>
        /// seconds is the gap before the next item may show, not how long this one stays on screen.
        /// </summary>
        private static void Later(System.Action show, float seconds = 0.6f)
        {
            Queue.Add(new Pending { Show = show, Until = Time.unscaledTime + 30f, Seconds = seconds });
            while (Queue.Count > 6) Queue.RemoveAt(0); // the newest stamps matter most
        }

        private static Canvas _canvas;
        private static RectTransform _root;
        private static RectTransform _frame;
        private static readonly Image[] Edges = new Image[4];

        /// <summary>
        /// Builds the canvas, the stand frame and the slip once. Every display path calls it first.
        /// </summary>
        private static void Ready()
        {
            if (_canvas != null) return;
            _canvas = Hud.NewCanvas("BrariDex Awards", 72); // above the HUD and its strips
            _root = Ui.Empty(_canvas.transform, "Root");
            Ui.Stretch(_root);

            _frame = Ui.Empty(_root, "Last stand frame");
            Ui.Stretch(_frame);
            // Four 3-pixel edges form the frame; indexes 2 and 3 are the vertical strips.
            for (int i = 0; i < 4; i++)
            {
                var edge = Ui.Panel(_frame, "Edge", Ui.Warn);
                var rect = edge.rectTransform;
                bool sideways = i >= 2;
                rect.anchorMin = i switch { 2 => new Vector2(0f, 0f), 1 => new Vector2(0f, 0f), 0 => new Vector2(0f, 1f), _ => new Vector2(0f, 0f) } + new Vector2(i == 3 ? 1f : 0f, 0f);
                rect.anchorMax = i switch { 2 => new Vector2(0f, 1f), 1 => new Vector2(1f, 0f), 0 => Vector2.one, _ => Vector2.one };
                rect.pivot = i switch { 2 => new Vector2(0f, 0.5f), 1 => new Vector2(0.5f, 0f), 0 => new Vector2(0.5f, 1f), _ => new Vector2(1f, 0.5f) };
                rect.sizeDelta = sideways ? new Vector2(3f, 0f) : new Vector2(0f, 3f);
                rect.anchoredPosition = Vector2.zero;
                Edges[i] = edge;
            }
            // The frame stays hidden until Tick turns it on for a stand.
            _frame.gameObject.SetActive(false);

            BuildSlip();
        }

        /// <summary>
        /// Runs every frame on every game, with the host work first and the display after.
        /// </summary>
        internal static void Tick()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            if (Host.IsHost)
            {
                HostTick(round); // runs whether or not anything is shown
                Bets.HostTick(round);
            }
            if (round.inShipPhase)
            {
                // Back in orbit, any stand display is cleared.
                if (StandSlot >= 0 || _standLocal)
                {
                    StandSlot = -1; StandName = null; _standLocal = false;
                }
            }
            CountReports();
            Plaque.Tick(round);
            // Nothing is built until there is something to show.
            if (_canvas == null && Queue.Count == 0 && !_standLocal) return;
            Ready();

            var local = Client.Local;
            // Displays show while the HUD is up, or while spectating dead on a moon, but not while
            // the HUD is busy.
            bool shown = (Hud.HudShown || (local != null && local.isPlayerDead && !round.inShipPhase)) && !Hud.Busy;
            float now = Time.unscaledTime;

            // The frame shows only to the stand player while they are alive.
            bool frame = _standLocal && shown && Client.Local != null && !Client.Local.isPlayerDead;
            if (_frame.gameObject.activeSelf != frame) _frame.gameObject.SetActive(frame);
            if (frame)
            {
                // The alpha pulses between 0.05 and 0.25 with a period of 1.2 seconds.
                float alpha = 0.25f * (0.6f + 0.4f * Mathf.Cos(now * Mathf.PI * 2f / 1.2f));
                foreach (var edge in Edges) edge.color = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, alpha);
            }

            // Items waiting longer than 30 seconds are discarded unseen.
            for (int i = Queue.Count - 1; i >= 0; i--)
                if (now > Queue[i].Until) Queue.RemoveAt(i);
            // At most one item shows per frame, and the next waits for the previous one's gap.
            if (shown && Queue.Count > 0 && now >= _nextShow)
            {
                var pending = Queue[0];
                Queue.RemoveAt(0);
                _nextShow = now + pending.Seconds;
                // A failing display is logged and skipped, so the queue keeps moving.
                try { pending.Show(); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Awards: showing news failed: {e}"); }
            }

            SlipTick(now, shown);
        }

        // A stamp across the HUD, with an optional sound.
        internal static void HudStamp(string word, Color color, float seconds, Cue? sound)
        {
            Ready();
            Fx.Stamp(_root, word, color, 30f, Mathf.Max(0.3f, seconds - 0.3f), new Vector2(0f, 200f));
            if (sound is { } cue) Sfx.Play(cue, 0.8f, 1f);
            Plugin.Log.LogInfo("Awards: stamp " + word);
        }

        /// <summary>
        /// Every client tracks whose stand it is, but only the stand player's own game sets
        /// _standLocal and queues the stamp.
        /// </summary>
        private static void OnLastStand(Skill skill)
        {
            var local = Client.Local;
            // X above 0.5 means the stand is on; 0 ends it.
            bool on = skill.X > 0.5f;
            StandSlot = on ? skill.Target : -1;
            StandName = on ? skill.Text : null;
            if (local == null || skill.Target != Slot(local)) return;
            _standLocal = on;
            if (on)
                Later(() => HudStamp("LAST ONE STANDING " + UiKit.Glyph('·') + " BRING IT HOME", Ui.Warn, 3f, Cue.Alert), 2.8f);
        }

        // Client: a clutch or bet stamp of your own, counted toward your career.
        private static void OnClutch(Skill skill)
        {
            int xp = Mathf.RoundToInt(skill.X);
            // Zero XP, as with a lost bet, leaves off the suffix.
            string plus = xp > 0 ? $" +{xp} XP" : "";
            // Unknown kinds are ignored.
            switch (skill.Text)
            {
                case "sole":
                    Career.Add(data => data.SoleSurvivors++);
                    Photo.SoleSurvivor();
                    Later(() => HudStamp("SOLE SURVIVOR" + plus, Hud.Gold, 2f, Cue.XpUp), 1.8f);
                    break;
                case "wire":
                    Career.Add(data => data.UnderTheWire++);
                    Later(() => HudStamp("UNDER THE WIRE" + plus, Ui.Main, 2f, Cue.XpUp), 1.8f);
                    break;
                case "thread":
                    Career.Add(data => data.ByAThread++);
                    Later(() => HudStamp("BY A THREAD" + plus, Ui.Main, 2f, Cue.XpUp), 1.8f);
                    break;
                case "betwon":
                    Career.Add(data => data.BetsWon++);
                    Later(() => HudStamp("BET WON" + plus, Ui.Main, 2f, Cue.XpUp), 1.8f);
                    break;
                case "betlost":
                    Later(() => HudStamp("BET LOST", Ui.InkSoft, 2f, Cue.XpDown), 1.8f);
                    break;
                case "proved":
                    Career.Add(data => data.ProvedWrong++);
                    Later(() => HudStamp("PROVED THEM WRONG" + plus, Ui.Main, 2f, Cue.XpUp), 1.8f);
                    break;
            }
        }

        // Client: a write-up shows as an incident report slip.
        private static void OnWriteUp(Skill skill)
        {
            // An unknown or null kind shows nothing.
            if (!WriteUps.TryGetValue(skill.Text ?? "", out var slip)) return;
            Later(() => ShowSlip(slip.Title, slip.Text), 0.6f);
        }

        private static void OnCommended(Skill skill)
        {
            // Splits at the first bar only, so a name that contains one survives whole.
            var parts = (skill.Text ?? "").Split(new[] { '|' }, 2);
            string stamp = parts[0];
            string from = parts.Length > 1 ? parts[1] : "A TEAMMATE";
            switch (stamp)
            {
                case "saved": Career.Add(data => data.StampSaved++); break;
                case "carried": Career.Add(data => data.StampCarried++); break;
                case "callout": Career.Add(data => data.StampCallout++); break;
                case "death": Career.Add(data => data.StampDeath++); break;
            }
            string middot = UiKit.Glyph('·');
            // The banner shows at once rather than through the queue.
            HudLane.Lane("COMMENDED " + middot + " " + StampName(stamp), "FROM " + from.ToUpperInvariant(),
                Ui.Main);
            Sfx.Play(Cue.XpUp, 0.7f, 1f);
            CareerScreen.Refresh();
        }

        // Client: the latest report's award, S grade and write-ups count toward this player's career.
        private static DayReport _countedReport;

        /// <summary>
        /// The newest report is at index 0 and is counted once, by reference.
        /// </summary>
        private static void CountReports()
        {
            if (Client.Reports.Count == 0 || ReferenceEquals(Client.Reports[0], _countedReport)) return;
            var report = Client.Reports[0];
            _countedReport = report;
            string me = Host.IdOf(Client.Local);
            // The report is marked as counted before this check, so one that arrives while the
            // local player is unknown is never counted.
            if (me is null) return;
            if (report.Events is not null && report.Events.Exists(e => e.Kind == "eotd" && e.Id == me))
                Career.Add(data => data.EotdWins++);
            if (report.Reviews is not null && report.Reviews.Exists(r => r.Id == me && r.Grade == "S"))
                Career.Add(data => data.SGrades++);
            int writeUps = report.Events is not null
                ? report.Events.Count(e => e.Kind == "writeup" && e.Id == me) : 0;
            if (writeUps > 0) Career.Add(data => data.WriteUps += writeUps);
        }

        /// <summary>
        /// Returns a star and a space for the latest Employee of the Day, and an empty string for
        /// anyone else.
        /// </summary>
        internal static string Star(PlayerRecord record)
        {
            var eotd = Client.Latest.Eotd;
            return record is not null && eotd is not null && !string.IsNullOrEmpty(eotd.Id) && eotd.Id == record.Id
                ? UiKit.Glyph('★') + " "
                : "";
        }

        // -- write-up slip --
        private static RectTransform _slip;
        private static CanvasGroup _slipGroup;
        private static TextMeshProUGUI _slipTitle, _slipText;
        /// <summary>
        /// Starts far in the past so a slip's age is large before any slip is shown.
        /// </summary>
        private static float _slipAt = -99f;
        private const float SlipSeconds = 3.5f;

        /// <summary>
        /// The slip is 320 by 90, placed 250 below the top centre, and ignores clicks.
        /// </summary>
        private static void BuildSlip()
        {
            _slip = Ui.Empty(_root, "Write-up");
            _slip.anchorMin = _slip.anchorMax = new Vector2(0.5f, 1f);
            _slip.pivot = new Vector2(0.5f, 1f);
            _slip.anchoredPosition = new Vector2(0f, -250f);
            _slip.sizeDelta = new Vector2(320f, 90f);
            _slipGroup = _slip.gameObject.AddComponent<CanvasGroup>();
            _slipGroup.blocksRaycasts = false;
            _slipGroup.alpha = 0f;
            Ui.Stretch(Ui.Panel(_slip, "Back", new Color(0f, 0f, 0f, 0.6f)).rectTransform);
            Ui.Frame(_slip, Ui.Warn);
            var badge = Ui.Panel(_slip, "Block", Ui.Warn);
            var label = Ui.Label(Ui.Place(badge, 10, 10, 92, 22).transform, "WRITE-UP", 14f, Ui.Back,
                TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Bold;
            Ui.Stretch(label.rectTransform);
            _slipTitle = Ui.Place(Ui.Label(_slip, "INCIDENT REPORT", 13f, Ui.Warn, TextAlignmentOptions.TopLeft), 110, 12, 200, 20);
            _slipTitle.overflowMode = TextOverflowModes.Ellipsis;
            _slipText = Ui.Place(Ui.Label(_slip, "", 14f, Ui.Ink, TextAlignmentOptions.TopLeft, true), 10, 38, 300, 48);
            _slip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each call restarts the slip's timer and replaces its text.
        /// </summary>
        private static void ShowSlip(string title, string text)
        {
            Ready();
            _slip.gameObject.SetActive(true);
            _slipTitle.text = title;
            _slipText.text = text;
            _slipGroup.alpha = 1f;
            _slipAt = Time.unscaledTime;
            Fx.Type(_slipText, 50f, 0.1f, 3);
            Sfx.Play(Cue.Warning, 0.7f, 1f);
            Plugin.Log.LogInfo("Awards: write-up slip " + title);
        }

        /// <summary>
        /// The slip holds full for 3.5 seconds and then fades over 0.3. For example, at an age of
        /// 3.65 the alpha is 0.5, and at 3.8 the slip is hidden.
        /// </summary>
        private static void SlipTick(float now, bool shown)
        {
            if (_slip == null || !_slip.gameObject.activeSelf) return;
            float age = now - _slipAt;
            // Hiding the HUD hides the slip at once.
            if (age >= SlipSeconds + 0.3f || !shown) { _slip.gameObject.SetActive(false); return; }
            _slipGroup.alpha = age < SlipSeconds ? 1f : 1f - (age - SlipSeconds) / 0.3f;
        }

        // Exercises the awards without a day of scrap and a kill: the banners with the player's
        // own name, a clutch, a write-up slip, the saved stamp, and last night's plaque.
        internal static void TestDay()
        {
            try
            {
                var me = Client.Me;
                var local = Client.Local;
                Ready();
                if (local != null) OnLastStand(new Skill { Kind = "laststand", Target = Slot(local), X = 1, Text = local.playerUsername });
                OnClutch(new Skill { Kind = "clutch", Text = "sole", X = SoleSurvivorXp });
                OnClutch(new Skill { Kind = "clutch", Text = "wire", X = UnderTheWireXp });
                OnWriteUp(new Skill { Kind = "writeup", Text = "abandon" });
                OnCommended(new Skill { Kind = "commended", Text = "saved|Jester_Box" });
                // Clears the stand flag set by the fake stand above so the frame is not left on.
                _standLocal = false; // the frame is not left on
                var eotd = Client.Latest.Eotd;
                // Falls back to a sample plaque when there is no Employee of the Day yet.
                if ((eotd is null || string.IsNullOrEmpty(eotd.Id)) && me is not null)
                    Plaque.Test(new Eotd { Id = me.Id, Name = me.Name, Value = 412, Kills = 2, Day = 7 });
                else Plaque.Test(eotd);
                Plugin.Log.LogInfo($"Awards test: stamps queued, plaque {(Plaque.Spot ? "on the wall" : "skipped: no clear wall spot")}");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Awards test failed: {e}"); }
        }
    }
}
