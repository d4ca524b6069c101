// Stand-in for the game: items (the Item asset, the item list, batteries, scan nodes and the grabbable object).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>What an item is: its name, value range, weight, looks and how it is held.</summary>
public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public float batteryUsage;
    public bool saveItemVariable;
    public bool canBeGrabbedBeforeGameStart;
    public bool disallowUtilitySlot;
    public bool itemSpawnsOnGround;
    public GameObject spawnPrefab;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();

    // Looks and sounds.
    public Sprite itemIcon;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
    public AudioClip[] clinkAudios;

    // How it is held and how it lies on the floor.
    public string grabAnim;
    public string useAnim;
    public float grabAnimationTime;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
    public float floorYOffset;
}

/// <summary>Every item the game knows.</summary>
public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

/// <summary>A kind of spot where scrap may spawn.</summary>
public class ItemGroup : ScriptableObject
{
}

/// <summary>An item's battery: charge from 0 to 1.</summary>
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

/// <summary>What the scanner shows for a thing.</summary>
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
}

/// <summary>Anything a player can pick up.</summary>
public class GrabbableObject : NetworkBehaviour
{
    /// <summary>Seconds a drop takes to reach the floor.</summary>
    private const float FallSeconds = 0.3f;

    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isPocketed;
    public bool isBeingUsed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public MeshRenderer mainObjectRenderer;
    public int scrapValue;
    public bool scrapPersistedThroughRounds;
    public bool isInShipRoom;
    public bool isInElevator;
    public Battery insertedBattery;

    // Falling to the floor: targetFloorPosition is in the parent's space (world space without one).
    public float fallTime = 1f;
    public Vector3 targetFloorPosition;

    /// <summary>A copy made from a prefab gets a battery of its own, not the prefab's.</summary>
    private void Awake()
    {
        if (insertedBattery != null)
        {
            insertedBattery = new Battery(insertedBattery.empty, insertedBattery.charge);
        }
    }

    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null)
        {
            insertedBattery = new Battery(false, 1f);
        }
        // A fresh item that has not been placed drops to the floor below it; only the level's own, made before the ship lands, is just spawned.
        if (!isHeld && fallTime < 1f)
        {
            FallToGround(false, StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded);
        }
    }

    public virtual void Update()
    {
        if (!isHeld && parentObject == null && fallTime < 1f)
        {
            // Each frame covers its share of the way still left, so the item lands when fallTime reaches 1.
            float before = fallTime;
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / FallSeconds);
            float share = (fallTime - before) / (1f - before);
            transform.localPosition = Vector3.Lerp(transform.localPosition, targetFloorPosition, share);
            // On the floor it lies the way its item rests, keeping only its heading.
            Vector3 rest = itemProperties != null ? itemProperties.restingRotation : Vector3.zero;
            transform.rotation = Quaternion.Euler(rest.x, transform.eulerAngles.y, rest.z);
        }
        // A battery runs down while the item is in use (batteryUsage is the seconds a full charge lasts); an empty one stops it.
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && insertedBattery != null
            && itemProperties.batteryUsage > 0f)
        {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            if (insertedBattery.charge <= 0f)
            {
                insertedBattery.empty = true;
                UseUpBatteries();
            }
        }
    }

    /// <summary>A held or pocketed item follows the hand that holds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (parentObject == null)
        {
            return;
        }
        Vector3 offset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
        Vector3 turn = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
        transform.rotation = parentObject.rotation * Quaternion.Euler(turn);
        transform.position = parentObject.position + parentObject.rotation * offset;
    }

    /// <summary>Drops the item onto the floor below it, or beside it with randomizePosition.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool randomizePosition = false, bool justSpawned = false)
    {
        fallTime = 0f;
        Vector3 from = transform.position;
        if (randomizePosition)
        {
            Vector2 aside = Random.insideUnitCircle * 0.5f;
            from += new Vector3(aside.x, 0f, aside.y);
        }
        Vector3 floor = from;
        float best = float.MaxValue;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        foreach (RaycastHit hit in Physics.RaycastAll(from + Vector3.up * 0.1f, Vector3.down, 80f, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= best)
            {
                continue;
            }
            best = hit.distance;
            floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        }
        Transform parent = transform.parent;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>What the item does when used; used is the state it is switched to.</summary>
    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    /// <summary>The item's secondary use, left or right.</summary>
    public virtual void ItemInteractLeftRight(bool right)
    {
    }

    /// <summary>The holder presses use: the item is activated, and an item with a battery answers an empty one itself.</summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (deactivated)
        {
            return;
        }
        ItemActivate(buttonDown ? !isBeingUsed : isBeingUsed, buttonDown);
    }

    /// <summary>Called when the battery runs out: the item stops being used.</summary>
    protected virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
        {
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
        }
    }

    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null)
        {
            node.subText = "Value: $" + setValueTo;
        }
    }

    /// <summary>Sets the battery charge from a percentage.</summary>
    public void SyncBatteryServerRpc(int charge)
    {
        float c = Mathf.Clamp01(charge / 100f);
        insertedBattery = new Battery(c <= 0f, c);
    }

    /// <summary>Takes this item out of the holder's hands and out of the world.</summary>
    public void DestroyObjectInHand(PlayerControllerB playerHolding)
    {
        if (playerHolding != null)
        {
            for (int i = 0; i < playerHolding.ItemSlots.Length; i++)
            {
                if (playerHolding.ItemSlots[i] == this)
                {
                    playerHolding.ItemSlots[i] = null;
                }
            }
            if (playerHolding.currentlyHeldObjectServer == this)
            {
                playerHolding.currentlyHeldObjectServer = null;
            }
        }
        isHeld = false;
        isPocketed = false;
        playerHeldBy = null;
        parentObject = null;
        deactivated = true;
        Object.Destroy(gameObject);
    }
}

/// <summary>A plain item with no use of its own.</summary>
public class PhysicsProp : GrabbableObject
{
}
