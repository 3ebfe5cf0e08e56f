// Stand-in for the one member of HarmonyX (the Harmony fork that BepInEx ships) that the plug-in calls and
// Lib.Harmony lacks: UnpatchSelf, which hands on to Lib.Harmony's real UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
