// Stand-in for the game: the ship scene that hosting loads (round systems, the ship, its terminal, the player).
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds and takes down what the game's ship scene holds. The content comes from the Host: set
/// Items (every item, scrap and gear), MoonScrap (the items that spawn as scrap on moons), Enemies,
/// MapHazards (turret and landmine prefabs) and StoreItems before GameNetworkManager.StartHost.
/// </summary>
public static class ShipScene
{
    public static AllItemsList Items;
    public static List<Item> MoonScrap = new List<Item>();
    public static List<Item> StoreItems = new List<Item>();
    public static List<EnemyType> Enemies = new List<EnemyType>();
    public static List<GameObject> MapHazards = new List<GameObject>();

    // Ship layout, in the ship's own space: 10 wide, 16 long, the door at +z.
    public static readonly Vector3 ShipRoomSize = new Vector3(10f, 4f, 16f);
    public static readonly Vector3 DoorLocal = new Vector3(0f, 0f, 8f);
    public static readonly Vector3 TerminalLocal = new Vector3(-4f, 1f, -6f);
    public static readonly Vector3 DropshipAt = new Vector3(12f, 0f, 14f);
    // The desk's origin is its counter top, 1.2 m above the floor.
    public static readonly Vector3 CompanyDeskAt = new Vector3(0f, 1.2f, 30f);

    private static readonly List<GameObject> roots = new List<GameObject>();

    public static void Load()
    {
        Unload();

        var systems = Root("Systems");
        systems.AddComponent<NetworkObject>();
        var time = systems.AddComponent<TimeOfDay>();
        var round = systems.AddComponent<RoundManager>();
        var hud = systems.AddComponent<HUDManager>();
        hud.chatTextField = systems.AddComponent<TMP_InputField>();
        systems.AddComponent<ShipBuildModeManager>();
        systems.AddComponent<QuickMenuManager>();
        round.spawnedScrapContainer = Root("SpawnedScrapContainer").transform;
        round.mapPropsContainer = Root("MapPropsContainer");

        // The ship.
        var ship = Root("HangarShip");
        ship.AddComponent<NetworkObject>();
        Box(ship.transform, "ShipFloor", new Vector3(0f, -0.1f, 0f), new Vector3(ShipRoomSize.x, 0.2f, ShipRoomSize.z), false);
        BoxCollider room = Box(ship.transform, "ShipInnerRoomBounds", new Vector3(0f, ShipRoomSize.y / 2f, 0f), ShipRoomSize, true);
        Transform middle = Node(ship.transform, "MiddleOfShip", Vector3.zero);
        Transform door = Node(ship.transform, "ShipDoor", DoorLocal);
        Transform spawn = Node(ship.transform, "PlayerSpawn", new Vector3(0f, 0f, -2f));
        var props = Root("PropsContainer");
        props.AddComponent<NetworkObject>();

        var terminalObject = Node(ship.transform, "Terminal", TerminalLocal).gameObject;
        terminalObject.AddComponent<NetworkObject>();
        terminalObject.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.5f);
        terminalObject.AddComponent<InteractTrigger>().hoverTip = "Use terminal : [E]";
        var terminal = terminalObject.AddComponent<Terminal>();
        terminal.buyableItemsList = StoreItems.ToArray();

        var sor = systems.AddComponent<StartOfRound>();
        sor.elevatorTransform = ship.transform;
        sor.shipInnerRoomBounds = room;
        sor.propsContainer = props.transform;
        sor.middleOfShipNode = middle;
        sor.shipDoorNode = door;
        sor.shipLandingPosition = ship.transform;
        sor.playerSpawnPositions = new[] { spawn };
        sor.allItemsList = Items;
        sor.levels = Moons.Build(MoonScrap, Enemies, MapHazards);

        MakeDecoration("Table", 9, new Vector3(3f, 0f, -4f), new Vector3(1.2f, 0.8f, 0.8f));

