// Stand-in for the one member of the mod loader's Harmony fork that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
