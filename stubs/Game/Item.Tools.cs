// Stand-in for the game: the item classes with uses of their own (tools, weapons, lights, horns).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>Finds what a swing or a shot in front of a player would hit.</summary>
internal static class ItemReach
{
    /// <summary>Every hittable thing along a thick ray, nearest first, each once; the holder is left out.</summary>
    public static List<(IHittable target, float distance)> Hittables(Vector3 from, Vector3 direction, float radius, float range,
        PlayerControllerB holder)
    {
        var found = new List<(IHittable target, float distance)>();
        var seen = new HashSet<IHittable>();
        var hits = new List<RaycastHit>(Physics.SphereCastAll(from, radius, direction, range, ~0, QueryTriggerInteraction.Collide));
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || (holder != null && hit.collider.transform.IsChildOf(holder.transform)))
            {
                continue;
            }
            IHittable target = hit.collider.GetComponent<IHittable>() ?? hit.collider.GetComponentInParent<IHittable>();
            if (target != null && seen.Add(target))
            {
                found.Add((target, hit.distance));
            }
        }
        return found;
    }

    /// <summary>Where the holder looks from, and which way.</summary>
    public static Transform Eye(GrabbableObject item)
    {
        PlayerControllerB p = item.playerHeldBy;
        if (p == null)
        {
            return item.transform;
        }
        return p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
    }
}

/// <summary>A shovel: a swing is reeled up, then hits what is in front.</summary>
public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    private bool reelingUp;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || reelingUp || playerHeldBy == null)
        {
            return;
        }
        StartCoroutine(reelUpShovel());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator reelUpShovel()
    {
        reelingUp = true;
        yield return new WaitForSeconds(0.35f);
        yield return new WaitForSeconds(0.13f);
        HitShovel(!isHeld);
        yield return new WaitForSeconds(0.3f);
        reelingUp = false;
    }

    /// <summary>Hits everything within reach in front of the holder with the shovel's force.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        if (cancel || playerHeldBy == null)
        {
            return;
        }
        Transform eye = ItemReach.Eye(this);
        foreach (var (target, _) in ItemReach.Hittables(eye.position, eye.forward, 0.8f, 1.5f, playerHeldBy))
        {
            target.Hit(shovelHitForce, eye.forward, playerHeldBy, true, 1);
        }
    }
}

/// <summary>A kitchen knife: quick stabs, at most one hit every 0.43 seconds.</summary>
public class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;
    public float timeAtLastDamageDealt;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown && playerHeldBy != null)
        {
            HitKnife();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
        if (cancel || playerHeldBy == null || Time.realtimeSinceStartup - timeAtLastDamageDealt < 0.43f)
        {
            return;
        }
        Transform eye = ItemReach.Eye(this);
        var targets = ItemReach.Hittables(eye.position, eye.forward, 0.3f, 1.5f, playerHeldBy);
        if (targets.Count == 0)
        {
            return;
        }
        targets[0].target.Hit(knifeHitForce, eye.forward, playerHeldBy, true, 5);
        timeAtLastDamageDealt = Time.realtimeSinceStartup;
    }
}

/// <summary>A shotgun: two shells, a shot hits everything in front, harder the nearer it is.</summary>
public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool isReloading;
    public AudioClip[] gunShootSFX;
    private bool reloadingHere;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || isReloading || shellsLoaded <= 0)
        {
            return;
        }
        Transform eye = ItemReach.Eye(this);
        ShootGun(eye.position, eye.forward);
    }

    /// <summary>Fires one shell: everything hittable within 15 m of the line takes 5, 3 or 2 by distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        shellsLoaded = Mathf.Clamp(shellsLoaded - 1, 0, 2);
        foreach (var (target, distance) in ItemReach.Hittables(shotgunPosition, shotgunForward, 1.5f, 15f, playerHeldBy))
        {
            int damage = distance < 3.7f ? 5 : distance < 6f ? 3 : 2;
            target.Hit(damage, shotgunForward, playerHeldBy, true, 1);
        }
    }

    /// <summary>Right: load a shell from the holder's pockets, when there is room for one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemInteractLeftRight(bool right)
    {
        if (!right || isReloading || playerHeldBy == null)
        {
            return;
        }
        int ammoSlot = shellsLoaded < 2 ? FindAmmoInInventory() : -1;
        if (ammoSlot == -1)
        {
            return;
        }
        StartCoroutine(reloadGunAnimation());
    }

    private int FindAmmoInInventory()
    {
        if (playerHeldBy == null)
        {
            return -1;
        }
        GrabbableObject[] slots = playerHeldBy.ItemSlots;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] != null && slots[i] != this && slots[i].itemProperties != null && slots[i].itemProperties.itemName == "Ammo")
            {
                return i;
            }
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator reloadGunAnimation()
    {
        isReloading = true;
        reloadingHere = true;
        ReloadGunEffectsClientRpc(true);
        yield return new WaitForSeconds(0.3f);
        int ammoSlot = FindAmmoInInventory();
        if (ammoSlot != -1)
        {
            playerHeldBy.DestroyItemInSlotAndSync(ammoSlot);
            yield return new WaitForSeconds(0.95f);
            shellsLoaded = Mathf.Clamp(shellsLoaded + 1, 0, 2);
            yield return new WaitForSeconds(0.45f);
        }
        isReloading = false;
        ReloadGunEffectsClientRpc(false);
        reloadingHere = false;
    }

    /// <summary>
    /// Tells every copy of the gun that a reload starts or ends. A copy that did not run the reload
    /// itself counts the new shell here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadGunEffectsClientRpc(bool start = true)
    {
        isReloading = start;
        if (!start && !reloadingHere)
        {
            shellsLoaded = Mathf.Clamp(shellsLoaded + 1, 0, 2);
        }
    }
}