        var dropshipObject = Root("ItemShip");
        dropshipObject.transform.position = DropshipAt;
        dropshipObject.AddComponent<NetworkObject>();
        var dropship = dropshipObject.AddComponent<ItemDropship>();
        dropship.terminalScript = terminal;
        dropship.playersManager = sor;
        var spots = new List<Transform>();
        for (int i = 0; i < 4; i++)
        {
            spots.Add(Node(dropshipObject.transform, "ItemSpawn" + i, new Vector3((i % 2) * 1.5f - 0.75f, 0.5f, (i / 2) * 1.5f - 0.75f)));
        }
        dropship.itemSpawnPositions = spots.ToArray();
        BoxCollider doors = Box(dropshipObject.transform, "Doors", new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 3f), false);
        dropship.doors = doors.gameObject.AddComponent<InteractTrigger>();
        dropship.doors.hoverTip = "Open : [E]";
        dropship.doors.onInteract = p => dropship.TryOpeningShip();

        PlayerControllerB player = MakePlayer(spawn.position);
        // A joining player is the client the network gave it, with a name of its own.
        player.playerClientId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;
        if (player.playerClientId != 0)
        {
            player.playerUsername += " #" + player.playerClientId;
        }
        // The round knows only the local player's controller here, where the game's ship scene
        // already holds a controller for every player slot.
        sor.allPlayerScripts = new[] { player };
        sor.localPlayerController = player;
        if (GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.localPlayerController = player;
        }

        foreach (GameObject root in roots)
        {
            foreach (NetworkObject net in root.GetComponentsInChildren<NetworkObject>(true))
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && !net.IsSpawned)
                {
                    net.Spawn(true);
                }
            }
        }
    }

    private static PlayerControllerB MakePlayer(Vector3 at)
    {
        var body = Root("Player");
        body.transform.position = at;
        body.AddComponent<NetworkObject>();
        var controller = body.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1f, 0f);
        controller.height = 2f;
        controller.radius = 0.4f;
        var player = body.AddComponent<PlayerControllerB>();
        player.thisController = controller;
        player.itemAudio = body.AddComponent<AudioSource>();
        player.isPlayerControlled = true;
        player.isInElevator = true;
        player.isInHangarShipRoom = true;

        Transform cam = Node(body.transform, "PlayerCamera", new Vector3(0f, 1.6f, 0f));
        player.gameplayCamera = cam.gameObject.AddComponent<Camera>();
        player.helmetLight = Node(cam, "HelmetLight", Vector3.zero).gameObject.AddComponent<Light>();
        player.helmetLight.enabled = false;
        player.allHelmetLights = new[] { player.helmetLight };

        var tip = Node(body.transform, "CursorTip", Vector3.zero).gameObject;
        player.cursorTip = tip.AddComponent<TextMeshProUGUI>();
        player.cursorIcon = tip.AddComponent<Image>();
        return player;
    }

    /// <summary>A piece of ship furniture: kept at its offset from the ship, a mesh, and the collider build mode picks up.</summary>
    private static void MakeDecoration(string name, int id, Vector3 offset, Vector3 size)
    {
        var root = Root(name);
        root.AddComponent<NetworkObject>();
        var follow = root.AddComponent<AutoParentToShip>();
        follow.positionOffset = offset;
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.name = "Mesh";
        mesh.transform.SetParent(root.transform, false);
        mesh.transform.localPosition = Vector3.up * size.y / 2f;
        mesh.transform.localScale = size;
        var place = Box(root.transform, "PlacementCollider", Vector3.up * size.y / 2f, size + Vector3.one * 0.1f, true);
        var piece = place.gameObject.AddComponent<PlaceableShipObject>();
        piece.unlockableID = id;
        piece.parentObject = follow;
        piece.mainTransform = root.transform;
        piece.mainMesh = mesh.GetComponent<MeshFilter>();
        piece.placeObjectCollider = place;
        follow.MoveToOffset();
    }

    /// <summary>Takes the ship scene down, as leaving the game does.</summary>
    public static void Unload()
    {
        foreach (GameObject root in roots)
        {
            if (root != null)
            {
                Object.Destroy(root);
            }
        }
        roots.Clear();
    }

    /// <summary>The Company's desk, put down on the Company moon in front of the ship's door.</summary>
    public static DepositItemsDesk MakeCompanyDesk(Transform parent)
    {
        var desk = new GameObject("DepositCounter");
        desk.transform.SetParent(parent, false);
        desk.transform.position = CompanyDeskAt;
        var box = desk.AddComponent<BoxCollider>();
        box.size = new Vector3(3f, 1.2f, 1f);
        box.center = new Vector3(0f, -0.6f, 0f);
        desk.AddComponent<InteractTrigger>().hoverTip = "Sell : [E]";
        return desk.AddComponent<DepositItemsDesk>();
    }

    private static GameObject Root(string name)
    {
        var go = new GameObject(name);
        roots.Add(go);
        return go;
    }

    private static Transform Node(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go.transform;
    }

    private static BoxCollider Box(Transform parent, string name, Vector3 local, Vector3 size, bool trigger)
    {
        var box = Node(parent, name, local).gameObject.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }
}
