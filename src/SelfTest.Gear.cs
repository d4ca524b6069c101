using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD;

internal static partial class SelfTest
{
    // === The item every gear becomes. ============================================
    //
    // Spawns every gear item, one after another, the way it lands in the ship.
    // Any that fails to spawn, has no gear id, or turns up invisible is reported.

    private static IEnumerator SpawnEveryGear()
    {
        var gear = Catalog.Gear.Where(g => UsableItems.IsItemGear(g.Id)).ToList();
        var bad = new List<string>();
        var spawned = new List<NetworkObject>();

        foreach (var g in gear)
        {
            List<NetworkObject> objects = null;
            string error = null;
            try { objects = DebugCommands.SpawnInShip(g.Name, 1, true); }
            catch (Exception e) { error = e.GetBaseException().Message; }

            // A failed spawn is not added to spawned, so nothing tries to check or despawn it.
            if (error != null) { bad.Add($"{g.Id}: {error}"); continue; }
            if (objects == null || objects.Count == 0) { bad.Add($"{g.Id}: nothing spawned"); continue; }

            var item = objects[0].GetComponent<GearItem>();
            // An item with the wrong gear id is still kept, so it gets the visibility check and is
            // cleaned up.
            if (item == null || item.GearId != g.Id) bad.Add($"{g.Id}: spawned without its gear id");
            spawned.AddRange(objects);
        }

        yield return new WaitForSecondsRealtime(3f);    // the game is still letting them settle in

        foreach (var o in spawned)
        {
            // Unity's null check is also true for objects destroyed during the wait.
            if (o == null) { bad.Add("a spawned item vanished"); continue; }

            var renderers = o.GetComponentsInChildren<Renderer>();
            if (!renderers.Any(r => r.enabled)) bad.Add($"{o.name}: invisible");
        }

        if (bad.Count == 0) Pass("spawn every gear item", $"{gear.Count} items");
        else Fail("spawn every gear item", string.Join("; ", bad));

        // Items are despawned only after every check has run. Ones already gone are skipped.
        foreach (var o in spawned)
            if (o != null && o.IsSpawned) o.Despawn();
    }

    // === Researching gear. ========================================================
    // Picks a plain piece of gear and walks every step.

    private static GearDef FirstPlainGear() =>
        Catalog.Gear.FirstOrDefault(g => g.Id != "robot" && g.Vanilla == null && g.Requires == null && g.Items.Length > 0);

    private static ulong Me => NetworkManager.Singleton.LocalClientId;
    private static string MyKey => Effects.PlayerKey(StartOfRound.Instance.localPlayerController);

    private static void FinishResearch(int robot)
    {
        var b = Store.S.Robots[robot];
        if (b.Current != null) b.Current.FinishQuota = -1;      // past every quota, so Tick() completes it

        // One broken item must not stop the rest of the test from running.
        try { Research.Tick(); }
        catch (Exception e) { Fail("Research.Tick", $"{e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}"); }
    }

