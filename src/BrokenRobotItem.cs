using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CompanyRnD;

// A scrap item: a broken robot that spawns on the moons like any other scrap.
internal static class BrokenRobotItem
{
    public const string ItemName = "Broken robot";

    public static Item Item;
    /// <summary>
    /// Register replaces this with the model's measured half height. The default stands only if the
    /// model is never measured.
    /// </summary>
    private static float halfHeight = 0.35f;

    /// <summary>
    /// Spawn weight given to LethalLib for every moon type.
    /// </summary>
    private const int Rarity = 8;

    public static void Register(AssetBundle bundle)
    {
        var prefab = bundle?.LoadAsset<GameObject>("CompanyRnD_BrokenRobotModel");
        // With no model, Item stays null, and then both BorrowFromVanilla and the per-moon spawn
        // do nothing.
        if (prefab == null) { Plugin.Log.LogWarning("No broken robot model in the bundle; the item is off."); return; }

        var net = NetworkPrefabs.CreateNetworkPrefab("CompanyRnD_BrokenRobot");
        var props = LayerMask.NameToLayer("Props");
        // Without a Props layer the body keeps the default layer, and the model's children below
        // follow whatever layer the body has.
        if (props >= 0) net.layer = props;
        net.tag = "PhysicsProp";

        var model = Object.Instantiate(prefab, net.transform);
        model.name = "Model";
        foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = net.layer;

        // Centre the model on the body using the renderers' combined bounds, and
        // keep half its height so it rests on the ground.
        var renderers = model.GetComponentsInChildren<MeshRenderer>(true);
        // Start from the first renderer's bounds rather than an empty Bounds, which would stretch
        // to include the world origin.
        var bounds = renderers[0].bounds;
        foreach (var r in renderers) bounds.Encapsulate(r.bounds);
        // Bounds are in world space. If the bounds centre sits 0.4 above the body, the model moves
        // 0.4 down, so its centre lands on the body's pivot.
        model.transform.localPosition -= bounds.center - net.transform.position;
        // A 0.7 m tall model gives 0.35. This becomes verticalOffset, so a spawned robot rests on
        // its underside.
        halfHeight = bounds.extents.y;

        var col = net.AddComponent<BoxCollider>();
        // A zero centre fits because the model was just centred on the body.
        col.center = Vector3.zero;
        col.size = bounds.size;

        // Scan node, so the robot shows up on the scanner with its value
        var node = new GameObject("ScanNode");
        node.transform.SetParent(net.transform, false);
        // Puts the scan trigger at the middle of the robot.
        node.transform.localPosition = col.center;
        var nodeLayer = LayerMask.NameToLayer("ScanNode");
        if (nodeLayer >= 0) node.layer = nodeLayer;
        var trigger = node.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = Vector3.one * 0.5f;
        var properties = node.AddComponent<ScanNodeProperties>();
        properties.headerText = ItemName;
        properties.subText = "Value: ";
        properties.nodeType = 2;      // scrap
        properties.maxRange = 13;
        properties.minRange = 1;
        properties.requiresLineOfSight = true;

        Item = ScriptableObject.CreateInstance<Item>();
        Item.name = "CompanyRnD_BrokenRobotItem";
        Item.itemName = ItemName;
        Item.spawnPrefab = net;
        Item.isScrap = true;
        Item.twoHanded = true;
        Item.twoHandedAnimation = true;
        Item.weight = 1.45f;
        Item.minValue = 120;
        Item.maxValue = 220;
        Item.canBeGrabbedBeforeGameStart = true;
        Item.isConductiveMetal = true;
        Item.verticalOffset = halfHeight;
        Item.restingRotation = Vector3.zero;
        // Placeholders: BorrowFromVanilla overwrites the offsets and grab animation when it finds
        // the Cash register or V-type engine.
        Item.positionOffset = new Vector3(0f, 0.1f, 0.25f);
        Item.rotationOffset = new Vector3(0f, 90f, 0f);
        Item.grabAnim = "HoldLung";
        Item.toolTips = new string[0];
        Item.meshVariants = new Mesh[0];
        Item.materialVariants = new Material[0];
        // Replaced by the axle's clinks when the Large axle is found.
        Item.clinkAudios = new AudioClip[0];
        Item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();

        var prop = net.AddComponent<PhysicsProp>();
        prop.grabbable = true;
        prop.grabbableToEnemies = true;
        prop.itemProperties = Item;
        // The first mesh renderer stands for the whole model.
        prop.mainObjectRenderer = renderers[0];

        // One palette per robot, picked by its network id.
        net.AddComponent<BrokenRobotLook>();

        // An AudioSource of its own for the item's sounds
        var audio = net.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.maxDistance = 25f;

        net.AddComponent<Findable>();
        NetworkPrefabs.RegisterNetworkPrefab(net);
        // Registered on every moon type. The guaranteed spawn below covers moons where the roll
        // gives none.
        Items.RegisterScrap(Item, Rarity, Levels.LevelTypes.All);
        Plugin.Log.LogInfo("Broken robot scrap registered");
    }

