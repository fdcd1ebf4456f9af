// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: it hands on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes only this instance's patches, leaving other plugins' patches in place.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