    private static IEnumerator ResearchFlow()
    {
        // Unlocking, then one part of it you can upgrade after that.
        var g = FirstPlainGear();
        if (g == null) { Fail("research", "no plain gear to research"); yield break; }

        var S = Store.S;
        Research.Handle(new Request { Type = "start", Robot = 0, GearId = g.Id, Track = "unlock", Item = g.Items[0], Value = 10 }, Me);
        Check($"start unlock research ({g.Id})", () => S.Robots[0].Current?.GearId == g.Id && S.Robots[0].Current.Track == "unlock" ? null : "robot 0 isn't researching it");

        yield return new WaitForSecondsRealtime(1f);    // let the hold start
        FinishResearch(0);
        Check($"finish unlock ({g.Id})", () => S.Progress(g.Id).Unlocked && S.Robots[0].Current == null
            ? null : $"unlocked={S.Progress(g.Id).Unlocked} busy={S.Robots[0].Busy}");

        // This is the first upgrade track the gear has, tried in this order.
        var track = new[] { "effect", "duration", "cooldown", "yield" }.FirstOrDefault(t => Catalog.Has(g, t));
        if (track != null)
        {
            // Either a higher level or more copies counts as finishing the upgrade.
            var before = Level(S.Progress(g.Id), track);
            var copiesBefore = Copies(S.Progress(g.Id), track);
            Research.Handle(new Request { Type = "start", Robot = 0, GearId = g.Id, Track = track, Item = g.Items[0], Value = 10 }, Me);
            yield return new WaitForSecondsRealtime(0.5f);
            FinishResearch(0);

            var p = S.Progress(g.Id);
            Check($"finish {track} research ({g.Id})", () => Level(p, track) > before || Copies(p, track) > copiesBefore
                ? null : $"{track} level {Level(p, track)} copies {Copies(p, track)}, unchanged");
        }

        // If the gear has no upgrade track, this starts unlock again on gear that is already
        // unlocked. The check then reports whether anything started at all.
        Research.Handle(new Request { Type = "start", Robot = 0, GearId = g.Id, Track = track ?? "unlock", Item = g.Items[0], Value = 10 }, Me);
        // This is read before the cancel, so a start that never happened is not reported as a
        // working cancel.
        var started = S.Robots[0].Current != null;
        Research.Handle(new Request { Type = "cancel", Robot = 0 }, Me);
        Check("cancel research", () => !started ? "couldn't start one to cancel" : S.Robots[0].Current == null ? null : "still researching after cancel");
    }

    private static int Level(GearProgress p, string t) => t switch { "effect" => p.EffectLevel, "duration" => p.DurationLevel, "cooldown" => p.CooldownLevel, _ => p.YieldLevel };
    private static int Copies(GearProgress p, string t) => t switch { "effect" => p.EffectCopies, "duration" => p.DurationCopies, "cooldown" => p.CooldownCopies, _ => p.YieldCopies };

    // === Buying it. ===============================================================
    // The store sells it alone, for credits. Nothing happens until it reaches the
    // ship; then it becomes a kit the game lets you carry in. Using the kit puts
    // the effect on for this player, and it runs out.

