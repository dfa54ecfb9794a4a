/*
 * Harmony postfixes add the cape, chest and limb monitors to a VisEquipment after each visuals
 * update and sync the local player's gear after equipment setup.
 */
using HarmonyLib;

namespace MarkYourGear
{
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    internal static class VisualPatch
    {
        /// <summary>
        /// Runs after the patch with this Harmony ID.
        /// </summary>
        [HarmonyAfter("valheim.dyeyourgear")]
        private static void Postfix(VisEquipment __instance)
        {
            // These checks keep one instance of each monitor, even though this runs on every
            // update.
            if (!__instance.GetComponent<CapeMonitor>()) __instance.gameObject.AddComponent<CapeMonitor>();
            if (!__instance.GetComponent<ChestMonitor>()) __instance.gameObject.AddComponent<ChestMonitor>();
            if (!__instance.GetComponent<LimbMonitor>()) __instance.gameObject.AddComponent<LimbMonitor>();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
    internal static class EquipmentSync
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer) Gear.Sync((Player)__instance);
        }
    }
}
