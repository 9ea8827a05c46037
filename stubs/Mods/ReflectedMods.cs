// Stand-ins for the mods the mod reaches only by name, through reflection: HotbarPlus,
// ReservedItemSlotCore, LobbyImprovements and SpectateEnemies. Each holds the members those names
// find, doing the one obvious thing.
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine.UI;

namespace HotbarPlus.Patches
{
    public static class PlayerPatcher
    {
        // The hotbar length HotbarPlus sets every player to.
        public static int hotbarSize = 4;

        // Gives every player a hotbar of hotbarSize slots, keeping the items that still fit.
        public static void ResizeInventory()
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || player.ItemSlots == null || player.ItemSlots.Length == hotbarSize) continue;
                var slots = player.ItemSlots;
                Array.Resize(ref slots, hotbarSize);
                player.ItemSlots = slots;
                if (player.currentItemSlot >= hotbarSize) player.currentItemSlot = 0;
            }
        }
    }

    public static class HUDPatcher
    {
        // Lays out HotbarPlus's own row of slot frames; nothing is drawn here, so there is nothing to place.
        public static void UpdateUI()
        {
        }
    }
}

namespace HotbarPlus.Networking
{
    public static class SyncManager
    {
        // Tells the others which slot the local player switched to; here, the switch itself.
        public static void SendHotbarSlotChange(int hotbarSlot)
        {
            var round = StartOfRound.Instance;
            if (round != null && round.localPlayerController != null) round.localPlayerController.SwitchToItemSlot(hotbarSlot);
        }
    }
}

namespace ReservedItemSlotCore.Data
{
    // The reserved slots a player has: the last reservedSlotCount slots, from reservedStartIndex.
    public class ReservedPlayerData
    {
        public static readonly Dictionary<PlayerControllerB, ReservedPlayerData> allPlayerData = new Dictionary<PlayerControllerB, ReservedPlayerData>();

        public int reservedStartIndex;
        public int reservedSlotCount;

        public bool IsReservedItemSlot(int index) => reservedSlotCount > 0 && index >= reservedStartIndex && index < reservedStartIndex + reservedSlotCount;
    }
}

namespace ReservedItemSlotCore
{
    using ReservedItemSlotCore.Data;

    public static class SessionManager
    {
        // Adds one reserved slot at the end of every listed player's inventory.
        public static void UnlockReservedItemSlot()
        {
            foreach (KeyValuePair<PlayerControllerB, ReservedPlayerData> pair in ReservedPlayerData.allPlayerData)
            {
                PlayerControllerB player = pair.Key;
                if (player == null || player.ItemSlots == null) continue;
                if (pair.Value.reservedSlotCount == 0) pair.Value.reservedStartIndex = player.ItemSlots.Length;
                var slots = player.ItemSlots;
                Array.Resize(ref slots, slots.Length + 1);
                player.ItemSlots = slots;
                pair.Value.reservedSlotCount++;
            }
        }

        // Takes every reserved slot away again.
        public static void ResetProgress()
        {
            foreach (KeyValuePair<PlayerControllerB, ReservedPlayerData> pair in ReservedPlayerData.allPlayerData)
            {
                PlayerControllerB player = pair.Key;
                if (player != null && player.ItemSlots != null && pair.Value.reservedSlotCount > 0)
                {
                    var slots = player.ItemSlots;
                    Array.Resize(ref slots, Math.Max(0, slots.Length - pair.Value.reservedSlotCount));
                    player.ItemSlots = slots;
                }
                pair.Value.reservedSlotCount = 0;
            }
        }
    }
}

namespace ReservedItemSlotCore.Patches
{
    public static class HUDPatcher
    {
        // The HUD frames of the reserved slots.
        public static readonly List<Image> reservedItemSlots = new List<Image>();
    }
}

namespace LobbyImprovements
{
    // The plugin itself: made on a GameObject, it lists itself as loaded.
    [BepInPlugin("uk.1a3.lobbyimprovements", "LobbyImprovements", "1.0.0")]
    public class PluginLoader : BaseUnityPlugin
    {
        public static bool steamSecureLobby { get; set; }
    }

    public static class SaveLoadHandler
    {
        // What was saved, by key.
        public static readonly Dictionary<string, object> Saved = new Dictionary<string, object>();

        public static void Save<T>(string key, T value)
        {
            Saved[key] = value;
        }
    }
}

namespace SpectateEnemy
{
    public static class SpectateEnemiesAPI
    {
        // Stand-in: set by whoever stands for that mod (tests, the example); Spectated is the
        // monster being watched, null while watching players.
        public static bool IsLoaded { get; set; }
        public static UnityEngine.GameObject Spectated { get; set; }

        public static bool IsSpectatingEnemies => Spectated != null;

        public static UnityEngine.GameObject CurrentEnemySpectating() => Spectated;
    }
}
