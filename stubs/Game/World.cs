// Stand-in for the game: levels (moons), their spawn tables, the map's spawn points and its water.
using System.Collections.Generic;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public bool spawnEnemiesAndScrap = true;
    public int minScrap = 8;
    public int maxScrap = 12;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
}

public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
}

public class IntWithRarity
{
    public int id;
    public int rarity;
}

// A place on the map where the round puts scrap.
public class RandomScrapSpawn : MonoBehaviour
{
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
    public float itemSpawnRange = 2f;
    public Transform spawnWithParent;
}

// Water on the map: a trigger box the player sinks in (PlayerControllerB.Swim).
public class QuicksandTrigger : MonoBehaviour
{
}
