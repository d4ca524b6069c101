using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD;

/// <summary>
/// Host-only chat commands for testing: "crd scrap" spawns the salvage set in the ship, "crd company"
/// flies to the Company moon and lands there.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SubmitChat_performed))]
internal static class DebugCommands
{
    /// <summary>Test scrap: one of everything you can salvage.</summary>
    private static string[] TestScrap => Catalog.Gear
        .Where(g => g.Id != "robot")
        .Select(g => g.Items.FirstOrDefault())
        .Where(i => i != null)
        .Distinct()
        .ToArray();

    /// <summary>Spread the test scrap out so nothing spawns inside another item.</summary>
    private static int spawnSlot;

    /// <summary>
    /// Runs before the game submits chat, so a matching message can be handled and emptied before
    /// it is sent.
    /// </summary>
    private static void Prefix(HUDManager __instance)
    {
        if (!Plugin.Settings.DebugCommands.Value || __instance?.chatTextField == null) return;
        var text = __instance.chatTextField.text?.Trim() ?? "";
        // The prefix match ignores case and accepts a leading slash.
        if (!text.ToLowerInvariant().StartsWith("crd") && !text.ToLowerInvariant().StartsWith("/crd")) return;

        // Don't let the message through to other players' chat.
        __instance.chatTextField.text = "";
        // Drops the slash, splits on spaces and discards the empty pieces that repeated spaces
        // leave, then skips the "crd" word. For example, "/crd  credits 1000" gives ["credits",
        // "1000"].
        Run(text.TrimStart('/').Split(' ').Where(a => a != "").Skip(1).ToArray());
    }

    private static void Say(string msg) => HUDManager.Instance?.DisplayTip("CRD debug", msg);