/// <summary>A stun grenade: use pulls the pin and throws it; it goes off a moment later.</summary>
public class StunGrenadeItem : GrabbableObject
{
    private bool pinPulled;
    private float explodeTimer = 2.5f;
    public bool hasExploded;
    public bool DestroyGrenade;
    public PlayerControllerB playerThrownBy;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || pinPulled || playerHeldBy == null)
        {
            return;
        }
        pinPulled = true;
        playerThrownBy = playerHeldBy;
        Transform eye = ItemReach.Eye(this);
        Vector3 land = eye.position + eye.forward * 10f;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        if (Physics.Raycast(eye.position, eye.forward, out RaycastHit wall, 10f, mask, QueryTriggerInteraction.Ignore))
        {
            land = wall.point - eye.forward * 0.3f;
        }
        playerThrownBy.DiscardHeldObject(true, null, land);
        FallToGround();
    }

    public override void Update()
    {
        base.Update();
        if (pinPulled && !hasExploded)
        {
            explodeTimer -= Time.deltaTime;
            if (explodeTimer <= 0f)
            {
                ExplodeStunGrenade(DestroyGrenade);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeStunGrenade(bool destroy = false)
    {
        if (hasExploded)
        {
            return;
        }
        hasExploded = true;
        StunExplosion(transform.position + Vector3.up * 0.2f, true, 1f, 5f);
        if (destroy)
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Stuns every living creature within 8 m of the blast for enemyStunTime seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime)
    {
        foreach (EnemyAI enemy in Object.FindObjectsOfType<EnemyAI>())
        {
            if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, explosionPosition) < 8f)
            {
                enemy.SetEnemyStunned(true, enemyStunTime);
            }
        }
    }
}

/// <summary>A flashlight: use switches the bulb on and off; it runs on its battery.</summary>
public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public float initialIntensity = 1f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
        if (flashlightBulb != null)
        {
            flashlightBulb.enabled = used;
            flashlightBulb.intensity = used ? initialIntensity : 0f;
        }
    }

    protected override void UseUpBatteries()
    {
        base.UseUpBatteries();
        ItemActivate(false, false);
    }
}

/// <summary>A jetpack: use switches the thrust on and off; it runs on its battery.</summary>
public class JetpackItem : GrabbableObject
{
    public float jetpackAcceleration = 10f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
    }
}

/// <summary>A walkie-talkie: use switches it on and off; it runs on its battery.</summary>
public class WalkieTalkie : GrabbableObject
{
    public float recordingRange = 6f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
    }
}

/// <summary>An extension ladder: use puts it up; it folds away again after 15 seconds.</summary>
public class ExtensionLadderItem : GrabbableObject
{
    private const float StandsFor = 15f;

    public bool ladderActivated;
    public float ladderTimer;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown && !ladderActivated)
        {
            ladderActivated = true;
            isBeingUsed = true;
            ladderTimer = 0f;
        }
    }

    public override void Update()
    {
        base.Update();
        if (!ladderActivated)
        {
            return;
        }
        ladderTimer += Time.deltaTime;
        if (ladderTimer >= StandsFor)
        {
            ladderActivated = false;
            isBeingUsed = false;
            ladderTimer = 0f;
        }
    }
}

/// <summary>A radar booster: use switches it on and off; its flash recharges over flashCooldown seconds.</summary>
public class RadarBoosterItem : GrabbableObject
{
    private const float FlashRecharge = 20f;

