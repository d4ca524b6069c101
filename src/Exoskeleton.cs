using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD
{
    // While the owner's Update runs, carried weight above 1 is scaled down by the
    // exoskeleton level; the real weight is restored afterwards.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class Exoskeleton
    {
        /// <summary>
        /// Each level keeps 85% of the excess weight. Level 2 gives 0.85^2 = 0.7225.
        /// </summary>
        public static float Mult(float l) => Mathf.Pow(0.85f, l);

        private static void Prefix(PlayerControllerB __instance, out (bool on, float saved, float set) __state)
        {
            __state = (false, 0, 0);
            // Only the owning client scales, and only the part of the weight above 1.
            if (__instance == null || !__instance.IsOwner || __instance.carryWeight <= 1f) return;
            float l = Effects.LevelOf(__instance, "exo");
            if (l <= 0f) return;
            // Raw 1.5 at level 2 feels 1 + 0.5 * 0.7225 ≈ 1.36.
            float raw = __instance.carryWeight, feels = 1f + (raw - 1f) * Mult(l);
            __instance.carryWeight = feels;
            TestLog.Log("EXO", $"lvl={l} real_weight={raw:0.00} feels={feels:0.00}", 10f);
            __state = (true, raw, feels);
        }

        // Restore the real weight, keeping any change made to it during Update.
        private static void Postfix(PlayerControllerB __instance, (bool on, float saved, float set) __state)
        {
            if (!__state.on || __instance == null) return;
            // If Update raised the weight from 1.36 to 1.46, the real weight becomes 1.5 + 0.1 =
            // 1.6.
            __instance.carryWeight = __state.saved + (__instance.carryWeight - __state.set);
        }
    }
}
