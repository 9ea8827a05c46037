using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

// The one number every player's hit points are measured against.
//
// When MoreShipUpgrades is installed, its Stimpack upgrade can raise the local player's maximum
// health; that value is read from its method by reflection. The dependency stays soft: without
// the mod the method is simply not there, and Health.Base is what there is.
internal static class Health
{
    // Lethal's own standing health, and the default ceiling a player heals to before any mod.
    internal const int Base = 100;

    /// <summary>
    /// Null when MoreShipUpgrades isn't loaded, which makes Max fall back to Base.
    /// </summary>
    private static readonly MethodInfo Stimpack =
        AccessTools.Method("MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.Stimpack:CheckForAdditionalHealth", new[] { typeof(int) });

    private static bool _failed;

    // The ceiling for this player. Only the local player's value is read from MoreShipUpgrades;
    // anyone else's is the standing number.
    internal static int Max(GameNetcodeStuff.PlayerControllerB player)
    {
        // Other players and a latched failure both get the standing number without calling into
        // the mod.
        if (player == null || player != Client.Local || Stimpack == null || _failed) return Base;

        try
        {
            // Base is passed in and kept as the floor, so the mod can raise the ceiling but never
            // lower it.
            return Mathf.Max(Base, (int)Stimpack.Invoke(null, new object[] { Base }));
        }
        catch (Exception e)
        {
            // A null reference inside the mod is treated as passing and retried next time;
            // anything else stops further reads.
            if (e.InnerException is not NullReferenceException)
            {
                // The failure stays latched until the game restarts, and the warning is logged
                // once.
                _failed = true;
                Plugin.Log.LogWarning(string.Format("Health: Stimpack's health couldn't be read, so heals stop at {0}: {1}",
                    Base, e.InnerException?.Message ?? e.Message));
            }

            return Base;
        }
    }
}
