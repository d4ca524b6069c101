// Stand-in for the game: traps (turrets, landmines and the terminal codes that switch them off).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>A turret: on or off. (It does not aim or fire here.)</summary>
public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public Transform centerPoint;
    public Transform turretRod;

    public void ToggleTurretServerRpc(bool enabled)
    {
        ToggleTurretEnabledLocalClient(enabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleTurretEnabledLocalClient(bool enabled)
    {
        turretActive = enabled;
    }
}

/// <summary>A landmine: armed or not; once it has gone off it stays spent.</summary>
public class Landmine : NetworkBehaviour
{
    private const float KillRange = 2f;
    private const float DamageRange = 5f;
    private const int Damage = 50;

    public bool mineActivated = true;
    public bool hasExploded;
    public AudioClip mineDeactivate;

    public void ToggleMineServerRpc(bool enable)
    {
        ToggleMineEnabledLocalClient(enable);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleMineEnabledLocalClient(bool enabled)
    {
        if (hasExploded)
        {
            return;
        }
        mineActivated = enabled;
    }

    public void ExplodeMineServerRpc()
    {
        Detonate();
    }

    /// <summary>Goes off: spent from now on, and everything near is caught in the blast.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate()
    {
        if (hasExploded)
        {
            return;
        }
        hasExploded = true;
        mineActivated = false;
        SpawnExplosion(transform.position + Vector3.up * 0.3f, true, KillRange, DamageRange, Damage, 0f);
    }

    /// <summary>
    /// A blast: players within killRange die and creatures there are killed; further out, within
    /// damageRange, players take nonLethalDamage and creatures take a hit of force 1.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f)
    {
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (PlayerControllerB p in players)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead)
                {
                    continue;
                }
                Vector3 away = p.transform.position - explosionPosition;
                float d = away.magnitude;
                if (d < killRange)
                {
                    p.KillPlayer(away.normalized * physicsForce, true, CauseOfDeath.Blast);
                }
                else if (d < damageRange)
                {
                    p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
                }
            }
        }
        foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
        {
            if (enemy.isEnemyDead)
            {
                continue;
            }
            float d = Vector3.Distance(enemy.transform.position, explosionPosition);
            if (d < killRange)
            {
                enemy.KillEnemy();
            }
            else if (d < damageRange)
            {
                enemy.HitEnemyOnLocalClient(1, enemy.transform.position - explosionPosition);
            }
        }
    }
}

/// <summary>A terminal code on a trap: called from the terminal, it switches the trap off.</summary>
public class TerminalAccessibleObject : NetworkBehaviour
{
    public void CallFunctionFromTerminal()
    {
        Turret turret = GetComponentInParent<Turret>() ?? GetComponentInChildren<Turret>(true);
        if (turret != null)
        {
            turret.ToggleTurretServerRpc(false);
        }
        Landmine mine = GetComponentInParent<Landmine>() ?? GetComponentInChildren<Landmine>(true);
        if (mine != null)
        {
            mine.ToggleMineServerRpc(false);
        }
    }
}
