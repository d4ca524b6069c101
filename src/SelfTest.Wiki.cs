/*
 * Collects data and pictures for a wiki during the self test. WikiNumbers first unlocks all
 * catalogue gear, then builds one anonymous object of gear, per-level, item and moon figures.
 * WikiLevel supplies the per-level values and WikiBenchTakes supplies the bench flag. WikiSpot
 * searches the ship floor for a flat, open point. The coroutines WikiTurret and WikiPictures place
 * objects at the shared wikiSpot field, so that field must hold a usable point before they run.
 * They photograph each object through WikiPicture into WikiFolder and write text logs there. The
 * last helpers read the test save file and find or count spawned items by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace CompanyRnD;

internal static partial class SelfTest
{
    // The wiki's numbers, read from the gear, the items and the moons.
    private static object WikiNumbers()
    {
        // Clears the gear state and marks every catalogue gear unlocked before any number is read;
        // this changes live state and nothing here restores it.
        Store.S.Gear.Clear();
        foreach (GearDef g in Catalog.Gear) Store.S.Progress(g.Id).Unlocked = true;
        // Null entries are dropped here, so the x.First() calls in the groupings below never see a
        // null item.
        List<Item> items = StartOfRound.Instance.allItemsList.itemsList.Where(i => i != null).ToList();
        // Every gear except "robot" is listed. Price is filled only for non-vanilla gear, using a
        // fresh GearProgress. Levels holds twelve entries, keyed 0 to 11, each built by WikiLevel.
        var gear = Catalog.Gear.Where(g => g.Id != "robot").Select(g => new
        {
            id = g.Id, name = g.Name, vanilla = g.Vanilla, requires = g.Requires,
            spawns = g.SpawnItem, extra = g.SpawnExtraCount,
            price = g.Vanilla is null ? Research.Price(g, new GearProgress()) : (int?)null,
            wait = g.Cooldown, battery = g.Battery, max_effect = g.MaxEffect,
            uses = GearUse.UsesFor(g.Id), tracks = Catalog.AllTracks(g).Where(t => Catalog.Has(g, t)).ToArray(),
            levels = Enumerable.Range(0, 12).ToDictionary(l => l, l => WikiLevel(g, l)),
        }).ToList();
        // Items are grouped by name because several Item assets can share one. The first asset of
        // each group stands for all of them, and the names of the gear it feeds are de-duplicated.
        var accepts = items.GroupBy(i => i.itemName).ToDictionary(x => x.Key, x => new
        {
            scrap = x.First().isScrap, bench = WikiBenchTakes(x.First()),
            names = Catalog.GearFedBy(x.Key).Select(g => g.Id).Distinct().ToArray(),
            options = Runner.Options(x.Key).Select(o => o.gear.Id + ":" + o.track).ToArray(),
        });
        // Copies is the number of item assets sharing this name; every other field comes from the
        // first one.
        var details = items.GroupBy(i => i.itemName).ToDictionary(x => x.Key, x => new
        {
            copies = x.Count(), minValue = x.First().minValue, maxValue = x.First().maxValue, weight = x.First().weight,
            two_handed = x.First().twoHanded, conductive = x.First().isConductiveMetal, scrap = x.First().isScrap,
            credits = x.First().creditsWorth, battery = x.First().requiresBattery,
            battery_seconds = x.First().batteryUsage,
        });
        // A missing scrap or building list counts as empty, and null entries inside either list
        // are skipped.
        var moons = StartOfRound.Instance.levels.Where(l => l != null).Select(l => new
        {
            name = l.PlanetName, scene = l.sceneName, min = l.minScrap, max = l.maxScrap, spawns = l.spawnEnemiesAndScrap,
            scrap = (l.spawnableScrap ?? new List<SpawnableItemWithRarity>()).Where(s => s != null && s.spawnableItem != null)
                .Select(s => new { item = s.spawnableItem.itemName, rarity = s.rarity }).ToArray(),
            buildings = (l.dungeonFlowTypes ?? new IntWithRarity[0]).Where(d => d != null).Select(d => new { type = d.id, rarity = d.rarity }).ToArray(),
        }).ToList();
        // The property names of this anonymous object are the keys of the returned data.
        return new
        {
            version = "0.5.4", game = Application.version, net_version = GameNetworkManager.Instance.gameVersionNum, amount_multiplier = RoundManager.Instance.scrapAmountMultiplier,
            gear, accepts, details, moons,
        };
    }

    /// <summary>
    /// True only when the item's spawn prefab carries a GrabbableObject with item properties and
    /// Runner.Researchable accepts it. A missing prefab gives false.
    /// </summary>
    private static bool WikiBenchTakes(Item i)
    {
        GrabbableObject o = i.spawnPrefab != null ? i.spawnPrefab.GetComponent<GrabbableObject>() : null;
        return o != null && o.itemProperties != null && Runner.Researchable(o);
    }

    /// <summary>
    /// Builds one level's values for each track the gear has, plus the price when the gear isn't
    /// vanilla.
    /// </summary>
    private static Dictionary<string, object> WikiLevel(GearDef g, int l)
    {
        Dictionary<string, object> result = new();
        foreach (string t in Catalog.AllTracks(g))
        {
            // Effect has no entry at level 0. From level 1 it uses DescribeLevel on the rule's
            // effect value if the gear has one, and the fixed Effect text otherwise.
            if (t == "effect") { if (l >= 1) result["effect"] = g.DescribeLevel != null ? g.DescribeLevel(Rules.Effect(g.Id, l)) : g.Effect; }
            else if (t == "duration") result["duration"] = g.Id == "v_shotgun" ? VanillaUpgrades.Shells(l).ToString()
                : g.Vanilla != null ? VanillaUpgrades.Lasts(g, l).ToString("0.######") : Research.DurationName(g, l);
            else if (t == "yield") result["yield"] = Research.AtATime(g, new GearProgress { YieldLevel = l });
            else if (t == "cooldown") result["cooldown"] = g.Battery > 0 ? Weapons.Shots(g, l) : (object)(g.Vanilla != null ? VanillaUpgrades.TimeShare(g, l) : Research.CooldownFor(g, l));
            // The effect track's costs are shifted down by one level. For effect, l=1 records no
            // cost and l=2 records CopiesNeeded(id, "effect", 1). Every other track records a cost
            // from l=1 and records none at l=0.
            int skip = t == "effect" ? 1 : 0;
            if (l > skip) result["cost_" + t] = Research.CopiesNeeded(g.Id, t, l - skip);
        }
        // The price follows the duration level: it is read with DurationLevel set to l.
        if (g.Vanilla is null) result["price"] = Research.Price(g, new GearProgress { DurationLevel = l });
        return result;
    }

    /// <summary>Somewhere in the ship for the wiki's pictures - the middle of a floor that clears whatever's
    /// near.</summary>
    private static bool WikiSpot(out Vector3 spot)
    {
        // Stays zero when no probe passes, and the method then returns false.
        spot = Vector3.zero;
        StartOfRound round = StartOfRound.Instance;
        int mask = round.collidersAndRoomMaskAndDefault;
        // The search centres on the first station's root when one exists, otherwise on the ship's
        // elevator transform.
        Vector3 from = Stations.All.Count > 0 && Stations.All[0].Root != null ? Stations.All[0].Root.transform.position : round.elevatorTransform.position;
        float best = float.MaxValue;
        // Rings from 4 m to 24 m in 1 m steps, each probed every 15 degrees: 21 rings times 24
        // angles gives 504 probes.
        for (float dist = 4f; dist <= 24f; dist += 1f)
        for (float a = 0; a < 360f; a += 15f)
        {
            // Each probe starts 3 m up and casts 6 m down, so it can reach about 3 m below the
            // centre's height.
            Vector3 probe = from + Quaternion.Euler(0, a, 0) * Vector3.forward * dist + Vector3.up * 3f;
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore)) continue;
            // Only near-flat floor is kept: a normal with y of at least 0.995 is tilted no more
            // than about 5.7 degrees.
            if (hit.normal.y < 0.995f) continue;
            if (Mathf.Abs(hit.point.y - from.y) > 1.5f) continue;
            // Any point within 3.5 m of a station is rejected.
            if (Stations.All.Any(st => st.Root != null && Vector3.Distance(st.Root.transform.position, hit.point) < 3.5f)) continue;
            // Points closer than 3 m to the inner room bounds are rejected.
            if (round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.SqrDistance(hit.point) < 3f * 3f) continue;
            // The sphere, of radius 2.5 m centred 2.7 m up, must be empty, so the space from 0.2 m
            // to 5.2 m above the point has to be clear.
            if (Physics.CheckSphere(hit.point + Vector3.up * 2.7f, 2.5f, mask, QueryTriggerInteraction.Ignore)) continue;
            bool solid = true;
            // Eight points 1.2 m around the hit are each cast from 1 m up. Each must land within
            // 0.05 m of the hit's height, and the loop stops at the first one that fails.
            for (float t = 0; solid && t < 360; t += 45) solid = Physics.Raycast(hit.point + Quaternion.Euler(0, t, 0) * Vector3.forward * 1.2f + Vector3.up, Vector3.down, out RaycastHit below, 2f, mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(below.point.y - hit.point.y) < 0.05f;
            if (!solid) continue;
            float d = Vector3.Distance(hit.point, from);
            // Keeps the passing point nearest the centre.
            if (d < best) { best = d; spot = hit.point; }
        }
        return best < float.MaxValue;
    }

    /// <summary>The turret got white cubes where its materials went, so the wiki
    /// photographs each stage of that process and the log says what every renderer is.</summary>
    private static IEnumerator WikiTurret()
    {
        // Stops with a failure when there is no turret prefab to inspect.
        GameObject prefab = TrapItems.Prefab<Turret>();
        if (prefab == null) { Fail("wiki: turret materials", "no turret found"); yield break; }
        List<string> log = new();
        // The true argument includes inactive children, so hidden renderers are logged as well.
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) log.Add("ORIGINAL " + WikiDescribe(r));
        GameObject landmine = TrapItems.Prefab<Landmine>();
        if (landmine != null) foreach (Renderer r in landmine.GetComponentsInChildren<Renderer>(true)) log.Add("LANDMINE (looks right) " + WikiDescribe(r));
        // Each stage is a fairer copy of the last: as it leaves the prefab, how it looks in the hand, then with its shader found again.
        Func<Material, Material>[] steps = { m => m, m => new Material(m), m =>
        {
            // Works on a copy. If Shader.Find returns null, the copied shader is kept.
            Material copy = new(m);
            Shader shader = Shader.Find(copy.shader.name);
            if (shader != null) copy.shader = shader;
            return copy;
        } };
        // Four stages: 0 to 2 apply the matching entry of steps to a visual copy, and 3 uses the
        // Look child of the disarmed turret item instead.
        for (int i = 0; i < 4; i++)
        {
            GameObject made = null;
            string error = null;
            try
            {
                if (i < 3)
                {
                    made = Stations.VisualCopy(prefab);
                    UsableItems.RemoveSeeThrough(made);
                    // Null material slots stay null; only real materials go through the stage's
                    // step.
                    foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>())
                        r.sharedMaterials = r.sharedMaterials.Select(m => m == null ? null : steps[i](m)).ToArray();
                }
                else
                {
                    // First throws when no such item exists; the catch below turns that into a
                    // failure for this stage.
                    Item item = StartOfRound.Instance.allItemsList.itemsList.First(x => x != null && x.itemName == "Disarmed turret");
                    made = UnityEngine.Object.Instantiate(item.spawnPrefab.transform.Find("Look").gameObject);
                    made.SetActive(true);
                }
                made.transform.position = wikiSpot;
                foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>()) log.Add($"STEP {i} " + WikiDescribe(r));
            }
            catch (Exception e) { error = e.GetBaseException().Message; }
            // A failed stage destroys whatever was made and moves on, so the later stages still
            // run.
            if (error != null || made == null) { Fail($"wiki: turret step {i}", error ?? "nothing made"); if (made != null) UnityEngine.Object.Destroy(made); continue; }
            // Bounds are measured only after one frame has passed.
            yield return null;
            MeshRenderer[] rends = made.GetComponentsInChildren<MeshRenderer>();
            if (rends.Length == 0) { Fail($"wiki: turret step {i}", "no parts"); UnityEngine.Object.Destroy(made); continue; }
            Bounds b = rends[0].bounds;
            foreach (MeshRenderer r in rends) b.Encapsulate(r.bounds);
            // Lifts the copy so its lowest point is 0.02 m above the spot. For example, min.y 0.3
            // m below the spot raises it by 0.32 m.
            made.transform.position += Vector3.up * (wikiSpot.y - b.min.y + 0.02f);
            // The bounds were measured before the move, so they are shifted by the same amount to
            // keep the camera target right.
            b.center += Vector3.up * (wikiSpot.y - b.min.y + 0.02f);
            // The distance is 2.6 times the bounds' half-diagonal, clamped to 0.45–4 m. A
            // half-diagonal of 0.5 gives 1.3 m.
            yield return WikiPicture(Path.Combine(WikiFolder, $"turret-step-{i}.png"), b.center, 35f, Mathf.Clamp(b.extents.magnitude * 2.6f, 0.45f, 4f));
            UnityEngine.Object.Destroy(made);
            yield return null;
        }
        // The log is written after all four stages, including any that failed.
        File.WriteAllLines(Path.Combine(WikiFolder, "turret.txt"), log);
        // Passes only when the log has more than three lines.
        Check("wiki: the turret's materials are saved", () => log.Count <= 3 ? "not enough in the log" : null);
    }

    /// <summary>One renderer in words: what it's made of, what changed it, whether anyone can see it.</summary>
    private static string WikiDescribe(Renderer r)
    {
        // Skinned renderers keep their mesh on themselves, others on a MeshFilter. With neither,
        // mesh is null and its fields print empty.
        Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
        // Passes lists the indices of the material's enabled shader passes.
        return $"{r.GetType().Name} {r.name} layer={LayerMask.LayerToName(r.gameObject.layer)} on={r.enabled} active={r.gameObject.activeSelf} lights={r.renderingLayerMask} shadows={r.shadowCastingMode} mesh={mesh?.name}"
            + $" submeshes={mesh?.subMeshCount} points={mesh?.vertexCount} scale={r.transform.lossyScale:F2}"
            + $" materials=[{string.Join("; ", r.sharedMaterials.Select(m => $"{m?.shader?.name} queue={m?.renderQueue} keywords={string.Join(",", m?.shaderKeywords ?? Array.Empty<string>())} passes=[{string.Join(",", Enumerable.Range(0, m?.passCount ?? 0).Where(p => m.GetShaderPassEnabled(m.GetPassName(p))))}]"))}]";
    }

    /// <summary>The wiki's pictures of every item and its box: one for the gear's own wiki page, one for the
    /// catalogue, and the measurements saying how big each one is.</summary>
    private static IEnumerator WikiPictures()
    {
        var items = new List<(string page, string item)>();
        // The page is the vanilla name or the gear's name. The item is the vanilla name, then the
        // spawn item, then the gear's name for item gear, else the kit name.
        foreach (GearDef g in Catalog.Gear.Where(g => g.Id != "robot"))
            items.Add((g.Vanilla ?? g.Name, g.Vanilla ?? g.SpawnItem ?? (UsableItems.IsItemGear(g.Id) ? g.Name : Kits.NameFor(g))));
        items.AddRange(Specimens.Kinds.Select(k => (k.Item, k.Item)));
        items.AddRange(new[] { "Broken teleporter core", "Cracked jetpack thruster", "Broken robot", "Disarmed turret", "Disarmed landmine" }.Select(n => (n, n)));
        List<string> pictureLines = new();
        bool kitDone = false;
        int itemCount = 0, taken = 0;
        foreach ((string page, string item) in items)
        {
            // Only the first item ending in " kit" is photographed; later kits get a line pointing
            // back to it.
            bool kit = item.EndsWith(" kit");
            if (kit && kitDone) { pictureLines.Add($"{page}|{item}|same as the first kit"); continue; }
            kitDone |= kit;
            // Counts only the items actually attempted, which the final check compares against.
            itemCount++;
            NetworkObject made = null;
            string error = null;
            try { made = UsableItems.SpawnByName(item, wikiSpot)?.NetworkObject; } catch (Exception e) { error = e.GetBaseException().Message; }
            if (made == null) { Fail($"wiki picture: {page}", error ?? $"couldn't make {item}"); continue; }
            // Waits two real-time seconds before the second null check, because the spawned object
            // may be destroyed during the wait.
            yield return new WaitForSecondsRealtime(2.0f);
            if (made == null) { Fail($"wiki picture: {page}", "it disappeared"); continue; }
            // Keeps enabled, active mesh or skinned renderers that are not on layer 22.
            List<Renderer> rends = made.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy && (r is MeshRenderer or SkinnedMeshRenderer) && r.gameObject.layer != 22).ToList();
            if (rends.Count == 0) { Fail($"wiki picture: {page}", "it's invisible"); made.Despawn(true); continue; }
            Bounds b = rends[0].bounds;
            foreach (Renderer r in rends) b.Encapsulate(r.bounds);
            // Same framing as the turret, but capped at 3 m instead of 4.
            float far = Mathf.Clamp(b.extents.magnitude * 2.6f, 0.45f, 3.0f);
            foreach ((string tag, float heading) in new[] { ("a", 35f), ("b", 215f) })
            {
                // Each character that isn't a letter or digit becomes '-', so "Flare Pack" gives
                // "Flare-Pack-a.png" and "Flare-Pack-b.png".
                string file = new string(page.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()) + $"-{tag}" + ".png";
                yield return WikiPicture(Path.Combine(WikiFolder, file), b.center, heading, far);
                taken++;
            }
            // One line per item: page, item, then the bounds' width, height and depth to two
            // decimals.
            pictureLines.Add($"{page}|{item}|{b.size.x:0.00},{b.size.y:0.00},{b.size.z:0.00}");
            // Flare Pack also gets notes on its height above the ground and a description of each
            // renderer.
            if (item == "Flare Pack")
            {
                Note($"wiki: Flare Pack's lowest point is {b.min.y - wikiSpot.y:0.000} m from the ground, its middle is {b.center:F2}, and the picture spot is {wikiSpot:F2}");
                foreach (Renderer r in rends) Note("wiki: Flare Pack " + WikiDescribe(r));
            }
            // Despawns only if the object still exists and is spawned.
            if (made != null && made.IsSpawned) made.Despawn(true);
            yield return new WaitForSecondsRealtime(0.3f);
        }
        File.WriteAllLines(Path.Combine(WikiFolder, "pictures.txt"), pictureLines);
        // Passes when two pictures were taken per attempted item and the PNG files not named
        // turret-step equal that count.
        Check("wiki: pictures of every item", () => taken != itemCount * 2 || Directory.GetFiles(WikiFolder, "*.png").Count(f => !Path.GetFileName(f).StartsWith("turret-step-")) != taken
            ? $"{taken} taken and {Directory.GetFiles(WikiFolder, "*.png").Length} saved, for {itemCount} items" : null);
    }

    /// <summary>What the save file says should be in the ship.</summary>
    private static List<StoredItem> StoredOnDisk()
    {
        // A fixed file name under the game's persistent data folder.
        string file = Path.Combine(Application.persistentDataPath, "CompanyRnD", "RnDSelfTest.json");
        // With no file, the result is an empty list.
        return File.Exists(file) ? JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(file)).StoredItems : new List<StoredItem>();
    }

    /// <summary>
    /// Names are sorted and bracketed, for example "[Bolt, Cup]".
    /// </summary>
    private static string StoredNames(IEnumerable<StoredItem> l) => "[" + string.Join(", ", l.Select(x => x.Name).OrderBy(x => x)) + "]";

    /// <summary>
    /// The first spawned object with this item name that isn't in the ship room, or null if there
    /// is none.
    /// </summary>
    private static GrabbableObject Outside(string item) => UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
        .FirstOrDefault(g => g.itemProperties != null && g.itemProperties.itemName == item && !g.isInShipRoom && g.NetworkObject != null && g.NetworkObject.IsSpawned);

    /// <summary>
    /// Counts spawned objects with this item name, wherever they are.
    /// </summary>
    private static int CountOf(string item) => UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(g => g.itemProperties != null
        && g.itemProperties.itemName == item && g.NetworkObject != null && g.NetworkObject.IsSpawned);
}