    private static IEnumerator BuyFlow(GearDef g, Terminal term)
    {
        var S = Store.S;
        // Any earlier effect from this gear is removed, so the checks below only see what this
        // purchase does.
        S.EffectsOf(MyKey).RemoveAll(e => e.GearId == g.Id);
        var entry = Shop.Entries().FirstOrDefault(e => e.Id == g.Id);
        var kitName = Kits.NameFor(g);

        // The store's own search works with the mod's gear.
        Check("store: lists unlocked gear, and finds it by name", () => entry == null ? "not listed"
            : !Shop.Find(g.Name[..5]).Any(e => e.Id == g.Id) ? "not found by the start of its name"
            : !entry.Items.SequenceEqual(new[] { kitName }) ? "would deliver: " + string.Join(", ", entry.Items)
            : null);

        // A kit must not be sold by the game's own store.
        Check("store: not in the game's own store", () =>
        {
            var leak = term.buyableItemsList
                .Where(i => i != null && Kits.Passive.Any(k => Kits.NameFor(k) == i.itemName || k.Name == i.itemName))
                .Select(i => i.itemName).ToList();
            return leak.Count > 0 ? string.Join(", ", leak) : null;
        });

        if (entry == null) yield break;

        // A stale order - prices change between quotas - must be refused, and must
        // charge nothing.
        Delivery.Orders.Clear();
        // Slot carries the price the buyer saw. One more than the current price makes the order
        // stale.
        Research.Handle(new Request { Type = "buy", GearId = g.Id, Value = 1, Slot = entry.Price + 1 }, Me);
        // This check relies on BuyAndMake having set the credits to 5000 just before. Refusing an
        // order means the balance is unchanged and no order is queued.
        Check("store: refuses an order whose price changed", () =>
            term.groupCredits != 5000 || Delivery.Orders.Count != 0 ? $"credits {term.groupCredits}, {Delivery.Orders.Count} ordered" : null);

        Research.Handle(new Request { Type = "buy", GearId = g.Id, Value = 1, Slot = entry.Price }, Me);
        yield return new WaitForSecondsRealtime(1f);
        Check($"buy {g.Id}: charged and ordered, not given yet", () =>
            term.groupCredits != 5000 - entry.Price
                ? $"credits {term.groupCredits}, expected {5000 - entry.Price}"
                : Delivery.Orders.Count + Delivery.Aboard.Count != 1
                ? $"{Delivery.Orders.Count} waiting, {Delivery.Aboard.Count} aboard"
                : S.EffectsOf(MyKey).Any(e => e.GearId == g.Id)
                ? "the effect was given straight away"
                : null);

        // The game doesn't save its credits while landed, so the orders must not
        // be saved either.
        S.Orders.Clear();
        Delivery.OnGameSaved();
        Check("store: orders aren't saved while landed (credits aren't either)", () =>
            S.Orders.Count != 0 ? $"{S.Orders.Count} saved" : null);

        // The dropship brings it.
        KitItem kit = null;
        // 120 one-second waits gives two minutes, the limit named in the failure message.
        for (float t = 0; t < 120 && kit == null; t++)
        {
            yield return new WaitForSecondsRealtime(1f);
            kit = UnityEngine.Object.FindObjectsOfType<KitItem>().FirstOrDefault(k => k.GearId == g.Id);
        }

        Check("dropship: lands and delivers the kit", () =>
            kit == null ? $"no kit after 2 minutes ({Delivery.Orders.Count} waiting, {Delivery.Aboard.Count} aboard)"
            : Delivery.Orders.Count + Delivery.Aboard.Count + S.OnTheWay != 0 ? "still counted as on the way"
            : null);
        if (kit == null) yield break;

        Check("kit: visible, and not research scrap", () =>
            !kit.GetComponentsInChildren<Renderer>().Any(r => r.enabled) ? "invisible"
            : Runner.Researchable(kit) ? "counts as research scrap"
            : null);

        // Using it.
        var use = new Request { Type = "usekit", Name = kit.NetworkObjectId.ToString(), Player = MyKey, Slot = 0 };
        Research.Handle(use, Me);
        Check("kit: turns the effect on", () => Effects.LevelOf(P, g.Id) > 0 ? null : "no effect");

        Check("effects list: shows it and the time left", () =>
        {
            var line = EffectsHud.Lines(P).FirstOrDefault(l => l.StartsWith(g.Name));
            return line == null ? "not listed" : !line.Contains("left") && !line.Contains("permanent") ? line : null;
        });

        // The effect is taken off before the same kit is used again. If it comes back, the kit
        // worked a second time.
        S.EffectsOf(MyKey).RemoveAll(e => e.GearId == g.Id);
        Research.Handle(use, Me);
        Check("kit: works only once", () => S.EffectsOf(MyKey).Any(e => e.GearId == g.Id) ? "worked twice" : null);

        EffectsHud.Start("stim", 10);
        Check("effects list: counts down seconds", () => EffectsHud.Lines(P).Any(l => l == Catalog.Get("stim").Name + ": 10 s")
            ? null : string.Join(" | ", EffectsHud.Lines(P)));

        Check("effects list: moons, quotas and permanent", () =>
        {
            // The next deadline is pinned one quota ahead, so the quota counts below are worked
            // out from a known point.
            S.NextDeadline = Research.FinishQuotaFor(1);
            return First(
                Same("one moon", EffectsHud.Left(new ActiveEffect { MoonsLeft = 1 }), "1 moon left"),
                Same("one quota", EffectsHud.Left(new ActiveEffect { UntilQuota = Research.FinishQuotaFor(1) }), "1 quota left"),
                Same("three quotas", EffectsHud.Left(new ActiveEffect { UntilQuota = Research.FinishQuotaFor(3) }), "3 quotas left"),
                Same("permanent", EffectsHud.Left(new ActiveEffect { Permanent = true }), "permanent"));
        });

        if (kit != null && kit.NetworkObject.IsSpawned) kit.NetworkObject.Despawn();
    }

    // === Buying, making and collecting. ===========================================