    // Borrows the Large axle's sounds, icon and grip, then holds the robot like
    // the Cash register (or the V-type engine when there is none).
    public static void BorrowFromVanilla()
    {
        if (Item == null) return;

        var axle = StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(i =>
            i != null && i.itemName == "Large axle");
        // Without the axle nothing is borrowed, not even the hold, so the placeholder values stay.
        if (axle == null) return;

        Item.grabSFX = axle.grabSFX;
        Item.dropSFX = axle.dropSFX;
        Item.pocketSFX = axle.pocketSFX;
        Item.throwSFX = axle.throwSFX;
        Item.itemIcon = axle.itemIcon;
        // Kept only when neither hold item is found, because the lines below overwrite it.
        Item.grabAnim = axle.grabAnim;
        Item.grabAnimationTime = axle.grabAnimationTime;
        Item.clinkAudios = axle.clinkAudios;

        // The Cash register wins. The V-type engine is used only when the register is missing.
        var holdLike = StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i =>
                i != null && i.itemName == "Cash register")
            ?? StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i =>
                i != null && i.itemName == "V-type engine");
        if (holdLike == null) return;

        Item.positionOffset = holdLike.positionOffset;
        Item.rotationOffset = holdLike.rotationOffset;
        Item.grabAnim = holdLike.grabAnim;
        Item.grabAnimationTime = holdLike.grabAnimationTime;
        Plugin.Log.LogInfo($"Broken robot held like the {holdLike.itemName}: offset {holdLike.positionOffset}, rotation {holdLike.rotationOffset}, anim {holdLike.grabAnim}");
    }

    // One of the shared palettes for a robot, chosen by its network id. Every
    // client gets the same number for the same robot, so it shows the same on
    // everyone's screen.
    public static string PaletteFor(ulong networkObjectId)
    {
        // "factory" is never picked while any other palette exists. It is returned only when no
        // other palette exists.
        var names = PaintShop.All.Select(p => p.name).Where(n => n != "factory").ToList();
        if (names.Count == 0) return "factory";
        // The remainder is always below Count, so the int cast can't overflow. For example, id 7
        // with 3 palettes gives index 1.
        return names[(int)(networkObjectId % (ulong)names.Count)];
    }
}

