using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace CompanyRnD
{
    // Diagnostic log for playtests: one config switch, one log prefix ([RNDTEST]), inert while off.
    internal static class TestLog
    {
        static string session;

        static string KeptPath => Path.Combine(BepInEx.Paths.BepInExRootPath, "CompanyRnD-tests.log");
        /// <summary>
        /// Compared with true so a missing config or setting counts as off.
        /// </summary>
        public static bool On => Plugin.Settings?.TestLog?.Value == true;

        public static void Log(string area, string what, float every = 0f, string key = null)
        {
            if (!On) return;
            if (every > 0f)
            {
                // The key is prefixed with the area, so equal keys in different areas are
                // throttled separately. Without a key, the message text itself is the key.
                key = area + ":" + (key ?? what);
                // Example: with every = 0.5 and a line logged at t = 10.0, a call at 10.3 is
                // dropped and one at 10.5 is logged. Real time is used, so a paused or slowed game
                // does not change the spacing.
                if (lastAt.TryGetValue(key, out var last) && Time.realtimeSinceStartup - last < every) return;
                lastAt[key] = Time.realtimeSinceStartup;
            }
            string line = $"[RNDTEST] t={Time.realtimeSinceStartup:0.0} {(Net.IsHost ? "host" : "client")} {area} {what}";
            Plugin.Log.LogInfo(line);
            // Also kept in a file of its own, with a header line per session.
            try
            {
                // Static, so the header is written once per game run. The file is only ever
                // appended to, never truncated.
                if (session == null)
                {
                    session = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    File.AppendAllText(KeptPath, "\n===== session " + session + " =====\n");
                }
                File.AppendAllText(KeptPath, $"{DateTime.Now:HH:mm:ss} {line}\n");
            }
            catch (Exception) { }
        }

        static readonly Dictionary<string, float> lastAt = new Dictionary<string, float>();

        public static string P(Vector3 v) => $"({v.x:0.0},{v.y:0.0},{v.z:0.0})";
        public static string E(EnemyAI e) => e == null ? "none" : $"{e.enemyType?.enemyName ?? e.name}#{e.NetworkObjectId}";

        // Start-of-session facts, written with the switch on.
        public static void Startup()
        {
            if (!On) return;
            Log("STARTUP", $"version={Plugin.Version} bundle={Stations.Bundle != null} gear={Catalog.Gear.Count}");
            // Counts only methods that carry at least one patch owned by this plugin's Guid.
            int patched = HarmonyLib.Harmony.GetAllPatchedMethods()
                .Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners?.Contains(Plugin.Guid) == true);
            Log("STARTUP", $"harmony_patched_methods={patched}");
        }

        // Per-item hold detail, called from the local player's tracker. Only fires when the held object
        // changes, so the volume is small. Renderers are counted with inactive children included;
        // visible_renderers counts the enabled, active ones, and pink flags a material whose shader is
        // not supported.
        public static void TickHeld(PlayerControllerB p)
        {
            if (!On || p == null) return;
            var held = p.currentlyHeldObjectServer;
            // lastHeld is shared by every caller. Dropping an item resets it to null, so picking
            // the same item up again logs again.
            if (held == lastHeld) return;
            lastHeld = held;
            if (held == null) return;
            var gear = held as GearItem;
            var renders = held.GetComponentsInChildren<Renderer>(true);
            Log("HOLD", "item=\"" + held.itemProperties?.itemName + "\" gear=" + (gear != null ? gear.GearId : "-")
                + " uses=" + (gear != null ? gear.UsesLeft.ToString() : "-")
                + " " + $"renderers={renders.Length} visible_renderers={renders.Count(r=>r.enabled && r.gameObject.activeInHierarchy)} "
                + $"pink={renders.Any(r => r.sharedMaterials.Any(m => m != null && m.shader != null && !m.shader.isSupported))} carry_weight={p.carryWeight:0.00}");
        }

        static GrabbableObject lastHeld;

        // Enemy hits: force, health before the hit, the weapon held and whether the enemy was frozen.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
        internal static class EnemyHitLog
        {
            /// <summary>
            /// Runs as a prefix so enemyHP is read before the hit is applied.
            /// </summary>
            static void Prefix(EnemyAI __instance, int force, PlayerControllerB playerWhoHit)
            {
                if (!On || __instance == null) return;
                var held = playerWhoHit?.currentlyHeldObjectServer?.itemProperties?.itemName ?? "none";
                Log("DAMAGE", $"enemy={E(__instance)} force={force} hp_before={__instance.enemyHP} weapon=\"{held}\" frozen={FreezeRay.IsFrozen(__instance)}");
            }
        }

        // Enemy death, whatever killed it.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.KillEnemy))]
        internal static class EnemyDeathLog
        {
            static void Prefix(EnemyAI __instance, bool destroy)
            {
                if (On) Log("DAMAGE", $"enemy_killed={E(__instance)} destroy={destroy}");
            }
        }

        // Stuns, at most one line per enemy every half second.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetEnemyStunned))]
        internal static class StunLog
        {
            static void Postfix(EnemyAI __instance, bool setToStunned, float setToStunTime)
            {
                // Runs as a postfix so the timer shows the stun just set. The throttle key is the
                // enemy, so each enemy gets its own half second.
                if (On && setToStunned) Log("STUN", $"enemy={E(__instance)} seconds={setToStunTime:0.0} timer={__instance.stunNormalizedTimer:0.00}", every: 0.5f, key: E(__instance));
            }
        }

        // Damage taken by the local player, with the upgrade levels that bear on it.
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        internal static class PlayerDamageLog
        {
            /// <summary>
            /// Runs after the other prefixes, so it sees the damage value as they left it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(PlayerControllerB __instance, int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
            {
                // DamagePlayer can run on other player objects too; only the local player is
                // logged.
                if (!On || __instance != GameNetworkManager.Instance?.localPlayerController) return;
                Log("PLAYER", $"damage_taken={damageNumber} fall={fallDamage} cause={causeOfDeath} hp={__instance.health} plating={Effects.LevelOf(__instance,"plating")} featherfall={Effects.LevelOf(__instance,"featherfall")}");
            }
        }

        // Local player death, with cause and position.
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        internal static class PlayerDeathLog
        {
            static void Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
            {
                if (On && __instance == GameNetworkManager.Instance?.localPlayerController)
                    Log("PLAYER", $"died cause={causeOfDeath} at={P(__instance.transform.position)}");
            }
        }

        // Mine detonations, and whether the mine carries our own trigger.
        [HarmonyPatch(typeof(Landmine), nameof(Landmine.Detonate))]
        internal static class MineLog
        {
            static void Prefix(Landmine __instance)
            {
                // Looks at the mine object and its parents for the trigger component.
                if (On) Log("MINE", $"detonated at={P(__instance.transform.position)} ours={__instance.GetComponentInParent<Weapons.EnemyTripsMine>() != null}");
            }
        }

        // Mine armed or disarmed.
        [HarmonyPatch(typeof(Landmine), nameof(Landmine.ToggleMineEnabledLocalClient))]
        internal static class MineToggleLog
        {
            static void Postfix(Landmine __instance, bool enabled)
            {
                if (On) Log("MINE", $"armed={enabled} at={P(__instance.transform.position)}");
            }
        }

        // Turret switched on or off.
        [HarmonyPatch(typeof(Turret), nameof(Turret.ToggleTurretEnabledLocalClient))]
        internal static class TurretToggleLog
        {
            static void Postfix(Turret __instance, bool enabled)
            {
                if (On) Log("TURRET", $"active={enabled} at={P(__instance.transform.position)}");
            }
        }

        // Door unlocks.
        [HarmonyPatch(typeof(DoorLock), nameof(DoorLock.UnlockDoor))]
        internal static class DoorLog
        {
            static void Prefix(DoorLock __instance)
            {
                if (On) Log("DOOR", "unlocked at=" + P(__instance.transform.position));
            }
        }

        // Shotgun shots with the shells left after the shot.
        [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
        internal static class ShotLog
        {
            static void Postfix(ShotgunItem __instance)
            {
                // Runs as a postfix, so shellsLoaded is the count left after the shot.
                if (On) Log("SHOTGUN", $"fired shells_left={__instance.shellsLoaded} max={VanillaUpgrades.MaxShells()} holder={(__instance.playerHeldBy != null ? "player" : "none (nutcracker or a misfire)")}");
            }
        }

        // Shotgun reloads.
        [HarmonyPatch(typeof(ShotgunItem), "ReloadGunEffectsClientRpc")]
        internal static class ReloadLog
        {
            static void Postfix(ShotgunItem __instance)
            {
                if (On) Log("SHOTGUN", $"reloaded shells={__instance.shellsLoaded} max={VanillaUpgrades.MaxShells()}");
            }
        }
    }
}
