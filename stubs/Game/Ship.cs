// Stand-in for the game: the ship's parts (dropship, Company desk, build mode, placeable decorations).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>The dropship that brings what was bought at the terminal.</summary>
public class ItemDropship : NetworkBehaviour
{
    public Terminal terminalScript;
    public StartOfRound playersManager;
    public Transform[] itemSpawnPositions = new Transform[0];
    public bool deliveringOrder;
    public bool deliveringVehicle;
    public bool shipLanded;
    public bool shipDoorsOpened;
    public bool playersFirstOrder = true;
    public float shipTimer;
    public float timeLanded = 40f;
    public List<int> itemsToDeliver = new List<int>();
    public InteractTrigger doors;

    /// <summary>On the server: counts down to landing while the terminal has orders, and up to leaving once landed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // The closed dropship stands there only while landed; open, its items can be reached.
        if (doors != null)
        {
            doors.gameObject.SetActive(shipLanded && !shipDoorsOpened);
        }
        if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
        {
            return;
        }
        if (playersManager == null || terminalScript == null)
        {
            return;
        }
        if (shipLanded)
        {
            shipTimer += Time.deltaTime;
            if (shipTimer > timeLanded)
            {
                ShipLeave();
            }
            return;
        }
        if (!deliveringOrder && playersManager.shipHasLanded && terminalScript.orderedItemsFromTerminal.Count > 0)
        {
            shipTimer += Time.deltaTime;
            if (playersFirstOrder)
            {
                playersFirstOrder = false;
                shipTimer = 20f;
            }
            if (shipTimer > 40f)
            {
                LandShipOnServer();
            }
        }
    }

    /// <summary>The dropship lands with what is on order at the terminal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LandShipOnServer()
    {
        shipTimer = 0f;
        shipLanded = true;
        shipDoorsOpened = false;
        deliveringOrder = true;
        itemsToDeliver.Clear();
        if (terminalScript != null)
        {
            itemsToDeliver.AddRange(terminalScript.orderedItemsFromTerminal);
            terminalScript.orderedItemsFromTerminal.Clear();
        }
    }

    /// <summary>Opens the doors when landed and still closed.</summary>
    public void TryOpeningShip()
    {
        if (shipLanded && !shipDoorsOpened)
        {
            OpenShipDoorsOnServer();
        }
    }

    /// <summary>The doors open and the delivered items come out, one at each spot in turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OpenShipDoorsOnServer()
    {
        if (!shipLanded || shipDoorsOpened)
        {
            return;
        }
        shipDoorsOpened = true;
        Transform container = playersManager != null ? playersManager.propsContainer : null;
        int n = 0;
        foreach (int index in itemsToDeliver)
        {
            if (terminalScript == null || index < 0 || index >= terminalScript.buyableItemsList.Length
                || terminalScript.buyableItemsList[index]?.spawnPrefab == null || itemSpawnPositions.Length == 0)
            {
                continue;
            }
            Item item = terminalScript.buyableItemsList[index];
            GameObject go = Object.Instantiate(item.spawnPrefab, itemSpawnPositions[n++ % itemSpawnPositions.Length].position,
                Quaternion.identity, container);
            go.GetComponent<GrabbableObject>().fallTime = 0f;
            go.GetComponent<NetworkObject>().Spawn(false);
        }
        itemsToDeliver.Clear();
        if (terminalScript != null)
        {
            terminalScript.numberOfItemsInDropship = 0;
        }
    }

    /// <summary>The dropship flies off; what it still carries goes with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipLanded = false;
        shipDoorsOpened = false;
        deliveringOrder = false;
        deliveringVehicle = false;
        shipTimer = 0f;
        itemsToDeliver.Clear();
    }
}

/// <summary>The Company's desk: scrap put on the counter is sold for credits that count toward the quota.</summary>
public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    public int lastSaleValue;

    /// <summary>Takes the item player holds onto the counter.</summary>
    public void PlaceItemOnCounter(PlayerControllerB player)
    {
        GrabbableObject held = player != null ? player.currentlyHeldObjectServer : null;
        if (held == null || held.itemProperties == null || !held.itemProperties.isScrap)
        {
            return;
        }
        player.DiscardHeldObject(true, null, transform.position + Vector3.up, false);
        itemsOnCounter.Add(held);
    }

    /// <summary>Sells everything on the counter at the Company's buying rate.</summary>
    public void SellItemsOnServer()
    {
        float rate = StartOfRound.Instance != null ? StartOfRound.Instance.companyBuyingRate : 1f;
        int value = Mathf.RoundToInt(itemsOnCounter.Where(g => g != null).Sum(g => g.scrapValue) * rate);
        foreach (GrabbableObject g in itemsOnCounter.Where(g => g != null))
        {
            RoundManager.Despawn(g.gameObject);
        }
        itemsOnCounter.Clear();
        lastSaleValue = value;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits + value, terminal.numberOfItemsInDropship);
        }
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.quotaFulfilled += value;
        }
    }
}

/// <summary>Keeps a ship furniture piece at its offset from the ship.</summary>
public class AutoParentToShip : MonoBehaviour
{
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    private void LateUpdate()
    {
        MoveToOffset();
    }

    public void MoveToOffset()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null)
        {
            return;
        }
        transform.position = ship.TransformPoint(positionOffset);
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}

/// <summary>A piece of ship furniture that build mode can move or store.</summary>
public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public AutoParentToShip parentObject;
    public Transform parentObjectSecondary;
    public Transform mainTransform;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
    public bool inStorage;
}

