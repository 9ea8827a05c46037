// Stand-in for the ship-upgrades mod (Lategame Upgrades, MoreShipUpgrades.*): its upgrade nodes
// with levels kept per upgrade, UpgradeApi to list and rank them, BaseUpgrade's notification, and
// the members the mod reaches by name (Better Scanner, Stimpack, Fusion Matter, Interns, the
// inventory weight). An upgrade counts once its node is unlocked; its level is CurrentUpgrade.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MoreShipUpgrades.UI.TerminalNodes;
using Unity.Netcode;
using UnityEngine;

namespace MoreShipUpgrades.UI.TerminalNodes
{
    public class CustomTerminalNode
    {
        public string Name { get; set; }
        public string OriginalName { get; set; }
        public string Description { get; set; }
        public int UnlockPrice { get; set; }
        public int[] Prices { get; set; }
        public int MaxUpgrade { get; set; }
        public int CurrentUpgrade { get; set; }
        public bool Unlocked { get; set; }
        public bool SharedUpgrade { get; set; }
    }
}

namespace MoreShipUpgrades.API
{
    public static class UpgradeApi
    {
        // Stand-in: the upgrade nodes the mod has, as the ship-upgrades mod registers them.
        public static readonly List<CustomTerminalNode> Nodes = new List<CustomTerminalNode>();

        public static List<CustomTerminalNode> GetUpgradeNodes() => Nodes.ToList();

        // The nodes a player could still buy a level of.
        public static List<CustomTerminalNode> GetPurchaseableUpgradeNodes() =>
            Nodes.Where(node => !node.Unlocked || node.CurrentUpgrade < node.MaxUpgrade).ToList();

        // The first level unlocks the upgrade; each one after raises CurrentUpgrade, up to MaxUpgrade.
        public static void TriggerUpgradeRankup(CustomTerminalNode node)
        {
            if (!node.Unlocked) { node.Unlocked = true; node.CurrentUpgrade = 0; }
            else if (node.CurrentUpgrade < node.MaxUpgrade) node.CurrentUpgrade++;
        }

        // Takes the last level off; below the first, the upgrade is locked again.
        public static void TriggerUpgradeDowngrade(CustomTerminalNode node)
        {
            if (!node.Unlocked) return;
            if (node.CurrentUpgrade > 0) node.CurrentUpgrade--;
            else node.Unlocked = false;
        }

        // The level held of the named upgrade (1 once unlocked), or 0 when it isn't.
        internal static int LevelOf(string name)
        {
            CustomTerminalNode node = Nodes.FirstOrDefault(n => n.OriginalName == name || n.Name == name);
            return node != null && node.Unlocked ? 1 + node.CurrentUpgrade : 0;
        }
    }
}

namespace MoreShipUpgrades.Misc.Upgrades
{
    public class BaseUpgrade : NetworkBehaviour
    {
        // Stand-in: the names whose notification was shown, oldest first.
        public static readonly List<string> Notifications = new List<string>();

        protected string upgradeName;

        public void ShowUpgradeNotification()
        {
            Notifications.Add(upgradeName);
        }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player
{
    public class BetterScanner : MoreShipUpgrades.Misc.Upgrades.BaseUpgrade
    {
        public const string UPGRADE_NAME = "Better Scanner";
        public static int nodeDistanceIncrease = 10;

        // A scan node's range, made longer by each level held.
        public static int GetAdditionalMaximumScanNodeRange(int defaultValue, ScanNodeProperties node)
        {
            return defaultValue + nodeDistanceIncrease * MoreShipUpgrades.API.UpgradeApi.LevelOf(UPGRADE_NAME);
        }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades
{
    public class Stimpack : MoreShipUpgrades.Misc.Upgrades.BaseUpgrade
    {
        public const string UPGRADE_NAME = "Stimpack";
        public static int additionalHealthIncrease = 20;

        // The player's most health, raised by each level held.
        public static int CheckForAdditionalHealth(int health)
        {
            return health + additionalHealthIncrease * MoreShipUpgrades.API.UpgradeApi.LevelOf(UPGRADE_NAME);
        }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Ship
{
    public class FusionMatter : MoreShipUpgrades.Misc.Upgrades.BaseUpgrade
    {
        public const string UPGRADE_NAME = "Fusion Matter";

        // Whether a teleported player keeps the item: any item, once the upgrade is held.
        public static bool CanHoldItem(GrabbableObject item, PlayerControllerB player)
        {
            return item != null && MoreShipUpgrades.API.UpgradeApi.LevelOf(UPGRADE_NAME) > 0;
        }
    }
}

namespace MoreShipUpgrades.UpgradeComponents.Commands
{
    // The Interns command: revives a dead player, counting the use and starting its timers.
    public class Interns : NetworkBehaviour
    {
        public static Interns instance;

        public int currentUsages;
        public float revivalTimer;
        public float allowTeleportTimer;
        public List<PlayerControllerB> recentlyInterned = new List<PlayerControllerB>();

        private void Awake()
        {
            instance = this;
        }

        public void ReviveTargetedPlayer(PlayerControllerB player)
        {
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            currentUsages++;
            revivalTimer = 10f;
            allowTeleportTimer = 10f;
            recentlyInterned.Add(player);
        }
    }
}

namespace MoreShipUpgrades.Extensions
{
    public static class PlayerControllerBExtensions
    {
        // What the player carries weighs: each item's weight over 1, added up.
        public static float GetCurrentWeightFromInventory(this PlayerControllerB player)
        {
            return player.ItemSlots.Where(item => item != null && item.itemProperties != null)
                .Sum(item => Mathf.Max(0f, item.itemProperties.weight - 1f));
        }
    }
}
