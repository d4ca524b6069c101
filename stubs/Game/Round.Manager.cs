// Stand-in for the game: the round manager (the moon's map, scrap, creatures, traps and noise).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public bool dungeonCompletedGenerating;
    public Transform spawnedScrapContainer;
    public GameObject mapPropsContainer;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public float scrapAmountMultiplier = 1f;
    public float scrapValueMultiplier = 0.4f;
    public float totalScrapValueInLevel;
    public int scrapCollectedInLevel;
    public int valueOfFoundScrapItems;
    public NavMeshHit navHit;

    // Where the moon's map is built: the outside ground at y 0, the facility far below.
    public Vector3 facilityOrigin = new Vector3(0f, -200f, 0f);
    public int insideNodeCount = 12;
    public int outsideNodeCount = 8;

    private GameObject map;
    private System.Random levelRandom = new System.Random();

    private void Awake()
    {
        Instance = this;
    }

    // Leaving the game while landed takes the moon's map down with the round.
    private void OnDestroy()
    {
        if (map != null)
        {
            Object.Destroy(map);
            map = null;
        }
        if (currentLevel != null && SceneManager.GetSceneByName(currentLevel.sceneName).isLoaded)
        {
            SceneManager.UnloadScene(currentLevel.sceneName);
        }
    }

    // ---- The map ----

    /// <summary>Builds the level's map from seed and fills it: scrap, creatures and traps on moons that have them.</summary>
    public void LoadLevel(SelectableLevel level, int seed)
    {
        // The game builds its building from the seed with a dungeon generator and its own level
        // scene. Here, flat box floors, a fixed grid of AI nodes, fixed entrance doors and a
        // single locked door are made within this call, so dungeonCompletedGenerating is already
        // true when it returns.
        UnloadLevel();
        currentLevel = level;
        levelRandom = new System.Random(seed);
        totalScrapValueInLevel = 0f;
        scrapCollectedInLevel = 0;
        valueOfFoundScrapItems = 0;
        map = new GameObject("Map " + (level != null ? level.sceneName : ""));
        if (level != null && !string.IsNullOrEmpty(level.sceneName))
        {
            SceneManager.LoadScene(level.sceneName, LoadSceneMode.Additive);
        }
        MakeGround("OutsideGround", Vector3.down * 0.5f);
        MakeWeather(Moons.All.FirstOrDefault(m => level != null && m.sceneName == level.sceneName));
        if (level != null && level.sceneName == Moons.CompanyScene)
        {
            ShipScene.MakeCompanyDesk(map.transform);
        }
        var outside = new List<GameObject>();
        for (int i = 0; i < outsideNodeCount; i++)
        {
            float angle = i * Mathf.PI * 2f / outsideNodeCount;
            var node = new GameObject("OutsideAINode");
            node.tag = "OutsideAINode";
            node.transform.SetParent(map.transform, false);
            node.transform.position = new Vector3(Mathf.Cos(angle) * 40f, 0f, Mathf.Sin(angle) * 40f);
            outside.Add(node);
        }
        outsideAINodes = outside.ToArray();
        if (level != null && level.spawnEnemiesAndScrap)
        {
            MakeGround("FacilityFloor", facilityOrigin + Vector3.down * 0.5f);
            var inside = new List<GameObject>();
            for (int i = 0; i < insideNodeCount; i++)
            {
                var node = new GameObject("AINode");
                node.transform.SetParent(map.transform, false);
                node.transform.position = facilityOrigin + new Vector3((i % 4) * 10f - 15f, 0f, (i / 4) * 10f - 10f);
                inside.Add(node);
                var spot = new GameObject("ScrapSpawn").AddComponent<RandomScrapSpawn>();
                spot.transform.SetParent(map.transform, false);
                spot.transform.position = node.transform.position + new Vector3(3f, 0f, 3f);
            }
            insideAINodes = inside.ToArray();
            MakeDoors();
            // One locked door in the building, for lockpickers and hammers.
            var door = new GameObject("LockedDoor");
            door.transform.SetParent(map.transform, false);
            door.transform.position = facilityOrigin + new Vector3(0f, 1f, -20f);
            door.AddComponent<BoxCollider>().size = new Vector3(1.2f, 2f, 0.2f);
            door.AddComponent<DoorLock>().isLocked = true;
            // Object replication isn't rebuilt here: a client's own world gets its own scrap, not networked.
            SpawnScrapInLevel();
            if (IsHosting())
            {
                SpawnMapObjects();
                SpawnEnemiesAtStart();
            }
        }
        else
        {
            insideAINodes = new GameObject[0];
        }
        dungeonCompletedGenerating = true;
    }

    /// <summary>Takes the map down when the ship is back in orbit.</summary>
    public void UnloadLevel()
    {
        foreach (EnemyAI enemy in SpawnedEnemies)
        {
            if (enemy != null)
            {
                Despawn(enemy.gameObject);
            }
        }
        SpawnedEnemies.Clear();
        if (mapPropsContainer != null)
        {
            foreach (Transform child in mapPropsContainer.transform.Cast<Transform>().ToList())
            {
                Despawn(child.gameObject);
            }
        }
        if (map != null)
        {
            Object.Destroy(map);
            map = null;
        }
        insideAINodes = new GameObject[0];
        outsideAINodes = new GameObject[0];
        dungeonCompletedGenerating = false;
        if (currentLevel != null && SceneManager.GetSceneByName(currentLevel.sceneName).isLoaded)
        {
            SceneManager.UnloadScene(currentLevel.sceneName);
        }
    }

    /// <summary>The building's main entrance (id 0) and fire exit (id 1), outside and inside.</summary>
    private void MakeDoors()
    {
        for (int id = 0; id < 2; id++)
        {
            foreach (bool intoBuilding in new[] { true, false })
            {
                var door = new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>();
                door.transform.SetParent(map.transform, false);
                door.transform.position = (intoBuilding ? new Vector3(0f, 0f, 60f) : facilityOrigin + new Vector3(0f, 0f, -20f))
                    + new Vector3(id * 30f, 0f, 0f);
                door.isEntranceToBuilding = intoBuilding;
                door.entranceId = id;
            }
        }
    }

    // Each moon's fog profile, made once and shared by every visit, as a scene's asset is.
    private static readonly Dictionary<string, VolumeProfile> fogProfiles = new Dictionary<string, VolumeProfile>();

    /// <summary>The moon's fog volume (its profile shared across visits) and its pond, a water box west of the ship.</summary>
    private void MakeWeather(Moons.Moon moon)
    {
        if (moon == null)
        {
            return;
        }
        if (moon.fog > 0f)
        {
            if (!fogProfiles.TryGetValue(moon.sceneName, out VolumeProfile profile))
            {
                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.Add<Fog>().meanFreePath.value = moon.fog;
                fogProfiles[moon.sceneName] = profile;
            }
            var fog = new GameObject("Fog");
            fog.transform.SetParent(map.transform, false);
            fog.AddComponent<Volume>().sharedProfile = profile;
        }
        if (moon.water)
        {
            var pond = new GameObject("Pond");
            pond.transform.SetParent(map.transform, false);
            pond.transform.position = new Vector3(-40f, -1f, 20f);
            var box = pond.AddComponent<BoxCollider>();
            box.size = new Vector3(10f, 4f, 10f);
            box.isTrigger = true;
            pond.AddComponent<QuicksandTrigger>();
        }
    }

    private void MakeGround(string name, Vector3 at)
    {
        var ground = new GameObject(name);
        ground.layer = LayerMask.NameToLayer("Room");
        ground.transform.SetParent(map.transform, false);
        ground.transform.position = at;
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
    }

    private static bool IsHosting() => NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer;

    internal static void Despawn(GameObject go)
    {
        NetworkObject net = go.GetComponent<NetworkObject>();
        if (net != null && net.IsSpawned)
        {
            net.Despawn(true);
        }
        else
        {
            Object.Destroy(go);
        }
    }

    // ---- Scrap ----

    /// <summary>Spawns the level's scrap, picked by rarity, at the map's scrap spawn points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        if (currentLevel == null)
        {
            return;
        }
        List<SpawnableItemWithRarity> table = currentLevel.spawnableScrap
            .Where(s => s != null && s.spawnableItem != null && s.spawnableItem.spawnPrefab != null && s.rarity > 0).ToList();
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        int amount = (int)(levelRandom.Next(currentLevel.minScrap, currentLevel.maxScrap) * scrapAmountMultiplier);
        List<RandomScrapSpawn> spots = Object.FindObjectsOfType<RandomScrapSpawn>().ToList();
        int total = table.Sum(s => s.rarity);
        for (int i = 0; i < amount && total > 0 && spots.Count > 0; i++)
        {
            int roll = levelRandom.Next(total);
            SpawnableItemWithRarity pick = table.First(s => (roll -= s.rarity) < 0);
            Item item = pick.spawnableItem;
            // Spots are drawn from all unused RandomScrapSpawn objects, and used ones are reused
            // once none are left, without regard to the item's spawnPositionTypes. In the game, an
            // item goes only to spots whose item group it lists.
            List<RandomScrapSpawn> free = spots.Where(s => !s.spawnUsed).ToList();
            RandomScrapSpawn spot = (free.Count > 0 ? free : spots)[levelRandom.Next(free.Count > 0 ? free.Count : spots.Count)];
            spot.spawnUsed = true;
            Vector3 at = spot.spawnedItemsCopyPosition
                ? spot.transform.position
                : GetRandomNavMeshPositionInBoxPredictable(spot.transform.position, spot.itemSpawnRange, navHit, levelRandom);
            GameObject go = Object.Instantiate(item.spawnPrefab, at + Vector3.up * item.verticalOffset,
                Quaternion.Euler(item.restingRotation), spawnedScrapContainer);
            GrabbableObject grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            int value = (int)(levelRandom.Next(item.minValue, item.maxValue) * scrapValueMultiplier);
            NetworkObject net = go.GetComponent<NetworkObject>();
            if (!IsHosting())
            {
                grab.SetScrapValue(value);
                continue;
            }
            net.Spawn(false);
            refs.Add(net);
            values.Add(value);
        }
        StartCoroutine(waitForScrapToSpawnToSync(refs.ToArray(), values.ToArray()));
    }

    /// <summary>Waits a moment for the spawned scrap, then sends its values to everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        yield return new WaitForSeconds(0.5f);
        SyncScrapValuesClientRpc(spawnedScrap, scrapValues);
    }

    /// <summary>Sets each spawned object's scrap value; the values count toward the level's total.</summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        // This method has no ClientRpc attribute, so it runs only where it is called: on the host
        // from waitForScrapToSpawnToSync, or with empty arrays on a client. Clients never get
        // these values over the network here, unlike the game, where the call runs on every
        // client.
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out NetworkObject net) && net != null)
            {
                GrabbableObject grab = net.GetComponent<GrabbableObject>();
                if (grab != null)
                {
                    grab.SetScrapValue(allScrapValue[i]);
                    totalScrapValueInLevel += allScrapValue[i];
                }
            }
        }
    }

    /// <summary>A point near pos, within radius across and verticalScale * radius up or down, drawn from randomSeed.</summary>
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, NavMeshHit navHit = default,
        System.Random randomSeed = null, int layerMask = -1, float verticalScale = 1f)
    {
        // The navHit argument is ignored and no navigation mesh is used. The point is dropped by a
        // raycast onto any collider below it, whereas the game's version samples the navigation
        // mesh near the random point.
        System.Random r = randomSeed ?? levelRandom;
        float x = (float)(r.NextDouble() * 2.0 - 1.0) * radius;
        float y = (float)(r.NextDouble() * 2.0 - 1.0) * radius * verticalScale;
        float z = (float)(r.NextDouble() * 2.0 - 1.0) * radius;
        Vector3 at = pos + new Vector3(x, y, z);
        // Onto the floor below, when there is one, else at the point's own height.
        if (Physics.Raycast(new Ray(new Vector3(at.x, pos.y + 1f, at.z), Vector3.down), out RaycastHit hit, radius * verticalScale + 5f, layerMask))
        {
            return hit.point;
        }
        return new Vector3(at.x, pos.y, at.z);
    }

    /// <summary>Removes the props left on the moon: everything loose outside the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.isHeld && !despawnAllItems)
            {
                continue;
            }
            if (despawnAllItems || !g.isInShipRoom && !g.isInElevator)
            {
                Despawn(g.gameObject);
            }
        }
    }

    // ---- Creatures and traps ----

    private void SpawnEnemiesAtStart()
    {
        // All creatures appear at landing here: one or two inside and none or one outside, each at
        // a random AI node. In the game, creatures are added over the course of the day.
        SpawnFromTable(currentLevel.Enemies, insideAINodes, 1 + levelRandom.Next(2));
        SpawnFromTable(currentLevel.OutsideEnemies, outsideAINodes, levelRandom.Next(2));
    }

    private void SpawnFromTable(List<SpawnableEnemyWithRarity> table, GameObject[] nodes, int count)
    {
        List<SpawnableEnemyWithRarity> list = (table ?? new List<SpawnableEnemyWithRarity>())
            .Where(e => e != null && e.enemyType != null && e.enemyType.enemyPrefab != null && e.rarity > 0).ToList();
        int total = list.Sum(e => e.rarity);
        for (int i = 0; i < count && total > 0 && nodes.Length > 0; i++)
        {
            int roll = levelRandom.Next(total);
            SpawnableEnemyWithRarity pick = list.First(e => (roll -= e.rarity) < 0);
            Vector3 at = nodes[levelRandom.Next(nodes.Length)].transform.position;
            SpawnEnemyGameObject(at, (float)levelRandom.NextDouble() * 360f, -1, pick.enemyType);
        }
    }

    /// <summary>Each map object at a node of its own while there are free ones, so no two stand in one spot.</summary>
    private void SpawnMapObjects()
    {
        var free = new List<GameObject>(insideAINodes);
        foreach (SpawnableMapObject m in currentLevel.spawnableMapObjects)
        {
            if (m?.prefabToSpawn == null || insideAINodes.Length == 0)
            {
                continue;
            }
            if (free.Count == 0)
            {
                free.AddRange(insideAINodes);
            }
            GameObject node = free[levelRandom.Next(free.Count)];
            free.Remove(node);
            // Each table entry spawns one object beside an inside node. The game instead draws a
            // count for each entry from its spawn curve and places the objects at the map's own
            // marked spots.
            Vector3 at = node.transform.position + new Vector3(-3f, 0f, 2f);
            GameObject go = Object.Instantiate(m.prefabToSpawn, at, Quaternion.identity, mapPropsContainer.transform);
            NetworkObject net = go.GetComponentInChildren<NetworkObject>();
            if (net != null)
            {
                net.Spawn(true);
            }
        }
    }

    /// <summary>Spawns a creature of enemyType at spawnPosition facing yRot degrees.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count)
        {
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        }
        if (enemyType == null || enemyType.enemyPrefab == null)
        {
            return default;
        }
        GameObject go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject net = go.GetComponentInChildren<NetworkObject>();
        net.Spawn(true);
        EnemyAI ai = go.GetComponent<EnemyAI>();
        if (ai != null)
        {
            SpawnedEnemies.Add(ai);
        }
        return net;
    }

    // ---- Noise ----

    /// <summary>A noise at noisePosition heard within noiseRange (creatures there turn to it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        // noiseLoudness, timesPlayedInSameSpot and noiseID are ignored, and only creatures in
        // SpawnedEnemies react, by turning to face the noise. The game instead finds noise
        // listeners within range by a physics overlap and passes each of them the position,
        // loudness, repeat count and id.
        if (noiseIsInsideClosedShip)
        {
            noiseRange /= 2f;
        }
        // Every live creature within range hears it and turns to face it.
        foreach (EnemyAI ai in SpawnedEnemies)
        {
            if (ai == null || ai.isEnemyDead)
            {
                continue;
            }
            Vector3 to = noisePosition - ai.transform.position;
            to.y = 0f;
            if (to.magnitude <= noiseRange && to.sqrMagnitude > 0f)
            {
                ai.transform.rotation = Quaternion.LookRotation(to);
            }
        }
    }
}
