using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD;

/// <summary>
/// Takes turrets and landmines down. Aim at one, keep E down, and it becomes
/// an ordinary piece of scrap at that spot — moveable, storable and sellable.
/// Switch it off first.
/// </summary>
internal static class TrapItems
{
    public const string TurretName = "Disarmed turret";
    public const string MineName   = "Disarmed landmine";
    public static readonly string[] Names = { TurretName, MineName };

    const float Reach = 3f, HostReach = 5f, HoldSeconds = 1.5f;

    static float held;
    static float waitUntil;
    static NetworkObject heldOn;

    // ===== the items =====

    public static void Register()
    {
        foreach (var n in Names)
        {
            var turret = n == TurretName;
            var b = UsableItems.Make(null, n, "V-type engine", null, Color.white,
                handheld: true, carryWeight: 0, value: turret ? 40 : 20,
                worth: turret ? 80 : 45, holdTime: turret ? HoldSeconds : 1.2f);
            b.Item.isConductiveMetal = true;
            b.Heavy = true;
            b.OwnLook = () => Model(turret);
        }
    }

    /// <summary>The game's own turret or landmine prefab, found among the levels' hazards, used for the look of the scrap.</summary>
    public static GameObject Prefab<T>() where T : Component
    {
        // With no round or no levels, this finds nothing and returns null.
        var levels = (StartOfRound.Instance?.levels ?? new SelectableLevel[0]).Where(l => l != null).ToList();
        return levels.SelectMany(l => l.indoorMapHazards ?? new IndoorMapHazard[0])
            .Select(h => h?.hazardType != null ? h.hazardType.prefabToSpawn : null)
            .Concat(levels.SelectMany(l => l.spawnableMapObjects ?? new SpawnableMapObject[0]).Select(m => m?.prefabToSpawn))
            .FirstOrDefault(p => p != null && p.GetComponentInChildren<T>(true) != null);
    }

    static GameObject Model(bool turret)
    {
        var src = turret ? Prefab<Turret>() : Prefab<Landmine>();
        if (src == null) { Plugin.Log.LogWarning($"No {(turret ? "turret" : "landmine")} found to copy"); return null; }

        var m = Stations.VisualCopy(src);
        UsableItems.RemoveSeeThrough(m);

        // the prefab's origin is not its middle, so the copy is centred on its
        // measured mesh bounds and scaled to a set size
        var b = UsableItems.MeshBounds(m);
        if (b == null) { Object.Destroy(m); return null; }
        var s = b.Value.size;
        float big = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        var o = new GameObject("TrapModel");
        m.transform.SetParent(o.transform, false);
        m.transform.localPosition = -b.Value.center;
        // Example: a turret whose largest side is 1.8 is scaled by 0.9 / 1.8 = 0.5. Sizes under
        // 0.001 keep scale 1 rather than divide by almost nothing.
        o.transform.localScale = Vector3.one * (big > 0.001f ? (turret ? 0.9f : 0.5f) / big : 1f);
        return o;
    }

    /// <summary>The scrap a named trap becomes, or null if that trap can't be packed up — with why.</summary>
    public static string ItemFor(NetworkObject no, out string why)
    {
        why = null;
        if (no == null || !no.IsSpawned) return null;
        var turrets = no.GetComponentsInChildren<Turret>(true);
        var mines = no.GetComponentsInChildren<Landmine>(true);
        // Exactly one turret or landmine must sit under the object, so later lookups of "the" trap
        // are unambiguous.
        if (turrets.Length + mines.Length != 1) return null;   // empty holder or several in one object
        var name = turrets.Length == 1 ? TurretName : MineName;
        if (!Rules.ItemOn(name)) return null;
        // a mine that has gone off is gone for good
        if (mines.Length == 1 && mines[0].hasExploded) return null;
        // a Portable Mine is the player's own and is not packed up
        if (no.GetComponentInChildren<Weapons.EnemyTripsMine>(true) != null)
            why = "Portable Mines can't be packed up";
        else if (turrets.Length == 1 ? turrets[0].turretActive : mines[0].mineActivated)
            why = "Switch it off first";
        return name;
    }

    public static string Prompt { get; private set; }

    /// <summary>Where a trap is aimed and will die, not where its feet are.</summary>
    static Vector3 Middle(NetworkBehaviour trap)
        => trap is Turret t && t.centerPoint != null ? t.centerPoint.position : trap.transform.position;

    static readonly List<NetworkBehaviour> traps = new();
    static float nextLook;
    static void FindTraps()
    {
        traps.Clear();
        traps.AddRange(Object.FindObjectsOfType<Turret>());
        traps.AddRange(Object.FindObjectsOfType<Landmine>());
        nextLook = Time.time + 1f;
    }

