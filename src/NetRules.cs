/*
 * Connects game lifecycle points to the mod's state. When a round starts, the host loads saved
 * state while clients begin from a fresh one, and the session resets run before Net.Init. Saving,
 * deleting a save, the ship leaving, landing and the crew being fired each call the matching
 * Store, Delivery or Research step.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartPatch
    {
        private static void Postfix()
        {
            // Runs first because the session resets and the PricePlayers check below read Store.S.
            if (Net.IsHost) Store.Load(); else Store.S = Store.NewState();
            CompanyStorage.StartSession();
            Rules.StartSession();
            Delivery.StartSession();
            // Set only when it is still unset, to the connected count plus one, e.g. 3 connected
            // gives 4.
            if (Net.IsHost && Store.S.PricePlayers <= 0)
                Store.S.PricePlayers = StartOfRound.Instance.connectedPlayersAmount + 1;
            Net.Init();
            Runner.LogItemNamesOnce();
        }
    }

    [HarmonyPatch(typeof(DeleteFileButton), "DeleteFile")]
    internal static class DeleteSavePatch
    {
        private static void Postfix() { Store.CleanUpOrphans(); }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
    internal static class SavePatch
    {
        private static void Postfix()
        {
            // Only the host writes saves.
            if (!Net.IsHost) return;
            Delivery.OnGameSaved();
            Store.Save();
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    internal static class ShipLeftPatch
    {
        private static void Postfix()
        {
            Research.OnShipLeft(Research.AtCompany);
            Research.CountPlayers();
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
    internal static class ShipLandedPatch
    {
        private static void Postfix() => Research.CountPlayers();
    }

    [HarmonyPatch(typeof(StartOfRound), "playersFiredGameOver")]
    internal static class FiredPatch
    {
        private static void Prefix() => Research.OnFired();
    }
}