    /// <summary>Runs one debug command; "crd where" finds every station and works for anyone.</summary>
    private static void Run(string[] a)
    {
        // A bare "crd" becomes "help". No case matches it, so it lands in the usage text under
        // default.
        var cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "help";

        // Anyone can go and find a station they're trying to reach.
        if (cmd == "where")
        {
            var player = StartOfRound.Instance?.localPlayerController;
            for (var i = 0; i < Stations.All.Count; i++)
            {
                // Without a local player the distance shows as -1.0.
                var dist = player != null ? Vector3.Distance(player.transform.position, Stations.All[i].Root.transform.position) : -1f;
                var pos = Stations.Describe(i);
                Plugin.Log.LogInfo($"crd where: station {i} {dist:0.0} m away, {pos}");
                Say($"Station {i}: {dist:0.0} m away. Details are in the log.");
            }
            if (Stations.All.Count == 0) Say("No stations spawned (are you landed at the Company?).");
            return;
        }

        // Changing the shared save is the host's job.
        if (cmd != "help" && !Net.IsHost) { Say("Only the host can run debug commands."); return; }

        switch (cmd)
        {
            // Everything a salvage run gives: unlock all gear, put scrap in the ship, fly to the company.
            case "test":
                TestKit();
                GoToCompany();
                break;

            // Spawn test scrap inside the ship (throws room) without going anywhere.
            case "scrap":
                SpawnTestScrap();
                break;

            // Spawn one broken robot so there's something salvaged to put right. "crd brokenbot" or "crd brokenbot 3".
            case "brokenbot":
                // A missing or non-numeric count gives 1, and anything else is held to 1..20. For
                // example, "crd brokenbot 50" spawns 20.
                var count = a.Length > 1 && int.TryParse(a[1], out var n) ? Mathf.Clamp(n, 1, 20) : 1;
                SpawnInShip(BrokenRobotItem.ItemName, count);
                break;

            // Fly to the Company moon and land there.
            case "company":
                GoToCompany();
                break;

            // Finish whatever research is going, straight away.
            case "finish":
                var finished = 0;
                foreach (var r in Store.S.Robots)
                    if (r.Current != null) { r.Current.FinishQuota = -1; finished++; }
                Say(finished == 0 ? "No research in progress." : $"Finishing {finished} project(s) now.");
                Research.Tick();
                break;

            // Set the shared company credits. "crd credits 1000".
            case "credits":
                var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal != null && a.Length > 1 && int.TryParse(a[1], out var c))
                {
                    terminal.groupCredits = c;
                    // The credits are set on this side, then pushed to every client. The dropship
                    // count is passed through unchanged.
                    terminal.SyncGroupCreditsClientRpc(c, terminal.numberOfItemsInDropship);
                    Say($"Credits set to {c}.");
                }
                else Say("Usage: crd credits 1000");
                break;

            // Put a station where you're standing. "crd here" moves station 0, "crd here 2" the one you're heading for.
            case "here":
                // The station number defaults to 0 and must index an existing robot.
                var who = a.Length > 1 && int.TryParse(a[1], out var w) ? w : 0;
                var me = StartOfRound.Instance?.localPlayerController;
                if (me == null || who < 0 || who >= Store.S.Robots.Count) { Say("Usage: crd here [station number]"); break; }
                var p = me.transform.position;
                var yaw = me.transform.eulerAngles.y;
                // Pos is x, y, z, then yaw. Only the heading is kept from the player's rotation.
                Net.Send(new Request { Type = "move", Robot = who, Pos = new[] { p.x, p.y, p.z, yaw } });
                Plugin.Log.LogInfo($"crd here: station {who} -> {p}, yaw {yaw:0}");
                Say($"Station {who} moved to where you're standing.");
                break;

            // Spray a station a colour. "crd paint rainbow" makes station 0 colour-shifting, "crd paint purple 2" the one you're heading for.
            case "paint":
                if (a.Length < 2) { Say("Colours: " + string.Join(", ", Stations.PaletteNames)); break; }
                var station = a.Length > 2 && int.TryParse(a[2], out var s) ? s : 0;
                // Colour names are matched and stored in lower case. The reply echoes the name as
                // typed.
                if (station < 0 || station >= Store.S.Robots.Count || !Stations.PaletteNames.Contains(a[1].ToLowerInvariant()))
                    { Say("Usage: crd paint rainbow [station]"); break; }
                Store.S.Robots[station].Palette = a[1].ToLowerInvariant();
                // Saved first, then broadcast, so clients get what was persisted. The other
                // store-changing commands keep the same order.
                Store.Save();
                Net.BroadcastState();
                Say($"Station {station} is now {a[1]}.");
                break;

            // One station in every colour, for picking them apart.
            case "lineup":
                var added = 0;
                // ToList takes a copy of the palettes before robots are added in the loop.
                foreach (var palette in Stations.PalettesNewestFirst.ToList())
                {
                    Store.S.Robots.Add(new Robot { Name = Names.Random(), Palette = palette });
                    added++;
                }
                Store.Save();
                Net.BroadcastState();
                Say($"Added {added} robots, one in each colour ({Store.S.Robots.Count} now).");
                break;

            // Turn the gear item you're holding, so a model can be aimed. "crd turn 90 0 0" is x, y, z in degrees.
            case "turn":
                var held = StartOfRound.Instance.localPlayerController.currentlyHeldObjectServer;
                // Only items with a "Look" child can be turned. "Turn" under it is used when
                // present.
                var model = held != null ? held.transform.Find("Look") : null;
                if (model == null || a.Length < 4
                    || !float.TryParse(a[1], out var tx) || !float.TryParse(a[2], out var ty) || !float.TryParse(a[3], out var tz))
                    { Say("Hold a gear item, then: crd turn <x> <y> <z> (degrees), e.g. crd turn 90 0 0"); break; }
                // The pivot does the gripping, so that's what gets turned.
                (model.Find("Turn") ?? model).localRotation = Quaternion.Euler(tx, ty, tz);
                // The turret also remembers the turn, so the barrel points where you look.
                if (held is GearItem heldGear && heldGear.GearId == "smg") UsableItems.TurretTurn = new Vector3(tx, ty, tz);
                Say($"Turned to {tx} {ty} {tz}.");
                TestLog.Log("MODEL", $"turn item=\"{held.itemProperties.itemName}\" euler=({tx},{ty},{tz})");
                break;

            // Stop the spawned gear being unlimited again.
            case "limited":
                Store.S.DebugUnlimited = false;
                Store.Save();
                Net.BroadcastState();
                Say("Gear uses count down again.");
                break;

            // Spawn a creature in front of you, to test against. "crd enemy hygrodere".
            case "enemy":
                // The remaining words are joined, so names with spaces work. For example, "crd
                // enemy spore lizard" looks for "spore lizard".
                var want = string.Join(" ", a.Skip(1)).Trim().ToLowerInvariant();
                // Creatures from every moon's inside, outside and daytime lists, skipping null
                // entries and those with no prefab. Only the first of each name is kept.
                var creatures = StartOfRound.Instance.levels
                    .SelectMany(l => (l.Enemies ?? new()).Concat(l.OutsideEnemies ?? new()).Concat(l.DaytimeEnemies ?? new()))
                    .Select(s => s?.enemyType)
                    .Where(t => t != null && t.enemyPrefab != null)
                    .GroupBy(t => t.enemyName).Select(g => g.First())
                    .ToList();
                // An exact name wins over a partial one. An empty name lists them all.
                var pick = want == ""
                    ? null
                    : creatures.FirstOrDefault(t => t.enemyName.ToLowerInvariant() == want)
                      ?? creatures.FirstOrDefault(t => t.enemyName.ToLowerInvariant().Contains(want));
                if (pick == null) { Say("crd enemy <name>: " + string.Join(", ", creatures.Select(t => t.enemyName))); break; }
                var host = StartOfRound.Instance.localPlayerController;
                // Four metres in front of the host, turned round to face them.
                var at = host.transform.position + host.transform.forward * 4f;
                RoundManager.Instance.SpawnEnemyGameObject(at, host.transform.eulerAngles.y + 180f, -1, pick);
                Say($"Spawned a {pick.enemyName}.");
                break;

            // Unlock everything so the whole suite can be tried out. "crd unlock".
            case "unlock":
                // Unlike "crd test", this also unlocks gear that has a Vanilla entry.
                foreach (var g in Catalog.Gear.Where(x => x.Id != "robot"))
                    Store.S.Progress(g.Id).Unlocked = true;
                Store.Save();
                Net.BroadcastState();
                Say("Every piece of gear is unlocked.");
                break;

            // Spawn one of any gear item in front of you, for testing. "crd gear recall".
            case "gear":
                var gearId = a.Length > 1 ? a[1].ToLowerInvariant() : "";
                var gear = Catalog.Get(gearId);
                // Only gear that is a usable item or names a SpawnItem can be spawned.
                if (gear == null || (!UsableItems.IsItemGear(gearId) && gear.SpawnItem == null))
                {
                    Say("Gear items: " + string.Join(", ", Catalog.Gear.Where(x => UsableItems.IsItemGear(x.Id) || x.SpawnItem != null).Select(x => x.Id)));
                    break;
                }
                // These items appear at the player's feet, not in the ship.
                var near = StartOfRound.Instance.localPlayerController.transform.position;
                if (gear.SpawnItem != null)
                {
                    UsableItems.SpawnByName(gear.SpawnItem, near);
                    for (var k = 0; k < gear.SpawnExtraCount; k++) UsableItems.SpawnByName(gear.SpawnExtra, near);
                }
                else UsableItems.SpawnFor(gearId, near);
                Say($"Here's a {Catalog.Get(gearId)?.Name}.");
                break;

            // One more potentially-wrecked robot.
            case "robot":
                // Random.Range's upper bound is exclusive, so every palette can be picked. Max(1,
                // ...) keeps the range valid with no palettes, and "factory" is the fallback then.
                Store.S.Robots.Add(new Robot { Name = Names.Random(), Palette = Stations.PaletteNames.Skip(UnityEngine.Random.Range(0, Mathf.Max(1, Stations.PaletteNames.Count()))).FirstOrDefault() ?? "factory" });
                Store.Save();
                Net.BroadcastState();
                Say($"Added a robot ({Store.S.Robots.Count} now).");
                break;

            default:
                Say("crd test = test scrap into the ship + fly to the Company and land\n"
                  + "crd scrap | crd company | crd finish (finish all research now)\n"
                  + "crd brokenbot [n] (broken robot scrap in the ship)\n"
                  + "crd turn <x> <y> <z> (turn the held gear's model) | crd enemy <name> (spawn a creature to test on) | crd limited (uses count again)\n"
                  + "crd unlock (unlock all gear) | crd gear <id> (e.g. recall, lidar, arc, frag)\n"
                  + "crd credits <n> | crd robot (add a robot) | crd where (find the robots) | crd here (move station 0 to you) | crd paint <colour> | crd lineup (one robot per colour)");
                break;
        }
    }

    /// <summary>Everything a salvage run could give you: all gear unlocked, some credits, every gear item and weapon, and the vanilla gear to test.</summary>
    private static void TestKit()
    {
        // Gear with a Vanilla entry is left locked here.
        foreach (var g in Catalog.Gear.Where(x => x.Id != "robot" && x.Vanilla == null))
            Store.S.Progress(g.Id).Unlocked = true;
        Store.Save();
        Net.BroadcastState();

        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            // Tops credits up to 5000 but never lowers a bigger balance.
            terminal.groupCredits = Mathf.Max(terminal.groupCredits, 5000);
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        }

        SpawnTestGear();
        // Quiet, so the screen isn't flooded with a tip for every item.
        foreach (var (item, count) in TestVanilla)
            SpawnInShip(item, count, true);

        // The exoskeleton module on the local player, one copy of it.
        var me = StartOfRound.Instance.localPlayerController;
        if (me != null)
        {
            // Clearing earlier "exo" rows before adding keeps exactly one. Its level is at least
            // 1.
            var mods = Store.S.EffectsOf(Effects.PlayerKey(me));
            // Otherwise every run ends up with more copies.
            mods.RemoveAll(e => e.GearId == "exo");
            mods.Add(new ActiveEffect { GearId = "exo", Level = Mathf.Max(1, Store.S.Progress("exo").EffectLevel), Permanent = true });
            Store.Save();
            Net.BroadcastState();
        }

        Say("Test kit: all gear unlocked, 5000 credits, every gear item and weapon (unlimited uses), the vanilla gear to test, and the Hoarding Exoskeleton on. Flying to the Company.");
        TestLog.Log("DEBUG", "crd test kit spawned");
    }

    /// <summary>Test scrap: one of everything you can salvage, scrap or broken robots, so the whole salvage loop can be run.</summary>
    private static void SpawnTestScrap()
    {
        foreach (var item in TestScrap) SpawnInShip(item, 1);
    }

    /// <summary>The vanilla gear, each item and how many to spawn, for testing.</summary>
    private static readonly (string Item, int Count)[] TestVanilla =
    {
        ("Shovel", 3), ("Shotgun", 2), ("Ammo", 4), ("Stun grenade", 2),
        ("Lockpicker", 1), ("Zap gun", 1), ("Flashlight", 1), ("Pro-flashlight", 1),
        ("Jetpack", 1), ("Walkie-talkie", 1), ("Radar-booster", 1), ("Kitchen knife", 1),
        ("V-type engine", 1), ("Large axle", 1),
    };

    /// <summary>One of each gear item and weapon, with unlimited uses on so their effects can be tested.</summary>
    private static void SpawnTestGear()
    {
        Store.S.DebugUnlimited = true;
        Store.Save();
        Net.BroadcastState();

        // Each notice is keyed by the network id, which the object has because SpawnInShip has
        // already spawned it.
        foreach (var g in Catalog.Gear.Where(x => UsableItems.IsItemGear(x.Id)))
            foreach (var obj in SpawnInShip(g.Name, 1, true))
                Net.NoticeAllRaw(new Reply { Type = "uses", NetId = obj.NetworkObjectId, Slot = int.MaxValue });

        // The rest of the suite, one each, for trying out (smoke bombs, flares, the inventory module).
        foreach (var g in Catalog.Gear.Where(x => x.SpawnItem != null))
        {
            SpawnInShip(g.SpawnItem, 1, true);
            if (g.SpawnExtra != null) SpawnInShip(g.SpawnExtra, g.SpawnExtraCount, true);
        }

        Say("Spawned one of every gear item and weapon (usable gear with unlimited uses).");
    }

    /// <summary>Spawn an item inside the ship, the way salvage appears there. Returns what it spawned.</summary>
    internal static System.Collections.Generic.List<Unity.Netcode.NetworkObject> SpawnInShip(string itemName, int count, bool quiet = false)
    {
        var spawned = new System.Collections.Generic.List<Unity.Netcode.NetworkObject>();
        // The name must match exactly, including case. The first match is used.
        var item = StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(x => x != null && x.itemName == itemName);
        // An unknown name returns an empty list, so callers that loop over the result do nothing.
        if (item?.spawnPrefab == null) { Say($"No item called {itemName}."); TestLog.Log("SPAWN", $"missing item=\"{itemName}\""); return spawned; }
        var sor = StartOfRound.Instance;
        var netObjs = new System.Collections.Generic.List<Unity.Netcode.NetworkObjectReference>();
        var values = new System.Collections.Generic.List<int>();
        for (var i = 0; i < count; i++)
        {
            // A row of 8 places 0.6 m apart, from x = -2.0 to 2.2, 0.5 m up and 5 m back in the
            // ship's frame. spawnSlot keeps counting across calls, so slot 9 sits at -1.4, just
            // like slot 1.
            var at = sor.elevatorTransform.position + sor.elevatorTransform.rotation * new Vector3(-2f + (spawnSlot++ % 8) * 0.6f, 0.5f, -5f);
            // Parented to the ship so the items move with it.
            var go = UnityEngine.Object.Instantiate(item.spawnPrefab, at, Quaternion.identity, sor.elevatorTransform);
            var grab = go.GetComponent<GrabbableObject>();
            // These flags are set before Spawn, marking the item as already in the ship room and
            // kept between rounds.
            grab.fallTime = 0f;
            grab.isInShipRoom = true;
            grab.isInElevator = true;
            grab.scrapPersistedThroughRounds = true;
            var netObj = go.GetComponent<Unity.Netcode.NetworkObject>();
            netObj.Spawn();
            // The integer Random.Range excludes its upper bound, hence the +1. The result is 40%
            // of the roll, truncated. For example, min 40 and max 100 give 16..40.
            var value = (int)(UnityEngine.Random.Range(item.minValue, item.maxValue + 1) * 0.4f);
            grab.SetScrapValue(value);
            netObjs.Add(netObj);
            values.Add(value);
            spawned.Add(netObj);
        }
        // A single RPC for the whole batch. The two arrays stay in spawn order.
        RoundManager.Instance.SyncScrapValuesClientRpc(netObjs.ToArray(), values.ToArray());
        if (!quiet) Say($"Spawned {count} {itemName} in the ship.");
        // Where did it land, was it in the ship, what did it look like.
        foreach (var netObj in spawned)
            StartOfRound.Instance.StartCoroutine(LogWhereItLands(netObj, itemName));
        return spawned;
    }

    private static IEnumerator LogWhereItLands(Unity.Netcode.NetworkObject no, string itemName)
    {
        // Two seconds for the item to settle. Unity's null check also catches an object destroyed
        // in the meantime.
        yield return new WaitForSeconds(2f);
        if (no == null) { TestLog.Log("SPAWN", $"gone item=\"{itemName}\""); yield break; }
        var ship = StartOfRound.Instance;
        var local = ship.elevatorTransform.InverseTransformPoint(no.transform.position);
        var inside = ship.shipInnerRoomBounds != null && ship.shipInnerRoomBounds.bounds.Contains(no.transform.position);
        // Whether the model is showing at all.
        var grab = no.GetComponent<GrabbableObject>();
        var meshes = grab != null ? grab.GetComponentsInChildren<Renderer>().Count(r => r.enabled) : 0;
        TestLog.Log("SPAWN", $"item=\"{itemName}\" ship_local={TestLog.P(local)} in_ship={inside} renderers_on={meshes}");
    }

    /// <summary>Fly to the Company moon and land there, so spawned scrap sits outside the ship like real scrap.</summary>
    internal static void GoToCompany()
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        // Travel is only requested while the ship is in orbit.
        if (!sor.inShipPhase) { Say("The ship has to be in orbit first."); return; }

        // The Company moon is found by its scene name.
        var target = Array.FindIndex(sor.levels, l => l.sceneName == Research.CompanyScene);
        if (target < 0) { Say("Couldn't find the Company moon."); return; }

        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Already at the Company: there's no level change, but the landing still goes ahead.
        if (sor.currentLevelID != target)
            sor.ChangeLevelServerRpc(target, terminal != null ? terminal.groupCredits : 0);

        sor.StartCoroutine(LandWhenArrived());
    }

    private static IEnumerator LandWhenArrived()
    {
        var sor = StartOfRound.Instance;
        // The wait gives up after 30 seconds whether or not travel has finished.
        var giveUpAt = Time.time + 30f;
        // Let the terminal accept the travel request first, then wait for the flight to finish.
        yield return new WaitForSeconds(1f);
        while (sor.travellingToNewLevel && Time.time < giveUpAt) yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(1f);
        // Only starts the landing if the ship is still in orbit.
        if (sor.inShipPhase) { sor.StartGameServerRpc(); Say("Landing at the Company."); }
    }
}
