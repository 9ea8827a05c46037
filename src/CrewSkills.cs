/*
 * Registers five crew abilities: heave, express delivery, overwatch, insertion and fill in. Each
 * has a finder that turns the local player's aim into a prompt, a host handler that checks a
 * request before approving it, and a show handler registered through Abilities.OnSkill for
 * approved skills. A per-frame Tick clears round state once the ship is in orbit, then drives
 * local prompts and monitor readouts, and on the host pays watch bonuses and ends stale fill-ins.
 * Harmony patches on item falls and the ship teleporters turn approved heaves into lobs, drop
 * shipped items onto the pad and steer inverse teleports beside a chosen teammate. Daily uses are
 * counted as kind strings in a record's UsedToday list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DradeBex;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace BrariDex
{
    /// <summary>
    /// The class-level HarmonyPatch lets the attribute-tagged methods below be found as patches.
    /// All state here is static, so the client paths and the host paths share the same dictionaries
    /// on a host machine.
    /// </summary>
    [HarmonyPatch]
    internal static class CrewSkills
    {
        /// <summary>
        /// True once Clear has run for the current orbit phase, so Clear runs once per switch into
        /// the ship phase rather than every frame. It goes back to false on the first tick of a
        /// landing.
        /// </summary>
        private static bool _cleared;

        /// <summary>
        /// The OnSkill keys below match the Kind strings the host handlers put on each approved
        /// Skill. The ChargesLeft lambdas pass the UsedToday kind strings that Spend and HostFillIn
        /// append, so renaming one of these strings without the others breaks the daily counts.
        /// </summary>
        private static void RegisterAbilities()
        {
            // Heave has no charges. It is limited only by the HeaveWait cooldown on the client,
            // and by HeaveHostWait plus the per-item repeat guard on the host.
            Abilities.Register(new Ability
            {
                Id = "heave", Node = "heave", Letter = "V", Slot = Slot.Item, Order = 0,
                Hold = 0.4f, Wait = HeaveWait,
                Find = FindHeave, Host = HostHeave,
            });
            // Express Delivery allows one to three uses a day by rank, through ExpressUses. Uses
            // made while filling in are counted on the covered player through UsesOf.
            Abilities.Register(new Ability
            {
                Id = "express", Node = "express_delivery", Letter = "E", Slot = Slot.ItemUp, Order = 0,
                Hold = 2f, Charges = 1, ChargesMax = ExpressUses,
                ChargesLeft = r => Left(r, "express_delivery", "express", ExpressUses(r)),
                Find = FindExpress, Host = HostExpress,
            });
            // Overwatch allows a flat WatchesPerDay (three) at every rank. The rank sets how long
            // a watch lasts instead, through WatchTime in HostOverwatch.
            Abilities.Register(new Ability
            {
                Id = "overwatch", Node = "overwatch", Letter = "S", Slot = Slot.Radar,
                Order = 0, Hold = 1f, Wait = 1f,
                Charges = WatchesPerDay, ChargesLeft = r => Left(r, "overwatch", "overwatch", WatchesPerDay),
                Find = FindOverwatch, Host = HostOverwatch,
            });
            // Insertion is once a day. The literal 1 here matches the checks in FindInsertion and
            // HostInsertion.
            Abilities.Register(new Ability
            {
                Id = "insertion", Node = "insertion", Letter = "I", Slot = Slot.Button,
                Order = 0, Hold = 1f,
                Charges = 1, ChargesLeft = r => Left(r, "insertion", "insertion", 1),
                Find = FindInsertion, Host = HostInsertion,
            });
            // Fill In allows one to three covers a day by rank, through FillIns.
            Abilities.Register(new Ability
            {
                Id = "fillin", Node = "fill_in", Letter = "F", Slot = Slot.Body, Order = 10,
                Hold = 2f,
                Charges = 1, ChargesMax = FillIns,
                ChargesLeft = r => Left(r, "fill_in", "fillin", FillIns(r)),
                Find = FindFillIn, Host = HostFillIn,
            });
            Abilities.OnSkill("heave", ShowHeave);
            Abilities.OnSkill("express", ShowExpress);
            Abilities.OnSkill("overwatch", ShowOverwatch);
            Abilities.OnSkill("insertion", ShowInsertion);
            Abilities.OnSkill("fillin", ShowFillIn);
            // "fillend" has no Ability of its own. Only EndFillIn sends a Skill of that kind, so
            // the host can tell clients a cover has finished.
            Abilities.OnSkill("fillend", ShowFillEnd);
        }

        // Every frame: clears skill state in orbit, drives the prompts and senses, then the host's checks.
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) { return; }

            // Arcs are pruned before the orbit check, so leftover arcs are still dropped while the
            // ship is in orbit.
            ArcTick();
            if (round.inShipPhase)
            {
                // Clear runs once per orbit phase. _cleared is set after the call so it does not
                // run again on later orbit frames.
                if (!_cleared) { Clear(); }
                _cleared = true;
                return;
            }

            // Leaving orbit rearms the reset for the next time the ship leaves the moon.
            _cleared = false;
            ExpressPrompt();
            HeaveAimTick();
            SensesTick();

            // The steps below pay rewards and end covers, and they depend on host-only records.
            if (!Host.IsHost) { return; }
            HostWatchTick();
            HostFillTick(round);
        }

        /// <summary>
        /// Empties the per-round client and host state: watches, the insertion window, pending
        /// express drops, heave timestamps and the lent threat. It also blanks both ops HUD lines
        /// and hides the insertion pad marker. HostUsed cooldowns and the label caches are left as
        /// they are.
        /// </summary>
        private static void Clear()
        {
            Watches.Clear();
            HostWatches.Clear();
            _window = null;
            Expressed.Clear();
            ThrownHere.Clear();
            HostThrown.Clear();
            _lentMonster = null;
            LentSeen.Clear();
            ReadoutNear.Clear();
            Hud.SetLine(HudLine.OpsDanger, "");
            Hud.SetLine(HudLine.OpsExit, "");
            Markers.Hide("insertion:pad");
        }

        // ---- shared lookups -------------------------------------------------------------------

        private static PlayerControllerB PlayerAt(int slot)
        {
            // Returns null for any slot outside allPlayerScripts. This includes the -1 that spot
            // throws and empty readouts use to mean "no player".
            StartOfRound round = StartOfRound.Instance;
            return round == null || slot < 0 || slot >= round.allPlayerScripts.Length
                ? null : round.allPlayerScripts[slot];
        }

        /// <summary>
        /// An id of 0 means "no object", matching what NetId returns for unspawned things. The
        /// signed id is cast back to the ulong key of SpawnedObjects.
        /// </summary>
        private static NetworkObject Spawned(long id)
        {
            return id != 0L && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject spawned)
                ? spawned : null;
        }

        private static GrabbableObject ItemOf(long id)
        {
            // Returns null when the id is not spawned or the object carries no GrabbableObject.
            NetworkObject spawned = Spawned(id);
            return spawned == null ? null : spawned.GetComponent<GrabbableObject>();
        }

        // The network id of a spawned scene object, or 0.
        private static long NetId(UnityEngine.Component thing)
        {
            // Returns 0 for anything that is not a NetworkBehaviour, has no NetworkObject, or is
            // not yet spawned. The finders treat 0 as nothing to offer.
            return thing is not NetworkBehaviour owned || owned.NetworkObject == null || !owned.NetworkObject.IsSpawned
                ? 0L : (long)owned.NetworkObjectId;
        }

        private static string Name(PlayerControllerB player)
        {
            // Used in every on-screen label, so all player names appear upper-cased, and a missing
            // player shows as SOMEONE.
            return player == null ? "SOMEONE" : player.playerUsername.ToUpperInvariant();
        }

        /// <summary>
        /// The code treats playerClientId as the same index that PlayerAt reads from
        /// allPlayerScripts.
        /// </summary>
        private static int SlotOf(PlayerControllerB player) { return (int)player.playerClientId; }

        private static bool Alive(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        /// <summary>
        /// Tries the scan node's header first, then the item's itemName, then the word ITEM, and
        /// upper-cases the result. This text appears in logs and in the SHIPPED status line.
        /// </summary>
        private static string ItemName(GrabbableObject item)
        {
            ScanNodeProperties scan = item.GetComponentInChildren<ScanNodeProperties>();
            return ((scan != null && !string.IsNullOrEmpty(scan.headerText)
                    ? scan.headerText : item.itemProperties != null ? item.itemProperties.itemName : "ITEM"))
                .ToUpperInvariant();
        }

        // Host-side cooldowns, keyed by skill and player.
        private static readonly Dictionary<string, float> HostUsed = new Dictionary<string, float>();

        /// <summary>
        /// The key is "kind:recordId". A missing key means the skill was never used and counts as
        /// ready. Example: marked at 100.0 with 2.5 s required, it is ready again from 102.5.
        /// </summary>
        private static bool HostReady(PlayerRecord record, string kind, float seconds)
        {
            return !HostUsed.TryGetValue(kind + ":" + record.Id, out float last) || Time.time - last >= seconds;
        }

        private static void HostMark(PlayerRecord record, string kind)
        {
            HostUsed[kind + ":" + record.Id] = Time.time;
        }

        // Host: pays a player bonus XP and tells them.
        private static void HostNote(PlayerControllerB player, string label, int xp)
        {
            // Host.Bonus returns the XP actually paid. A note goes to the player's client only
            // when that amount is above zero, so a capped or refused bonus sends nothing.
            PlayerRecord record = player != null ? Host.Find(Host.IdOf(player)) : null;
            if (record == null) { return; }
            int paid = Host.Bonus(record, label, xp, true);
            if (paid > 0) { Net.SendNote(player.actualClientId, new Note { Label = label.ToUpperInvariant(), Xp = paid }); }
        }

        // Whose daily uses a skill draws on: the covered player's while it is only held by filling in.
        internal static PlayerRecord UsesOf(PlayerRecord record, string node, bool host)
        {
            // Returns the record itself when the player has the node through a level or a perk,
            // has no Temp list, does not hold the node in Temp, or has no TempFrom. Only a skill
            // held purely by covering is charged to the covered player. Example: A fills in for B
            // and uses B's overwatch, so the use goes on B's UsedToday.
            if (record == null || record.LevelOf(node) > 0 || record.Perks.Contains(node)
                || record.Temp == null || !record.Temp.Contains(node) || string.IsNullOrEmpty(record.TempFrom))
            {
                return record;
            }
            // The host looks up records with Host.Find and clients with Client.Record. If the
            // owner cannot be found, the use falls back to the filler's own record.
            PlayerRecord owner = host ? Host.Find(record.TempFrom) : Client.Record(record.TempFrom);
            return owner ?? record;
        }

        // How often a skill was used today.
        private static int Used(PlayerRecord record, string kind)
        {
            // A null record or a null list counts as zero uses. The count is a plain scan of kind
            // strings, so each appended entry is one use.
            if (record?.UsedToday == null) { return 0; }
            int used = 0;
            foreach (string entry in record.UsedToday) { if (entry == kind) { used++; } }
            return used;
        }

        private static int Left(PlayerRecord record, string node, string kind, int perDay)
        {
            // Always resolves the payer with the client lookup, for prompts and charge displays.
            // Clamped at zero. Example: perDay 3 with 4 recorded uses gives 0, not -1.
            return Mathf.Max(0, perDay - Used(UsesOf(record, node, false), kind));
        }

        private static void Spend(PlayerRecord payer, string kind, Skill skill)
        {
            // A null payer is skipped silently. Otherwise the kind is appended and every record is
            // broadcast, so clients' Left counts update.
            if (payer == null) { return; }
            payer.UsedToday ??= new List<string>();
            payer.UsedToday.Add(kind);
            Host.Broadcast();
        }

        /// <summary>
        /// The host passes its own record. Clients pass null and use Client.LevelOf instead. The
        /// rank is clamped to 1..4, so an unranked player throws as rank 1. Example: rank 3 gives
        /// 20 m, and a two-handed item gives 20 × 0.6 = 12 m.
        /// </summary>
        private static float Reach(PlayerControllerB player, PlayerRecord record, GrabbableObject item)
        {
            int rank = Mathf.Clamp(record?.LevelOf("heave") ?? Client.LevelOf(player, "heave"), 1, HeaveReach.Length);
            float reach = HeaveReach[rank - 1];
            return item != null && item.itemProperties != null && item.itemProperties.twoHanded
                ? reach * TwoHandedShare : reach;
        }

        private static bool ThrowLanding(PlayerControllerB player, Aim aim, float reach, out Vector3 landing, out Collider on)
        {
            StartOfRound round = StartOfRound.Instance;
            // Aims along the flattened view direction. If the camera points nearly straight up or
            // down, the flattened vector is almost zero and the body's forward is used instead.
            Vector3 forward = aim.View != null ? aim.View.forward : player.gameplayCamera.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) { forward = player.transform.forward; }
            forward.Normalize();

            // With nothing under the crosshair, the throw goes 0.1 m short of full reach. Example:
            // reach 15 gives 14.9 m.
            float distance = reach - HeaveSlack / 10f;
            // When the aim hits something, the horizontal distance to that point is used, clamped
            // between HeaveMin (2 m) and reach minus 0.1 m.
            if (aim.PointAt >= 0f)
            {
                Vector3 to = aim.Point - player.transform.position;
                to.y = 0f;
                distance = Mathf.Clamp(to.magnitude, HeaveMin, reach - HeaveSlack / 10f);
            }

            // The throw is traced from 1.4 m above the feet. The linecast ends 0.4 m above the
            // target so that low floor bumps do not count as walls.
            Vector3 from = player.transform.position + Vector3.up * 1.4f;
            Vector3 end = from + forward * distance;
            int ground = round.collidersAndRoomMaskAndDefault;
            if (Physics.Linecast(from, end + Vector3.up * 0.4f, out RaycastHit wall, ground, QueryTriggerInteraction.Ignore))
            {
                // On hitting a wall, the end point is pulled 0.4 m back toward the thrower so the
                // landing stays on the near side.
                end = wall.point - forward * 0.4f;
            }
            // Searches down up to DropSearch (300 m) for a floor. If none is found, the method
            // returns false with the unsupported end point, and FindHeave reports NO FLOOR.
            if (Physics.Raycast(end, Vector3.down, out RaycastHit hit, DropSearch, ground, QueryTriggerInteraction.Ignore))
            {
                landing = hit.point;
                on = hit.collider;
                return true;
            }
            landing = end;
            on = null;
            return false;
        }

        // Whether the item sits in a reserved item slot, looked up by reflection so that mod stays optional.
        private static readonly Type ReservedData = AccessTools.TypeByName(
            "ReservedItemSlotCore.Data.ReservedPlayerData");
        /// <summary>
        /// Both reflection handles stay null when the type is absent, and Reserved then treats
        /// every item as unreserved.
        /// </summary>
        private static readonly FieldInfo ReservedAll = ReservedData != null
            ? AccessTools.Field(ReservedData, "allPlayerData") : null;
        private static readonly MethodInfo ReservedHas = ReservedData != null
            ? AccessTools.Method(ReservedData, "IsItemInReservedItemSlot", new[] { typeof(GrabbableObject) }) : null;

        private static bool Reserved(PlayerControllerB holder, GrabbableObject item)
        {
            // Returns false when the reflection lookups failed or no holder is given.
            if (ReservedAll == null || ReservedHas == null || holder == null) { return false; }
            try
            {
                // allPlayerData is read as a static field and handled as an IDictionary keyed by
                // the player controller.
                var all = ReservedAll.GetValue(null) as IDictionary;
                return all != null && all.Contains(holder)
                    && ReservedHas.Invoke(all[holder], new object[] { item }) is true;
            }
            catch (Exception) { return false; }
        }

        private static bool Heavable(GrabbableObject item, PlayerControllerB holder)
        {
            // Rules out ragdoll bodies, stun grenades, soccer balls, cave dweller props and items
            // in a reserved slot. Shippable narrows this further for Express Delivery.
            return item != null && item.itemProperties != null
                && item is not RagdollGrabbableObject && item is not StunGrenadeItem
                && item is not SoccerBallProp && item is not CaveDwellerPhysicsProp
                && !Reserved(holder, item);
        }

        // Why the carrier cannot heave right now, or null.
        private static string Unsteady(PlayerControllerB player)
        {
            // Checked in order, and the first state that matches supplies the blocked label.
            if (player.isClimbingLadder) { return "HEAVE  ·  OFF THE LADDER FIRST"; }
            if (player.isFallingFromJump || player.isFallingNoJump) { return "HEAVE  ·  NOT IN THE AIR"; }
            if (player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation
                || player.inAnimationWithEnemy != null) { return "HEAVE  ·  NOT NOW"; }
            return null;
        }

        private static bool Floor(Vector3 point, Vector3 from, out Vector3 floor, out Collider on)
        {
            // Moves the point 0.3 m horizontally toward from, then casts down from 0.5 m above it
            // for up to FloorSearch (6 m). FindHeave passes the same vector for both arguments, so
            // there the offset is zero and no nudge happens.
            Vector3 toFrom = from - point;
            toFrom.y = 0f;
            if (toFrom.sqrMagnitude > 0.0001f) { point += toFrom.normalized * 0.3f; }
            if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, FloorSearch,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                floor = hit.point;
                on = hit.collider;
                return true;
            }
            floor = point;
            on = null;
            return false;
        }

        /// <summary>
        /// Shared by the client with half slack (0.5 m) and the host with full slack (1 m), so a
        /// landing the client accepts clears the host's range checks.
        /// </summary>
        private static string HeaveCheck(PlayerControllerB by, GrabbableObject item, Vector3 landing, Collider on, float slack)
        {
            StartOfRound round = StartOfRound.Instance;
            if (by.isInHangarShipRoom || by.isInElevator) { return "NOT OUT OF THE SHIP"; }
            // The landing is tested 0.2 m above the floor, so a point resting on the ship floor
            // falls inside the bounds.
            if (round.shipBounds != null && round.shipBounds.bounds.Contains(landing + Vector3.up * 0.2f))
            {
                return "NOT INTO THE SHIP";
            }
            if (on != null && on.GetComponentInParent<VehicleController>() != null)
            {
                return "NOT ONTO THE CRUISER";
            }
            Vector3 to = landing - by.transform.position;
            to.y = 0f;
            // The host rates reach from its own record of the thrower, while clients use their
            // local level. Example: reach 15 with host slack 1 allows up to 16 m, and the minimum
            // is 2 − 1 = 1 m.
            if (to.magnitude > Reach(by, Host.IsHost ? Host.Find(Host.IdOf(by)) : null, item) + slack) { return "TOO FAR"; }
            if (to.magnitude < HeaveMin - slack) { return "TOO CLOSE"; }
            return null;
        }

        private static Use FindHeave(Aim aim)
        {
            // A null return shows no prompt at all. A Use with Blocked set shows its label as the
            // reason the heave cannot happen.
            GrabbableObject item = aim.Held;
            if (item == null || !Heavable(item, aim.Player)) { return null; }

            string blocked = Unsteady(aim.Player);
            if (blocked != null) { return new Use { Thing = HeaveSpot, Blocked = true, Label = blocked }; }

            long id = NetId(item);
            // Without a spawned network id the host could not identify the item, so no prompt is
            // offered.
            if (id == 0L) { return null; }
            // Client-side repeat guard: the same item cannot be offered again within SameItem (6
            // s) of this machine throwing it.
            if (ThrownHere.TryGetValue(id, out float thrown) && Time.time - thrown < SameItem)
            {
                return new Use { Thing = HeaveSpot, Blocked = true, Label = "HEAVE  ·  NOT THAT ONE AGAIN YET" };
            }

            float reach = Reach(aim.Player, null, item);
            // A teammate under the crosshair within reach plus 1 m turns the throw into a pass to
            // their feet.
            PlayerControllerB mate = aim.Teammate != null && aim.TeammateAt <= reach + HeaveSlack
                ? aim.Teammate : null;

            Vector3 landing;
            Collider on;
            bool found;
            if (mate != null)
            {
                Vector3 back = aim.Player.transform.position - mate.transform.position;
                back.y = 0f;
                // The landing spot sits AtTeammate (0.6 m) from the teammate on the thrower's
                // side. If both stand on the same spot, the direction is zero and the teammate's
                // own position is used.
                Vector3 from = mate.transform.position + (back.sqrMagnitude > 0.0001f ? back.normalized : Vector3.zero) * AtTeammate;
                found = Floor(from, from, out landing, out on);
            }
            else { found = ThrowLanding(aim.Player, aim, reach, out landing, out on); }

            // The client checks with half slack. A missing floor skips the range checks and blocks
            // directly.
            string why = found ? HeaveCheck(aim.Player, item, landing, on, HeaveSlack / 2f) : "NO FLOOR";
            // Recording the frame keeps the aim marker alive. HeaveAimTick hides it once this
            // method stops running.
            _heaveAimFrame = Time.frameCount;
            // The whole-metre distance feeds the cached HEAVE label. Example: 12.6 m shows as "13
            // m".
            int meters = Mathf.RoundToInt(Vector3.Distance(aim.Player.transform.position, landing));
            string label = why != null ? HeaveWhy(why) : mate != null ? HeaveTo(mate) : HeaveLabel(meters);
            // The marker shows the refusal reason in the Off style, or HEAVE in the Main style
            // when the throw is allowed.
            Markers.Show("heave:aim", landing, null, why != null ? why : "HEAVE", why != null ? Ui.Off : Ui.Main,
                0.5f, why == null);

            // The Thing is the teammate or the shared HeaveSpot sentinel.
            if (why != null) { return new Use { Thing = mate != null ? (object)mate : HeaveSpot, Blocked = true, Label = label }; }

            // Target is the teammate's slot or -1. HostHeave reads any Target of 0 or more as a
            // pass to that player.
            return new Use
            {
                Thing = mate != null ? (object)mate : HeaveSpot, Id = id, Point = landing,
                Target = mate != null ? SlotOf(mate) : -1, Label = label,
            };
        }

        // Labels are cached so the per-frame aim does not build a new string each time.
        private static readonly Dictionary<int, string> HeaveLabels = new Dictionary<int, string>();
        private static readonly Dictionary<string, string> HeaveToLabels = new Dictionary<string, string>();

        private static string HeaveLabel(int meters)
        {
            // One string per whole-metre value, built on first use and reused after that.
            if (!HeaveLabels.TryGetValue(meters, out string text)) { HeaveLabels[meters] = text = $"HEAVE  ·  {meters} m"; }
            return text;
        }

        private static string HeaveTo(PlayerControllerB mate)
        {
            // Keyed by username, so each teammate's label is built once.
            if (!HeaveToLabels.TryGetValue(mate.playerUsername, out string text))
            {
                HeaveToLabels[mate.playerUsername] = text = "HEAVE TO " + Name(mate);
            }
            return text;
        }

        private static readonly Dictionary<string, string> HeaveWhyLabels = new Dictionary<string, string>();

        private static string HeaveWhy(string why)
        {
            // Keyed by the refusal reason, so each blocked label is built once.
            if (!HeaveWhyLabels.TryGetValue(why, out string text)) { HeaveWhyLabels[why] = text = "HEAVE  ·  " + why; }
            return text;
        }

        private static void HeaveAimTick()
        {
            // FindHeave stamps the frame each time it runs. If that was this frame or the last
            // one, the marker stays up. Example: stamped at frame 100, so frame 101 keeps it and
            // frame 102 hides it, once.
            if (Time.frameCount - _heaveAimFrame <= 1) { _heaveAimShown = true; return; }
            if (_heaveAimShown) { _heaveAimShown = false; Markers.Hide("heave:aim"); }
        }

        // Whether a point is inside the facility: nearer an inside AI node than an outside one.
        private static bool InsideAt(Vector3 point, bool otherwise)
        {
            // Falls back to the caller's value when either node list is missing or empty. Squared
            // distances can be compared directly because only their order matters.
            RoundManager round = RoundManager.Instance;
            if (round == null || round.insideAINodes == null || round.insideAINodes.Length == 0
                || round.outsideAINodes == null || round.outsideAINodes.Length == 0) { return otherwise; }
            return Nearest(round.insideAINodes, point) < Nearest(round.outsideAINodes, point);
        }

        private static float Nearest(GameObject[] nodes, Vector3 point)
        {
            // Returns float.MaxValue for a null or all-null list, so that side never counts as
            // nearer.
            float best = float.MaxValue;
            if (nodes == null) { return best; }
            foreach (GameObject node in nodes)
            {
                if (node != null) { best = Mathf.Min(best, (node.transform.position - point).sqrMagnitude); }
            }
            return best;
        }

        private static string HostHeave(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // The host reads the item from the thrower's hands and checks its network id against
            // the request, so a client cannot name an item it does not hold.
            GrabbableObject item = by.currentlyHeldObjectServer;
            if (item == null || NetId(item) != ask.Id) { return "NOT IN YOUR HANDS"; }
            if (!Heavable(item, by)) { return "CAN'T THROW THAT"; }
            if (by.isClimbingLadder) { return "OFF THE LADDER FIRST"; }

            if (ask.Target >= 0)
            {
                // A pass must name a live player other than the thrower.
                PlayerControllerB mate = PlayerAt(ask.Target);
                if (!Alive(mate) || mate == by) { return "NO TARGET"; }
                // The landing must lie within 2 m of that player.
                if (Vector3.Distance(mate.transform.position, ask.Point) > 2f)
                {
                    return "NOT AT THEIR FEET";
                }
            }

            // The host finds its own floor under the requested point, casting down 2 m from 0.5 m
            // above it, and uses that hit rather than the client's landing.
            if (!Physics.Raycast(ask.Point + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor, 2f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return "NO FLOOR";
            }
            Vector3 landing = floor.point;

            // Full slack on the host gives a client's rounding and movement room to pass.
            string why = HeaveCheck(by, item, landing, floor.collider, HeaveSlack);
            if (why != null) { return why; }

            // A landing judged on the other side of the facility boundary from the thrower is
            // refused. Where the AI nodes are missing, InsideAt returns the thrower's own flag and
            // this test passes.
            if (InsideAt(landing, by.isInsideFactory) != by.isInsideFactory) { return "NOT THROUGH THE ENTRANCE"; }
            // Host cooldown of 2.5 s per player, a little below the client's 3 s wait.
            if (!HostReady(record, "heave", HeaveHostWait)) { return "NOT READY"; }

            // The per-player, per-item repeat guard uses 5.5 s on the host. Any request that
            // passes the client's 6 s guard also clears this one.
            string key = record.Id + ":" + ask.Id;
            if (HostThrown.TryGetValue(key, out float last) && Time.time - last < SameItem - 0.5f)
            {
                return "NOT THAT ONE AGAIN YET";
            }
            // Cooldown and repeat timestamps are recorded only after every check has passed.
            HostMark(record, "heave");
            HostThrown[key] = Time.time;

            Plugin.Log.LogInfo($"CrewSkills: {by.playerUsername} heaves {ItemName(item)} {Vector3.Distance(by.transform.position, landing):0.0} m");

            // Heave spends no daily charge. A carries the host-checked landing that every
            // ShowHeave arcs toward.
            Abilities.Approve(record, new Skill
            {
                Kind = "heave", By = SlotOf(by), Id = ask.Id, Target = ask.Target, A = landing,
            });
            return null;
        }

        private static void ShowHeave(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            GrabbableObject item = ItemOf(skill.Id);
            if (by == null || item == null) { return; }

            // The arc is keyed by the item and stamped with Marked. If the item never starts
            // falling, ArcTick drops the entry after 3 s.
            Arcs[item] = new Arc { Land = skill.A, Marked = Time.time };

            // Every machine hears the throw.
            AudioClip[] shoves = StartOfRound.Instance.playerShoveSFX;
            // The shove sound plays on the thrower's movement audio when the clip list and the
            // audio source are present.
            if (shoves != null && shoves.Length > 0 && shoves[0] != null && by.movementAudio != null)
            {
                by.movementAudio.PlayOneShot(shoves[0], 0.6f);
            }
            // Only the thrower's own machine drops the item. Other machines only hold the arc for
            // when the fall reaches them.
            if (by != Client.Local) { return; }

            // If the item left the thrower's hands between request and approval, the arc is
            // dropped and nothing is thrown.
            if (by.currentlyHeldObjectServer != item || by.isGrabbingObjectAnimation || !by.isHoldingObject)
            {
                Arcs.Remove(item);
                Plugin.Log.LogInfo("CrewSkills: the heave was approved after the item left your hands");
                return;
            }

            // Stamps the client repeat guard, then discards the item at a floor position found
            // from 0.3 m above the landing. ArcFall then replaces the resulting fall curve with
            // the lob.
            ThrownHere[skill.Id] = Time.time;
            by.DiscardHeldObject(true, null, item.GetItemFloorPosition(skill.A + Vector3.up * 0.3f), true);
            HudLane.Status("HEAVE!", Ui.Main, 1f, false, null);
        }

        // Replaces the drop curve of a heaved item with a lob from the thrower to the landing spot.
        [HarmonyPrefix, HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallWithCurve))]
        private static bool ArcFall(GrabbableObject __instance)
        {
            // An item shipped by Express Delivery drops from just above the pad.
            if (Expressed.Count > 0 && Expressed.TryGetValue(__instance, out float shown))
            {
                // Each entry is removed at the item's first fall frame. Entries older than 5 s are
                // ignored, and in both cases the game's own fall curve runs.
                Expressed.Remove(__instance);
                if (Time.time - shown < 5f) { OntoPad(__instance); }
                return true;
            }

            // Items with no pending arc keep the game's normal fall.
            if (Arcs.Count == 0 || !Arcs.TryGetValue(__instance, out Arc arc)) { return true; }

            Transform parent = __instance.transform.parent;
            if (!arc.Flying)
            {
                // targetFloorPosition is local to the item's parent, so it is turned into world
                // space before the comparison with the landing.
                Vector3 to = parent != null ? parent.TransformPoint(__instance.targetFloorPosition) : __instance.targetFloorPosition;
                // The arc only claims a fall that has just begun (fallTime up to 0.05) and ends
                // within 1.5 m of the approved landing. Anything else is an ordinary drop, and the
                // arc is discarded.
                if (__instance.fallTime > 0.05f || Vector3.Distance(to, arc.Land) > 1.5f)
                {
                    // The original curve has run, or it is not this arc.
                    Arcs.Remove(__instance);
                    return true;
                }

                // Start, end, duration and height are captured once, on the first claimed frame,
                // and reused for the rest of the flight.
                arc.Flying = true;
                arc.Start = Time.time;
                arc.From = parent != null ? parent.TransformPoint(__instance.startFallingPosition) : __instance.startFallingPosition;
                arc.To = to;
                float span = Vector3.Distance(arc.From, arc.To);
                // Duration and lift grow with distance. Example: a 20 m span flies for 0.35 + 0.7
                // = 1.05 s and rises 1.2 + 3 = 4.2 m above the higher end.
                arc.Seconds = 0.35f + 0.035f * span;
                arc.Peak = 1.2f + 0.15f * span;
            }

            // t runs from 0 to 1 over the flight time and is clamped.
            float t = Mathf.Clamp01((Time.time - arc.Start) / arc.Seconds);
            if (t >= 1f)
            {
                // Setting the item exactly on its floor target with fallTime 1 completes the fall
                // as the game would.
                __instance.transform.localPosition = __instance.targetFloorPosition;
                __instance.fallTime = 1f;
                __instance.hasHitGround = false;
                Arcs.Remove(__instance);
                // For two-handed items, the item's owner raises a noise at the landing, with
                // radius 12 and loudness 0.6.
                if (__instance.IsOwner && __instance.itemProperties.twoHanded && RoundManager.Instance != null)
                {
                    RoundManager.Instance.PlayAudibleNoise(arc.To, 12f, 0.6f, 0, false, 941);
                }
                return false;
            }

            // A parabola peaking above the higher of both ends.
            float apex = Mathf.Max(arc.From.y, arc.To.y) + arc.Peak;
            Vector3 point = Vector3.Lerp(arc.From, arc.To, t);
            // The bump is zero at both ends and largest at t = 0.5, where it lifts the straight
            // line exactly to the apex. Example: ends at y 0 and 2 with Peak 3 give apex 5 and
            // midpoint 1, so 4 × 4 × 0.25 = 4 is added, reaching y 5.
            point.y += 4f * (apex - (arc.From.y + arc.To.y) * 0.5f) * t * (1f - t);
            __instance.transform.position = point;
            // Spins the item 540° per second around the vertical axis while it flies.
            __instance.transform.Rotate(0f, 540f * Time.deltaTime, 0f);
            __instance.hasHitGround = true;
            // fallTime is held below 1 until the last frame, so the game does not treat the fall
            // as finished mid-flight.
            __instance.fallTime = Mathf.Min(t, 0.99f);
            return false;
        }

        /// <summary>
        /// Scratch list, so entries can be removed after iterating Arcs rather than during the
        /// loop.
        /// </summary>
        private static readonly List<GrabbableObject> ArcBuffer = new List<GrabbableObject>();

        private static void ArcTick()
        {
            // Skips all work while no arcs exist.
            if (Arcs.Count == 0) { return; }
            ArcBuffer.Clear();
            foreach (KeyValuePair<GrabbableObject, Arc> pair in Arcs)
            {
                // Drops arcs whose item was destroyed, arcs that never took off within 3 s of
                // approval, and flights that ended more than 3 s ago.
                if (pair.Key == null
                    || Time.time - (pair.Value.Flying ? pair.Value.Start + pair.Value.Seconds : pair.Value.Marked) > 3f)
                {
                    ArcBuffer.Add(pair.Key);
                }
            }
            foreach (GrabbableObject item in ArcBuffer) { Arcs.Remove(item); }
        }

        /// <summary>
        /// Maps each item shipped by Express Delivery to the time ShowExpress saw it. ArcFall reads
        /// and removes these entries.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, float> Expressed = new Dictionary<GrabbableObject, float>();
        /// <summary>
        /// A sentinel object used as the Use target for Express Delivery, which has no scene object
        /// to point at.
        /// </summary>
        private static readonly object ExpressTarget = new object();
        /// <summary>
        /// A ref accessor to the teleporter's private cooldownTime, used both to read the time left
        /// and to set a full cooldown.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShipTeleporter, float> Cooldown = AccessTools.FieldRefAccess<ShipTeleporter, float>("cooldownTime");

        private static ShipTeleporter Teleporter(bool inverse)
        {
            // Returns the cached teleporter of the requested kind. All teleporters are scanned
            // again every 2 s, or sooner when the cached one has been destroyed.
            ShipTeleporter cached = inverse ? _inverse : _teleporter;
            // The object cast and Unity's overloaded == together detect a reference that is still
            // held but whose Unity object is destroyed.
            if (Time.time >= _nextTeleporters || ((object)cached != null && cached == null))
            {
                _nextTeleporters = Time.time + 2f;
                _inverse = null;
                _teleporter = null;
                foreach (ShipTeleporter tp in Object.FindObjectsOfType<ShipTeleporter>())
                {
                    // If several teleporters of one kind exist, the last one found is kept.
                    if (tp.isInverseTeleporter) { _inverse = tp; }
                    else { _teleporter = tp; }
                }
                cached = inverse ? _inverse : _teleporter;
            }
            return cached;
        }

        private static int FillIns(PlayerRecord record)
        {
            // Rank clamped to 1..3, and a null record counts as rank 1. Example: rank 2 allows two
            // covers a day.
            return Mathf.Clamp(record?.LevelOf("fill_in") ?? 1, 1, 3);
        }

        private static int ExpressUses(PlayerRecord record)
        {
            // Same clamp as FillIns: one to three Express Deliveries a day by rank.
            return Mathf.Clamp(record?.LevelOf("express_delivery") ?? 1, 1, 3);
        }

        private static bool Shippable(GrabbableObject item, PlayerControllerB holder)
        {
            // The apparatus (LungProp) cannot be shipped, even though it can be heaved.
            return Heavable(item, holder) && item is not LungProp;
        }

        // Why Express Delivery cannot be used right now, or null.
        private static string ExpressBlock(PlayerControllerB player, GrabbableObject item, PlayerRecord me)
        {
            // Checked in order, so the first reason that applies is the one shown.
            if (player.isInHangarShipRoom || player.isInElevator) { return "EXPRESS  ·  NOT FROM THE SHIP"; }
            if (!Shippable(item, player)) { return "EXPRESS  ·  NOT THIS ONE"; }
            // Only the local record is checked here. A null record skips the daily limit and
            // leaves it to the host.
            if (me != null && Left(me, "express_delivery", "express", ExpressUses(me)) <= 0)
            {
                return "EXPRESS  ·  USED TODAY";
            }
            ShipTeleporter tp = Teleporter(false);
            if (tp == null) { return "NO TELEPORTER"; }
            if (!tp.buttonTrigger.interactable)
            {
                // The remaining cooldown is rounded up and clamped to 1..60 to index the 61-slot
                // WaitLabels cache. Example: 7.2 s left gives index 8 and the label "… 8 s".
                int seconds = Mathf.Clamp(Mathf.CeilToInt(Cooldown(tp)), 1, WaitLabels.Length - 1);
                return WaitLabels[seconds] ?? (WaitLabels[seconds] = $"TELEPORTER NOT READY  ·  {seconds} s");
            }
            return null;
        }

        private static Use FindExpress(Aim aim)
        {
            GrabbableObject item = aim.Held;
            // Offered only while the player is holding an item and looking up.
            if (item == null || !aim.LookingUp) { return null; }
            string blocked = ExpressBlock(aim.Player, item, Client.Me);
            if (blocked != null) { return new Use { Thing = ExpressTarget, Blocked = true, Label = blocked }; }
            long id = NetId(item);
            // An unspawned item offers nothing, because the host could not identify it.
            return id == 0L ? null : new Use { Thing = ExpressTarget, Id = id, Label = "EXPRESS DELIVERY" };
        }

        // Shows the Express Delivery prompt while the holder looks up.
        private static void ExpressPrompt()
        {
            PlayerControllerB local = Client.Local;
            // Nothing is drawn while the HUD is busy or while the Skill key is held.
            if (!Alive(local) || local.gameplayCamera == null || Hud.Busy || Plugin.Keys.Skill.IsPressed()) { return; }
            GrabbableObject item = local.currentlyHeldObjectServer;
            // LookUp requires the view's vertical component to be at least 0.94, roughly 70° above
            // the horizon. Players who do not own the node get no prompt.
            if (item == null || local.gameplayCamera.transform.forward.y < LookUp
                || local.isInHangarShipRoom || local.isInElevator || !Client.Owns(local, "express_delivery")) { return; }
            PlayerRecord me = Client.Me;
            // No prompt once no daily use is left. Otherwise the reticle shows the first blocking
            // reason, or the key hint.
            if (!Shippable(item, local) || (me != null && Left(me, "express_delivery", "express", ExpressUses(me)) <= 0))
            {
                return;
            }
            Reticle.Legacy(ExpressBlock(local, item, me)
                ?? "EXPRESS  ·  " + Keybinds.Name(Plugin.Keys.Skill).ToUpperInvariant() + " + LMB");
        }

        private static string HostExpress(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            if (by.isInHangarShipRoom || by.isInElevator) { return "NOT FROM THE SHIP"; }
            GrabbableObject item = by.currentlyHeldObjectServer;
            if (item == null || NetId(item) != ask.Id) { return "NOT IN YOUR HANDS"; }
            // The apparatus gets its own refusal text.
            if (!Shippable(item, by)) { return item is LungProp ? "NOT THE APPARATUS" : "CAN'T SHIP THAT"; }
            PlayerRecord payer = UsesOf(record, "express_delivery", true);
            // The count comes from the payer, through UsesOf, but the limit from the requester's
            // own rank. Example: rank 2 while two uses are already logged gives USED TODAY.
            if (Used(payer, "express") >= ExpressUses(record)) { return "USED TODAY"; }
            ShipTeleporter tp = Teleporter(false);
            if (tp == null) { return "NO TELEPORTER"; }
            if (!tp.buttonTrigger.interactable) { return "TELEPORTER NOT READY"; }

            // X carries the scrap value and Text the item name, for the pad marker and the SHIPPED
            // line on clients.
            Skill skill = new Skill { Kind = "express", By = SlotOf(by), Id = ask.Id, X = item.scrapValue, Text = ItemName(item) };
            Plugin.Log.LogInfo($"CrewSkills: {by.playerUsername} ships {skill.Text} (${item.scrapValue}) by Express Delivery");
            Abilities.Approve(record, skill);
            // The charge is spent after approval, on the payer chosen by UsesOf.
            Spend(payer, "express", skill);
            return null;
        }

        // Every machine plays the teleporter and marks the pad; the holder drops the item there.
        private static void ShowExpress(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            GrabbableObject item = ItemOf(skill.Id);
            if (by == null || item == null) { return; }
            ShipTeleporter tp = Teleporter(false);
            AudioClip beam = tp != null ? tp.teleporterBeamUpSFX : null;
            if (tp != null)
            {
                // Puts the teleporter on its full cooldown and disables its button, as if it had
                // just been used.
                Cooldown(tp) = tp.cooldownAmount;
                tp.buttonTrigger.interactable = false;
                if (beam != null && tp.shipTeleporterAudio != null)
                {
                    tp.shipTeleporterAudio.PlayOneShot(beam);
                }
            }
            // The beam particles and sound play on the shipping player as well as at the
            // teleporter.
            if (by.beamUpParticle != null) { by.beamUpParticle.Play(); }
            if (beam != null && by.movementAudio != null) { by.movementAudio.PlayOneShot(beam); }

            // The item is marked as no longer in the facility.
            item.isInFactory = false;

            // Uses the teleporter's pad, or the ship's elevator transform when there is no
            // teleporter or pad.
            Vector3 pad = tp != null && tp.teleporterPosition != null ? tp.teleporterPosition.position : StartOfRound.Instance.elevatorTransform.position;
            Markers.Show("express:" + skill.Id, pad, null, $"DELIVERY ${Mathf.RoundToInt(skill.X)}", Ui.Main, 10f, false, Vector3.up * 0.6f);
            // An item still held or still falling is recorded, so ArcFall can restart its fall
            // from above the pad. An item already at rest in the ship is snapped onto its floor
            // target.
            if (item.isHeld || item.fallTime < 1f)
            {
                Expressed[item] = Time.time;
            }
            else if (item.isInElevator)
            {
                item.transform.localPosition = item.targetFloorPosition;
            }

            // Only the holder's machine drops the item.
            if (by == Client.Local) { Ship(by, item, pad, skill); }
        }

        private static void Ship(PlayerControllerB by, GrabbableObject item, Vector3 pad, Skill skill)
        {
            // If the item left the holder's hands before approval arrived, the pending entry is
            // removed and nothing ships.
            if (by.currentlyHeldObjectServer != item || by.isGrabbingObjectAnimation || !by.isHoldingObject)
            {
                Expressed.Remove(item);
                Plugin.Log.LogInfo("CrewSkills: the Express Delivery was approved after the item left your hands");
                return;
            }
            // A small random offset on the pad, so shipped items do not stack on one spot.
            Vector3 nudge = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
            // The drop point is up to 0.3 m off the pad centre on each axis and 0.6 m above it,
            // passed through the item's floor search.
            Vector3 at = item.GetItemFloorPosition(pad + nudge + Vector3.up * 0.6f);

            // The player is marked as inside the ship just for the discard, so the drop is made
            // with ship flags set. The finally block restores both flags even if the discard
            // throws.
            bool wasInElevator = by.isInElevator, wasInShipRoom = by.isInHangarShipRoom;
            by.isInElevator = by.isInHangarShipRoom = true;
            try { by.DiscardHeldObject(true, null, at, true); }
            finally
            {
                by.isInElevator = wasInElevator;
                by.isInHangarShipRoom = wasInShipRoom;
            }
            HudLane.Status($"SHIPPED: {skill.Text} (${Mathf.RoundToInt(skill.X)})", Ui.Main, 3f, true, Cue.Tip);
        }

        private static void OntoPad(GrabbableObject item)
        {
            Transform parent = item.transform.parent;
            // Lifts along the world up direction expressed in the parent's space, because the fall
            // positions are local to the parent.
            Vector3 lift = parent != null ? parent.InverseTransformDirection(Vector3.up) : Vector3.up;
            // Starting the fall 0.6 m above the floor target makes the item drop from just above
            // the pad instead of from the holder's hand.
            item.startFallingPosition = item.targetFloorPosition + lift * 0.6f;
        }

        // ---- overwatch -------------------------------------------------------------------------

        private static readonly float[] WatchTime = { 45f, 60f, 90f };
        private static readonly Dictionary<string, string> WatchLabels = new Dictionary<string, string>();

        // Whether the aim rests on the radar monitor.
        internal static bool OnMonitor(Aim aim, ManualCameraRenderer screen)
        {
            // Accepts either an aim point inside the screen bounds, grown by MonitorSlack (0.5 m)
            // on each side, or a view within 4 m of the bounds centre and within 35° of it.
            if (screen.mesh == null) { return false; }
            Bounds zone = screen.mesh.bounds;
            zone.Expand(2f * MonitorSlack);
            if (aim.PointAt >= 0f && zone.Contains(aim.Point)) { return true; }
            Vector3 to = zone.center - aim.View.position;
            return to.magnitude <= MonitorReach && Vector3.Angle(aim.View.forward, to) <= MonitorCone;
        }

        private static Use FindOverwatch(Aim aim)
        {
            ManualCameraRenderer screen = StartOfRound.Instance.mapScreen;
            // Only from inside the ship. The inverse teleporter button is excluded here, so
            // Insertion takes that aim instead.
            if (!aim.Player.isInHangarShipRoom || screen == null || AtInverseButton(aim) || !OnMonitor(aim, screen)) { return null; }

            PlayerRecord me = Client.Me;
            // A null local record skips this limit and leaves it to the host.
            if (me != null && Left(me, "overwatch", "overwatch", WatchesPerDay) <= 0)
            {
                return new Use { Thing = screen, Blocked = true, Label = "OVERWATCH  ·  NONE LEFT TODAY" };
            }
            // The watch always targets whoever the radar monitor currently shows.
            PlayerControllerB mate = screen.targetedPlayer;
            if (mate == null || mate == aim.Player) { return new Use { Thing = screen, Blocked = true, Label = "OVERWATCH  ·  THE RADAR SHOWS NO TEAMMATE" }; }
            if (!Alive(mate)) { return new Use { Thing = screen, Blocked = true, Label = "OVERWATCH  ·  NO SIGNAL" }; }
            if (mate.isInHangarShipRoom) { return new Use { Thing = screen, Blocked = true, Label = "OVERWATCH  ·  THEY'RE ON THE SHIP" }; }
            if (!WatchLabels.TryGetValue(mate.playerUsername, out string label)) { WatchLabels[mate.playerUsername] = label = "OVERWATCH  ·  " + Name(mate); }
            return new Use { Thing = screen, Target = SlotOf(mate), Label = label };
        }

        private static string HostOverwatch(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            StartOfRound round = StartOfRound.Instance;
            if (!by.isInHangarShipRoom) { return "FROM THE SHIP"; }
            PlayerRecord payer = UsesOf(record, "overwatch", true);
            // Counted against the payer from UsesOf, with a fixed limit of three.
            if (Used(payer, "overwatch") >= WatchesPerDay) { return "NONE LEFT TODAY"; }

            PlayerControllerB mate = PlayerAt(ask.Target);
            // The named player must be the one the host's radar shows right now, not merely the
            // one the client saw.
            if (round.mapScreen == null || mate == null || round.mapScreen.targetedPlayer != mate)
            {
                return "NOT ON THE RADAR";
            }
            if (!Alive(mate) || mate == by) { return "NO TARGET"; }
            if (mate.isInHangarShipRoom) { return "THEY'RE ON THE SHIP"; }
            if (!HostReady(record, "overwatch", 1f))
            {
                return "NOT READY";
            }
            // Duration by the requester's rank, clamped to 1..3. Example: rank 2 gives 60 s.
            float duration = WatchTime[Mathf.Clamp(record.LevelOf("overwatch"), 1, 3) - 1];

            HostMark(record, "overwatch");
            // Host watches are keyed by the watched player's slot. A new watch replaces any
            // earlier one on that player, with fresh Seen and Warned sets.
            HostWatches[ask.Target] = new HostWatch { By = SlotOf(by), Until = Time.time + duration };

            // X carries the duration, so clients use the host's value.
            Skill skill = new Skill { Kind = "overwatch", By = SlotOf(by), Target = ask.Target, X = duration };
            Plugin.Log.LogInfo($"CrewSkills: {by.playerUsername} watches over {mate.playerUsername} for {duration} s");
            Abilities.Approve(record, skill);
            Spend(payer, "overwatch", skill);
            return null;
        }

        private static void ShowOverwatch(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            PlayerControllerB mate = PlayerAt(skill.Target);
            if (by == null || mate == null) { return; }

            // Falls back to WatchSeconds (45 s) when no duration was sent.
            float duration = skill.X > 0f ? skill.X : WatchSeconds;
            // A renewal is the same watcher extending a watch that is still running. In that case
            // the watched player is not told again.
            bool renewal = Watches.TryGetValue(skill.Target, out Watch existing) && existing.By == skill.By && Time.time < existing.Until;
            Watches[skill.Target] = new Watch { By = skill.By, Until = Time.time + duration };

            PlayerControllerB local = Client.Local;
            if (local == mate && !renewal)
            {
                HudLane.Lane("OVERWATCH", by.playerUsername + " is watching your back from the ship.", Ui.Main, false, false, 3f);
            }
            if (local == by)
            {
                Reticle.Countdown("OVERWATCH  ·  " + Name(mate), duration);
                // Resetting the readout timer makes ReadoutTick draw on the very next frame.
                _nextReadout = 0f;
            }
        }

        internal static bool Overwatched(PlayerControllerB player)
        {
            // True while the player is alive and a client watch on their slot has not yet expired.
            return Alive(player) && Watches.Count > 0 && Watches.TryGetValue(SlotOf(player), out Watch watch) && Time.time < watch.Until;
        }

        private static int Way(PlayerControllerB player, Vector3 point)
        {
            // Maps the signed flat angle to an index into LentDanger and LentExit: 0 ahead within
            // 35°, 3 behind beyond 145°, otherwise 1 for positive angles and 2 for negative.
            // Example: 90° gives 1, RIGHT.
            float angle = Hud.FlatAngle(player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform, point);
            if (Mathf.Abs(angle) < 35f) { return 0; }
            if (Mathf.Abs(angle) > 145f) { return 3; }
            return angle > 0f ? 1 : 2;
        }

        internal static void OpsExit(bool on, float meters = 0f, Vector3 corner = default)
        {
            PlayerControllerB local = Client.Local;
            // Turning it off, or having no local player, blanks the exit line.
            if (!on || local == null) { Hud.SetLine(HudLine.OpsExit, ""); return; }
            Hud.SetLine(HudLine.OpsExit, LentExit[Way(local, corner)], meters, Ui.Main);
        }

        /// <summary>
        /// _lentMonster is the threat being shown, and _lentUntil is when that warning lapses
        /// without a fresh sighting. The two shown flags stop the HUD line from being cleared on
        /// every frame.
        /// </summary>
        private static EnemyAI _lentMonster;
        private static float _nextLent;
        private static float _lentUntil;
        private static float _nextReadout;
        private static bool _lentShown;
        private static bool _readoutShown;
        /// <summary>
        /// Format strings indexed by Way. The {0} is filled by Hud.SetLine with the distance.
        /// </summary>
        private static readonly string[] LentDanger =
        {
            "DANGER  ·  {0} m  ·  AHEAD (OPS)", "DANGER  ·  {0} m  ·  RIGHT (OPS)", "DANGER  ·  {0} m  ·  LEFT (OPS)", "DANGER  ·  {0} m  ·  BEHIND YOU (OPS)",
        };
        private static readonly string[] LentExit =
        {
            "EXIT (OPS)  ·  {0} m  ·  AHEAD", "EXIT (OPS)  ·  {0} m  ·  RIGHT", "EXIT (OPS)  ·  {0} m  ·  LEFT", "EXIT (OPS)  ·  {0} m  ·  BEHIND",
        };
        /// <summary>
        /// Last sampled distance to each enemy, for closing-speed checks while this player is
        /// watched.
        /// </summary>
        private static readonly Dictionary<EnemyAI, float> LentSeen = new Dictionary<EnemyAI, float>();
        /// <summary>
        /// Enemies within ContactNear at the last readout, so only newcomers trigger the chime.
        /// ReadoutNow is the scratch set for the current pass.
        /// </summary>
        private static readonly HashSet<EnemyAI> ReadoutNear = new HashSet<EnemyAI>();
        private static readonly HashSet<EnemyAI> ReadoutNow = new HashSet<EnemyAI>();

        private static void SensesTick()
        {
            PlayerControllerB local = Client.Local;
            // A watched player gets the lent danger line unless they have danger_sense of their
            // own, which turns the lent line off. A player who is not watched gets the watcher's
            // readout instead.
            if (Overwatched(local))
            {
                if (Client.LevelOf(local, "danger_sense") >= 1)
                {
                    LentOff();
                }
                else
                {
                    LentTick(local);
                }
                return;
            }
            LentOff();
            ReadoutTick(local);
        }

        /// <summary>
        /// The samples and the threat are dropped every call, but the HUD line is blanked only
        /// once, when it was showing.
        /// </summary>
        private static void LentOff()
        {
            LentSeen.Clear();
            _lentMonster = null;
            if (!_lentShown) { return; }
            _lentShown = false;
            Hud.SetLine(HudLine.OpsDanger, "");
        }

        private static void LentTick(PlayerControllerB player)
        {
            float now = Time.time;
            // Enemies are resampled every SenseEvery (0.25 s). The HUD below updates every frame
            // with the chosen threat's live position.
            if (now >= _nextLent && RoundManager.Instance != null)
            {
                _nextLent = now + SenseEvery;
                EnemyAI closest = null;
                float near = float.MaxValue;
                foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
                {
                    // Dead enemies and daytime enemies are never warned about.
                    if (ai == null || ai.isEnemyDead || ai.enemyType == null || ai.enemyType.isDaytimeEnemy) { continue; }
                    float distance = Vector3.Distance(ai.transform.position, player.transform.position);
                    bool seen = LentSeen.TryGetValue(ai, out float before);
                    // The distance is recorded before the range check, so an enemy entering range
                    // already has an earlier sample.
                    LentSeen[ai] = distance;
                    if (distance > WatchRange) { continue; }
                    bool hunting = ai.targetPlayer == player && ai.movingTowardsTargetPlayer;
                    // Closing speed is the drop in distance per sample interval. Example: 10 m to
                    // 9.5 m over 0.25 s is 2 m/s, above the 1.5 m/s threshold.
                    bool closing = seen && (before - distance) / SenseEvery > ClosingSpeed;
                    if ((hunting || closing) && distance < near) { near = distance; closest = ai; }
                }

                // A new threat chimes; the warning holds briefly after the last sighting.
                if (closest != null)
                {
                    // The chime sounds only when no threat was already shown.
                    if (_lentMonster == null) { Sfx.Play(Cue.Alert, 0.4f, 1f); }
                    _lentMonster = closest;
                    _lentUntil = now + 1.5f;
                }
                // With no sighting, the previous threat stays shown until 1.5 s after it was last
                // seen.
                if (now >= _lentUntil) { _lentMonster = null; }
            }

            // A destroyed or dead threat clears the line at once.
            if (_lentMonster == null || _lentMonster.isEnemyDead)
            {
                _lentMonster = null;
                if (_lentShown) { Hud.SetLine(HudLine.OpsDanger, ""); }
                _lentShown = false;
                return;
            }
            Vector3 at = _lentMonster.transform.position;
            Hud.SetLine(HudLine.OpsDanger, LentDanger[Way(player, at)], Vector3.Distance(at, player.transform.position), Ui.Warn);
            _lentShown = true;
        }

        private static void ReadoutTick(PlayerControllerB local)
        {
            // Redrawn every ReadoutEvery (0.5 s), or at once after _nextReadout is reset.
            if (Time.time < _nextReadout) { return; }
            _nextReadout = Time.time + ReadoutEvery;
            int slot = -1;
            float expires = 0f;
            if (local != null && Watches.Count > 0)
            {
                int by = SlotOf(local);
                foreach (KeyValuePair<int, Watch> pair in Watches)
                {
                    // Among the local player's running watches, the one ending last is shown.
                    if (pair.Value.By == by && Time.time < pair.Value.Until && pair.Value.Until > expires)
                    {
                        expires = pair.Value.Until;
                        slot = pair.Key;
                    }
                }
            }
            // When nothing is watched, slot stays -1 and PlayerAt returns null.
            PlayerControllerB mate = PlayerAt(slot);
            if (mate == null || !Alive(local))
            {
                ReadoutNear.Clear();
                if (_readoutShown) { Hud.SetLine(HudLine.OpsDanger, ""); }
                _readoutShown = false;
                return;
            }
            _readoutShown = true;
            // A watched player who has died shows NO SIGNAL until the watch ends.
            if (!Alive(mate))
            {
                ReadoutNear.Clear();
                Hud.SetLine(HudLine.OpsDanger, Name(mate) + "  ·  NO SIGNAL", Ui.Warn);
                return;
            }
            int seen = 0;
            float closest = float.MaxValue;
            bool alerting = false;
            ReadoutNow.Clear();
            if (RoundManager.Instance != null)
            {
                foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
                {
                    if (ai == null || ai.isEnemyDead || ai.enemyType == null || ai.enemyType.isDaytimeEnemy) { continue; }
                    float distance = Vector3.Distance(ai.transform.position, mate.transform.position);
                    if (distance > WatchRange) { continue; }
                    seen++;
                    closest = Mathf.Min(closest, distance);
                    // Only enemies within ContactNear (10 m) count as near. The chime sounds when
                    // one that was not near at the last readout becomes near.
                    if (distance <= ContactNear)
                    {
                        ReadoutNow.Add(ai);
                        if (!ReadoutNear.Contains(ai)) { alerting = true; }
                    }
                }
            }
            // Carries this pass's near set over to the next one.
            ReadoutNear.Clear();
            ReadoutNear.UnionWith(ReadoutNow);
            if (alerting) { Sfx.Play(Cue.Notify, 0.6f, 1f); }
            // Example: two enemies within range, the nearest at 7.4 m, read "NAME · 2 CONTACTS · 7
            // m".
            string line = seen == 0
                ? Name(mate) + "  ·  NO CONTACTS"
                : $"{Name(mate)}  ·  {seen} CONTACT{(seen == 1 ? "" : "S")}  ·  {Mathf.RoundToInt(closest)} m";
            // The warning style is used when the nearest contact is within ContactNear.
            Hud.SetLine(HudLine.OpsDanger, line, seen > 0 && closest <= ContactNear ? Ui.Warn : Ui.Main);
        }

        /// <summary>
        /// A client-side watch, keyed by the watched slot in Watches: By is the watcher's slot and
        /// Until is the game time it ends.
        /// </summary>
        private sealed class Watch { internal int By; internal float Until; }

        private static readonly Dictionary<int, Watch> Watches = new Dictionary<int, Watch>();

        // The host's record of a watch: which threats were warned about and when one came close.
        private sealed class HostWatch
        {
            /// <summary>
            /// By is the watcher's slot and Until is the end time. CloseAt is when a warned threat
            /// first came within WarnedClose, or -1 if none has.
            /// </summary>
            internal int By;
            internal float Until;
            internal float CloseAt = -1f;
            /// <summary>
            /// Seen holds each enemy's last distance, for closing speed. Warned holds the enemies
            /// that hunted or closed in.
            /// </summary>
            internal readonly Dictionary<EnemyAI, float> Seen = new Dictionary<EnemyAI, float>();
            internal readonly HashSet<EnemyAI> Warned = new HashSet<EnemyAI>();
        }

        /// <summary>
        /// Host watches keyed by the watched player's slot. WatchesDone is the scratch list for
        /// removing entries after the loop.
        /// </summary>
        private static readonly Dictionary<int, HostWatch> HostWatches = new Dictionary<int, HostWatch>();
        private static readonly List<int> WatchesDone = new List<int>();

        // Host: pays the watcher when the watched player survives a warned threat coming close.
        private static void HostWatchTick()
        {
            // Sampled every SenseEvery (0.25 s), on the same schedule as the client's lent
            // warnings.
            if (HostWatches.Count == 0 || Time.time < _nextHostWatch
                || RoundManager.Instance == null) { return; }
            _nextHostWatch = Time.time + SenseEvery;
            WatchesDone.Clear();
            foreach (KeyValuePair<int, HostWatch> pair in HostWatches)
            {
                HostWatch watch = pair.Value;
                PlayerControllerB mate = PlayerAt(pair.Key);
                float now = Time.time;
                // A dead or missing watched player ends the watch without payment.
                if (!Alive(mate)) { WatchesDone.Add(pair.Key); continue; }
                // Once a warned threat has come close, the watch stops sampling. If the player is
                // still alive StillAlive (10 s) later, the watcher is paid OverwatchXp (5), even
                // if Until has passed by then.
                if (watch.CloseAt >= 0f)
                {
                    if (now - watch.CloseAt >= StillAlive)
                    {
                        HostNote(PlayerAt(watch.By), "Overwatch", OverwatchXp);
                        WatchesDone.Add(pair.Key);
                    }
                    continue;
                }
                // A watch that expires with no close call ends without payment.
                if (now >= watch.Until) { WatchesDone.Add(pair.Key); continue; }
                foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
                {
                    if (ai == null || ai.isEnemyDead || ai.enemyType == null || ai.enemyType.isDaytimeEnemy) { continue; }
                    float distance = Vector3.Distance(ai.transform.position, mate.transform.position);
                    bool seen = watch.Seen.TryGetValue(ai, out float before);
                    watch.Seen[ai] = distance;
                    if (distance > WatchRange) { continue; }
                    // Same threat test as LentTick: the enemy targets and moves toward the player,
                    // or closes faster than 1.5 m/s.
                    if ((ai.targetPlayer == mate && ai.movingTowardsTargetPlayer)
                        || (seen && (before - distance) / SenseEvery > ClosingSpeed))
                    {
                        watch.Warned.Add(ai);
                    }
                    // Only a threat that was already warned, coming within WarnedClose (5 m),
                    // starts the survival timer, and only the first such moment counts.
                    if (watch.Warned.Contains(ai) && distance <= WarnedClose
                        && watch.CloseAt < 0f) { watch.CloseAt = now; }
                }
            }
            foreach (int slot in WatchesDone) { HostWatches.Remove(slot); }
        }

        // ---- insertion -------------------------------------------------------------------------

        private static readonly Dictionary<string, string> InsertLabels = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> FillLabels = new Dictionary<string, string>();

        /// <summary>
        /// Cooldown labels indexed by whole seconds 0..60, built lazily by ExpressBlock.
        /// </summary>
        private static readonly string[] WaitLabels = new string[61];

        internal static bool AtInverseButton(Aim aim)
        {
            // The aimed trigger must be within ButtonReach (3 m) and be the inverse teleporter's
            // button or part of that teleporter.
            if (aim.Trigger == null || aim.TriggerAt > ButtonReach) { return false; }
            ShipTeleporter inverse = Teleporter(true);
            return inverse != null && (aim.Trigger == inverse.buttonTrigger || aim.Trigger.GetComponentInParent<ShipTeleporter>() == inverse);
        }

        private static Use FindInsertion(Aim aim)
        {
            ShipTeleporter inverse = Teleporter(true);
            // Offered only at the inverse button, from inside the ship.
            if (inverse == null || !AtInverseButton(aim) || !aim.Player.isInHangarShipRoom) { return null; }

            PlayerRecord me = Client.Me;
            if (me != null && Left(me, "insertion", "insertion", 1) <= 0)
            {
                return new Use { Thing = inverse, Blocked = true, Label = "INSERTION  ·  USED TODAY" };
            }
            // A cooldown shorter than InsertSeconds does not block. Example: 12 s left is allowed,
            // because the button recharges inside the 20 s window.
            if (!inverse.buttonTrigger.interactable && Cooldown(inverse) >= InsertSeconds)
            {
                return new Use { Thing = inverse, Blocked = true, Label = "INSERTION  ·  TELEPORTER NOT READY" };
            }

            // The target is whoever the radar shows, and they must be alive, someone else, and
            // inside the facility.
            PlayerControllerB mate = StartOfRound.Instance.mapScreen != null ? StartOfRound.Instance.mapScreen.targetedPlayer : null;
            if (!Alive(mate) || mate == aim.Player) { return new Use { Thing = inverse, Blocked = true, Label = "INSERTION  ·  THE RADAR SHOWS NO TEAMMATE" }; }
            if (!mate.isInsideFactory) { return new Use { Thing = inverse, Blocked = true, Label = "INSERTION  ·  THEY'RE NOT INSIDE" }; }
            if (!InsertLabels.TryGetValue(mate.playerUsername, out string label)) { InsertLabels[mate.playerUsername] = label = "INSERTION  " + UiKit.Glyph('→') + "  " + Name(mate); }
            return new Use { Thing = inverse, Target = SlotOf(mate), Label = label };
        }

        private static string HostInsertion(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            StartOfRound round = StartOfRound.Instance;
            ShipTeleporter inverse = Teleporter(true);
            if (inverse == null) { return "NO INVERSE TELEPORTER"; }
            // The host allows 3.5 m from the button, a little more than the client's 3 m.
            if (!by.isInHangarShipRoom || Vector3.Distance(by.transform.position, inverse.buttonTrigger.transform.position) > ButtonHostReach) { return "AT THE BUTTON"; }
            PlayerRecord payer = UsesOf(record, "insertion", true);
            // One insertion a day, counted on the payer from UsesOf.
            if (Used(payer, "insertion") >= 1) { return "USED TODAY"; }
            if (!inverse.buttonTrigger.interactable && Cooldown(inverse) >= InsertSeconds) { return "TELEPORTER NOT READY"; }

            PlayerControllerB mate = PlayerAt(ask.Target);
            // As with overwatch, the target must match the host's radar right now.
            if (round.mapScreen == null || mate == null || round.mapScreen.targetedPlayer != mate)
            {
                return "NOT ON THE RADAR";
            }
            if (!Alive(mate) || mate == by) { return "NO TARGET"; }
            if (!mate.isInsideFactory) { return "NOT INSIDE"; }

            // X carries the window length, InsertSeconds (20 s).
            Skill skill = new Skill { Kind = "insertion", By = SlotOf(by), Target = ask.Target, X = InsertSeconds };
            Plugin.Log.LogInfo($"CrewSkills: {by.playerUsername} locks the inverse teleporter onto {mate.playerUsername} for {skill.X} s");
            Abilities.Approve(record, skill);
            Spend(payer, "insertion", skill);
            return null;
        }

        private static void ShowInsertion(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            PlayerControllerB mate = PlayerAt(skill.Target);
            if (by == null || mate == null) { return; }

            float duration = skill.X > 0f ? skill.X : InsertSeconds;
            // The new window replaces any earlier one. Pressed starts at -1, meaning the button
            // has not been pressed yet.
            _window = new Window { Target = skill.Target, By = skill.By, Until = Time.time + duration };
            string to = "INSERTION  " + UiKit.Glyph('→') + "  " + Name(mate);

            if (by == Client.Local)
            {
                Reticle.Countdown(to, duration);
            }

            ShipTeleporter inverse = Teleporter(true);
            // The pad marker is shown only when the inverse teleporter and its drop-off point
            // exist, and it lasts for the window.
            Transform dropoff = inverse != null && inverse.teleportOutPosition != null ? inverse.teleportOutPosition : null;
            if (dropoff != null)
            {
                Markers.Show("insertion:pad", dropoff.position, dropoff, to, Ui.Main, duration, false, Vector3.up * 0.5f);
            }
        }

        // Marks the moment the inverse teleporter is pressed during an insertion window.
        [HarmonyPostfix, HarmonyPatch(typeof(ShipTeleporter), "PressButtonEffects")]
        private static void InversePressed(ShipTeleporter __instance)
        {
            Window window = _window;
            // Only the first press of the inverse teleporter inside an open window counts. Later
            // presses are ignored because Pressed is already set.
            if (!__instance.isInverseTeleporter || window == null || window.Pressed >= 0f || Time.time > window.Until) { return; }
            window.Pressed = Time.time;
            Markers.Hide("insertion:pad");

            PlayerControllerB mate = PlayerAt(window.Target);
            // The target, on their own machine, is told backup is coming.
            if (mate != null && mate == Client.Local && Alive(mate))
            {
                HudLane.Status("BACKUP INBOUND", Ui.Main, 3f, true, Cue.Tip);
            }
        }

        // Sends the local player to a safe spot beside the target instead of a random one.
        [HarmonyPostfix, HarmonyPatch(typeof(ShipTeleporter), "GetInverseTelePosition")]
        private static void InsertionSpot(ref Vector3 __result)
        {
            // Applies only to the local player, within PressedFor (10 s) of the press. When any
            // check fails, the game's own teleport position stands.
            Window window = _window;
            PlayerControllerB by = Client.Local;
            if (window == null || window.Pressed < 0f || Time.time - window.Pressed > PressedFor || !Alive(by)) { return; }
            PlayerControllerB mate = PlayerAt(window.Target);
            // Without a usable spot beside the target, the result is left unchanged.
            if (!Alive(mate) || !mate.isInsideFactory || mate == by || !Beside(mate.transform.position, out Vector3 spot)) { return; }

            __result = spot;
            HudLane.Status("INSERTED  ·  NEXT TO " + Name(mate), Ui.Main, 3f, true, Cue.Tip);
            Plugin.Log.LogInfo($"CrewSkills: Insertion lands you {Vector3.Distance(spot, mate.transform.position):0.0} m from {mate.playerUsername}");
        }

        // A random NavMesh spot near the center, on its level, in line of sight and clear of monsters.
        private static bool Beside(Vector3 center, out Vector3 spot)
        {
            // Up to LandTries (16) random points at 2 to 6 m are snapped to the NavMesh within 1.5
            // m. A point is rejected if it is more than 2 m higher or lower, has horizontal drift
            // outside 1.5 to 6.5 m, has no line of sight at 1 m height, or has an enemy within 4
            // m.
            int ground = StartOfRound.Instance.collidersAndRoomMask;
            for (int i = 0; i < LandTries; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                Vector3 at = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * UnityEngine.Random.Range(LandMin, LandMax);
                if (!UnityEngine.AI.NavMesh.SamplePosition(at, out UnityEngine.AI.NavMeshHit beside, 1.5f, UnityEngine.AI.NavMesh.AllAreas)) { continue; }
                Vector3 point = beside.position;
                Vector3 drift = point - center;
                drift.y = 0f;
                if (Mathf.Abs(point.y - center.y) > LandHeight || drift.magnitude < 1.5f || drift.magnitude > 6.5f) { continue; }
                if (Physics.Linecast(center + Vector3.up, point + Vector3.up, ground, QueryTriggerInteraction.Ignore)) { continue; }
                if (MonsterNear(point)) { continue; }
                spot = point;
                return true;
            }
            // When every try fails, the method returns false with the centre, and the caller
            // ignores the spot.
            spot = center;
            return false;
        }

        private static bool MonsterNear(Vector3 point)
        {
            // Unlike the threat scans, every living enemy counts here, daytime ones included.
            if (RoundManager.Instance == null) { return false; }
            foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
            {
                if (ai != null && !ai.isEnemyDead && Vector3.Distance(ai.transform.position, point) < MonsterClear) { return true; }
            }
            return false;
        }

        // Host: pays the presser when someone lands near the target.
        [HarmonyPostfix, HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutServerRpc")]
        private static void Inserted(int playerObj, Vector3 teleportPos)
        {
            Window window = _window;
            // Host only, within 12 s of the press. The target teleporting themselves does not
            // count.
            if (!Host.IsHost || window == null || window.Pressed < 0f || Time.time - window.Pressed > 12f || playerObj == window.Target) { return; }
            PlayerControllerB mate = PlayerAt(window.Target);
            // The lander must arrive within 8 m of the target. The Landed set pays each lander at
            // most once per window.
            if (mate == null || Vector3.Distance(mate.transform.position, teleportPos) > 8f || !window.Landed.Add(playerObj)) { return; }
            HostNote(PlayerAt(window.By), "Insertion", InsertionXp);
            // The presser's record is also passed to Reviews.Teamwork with "insertion".
            Reviews.Teamwork(Host.Find(Host.IdOf(PlayerAt(window.By))), "insertion");
        }

        // The target sees a marker where backup arrives.
        [HarmonyPostfix, HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutClientRpc")]
        private static void Arrived(int playerObj, Vector3 teleportPos)
        {
            Window window = _window;
            PlayerControllerB by = Client.Local;
            // Runs on the target's machine, for anyone else arriving during a pressed window.
            if (window == null || window.Pressed < 0f || by == null || SlotOf(by) != window.Target || playerObj == window.Target)
            {
                return;
            }
            // Arrivals more than 8 m away get no marker.
            if (Vector3.Distance(by.transform.position, teleportPos) > 8f) { return; }

            PlayerControllerB lander = PlayerAt(playerObj);
            // The marker follows the lander for 5 s, with their name 2.2 m above them.
            Markers.Show("inserted:" + playerObj, teleportPos, lander != null ? lander.transform : null, Name(lander), Ui.Main, 5f, false, Vector3.up * 2.2f);
        }

        // ---- fill in ---------------------------------------------------------------------------

        // Counts, and optionally lists, the passive skills of a dead player that can be taken over.
        private static int TakeOver(PlayerRecord dead, List<string> into)
        {
            // A record with no nodes or an empty department yields nothing. Pass null for into to
            // only count.
            int took = 0;
            if (dead?.Nodes == null || string.IsNullOrEmpty(dead.Department)) { return 0; }
            foreach (NodeLevel level in dead.Nodes)
            {
                if (level == null || level.Levels <= 0) { continue; }
                Node node = Tree.Get(level.Node);
                // Only passive nodes with at least one level count. The Shared branch and fill_in
                // itself are excluded, so Fill In cannot be chained.
                if (node == null || !node.IsPassive || node.Branch == "Shared" || node.Id == "fill_in") { continue; }
                took++;
                into?.Add(node.Id);
            }
            return took;
        }

        private static Vector3 BodyAt(DeadBodyInfo body)
        {
            // Uses the sixth body part's position when the array has one, otherwise the body's
            // root.
            return body.bodyParts != null && body.bodyParts.Length > 5 && body.bodyParts[5] != null
                ? body.bodyParts[5].transform.position : body.transform.position;
        }

        private static Use FindFillIn(Aim aim)
        {
            DeadBodyInfo body = aim.Body;
            // Needs a dead player's body within BodyReach (4 m) that is not the player's own.
            if (body == null || aim.BodyAt > BodyReach || body.playerScript == null || !body.playerScript.isPlayerDead || body.playerScript == aim.Player)
            {
                return null;
            }

            PlayerRecord me = Client.Me;
            if (me != null && Left(me, "fill_in", "fillin", FillIns(me)) <= 0)
            {
                return new Use { Thing = body, Blocked = true, Label = "FILL IN  ·  USED TODAY" };
            }
            // A player can cover only one job at a time.
            if (me != null && !string.IsNullOrEmpty(me.TempFrom))
            {
                return new Use { Thing = body, Blocked = true, Label = "FILL IN  ·  ALREADY COVERING A JOB" };
            }
            // Judged from this client's copy of the dead player's record.
            if (TakeOver(Client.RecordOf(body.playerScript), null) == 0)
            {
                return new Use { Thing = body, Blocked = true, Label = "FILL IN  ·  NO JOB TO TAKE OVER" };
            }
            string name = body.playerScript.playerUsername;
            if (!FillLabels.TryGetValue(name, out string label)) { FillLabels[name] = label = "TAKING OVER " + Name(body.playerScript) + "'S JOB"; }
            return new Use { Thing = body, Target = SlotOf(body.playerScript), Label = label };
        }

        private static string HostFillIn(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            PlayerControllerB body = PlayerAt(ask.Target);
            if (body == null || body == by || !body.isPlayerDead) { return "NOBODY TO FILL IN FOR"; }
            DeadBodyInfo info = body.deadBody;
            if (info == null) { return "NO BODY"; }
            // The host allows 6 m from the body, more than the client's 4 m.
            if (Vector3.Distance(by.transform.position, BodyAt(info)) > BodyHostReach) { return "TOO FAR"; }

            // Fill In is counted on the requester's own record, not through UsesOf.
            if (Used(record, "fillin") >= FillIns(record)) { return "USED TODAY"; }
            if (!string.IsNullOrEmpty(record.TempFrom)) { return "ALREADY COVERING A JOB"; }
            PlayerRecord lost = Host.Find(Host.IdOf(body));
            List<string> won = new List<string>();
            if (lost == null || TakeOver(lost, won) == 0) { return "NO JOB TO TAKE OVER"; }

            // Temp holds the taken node ids and TempFrom the owner's id. UsesOf, TempTag and
            // HostFillTick read these fields.
            record.Temp = won;
            record.TempFrom = lost.Id;

            Skill skill = new Skill { Kind = "fillin", By = SlotOf(by), Target = ask.Target, Text = lost.Department };
            Plugin.Log.LogInfo($"CrewSkills: {by.playerUsername} fills in for {body.playerUsername} ({lost.Department}): {string.Join(", ", won)}");
            Abilities.Approve(record, skill);
            (record.UsedToday ??= new List<string>()).Add("fillin");
            Host.Broadcast();
            return null;
        }

        private static void ShowFillIn(Skill skill)
        {
            PlayerControllerB by = PlayerAt(skill.By);
            PlayerControllerB body = PlayerAt(skill.Target);
            // Every receiving machine refreshes nametags, so TempTag shows the covered department.
            // Only the filler sees the banner.
            Client.RefreshNametags();
            if (by == null || by != Client.Local) { return; }

            List<string> took = new List<string>();
            // The list is rebuilt from this client's copy of the dead player's record, so it can
            // differ from the host's list.
            TakeOver(Client.RecordOf(body), took);
            string names = string.Join("  ·  ", took.ConvertAll(delegate(string id)
            {
                Node node = Tree.Get(id);
                return (node != null ? node.Label : id).ToUpperInvariant();
            }));
            // Taken skill labels are joined and drawn in the HUD gold color. The body line is
            // omitted when nothing was listed.
            HudLane.Lane("TEMP COVER  ·  " + (skill.Text ?? "").ToUpperInvariant(),
                names.Length > 0 ? "<color=#" + Ui.Hex(Hud.Gold) + ">" + names + "</color>" : null,
                Ui.Main, false, false, 2.5f);
            Sfx.Play(Cue.Suit, 0.8f, 1f);
        }

        private static void ShowFillEnd(Skill skill)
        {
            // Nametags refresh everywhere to drop the department tag, and the status line shows
            // only to the filler.
            Client.RefreshNametags();
            if (PlayerAt(skill.By) == Client.Local)
            {
                HudLane.Status("TEMP COVER OVER", Ui.Main, 3f, false, Cue.Tip);
            }
        }

        private static void HostFillTick(StartOfRound round)
        {
            // Checked once a second, only while the ship is landed and not leaving.
            if (Time.time < _nextFillCheck || !round.shipHasLanded || round.shipIsLeaving) { return; }
            _nextFillCheck = Time.time + 1f;
            foreach (PlayerRecord carrier in Host.Players)
            {
                if (string.IsNullOrEmpty(carrier.TempFrom)) { continue; }
                PlayerRecord lost = Host.Find(carrier.TempFrom);
                // The cover ends when the owner's record is gone, the owner is offline or not
                // found in the game, or the owner is alive again.
                PlayerControllerB body = lost != null && lost.Online ? PlayerOf(lost) : null;
                if (body == null || Alive(body)) { EndFillIn(carrier, lost); }
            }
        }

        private static PlayerControllerB PlayerOf(PlayerRecord record)
        {
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                // Both controlled and dead players match, so a dead owner still resolves to their
                // body.
                if (player != null && (player.isPlayerControlled || player.isPlayerDead) && Host.IdOf(player) == record.Id) { return player; }
            }
            return null;
        }

        private static void EndFillIn(PlayerRecord record, PlayerRecord owner)
        {
            // Temp becomes an empty list and TempFrom an empty string. The string.IsNullOrEmpty
            // checks elsewhere read that as "not covering".
            record.Temp = new List<string>();
            record.TempFrom = "";
            Host.Broadcast();

            PlayerControllerB carrier = PlayerOf(record);
            Plugin.Log.LogInfo($"CrewSkills: {record.Name}'s Fill In for {owner?.Name ?? "someone"} is over");
            if (carrier != null)
            {
                // The "fillend" Skill goes to everyone only when the filler is in the game, and
                // Text carries the owner's name.
                Net.SkillToAll(new Skill { Kind = "fillend", By = SlotOf(carrier), Text = owner?.Name ?? "" });
            }
        }

        // Host: a revived player ends any Fill In covering them; the reviver earns a bonus when someone else paid.
        internal static void Revived(PlayerRecord reviver, PlayerRecord payer, PlayerControllerB revived)
        {
            // The reviver earns FilledInXp (15) only when a different player paid. A note is sent
            // only if some XP was actually paid.
            if (reviver != null && payer != null && payer != reviver)
            {
                int paid = Host.Bonus(reviver, "Filled in", FilledInXp, true);
                if (paid > 0) { Net.SendNote(reviver.ClientId, new Note { Label = "FILLED IN", Xp = paid }); }
            }

            string id = Host.IdOf(revived);
            if (id == null) { return; }
            foreach (PlayerRecord carrier in Host.Players)
            {
                // Every player covering the revived player has their cover ended.
                if (carrier.TempFrom == id) { EndFillIn(carrier, Host.Find(id)); }
            }
        }

        // The covered department for a nameplate, or empty.
        internal static string TempTag(PlayerRecord record, string format)
        {
            // Empty when not covering, or when the owner's record or department is missing.
            // Example: format "[{0}]" with department "Medical" gives "[MEDICAL]".
            if (record == null || string.IsNullOrEmpty(record.TempFrom)) { return ""; }
            PlayerRecord owner = Client.Record(record.TempFrom);
            return owner != null && owner.Department != "" ? string.Format(format, owner.Department.ToUpperInvariant()) : "";
        }

        /// <summary>
        /// Heave reach in metres for ranks 1 to 4, read by Reach.
        /// </summary>
        private static readonly float[] HeaveReach = { 10f, 15f, 20f, 30f };
        /// <summary>
        /// A sentinel Use target for throws aimed at a floor spot rather than a teammate.
        /// </summary>
        private static readonly object HeaveSpot = new object();
        /// <summary>
        /// Client-side throw times keyed by the item's network id. HostThrown is the host's, keyed
        /// "recordId:netId".
        /// </summary>
        private static readonly Dictionary<long, float> ThrownHere = new Dictionary<long, float>();
        private static readonly Dictionary<string, float> HostThrown = new Dictionary<string, float>();
        /// <summary>
        /// Starts well in the past, so the first HeaveAimTick sees no fresh aim.
        /// </summary>
        private static int _heaveAimFrame = -10;
        private static bool _heaveAimShown;

        /// <summary>
        /// Land is set on approval and Marked is the approval time. From, To, Start, Seconds and
        /// Peak are filled when the flight starts, and Flying marks that moment.
        /// </summary>
        private sealed class Arc { internal Vector3 Land; internal Vector3 From; internal Vector3 To; internal float Marked; internal float Start; internal float Seconds; internal float Peak; internal bool Flying; }

        private static readonly Dictionary<GrabbableObject, Arc> Arcs = new Dictionary<GrabbableObject, Arc>();

        /// <summary>
        /// HeaveMin is the shortest throw. TwoHandedShare scales reach for two-handed items.
        /// HeaveSlack is used in full by the host, in half by the client, and as a tenth in
        /// ThrowLanding.
        /// </summary>
        private const float HeaveMin = 2f;
        private const float TwoHandedShare = 0.6f;
        private const float HeaveSlack = 1f;
        /// <summary>
        /// The client waits 3 s between heaves and the host requires 2.5 s.
        /// </summary>
        private const float HeaveWait = 3f;
        private const float HeaveHostWait = 2.5f;

        /// <summary>
        /// InsertSeconds is both the window length and the cooldown threshold that blocks
        /// insertion.
        /// </summary>
        private const float InsertSeconds = 20f;
        private const float ButtonReach = 3f;
        private const float ButtonHostReach = 3.5f;
        /// <summary>
        /// LandMin to LandMax is the radius tried around the target, and LandHeight is the largest
        /// level difference accepted.
        /// </summary>
        private const float LandMin = 2f;
        private const float LandMax = 6f;
        private const float LandHeight = 2f;
        private const float MonsterClear = 4f;
        private const float PressedFor = 10f;
        private const int InsertionXp = 5;
        private const int LandTries = 16;
        /// <summary>
        /// One insertion window: Target and By are slots, Until is the end time, Pressed is -1
        /// until the button is used, and Landed holds the slots already paid for.
        /// </summary>
        private sealed class Window { internal int Target; internal int By; internal float Until; internal float Pressed = -1f; internal readonly HashSet<int> Landed = new HashSet<int>(); }

        /// <summary>
        /// Only one insertion window exists at a time, shared by the client and host paths on the
        /// same machine.
        /// </summary>
        private static Window _window;

        /// <summary>
        /// WatchSeconds is the fallback duration when a skill carries none.
        /// </summary>
        private const float WatchSeconds = 45f;
        /// <summary>
        /// WatchRange (14 m) bounds the lent warnings, the readout and the host's watch scan alike.
        /// </summary>
        private const float WatchRange = 14f;
        private const float SenseEvery = 0.25f;
        private const float ClosingSpeed = 1.5f;
        private const float ReadoutEvery = 0.5f;
        private const float MonitorSlack = 0.5f;
        private const float MonitorCone = 35f;
        private const float MonitorReach = 4f;
        /// <summary>
        /// StillAlive is how long after a close call the watched player must survive for the
        /// watcher to be paid.
        /// </summary>
        private const float StillAlive = 10f;
        private const int WatchesPerDay = 3;
        private const int OverwatchXp = 5;
        private static float _nextHostWatch;
        private const float FloorSearch = 6f;
        /// <summary>
        /// FloorSearch bounds Floor's downward cast, and DropSearch bounds ThrowLanding's.
        /// </summary>
        private const float DropSearch = 300f;
        /// <summary>
        /// SameItem is the client's repeat guard for one item, and the host uses half a second
        /// less.
        /// </summary>
        private const float SameItem = 6f;
        private const float AtTeammate = 0.6f;
        /// <summary>
        /// LookUp is the minimum upward view component for Express Delivery.
        /// </summary>
        private const float LookUp = 0.94f;
        /// <summary>
        /// ContactNear sets the readout's near contacts, and WarnedClose the distance that starts
        /// the host's survival timer.
        /// </summary>
        private const float ContactNear = 10f;
        private const float WarnedClose = 5f;
        /// <summary>
        /// BodyReach is the client's Fill In range and BodyHostReach the host's, which is more
        /// generous.
        /// </summary>
        private const float BodyReach = 4f;
        private const float BodyHostReach = 6f;
        private const int FilledInXp = 15;
        /// <summary>
        /// Next game time at which HostFillTick checks the covers.
        /// </summary>
        private static float _nextFillCheck;

        // Both teleporters are cached and looked up again every two seconds.
        private static ShipTeleporter _teleporter, _inverse;
        /// <summary>
        /// Next game time at which Teleporter scans for both teleporters.
        /// </summary>
        private static float _nextTeleporters;
    }
}