    public float flashCooldown;

    /// <summary>Flashes when switched on and recharged; then it recharges.</summary>
    public bool Flash()
    {
        if (!isBeingUsed || flashCooldown > 0f)
        {
            return false;
        }
        flashCooldown = FlashRecharge;
        return true;
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (flashCooldown > 0f)
        {
            flashCooldown = Mathf.Max(0f, flashCooldown - Time.deltaTime);
        }
    }
}

/// <summary>A lockpicker: used at a locked door, it is set on the door and picks its lock.</summary>
public class LockPicker : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || playerHeldBy == null)
        {
            return;
        }
        Transform eye = ItemReach.Eye(this);
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 2f, ~0, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        DoorLock door = hit.collider.GetComponentInParent<DoorLock>();
        if (door == null || !door.isLocked || door.isPickingLock)
        {
            return;
        }
        door.isPickingLock = true;
        door.lockPickTimeLeft = door.maxTimeLeft;
        playerHeldBy.DiscardHeldObject(true, null, hit.point);
    }
}

/// <summary>TZP-Inhalant: held down, it lets out gas and its fuel runs down.</summary>
public class TetraChemicalItem : GrabbableObject
{
    private const float EmptiesIn = 20f;

    public float fuel = 1f;
    public AudioClip releaseGasSFX;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = buttonDown && fuel > 0f;
    }

    public override void Update()
    {
        base.Update();
        if (isBeingUsed)
        {
            fuel = Mathf.Max(0f, fuel - Time.deltaTime / EmptiesIn);
            if (fuel <= 0f)
            {
                isBeingUsed = false;
            }
        }
    }
}

/// <summary>A spray can: held down, it sprays and its tank runs down.</summary>
public class SprayPaintItem : GrabbableObject
{
    private const float EmptiesIn = 25f;

    public float sprayCanTank = 1f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = buttonDown && sprayCanTank > 0f;
    }

    public override void Update()
    {
        base.Update();
        if (isBeingUsed)
        {
            sprayCanTank = Mathf.Max(0f, sprayCanTank - Time.deltaTime / EmptiesIn);
            if (sprayCanTank <= 0f)
            {
                isBeingUsed = false;
            }
        }
    }
}

/// <summary>The zap gun: a scan finds a creature in front, then it locks on and stuns it.</summary>
public class PatcherTool : GrabbableObject
{
    public AudioClip[] beginShockClips;
    public AudioClip outOfBatteriesClip;
    private bool isScanning;
    private bool isShocking;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || isScanning || isShocking)
        {
            return;
        }
        if (insertedBattery == null || insertedBattery.empty)
        {
            return;
        }
        StartCoroutine(ScanGun());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ScanGun()
    {
        isScanning = true;
        yield return new WaitForSeconds(0.4f);
        Transform eye = ItemReach.Eye(this);
        EnemyAI found = null;
        foreach (RaycastHit hit in Physics.SphereCastAll(eye.position, 1f, eye.forward, 8f, ~0, QueryTriggerInteraction.Collide))
        {
            EnemyAICollisionDetect body = hit.collider != null ? hit.collider.GetComponent<EnemyAICollisionDetect>() : null;
            if (body != null && body.mainScript != null && !body.mainScript.isEnemyDead)
            {
                found = body.mainScript;
                break;
            }
        }
        isScanning = false;
        if (found != null)
        {
            StartCoroutine(beginShockGame(found));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator beginShockGame(EnemyAI target)
    {
        isShocking = true;
        isBeingUsed = true;
        yield return new WaitForSeconds(0.8f);
        if (target != null && !target.isEnemyDead && isHeld)
        {
            target.SetEnemyStunned(true, 2f);
            yield return new WaitForSeconds(2f);
        }
        isBeingUsed = false;
        isShocking = false;
    }
}

/// <summary>A horn or other noisy prop: use plays its noise, which creatures hear.</summary>
public class NoisemakerProp : GrabbableObject
{
    public AudioClip[] noiseSFX;
    private const float NoiseRange = 60f;
    private const float NoiseLoudness = 1f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown)
        {
            return;
        }
        AudioSource source = GetComponent<AudioSource>();
        if (source != null && noiseSFX != null && noiseSFX.Length > 0)
        {
            source.PlayOneShot(noiseSFX[Random.Range(0, noiseSFX.Length)]);
        }
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.PlayAudibleNoise(transform.position, NoiseRange, NoiseLoudness);
        }
    }
}

/// <summary>A dead player's body, carried like scrap.</summary>
public class RagdollGrabbableObject : GrabbableObject
{
}
