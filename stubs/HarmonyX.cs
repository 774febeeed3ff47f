// Stand-in for the two HarmonyX calls the plug-in makes, which Lib.Harmony doesn't have:
// extension methods handing on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type) { harmony.CreateClassProcessor(type).Patch(); }

        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
