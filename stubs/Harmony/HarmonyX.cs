// Stand-in for the one HarmonyX call the mod makes that Lib.Harmony lacks: harmony.PatchAll(type),
// which applies the patches of one class and hands on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
