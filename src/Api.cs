using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using LethalLib.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Rng = System.Random;

namespace CompanyRnD;

/// <summary>
/// Name lookups take the first carried gear with that name. GetCarriedGear lists a shared name only
/// once.
/// </summary>
public static class Api
{
    // Everything the shops carry, as Company Limited names it; locked gear
    // only when asked for.
    public static string[] GetCarriedGear(bool includeLocked)
        => Carried().Where(g => includeLocked || Progress(g).Unlocked)
            .Select(ItemName).Distinct().ToArray();

    /// <summary>
    /// Returns 0 for a name that no carried gear has. Locked gear still gets its price.
    /// </summary>
    public static int GetPrice(string itemName)
        => Carried().FirstOrDefault(x => ItemName(x) == itemName) is { } b
            ? Research.Price(b, Progress(b)) : 0;

    // Whether the item's gear has charge left in its battery
    public static bool HasCharge(string itemName)
        => Catalog.Gear.FirstOrDefault(x => ItemName(x) == itemName) is var b
            && (b == null || b.Battery > 0f);   // unknown items count as charged

    // All gear that Company Limited currently carries
    private static IEnumerable<GearDef> Carried()
        => Catalog.Active.Where(g => g.Id != "robot" && g.Vanilla == null && ItemName(g) != null);

    /// <summary>
    /// Missing or null progress yields a fresh default, which is not written back to the store.
    /// </summary>
    private static GearProgress Progress(GearDef g)
        => Store.S.Gear.TryGetValue(g.Id, out var p) && p != null ? p : new GearProgress();

    // The name the gear has on the shelf: its spawned item, else its own Name
    // when it is an item at all.
    private static string ItemName(GearDef g)
        => g.SpawnItem ?? (UsableItems.IsItemGear(g.Id) ? g.Name : null);
}