    private static IEnumerator BuyAndMake()
    {
        var g = FirstPlainGear();
        var S = Store.S;
        if (g == null || !S.Progress(g.Id).Unlocked) { Fail("buy", "nothing unlocked to buy"); yield break; }

        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        term.groupCredits = 5000;
        // The new balance is sent to clients too, so every terminal shows 5000.
        term.SyncGroupCreditsClientRpc(5000, term.numberOfItemsInDropship);
        yield return BuyFlow(g, term);

        Research.Handle(new Request { Type = "make", Robot = 0, GearId = g.Id }, Me);
        Check("make starts", () => S.Robots[0].Making?.GearId == g.Id ? null : "robot isn't making it");
        // The same trick as FinishResearch: a quota of -1 is already past, so Tick() completes it.
        if (S.Robots[0].Making != null) S.Robots[0].Making.FinishQuota = -1;
        Research.Tick();

        // ready is taken before "take", so the check compares the counts before and after.
        S.Robots[0].Ready.TryGetValue(g.Id, out var ready);
        Check("make finishes", () => ready < 1 ? "nothing ready on the bench" : null);

        Research.Handle(new Request { Type = "take", Robot = 0, GearId = g.Id, Player = MyKey }, Me);
        S.Robots[0].Ready.TryGetValue(g.Id, out var after);
        Check("take made gear", () => after != ready - 1 ? $"ready went {ready} -> {after}" : null);

        Research.Handle(new Request { Type = "stopmake", Robot = 0 }, Me);
        Check("stop making", () => S.Robots[0].Making == null ? null : "still making");
    }

    // === The look. ================================================================
    // Hands you every item the mod makes, spawned the way it lands in the ship,
    // in front of you, showing its own model and nothing from a vanilla one.

    private static IEnumerator LooksFlow()
    {
        var dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "CompanyRnD-looks");
        try
        {
            // Screenshots from an earlier run are removed, so the final count only sees this run's
            // files.
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            System.IO.Directory.CreateDirectory(dir);
        }
        catch (Exception e) { Fail("looks: screenshot folder", e.GetBaseException().Message); yield break; }

        // What it should fall back to, and the model it must not come out of.
        var want = new List<(string name, string expect)>
        {
            ("Shovel", null), ("Stun grenade", null), ("Pro-flashlight", null),
        };
        want.AddRange(new[] { "scare", "flare", "arc", "shrink", "freeze", "decoy", "sporebomb", "slimetrap", "cloak", "stasis" }
            .Select(id => (Catalog.Get(id).Name, Catalog.Get(id).Model)));
        want.AddRange(new (string, string)[]
        {
            ("Breaching Hammer", "BreachingHammer"),
            ("Frag Grenade", "FragGrenade"),
            ("Portable Mine", "PortableMine"),
            (Kits.NameFor(Catalog.Get("plating")), "GearKit"),
            (Specimens.TissueItems[0], "SampleVial"),
        });

        var p = P;
        foreach (var (name, expect) in want)
        {
            // The item already in hand is dropped first, so the new one can be picked up.
            if (p.currentlyHeldObjectServer != null) { p.DiscardHeldObject(); yield return new WaitForSecondsRealtime(1f); }

            // Straight in front of the player, so the shot shows the whole thing.
            var ahead = p.transform.position + p.transform.forward * 1.2f;
            var it = UsableItems.SpawnByName(name, ahead);
            if (it == null) { Fail($"look: {name}", "couldn't make one"); continue; }

            yield return new WaitForSecondsRealtime(1.5f);          // let it land and settle
            yield return Runner.GrabReturned(p, it.NetworkObjectId);
            // The loop checks up to 20 times, every 0.25 s, for at most 5 s.
            for (var t = 0f; t < 5f && p.currentlyHeldObjectServer != it; t += 0.25f)
                yield return new WaitForSecondsRealtime(0.25f);

            if (p.currentlyHeldObjectServer != it)
            {
                Fail($"look: {name}", "couldn't pick it up");
                // An item that couldn't be picked up is removed, so it doesn't show in later
                // shots.
                if (it != null && it.NetworkObject.IsSpawned) it.NetworkObject.Despawn();
                continue;
            }
            yield return new WaitForSecondsRealtime(1.5f);          // let it settle in the hand

            // Where the model's own axes point in the hand, not just how big it is.
            var cam = p.gameplayCamera.transform;
            // The inverse of the item's rotation turns the camera's directions into the item's own
            // axes. The note then shows which local axis faces forward and which faces up.
            var inHand = Quaternion.Inverse(it.transform.rotation);
            Note($"look: {name}: ahead {inHand * cam.forward:F2}, up {inHand * cam.up:F2}, " +
                 $"size {UsableItems.MeshBounds(it.gameObject)?.size:F2}, scale {it.transform.lossyScale:F2}");

            if (expect != null)
                Check($"look: {name} shows only its own model", () =>
                {
                    var shown = it.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled)
                        .Select(r => r.GetComponent<MeshFilter>()?.sharedMesh?.name ?? "(no mesh)").Distinct().ToList();
                    // Exactly one distinct enabled mesh must be shown, and it must be the expected
                    // one.
                    return shown.Count != 1 || shown[0] != expect ? $"shows {string.Join(", ", shown)}" : null;
                });