/// <summary>Build mode: the local player picks up a piece of furniture, turns it and puts it down.</summary>
public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public bool InBuildMode;
    public PlaceableShipObject placingObject;
    public float ghostRotation;
    public float placeDistance = 4f;

    private void Awake()
    {
        Instance = this;
    }

    private static PlayerControllerB Me => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (InBuildMode && !PlayerMeetsConditionsToBuild())
        {
            CancelBuildMode();
        }
        // The build keys: B picks up and puts down, R turns, X stores, Escape cancels.
        var keys = UnityEngine.InputSystem.Keyboard.current;
        if (keys == null || Me == null || Me.isTypingChat || Me.inTerminalMenu)
        {
            return;
        }
        if (keys[UnityEngine.InputSystem.Key.B].wasPressedThisFrame)
        {
            if (InBuildMode) ConfirmBuildMode(); else EnterBuildMode();
        }
        else if (InBuildMode && keys[UnityEngine.InputSystem.Key.R].wasPressedThisFrame) RotateGhost();
        else if (InBuildMode && keys[UnityEngine.InputSystem.Key.X].wasPressedThisFrame) StoreShipObjectClientRpc(default, 0, placingObject.unlockableID);
        else if (InBuildMode && keys.escapeKey.wasPressedThisFrame) CancelBuildMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlayerMeetsConditionsToBuild()
    {
        PlayerControllerB me = Me;
        StartOfRound round = StartOfRound.Instance;
        return me != null && round != null && !me.isPlayerDead && !me.isTypingChat && !me.inSpecialInteractAnimation
            && !me.inTerminalMenu && me.isInHangarShipRoom && !round.shipIsLeaving;
    }

    /// <summary>Picks up the piece the local player looks at, when they may build.</summary>
    public void EnterBuildMode()
    {
        PlayerControllerB me = Me;
        if (InBuildMode || me == null || me.gameplayCamera == null || !PlayerMeetsConditionsToBuild())
        {
            return;
        }
        Transform cam = me.gameplayCamera.transform;
        if (!Physics.Raycast(new Ray(cam.position, cam.forward), out RaycastHit hit, placeDistance, ~0, QueryTriggerInteraction.Collide))
        {
            return;
        }
        PlaceableShipObject piece = Object.FindObjectsOfType<PlaceableShipObject>()
            .FirstOrDefault(p => p.placeObjectCollider == hit.collider) ?? hit.collider.GetComponentInParent<PlaceableShipObject>();
        if (piece == null || piece.inStorage)
        {
            return;
        }
        placingObject = piece;
        ghostRotation = piece.parentObject != null ? piece.parentObject.rotationOffset.y : piece.transform.eulerAngles.y;
        InBuildMode = true;
    }

    /// <summary>Turns the held piece by 90 degrees.</summary>
    public void RotateGhost()
    {
        if (InBuildMode)
        {
            ghostRotation = (ghostRotation + 90f) % 360f;
        }
    }

    /// <summary>Puts the piece down where the player looks, up to placeDistance away.</summary>
    public void ConfirmBuildMode()
    {
        PlayerControllerB me = Me;
        if (!InBuildMode || placingObject == null || me == null || me.gameplayCamera == null)
        {
            return;
        }
        Transform cam = me.gameplayCamera.transform;
        Vector3 at = Physics.Raycast(new Ray(cam.position, cam.forward), out RaycastHit hit, placeDistance, ~0, QueryTriggerInteraction.Ignore)
            ? hit.point
            : me.transform.position + Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized * placeDistance;
        // Furniture goes down only inside the ship's room.
        Collider room = StartOfRound.Instance != null ? StartOfRound.Instance.shipInnerRoomBounds : null;
        if (room != null && !room.bounds.Contains(at + Vector3.up * 0.1f))
        {
            return;
        }
        PlaceShipObject(at, new Vector3(0f, ghostRotation, 0f), placingObject);
        InBuildMode = false;
        placingObject = null;
    }

    public void CancelBuildMode()
    {
        InBuildMode = false;
        placingObject = null;
    }

    /// <summary>Moves placeableObject to placementPosition, turned to placementRotation (world angles).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject,
        bool placementSFX = true)
    {
        if (placeableObject == null)
        {
            return;
        }
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (placeableObject.parentObject != null && ship != null)
        {
            placeableObject.parentObject.positionOffset = ship.InverseTransformPoint(placementPosition);
            placeableObject.parentObject.rotationOffset = (Quaternion.Inverse(ship.rotation) * Quaternion.Euler(placementRotation)).eulerAngles;
            placeableObject.parentObject.MoveToOffset();
        }
        else
        {
            placeableObject.transform.position = placementPosition;
            placeableObject.transform.rotation = Quaternion.Euler(placementRotation);
        }
    }

    /// <summary>Puts the piece unlockableID away into storage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StoreShipObjectClientRpc(NetworkObjectReference objectRef, int playerWhoStored, int unlockableID)
    {
        foreach (PlaceableShipObject p in Object.FindObjectsOfType<PlaceableShipObject>().Where(p => p.unlockableID == unlockableID))
        {
            p.inStorage = true;
            if (placingObject == p)
            {
                CancelBuildMode();
            }
            GameObject root = p.parentObject != null ? p.parentObject.gameObject : p.gameObject;
            root.SetActive(false);
        }
    }
}
