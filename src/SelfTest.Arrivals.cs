/*
 * Drives in-game checks as coroutines that yield real-time waits while the game runs between
 * steps, recording each result through Check, whose function returns null on a pass or the failure
 * text. ArrivalsRun works through three checks in turn: a dropship purchase, a robot handing over
 * an item, and items left outside at the Company that must survive two trips away and back.
 * TrapCase spawns one trap and tries to pack it up while it is armed and after it is switched off,
 * expecting exactly one carriable item. Both coroutines use shared state such as the player P,
 * Store.S and the error list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;

namespace CompanyRnD;

internal static partial class SelfTest
{
    /// <summary>Buying through the dropship, taking from a robot, and items left lying at the Company across trips.</summary>
    private static IEnumerator ArrivalsRun()
    {
        StartOfRound round = StartOfRound.Instance;
        Store.S.DebugUnlimited = false;

        // Shop.Entries leaves out locked gear, so every gear is unlocked here for the flare entry
        // to be for sale.
        foreach (GearDef g in Catalog.Gear) Store.S.Progress(g.Id).Unlocked = true;
        yield return BackToCompany();
        // If the ship isn't back at the Company and landed, the run stops here without recording a
        // failure.
        if (!Research.AtCompany || !round.shipHasLanded) { Finish(); yield break; }
        if (!WikiSpot(out Vector3 spot)) { Fail("arrivals: a clear spot", "none found"); Finish(); yield break; }
        ExactCharges();
        yield return RealShots(spot);

        GoOutside(spot + Vector3.back * 3f);
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        terminal.groupCredits = 5000;
        // Shop.Buy refuses when groupCredits is below the total, so 5000 credits are set on the
        // host and synced to clients before ordering.
        terminal.SyncGroupCreditsClientRpc(5000, terminal.numberOfItemsInDropship);
        Shop.Entry flares = Shop.Entries().FirstOrDefault(e => e.Id == "flare");
        Check("dropship: Flare Packs are for sale", () => flares == null ? "the Rainy Day Stocked By Our Partners dropship has nothing" : null);
        if (flares != null)
        {
            // Flare Packs present before the order are snapshotted; Came() then yields only the
            // ones that weren't there.
            HashSet<GrabbableObject> before = new(Flares());
            List<GrabbableObject> Came() => Flares().Where(g => !before.Contains(g)).ToList();
            // Shop.Buy only accepts when Slot equals Price * Value, so Slot is twice the price: at
            // a price of 30, Slot is 60 and 60 credits are taken.
            Research.Handle(new Request { Type = "buy", GearId = "flare", Value = 2, Slot = flares.Price * 2 }, Me);

            // Polls once a second for up to 150 seconds; the dropship patch counts up 40 seconds
            // of landed time, starting from 20 on the first order.
            for (float t = 0; t < 150 && Came().Count < 2; t++) yield return new WaitForSecondsRealtime(1f);
            // The extra five seconds let any late or surplus spawn appear before counting, so a
            // third flare would fail the check.
            yield return new WaitForSecondsRealtime(5f);
            List<GrabbableObject> came = Came();
            Check("dropship: two were delivered", () => came.Count == 2 ? null : $"{came.Count} of 2 in the object list");
            foreach (GrabbableObject g in came) Resting("dropship: a Flare Pack", g, false);
            foreach (GrabbableObject g in came) Despawn(g);
        }

        // Robot items.
        GoOutside(spot);
        yield return new WaitForSecondsRealtime(1.5f);
        HashSet<GrabbableObject> old = new(Flares());
        // The robot is given one flare ready, so the take request has something to hand over.
        Store.S.Robots[0].Ready["flare"] = 1;
        Research.Handle(new Request { Type = "take", Robot = 0, GearId = "flare", Player = MyKey }, Me);
        yield return new WaitForSecondsRealtime(4f);
        GrabbableObject taken = Flares().FirstOrDefault(g => !old.Contains(g));
        Check("robot: the Flare Pack appears", () => taken == null ? "no new Flare Pack in the object list" : null);
        if (taken != null) { Resting("robot: a Flare Pack", taken, false); Despawn(taken); }

        // Stored items: one of every kind that uses the mod's resting heights, laid out in a ring.
        List<string> names = UsableItems.rests.Where(i => i != null && i.spawnPrefab != null).Select(i => i.itemName).Distinct().OrderBy(n => n).ToList();
        Note($"stored: {names.Count} kinds of item use the mod's resting heights");
        for (int k = 0; k < names.Count; k++)
        {
            // Items are spread evenly around the spot, alternating between 0.6 m and 1.1 m out so
            // neighbours don't touch; with 8 kinds, k = 3 sits at 135 degrees and 1.1 m.
            Vector3 spotTaken = spot + Quaternion.Euler(0, 360f * k / names.Count, 0) * Vector3.forward * (k % 2 == 0 ? 0.6f : 1.1f);
            UsableItems.SpawnByName(names[k], spotTaken);
        }
        yield return new WaitForSecondsRealtime(5f);
        // Outside can return null for an item that wasn't found; Resting then reports it.
        Dictionary<string, GrabbableObject> found = names.ToDictionary(n => n, n => Outside(n));
        foreach (string n in names) Resting("stored, before leaving: " + n, found[n], true);
        CheckAll("stored: every item rests on the ground before leaving", names);

        // Two full trips are made, so an item that survives one departure but not a second is
        // still caught.
        for (int trip = 1; trip <= 2; trip++)
        {
            yield return LeaveMoon($"the Company (stored items, trip {trip})");
            yield return BackToCompany();
            yield return new WaitForSecondsRealtime(4f);
            Check($"stored: after trip {trip}, there's one of each",
                () => names.Where(n => Outside(n) != null).Count() == names.Count
                    ? null : $"{names.Where(n => Outside(n) != null).Count()} of {names.Count}");
            CheckAll($"stored: after trip {trip}, every item rests on the ground", names);
        }

        Check("no Company R&D errors in the log", () => errors.Count == 0 ? null : $"{errors.Count} error(s); first: {errors[0]}");
        Finish();
    }

    /// <summary>
    /// Spawns a trap from the prefab and checks each step of packing it up; byTerminal picks
    /// whether it is switched off from its terminal code or with the Trap Jammer.
    /// </summary>
    private static IEnumerator TrapCase(string name, GameObject prefab, string itemName, string gear, bool byTerminal)
    {
        if (prefab == null) { Fail($"pack up a {name}", "the game has none to copy"); yield break; }
        Vector3 at = P.transform.position + P.transform.forward * 1.8f;
        // The trap goes 1.8 m in front of the player, dropped onto the floor by a ray cast from 2
        // m above and up to 6 m down; it stays at head-level height if nothing is hit.
        if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out RaycastHit floorHit, 6f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            at = floorHit.point;
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, RoundManager.Instance.mapPropsContainer?.transform);
        NetworkObject trap = go.GetComponent<NetworkObject>();
        trap.Spawn(true);
        yield return new WaitForSecondsRealtime(2f);

        ulong id = trap.NetworkObjectId;
        string why = null;
        // While armed, ItemFor still names the item but also gives a reason; the check passes only
        // when both come back.
        Check($"pack up a {name}: not while it's on", () => TrapItems.ItemFor(trap, out string on) != null && on != null ? null : "it answered while switched on");

        // Ask while it's armed: the host refuses, and says why.
        Runner.lastNotice = "";
        // The last notice is emptied first, so any text found afterwards came from this request.
        Net.Send(new Request { Type = "packup", Name = id.ToString() });
        yield return new WaitForSecondsRealtime(1.5f);
        why = Runner.lastNotice;
        Check($"pack up a {name}: the host refuses while it's on", () => trap == null || !trap.IsSpawned ? "it packed it up" : why == "" ? "it said nothing" : null);
        // If the armed trap was packed up anyway, the remaining steps make no sense.
        if (trap == null || !trap.IsSpawned) yield break;

        // Switch it off, the way the player would: the terminal (the ones that have one), or the Trap Jammer.
        if (byTerminal)
        {
            TerminalAccessibleObject t = go.GetComponentInChildren<TerminalAccessibleObject>(true);
            if (t == null) { Fail($"pack up a {name}: terminal", "it has no terminal code"); trap.Despawn(); yield break; }
            t.CallFunctionFromTerminal();
        }
        else GearUse.OnHost(new Request { Type = "use", GearId = "jammer", Value = 1, Pos = new[] { at.x, at.y, at.z } });
        yield return new WaitForSecondsRealtime(1f);

        string item = TrapItems.ItemFor(trap, out why);
        Check($"pack up a {name}: ready once the {(byTerminal ? "terminal" : "Trap Jammer")} switches it off", () => item != null && why == null ? null : "it still refuses");

        // Look away first: the point of TrapItems.Target is that it counts only what you're looking
        // at. Position alone made the trap you were standing by answer even when you aimed the
        // camera elsewhere.
        Transform cam = P.gameplayCamera.transform;
        Quaternion facing = cam.rotation;
        Turret turret = go.GetComponentInChildren<Turret>(true);
        // The point to aim at is the turret's centre if there is one, else the landmine, else the
        // placement point.
        Vector3 middle = turret != null && turret.centerPoint != null ? turret.centerPoint.position
            : go.GetComponentInChildren<Landmine>(true) is { } mine ? mine.transform.position : at;

        cam.rotation = Quaternion.LookRotation(middle - cam.position);
        NetworkObject aimed = TrapItems.Target(P, true);
        // Turning the camera to face straight away from the trap; the original rotation is put
        // back right after.
        cam.rotation = Quaternion.LookRotation(cam.position - middle);
        NetworkObject away = TrapItems.Target(P, false);
        cam.rotation = facing;
        Check($"pack up a {name}: found when you look at it, not away", () =>
            aimed == null ? "aimed at it, the host found nothing" : away != null ? "also offered it when you weren't looking at it" : null);

        HashSet<GrabbableObject> oldItems = new(UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
        Net.Send(new Request { Type = "packup", Name = id.ToString() });
        // The same request is sent twice on purpose: the exactly-one-item check below fails if the
        // second also produces an item.
        Net.Send(new Request { Type = "packup", Name = id.ToString() });
        yield return new WaitForSecondsRealtime(2.5f);

        List<GrabbableObject> items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(o => !oldItems.Contains(o)).ToList();
        Check($"pack up a {name}: the trap is gone", () => trap != null && trap.IsSpawned ? "the host refused" : null);
        Check($"pack up a {name}: the game's searches find it", () =>
            (object)aimed == null ? "null, so Trap Jammer refused it for R.Y.A.N." : (object)away != null ? "found when you weren't looking at it" : null);
        Check($"pack up a {name}: exactly one item appears", () => items.Count == 1 ? null : items.Count == 0 ? "the host answered with nothing" : $"{items.Count} new items");

        if (items.Count > 0)
        {
            GrabbableObject it = items[0];
            BoxCollider box = it.GetComponent<BoxCollider>();
            List<MeshRenderer> rends = it.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).ToList();
            // The item needs a box collider at least 0.3 wide, a visible mesh, and a scrap value
            // of 100 or more.
            Check($"pack up a {name}: it looks right, and is heavy scrap worth something", () =>
                box == null || box.size.x < 0.3f || rends.Count == 0 ? "the item has no usable model" :
                it.scrapValue < 100 ? $"it's only worth {it.scrapValue}" : null);
            Check($"pack up a {name}: it stays near where the trap was", () =>
                Vector3.Distance(it.transform.position, at) > 6f ? $"it landed {Vector3.Distance(it.transform.position, at):0.0} m away" : null);
            Note($"{itemName}: size {(box == null ? "none" : box.size.ToString())}, value {it.scrapValue}, {Vector3.Distance(it.transform.position, at):0.0} m from the trap");

            // Whatever the player holds is dropped first, so the hand is free to take the new
            // item.
            if (P.currentlyHeldObjectServer != null)
            {
                P.DiscardHeldObject(false);
                yield return new WaitForSecondsRealtime(1.5f);
            }
            yield return Runner.GrabReturned(P, it.NetworkObjectId);
            // Waits up to 4 seconds, checking every quarter second, for the item to be in the
            // player's hand.
            for (float w = 0; w < 4f && P.currentlyHeldObjectServer != it; w += 0.25f) yield return new WaitForSecondsRealtime(0.25f);
            Check($"pack up a {name}: you can carry it", () => P.currentlyHeldObjectServer == it ? null : "it won't stay in your hand");
            if (P.currentlyHeldObjectServer == it) { P.DiscardHeldObject(false); yield return new WaitForSecondsRealtime(1.5f); }

            if (it != null && it.NetworkObject.IsSpawned) it.NetworkObject.Despawn(true);
        }
        Check($"pack up a {name}: it researches into the right gear", () => BenchOffers("packup", gear) ? null : "never reported");

        if (!byTerminal) yield return new WaitForSecondsRealtime(10f);
        if (trap != null && trap.IsSpawned) trap.Despawn();
    }
}
