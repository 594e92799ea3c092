// Stand-in for the HarmonyX member the loader ships and Lib.Harmony lacks: Harmony.UnpatchSelf().
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
