// Stand-in for the game: the round (ship, travel, landing, leaving, firing) and the day and quota clock.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    // Players.
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public int connectedPlayersAmount;
    public bool allowLocalPlayerDeath = true;
    public float drowningTimer = 1f;

    // The ship.
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public Transform propsContainer;
    public Transform middleOfShipNode;
    public Transform shipDoorNode;
    public Transform shipLandingPosition;
    public Transform[] playerSpawnPositions = new Transform[0];
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");

    // Content.
    public AllItemsList allItemsList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public float companyBuyingRate = 1f;

    // Phase of the round.
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool travellingToNewLevel;
    public bool firingPlayersCutsceneRunning;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Sets the current level and loads the save of the current slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (levels.Length > 0)
        {
            currentLevelID = Mathf.Clamp(currentLevelID, 0, levels.Length - 1);
            currentLevel = levels[currentLevelID];
        }
        GameSave.LoadInto(this);
        if (IsServer)
        {
            LoadShipGrabbableItems();
        }
    }

    // ---- Travel ----

    /// <summary>Flies the ship to levels[levelID]; the terminal's credits become newGroupCreditsAmount.</summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || travellingToNewLevel || levelID < 0 || levelID >= levels.Length)
        {
            return;
        }
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.groupCredits = newGroupCreditsAmount;
        }
        StartCoroutine(TravelToLevel(levelID));
    }

    private IEnumerator TravelToLevel(int levelID)
    {
        travellingToNewLevel = true;
        yield return new WaitForSeconds(2f);
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        travellingToNewLevel = false;
    }

    // ---- Landing ----

    /// <summary>Lands on the current level: the map is made, scrap, creatures and traps spawn, the ship opens.</summary>
    public void StartGameServerRpc()
    {
        if (!inShipPhase || travellingToNewLevel || currentLevel == null || firingPlayersCutsceneRunning)
        {
            return;
        }
        inShipPhase = false;
        shipIsLeaving = false;
        randomMapSeed = new System.Random().Next(1, 100000000);
        StartCoroutine(Landing());
    }

    private IEnumerator Landing()
    {
        RoundManager round = RoundManager.Instance;
        if (round != null)
        {
            round.LoadLevel(currentLevel, randomMapSeed);
        }
        yield return new WaitForSeconds(1f);
        shipHasLanded = true;
        OnShipLandedMiscEvents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnShipLandedMiscEvents()
    {
        connectedPlayersAmount = Mathf.Max(0, allPlayerScripts.Count(p => p != null && p.isPlayerControlled) - 1);
    }

    // ---- Leaving ----

    /// <summary>The ship takes off; playerClientId is who pulled the lever.</summary>
    public void EndGameServerRpc(int playerClientId)
    {
        if (inShipPhase || shipIsLeaving || !shipHasLanded)
        {
            return;
        }
        StartCoroutine(Leaving());
    }

    private IEnumerator Leaving()
    {
        shipIsLeaving = true;
        ItemDropship dropship = Object.FindObjectOfType<ItemDropship>();
        if (dropship != null && dropship.shipLanded)
        {
            dropship.ShipLeave();
        }
        yield return new WaitForSeconds(1f);
        shipHasLanded = false;
        ShipHasLeft();
        EndOfRound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShipHasLeft()
    {
        // Players left behind on the moon die with the moon.
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInHangarShipRoom && !p.isInElevator)
            {
                p.KillPlayer(Vector3.zero, false);
            }
        }
    }

    // Back in orbit: props left on the moon are gone, a day passes, the deadline is checked.
    private void EndOfRound()
    {
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.DespawnPropsAtEndOfRound();
            RoundManager.Instance.UnloadLevel();
        }
        shipIsLeaving = false;
        inShipPhase = true;
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p != null)
            {
                p.Revive();
                ReviveInShip(p);
            }
        }
        TimeOfDay time = TimeOfDay.Instance;
        if (time == null)
        {
            return;
        }
        if (time.daysUntilDeadline <= 0)
        {
            if (time.quotaFulfilled >= time.profitQuota)
            {
                time.SetNewProfitQuota();
            }
            else
            {
                StartCoroutine(playersFiredGameOver(false));
                return;
            }
        }
        else
        {
            time.timeUntilDeadline -= time.totalTime;
            time.UpdateProfitQuotaCurrentTime();
        }
        if (GameNetworkManager.Instance != null && IsServer)
        {
            GameNetworkManager.Instance.SaveGame();
        }
    }

    // Everyone starts the next day alive, in the ship.
    private void ReviveInShip(PlayerControllerB p)
    {
        Vector3 at = playerSpawnPositions.Length > 0 && playerSpawnPositions[0] != null
            ? playerSpawnPositions[0].position
            : middleOfShipNode != null ? middleOfShipNode.position : Vector3.zero;
        p.TeleportPlayer(at);
        p.isInsideFactory = false;
        p.isInElevator = true;
        p.isInHangarShipRoom = true;
    }

    // ---- Firing ----

    /// <summary>The crew gives up: they are fired straight away.</summary>
    public void ManuallyEjectPlayersServerRpc()
    {
        if (!inShipPhase || firingPlayersCutsceneRunning)
        {
            return;
        }
        StartCoroutine(playersFiredGameOver(true));
    }

    /// <summary>The crew is fired: everything in the ship is lost, credits and quotas start over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator playersFiredGameOver(bool abridgedVersion)
    {
        firingPlayersCutsceneRunning = true;
        yield return new WaitForSeconds(abridgedVersion ? 2f : 5f);
        ResetShip();
        yield return new WaitForSeconds(1f);
        firingPlayersCutsceneRunning = false;
        if (GameNetworkManager.Instance != null && IsServer)
        {
            GameNetworkManager.Instance.SaveGame();
        }
    }

    private void ResetShip()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p != null)
            {
                p.DropAllHeldItemsAndSyncNonexact();
            }
        }
        foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g != null && !g.isHeld)
            {
                RoundManager.Despawn(g.gameObject);
            }
        }
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.groupCredits = Terminal.StartingCredits;
        }
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.ResetQuotas();
        }
        inShipPhase = true;
        shipHasLanded = false;
    }

    // ---- Players and the ship's items ----

    /// <summary>Tells everyone whether the player at index playerObj is inside the facility.</summary>
    public void SwitchIsInsideFactoryRpc(int playerObj, bool isInsideFactory)
    {
        if (playerObj >= 0 && playerObj < allPlayerScripts.Length && allPlayerScripts[playerObj] != null)
        {
            allPlayerScripts[playerObj].isInsideFactory = isInsideFactory;
        }
    }

    /// <summary>Spawns the ship's items saved in the current save slot.</summary>
    public void LoadShipGrabbableItems()
    {
        GameSave.LoadShipItems(this);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public float totalTime = 900f;
    public int quotaDays = 3;
    public int startingQuota = 130;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public float timeUntilDeadline = 2700f;
    public int daysUntilDeadline = 3;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Whole days left before the deadline, from the time left.</summary>
    public void UpdateProfitQuotaCurrentTime()
    {
        daysUntilDeadline = Mathf.Max(0, Mathf.FloorToInt(timeUntilDeadline / totalTime));
    }

    /// <summary>The quota was met: the next, larger quota starts with a fresh deadline.</summary>
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = Mathf.Max(0, quotaFulfilled - profitQuota);
        profitQuota += Mathf.RoundToInt(100f * (1f + timesFulfilledQuota * timesFulfilledQuota / 16f));
        timeUntilDeadline = totalTime * quotaDays;
        UpdateProfitQuotaCurrentTime();
    }

    /// <summary>Back to the first quota, as after being fired.</summary>
    public void ResetQuotas()
    {
        timesFulfilledQuota = 0;
        quotaFulfilled = 0;
        profitQuota = startingQuota;
        timeUntilDeadline = totalTime * quotaDays;
        UpdateProfitQuotaCurrentTime();
    }
}
