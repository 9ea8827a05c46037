/*
 * Adds up to three slots to the end of each player's ItemSlots array according to their
 * PlayerRecord levels, and keeps that array, the selected slot and the local HUD in step with it.
 * Tick runs each frame and calls Fit for every player. Fit compares the Layout the record asks for
 * (Want) with the one recorded in Applied (Have), waits for the owner to drop items from slots
 * that go away, and then rebuilds the array. Harmony patches steer grabs into or away from the
 * holster, pad the HUD frame arrays while SwitchToItemSlot runs, and hold back held-item sync
 * entries that point past a joining client's slots until PlaceLate can place them. TakeOff and
 * PutBack remove and restore the added slots around other mods' inventory changes, counted by
 * _outside so that only the outermost pair acts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrariDex
{
    // Extra hotbar slots bought through the player's record: up to two Cargo Shorts slots and a
    // Holster slot that takes only weapons. They sit at the end of ItemSlots, behind the slots the
    // game and other mods know about, and are taken off while those mods resize or reset the
    // inventory.
    internal static class ExtraSlots
    {
        /// <summary>
        /// Layout last fitted for each player. It is read through Have, which drops an entry once
        /// the array has no room for it, and it is cleared whenever Tick sees a new StartOfRound
        /// instance.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Layout> Applied = new Dictionary<PlayerControllerB, Layout>();

        /// <summary>
        /// Both methods are invoked through reflection with ?., so if a lookup found nothing the
        /// call is skipped.
        /// </summary>
        private static readonly MethodInfo SwitchSlot = AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        private static readonly MethodInfo SwitchSlotServer = AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc");

        // ReservedItemSlotCore is optional, so it is read through reflection.
        private static readonly Type ReservedData = AccessTools.TypeByName("ReservedItemSlotCore.Data.ReservedPlayerData");
        /// <summary>
        /// These stay null when the type is absent, and then IsReserved reports every slot as
        /// unreserved.
        /// </summary>
        private static readonly FieldInfo ReservedAll = ReservedData != null ? AccessTools.Field(ReservedData, "allPlayerData") : null;
        private static readonly MethodInfo ReservedSlot = ReservedData != null ? AccessTools.Method(ReservedData, "IsReservedItemSlot", new[] { typeof(int) }) : null;
        /// <summary>
        /// Read by HotbarFrames; when this is null, no frame counts as reserved.
        /// </summary>
        private static readonly FieldInfo ReservedFrames = AccessTools.Field(AccessTools.TypeByName("ReservedItemSlotCore.Patches.HUDPatcher"), "reservedItemSlots");

        // Number keys 1..9.
        private static readonly Key[] DigitKeys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };

        /// <summary>
        /// Earliest unscaled time at which a number key may switch slots again. Each switch sets it
        /// 0.12 s ahead, so one press cannot switch twice in a row.
        /// </summary>
        private static float _nextKeySwitch;

        /// <summary>
        /// Record node ids whose levels Want reads.
        /// </summary>
        internal const string CargoNode = "cargo_shorts";
        internal const string HolsterNode = "holster";

        // The most slots the base hotbar and ours may add up to.
        private const int MaxHotbar = 6;

        // The most slots the Cargo Shorts can give.
        private const int MostCargo = 2;

        internal static bool IsSlotNode(string id) => id == CargoNode || id == HolsterNode;

        // A Holster slot takes nothing but a weapon.
        internal static bool IsWeapon(GrabbableObject item) =>
            item != null && ((item.itemProperties != null && item.itemProperties.isDefensiveWeapon) ||
                             item is Shovel || item is KnifeItem || item is ShotgunItem || item is PatcherTool);

        // Patches other inventory mods, only where they are loaded.
        internal static void PatchMods(Harmony harmony)
        {
            // Each of these changes the inventory length or resets it, so our slots are removed
            // for the call and restored after it. A finalizer runs even when the patched method
            // throws, which keeps TakeOff and PutBack paired and _outside balanced.
            foreach (string name in new[]
            {
                "HotbarPlus.Patches.PlayerPatcher:ResizeInventory",
                "ReservedItemSlotCore.SessionManager:UnlockReservedItemSlot",
                "ReservedItemSlotCore.SessionManager:ResetProgress",
            })
            {
                Patch(harmony, name, prefix: "TakeOff", finalizer: "PutBack");
            }

            // HotbarPlus positions its own row here, so ours is laid out again afterwards.
            Patch(harmony, "HotbarPlus.Patches.HUDPatcher:UpdateUI", postfix: "AfterHotbarLayout");
            // This prefix can skip HotbarPlus's own send by returning false.
            Patch(harmony, "HotbarPlus.Networking.SyncManager:SendHotbarSlotChange", prefix: "SwitchByIndex");
        }

        /// <summary>
        /// Looks the method up by its "Type:Method" name and patches it only when it is found. A
        /// lookup that throws ends quietly, and a Harmony failure is only logged, so a missing or
        /// different mod never stops loading.
        /// </summary>
        private static void Patch(Harmony harmony, string name, string prefix = null, string postfix = null, string finalizer = null)
        {
            MethodInfo original;
            try { original = AccessTools.Method(name); }
            catch (Exception) { original = null; }
            if (original == null)
                return;
            try
            {
                harmony.Patch(original,
                              prefix != null ? new HarmonyMethod(typeof(ExtraSlots), prefix) : null,
                              postfix != null ? new HarmonyMethod(typeof(ExtraSlots), postfix) : null,
                              null,
                              finalizer != null ? new HarmonyMethod(typeof(ExtraSlots), finalizer) : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ExtraSlots: couldn't patch " + name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Cargo slots always come first and the holster, when present, is the last slot. Example:
        /// Cargo 2 with Holster true gives Count 3.
        /// </summary>
        private struct Layout
        {
            internal int Cargo;
            internal bool Holster;
            internal int Count => Cargo + (Holster ? 1 : 0);
        }

        /// <summary>
        /// _round detects a new round. _fitting turns Fit into a no-op while a fit is under way.
        /// _nextDrop throttles drops. _outside counts TakeOff calls that PutBack has not yet
        /// matched.
        /// </summary>
        private static StartOfRound _round;
        private static bool _fitting;
        private static float _nextDrop;
        private static int _outside;

        // The HUD's frame arrays, kept while SwitchToItemSlot runs on padded ones.
        private static Image[] _frames;
        private static Image[] _icons;

        // Our own frames on the HUD, and the base frames shifted to make room for them.
        private static HUDManager _hud;
        /// <summary>
        /// _hud is the HUDManager the lists below belong to, and a different instance resets them
        /// all. _shift is the x offset added to every RectTransform in Shifted, so Unshift can
        /// subtract exactly that amount.
        /// </summary>
        private static float _shift;
        /// <summary>
        /// Whether the last frames built included the holster, so a layout with the same count but
        /// a different holster flag still gets rebuilt.
        /// </summary>
        private static bool _holsterShown;
        /// <summary>
        /// Mine and MineIcons stay index-aligned: entry i holds the frame and icon for added slot
        /// i.
        /// </summary>
        private static readonly List<Image> Mine = new List<Image>();
        private static readonly List<Image> MineIcons = new List<Image>();
        private static readonly List<RectTransform> Shifted = new List<RectTransform>();
        /// <summary>
        /// Multiplied channel by channel into the template's colour for the holster frame.
        /// </summary>
        private static readonly Color Steel = new Color(0.72f, 0.78f, 0.86f);

        /// <summary>
        /// Slots removed by TakeOff for each player, together with the selected slot's offset
        /// within them (or -1), for PutBack to append again.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, (GrabbableObject[] items, int moved)> Away =
            new Dictionary<PlayerControllerB, (GrabbableObject[] items, int moved)>();

        // Fits every player, places held items that arrived early, and keeps the local HUD and
        // number keys up to date.
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
                return;
            // A new StartOfRound can mean new player objects, so the old round's fitted layouts
            // and pending late items are dropped.
            if (round != _round)
            {
                _round = round;
                Applied.Clear();
                Late.Clear();
            }
            // Fit runs every frame but returns early once a player's layout matches the record.
            foreach (PlayerControllerB player in round.allPlayerScripts)
                Fit(player);
            // PlaceLate runs after fitting, so items waiting for slots that were just added get
            // placed in the same frame.
            PlaceLate();
            Hud(Client.Local);
            HandleSlotKeys(Client.Local);
        }

        private static void HandleSlotKeys(PlayerControllerB local)
        {
            // Only the owning local player, alive and in control, takes number keys. Chat, the
            // terminal, animations, two-handed carries and open menus all block them.
            if (local == null || !local.IsOwner || !local.isPlayerControlled || local.isPlayerDead ||
                local.ItemSlots == null)
                return;
            if (local.isTypingChat || local.inTerminalMenu || local.inSpecialInteractAnimation || local.isGrabbingObjectAnimation || local.twoHanded)
                return;
            if (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen)
                return;
            if (CareerScreen.IsOpen || ClipReel.IsOpen)
                return;

            Layout mine = Have(local);
            if (mine.Count <= 0)
                return;

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || Time.unscaledTime < _nextKeySwitch)
                return;

            // Count of the base slots, including reserved ones; our slots start at this index.
            int vanilla = local.ItemSlots.Length - mine.Count;
            // Our keys follow those of the base slots that are not reserved by another mod.
            int unreserved = 0;
            for (int i = 0; i < vanilla; i++)
            {
                if (!IsReserved(local, i))
                    unreserved++;
            }

            for (int i = 0; i < mine.Count; i++)
            {
                int key = unreserved + i;
                if (key < 0 || key >= DigitKeys.Length || !keyboard[DigitKeys[key]].wasPressedThisFrame)
                    continue;

                int slot = vanilla + i;
                // Pressing the key of the slot already selected, or of an out-of-range slot, ends
                // key handling for this frame without switching.
                if (slot < 0 || slot >= local.ItemSlots.Length || slot == local.currentItemSlot)
                    return;

                _nextKeySwitch = Time.unscaledTime + 0.12f;
                try
                {
                    // The switch is applied locally first and then sent through the server RPC. A
                    // failure in either call is only logged.
                    SwitchSlot?.Invoke(local, new object[] { slot, null });
                    SwitchSlotServer?.Invoke(local, new object[] { slot });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"ExtraSlots: number-key switch to slot {slot} failed: {e.InnerException?.Message ?? e.Message}");
                }
                // Only the first key pressed counts in a frame.
                return;
            }
        }

        // Refits everyone in the current round.
        internal static void Changed()
        {
            // Calls made before Tick has adopted the current round are ignored, so Tick's reset of
            // Applied for a new round always comes first.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || round != _round)
                return;
            foreach (PlayerControllerB player in round.allPlayerScripts)
                Fit(player);
        }

        // The player's slots before ours, not counting those another mod reserves.
        private static int BaseHotbar(PlayerControllerB player)
        {
            // Without an array, a base of 4 is assumed.
            if (player?.ItemSlots == null)
                return 4;
            int all = player.ItemSlots.Length - Have(player).Count;
            int reserved = 0;
            for (int i = 0; i < all; i++)
            {
                if (IsReserved(player, i))
                    reserved++;
            }
            // Example: seven slots, three of them ours and one of the first four reserved, give 4
            // - 1 = 3.
            return Mathf.Max(0, all - reserved);
        }

        // The slots we fitted, forgotten once ItemSlots is no longer longer than them.
        private static Layout Have(PlayerControllerB player)
        {
            if (player == null || !Applied.TryGetValue(player, out Layout layout))
                return default(Layout);
            // While TakeOff has our slots off, _outside is above zero and the short array is
            // expected, so the entry is kept. Otherwise, an array no longer than the layout means
            // it was replaced, and the entry is dropped.
            if (_outside == 0 && (player.ItemSlots == null || player.ItemSlots.Length <= layout.Count))
            {
                Applied.Remove(player);
                return default(Layout);
            }
            return layout;
        }

        // The slot the holster sits in, which is always the last of our own.
        private static int HolsterOf(PlayerControllerB player)
        {
            // Returns -1 when there is no holster. Have has already checked that the array is
            // longer than the layout, so the last index belongs to us.
            return !Have(player).Holster ? -1 : player.ItemSlots.Length - 1;
        }

        // Which slots the player's record asks for, capped so the whole bar stays within
        // MaxHotbar. False while the record isn't known.
        private static bool Want(PlayerControllerB player, out Layout want)
        {
            want = default(Layout);
            if (player == null)
                return false;

            // A slot that is neither player-controlled nor held by a dead player wants an empty
            // layout, which removes any added slots.
            if (!player.isPlayerControlled && !player.isPlayerDead)
                return true;
            // Without a record, false leaves the current slots untouched until the record is
            // known.
            PlayerRecord record = Client.FileOf(player);
            if (record == null)
                return false;

            // Cargo levels above MostCargo are clamped to 2.
            int cargo = Mathf.Clamp(record.LevelOf(CargoNode), 0, MostCargo);
            bool holster = record.LevelOf(HolsterNode) > 0;

            // Room is counted against unreserved base slots only, so slots reserved by another mod
            // do not use it up.
            int roomFor = MaxHotbar - BaseHotbar(player);
            // With no room, the empty layout is returned and any added slots are removed.
            if (roomFor <= 0)
                return true;

            want.Holster = holster;
            // The holster is granted first and Cargo fills what is left. Example: a base of 4
            // leaves room 2, so a holster plus Cargo level 2 yields the holster and one Cargo
            // slot. With room 1 and a holster, Cargo becomes 0.
            want.Cargo = Mathf.Min(cargo, roomFor - (want.Holster ? 1 : 0));
            return true;
        }

        // Whether ReservedItemSlotCore reserves this slot index for the player.
        private static bool IsReserved(PlayerControllerB player, int index)
        {
            // Reads allPlayerData as a non-generic IDictionary keyed by player and calls
            // IsReservedItemSlot(index) on that player's entry. A missing piece, a non-bool result
            // or an exception all count as not reserved.
            if (ReservedAll == null || ReservedSlot == null)
                return false;
            try
            {
                if (!(ReservedAll.GetValue(null) is System.Collections.IDictionary all) ||
                    !all.Contains(player))
                    return false;
                return ReservedSlot.Invoke(all[player], new object[] { index }) is bool reserved && reserved;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Fit(PlayerControllerB player)
        {
            // Skipped while a fit is already running and while TakeOff has the slots off.
            if (player == null || player.ItemSlots == null || _fitting || _outside > 0)
                return;
            if (!Want(player, out Layout want))
                return;

            Layout have = Have(player);
            if (have.Cargo == want.Cargo && have.Holster == want.Holster)
                return;

            GrabbableObject[] old = player.ItemSlots;
            // Index where our slots begin in the current array.
            int vanilla = old.Length - have.Count;

            // Slots that go away must be empty first; their owner drops what is still in them.
            List<int> goes = new List<int>();
            // Cargo slots past the wanted count are lost from the end of the Cargo run, and a lost
            // holster is the slot right after that run. Example: base 4 with two Cargo and a
            // holster, wanting one Cargo and no holster, loses slots 5 and 6.
            for (int i = want.Cargo; i < have.Cargo; i++)
                goes.Add(vanilla + i);
            if (have.Holster && !want.Holster)
                goes.Add(vanilla + have.Cargo);

            List<GrabbableObject> toDrop = goes.Select(i => old[i]).Where(item => item != null).ToList();

            // The fit waits until those slots are empty. Only the owner sends the drop, and every
            // copy retries each tick until the drop has emptied them.
            if (toDrop.Count > 0)
            {
                if (player.IsOwner)
                    DropOut(player, toDrop);
                return;
            }

            // The local player's slots wait until the HUD has built its hotbar.
            if (player == Client.Local && !HudReady())
                return;

            _fitting = true;
            try
            {
                // The new array keeps the base slots and the surviving Cargo items in order, and
                // moves the holster item from its old index (vanilla + have.Cargo) to its new one.
                List<GrabbableObject> next = new List<GrabbableObject>(old.Take(vanilla));
                for (int i = 0; i < want.Cargo; i++)
                    next.Add(i < have.Cargo ? old[vanilla + i] : null);
                if (want.Holster)
                    next.Add(have.Holster ? old[vanilla + have.Cargo] : null);

                // The selected slot follows its item, or falls back to the first slot.
                int slot = player.currentItemSlot;
                int moved = slot;
                // Slot 50 and base slots keep their index. A selected Cargo slot keeps its place
                // if it survives, and a selected holster moves to the holster's new index;
                // otherwise moved is -1. Example: base 4, one Cargo plus a holster, holster
                // selected at 5, wanting two Cargo plus a holster gives moved = 4 + 2 = 6.
                if (slot != 50 && slot >= vanilla)
                {
                    int ourIndex = slot - vanilla;
                    if (ourIndex < have.Cargo)
                        moved = ourIndex < want.Cargo ? vanilla + ourIndex : -1;
                    else
                        moved = want.Holster ? vanilla + want.Cargo : -1;
                }

                // Applied is updated together with the array so that Have agrees with the new
                // length; an empty layout removes the entry.
                player.ItemSlots = next.ToArray();
                if (want.Count > 0)
                    Applied[player] = want;
                else
                    Applied.Remove(player);
                if (moved >= 0)
                    player.currentItemSlot = moved;
                else
                {
                    // The index is set to 0 first, and then SwitchToItemSlot(0) is invoked; a
                    // failure is only logged.
                    player.currentItemSlot = 0;
                    try { SwitchSlot?.Invoke(player, new object[] { 0, null }); }
                    catch (Exception e) { Plugin.Log.LogWarning($"ExtraSlots: switching {player.playerUsername} to their first slot failed: {e.InnerException?.Message ?? e.Message}"); }
                }
                Plugin.Log.LogInfo($"ExtraSlots: {player.playerUsername} has {want.Cargo} Cargo Shorts slot(s){(want.Holster ? " and a Holster" : "")}, {player.ItemSlots.Length} slots in all");
                // The local HUD is rebuilt at once instead of waiting for the next Tick.
                if (player == Client.Local)
                    Hud(player);
            }
            finally
            {
                _fitting = false;
            }
        }

        // Drops the items through a Grip message, at most once a second and only while the
        // player has the holder and camera to throw from.
        private static void DropOut(PlayerControllerB player, List<GrabbableObject> items)
        {
            // _nextDrop is shared, so there is at most one attempt per second across all players.
            if (Time.unscaledTime < _nextDrop)
                return;
            if (player.isGrabbingObjectAnimation)
                return;
            // Without the item holder or the eye there are no poses to send, so the drop waits for
            // a later tick.
            if (player.localItemHolder == null || player.playerEye == null)
                return;

            _nextDrop = Time.unscaledTime + 1f;
            Plugin.Log.LogInfo($"ExtraSlots: {player.playerUsername} drops {items.Count} item(s) from slots they no longer have");
            // Items without a NetworkObject are left out of Drop. The ids are sent as longs, along
            // with the player, holder and camera poses and whether the player is in the ship or
            // the elevator.
            Net.Grip(new Grip
            {
                Player = (int)player.playerClientId,
                Drop = items.Where(item => item.NetworkObject != null).Select(item => (long)item.NetworkObjectId).ToList(),
                PlayerPosition = player.transform.position,
                ItemsPosition = player.localItemHolder.position,
                ItemsRotation = player.localItemHolder.eulerAngles,
                CameraPosition = player.playerEye.transform.position,
                CameraRotation = player.playerEye.transform.eulerAngles,
                InShip = player.isInHangarShipRoom,
                InElevator = player.isInElevator,
            });
        }

        // While another mod resizes or resets the inventory, our slots are taken off everyone
        // and put back afterwards.
        private static void TakeOff()
        {
            // Only the outermost call removes the slots; nested calls only raise the count.
            if (_outside++ > 0)
                return;
            Away.Clear();
            // Iterates over a copy of the keys, because Have may remove entries from Applied.
            foreach (PlayerControllerB player in Applied.Keys.ToList())
            {
                Layout have = Have(player);
                if (have.Count <= 0)
                    continue;
                GrabbableObject[] all = player.ItemSlots;
                int vanilla = all.Length - have.Count;
                // If the selected slot is one of ours, it is saved as an offset and slot 0 is
                // selected meanwhile, so the index never points past the shortened array.
                int moved = player.currentItemSlot != 50 && player.currentItemSlot >= vanilla
                    ? player.currentItemSlot - vanilla
                    : -1;
                Away[player] = (all.Skip(vanilla).ToArray(), moved);
                player.ItemSlots = all.Take(vanilla).ToArray();
                if (moved >= 0)
                    player.currentItemSlot = 0;
            }
        }

        private static void PutBack()
        {
            // Does nothing when the count is already zero, and restores the slots only when the
            // last nested call ends.
            if (_outside <= 0 || --_outside > 0)
                return;
            foreach (KeyValuePair<PlayerControllerB, (GrabbableObject[] items, int moved)> kv in Away)
            {
                PlayerControllerB player = kv.Key;
                if (player == null || player.ItemSlots == null)
                    continue;
                // The removed slots are appended to whatever length the other mod left, so the
                // selected offset is rebased on the new length n. Example: the bar grew from 4 to
                // 5 while the holster was selected at offset 0, so it returns as slot 5.
                int n = player.ItemSlots.Length;
                player.ItemSlots = player.ItemSlots.Concat(kv.Value.items).ToArray();
                if (kv.Value.moved >= 0)
                    player.currentItemSlot = n + kv.Value.moved;
            }
            Away.Clear();
        }

        // Fit before a grab picks its slot.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot")]
        private static void FitBeforeGrab(PlayerControllerB __instance) => Fit(__instance);

        // A weapon goes into an empty holster first; anything else never lands in it.
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot"), HarmonyPriority(Priority.Last)]
        private static void WeaponsOnly(PlayerControllerB __instance, GrabbableObject attemptingGrab, ref int __result)
        {
            // Priority.Last makes this postfix run after the others, so its result is the one that
            // stays.
            int holster = HolsterOf(__instance);
            if (holster < 0)
                return;
            GrabbableObject[] all = __instance.ItemSlots;
            if (all == null || holster >= all.Length)
                return;

            // A weapon takes the empty holster even when an earlier base slot is free. When the
            // holster is full, the game's own choice stands.
            if (IsWeapon(attemptingGrab))
            {
                if (all[holster] == null)
                    __result = holster;
                return;
            }
            // A non-weapon the game put in the holster is sent to the first empty unreserved slot
            // instead, or -1 when there is none.
            if (__result != holster)
                return;
            __result = -1;
            for (int i = 0; i < all.Length; i++)
            {
                if (i != holster && all[i] == null && !IsReserved(__instance, i))
                {
                    __result = i;
                    break;
                }
            }
        }

        // A switch to a slot past the HUD's frames runs on padded frame arrays, which are put
        // back afterwards.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
        private static void HudRoom(PlayerControllerB __instance, int slot)
        {
            if (slot == 50 || __instance == null)
                return;
            // A switch past the end of the array fits the player first, so the slot exists if the
            // record calls for it.
            if (__instance.ItemSlots != null && slot >= __instance.ItemSlots.Length)
                Fit(__instance);
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.itemSlotIconFrames == null || hud.itemSlotIcons == null ||
                hud.itemSlotIconFrames.Length == 0 || hud.itemSlotIcons.Length == 0)
                return;
            // Only switches past the HUD's frames need padding.
            if (slot < hud.itemSlotIconFrames.Length && slot < hud.itemSlotIcons.Length)
                return;
            // The real arrays are kept in _frames and _icons for HudBack, which runs as a
            // finalizer even when SwitchToItemSlot throws.
            _frames = hud.itemSlotIconFrames;
            _icons = hud.itemSlotIcons;
            // Example: frames of length 4 and a switch to slot 6 give arrays of 7, with entries 4
            // to 6 pointing at frame 0.
            hud.itemSlotIconFrames = Padded(_frames, slot + 1);
            hud.itemSlotIcons = Padded(_icons, slot + 1);
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
        private static void HudBack()
        {
            // _frames is set only when HudRoom padded the arrays, so ordinary switches leave them
            // alone.
            if (_frames == null)
                return;
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.itemSlotIconFrames = _frames;
                hud.itemSlotIcons = _icons;
            }
            _icons = null;
            _frames = null;
        }

        // The same array, longer, with the extra entries pointing at the first image.
        private static Image[] Padded(Image[] images, int length)
        {
            // Never shorter than the input. It needs a non-empty array for images[0], which
            // HudRoom checks before calling it.
            Image[] padded = new Image[Mathf.Max(length, images.Length)];
            for (int i = 0; i < padded.Length; i++)
                padded[i] = i < images.Length ? images[i] : images[0];
            return padded;
        }

        // HotbarPlus's slot change, while the local player has our slots: sent straight through
        // the server RPC instead.
        private static bool SwitchByIndex(int hotbarSlot)
        {
            // Returning true lets HotbarPlus send the change itself; returning false skips its
            // send.
            PlayerControllerB player = Client.Local;
            NetworkManager manager = NetworkManager.Singleton;
            // Players without our slots, or a missing manager or RPC, go through HotbarPlus
            // unchanged.
            if (player == null || manager == null || SwitchSlotServer == null || Have(player).Count == 0)
                return true;

            // When this is not a client, or the slot is already selected, nothing is sent at all.
            if (!manager.IsClient || hotbarSlot == player.currentItemSlot)
                return false;
            // If the RPC fails, HotbarPlus's own send is used instead.
            try { SwitchSlotServer.Invoke(player, new object[] { hotbarSlot }); }
            catch (Exception e) { Plugin.Log.LogWarning("ExtraSlots: sending the hotbar switch failed: " + (e.InnerException?.Message ?? e.Message)); return true; }
            return false;
        }

        // A joining client hears about held items before its copies of the players have our
        // slots. Items past the end of a holder's ItemSlots are taken out of the message, marked
        // held, and placed by PlaceLate once the slots exist.
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(StartOfRound), "SyncAlreadyHeldObjectsClientRpc")]
        private static void HeldPastTheHotbar(StartOfRound __instance, ref NetworkObjectReference[] gObjects,
                                              ref int[] playersHeldBy, ref int[] itemSlotNumbers, ref int[] isObjectPocketed,
                                              int syncWithClient)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Acts only on a non-server client the sync is addressed to, with the three arrays
            // present and of equal length.
            if (manager == null || manager.IsServer || syncWithClient != (int)manager.LocalClientId ||
                gObjects == null || playersHeldBy == null || itemSlotNumbers == null ||
                gObjects.Length != playersHeldBy.Length || gObjects.Length != itemSlotNumbers.Length)
                return;

            PlayerControllerB[] players = __instance.allPlayerScripts;
            // isObjectPocketed holds indices into gObjects rather than flags, as the IndexOf test
            // below reads it.
            int[] pocketed = isObjectPocketed ?? new int[0];

            List<int> keep = new List<int>();
            for (int i = 0; i < gObjects.Length; i++)
            {
                int slot = itemSlotNumbers[i];
                int holder = playersHeldBy[i];
                // An entry is held back when its holder exists and its slot lies beyond that
                // copy's array. Slot 50 and out-of-range holders pass through.
                PlayerControllerB player = holder >= 0 && holder < players.Length ? players[holder] : null;
                bool pastEnd = player != null && player.ItemSlots != null && slot != 50 && slot >= player.ItemSlots.Length;
                if (!pastEnd)
                {
                    keep.Add(i);
                    continue;
                }
                // Each held-back entry waits in Late for up to 60 s of game time.
                Late.Add(new LateItem
                {
                    Player = player,
                    Slot = slot,
                    Item = gObjects[i],
                    Pocketed = Array.IndexOf(pocketed, i) >= 0,
                    Until = Time.time + 60f,
                });
                if (gObjects[i].TryGet(out NetworkObject held))
                {
                    GrabbableObject carried = held.GetComponent<GrabbableObject>();
                    if (carried != null)
                    {
                        // The item is marked held and parented to the holder's server item holder
                        // now, which PlaceLate checks before placing it. A pocketed item is also
                        // hidden and has physics turned off.
                        carried.isHeld = true;
                        carried.parentObject = player.serverItemHolder;
                        if (Late[Late.Count - 1].Pocketed)
                        {
                            carried.isPocketed = true;
                            carried.EnableItemMeshes(false);
                            carried.EnablePhysics(false);
                        }
                    }
                }
                Plugin.Log.LogInfo($"ExtraSlots: {player.playerUsername}'s item in slot {slot} waits for their slots");
            }

            if (keep.Count == gObjects.Length)
                return;
            // The ref parameters are copied to locals because lambdas cannot capture ref
            // parameters.
            NetworkObjectReference[] objects = gObjects;
            int[] holders = playersHeldBy;
            int[] numbers = itemSlotNumbers;
            // The arrays are rebuilt from keep, and the pocketed indices are remapped to positions
            // in the new arrays. Example: keep [0, 2] with pocketed [2] gives isObjectPocketed
            // [1]; a pocketed index that was held back maps to -1 and is dropped.
            gObjects = keep.Select(i => objects[i]).ToArray();
            playersHeldBy = keep.Select(i => holders[i]).ToArray();
            itemSlotNumbers = keep.Select(i => numbers[i]).ToArray();
            isObjectPocketed = pocketed.Select(i => keep.IndexOf(i)).Where(i => i >= 0).ToArray();
        }

        private static void PlaceLate()
        {
            // Walks backwards so that RemoveAt keeps the indices still to be visited valid.
            for (int i = Late.Count - 1; i >= 0; i--)
            {
                LateItem later = Late[i];
                // Entries whose player is gone or whose 60 s have run out are dropped.
                if (later.Player == null || Time.time > later.Until)
                {
                    Late.RemoveAt(i);
                    continue;
                }
                PlayerControllerB player = later.Player;
                // While the slots are still too short, the entry waits for the next tick.
                if (player.ItemSlots == null || later.Slot >= player.ItemSlots.Length)
                    continue;
                // From here on the entry is removed whatever happens, so each item is tried only
                // once.
                Late.RemoveAt(i);
                if (!later.Item.TryGet(out NetworkObject held))
                    continue;
                GrabbableObject carry = held.GetComponent<GrabbableObject>();
                // The item is placed only if it is still held under that player's server item
                // holder and the slot is empty.
                if (carry == null || !carry.isHeld || carry.parentObject != player.serverItemHolder ||
                    player.ItemSlots[later.Slot] != null)
                    continue;
                player.ItemSlots[later.Slot] = carry;
                // An item that is not pocketed becomes the player's held object, and its slot
                // becomes the selected one.
                if (!later.Pocketed)
                {
                    player.currentlyHeldObjectServer = carry;
                    player.isHoldingObject = true;
                    player.twoHanded = carry.itemProperties.twoHanded;
                    player.twoHandedAnimation = carry.itemProperties.twoHandedAnimation;
                    player.currentItemSlot = later.Slot;
                }
                Plugin.Log.LogInfo($"ExtraSlots: {player.playerUsername}'s item went in their slot {later.Slot}");
            }
        }
        /// <summary>
        /// Until is measured in Time.time seconds.
        /// </summary>
        private sealed class LateItem
        {
            internal PlayerControllerB Player;
            internal int Slot;
            internal NetworkObjectReference Item;
            internal bool Pocketed;
            internal float Until;
        }

        private static readonly List<LateItem> Late = new List<LateItem>();

        // Gives the local player's slots their own frames on the HUD, rebuilt only when the
        // slots or the HUD's frames change.
        private static void Hud(PlayerControllerB local)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || local == null || local.ItemSlots == null || hud.itemSlotIconFrames == null ||
                hud.itemSlotIcons == null || hud.itemSlotIconFrames.Length == 0)
                return;
            if (hud != _hud)
            {
                _hud = hud;
                Mine.Clear();
                MineIcons.Clear();
                Shifted.Clear();
                _shift = 0f;
            }

            Layout have = Have(local);
            Image[] frames = hud.itemSlotIconFrames;
            int shown = Mine.Count;
            // The frames count as current when there are as many as the layout needs, the holster
            // flag matches, and the last entries of the HUD array are ours in order.
            bool current = shown == have.Count && _holsterShown == have.Holster && frames.Length >= shown;
            for (int i = 0; current && i < shown; i++)
                current = Mine[i] != null && frames[frames.Length - shown + i] == Mine[i];
            // Nothing is rebuilt while the frame and icon arrays differ in length.
            if (current || hud.itemSlotIcons.Length != frames.Length)
                return;

            // The base row is moved back first. Our old frames are then taken out of both arrays
            // and destroyed, leaving the HUD's own frames in their order.
            Unshift();
            List<Image> keptFrames = new List<Image>();
            List<Image> keptIcons = new List<Image>();
            for (int i = 0; i < frames.Length; i++)
            {
                if (!Mine.Contains(frames[i]))
                {
                    keptFrames.Add(frames[i]);
                    keptIcons.Add(hud.itemSlotIcons[i]);
                }
            }
            foreach (Image frame in Mine)
            {
                if (frame != null)
                    Object.Destroy(frame.gameObject);
            }
            Mine.Clear();
            MineIcons.Clear();
            _holsterShown = have.Holster;
            // With no frame to copy, the arrays are left without ours.
            if (keptFrames.Count == 0 || keptFrames[0] == null)
            {
                hud.itemSlotIconFrames = keptFrames.ToArray();
                hud.itemSlotIcons = keptIcons.ToArray();
                return;
            }

            Image template = keptFrames[0];
            int vanilla = local.ItemSlots.Length - have.Count;
            for (int i = 0; i < have.Count; i++)
            {
                // The last added frame belongs to the holster when there is one, matching the slot
                // order in ItemSlots.
                bool holster = have.Holster && i == have.Count - 1;
                Image frame = NewFrame(template, holster, out Image icon);
                int slot = vanilla + i;
                GrabbableObject item = slot >= 0 && slot < local.ItemSlots.Length ? local.ItemSlots[slot] : null;
                if (icon != null && item != null && item.itemProperties != null)
                {
                    icon.sprite = item.itemProperties.itemIcon;
                    icon.enabled = true;
                }
                Animator animator = frame.GetComponent<Animator>();
                // The copied Animator's selectedSlot flag marks whether this slot is the selected
                // one.
                if (animator != null)
                    animator.SetBool("selectedSlot", slot == local.currentItemSlot);
                Mine.Add(frame);
                MineIcons.Add(icon);
                keptFrames.Add(frame);
                keptIcons.Add(icon);
            }
            hud.itemSlotIconFrames = keptFrames.ToArray();
            hud.itemSlotIcons = keptIcons.ToArray();
            Lay(hud);
        }

        // True as soon as the HUD has built its hotbar frames.
        private static bool HudReady()
        {
            // Frame and icon arrays must also match in length and have a first frame, because Hud
            // copies frame 0 as its template.
            HUDManager hud = HUDManager.Instance;
            return hud != null && hud.itemSlotIconFrames != null && hud.itemSlotIcons != null &&
                   hud.itemSlotIconFrames.Length != 0 &&
                   hud.itemSlotIcons.Length == hud.itemSlotIconFrames.Length &&
                   hud.itemSlotIconFrames[0] != null;
        }

        // A copy of a hotbar frame with an empty icon; the holster's is tinted steel.
        private static Image NewFrame(Image template, bool holster, out Image icon)
        {
            // Created under the template's parent so it lives in the same layout space.
            Image frame = Object.Instantiate(template, template.transform.parent);
            frame.name = holster ? "BrariDex Holster Slot" : "BrariDex Cargo Slot";
            frame.fillMethod = template.fillMethod;
            frame.sprite = template.sprite;
            frame.material = template.material;
            // Example: a white template (1, 1, 1, 1) gives a holster frame of (0.72, 0.78, 0.86,
            // 1).
            if (holster)
                frame.color = new Color(template.color.r * Steel.r, template.color.g * Steel.g, template.color.b * Steel.b, template.color.a);
            // The icon is the frame's first child Image, if there is one. It starts hidden, with
            // no sprite.
            icon = frame.transform.childCount > 0 ? frame.transform.GetChild(0).GetComponent<Image>() : null;
            if (icon != null)
            {
                icon.sprite = null;
                icon.enabled = false;
            }
            return frame;
        }

        // How many frames at the front are the base hotbar: ours and those reserved by
        // ReservedItemSlotCore come after them.
        private static int HotbarFrames(Image[] frames)
        {
            // Starts from all frames except ours, then stops at the earliest frame found in
            // reservedItemSlots. Example: 8 frames, 2 of them ours, and a reserved frame at index
            // 4 give 4.
            int limit = frames.Length - Mine.Count;
            if (ReservedFrames?.GetValue(null) is System.Collections.IList reserved)
            {
                foreach (object entry in reserved)
                {
                    int index = entry is Image frame ? Array.IndexOf(frames, frame) : -1;
                    if (index >= 0 && index < limit)
                        limit = index;
                }
            }
            return limit;
        }

        // Shifts the base hotbar left by half our width and lays our frames out after its last one.
        private static void Lay(HUDManager hud)
        {
            // Any earlier shift is undone first, so shifts never pile up.
            Unshift();
            if (hud == null || Mine.Count == 0 || Mine.Any(frame => frame == null))
                return;
            Image[] frames = hud.itemSlotIconFrames;
            int vanilla = HotbarFrames(frames);
            if (vanilla < 1)
                return;

            RectTransform first = frames[0].rectTransform;
            // The spacing is the x distance between the first two base frames. With only one
            // frame, or frames less than 1 unit apart, it is 1.125 frame widths.
            float gap = vanilla >= 2
                ? frames[1].rectTransform.anchoredPosition.x - first.anchoredPosition.x
                : 0f;
            if (Mathf.Abs(gap) < 1f)
                gap = first.sizeDelta.x * 1.125f;

            // Moves the row left by half the width we add, to keep it centred. Example: gap 50
            // with two of our frames gives _shift = -50, and our frames land 50 and 100 to the
            // right of the shifted last base frame.
            _shift = -gap * Mine.Count / 2f;
            for (int card = 0; card < vanilla; card++)
            {
                RectTransform rect = frames[card].rectTransform;
                rect.anchoredPosition += new Vector2(_shift, 0f);
                Shifted.Add(rect);
            }

            // Our frames copy anchors, pivot, rotation and size from the last base frame, and our
            // icons take the size of its icon.
            RectTransform src = frames[vanilla - 1].rectTransform;
            RectTransform iconSrc = vanilla - 1 < hud.itemSlotIcons.Length && hud.itemSlotIcons[vanilla - 1] != null
                ? hud.itemSlotIcons[vanilla - 1].rectTransform : null;
            for (int i = 0; i < Mine.Count; i++)
            {
                RectTransform rect = Mine[i].rectTransform;
                rect.anchorMin = src.anchorMin;
                rect.anchorMax = src.anchorMax;
                rect.pivot = src.pivot;
                rect.eulerAngles = src.eulerAngles;
                rect.sizeDelta = src.sizeDelta;
                rect.anchoredPosition = src.anchoredPosition + new Vector2(gap * (i + 1), 0f);
                if (MineIcons[i] != null && iconSrc != null)
                    MineIcons[i].rectTransform.sizeDelta = iconSrc.sizeDelta;
            }
        }

        private static void Unshift()
        {
            foreach (RectTransform rect in Shifted)
            {
                if (rect != null)
                    rect.anchoredPosition -= new Vector2(_shift, 0f);
            }
            Shifted.Clear();
            _shift = 0f;
        }

        // HotbarPlus has just laid out the row itself, so nothing is shifted any more.
        private static void AfterHotbarLayout()
        {
            // Shifted is cleared without moving anything back, because HotbarPlus has already set
            // the positions; then our frames are laid out again.
            Shifted.Clear();
            _shift = 0f;
            Lay(HUDManager.Instance);
        }

        // A one-line summary of everyone's slots.
        internal static string Test()
        {
            // Lists only controlled or dead players, with their total slot count, their layout and
            // the item names in our slots, using "-" for empty ones.
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return "no round";
            StringBuilder text = new StringBuilder();
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null)
                    continue;
                if (!player.isPlayerControlled && !player.isPlayerDead)
                    continue;
                Layout have = Have(player);
                int vanilla = player.ItemSlots.Length - have.Count;
                string items = string.Join(", ", player.ItemSlots.Skip(vanilla)
                    .Select(item => item != null ? item.itemProperties.itemName : "-"));
                text.Append($"{player.playerUsername}: {player.ItemSlots.Length} slots, {have.Cargo} cargo{(have.Holster ? " + holster" : "")} [{items}]; ");
            }
            return text.Length > 0 ? text.ToString() : "nobody";
        }
    }
}
