using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace CompanyRnD;

/// <summary>
/// Delivery by the game's dropship: what was ordered lands in one batch, and each item is set
/// out in the ship's spawn spots when the doors open.
/// </summary>
internal static class Delivery
{
    public static List<string> Orders = new();            // what was ordered, not yet on the ship
    public static readonly List<string> Aboard = new();   // the batch that has arrived

    public static void StartSession()
    {
        // Only the host restores saved orders; clients start empty.
        Orders = Net.IsHost ? new List<string>(Store.S.Orders) : new List<string>();
        Aboard.Clear();
        Changed();
    }
    /// <summary>Keeps the saved count of what's on the way in step (host only).</summary>
    public static void Changed() { if (Net.IsHost) Store.S.OnTheWay = Orders.Count + Aboard.Count; }
    /// <summary>Writes the pending orders into the save, between moons only.</summary>
    public static void OnGameSaved()
    {
        // Written only between moons; a save on a moon leaves the previous orders in the save.
        if (StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase) return;
        Store.S.Orders = new List<string>(Orders);
    }

    /// <summary>Firing the crew clears what was ordered, both in play and in the save.</summary>
    public static void OnFired()
    {
        Orders.Clear();
        Aboard.Clear();
        // The save is cleared too, because OnGameSaved writes it only between moons.
        Store.S.Orders.Clear();
        Changed();
    }

    private static void Tell() { Changed(); Net.BroadcastState(); }

    [HarmonyPatch(typeof(ItemDropship), "Update")]
    internal static class UpdatePatch
    {
        /// <summary>The game only sends the dropship for its own orders; this sends it for ours
        /// too, once the ship has landed and the game has nothing of its own on order.</summary>
        private static void Postfix(ItemDropship __instance)
        {
            // Host only, with something ordered and no delivery already under way.
            if (!Net.IsHost || Orders.Count == 0 || __instance.deliveringOrder) return;
            Terminal terminal = __instance.terminalScript;
            StartOfRound round = __instance.playersManager;
            if (terminal == null || round == null || !round.shipHasLanded) return;
            // The game's own terminal orders, item or vehicle, go first; ours wait until they are
            // clear.
            if (terminal.orderedItemsFromTerminal.Count > 0 || terminal.orderedVehicleFromTerminal != -1) return;

            __instance.shipTimer += Time.deltaTime;
            // The first order of a session starts the timer at 20, so it lands after about 20 s
            // instead of 40.
            if (__instance.playersFirstOrder) { __instance.playersFirstOrder = false; __instance.shipTimer = 20f; }
            if (__instance.shipTimer > 40f) __instance.LandShipOnServer();
        }
    }

    [HarmonyPatch(typeof(ItemDropship), "LandShipOnServer")]
    internal static class LandPatch
    {
        private static void Postfix()
        {
            if (!Net.IsHost) return;
            Aboard.Clear();
            // Everything ordered so far becomes this batch; anything ordered after landing waits
            // for the next trip.
            Aboard.AddRange(Orders);
            Orders.Clear();
            TestLog.Log("SHOP", $"dropship_landing items={Aboard.Count}", 0f, null);
            Tell();
        }
    }

    [HarmonyPatch(typeof(ItemDropship), "OpenShipDoorsOnServer")]
    internal static class OpenPatch
    {
        private static void Prefix(ItemDropship __instance, out bool __state)
        { __state = __instance.shipLanded && !__instance.shipDoorsOpened; }

        private static void Postfix(ItemDropship __instance, bool __state)
        {
            if (!__state || !Net.IsHost || Aboard.Count == 0) return;
            Transform[] spots = __instance.itemSpawnPositions;
            Transform container = __instance.playersManager.propsContainer;

            int delivered = 0;
            foreach (string name in Aboard)
            {
                Item item = StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName == name);
                // Unknown names are skipped and not counted, so delivered can be less than
                // Aboard.Count.
                if (item?.spawnPrefab == null) { Plugin.Log.LogWarning($"Dropship: no item called {name}; not delivered"); continue; }

                // Each one in its own spot, as the game itself gives the items of one order.
                GameObject go = Object.Instantiate(item.spawnPrefab, spots[delivered++ % spots.Length].position, Quaternion.identity, container);
                go.GetComponent<GrabbableObject>().fallTime = 0f;
                NetworkObject net = go.GetComponent<NetworkObject>();
                net.Spawn(false);
                net.TrySetParent(container, true);
            }
            TestLog.Log("SHOP", $"dropship_opened delivered={delivered}/{Aboard.Count}", 0f, null);
            // The batch is cleared whether or not every item was found.
            Aboard.Clear();
            Tell();
        }
    }

    /// <summary>Anything still on the dropship when it leaves is lost; everyone is told.</summary>
    [HarmonyPatch(typeof(ItemDropship), "ShipLeave")]
    internal static class LeavePatch
    {
        private static void Postfix()
        {
            if (!Net.IsHost || Aboard.Count == 0) return;
            int left = Aboard.Count;
            // Items still aboard are dropped with no refund.
            Aboard.Clear();
            Net.NoticeAll($"The dropship left with {left} Company R&D item{(left == 1 ? "" : "s")} nobody collected. They can't be refunded.");
            Tell();
        }
    }
}
