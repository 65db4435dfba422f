using HarmonyLib;

namespace Retheme.Plugin
{
    // A monster's velocity is set inside UpdateAI; re-applying the hold after
    // every tick keeps a rooted monster still.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class RootMonsterAiPatch
    {
        /// <summary>
        /// IsRooted is false for a null Character, so AI without one is skipped.
        /// </summary>
        private static void Postfix(MonsterAI __instance)
        {
            Character c = __instance.GetComponent<Character>();
            if (RootSystem.IsRooted(c)) RootSystem.Hold(c);
        }
    }

    // The same hold for animals, whose UpdateAI is patched separately.
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class RootAnimalAiPatch
    {
        private static void Postfix(AnimalAI __instance)
        {
            Character c = __instance.GetComponent<Character>();
            // Same check and hold as the monster patch.
            if (RootSystem.IsRooted(c)) RootSystem.Hold(c);
        }
    }
}
