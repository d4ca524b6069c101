// The Host: builds the game's content (items, creatures, traps) as prefabs from the game stand-in's data rows.
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Host
{
    internal static class Content
    {
        /// <summary>Fills ShipScene's lists, once per process, as the game's own assets would be there.</summary>
        public static void Build()
        {
            var all = ScriptableObject.CreateInstance<AllItemsList>();
            foreach (ItemContent.Row row in ItemContent.All)
            {
                Item item = MakeItem(row);
                all.itemsList.Add(item);
                // Scrap goes into MoonScrap only when its row is marked OnMoons, and only
                // non-scrap rows with a price above 0 are sold in the store. A row can be in
                // neither list and still joins the full item list.
                if (row.Scrap && row.OnMoons) ShipScene.MoonScrap.Add(item);
                if (!row.Scrap && row.Price > 0) ShipScene.StoreItems.Add(item);
            }
            ShipScene.Items = all;
            foreach (EnemyContent.Row row in EnemyContent.All) ShipScene.Enemies.Add(MakeEnemy(row));
            ShipScene.MapHazards.Add(MakeTurret());
            ShipScene.MapHazards.Add(MakeLandmine());
        }

        /// <summary>The game's prefabs join the network manager's list, as the game's own build has them.</summary>
        public static void RegisterPrefabs(NetworkManager nm)
        {
            var prefabs = ShipScene.Items.itemsList.Select(i => i.spawnPrefab)
                .Concat(ShipScene.Enemies.Select(e => e.enemyPrefab)).Concat(ShipScene.MapHazards);
            foreach (GameObject p in prefabs)
                if (p != null && !nm.NetworkConfig.Prefabs.Contains(p)) nm.AddNetworkPrefab(p);
        }

        private static Item MakeItem(ItemContent.Row row)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = row.Name;
            item.itemName = row.Name;
            item.isScrap = row.Scrap;
            item.minValue = row.MinValue;
            item.maxValue = row.MaxValue;
            item.creditsWorth = row.Price;
            item.weight = row.Weight;
            item.twoHanded = row.TwoHanded;
            item.isConductiveMetal = row.Metal;
            item.requiresBattery = row.BatterySeconds > 0f;
            item.batteryUsage = row.BatterySeconds;
            item.toolTips = new string[0];

            // Every item looks the same whatever its row: a 0.3 m cube with no collider, inside a
            // 0.4 m box collider on the root, rather than a model of its own.
            var prefab = Engine.MakeAsset(new GameObject(row.Name.Replace(" ", "")));
            prefab.layer = LayerMask.NameToLayer("Props");
            prefab.tag = "PhysicsProp";
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            var look = GameObject.CreatePrimitive(PrimitiveType.Cube);
            look.name = "Look";
            look.transform.SetParent(prefab.transform, false);
            look.transform.localScale = Vector3.one * 0.3f;
            item.verticalOffset = 0.15f;   // it rests on the bottom of its look
            Object.DestroyImmediate(look.GetComponent<Collider>());
            var grab = (GrabbableObject)prefab.AddComponent(row.Kind);
            grab.itemProperties = item;
            grab.grabbable = true;
            grab.mainObjectRenderer = look.GetComponent<MeshRenderer>();
            if (item.requiresBattery) grab.insertedBattery = new Battery(false, 1f);
            if (grab is FlashlightItem light)
            {
                var bulb = Node(prefab.transform, "Bulb", Vector3.zero).gameObject.AddComponent<Light>();
                bulb.type = LightType.Spot;
                bulb.enabled = false;
                light.flashlightBulb = bulb;
            }
            item.spawnPrefab = prefab;
            return item;
        }

        private static EnemyType MakeEnemy(EnemyContent.Row row)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = row.Name;
            type.enemyName = row.Name;
            var prefab = Engine.MakeAsset(new GameObject(row.Name));
            prefab.layer = LayerMask.NameToLayer("Enemies");
            prefab.AddComponent<NetworkObject>();
            var ai = (EnemyAI)prefab.AddComponent(row.Kind);
            ai.enemyType = type;
            ai.enemyHP = row.HP;
            ai.agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            // Creatures are boxes too: a 1 m cube, or 3 m for Big rows. The box is raised by half
            // its size so it sits on the floor, and the eye is at 0.8 of that height.
            float size = row.Big ? 3f : 1f;
            var body = Node(prefab.transform, "Collision", Vector3.up * size / 2f).gameObject;
            body.layer = prefab.layer;
            body.AddComponent<BoxCollider>().size = Vector3.one * size;
            body.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            ai.eye = Node(prefab.transform, "Eye", Vector3.up * size * 0.8f);
            type.enemyPrefab = prefab;
            return type;
        }

        private static GameObject MakeTurret()
        {
            var prefab = Engine.MakeAsset(new GameObject("TurretContainer"));
            prefab.AddComponent<NetworkObject>();
            var trap = Node(prefab.transform, "Turret", Vector3.zero).gameObject;
            trap.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.2f, 0.8f);
            var turret = trap.AddComponent<Turret>();
            trap.AddComponent<TerminalAccessibleObject>();
            var stand = GameObject.CreatePrimitive(PrimitiveType.Cube);
            stand.transform.SetParent(trap.transform, false);
            stand.transform.localPosition = Vector3.up * 0.4f;
            stand.transform.localScale = new Vector3(0.5f, 0.8f, 0.5f);
            Object.DestroyImmediate(stand.GetComponent<Collider>());
            turret.centerPoint = Node(trap.transform, "CenterPoint", Vector3.up * 0.9f);
            turret.turretRod = Node(turret.centerPoint, "TurretRod", Vector3.zero);
            var gun = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gun.transform.SetParent(turret.turretRod, false);
            gun.transform.localScale = new Vector3(0.15f, 0.15f, 0.6f);
            return prefab;
        }

        private static GameObject MakeLandmine()
        {
            var prefab = Engine.MakeAsset(new GameObject("Landmine"));
            prefab.AddComponent<NetworkObject>();
            var mine = Node(prefab.transform, "Mine", Vector3.zero).gameObject;
            var box = mine.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 0.15f, 0.6f);
            box.center = Vector3.up * 0.075f;
            mine.AddComponent<Landmine>();
            mine.AddComponent<TerminalAccessibleObject>();
            var look = GameObject.CreatePrimitive(PrimitiveType.Cube);
            look.transform.SetParent(mine.transform, false);
            look.transform.localScale = new Vector3(0.6f, 0.05f, 0.6f);
            Object.DestroyImmediate(look.GetComponent<Collider>());
            return prefab;
        }

        private static Transform Node(Transform parent, string name, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }
    }
}
