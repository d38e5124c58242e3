// Stand-in for the two members that only the mod loader's fork of the patching library has (HarmonyLib); both hand on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                Harmony harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}
