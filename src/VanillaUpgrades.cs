/*
 * Scales the game's own items by per-item upgrade levels from the store. Effect, duration and
 * cooldown levels become multipliers, and these reach the game in three ways. A periodic Refresh
 * rewrites fields on live item instances, always starting from remembered base values. A per-frame
 * Tick gives back part of the ladder timer and part of the fuel or paint the held item uses.
 * Harmony patches change timers in postfixes or rewrite IL so that waits, shell counts and shotgun
 * hit force come from this class. Tick must be called every frame during a round; it runs Refresh
 * every 2 seconds, and Refresh rebuilds the ladder list Tick walks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CompanyRnD
{
    // Upgrades for the game's own tools, by track:
    //   effect   -> stronger (x1.25 per level above 1)
    //   duration -> lasts longer (+50% per step)
    //   cooldown -> waits take 0.8x per step
    // The tweaks are re-applied every 2 seconds.
    internal static class VanillaUpgrades
    {
        /// <summary>
        /// Time.time after which Tick calls Refresh again; it starts at 0, so the first Tick of a
        /// round refreshes at once.
        /// </summary>
        private static float nextRefresh;

        // ---------------- the multipliers ----------------
        public static float EffectLevel(string id) { return Rules.Effect(id, Store.S.Progress(id).EffectLevel); }
        /// <summary>
        /// Effect level 1 gives 1.0; level 3 gives 1.5.
        /// </summary>
        public static float Strength(string id) { return 1f + 0.25f * (EffectLevel(id) - 1f); }          // brighter, faster, farther
        /// <summary>
        /// Each duration step adds half the base time, so 2 steps give 2.0.
        /// </summary>
        public static float Lasts(string id)         { return 1f + 0.5f * Rules.Steps(id, "duration", Store.S.Progress(id).DurationLevel); }
        /// <summary>
        /// Same formula, but for an explicit level instead of the stored progress.
        /// </summary>
        public static float Lasts(GearDef g, int lvl)   { return 1f + 0.5f * Rules.Steps(g.Id, "duration", lvl); }
        /// <summary>
        /// Fraction of the original wait left: 0.8 to the power of the steps, so 2 steps give 0.64;
        /// it shrinks but never reaches 0.
        /// </summary>
        public static float TimeShare(string id)     { return Mathf.Pow(0.8f, Rules.Steps(id, "cooldown", Store.S.Progress(id).CooldownLevel)); }
        public static float TimeShare(GearDef g, int lvl){ return Mathf.Pow(0.8f, Rules.Steps(g.Id, "cooldown", lvl)); }

        /// <summary>
        /// First catalog entry whose Vanilla name matches wins; null when none does.
        /// </summary>
        private static GearDef Def(string itemName) { return Catalog.Gear.FirstOrDefault(g => g.Vanilla == itemName); }
        /// <summary>
        /// Null for a null object, missing itemProperties or an item outside the catalog; callers
        /// treat null as "leave this item alone".
        /// </summary>
        private static string IdFor(GrabbableObject o) { return o?.itemProperties != null ? Def(o.itemProperties.itemName)?.Id : null; }

        public static void Tick()
        {
            // Returning here also keeps SlowDrain from reading a missing StartOfRound.
            if (StartOfRound.Instance == null) return;     // not in a game
            if (Time.time >= nextRefresh) { nextRefresh = Time.time + 2f; Refresh(); }
            foreach (var l in ladders)
            {
                if (l == null || !l.ladderActivated) continue;
                string id = IdFor(l); if (id == null) continue;
                float m = Lasts(id);
                // If the game raises ladderTimer by deltaTime each frame, removing deltaTime * (1
                // - 1/m) leaves 1/m of each frame's advance; with m = 2 half is taken back, so the
                // ladder stays out twice as long.
                if (m > 1f) l.ladderTimer -= Time.deltaTime * (1f - 1f / m);
            }
            SlowDrain();
        }

        // Fuel and paint are drained by the held item itself; credit part of each
        // frame's loss back.
        private static GrabbableObject drainItem;
        /// <summary>
        /// Last amount seen on the held item, measured after any credit from the previous frame.
        /// </summary>
        private static float drainLast;
        private static void SlowDrain()
        {
            GrabbableObject held = StartOfRound.Instance.localPlayerController?.currentlyHeldObjectServer;
            // When the held item changes, only the new baseline is taken this frame, so no loss is
            // computed across two different items.
            if (held != drainItem) { drainItem = held; drainLast = Amount(held); return; }
            string id = IdFor(held);
            float cur = Amount(held);
            // Only a drop is credited; refills or unchanged amounts just become the new baseline.
            if (id != null && cur >= 0 && cur < drainLast) // -1: class without a supply
            {
                float m = Lasts(id);
                if (m > 1f)
                {
                    // Only 1/m of the loss is kept: drainLast 1.0, cur 0.9 and m 2 give 0.95.
                    cur = drainLast - (drainLast - cur) / m;
                    SetAmount(held, cur);
                }
            }
            // Storing the credited value means the next frame measures only new consumption.
            drainLast = cur;
        }
        private static float Amount(GrabbableObject o)
        {
            // Returns -1 for any other type, which SlowDrain uses to skip it.
            if (o is TetraChemicalItem t) return t.fuel;
            if (o is SprayPaintItem s) return s.sprayCanTank;
            return -1;
        }
        private static void SetAmount(GrabbableObject o, float v)
        {
            if (o is TetraChemicalItem t) t.fuel = v;
            else if (o is SprayPaintItem s) s.sprayCanTank = v;
        }

        // Battery items: the item's battery usage (seconds per full charge) is scaled
        // by the duration multiplier, starting from the remembered base value.
        private static readonly Dictionary<Item, float> batteryBase = new Dictionary<Item, float>();
        /// <summary>
        /// Original bulb range and initial intensity per flashlight instance, so repeated refreshes
        /// scale the base and do not compound.
        /// </summary>
        private static readonly Dictionary<int, (float range, float intensity)> lightBase = new Dictionary<int, (float range, float intensity)>();
        /// <summary>
        /// Base numbers shared by knives, jetpacks and walkie-talkies; instance IDs of live objects
        /// differ, so their entries do not collide.
        /// </summary>
        private static readonly Dictionary<int, float> numberBase = new Dictionary<int, float>();
        /// <summary>
        /// Rebuilt on every Refresh; it can hold destroyed ladders until then, which Unity's null
        /// check in Tick skips.
        /// </summary>
        private static List<ExtensionLadderItem> ladders = new List<ExtensionLadderItem>();
        private static void Refresh()
        {
            // Only catalog gear tied to a game item and having a duration track is considered for
            // battery scaling.
            foreach (var g in Catalog.Gear.Where(x => x.Vanilla != null && Catalog.AllTracks(x).Contains("duration")))
            {
                var item = StartOfRound.Instance.allItemsList?.itemsList?
                    .FirstOrDefault(i => i != null && i.itemName == g.Vanilla);
                if (item == null || !item.requiresBattery) continue;
                // The first value seen is kept per Item asset; later refreshes multiply that base,
                // not the already-scaled number.
                if (!batteryBase.TryGetValue(item, out float seconds))
                    batteryBase[item] = seconds = item.batteryUsage;
                // Base 100 seconds with Lasts 1.5 becomes 150 seconds.
                item.batteryUsage = seconds * Lasts(g.Id);
                TestLog.Log("UPGRADE", $"battery item=\"{item.itemName}\" seconds={item.batteryUsage:0} base={seconds:0}", 60f, "bat" + item.itemName);
            }
            foreach (var s in Object.FindObjectsOfType<Shovel>())
            {
                // The name check keeps other items built on Shovel unchanged.
                if (s.itemProperties?.itemName != "Shovel") continue;
                // Force is set outright from the effect level, falling back to the "v_shovel"
                // entry when the item has no catalog id.
                s.shovelHitForce = Rules.Whole(EffectLevel(IdFor(s) ?? "v_shovel"));
                TestLog.Log("UPGRADE", $"shovel force={s.shovelHitForce} swing_time_share={TimeShare("v_shovel"):0.00}", 60f, "shovel");
            }
            foreach (var k in Object.FindObjectsOfType<KnifeItem>())
            {
                string id = IdFor(k); if (id == null) continue;
                int key = k.GetInstanceID();
                if (!numberBase.TryGetValue(key, out float baseForce)) numberBase[key] = baseForce = k.knifeHitForce;
                // Adds Whole(level) minus one to the rounded base; a knife with no extra levels
                // therefore keeps its base force.
                k.knifeHitForce = Mathf.RoundToInt(baseForce) + (Rules.Whole(EffectLevel(id)) - 1);
                TestLog.Log("UPGRADE", $"knife force={k.knifeHitForce} base={baseForce:0}", 60f, "knife");
            }
            foreach (var f in Object.FindObjectsOfType<FlashlightItem>())
            {
                string id = IdFor(f); if (id == null || f.flashlightBulb == null) continue;
                int key = f.GetInstanceID();
                if (!lightBase.TryGetValue(key, out var baseline))
                    lightBase[key] = baseline = (f.flashlightBulb.range, f.initialIntensity);
                float strength = Strength(id);
                f.flashlightBulb.range = baseline.range * strength;
                f.initialIntensity = baseline.intensity * strength;
                TestLog.Log("UPGRADE", $"light item=\"{f.itemProperties.itemName}\" range={f.flashlightBulb.range:0.0} intensity={f.initialIntensity:0}", 60f, "light" + key);
                // already on: apply the new intensity right away
                if (f.flashlightBulb.enabled && f.flashlightBulb.intensity > 0)
                    f.flashlightBulb.intensity = f.initialIntensity;
            }
            foreach (var j in Object.FindObjectsOfType<JetpackItem>())
            {
                string id = IdFor(j); if (id == null) continue;
                int key = j.GetInstanceID();
                if (!numberBase.TryGetValue(key, out float baseline)) numberBase[key] = baseline = j.jetpackAcceleration;
                // Acceleration scales with Strength: a base of 10 at effect level 3 becomes 15.
                j.jetpackAcceleration = baseline * Strength(id);
                TestLog.Log("UPGRADE", $"jetpack acceleration={j.jetpackAcceleration:0.0} base={baseline:0.0}", 60f, "jet");
            }
            foreach (var w in Object.FindObjectsOfType<WalkieTalkie>())
            {
                string id = IdFor(w); if (id == null) continue;
                int key = w.GetInstanceID();
                if (!numberBase.TryGetValue(key, out float baseline)) numberBase[key] = baseline = w.recordingRange;
                // Recording range scales the same way as jetpack acceleration, from its stored
                // base.
                w.recordingRange = baseline * Strength(id);
                TestLog.Log("UPGRADE", $"walkie range={w.recordingRange:0.0} base={baseline:0.0}", 60f, "walkie");
            }
            // Snapshot of ladders for Tick, refreshed together with the other tweaks.
            ladders = Object.FindObjectsOfType<ExtensionLadderItem>().ToList();
        }

        // ---------------- the functional jobs ----------------
        // effect level -> bigger stun circle and a longer stun.
        public static float StunRadius(float lvl) { return 12f + 2f * (lvl - 1f); }
        /// <summary>
        /// Level 1 matches 12 units and 5 seconds; level 3 gives a radius of 16 and 8 seconds.
        /// </summary>
        public static float StunSeconds(float lvl) { return 5f + 1.5f * (lvl - 1f); }
        /// <summary>
        /// Runs alongside the grenade's own effect at the given point. Every living enemy closer
        /// than the radius is stunned again through Weapons.StunHere with the longer time.
        /// </summary>
        public static void OnStunGrenade(StunGrenadeItem g, Vector3 at)
        {
            if (g.itemProperties?.itemName != "Stun grenade") return;
            float lvl = EffectLevel("v_stun");
            if (lvl <= 1) return;                       // base behaviour is untouched
            TestLog.Log("STUNGRENADE", $"upgraded lvl={lvl} radius={StunRadius(lvl):0} seconds={StunSeconds(lvl):0.0}", 0f, null);
            foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
                if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, at) < StunRadius(lvl))
                    Weapons.StunHere(enemy, StunSeconds(lvl));
        }

        // Replaces the WaitForSeconds built inside an item's coroutine, shortened when the
        // coroutine belongs to the upgraded item.
        public static WaitForSeconds Wait(float seconds, object stateMachine, string id)
        {
            // The coroutine's iterator object holds the item that started it; that item decides
            // whether the upgrade applies.
            GrabbableObject owner = OwnerOf(stateMachine);
            // A coroutine owned by a different item, or one with no owner, keeps the original
            // wait.
            if (owner == null || IdFor(owner) != id) return new WaitForSeconds(seconds);
            // The zapper divides by Strength, so a 1 s wait at effect level 3 becomes 0.667 s.
            // Others multiply by TimeShare, so 1 s at 2 cooldown steps becomes 0.64 s.
            float now = id == "v_zap"
                ? seconds / Strength(id)
                : seconds * TimeShare(id);
            TestLog.Log("UPGRADE", $"wait id={id} vanilla={seconds:0.00}s now={now:0.000}s", 5f, "wait" + id + seconds);
            return new WaitForSeconds(now);
        }
        /// <summary>
        /// Cache of the owner field for each iterator type; a null result is cached too, so the
        /// lookup runs once per type.
        /// </summary>
        private static readonly Dictionary<System.Type, FieldInfo> thisFields = new Dictionary<System.Type, FieldInfo>();
        private static GrabbableObject OwnerOf(object sm)
        {
            if (sm == null) return null;
            System.Type type = sm.GetType();
            if (!thisFields.TryGetValue(type, out FieldInfo f))
                thisFields[type] = f = type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => x.Name.Contains("4__this"));
            return f?.GetValue(sm) as GrabbableObject;
        }
        /// <summary>
        /// Each "new WaitForSeconds(float)" becomes a call to Wait(float, this, id). Inside
        /// MoveNext, ldarg.0 is the iterator object, and the float is already on the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> FasterWaits(IEnumerable<CodeInstruction> code, string id)
        {
            var ctor = AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) });
            var wait = AccessTools.Method(typeof(VanillaUpgrades), nameof(Wait));
            foreach (var c in code)
            {
                if (c.opcode == OpCodes.Newobj && Equals(c.operand, ctor))
                {
                    var carry = new CodeInstruction(OpCodes.Ldarg_0);
                    // Moving labels and exception blocks makes jumps that targeted the constructor
                    // land on the new first instruction.
                    c.MoveLabelsTo(carry); c.MoveBlocksTo(carry);
                    yield return carry;                      // float already on the stack
                    yield return new CodeInstruction(OpCodes.Ldstr, id);
                    yield return new CodeInstruction(OpCodes.Call, wait);
                }
                else yield return c;
            }
        }

        // Shells per magazine: 2 plus the duration steps.
        public static int MaxShells()
        {
            // Uses the stored duration level for the shotgun.
            return Shells(Store.S.Progress("v_shotgun").DurationLevel);
        }
        public static int Shells(int durationLevel)
        {
            // Level with 0 whole steps gives 2 shells; 3 steps give 5.
            return 2 + Rules.Whole(Rules.Steps("v_shotgun", "duration", durationLevel));
        }
        // the constant 2 in Clamp(x, 2, 2) and in "shellsLoaded < 2" becomes MaxShells()
        private static IEnumerable<CodeInstruction> MoreShells(IEnumerable<CodeInstruction> code)
        {
            // A list is needed because each candidate looks at its neighbours.
            var list = code.ToList();
            var clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(int), typeof(int), typeof(int) });
            FieldInfo loaded = AccessTools.Field(typeof(ShotgunItem), nameof(ShotgunItem.shellsLoaded));
            MethodInfo max = AccessTools.Method(typeof(VanillaUpgrades), nameof(MaxShells));
            for (int i = 0; i < list.Count; i++)
            {
                // Only the short ldc.i4.2 form is matched.
                if (list[i].opcode != OpCodes.Ldc_I4_2) continue;                       // Clamp(x, 2, 2)
                // Case one: the 2 feeds straight into an int Mathf.Clamp call.
                bool clampBound = i + 1 < list.Count && list[i + 1].Calls(clamp);
                // Case two: the 2 follows a load of shellsLoaded and precedes a less-than branch.
                bool reloadCheck = i > 0 && list[i - 1].LoadsField(loaded, false)          // if (shellsLoaded < 2)
                                 && i + 1 < list.Count && (list[i + 1].opcode == OpCodes.Blt || list[i + 1].opcode == OpCodes.Blt_S);
                if (clampBound || reloadCheck)
                {
                    // The call pushes one int just like the constant it replaces, so the stack
                    // stays balanced.
                    var c = new CodeInstruction(OpCodes.Call, max);
                    list[i].MoveLabelsTo(c); list[i].MoveBlocksTo(c);
                    list[i] = c;
                }
            }
            return list;
        }

        // Shotgun hits by a player get extra force from the effect level.
        public static bool HitHarder(IHittable target, int force, Vector3 dir, PlayerControllerB by, bool sfx, int hitId)
        {
            // Hits without a player, such as those with a null attacker, keep their force.
            if (by != null)
            {
                int extra = Rules.Whole(EffectLevel("v_shotgun")) - 1;
                TestLog.Log("SHOTGUN", $"hit force={force}->{force + extra}", 0f, null);
                force += extra;
            }
            // Forwards to the target's own Hit with the same remaining arguments and returns its
            // result.
            return target.Hit(force, dir, by, sfx, hitId);
        }
        /// <summary>
        /// The static HitHarder takes the target as its first parameter, so the stack laid out for
        /// the interface call fits it unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> MoreDamage(IEnumerable<CodeInstruction> code)
        {
            var hit = AccessTools.Method(typeof(IHittable), nameof(IHittable.Hit));
            var hitHarder = AccessTools.Method(typeof(VanillaUpgrades), nameof(HitHarder));
            foreach (var c in code)
            {
                if ((c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call) && Equals(c.operand, hit))
                {
                    var n = new CodeInstruction(OpCodes.Call, hitHarder);
                    c.MoveLabelsTo(n); c.MoveBlocksTo(n);
                    yield return n;
                }
                else yield return c;
            }
        }

        // ---------------- stock copies of the game's own items ----------------
        public static readonly List<(string name, int weight)> Stock = new List<(string name, int weight)>();
        /// <summary>
        /// Set once copies are made, so later calls in the session do nothing.
        /// </summary>
        private static bool stockMade;
        /// <summary>
        /// For each catalog item tied to a game item with a price, clones its network prefab and
        /// Item asset under a "(stock)" name and registers the copy. It records the name and
        /// original price in Stock.
        /// </summary>
        public static void MakeStockCopies(List<GameObject> prefabs)
        {
            if (stockMade || !Plugin.Settings.BuyStockVersion.Value) return;
            stockMade = true;
            foreach (var g in Catalog.Gear.Where(x => x.Vanilla != null))
            {
                var proto = prefabs.FirstOrDefault(p => p.GetComponent<GrabbableObject>()?.itemProperties?.itemName == g.Vanilla);
                if (proto == null) continue;
                Item stockProto = proto.GetComponent<GrabbableObject>().itemProperties;
                if (stockProto.creditsWorth <= 0) continue;  // free items get no stock copy
                // The copy gets its own prefab name per catalog id so it registers separately from
                // the original.
                GameObject prefab = NetworkPrefabs.CloneNetworkPrefab(proto, $"CompanyRnD_stock_{g.Id}");
                prefab.AddComponent<Findable>();
                // A fresh Item instance, so renaming it leaves the original asset untouched.
                Item stock = Object.Instantiate(stockProto);
                stock.name = $"CompanyRnD_stock_{g.Id}Item";
                stock.itemName = $"{g.Vanilla} (stock)";
                stock.spawnPrefab = prefab;
                // Prefab and Item point at each other, so spawning and scanning both use the stock
                // copy.
                prefab.GetComponent<GrabbableObject>().itemProperties = stock;
                // Inactive children are included, so every scan node shows the new name.
                foreach (var node in prefab.GetComponentsInChildren<ScanNodeProperties>(true))
                    node.headerText = stock.itemName;
                Items.RegisterItem(stock);
                Stock.Add((stock.itemName, stockProto.creditsWorth));
            }
        }

        // ---------------- patches ----------------
        [HarmonyPatch(typeof(DoorLock), "Update")]
        internal static class LockPickPatch
        {
            /// <summary>
            /// If the game lowers lockPickTimeLeft by deltaTime, this extra removal makes picking
            /// 1/share times as fast; share 0.8 gives 1.25x.
            /// </summary>
            private static void Postfix(DoorLock __instance)
            {
                if (!__instance.isPickingLock || __instance.lockPickTimeLeft <= 0f) return;
                float share = TimeShare("v_lockpicker");
                if (share < 1f)
                {
                    __instance.lockPickTimeLeft -= Time.deltaTime * (1f / share - 1f);
                    TestLog.Log("UPGRADE", $"lockpick speed={1f / share:0.00}x time_left={__instance.lockPickTimeLeft:0.0}", 2f, "lock");
                }
            }
        }

        [HarmonyPatch(typeof(RadarBoosterItem), "Update")]
        internal static class RadarFlashPatch
        {
            private static void Postfix(RadarBoosterItem __instance)
            {
                // Only boosters in the catalog with a cooldown still running are sped up.
                if (__instance.flashCooldown <= 0f || IdFor(__instance) == null) return;
                float share = TimeShare("v_radar");
                if (share < 1f)
                {
                    // Clamped so the cooldown never goes below 0.
                    __instance.flashCooldown = Mathf.Max(0f, __instance.flashCooldown - Time.deltaTime * (1f / share - 1f));
                    TestLog.Log("UPGRADE", $"radar flash_cooldown={__instance.flashCooldown:0.0} speed={1f / share:0.00}x", 2f, "radar");
                }
            }
        }

        [HarmonyPatch(typeof(KnifeItem), "HitKnife")]
        internal static class KnifePatch
        {
            /// <summary>
            /// Runs after each knife swing's own hit handling.
            /// </summary>
            private static void Postfix(KnifeItem __instance)
            {
                string id = IdFor(__instance);
                if (id == null) return;
                // a hit was just dealt: move its time back so the next one comes sooner
                if (Mathf.Abs(__instance.timeAtLastDamageDealt - Time.realtimeSinceStartup) < 0.001f)
                    __instance.timeAtLastDamageDealt -= 0.43f * (1f - TimeShare(id));
                TestLog.Log("UPGRADE", $"knife next_hit_after={0.43f * TimeShare(id):0.000}s", 0f, null);
            }
        }

        [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
        internal static class ShellsShoot
        {
            /// <summary>
            /// Shell count is rewritten first, then the hit calls.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) { return MoreDamage(MoreShells(c)); }
        }

        [HarmonyPatch(typeof(ShotgunItem), "ItemInteractLeftRight")]
        internal static class ShellsReloadCheck
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) { return MoreShells(c); }
        }

        [HarmonyPatch(typeof(ShotgunItem), "ReloadGunEffectsClientRpc")]
        internal static class ShellsReloadRpc
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) { return MoreShells(c); }
        }

        [HarmonyPatch]
        internal static class ShellsReloadAnim
        {
            /// <summary>
            /// ShotgunReloadPatch transpiles the same MoveNext as well; both rewrites apply to it.
            /// </summary>
            private static MethodBase TargetMethod() { return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ShotgunItem), "reloadGunAnimation")); }
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) { return MoreShells(c); }
        }

        [HarmonyPatch]
        internal static class ZapScanPatch
        {
            /// <summary>
            /// The zapper's scan coroutine gets shorter waits from its effect level.
            /// </summary>
            private static MethodBase TargetMethod() { return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PatcherTool), "ScanGun")); }
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) { return FasterWaits(code, "v_zap"); }
        }

        [HarmonyPatch]
        internal static class ZapLockOnPatch
        {
            /// <summary>
            /// The zapper's lock-on coroutine is shortened the same way.
            /// </summary>
            private static MethodBase TargetMethod() { return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PatcherTool), "beginShockGame")); }
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) { return FasterWaits(code, "v_zap"); }
        }

        [HarmonyPatch]
        internal static class ShovelSwingPatch
        {
            /// <summary>
            /// Shovel swing wind-up waits are cut by the shovel's cooldown steps.
            /// </summary>
            private static MethodBase TargetMethod() { return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Shovel), "reelUpShovel")); }
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) { return FasterWaits(code, "v_shovel"); }
        }

        [HarmonyPatch]
        internal static class ShotgunReloadPatch
        {
            private static MethodBase TargetMethod() { return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ShotgunItem), "reloadGunAnimation")); }
            /// <summary>
            /// Reload animation waits are cut by the shotgun's cooldown steps.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) { return FasterWaits(code, "v_shotgun"); }
        }
    }
}
