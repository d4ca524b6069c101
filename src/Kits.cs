/*
 * Gift kits grant a passive gear effect permanently. Register creates one usable item per passive
 * gear. A held KitItem checks on its own client whether using it would help, and shows a tip if
 * not. Otherwise it sends a "usekit" request carrying its network object id. The host's OnHost
 * repeats the checks, marks the kit used, grants the effect at the gear's stored progress, and
 * replies so the sender consumes the slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD;

// One gift kit per passive gear. Using it applies the effect, but only when it would actually improve on
// what you have; otherwise the kit is kept.
internal static class Kits
{
    /// <summary>
    /// Set on the first Register call so later calls don't create duplicate kit items.
    /// </summary>
    private static bool registered;

    public static string NameFor(GearDef g) => g.Name + " kit";

    /// <summary>
    /// Passive gear means every gear except "robot" and any with Vanilla, Look or SpawnItem set.
    /// </summary>
    public static IEnumerable<GearDef> Passive =>
        Catalog.Gear.Where(g => g.Id != "robot" && g.Vanilla == null && g.Look == null && g.SpawnItem == null);

    // One gift kit per passive gear, each its own fixed item.
    public static void Register()
    {
        if (registered) return;
        registered = true;
        foreach (var gear in Passive) UsableItems.Make(null, NameFor(gear), "Gift", "GearKit", Color.white, false, 0, 0, 0, 1.02f, gear.Id, new Vector3(-87f, 180f, 12f))
            .Hold = "Jar of pickles";
    }

    // Host: use a kit on netobj r.Name. Refuses the kit if the effect would not really improve; otherwise
    // consumes it and grants the effect for good.
    public static bool OnHost(Request r, ulong sender)
    {
        // r.Name carries the kit's network object id as a decimal string; a missing player, a bad
        // number or an unknown object rejects the request.
        if (string.IsNullOrEmpty(r.Player) || !ulong.TryParse(r.Name, out var id)
            || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return false;
        KitItem kit = no.GetComponent<KitItem>();
        GearDef gear = kit != null ? Catalog.Get(kit.GearId) : null;
        // Used stops a second request for the same kit from granting the effect twice.
        if (gear == null || kit.Used || !Rules.On(gear.Id) || !Research.WouldImprove(r.Player, gear)) return false;
        kit.Used = true;
        Research.GiveEffect(r.Player, gear, Store.S.Progress(gear.Id));
        // The reply names the sender's slot and item name so that client removes the kit.
        Net.ReplyTo(sender, new Reply { Type = "consume", Slot = r.Slot, Item = kit.itemProperties.itemName });
        TestLog.Log("KIT", "used gear=" + gear.Id);
        return true;
    }
}

internal class KitItem : PhysicsProp
{
    public string GearId;
    public bool Used;

    // Using a kit refuses, with a reason, when it would not improve anything.
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Only the owner's button press acts, so one use sends one request.
        if (!buttonDown || playerHeldBy == null || !IsOwner) return;
        GearDef gear = Catalog.Get(GearId);
        if (gear == null) return;
        string player = Effects.PlayerKey(playerHeldBy);
        // A host-disabled gear is reported first; the no-improvement wording depends on whether
        // the gear is crew-wide or per-player.
        string why = !Rules.On(GearId) ? "The host has turned this item off."
            : Research.WouldImprove(player, gear) ? null
            : (Rules.IsGlobal(GearId) ? "The crew already has" : "You already have")
              + " this, and it's at least as good. Keep the kit for later.";
        if (why != null)
        {
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(gear.Name, why, false, false, "");
            return;
        }
        Net.Send(new Request { Type = "usekit", Name = NetworkObjectId.ToString(), Player = player, Slot = playerHeldBy.currentItemSlot });
    }
}
