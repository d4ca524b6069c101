/*
 * After the game sets the hover tip, replaces the local player's cursor tip with Runner.HoverTip
 * when one is set and shows the grab icon beside it; other players, a null tip or a missing tip
 * text leave the game's own tip unchanged.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CompanyRnD
{
    [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
    internal static class HoverTipPatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            var tip = Runner.HoverTip;
            if (tip == null || __instance != GameNetworkManager.Instance?.localPlayerController
                || __instance.cursorTip == null) return;  
            __instance.cursorTip.text = tip;
            if (__instance.cursorIcon != null)
            {
                __instance.cursorIcon.enabled = true;
                __instance.cursorIcon.sprite = __instance.grabItemIcon;
            }
        }
    }
}
