using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CompanyRnD;

internal static partial class SelfTest
{
    // What the run keeps: the result lines in order, the mod's errors from the log, and how to put
    // back each setting a check changed.
    private static readonly List<string> results = new();
    private static readonly List<string> errors = new();
    private static readonly List<Action> undo = new();

    // The wiki's pictures of the gear in use, on a moon.
    internal static bool WikiPlay => HasFlag("--rnd-wiki-play");

    // Gear used where the player stands; the weapons, the jar and the beacons have legs of their
    // own, and the LIDAR and the Trap Jammer are used inside.
    private static readonly string[] Gadgets = { "scare", "stim", "flare", "sporebomb", "slimetrap", "hook", "cloak", "stasis", "decoy" };

    // Lands on a moon, uses each gadget on open ground and photographs the spot in front of the
    // player, then takes off again.
    private static IEnumerator WikiPlayRun()
    {
        string folder = Path.Combine(WikiFolder, "play");
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); Directory.CreateDirectory(folder); }
        catch (Exception e) { Fail("wiki play: folder", e.GetBaseException().Message); yield break; }
        StartOfRound sor = StartOfRound.Instance;
        bool[] ok = new bool[1];
        yield return LandOnMoon("wiki play: land on a moon", ok);
        if (!ok[0]) { if (!sor.inShipPhase) yield return LeaveMoon("the moon"); yield break; }
        // A gadget that hurts the player mustn't end the pictures.
        sor.allowLocalPlayerDeath = false;
        Teleport(OpenGround());
        yield return new WaitForSecondsRealtime(1f);
        int taken = 0;
        foreach (string id in Gadgets)
        {
            GearItem it = SpawnGear(id);
            if (it == null) { Fail($"wiki play: {id}", "didn't spawn"); continue; }
            string threw = null;
            try { GearUse.Use(it); } catch (Exception e) { threw = e.GetBaseException().Message; }
            if (threw != null) { Fail($"wiki play: {id}", $"threw {threw}"); Drop(it); continue; }
            yield return new WaitForSecondsRealtime(1f);
            Transform me = P.transform;
            yield return WikiPicture(Path.Combine(folder, id + ".png"), me.position + me.forward * 2f + Vector3.up, me.eulerAngles.y, 4f);
            taken++;
            Drop(it);
            yield return new WaitForSecondsRealtime(0.5f);
        }
        Check("wiki play: a picture of every gadget in use", () =>
            Directory.GetFiles(folder, "*.png").Length != Gadgets.Length ? $"{taken} taken and {Directory.GetFiles(folder, "*.png").Length} saved, for {Gadgets.Length} gadgets" : null);
        yield return LeaveMoon(sor.currentLevel.PlanetName);
        sor.allowLocalPlayerDeath = true;
    }

    // A picture from the player's camera, put `distance` away from `centre` and facing it along
    // `heading` (degrees round the up axis); the camera goes back where it was afterwards.
    private static IEnumerator WikiPicture(string path, Vector3 centre, float heading, float distance)
    {
        Transform cam = P.gameplayCamera.transform;
        Vector3 wasAt = cam.localPosition;
        Quaternion wasTurned = cam.localRotation;
        Quaternion facing = Quaternion.Euler(0f, heading, 0f);
        cam.position = centre - facing * Vector3.forward * distance;
        cam.rotation = facing;
        yield return null;
        ScreenCapture.CaptureScreenshot(path);
        // The file is written at the end of a frame.
        yield return new WaitForSecondsRealtime(0.5f);
        cam.localPosition = wasAt;
        cam.localRotation = wasTurned;
    }

    // Flies from orbit to the Company and waits for the landing, at most 120 s, then a few
    // seconds more for the stations.
    private static IEnumerator BackToCompany()
    {
        StartOfRound sor = StartOfRound.Instance;
        // A moon left just now may still be unloading.
        for (float t = 0; t < 60f && UnityEngine.SceneManagement.SceneManager.sceneCount > 1; t += 0.5f) yield return new WaitForSecondsRealtime(0.5f);
        DebugCommands.GoToCompany();
        for (float t = 0; t < 120f && !(sor.shipHasLanded && Research.AtCompany); t++) yield return new WaitForSecondsRealtime(1f);
        if (!sor.shipHasLanded || !Research.AtCompany)
        {
            Fail("land at the Company", $"level={sor.currentLevel?.sceneName} landed={sor.shipHasLanded}");
            yield break;
        }
        yield return new WaitForSecondsRealtime(8f);        // stations spawn a few frames after the level loads
        Pass("land at the Company", "");
    }

    // No firing is waiting to move the end dates, so the one the test sets off is the only one.
    private static void NeverFired() => Store.S.FiredFrom = -1;

    // Leaves two items lying at the Company, takes off and comes back: they're saved in orbit and
    // put out again.
    private static IEnumerator StorageTrip()
    {
        UsableItems.SpawnByName(ItemA, wikiSpot + Vector3.left);
        UsableItems.SpawnByName(ItemB, wikiSpot + Vector3.right);
        yield return new WaitForSecondsRealtime(3f);
        yield return LeaveMoon("the Company (storage trip)");
        yield return new WaitForSecondsRealtime(5f);
        Check("storage trip: both are saved in orbit", () =>
        {
            List<string> kept = StoredOnDisk().Select(s => s.Name).ToList();
            return kept.Contains(ItemA) && kept.Contains(ItemB) ? null : StoredNames(StoredOnDisk());
        });
        yield return BackToCompany();
        yield return new WaitForSecondsRealtime(4f);
        Check("storage trip: both are back outside", () =>
            Where(ItemA) != "0 in the ship, 1 outside" || Where(ItemB) != "0 in the ship, 1 outside"
                ? "A: " + Where(ItemA) + "; B: " + Where(ItemB) : null);
    }

    // What the store asks now for Hushed Steps (the one made global) and Plating (always
    // individual).
    private static string Price(string label, int global, int individual) => First(
        Want(label + ": Hushed Steps", Research.Price(Catalog.Get("hushed"), Store.S.Progress("hushed")), global),
        Want(label + ": Plating", Research.Price(Catalog.Get("plating"), Store.S.Progress("plating")), individual));

    // An item's chance on the moons before their scrap spawns: its rarity on every moon's list,
    // added up.
    private static int TotalRarity(string itemName) => StartOfRound.Instance.levels
        .Where(l => l?.spawnableScrap != null).SelectMany(l => l.spawnableScrap)
        .Where(s => s?.spawnableItem != null && s.spawnableItem.itemName == itemName)
        .Sum(s => s.rarity);

    // Individual scope: a passive gear the crewmate has and you don't does nothing for you, isn't
    // on your effects list, and a kit of your own would still help.
    private static string CheckScope(string label)
    {
        List<string> lines = EffectsHud.Lines(P);
        foreach (GearDef g in Kits.Passive.Where(g => !Rules.IsGlobal(g.Id)))
        {
            if (!Store.S.EffectsOf("self-test crewmate").Any(e => e.GearId == g.Id) || Store.S.EffectsOf(MyKey).Any(e => e.GearId == g.Id)) continue;
            if (Effects.LevelOf(P, g.Id) != 0) return g.Id + ": " + label + ", a crewmate's works for you";
            if (lines.Any(l => l.StartsWith(g.Name))) return g.Id + ": " + label + ", a crewmate's is on your effects list";
            if (!Research.WouldImprove(MyKey, g)) return g.Id + ": " + label + ", a kit of your own wouldn't help";
        }
        return null;
    }

    // Whether your effects list shows the gear that works for the whole crew.
    private static bool ShowsCrewGear()
    {
        List<string> lines = EffectsHud.Lines(P);
        List<GearDef> global = Kits.Passive.Where(g => Rules.IsGlobal(g.Id)).ToList();
        return global.Count > 0 && global.All(g => lines.Any(l => l.StartsWith(g.Name + " (crew)")));
    }

    // How a GlobalPriceMultiplier text is read: whether it's readable, its number, and whether
    // it's per player.
    private static string Parses(string text, bool ok, float number, bool perPlayer)
    {
        bool read = Rules.ReadMultiplier(text, out float got, out bool each);
        return read == ok && Mathf.Abs(got - number) < 0.001f && each == perPlayer ? null
            : $"\"{text}\" reads as {(read ? "" : "unreadable, ")}{got}{(each ? " per player" : "")}, expected {(ok ? "" : "unreadable, ")}{number}{(perPlayer ? " per player" : "")}";
    }

    // How far the lowest point of an item's shown model is above the floor under it (below it when
    // negative); null with nothing shown or no floor within 4 m.
    private static float? Gap(GrabbableObject item)
    {
        if (item == null) return null;
        List<MeshRenderer> rends = item.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).ToList();
        if (rends.Count == 0) return null;
        Bounds b = rends[0].bounds;
        foreach (MeshRenderer r in rends) b.Encapsulate(r.bounds);
        return Physics.Raycast(b.center + Vector3.up * 0.3f, Vector3.down, out RaycastHit ground, 4f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            ? b.min.y - ground.point.y : null;
    }

    private static string GroundGap(GrabbableObject item)
    {
        float? gap = Gap(item);
        return gap == null ? "no ground found" : gap < 0 ? $"{-gap:0.000} m into the ground" : $"{gap:0.000} m above the ground";
    }

    // Whether the bench offers what `area` hands out for the gear: for "packup", the disarmed
    // traps.
    private static bool BenchOffers(string area, string gear) =>
        area == "packup" && TrapItems.Names.Any(n => Runner.Options(n).Any(o => o.gear.Id == gear));

    private static void Despawn(GrabbableObject item)
    {
        if (item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn(true);
    }
}
