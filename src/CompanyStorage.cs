using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD;

/// <summary>
/// The Company keeps your stuff between visits. Whatever lies around outside the ship when the
/// day at the Company ends is taken out and kept, written to the save the next time the game
/// saves in orbit, and put back shortly after the next arrival at the Company. While there, a
/// landed drop ship is opened automatically. Firing wipes the stored stuff (with a toggle).
/// </summary>
internal static class CompanyStorage
{
    private static bool restoredThisVisit;
    private static float arrivedAt = -1f;
    private static bool outThere;                // the stored stuff has been put back out
    private static List<StoredItem> unsaved;     // pulled back at despawn, waiting for the save in orbit
    /// <summary>
    /// Time.time before which the drop ship isn't looked for again.
    /// </summary>
    private static float dropshipCheck;

    /// <summary>
    /// A fresh session: forget the pending snapshot and the state of the current visit.
    /// </summary>
    internal static void StartSession()
    {
        unsaved = null;
        outThere = restoredThisVisit = false;
        arrivedAt = -1f;
    }

    /// <summary>
    /// Takes a record of the loose items outside the ship: name, value, position, rotation, charge
    /// and saved data.
    /// </summary>
    internal static List<StoredItem> Snapshot()
    {
        var scrap = new List<StoredItem>();
        // Everything lying around outside the ship that is spawned and not held or pocketed.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            // Things in the ship room or the elevator aren't kept, and neither is anything held,
            // pocketed, deactivated or not network-spawned.
            if (g == null || g.itemProperties == null || g.isHeld || g.isPocketed || g.isInShipRoom ||
                g.isInElevator || g.deactivated || g.NetworkObject == null || !g.NetworkObject.IsSpawned)
            {
                continue;
            }

            var t = g.transform;
            var r = t.eulerAngles;
            scrap.Add(new StoredItem
            {
                Name = g.itemProperties.itemName,
                Value = g.scrapValue,
                X = t.position.x, Y = t.position.y, Z = t.position.z,
                RX = r.x, RY = r.y, RZ = r.z,
                Charge = g.insertedBattery != null ? g.insertedBattery.charge : -1f,
                Data = DataOf(g)
            });
        }
        return scrap;
    }

    /// <summary>Items that save a variable (disks, cameras) keep it across the trip.</summary>
    private static int? DataOf(GrabbableObject g)
    {
        if (!g.itemProperties.saveItemVariable)
        {
            return null;
        }
        try
        {
            return g.GetItemDataToSave();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Company storage: {g.itemProperties.itemName} couldn't save its data: {e.Message}");
            return null;
        }
    }

    // Persistence: when the props despawn at the end of the day at the Company, what is left
    // there is snapshotted, and written to the save the next time the game saves in orbit.
    public static void BeforeDespawn()
    {
        // Snapshot only after this visit's restore has run, so a despawn that comes before it
        // can't replace the kept list with an empty one.
        if (!Net.IsHost || !Research.AtCompany || !outThere)
        {
            return;
        }
        unsaved = Snapshot();
        outThere = false;
        Plugin.Log.LogInfo($"Company storage: {unsaved.Count} items left at the Company are kept (saved when the game saves in orbit)");
    }

    public static void OnGameSaved()
    {
        // A save made outside the ship phase leaves the snapshot pending.
        if (!Net.IsHost || unsaved == null || StartOfRound.Instance == null ||
            !StartOfRound.Instance.inShipPhase)
        {
            return;
        }
        // Only a save in orbit commits the snapshot.
        Store.S.StoredItems = unsaved;
        unsaved = null;
    }

    public static void Tick(bool atBase)
    {
        // The clock runs from the arrival at the Company.
        if (!atBase)
        {
            // Leaving resets the visit, so the next arrival restores again.
            restoredThisVisit = false;
            arrivedAt = -1f;
            return;
        }
        if (!Net.IsHost)
        {
            return;
        }
        var start = StartOfRound.Instance;
        if (start == null)
        {
            return;
        }
        if (!restoredThisVisit)
        {
            if (arrivedAt < 0)
            {
                arrivedAt = Time.time;
            }
            // The first tick at the Company starts the clock, and the stuff is put back once 1.5
            // seconds have passed.
            if (Time.time - arrivedAt > 1.5f)
            {
                restoredThisVisit = true;
                Restore();
            }
        }
        if (start.shipHasLanded)
        {
            OpenDropship();
        }
    }

    private static void Restore()
    {
        // Set even when nothing is stored, so whatever the crew leaves on this visit is still kept
        // at despawn.
        outThere = true;
        // A snapshot not yet committed by a save in orbit is newer than the saved list, so it
        // wins.
        var stored = unsaved ?? Store.S.StoredItems;
        if (stored.Count == 0)
        {
            return;
        }
        var scrap = StartOfRound.Instance.allItemsList.itemsList;
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        var placed = 0;
        foreach (var s in stored)
        {
            // Matched by item name; the first item with that name is used. Skipped entries aren't
            // spawned, so the next snapshot no longer holds them.
            var item = scrap.FirstOrDefault(i => i != null && i.itemName == s.Name);
            var prefab = item?.spawnPrefab;
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"Company storage: no item called {s.Name} any more; skipped");
                continue;
            }
            // Lifted up slightly: scrap spawned on the floor gets flung sideways by the
            // physics impact when it settles
            var go = UnityEngine.Object.Instantiate(prefab,
                new Vector3(s.X, s.Y + 0.1f, s.Z), Quaternion.Euler(s.RX, s.RY, s.RZ),
                RoundManager.Instance.spawnedScrapContainer);
            var grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            // The current item definition decides whether the stored data is loaded; the data is
            // applied before the object spawns.
            if (s.Data.HasValue && item.saveItemVariable)
            {
                grab.LoadItemSaveData(s.Data.Value);
            }
            var net = go.GetComponent<NetworkObject>();
            net.Spawn(false);
            if (item.isScrap)
            {
                grab.SetScrapValue(s.Value);
                refs.Add(net);
                values.Add(s.Value);
            }
            if (s.Charge >= 0f && grab.insertedBattery != null)
            {
                grab.insertedBattery.charge = s.Charge;
                // The charge goes over the network in hundredths: a charge of 0.75 is sent as 75.
                grab.SyncBatteryServerRpc(Mathf.RoundToInt(s.Charge * 100f));
            }
            placed++;
        }
        if (refs.Count > 0)
        {
            // One call sends every scrap value to the clients; items that aren't scrap keep their
            // own value.
            RoundManager.Instance.SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
        }
        Plugin.Log.LogInfo($"Company storage: put back {placed} items");
    }

    /// <summary>
    /// Opens a landed drop ship at the Company, checked twice a second; a ship delivering a
    /// vehicle is left alone.
    /// </summary>
    private static void OpenDropship()
    {
        if (Time.time < dropshipCheck)
        {
            return;
        }
        // The scene search runs at most twice a second.
        dropshipCheck = Time.time + 0.5f;
        var ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
        if (ship == null || !ship.shipLanded || ship.shipDoorsOpened || ship.deliveringVehicle)
        {
            return;
        }
        Plugin.Log.LogInfo("Company: opening the drop ship");
        ship.TryOpeningShip();
    }

    // Firing wipes the stored stuff, unless the config says to keep it.
    public static void OnFired()
    {
        if (Plugin.Settings.KeepScrap.Value)
        {
            return;
        }
        // The pending snapshot is dropped too, so the next save in orbit can't bring the wiped
        // stuff back.
        Store.S.StoredItems.Clear();
        unsaved = null;
    }
}

internal class StoredItem
{
    public string Name;
    public int Value;
    public float X, Y, Z, RX, RY, RZ;
    /// <summary>
    /// Restore only sets a charge when this is 0 or more.
    /// </summary>
    public float Charge = -1f; // battery charge, -1 where there is no battery
    public int? Data;          // disk/camera save data where needed
}

// Takes the snapshot of what is left at the Company before the day's props despawn.
[HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
internal static class StorageDespawnPatch
{
    private static void Prefix() => CompanyStorage.BeforeDespawn();
}

// Commits the pending snapshot to the stored list when the game saves in orbit.
[HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
internal static class StorageSavePatch
{
    private static void Prefix() => CompanyStorage.OnGameSaved();
}