    /// <summary>The trap being aimed at, or null. Cached: called every frame for anyone holding E on a grabbable.</summary>
    public static NetworkObject Target(PlayerControllerB p, bool refresh = false)
    {
        // The list is rebuilt at most once a second, so a trap spawned in between is missed until
        // then. A destroyed one compares equal to null and is skipped.
        if (refresh || Time.time >= nextLook) FindTraps();
        var cam = p.gameplayCamera.transform;
        NetworkObject hit = null;
        // A dot product above 0.85 keeps only traps within about 32 degrees of the view line.
        // Raising it to each hit's dot picks the most centred trap.
        float best = 0.85f;
        foreach (var tr in traps)
        {
            if (tr == null || tr.NetworkObject == null) continue;
            var tp = Middle(tr);
            var dv = tp - cam.position;
            float dd = dv.magnitude;
            if (dd > Reach) continue;
            float dot = Vector3.Dot(cam.forward, dv.normalized);
            if (dot <= best) continue;
            // not through a wall; a trigger between is not in the way
            if (Physics.Linecast(cam.position, tp, out var cover, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)
                && cover.distance < dd - 0.5f && cover.transform.GetComponentInParent<NetworkObject>() != tr.NetworkObject) continue;
            // Reaching here means the line was clear, or it struck something within half a metre
            // of the trap's middle, or it struck the trap's own object.
            hit = tr.NetworkObject;
            best = dot;
        }
        return hit;
    }

    public static void Tick(PlayerControllerB p)
    {
        Prompt = null;
        var sor = StartOfRound.Instance;
        if (p == null || sor == null || sor.inShipPhase || p.isPlayerDead || p.isTypingChat
            || p.inTerminalMenu || p.gameplayCamera == null || p.hoveringOverTrigger != null
            || Time.time < waitUntil) { held = 0; heldOn = null; return; }
        var t = Target(p);
        var item = ItemFor(t, out var why);
        if (item == null) { held = 0; heldOn = null; return; }
        var word = item == TurretName ? "turret" : "landmine";
        // A refused trap shows its reason, and the hold is reset, so no request is ever sent for
        // it.
        if (why != null) { Prompt = why; held = 0; heldOn = null; return; }
        // Looking at a different trap restarts the hold from zero.
        if (t != heldOn) { held = 0; heldOn = t; }
        // the key is read straight from the Input System
        held = InteractHeld() ? held + Time.deltaTime : 0;
        Prompt = held > 0 ? $"Packing up... {Mathf.Min(100, Mathf.RoundToInt(100 * held / HoldSeconds))}%"
                          : $"Pack up {word} : {Keys.Label("Interact", "E")} (hold)";
        if (held < HoldSeconds) return;
        held = 0; heldOn = null;
        // This blocks another request for the same length of time while the host despawns the
        // trap. Until then Tick returns early.
        waitUntil = Time.time + HoldSeconds;
        Net.Send(new Request { Type = "packup", Name = t.NetworkObjectId.ToString() });
    }

    static bool InteractHeld()
    {
        // A missing settings object or Interact action counts as not held instead of throwing
        // every frame.
        try { return IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Interact", false)?.IsPressed() ?? false; }
        catch { return false; }
    }

    /// <summary>Host: the same check, on the real object, before it is despawned.</summary>
    public static void OnHost(Request r, ulong sender)
    {
        var sor = StartOfRound.Instance;
        if (!Net.IsHost || sor == null || sor.inShipPhase) return;
        if (!ulong.TryParse(r.Name, out var id)) return;
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
        // The host repeats the check on its own copy, because the client's view of the trap's
        // state may lag.
        var item = ItemFor(no, out var refused);
        if (item == null) return;
        // The cast lets ?? choose between the two types. ItemFor has already ensured exactly one
        // exists.
        var trap = (NetworkBehaviour)no.GetComponentInChildren<Turret>(true) ?? no.GetComponentInChildren<Landmine>(true);
        var middle = Middle(trap);
        var p = sor.allPlayerScripts.FirstOrDefault(pl => pl != null && pl.isPlayerControlled && !pl.isPlayerDead
                                                          && pl.actualClientId == sender);
        // HostReach is wider than Reach to allow for lag in the player's position. Only a living,
        // controlled player whose client sent this may pack up.
        if (p == null || Vector3.Distance(p.transform.position, middle) > HostReach) return;
        TestLog.Log("TRAP", $"packup item=\"{item}\" refused=\"{refused}\" at={TestLog.P(middle)}");
        if (refused != null) { Net.ReplyTo(sender, new Reply { Type = "notice", Text = refused + "." }); return; }
        // The position is read before Despawn, and it is the trap's root, not its middle.
        var at = trap.transform.position;
        no.Despawn();
        UsableItems.SpawnScrapByName(item, at);
    }
}