// Makes sure every moon has a broken robot: when none spawned as scrap, the
// host adds one at a spot of its own, seeded from the map seed.
[HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
internal static class BrokenRobotOnEveryMoon
{
    /// <summary>
    /// Runs after other prefixes, so it sees the scrap lists as they left them.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(RoundManager __instance, ref Unity.Netcode.NetworkObjectReference[] spawnedScrap,
        ref int[] scrapValues)
    {
        // Any failure is logged, and the round goes on without the extra robot.
        try
        {
            var item = BrokenRobotItem.Item;
            // Host only. The two arrays are appended in step below, so they must start out the
            // same length.
            if (!Net.IsHost || item == null || Research.AtCompany
                || spawnedScrap == null || scrapValues == null
                || spawnedScrap.Length != scrapValues.Length
                || !Rules.ItemOn(BrokenRobotItem.ItemName)
                    || !Rules.On("robot"))
        { return; }

            // Already spawning as scrap this round? Then the probability stands.
            if (spawnedScrap.Any(r => r.TryGet(out var ro)
                    && ro.GetComponent<GrabbableObject>()?.itemProperties == item))
            { return; }

            // deterministic from the moon's seed: every client spawns the same one
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 978);
            // Spot draws from rng before the value does. Reordering these changes which spot and
            // value a given map seed yields.
            if (!Spot(__instance, rng, out var pos))
            {
                Plugin.Log.LogWarning("No place on this moon for a broken robot");
                return;
            }

            // Next excludes the maximum, so the base is 120 to 219. For example, 150 at a 0.4
            // multiplier gives 60, truncated toward zero.
            var value = (int)(rng.Next(item.minValue, item.maxValue) * __instance.scrapValueMultiplier);
            // Raised by half the model's height, so the underside, not the centre, sits at the
            // chosen point.
            var go = Object.Instantiate(item.spawnPrefab,
                pos + Vector3.up * item.verticalOffset,
                Quaternion.Euler(item.restingRotation), __instance.spawnedScrapContainer);
            var grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;     // where we put it stays put
            grab.scrapValue = value;
            var no = go.GetComponent<Unity.Netcode.NetworkObject>();
            no.Spawn(destroyWithScene: false);

            // Both arrays grow by one together. Because they are ref parameters, the original
            // method receives the robot along with its value.
            spawnedScrap = spawnedScrap.Append<Unity.Netcode.NetworkObjectReference>(no).ToArray();
            scrapValues = scrapValues.Append(value).ToArray();

            Plugin.Log.LogInfo($"No broken robot on this moon: added one (${value})");
            TestLog.Log("ROBOT", $"guaranteed at={TestLog.P(pos)} value={value}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Couldn't add a broken robot to this moon: {e}");
        }
    }

    private static bool Spot(RoundManager rm, System.Random rng, out Vector3 at)
    {
        at = default;
        var spawns = Object.FindObjectsOfType<RandomScrapSpawn>()
            .Where(s => s != null).ToList();

        // A scrap spawn point, preferring a free one: it's where the game puts
        // scrap itself.
        var free = spawns.Where(s => !s.spawnUsed && !s.spawnedItemsCopyPosition).ToList();
        // Fallbacks: any unused point, then any point at all, so a full moon still gets a robot.
        if (free.Count == 0) free = spawns.Where(s => !s.spawnUsed).ToList();
        if (free.Count == 0) free = spawns;   // full moon: use one anyway
        if (free.Count > 0)
        {
            // A copied spawn takes the point's own spot, not a random one nearby.
            var point = free[rng.Next(free.Count)];
            if (point.spawnedItemsCopyPosition)
            {
                // Marked used, since the selection above prefers unused points.
                point.spawnUsed = true;
                // Uses the spawnWithParent position when it is set, else the point's own position.
                at = point.spawnWithParent != null
                    ? point.spawnWithParent.position : point.transform.position;
            }
            else
            {
                // Draws from the same seeded rng, so the spot inside the point's spawn range is
                // reproducible from the seed.
                at = rm.GetRandomNavMeshPositionInBoxPredictable(
                    point.transform.position, point.itemSpawnRange,
                    rm.navHit, rng, -8193, 1f);
            }
            return true;
        }

        // No spawn points at all: a random inside AI node, else an outside one,
        // and a nav mesh point near it.
        foreach (var nodes in new[]
        {
            rm.insideAINodes,
            GameObject.FindGameObjectsWithTag("OutsideAINode"),
        })
        {
            // A missing node array counts as empty, and destroyed nodes are dropped.
            var list = (nodes ?? Array.Empty<GameObject>()).Where(n => n != null).ToList();
            if (list.Count == 0) continue;
            var node = list[rng.Next(list.Count)];
            at = rm.GetRandomNavMeshPositionInBoxPredictable(
                node.transform.position, 5f, rm.navHit, rng, -8193, 1f);
            return true;
        }

        // With no spawn points and no AI nodes there is no robot, only a warning.
        return false;
    }
}

// Borrows from the vanilla items once the round's item list is there.
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class BorrowPatch
{
    /// <summary>
    /// Runs at StartOfRound.Start, once allItemsList is filled.
    /// </summary>
    private static void Postfix()
    {
        Stations.FixShaders();
        BrokenRobotItem.BorrowFromVanilla();
    }
}

// Carries the robot a little higher than the borrowed hold puts it. Postfix on
// LateUpdate, so it runs after the game has placed the held item.
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate))]
internal static class BrokenRobotHoldHigher
{
    public const float Lift = 0.18f;    // meters, world up

    private static void Postfix(GrabbableObject __instance)
    {
        // Applies only when the robot is carried in hand. A pocketed robot is left where the game
        // puts it.
        if (!__instance.isHeld || __instance.isPocketed) return;

        // Matched by name, so any item called "Broken robot" is lifted.
        if (__instance.itemProperties == null
            || __instance.itemProperties.itemName != BrokenRobotItem.ItemName)
        { return; }

        __instance.transform.position += Vector3.up * Lift;
    }
}

// The world model arrives paintless out of the bundle; once the prop is
// spawned, it gets the palette picked for its network id.
internal class BrokenRobotLook : MonoBehaviour
{
    /// <summary>
    /// Set once a material is applied. Until then, Update retries every frame, waiting for the
    /// spawn and a material.
    /// </summary>
    private bool done;

    private void Update()
    {
        if (done) return;
        var no = GetComponent<Unity.Netcode.NetworkObject>();
        if (no == null || !no.IsSpawned) return;
        var mat = PaintShop.Get(BrokenRobotItem.PaletteFor(no.NetworkObjectId));
        if (mat == null) return;                     // no material: stay paintless
        // Inactive child renderers are skipped and keep their material.
        foreach (var mr in GetComponentsInChildren<MeshRenderer>()) mr.sharedMaterial = mat;
        done = true;
    }
}
