// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: it hands on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
