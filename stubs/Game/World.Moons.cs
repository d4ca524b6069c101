// Stand-in for the game: the moons as plain data (the ones src names: Experimentation and the Company).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Moons
{
    /// <summary>One moon: its names, whether it has a facility, how much scrap, its fog and its pond.</summary>
    public class Moon
    {
        public string PlanetName;
        public string sceneName;
        public bool spawnEnemiesAndScrap;
        public int minScrap;
        public int maxScrap;
        /// <summary>How far one sees through the moon's fog (its mean free path, metres); 0 is none.</summary>
        public float fog;
        /// <summary>Whether the moon has a pond.</summary>
        public bool water;
    }

    public const string CompanyScene = "CompanyBuilding";

    public static readonly Moon[] All =
    {
        new Moon
        {
            PlanetName = "41 Experimentation", sceneName = "Level1Experimentation", spawnEnemiesAndScrap = true,
            minScrap = 8, maxScrap = 12, fog = 40f, water = true,
        },
        new Moon
        {
            PlanetName = "71 Gordion", sceneName = CompanyScene, spawnEnemiesAndScrap = false,
        },
    };

    /// <summary>
    /// Makes the levels: a moon with a facility gets every scrap item in items (rarity 20 each;
    /// items registered later add to the table with their own rarity), every creature in enemies
    /// inside (rarity 10 each) and the given map hazard prefabs as traps.
    /// </summary>
    public static SelectableLevel[] Build(IEnumerable<Item> items, IEnumerable<EnemyType> enemies, IEnumerable<GameObject> mapHazards)
    {
        List<Item> scrap = (items ?? new Item[0]).Where(i => i != null && i.isScrap).ToList();
        List<EnemyType> known = (enemies ?? new EnemyType[0]).Where(e => e != null).ToList();
        List<GameObject> hazards = (mapHazards ?? new GameObject[0]).Where(h => h != null).ToList();
        var levels = new List<SelectableLevel>();
        foreach (Moon m in All)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = m.sceneName;
            level.PlanetName = m.PlanetName;
            level.sceneName = m.sceneName;
            level.spawnEnemiesAndScrap = m.spawnEnemiesAndScrap;
            level.minScrap = m.minScrap;
            level.maxScrap = m.maxScrap;
            if (m.spawnEnemiesAndScrap)
            {
                level.spawnableScrap = scrap.Select(i => new SpawnableItemWithRarity { spawnableItem = i, rarity = 20 }).ToList();
                level.Enemies = known.Select(e => new SpawnableEnemyWithRarity { enemyType = e, rarity = 10 }).ToList();
                level.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 300 } };
                level.spawnableMapObjects = hazards.Select(h => new SpawnableMapObject { prefabToSpawn = h }).ToArray();
            }
            levels.Add(level);
        }
        return levels.ToArray();
    }
}
