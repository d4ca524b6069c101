// Stand-in for the game: doors (locked doors with lock picking, and the building's entrances and exits).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>A door's lock. While a lock is picked, lockPickTimeLeft runs down and the door unlocks at 0.</summary>
public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isPickingLock;
    public float lockPickTimeLeft;
    /// <summary>Seconds a lockpicker takes on this lock.</summary>
    public float maxTimeLeft = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!isPickingLock)
        {
            return;
        }
        lockPickTimeLeft -= Time.deltaTime;
        if (lockPickTimeLeft <= 0f)
        {
            lockPickTimeLeft = 0f;
            isPickingLock = false;
            UnlockDoorSyncWithServer();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockDoor()
    {
        isLocked = false;
        isPickingLock = false;
    }

    /// <summary>Unlocks this door for everyone.</summary>
    public void UnlockDoorSyncWithServer()
    {
        if (!isLocked)
        {
            return;
        }
        UnlockDoor();
    }
}

/// <summary>A way into or out of the building; entranceId 0 is the main entrance.</summary>
public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
}