            // The sample vial doesn't appear until its tissue has grown.
            if (expect == "SampleVial") yield return new WaitForSecondsRealtime(7f);

            // Spaces are dropped from the file name, so "Stun grenade" is saved as
            // Stungrenade.png.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, name.Replace(" ", "") + ".png"));
            yield return new WaitForSecondsRealtime(0.75f);

            // A copy the bench hands out must not count as research scrap again.
            if (Weapons.IsCopy(name))
            {
                Check($"look: {name} isn't research scrap", () =>
                    Runner.Researchable(it) ? "the bench would take it" : null);
            }

            p.DiscardHeldObject();
            yield return new WaitForSecondsRealtime(2f);            // let it settle

            // And whether it still rests on the floor, the right way up.
            var rend = it != null
                ? it.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).ToList()
                : new List<MeshRenderer>();
            // If the item is gone or shows no enabled meshes, the floor check and note are
            // skipped.
            if (rend.Count > 0)
            {
                // Starting from the first renderer's bounds keeps the box from being stretched to
                // include the world origin.
                var bounds = rend[0].bounds;
                foreach (var r in rend) bounds.Encapsulate(r.bounds);
                var branch = it.transform.Find("Look");

                // The ray starts 0.3 m above the middle of the bounds and reaches 4 m down. It
                // ignores triggers, so it only stops on real floor colliders.
                var hit = Physics.Raycast(bounds.center + Vector3.up * 0.3f, Vector3.down, out var ground, 4f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                float? gap = hit ? bounds.min.y - ground.point.y : null;

                if (expect != null)
                    Check($"ground: {name} rests on the floor, the right way up", () =>
                    {
                        if (gap == null) return "no floor found";
                        // The model may sit up to 5 cm into the floor or 6 cm above it. A negative
                        // gap means it sank below the floor.
                        if (gap is < -0.05f or > 0.06f) return $"{gap:0.00} m off the floor";
                        // A dot product under 0.95 is a tilt of roughly 18 degrees or more. An
                        // item with a RestUp entry but no "Look" child also counts as wrong side
                        // up.
                        return UsableItems.RestUp.TryGetValue(expect, out var up)
                            && (branch == null || Vector3.Dot(branch.TransformDirection(up), Vector3.up) < 0.95f)
                                ? "wrong side up" : null;
                    });

                Note($"ground: {name}: gap {gap?.ToString("F2") ?? "?"}, model's up is {branch?.up.ToString("F2") ?? "?"}, size {bounds.size:F2}");
            }

            if (it != null && it.NetworkObject.IsSpawned) it.NetworkObject.Despawn();
        }

        // Effects that run for a while, so there's an effects list to look at.
        EffectsHud.Start("stim", 30);
        EffectsHud.Start("jammer", 12);
        yield return new WaitForSecondsRealtime(1f);
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "EffectsList.png"));
        yield return new WaitForSecondsRealtime(1f);

        // want holds 3 + 10 + 5 = 18 items, so want.Count / 2 is 9. The check needs at least 10
        // screenshots, counting EffectsList.png, before it passes.
        Check("looks: screenshots saved", () =>
            System.IO.Directory.GetFiles(dir, "*.png").Length <= want.Count / 2
                ? $"only {System.IO.Directory.GetFiles(dir, "*.png").Length}" : null);
    }
}
