using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD
{
    // Everything the player can carry. The hammer, the grenades and the mine are made
    // from vanilla items rather than drawn by hand:
    // - Shovel -> Breaching Hammer. A Shovel already does damage and carries swings through
    //   its own item state, so the hammer is the vanilla tool with new stats and its own model.
    // - Stun grenade -> Frag grenade, same trick, with a real explosion instead of the flash.
    // - Stun grenade -> Portable mine: when it goes off it sets down the game's own landmine
    //   near where it landed.
    internal static class Weapons
    {
        public const string HammerName = "Breaching Hammer";
        public const string FragName = "Frag Grenade";
        public const string MineName = "Portable Mine";

        private static bool made;
        static bool fragExploding;
        static GameObject minePrefab; // the game's own Landmine, to set down on purpose

        public static AudioClip ShotClip, ZapClip, EmptyClip;
        private static void MakeCopies()
        {
            if (made) return;
            var all = NetworkManager.Singleton?.NetworkConfig?.Prefabs;
            if (all == null) { Plugin.Log.LogWarning("Weapons: network prefab list not ready; hammer and grenades unavailable"); return; }
            // Direct prefabs and prefab lists are merged. Nulls are dropped, and Distinct keeps a
            // prefab listed in both only once.
            var stock = (all.Prefabs ?? new System.Collections.Generic.List<NetworkPrefab>())
                .Concat(all.NetworkPrefabsLists?.Where(l => l != null).SelectMany(l => l.PrefabList) ?? Enumerable.Empty<NetworkPrefab>())
                .Select(p => p?.Prefab).Where(p => p != null).Distinct().ToList();
            // Set only after the prefab list exists: if the list was not ready, a later call tries
            // again. Once set, copies are never made twice, even if some originals were missing.
            made = true;

            VanillaUpgrades.MakeStockCopies(stock);
            foreach (var c in copies)
            {
                // Matched by item name, first match. The frag and the mine both copy the same stun
                // grenade.
                var original = stock.FirstOrDefault(p => p.GetComponent<GrabbableObject>()?.itemProperties?.itemName == c.From);
                if (original == null) { Plugin.Log.LogWarning("Weapons: no vanilla '" + c.From + "' to copy for " + c.Name); continue; }

                var prefab = NetworkPrefabs.CloneNetworkPrefab(original, "CompanyRnD_" + c.GearId);
                prefab.AddComponent<Findable>();

                // Its own properties asset (CloneNetworkPrefab gives the prefab its own GrabbableObject,
                // but shares the scriptable object with the item), named for us and with a price.
                var props = Object.Instantiate(original.GetComponent<GrabbableObject>().itemProperties);
                props.name = "CompanyRnD_" + c.GearId + "Item";
                props.itemName = c.Name;
                // Spawning this item creates the copy, not the vanilla prefab.
                props.spawnPrefab = prefab;
                props.isScrap = false;
                props.creditsWorth = 0;
                // The clone gets the new asset and the vanilla item keeps its own, so the Shovel
                // is not renamed.
                prefab.GetComponent<GrabbableObject>().itemProperties = props;

                // The prefab carries a copy of the original's own scan nodes (a shovel's, say,
                // reading "Shovel"). Name them for us instead.
                foreach (var node in prefab.GetComponentsInChildren<ScanNodeProperties>(true)) node.headerText = c.Name;
                // A copy without one gets its own, on the ScanNode layer, so it can be scanned.
                if (prefab.GetComponentInChildren<ScanNodeProperties>(true) == null)
                {
                    var node = new GameObject("ScanNode");
                    node.transform.SetParent(prefab.transform, false);
                    var layer = LayerMask.NameToLayer("ScanNode");
                    // NameToLayer returns -1 for an unknown layer. The node then stays on its
                    // default layer.
                    if (layer >= 0) node.layer = layer;
                    var range = node.AddComponent<BoxCollider>();
                    range.isTrigger = true;
                    range.size = Vector3.one * 0.4f;
                    var scan = node.AddComponent<ScanNodeProperties>();
                    scan.headerText = c.Name;
                    scan.subText = "Company R&D gear";
                    scan.nodeType = 0;
                    scan.maxRange = 13;
                    scan.minRange = 1;
                    scan.requiresLineOfSight = true;
                }

                if (UseModel(prefab, c)) props.verticalOffset += c.Lift; // sits where the copied box sat
                else
                    // Fallback: recolour the copy.
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.sharedMaterials = r.sharedMaterials.Select(m => Tint(m, c.Tint)).ToArray();

                var grenade = prefab.GetComponent<StunGrenadeItem>();
                if (grenade != null) grenade.DestroyGrenade = true;

                if (c.GearId == "hammer")
                {
                    var shovel = prefab.GetComponent<Shovel>();
                    if (shovel != null) shovel.shovelHitForce = 2;
                    // Max never makes the copy lighter than the shovel it came from.
                    props.weight = Mathf.Max(props.weight, 1.12f); // heavy in the hand, like a sledge
                }

                Items.RegisterItem(props);
                c.Item = props; c.Prefab = prefab;
                Plugin.Log.LogInfo("Made " + c.Name + " from the vanilla " + c.From + ".");
            }
        }
        private static bool UseModel(GameObject go, Copy c)
        {
            var model = Stations.Bundle?.LoadAsset<GameObject>("CompanyRnD_Prop_" + c.Model);
            if (model == null) { Plugin.Log.LogWarning(c.Name + ": no model " + c.Model + "; using a recoloured " + c.From); return false; }

            // Measure the prefab's own meshes through a visual copy, then the model's.
            var probe = Stations.VisualCopy(go);
            var wanted = UsableItems.MeshBounds(probe);
            Object.DestroyImmediate(probe);
            var look = Object.Instantiate(model);
            var found = UsableItems.MeshBounds(look);
            // Both measurements must exist. The original renderers are removed only after this
            // check, so on failure the tint fallback still has meshes to recolour.
            if (wanted == null || found == null) { Object.DestroyImmediate(look); return false; }

            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer) Object.DestroyImmediate(r, true);

            look.name = "Look";
            look.transform.SetParent(go.transform, false);
            var host = go.transform.localScale; // divided out so the size is independent of it
            // The look is a child, so its local position is multiplied by the parent scale.
            // Dividing first keeps it on the mesh centre: centre y 0.3 with host scale 2 gives
            // local y 0.15.
            look.transform.localPosition = new Vector3(wanted.Value.center.x / host.x, wanted.Value.center.y / host.y, wanted.Value.center.z / host.z);
            look.transform.localRotation = Quaternion.Euler(c.Turn);
            // Fits the model's longest side to the original's, then applies Size. For example,
            // wanted 1.2, found 0.4, Size 0.6 and host x 1 give a scale of 1.8.
            look.transform.localScale = Vector3.one * (Longest(wanted.Value.size) / Longest(found.Value.size) * c.Size / host.x);
            // The model takes the item's layer so it is drawn and hit like the item.
            foreach (var t in look.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = go.layer;
            // Null if the model has only skinned meshes.
            go.GetComponent<GrabbableObject>().mainObjectRenderer = look.GetComponentInChildren<MeshRenderer>();
            return true;
        }
        /// <summary>
        /// The floor of 0.001 keeps the divisor in UseModel above zero for flat or empty bounds.
        /// </summary>
        private static float Longest(Vector3 v) => Mathf.Max(0.001f, v.x, v.y, v.z);
        private static Material Tint(Material src, Color tint)
        {
            if (src == null) return null;
            // The material is copied so the vanilla material is untouched. Materials without
            // _BaseColor are copied but not tinted.
            var m = new Material(src) { name = src.name + "_rnd" };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", src.GetColor("_BaseColor") * tint);
            return m;
        }
        public static bool IsCopy(string itemName) => copies.Any(c => c.Name == itemName);
        static bool Is(GrabbableObject g, string name) => g != null && g.itemProperties != null && g.itemProperties.itemName == name;
        static float Level(string gearId) => Rules.Effect(gearId, Store.S.Progress(gearId).EffectLevel);

        // A grenade we discard after it goes off (the mine, the frag) is hidden at once:
        // every renderer and collider off, then despawned later by the host.
        static void Vanish(GrabbableObject g)
        {
            if (g == null) return;
            foreach (var r in g.GetComponentsInChildren<Renderer>()) r.enabled = false;
            g.grabbable = false; g.grabbableToEnemies = false;
            foreach (var c in g.GetComponentsInChildren<Collider>()) c.enabled = false;
            TestLog.Log("GRENADE", $"vanished item=\"{g.itemProperties?.itemName}\" held={g.isHeld}");
            // Only the host despawns, two seconds later. If it was picked up or already despawned
            // by then, it is left alone.
            if (Net.IsHost) StartOfRound.Instance.StartCoroutine(DespawnLater(g, 2.0f));
        }
        private static IEnumerator DespawnLater(GrabbableObject g, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned && !g.isHeld) g.NetworkObject.Despawn(true);
        }

        // Where a mine should go: where it landed if it was thrown clear of its thrower,
        // otherwise a little ahead of the thrower's feet.
        private static Vector3 SafeSpot(StunGrenadeItem g)
        {
            var at = g.transform.position;
            var thrower = g.playerThrownBy ?? g.playerHeldBy;
            if (thrower == null) return at;
            var feet = thrower.transform.position;

            // A thrown mine comes to rest wherever physics puts it; one that goes off in the
            // hand or right at the thrower's feet is moved ahead.
            if (!g.isHeld && Vector3.Distance(new Vector3(at.x, feet.y, at.z), feet) > 2f)
            {
                TestLog.Log("MINE", $"lands_where_thrown at={TestLog.P(at)} from_player={Vector3.Distance(at, feet):0.0}");
                return at;
            }
            TestLog.Log("MINE", $"moved_ahead held={g.isHeld} landed={TestLog.P(at)} player={TestLog.P(feet)}");

            // Flattened to the floor plane. Looking straight up or down leaves a zero vector, and
            // the spot falls at the feet.
            var fwd = Vector3.ProjectOnPlane(thrower.transform.forward, Vector3.up).normalized;
            float gap = 2.5f;
            if (Physics.Raycast(feet + Vector3.up * 0.5f, fwd, out var hit, gap, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                gap = Mathf.Max(1.3f, hit.distance - 0.4f);
            // Raised 0.3 m so PlaceMine's downward ray starts above the floor.
            return feet + fwd * gap + Vector3.up * 0.3f;
        }

        // Host-only: sets the game's own landmine down at a spot.
        public static void PlaceMine(Vector3 at)
        {
            if (!Net.IsHost) return;
            if (minePrefab == null) minePrefab = TrapItems.Prefab<Landmine>();
            if (minePrefab == null) { Plugin.Log.LogWarning("Portable Mine: no landmine found in the game's moons"); return; }

            var container = RoundManager.Instance?.mapPropsContainer != null ? RoundManager.Instance.mapPropsContainer.transform : null;
            // Snap it to the floor.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                at = hit.point;
            TestLog.Log("MINE", "placed at=" + TestLog.P(at));

            var mine = Object.Instantiate(minePrefab, at, Quaternion.identity, container);
            mine.GetComponent<NetworkObject>().Spawn(destroyWithScene: true);
            // Added only on the host, since only the host runs PlaceMine, so each enemy check and
            // trigger happens once.
            mine.AddComponent<EnemyTripsMine>();
            var landmine = mine.GetComponentInChildren<Landmine>(); // off for a while, so nothing is blown up in the thrower's hand
            if (landmine != null) StartOfRound.Instance.StartCoroutine(ArmWhenClear(landmine));
        }

        // Switch the mine off for a while and switch it on once nobody is standing next to it
        // (or after ten seconds), so it never explodes in anyone's hand.
        private static IEnumerator ArmWhenClear(Landmine mine)
        {
            // The mine is switched off at once. The ten-second limit starts after the first
            // second, so it can stay off for about eleven seconds after placing. After that it
            // arms even if someone is still near.
            mine.ToggleMineServerRpc(false);
            yield return new WaitForSeconds(1f);
            float giveUpAt = Time.time + 10f;
            // Only living, controlled players within 1.6 m hold it off. The check repeats every
            // quarter second.
            while (mine != null && Time.time < giveUpAt && StartOfRound.Instance.allPlayerScripts.Any(pl => pl != null && pl.isPlayerControlled && !pl.isPlayerDead
                && Vector3.Distance(pl.transform.position, mine.transform.position) < 1.6f))
                yield return new WaitForSeconds(0.25f);
            if (mine != null && !mine.hasExploded) mine.ToggleMineServerRpc(true);
        }
        // Battery per shot, falling as the cooldown level rises, so shot count only grows.
        public static float Cost(GearDef g, int lvl) => Mathf.Max(0.0001f, g.Battery * Mathf.Pow(0.75f, Rules.Steps(g.Id, "cooldown", lvl)));
        /// <summary>
        /// The +0.001 absorbs float error: cost 0.1 can give 1/cost as 9.9999…, which must still
        /// count as 10 shots. Cost 0.05625 gives 17.
        /// </summary>
        public static int Shots(GearDef g, int lvl) => Mathf.FloorToInt(1f / Cost(g, lvl) + 0.001f);
        // Just under a full shot passes: the charge round-trips through the host, so requiring
        // a full shot's worth exactly could drop the last shot.
        public static bool CanFire(float charge, float cost) => charge >= cost * 0.998f;

        public static void Fire(GearItem it, PlayerControllerB p, GearDef g, GearProgress prog)
        {
            var b = it.insertedBattery;
            float cost = Cost(g, prog.CooldownLevel);
            float charge = b == null ? 0f : it.Exact.Now(b.charge);
            if (b == null || b.empty || !CanFire(charge, cost))
            {
                if (EmptyClip != null) p.itemAudio?.PlayOneShot(EmptyClip);
                HUDManager.Instance?.DisplayTip(g.Name, "Battery empty. Charge it on the ship.", false, false);
                return;
            }

            TestLog.Log("GUN", $"gear={it.GearId} battery_before={b.charge:0.000} cost={cost:0.000}");
            charge = Mathf.Max(0f, charge - cost);
            // A remainder under 0.001 counts as a dead battery, so float dust never leaves a
            // battery that cannot fire but is not marked empty.
            bool dead = charge <= 0.001f;
            if (dead) charge = 0f;
            b.charge = charge;
            b.empty = dead;
            // Charge goes out in whole percent, at least 1 while anything is left, so a battery
            // with charge is never sent as empty. For example, 0.004 rounds to 0 but is sent as 1.
            int wire = dead ? 0 : Mathf.Max(1, Mathf.RoundToInt(charge * 100f));
            it.Exact.Sent(charge, wire);
            it.SyncBatteryServerRpc(wire);
            b = it.insertedBattery; // the property sync can swap the wrapper; write to the live one
            b.charge = charge;
            b.empty = dead;

            AudioClip sound = it.GearId == "smg" ? ShotClip : ZapClip;
            if (sound != null) p.itemAudio?.PlayOneShot(sound, it.GearId == "smg" ? 0.45f : 0.8f);

            int lvl = Mathf.Max(1, prog.EffectLevel);
            float fx = Rules.Effect(it.GearId, lvl);
            float range = it.GearId == "smg" ? 30f : 25f;
            EnemyAI enemy = Aim(p, range);
            TestLog.Log("GUN", $"gear={it.GearId} target={TestLog.E(enemy)} battery_after={b.charge:0.000}");

            // The beam: a flash at the muzzle for the SMG, a line to the target or wall otherwise.
            if (it.GearId == "smg")
            {
                var cam = p.gameplayCamera.transform;
                var muzzle = it.transform.position + cam.forward * 0.65f;
                // The muzzle is sent twice so Pos always holds six floats. Beam reads only the
                // first three for the SMG.
                Net.Send(new Request { Type = "beam", GearId = "smg", Pos = new[] { muzzle.x, muzzle.y, muzzle.z, muzzle.x, muzzle.y, muzzle.z } });
            }
            else
            {
                var cam = p.gameplayCamera.transform;
                var muzzle = it.transform.position + cam.forward * 0.25f;
                Vector3 end;
                if (enemy != null) end = enemy.transform.position + Vector3.up * 0.8f;
                else if (Physics.Raycast(cam.position, cam.forward, out var wall, range, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) end = wall.point;
                else end = cam.position + cam.forward * range;
                Net.Send(new Request { Type = "beam", GearId = it.GearId, Pos = new[] { muzzle.x, muzzle.y, muzzle.z, end.x, end.y, end.z } });
            }

            // A miss still shows the beam, but sends no hit to the host.
            if (enemy == null) return;

            // Real damage: HitEnemyOnLocalClient is the same path a shovel swing takes.
            switch (it.GearId)
            {
                // Freeze and shrink do no local damage. They act only through the host request
                // below.
                case "smg": enemy.HitEnemyOnLocalClient(1, p.gameplayCamera.transform.forward, p, true); break;
                case "arc": enemy.HitEnemyOnLocalClient(Rules.Whole(1f + fx), p.gameplayCamera.transform.forward, p, true); break;
            }

            // The enemy goes by its network id, as text, which OnHostHit parses back. Only the
            // level is sent, and the host works out the effect from it.
            Net.Send(new Request { Type = "use", GearId = it.GearId, Value = lvl,
                Pos = new[] { enemy.transform.position.x, enemy.transform.position.y, enemy.transform.position.z, 0f },
                Name = enemy.NetworkObjectId.ToString() });
        }

        // First living enemy under the gun, nearest first, stopped by walls.
        static readonly int EnemyMask = 1 << 19;
        private static EnemyAI Aim(PlayerControllerB p, float range)
        {
            var cam = p.gameplayCamera.transform;
            int layers = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // The wall ray shortens the enemy cast, so an enemy behind a wall is never picked.
            // Triggers are ignored for walls but included for enemies.
            float limit = Physics.Raycast(cam.position, cam.forward, out var wall, range, layers, QueryTriggerInteraction.Ignore) ? wall.distance : range;
            // Sorted so the nearest living enemy wins. Dead ones are skipped, not treated as
            // blocking.
            foreach (var hit in Physics.SphereCastAll(cam.position, 0.3f, cam.forward, limit, EnemyMask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var det = hit.collider.GetComponent<EnemyAICollisionDetect>();
                if (det?.mainScript != null && !det.mainScript.isEnemyDead) return det.mainScript;
            }
            return null;
        }

        // Host applies the effect. Kinds: smg and arc stun through the game's own call;
        // freeze goes to the freeze ray; shrink makes the body small for a while on every client.
        public static void OnHostHit(Request r)
        {
            // An id that does not parse, or an object already despawned, drops the hit silently.
            if (!ulong.TryParse(r.Name, out var id) || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
            var enemy = no.GetComponent<EnemyAI>();
            if (enemy == null || enemy.isEnemyDead) return;
            // A level of 0 or less is treated as level 1.
            float effect = Rules.Effect(r.GearId, Mathf.Max(1, r.Value));
            TestLog.Log("GUN", $"host_hit gear={r.GearId} enemy={TestLog.E(enemy)} lvl={effect}");

            switch (r.GearId)
            {
                case "smg": StunAll(enemy, 0.5f); break;
                // For example, effect 2 gives a stun of 1.5 + 1.0 = 2.5 seconds.
                case "arc": StunAll(enemy, 1.5f + 0.5f * effect); break;
                case "freeze": FreezeRay.OnHostHit(enemy, effect); break;
                // The shrink length in seconds goes in Slot: effect 1 gives 25.
                case "shrink": Net.NoticeAllRaw(new Reply { Type = "shrink", NetId = id, Slot = Mathf.RoundToInt(15f + 10f * effect) }); break;
            }
        }

        // Stuns go out as their own reply and run the game's own call on every client.
        public static void StunAll(EnemyAI e, float seconds)
        {
            if (e == null) return;
            Net.NoticeAllRaw(new Reply { Type = "stun", NetId = e.NetworkObjectId, Pos = new[] { seconds, 0f, 0f, 0f } });
        }
        public static void StunHere(EnemyAI e, float seconds)
        {
            if (e == null) return;
            if (e.isEnemyDead) return;
            // Stunned enemies are immune to further stuns for a while, so clear that:
            // the next stun must count.
            e.postStunInvincibilityTimer = -1f;
            e.SetEnemyStunned(true, seconds);
        }
        public static void StunHere(ulong id, float seconds)
        {
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) StunHere(no.GetComponent<EnemyAI>(), seconds);
        }
        public static void Shrink(ulong id, int seconds)
        {
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
            var e = no.GetComponent<EnemyAI>();
            if (e == null) return;
            // A second shrink only moves the end time. Only the first starts a coroutine, so two
            // never fight over the scale.
            bool already = Shrunk.ContainsKey(id);
            Shrunk[id] = Time.time + seconds;
            if (!already) StartOfRound.Instance.StartCoroutine(ShrinkFor(e, id));
        }
        public static bool IsShrunk(EnemyAI e) => e != null && Shrunk.TryGetValue(e.NetworkObjectId, out var t) && Time.time < t;
        public static readonly Dictionary<ulong, float> Shrunk = new Dictionary<ulong, float>();

        static IEnumerator ShrinkFor(EnemyAI e, ulong id)
        {
            var t = e.transform;
            Vector3 full = t.localScale;
            TestLog.Log("SHRINK", $"start enemy={TestLog.E(e)} scale={full.x:0.00}");
            // The step of 3 × deltaTime reaches half size in about a third of a second. The loop
            // ends just short of exactly 0.5.
            for (float k = 0; k < 1f; k += Time.deltaTime * 3f)
            {
                if (t == null) { Shrunk.Remove(id); yield break; }
                t.localScale = full * Mathf.Lerp(1f, 0.5f, k);
                yield return null;
            }
            while (e != null && !e.isEnemyDead && Shrunk.TryGetValue(id, out var until) && Time.time < until)
            {
                // Short legs: the owner keeps it slow while it is small.
                if (e.agent != null && e.IsOwner) e.agent.speed = Mathf.Min(e.agent.speed, 2.5f);
                yield return null;
            }
            // The full scale captured at the start is put back even if the enemy died while small.
            if (t != null) t.localScale = full;
            Shrunk.Remove(id);
            TestLog.Log("SHRINK", "end enemy=" + TestLog.E(e));
        }

        // ---------------------------- the beam: everyone sees a gun shoot -------------------

        // The shooter draws it on every client. The mod has no gun model to parent it on,
        // so the bolt starts from the item, a little forward.
        public static void Beam(string gearId, float[] p)
        {
            if (gearId == "smg") { MuzzleFlash(new Vector3(p[0], p[1], p[2])); return; }    // dots scatter now: no line to draw
            if (gearId == "stim") { GearUse.StimBurst(new Vector3(p[0], p[1], p[2])); return; } // syringe flash at the injection, like the SMG's
            // Freeze is blue and shrink is pink. Arc and any other gear are green.
            var m = Lidar.Glow(gearId == "freeze" ? new Color(0.35f, 0.75f, 1f) : gearId == "shrink" ? new Color(1f, 0.3f, 0.9f) : new Color(0.4f, 1f, 0.45f));
            // With no glow material, nothing is drawn.
            if (m == null) return;
            var from = new Vector3(p[0], p[1], p[2]);
            var to = new Vector3(p[3], p[4], p[5]);
            var line = new GameObject("CompanyRnD.Beam").AddComponent<LineRenderer>();
            line.sharedMaterial = m;
            line.widthMultiplier = 0.05f;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            StartOfRound.Instance.StartCoroutine(Crackle(line, from, to, 0.25f));
        }
        private static void MuzzleFlash(Vector3 at)
        {
            var warm = new Color(1f, 0.8f, 0.3f);
            var m = Lidar.Glow(warm);
            var go = new GameObject("CompanyRnD.MuzzleFlash");
            go.transform.position = at;
            if (m != null)
            {   // a burst of dots where it left the item, drawn by the field itself instead of a line
                var burst = new List<Vector3>();
                for (int i = 0; i < 14; i++) burst.Add(Random.insideUnitSphere * 0.07f);
                go.AddComponent<MeshFilter>().sharedMesh = Lidar.Dots(burst, 0.03f);
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var src = StartOfRound.Instance?.localPlayerController?.allHelmetLights?.FirstOrDefault();
            if (src != null)
            {
                // Reuses the local player's helmet light as a short point light. Without one, only
                // the dots show.
                var l = Object.Instantiate(src.gameObject, go.transform, false).GetComponent<Light>();
                l.transform.localPosition = Vector3.zero;
                l.type = UnityEngine.LightType.Point;
                l.color = warm;
                l.range = 6f;
                l.enabled = true;
                l.gameObject.SetActive(true);
            }
            // Everything goes after 0.06 s, cloned light included.
            Object.Destroy(go, 0.06f);
        }
        private static IEnumerator Crackle(LineRenderer lr, Vector3 from, Vector3 to, float seconds)
        {
            // One segment per 0.6 m, held between 4 and 40: a 10 m beam gets 17.
            int n = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 0.6f), 4, 40);
            lr.positionCount = n;
            float end = Time.time + seconds;
            while (lr != null && Time.time < end)
            {
                for (int i = 0; i < n; i++)
                {
                    // n is at least 4, so n − 1 is never zero.
                    float along = i / (n - 1f);
                    // The ends stay pinned to the muzzle and the target. Only the middle points
                    // jitter.
                    var wobble = (i == 0 || i == n - 1) ? Vector3.zero : Random.insideUnitSphere * 0.12f;
                    lr.SetPosition(i, Vector3.Lerp(from, to, along) + wobble);
                }
                yield return new WaitForSeconds(0.04f);
            }
            if (lr != null) Object.Destroy(lr.gameObject);
        }

        // ---------------------------- sounds, borrowed from the things they belong to -------

        public static void BorrowSounds()
        {
            // Snap: the game's own landmine release.
            var landmine = TrapItems.Prefab<Landmine>()?.GetComponentInChildren<Landmine>(true);
            if (landmine != null) GearUse.JamClip = landmine.mineDeactivate;

            // Needs the full item list to have loaded; it does by the time anyone holds a gun.
            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null) return;
            var shotgun = items.FirstOrDefault(i => i?.spawnPrefab?.GetComponent<ShotgunItem>() != null)?.spawnPrefab.GetComponent<ShotgunItem>();
            if (shotgun != null && shotgun.gunShootSFX != null && shotgun.gunShootSFX.Length > 0) ShotClip = shotgun.gunShootSFX[0];
            var patcher = items.FirstOrDefault(i => i?.spawnPrefab?.GetComponent<PatcherTool>() != null)?.spawnPrefab.GetComponent<PatcherTool>();
            if (patcher != null)
            {
                if (patcher.beginShockClips != null && patcher.beginShockClips.Length > 0) ZapClip = patcher.beginShockClips[0];
                EmptyClip = patcher.outOfBatteriesClip; // the patcher's own dry-fire clip
            }
        }

        internal class Copy
        {
            public string GearId, Name, From, Model;   // From = the vanilla item whose prefab we copy; Model = our asset
            public float Lift, Size = 1f;              // height compensation; oversized props fit the hand as ours
            public Vector3 Turn;                       // how the model sits relative to the original
            public Color Tint;
            public Item Item; public GameObject Prefab;
        }
        private static readonly List<Copy> copies = new List<Copy>
        {
            new Copy { GearId = "hammer", Name = HammerName, From = "Shovel", Model = "BreachingHammer", Lift = 0.06f, Tint = new Color(1f, 0.55f, 0.25f) },
            new Copy { GearId = "frag", Name = FragName, From = "Stun grenade", Model = "FragGrenade", Lift = 0.03f, Size = 0.6f, Turn = new Vector3(-22f, -95f, -94f), Tint = new Color(0.45f, 0.6f, 0.3f) },
            new Copy { GearId = "mine", Name = MineName, From = "Stun grenade", Model = "PortableMine", Size = 0.75f, Turn = new Vector3(22f, 85f, 94f), Tint = new Color(1f, 0.5f, 0.15f) },
        };

        // --------------------------------------------------------------------------------------
        // Hooks.
        // --------------------------------------------------------------------------------------

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        internal static class MakeCopiesPatch
        {
            [HarmonyPrefix] private static void Prefix() { MakeCopies(); Kits.Register(); }
        }

        [HarmonyPatch(typeof(Shovel), "HitShovel")]
        internal static class HammerPatch
        {
            // A hammer swing by the local player breaks the first locked door in reach.
            private static void Postfix(Shovel __instance, bool cancel)
            {
                if (cancel || !Is(__instance, HammerName)) return;
                var p = __instance.playerHeldBy;
                // Only the swinger's own client unlocks, so the unlock is sent once.
                if (p == null || p != StartOfRound.Instance?.localPlayerController) return;

                var cam = p.gameplayCamera.transform;
                // All layers and triggers are searched. Results are not sorted, so "first" is the
                // first in cast order.
                foreach (var hit in Physics.SphereCastAll(cam.position, 0.4f, cam.forward, 2.2f, -1, QueryTriggerInteraction.Collide))
                {
                    // The lock may sit above or below the hit collider.
                    var lock_ = hit.collider.GetComponentInParent<DoorLock>() ?? hit.collider.GetComponentInChildren<DoorLock>();
                    if (lock_ == null || !lock_.isLocked) continue;
                    lock_.UnlockDoorSyncWithServer();
                    TestLog.Log("HAMMER", "broke_lock at=" + TestLog.P(lock_.transform.position));
                    HUDManager.Instance?.DisplayTip(HammerName, "The lock gives way.");
                    return;
                }
            }
        }

        // A thrown grenade explodes through StunGrenadeItem. Catch the mine before it does:
        // set down a landmine instead of blowing.
        [HarmonyPatch(typeof(StunGrenadeItem), "ExplodeStunGrenade")]
        internal static class MineArmsPatch
        {
            /// <summary>
            /// Running before every other prefix matters: hasExploded is already true by the time
            /// GrenadePatch's prefix could read it, so its postfix never treats a mine as a fresh
            /// explosion and never blows it up.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(StunGrenadeItem __instance)
            {
                if (!Is(__instance, MineName)) return true;
                // A repeated call does nothing and still blocks the original.
                if (__instance.hasExploded) return false;
                __instance.hasExploded = true; // stops the real explosion
                // Only the host places the mine. Every client still hides the grenade and clears
                // it from the thrower's hand.
                if (Net.IsHost) PlaceMine(SafeSpot(__instance));
                // Clears the thrower's item-use state, since the original that would end the throw
                // is skipped.
                if (__instance.playerThrownBy != null) __instance.playerThrownBy.activatingItem = false;
                __instance.DestroyObjectInHand(__instance.playerThrownBy);
                Vanish(__instance);
                return false;
            }
        }

        // A frag turns into a real explosion of our own.
        [HarmonyPatch(typeof(StunGrenadeItem), "ExplodeStunGrenade")]
        internal static class GrenadePatch
        {
            static void Prefix(StunGrenadeItem __instance, out bool __state)
            {
                // True only on the first call for this grenade, so a repeated call neither
                // explodes nor vanishes it twice.
                __state = !__instance.hasExploded;
                // NoFlashPatch reads this flag while the original runs, so the frag skips only its
                // own stun flash. The Finalizer clears it even if the original throws, so a later
                // stock grenade still flashes.
                if (__state && Is(__instance, FragName)) fragExploding = true;
            }
            static System.Exception Finalizer(System.Exception __exception) { fragExploding = false; return __exception; }
            static void Postfix(StunGrenadeItem __instance, bool __state)
            {
                fragExploding = false;
                if (__state && Is(__instance, FragName)) Vanish(__instance);
                if (!__state) return;

                var at = __instance.transform.position + Vector3.up * 0.2f;
                if (Is(__instance, FragName))
                {
                    float lvl = Level("frag");
                    TestLog.Log("FRAG", $"exploded at={TestLog.P(at)} kill_m={2f + 0.5f * lvl:0.0} hurt_m={5f + lvl:0} lvl={lvl} enemies_within_hurt={UnityEngine.Object.FindObjectsOfType<EnemyAI>().Count(x => !x.isEnemyDead && Vector3.Distance(x.transform.position, at) < 5f + lvl)}");
                    // For example, level 2 gives a kill radius of 3 m, a hurt radius of 7 m and 60
                    // damage before Rules.Whole.
                    Landmine.SpawnExplosion(at, true, 2f + 0.5f * lvl, 5f + lvl, Rules.Whole(40f + 10f * lvl), 0f);
                    return;
                }
                // A stock stun grenade goes to the vanilla upgrades.
                if (__instance.itemProperties?.itemName == "Stun grenade") VanillaUpgrades.OnStunGrenade(__instance, at);
            }
        }

        // The frag blasts through the landmine explosion above, so it skips the stun flash.
        [HarmonyPatch(typeof(StunGrenadeItem), "StunExplosion")]
        internal static class NoFlashPatch
        {
            private static bool Prefix() => !fragExploding;
        }

        // Once armed, a placed mine goes off when an enemy comes near enough, once.
        // Host-only by placement.
        internal class EnemyTripsMine : MonoBehaviour
        {
            private Landmine mine;
            private float next;

            void Start() => mine = GetComponentInChildren<Landmine>();

            void Update()
            {
                // Enemies are ignored until the mine is armed, so ArmWhenClear's delay also keeps
                // enemies from setting it off early. Distance is checked every quarter second.
                if (mine == null || mine.hasExploded || !mine.mineActivated || Time.time < next) return;
                next = Time.time + 0.25f;
                foreach (var e in RoundManager.Instance.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead) continue;
                    if (Vector3.Distance(e.transform.position, mine.transform.position) < 1.3f)
                    {
                        mine.ExplodeMineServerRpc();
                        // Switched off after the first trigger, so one mine sends only one explode
                        // request.
                        enabled = false;
                        return;
                    }
                }
            }
        }
    }
}
