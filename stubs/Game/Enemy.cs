// Stand-in for the game: creatures (the creature base class, its type asset, its hit box, hits and causes of death).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Something a swing, stab or shot can hit.</summary>
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

/// <summary>How a player died.</summary>
public enum CauseOfDeath
{
    Unknown,
    Gravity,
    Blast
}

/// <summary>What a creature is: its name and the prefab it spawns from.</summary>
public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

/// <summary>A creature's hit box: hits on it go to the creature.</summary>
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null || mainScript.isEnemyDead)
        {
            return false;
        }
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

/// <summary>A creature: health, stuns, death and sight (it watches the nearest player it sees). It does not walk (no navigation here).</summary>
public class EnemyAI : NetworkBehaviour
{
    /// <summary>Seconds after a stun during which another stun does not take.</summary>
    private const float StunImmunity = 0.5f;

    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public float postStunInvincibilityTimer;
    public NavMeshAgent agent;
    public Transform eye;
    /// <summary>The nearest player the creature sees, looked for each frame.</summary>
    public PlayerControllerB targetPlayer;

    public virtual void Update()
    {
        targetPlayer = isEnemyDead ? null : CheckLineOfSightForClosestPlayer();
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        }
        if (postStunInvincibilityTimer > 0f)
        {
            postStunInvincibilityTimer -= Time.deltaTime;
        }
    }

    /// <summary>A hit on this client: goes straight to HitEnemy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    /// <summary>Takes force from the creature's health; at 0 it dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead || force <= 0)
        {
            return;
        }
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemy();
        }
    }

    /// <summary>Stuns for setToStunTime seconds, unless a stun has just been taken; false ends a stun.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead)
        {
            return;
        }
        if (!setToStunned)
        {
            stunNormalizedTimer = 0f;
            return;
        }
        if (postStunInvincibilityTimer > 0f)
        {
            return;
        }
        stunNormalizedTimer = Mathf.Max(stunNormalizedTimer, setToStunTime);
        postStunInvincibilityTimer = StunImmunity;
    }

    /// <summary>Marks the creature dead; destroy also removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead)
        {
            return;
        }
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        if (!destroy)
        {
            return;
        }
        if (NetworkObject != null && NetworkObject.IsSpawned)
        {
            NetworkObject.Despawn(true);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    // ---- Sight ----

    private Transform Eye(Transform eyeObject)
    {
        return eyeObject != null ? eyeObject : eye != null ? eye : transform;
    }

    /// <summary>
    /// Whether the creature sees player p: alive, within range, within width degrees of where the eye
    /// looks (or within proximity metres, in any direction), with nothing solid between.
    /// </summary>
    private bool Sees(PlayerControllerB p, Transform from, float width, float range, float proximity, int layerMask)
    {
        if (p == null || !p.isPlayerControlled || p.isPlayerDead)
        {
            return false;
        }
        Vector3 target = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position;
        Vector3 to = target - from.position;
        float distance = to.magnitude;
        if (distance >= range)
        {
            return false;
        }
        if (distance > proximity && Vector3.Angle(from.forward, to) > width)
        {
            return false;
        }
        foreach (RaycastHit hit in Physics.RaycastAll(from.position, to.normalized, distance, layerMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.collider.transform.IsChildOf(p.transform))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    private List<PlayerControllerB> Seen(float width, int range, Transform eyeObject, float proximity, int layerMask)
    {
        var seen = new List<PlayerControllerB>();
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null)
        {
            return seen;
        }
        if (layerMask == -1 && StartOfRound.Instance != null)
        {
            layerMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        }
        Transform from = Eye(eyeObject);
        foreach (PlayerControllerB p in players)
        {
            if (Sees(p, from, width, range, proximity, layerMask))
            {
                seen.Add(p);
            }
        }
        return seen;
    }

    /// <summary>The first player the creature sees, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        List<PlayerControllerB> seen = Seen(width, range, null, proximityAwareness, -1);
        return seen.Count > 0 ? seen[0] : null;
    }

    /// <summary>The nearest player the creature sees, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        PlayerControllerB best = null;
        float bestDistance = float.MaxValue;
        foreach (PlayerControllerB p in Seen(width, range, null, proximityAwareness, -1))
        {
            float d = Vector3.Distance(Eye(null).position, p.transform.position);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = p;
            }
        }
        return best;
    }

    /// <summary>Every player the creature sees, or null when it sees none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null,
        float proximityCheck = -1f, int layerMask = -1)
    {
        List<PlayerControllerB> seen = Seen(width, range, eyeObject, proximityCheck, layerMask);
        return seen.Count > 0 ? seen.ToArray() : null;
    }

    /// <summary>Fills playersArray with the players the creature sees and returns how many.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAllPlayersInLineOfSightNonAlloc(PlayerControllerB[] playersArray, float width = 45f, int range = 60,
        Transform eyeObject = null, float proximityCheck = -1f, int layerMask = -1)
    {
        List<PlayerControllerB> seen = Seen(width, range, eyeObject, proximityCheck, layerMask);
        int count = Mathf.Min(seen.Count, playersArray.Length);
        for (int i = 0; i < count; i++)
        {
            playersArray[i] = seen[i];
        }
        return count;
    }
}

/// <summary>The jester creature, with the tune it plays.</summary>
public class JesterAI : EnemyAI
{
    public AudioClip popGoesTheWeaselTheme;
}
