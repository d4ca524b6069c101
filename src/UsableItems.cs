using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;
namespace CompanyRnD
{
    internal static class UsableItems
    {
        public const string CoreName = "Broken teleporter core";
        public const string ThrusterName = "Cracked jetpack thruster";

        static readonly List<Made> made = new List<Made>();

        // Up direction of each model's own mesh, so a model rests flat whatever way it is turned.
internal static readonly Dictionary<string, Vector3> RestUp = new Dictionary<string, Vector3>
{
    ["SporeBomb"] = Vector3.up, ["SlimeTrap"] = Vector3.up, ["StasisMine"] = Vector3.up,
    ["GearKit"] = Vector3.up, ["MusicBox"] = Vector3.up,
    ["ArcRifle"] = Vector3.right, ["FreezeRay"] = Vector3.right, ["ShrinkRay"] = Vector3.right,
    ["FlarePack"] = Vector3.right, ["SampleVial"] = Vector3.right,
    ["ScareHorn"] = Vector3.forward, ["ShadeCloak"] = Vector3.forward,
};
internal static readonly HashSet<Item> rests = new HashSet<Item>();

        // How the gun sits in its cradle.
        // Adjust this one and every Turret SMG follows.
        public static Vector3 TurretTurn = new Vector3(90, 0, 0);

        public static void Register()
        {
            var core = Make(
                null,
                name: CoreName,
                look: "Magic 7 ball",
                model: "TeleporterCore",
                tint: new Color(0.35f, 0.95f, 1f),
                scrap: true, rarity: 12, min: 100, max: 220, weight: 1.1f);

            Make(
                null,
                name: ThrusterName,
                look: "Large axle",
                model: "JetThruster",
                tint: Color.white,
                scrap: true, rarity: 14, min: 60, max: 140, weight: 1.25f);

            // Catalog gear with no Look gets no item at all.
            foreach (var gear in Catalog.Gear.Where(x => x.Look != null))
            {
                Make(
                    gear.Id,
                    name: gear.Name,
                    look: gear.Look,
                    model: gear.Model,
                    tint: gear.Tint,
                    scrap: false, rarity: 0, min: 0, max: 0, weight: 1.05f);
            }

            // The looks come from the game's own items, borrowed at load so they stay right across game versions.
        }

        // Where each model rests in its hand and on the ground - up is the model's own up
        static void SetRest(Made m)
        {
            var look = m.Prefab.transform.Find("Look");
            if (!m.HasModel || m.Model == null || look == null) { return; }
            if (!RestUp.TryGetValue(m.Model, out var up)) { return; }

            var bounds = MeshBounds(look.gameObject);
            if (bounds == null) { return; }

            // The model's own up is turned into the look's rotation. Yaw is its tilt about z and
            // the x angle lifts it out of the xy plane. For up = Vector3.right on an unturned
            // look, d = (1,0,0), yaw = atan2(1,0) = 90° and the x angle = atan2(0,1) = 0, so it
            // rests at (0,0,90).
            var d = look.localRotation * up;
            var yaw = Mathf.Atan2(d.x, d.y);
            var flatLength = Mathf.Sqrt((d.x * d.x) + (d.y * d.y));
            m.Item.restingRotation = new Vector3(
                Mathf.Atan2(-d.z, flatLength) * Mathf.Rad2Deg, 0, yaw * Mathf.Rad2Deg);
            // This is the distance from the mesh centre to its face along up, minus 0.04. With
            // extents (0.1,0.3,0.1), centre (0,0.05,0) and up = Vector3.up, that is 0.3 - 0.05 -
            // 0.04 = 0.21.
            m.Item.verticalOffset = Vector3.Dot(bounds.Value.extents - bounds.Value.center, up) - 0.04f;
            rests.Add(m.Item);
        }

        internal class Made
        {
            public string Id;
            public string Look;
            public Color Tint;
            public Item Item;
            public GameObject Prefab;
            public bool Scrap;
            public bool HasModel;
            // a look of its own, used instead of the borrowed one
            public Func<GameObject> OwnLook;
            public bool Heavy;
            public string Model;  // which prefab this is, so a look can be borrowed to suit it
            public string Hold;   // held like this item instead of the one it looks like
        }

        // Our own scrap that never spawns on a moon (specimens, packed-up traps): worth value to worth, weight and
        // carryWeight in hundredths over weightless, turned by at. The pack-up hold time is TrapItems' own.
        internal static Made Make(string gearId, string name, string look, string model, Color tint, bool keep = true,
            bool handheld = true, int value = 0, int worth = 0, float weight = 0f, float carryWeight = 0f, float scale = 1f,
            Vector3 at = default, float holdTime = 0f)
        {
            var m = Make(gearId, name, look, model, tint, keep || handheld, 0, value, Math.Max(value, worth), 1f + (weight + carryWeight) / 100f, turn: at);
            m.Prefab.transform.localScale *= scale;
            return m;
        }

        internal static Made Make(string gearId, string name, string look, string model, Color tint,
            bool scrap, int rarity, int min, int max, float weight, string kitFor = null, Vector3 turn = default)
        {
            // Prefab and item names come from the display name with spaces removed: "Broken
            // teleporter core" becomes CompanyRnD_Brokenteleportercore.
            var prefab = NetworkPrefabs.CreateNetworkPrefab("CompanyRnD_" + name.Replace(" ", ""));

            var layer = LayerMask.NameToLayer("Props");
            // NameToLayer returns -1 for an unknown layer, and then the prefab stays on its
            // default layer.
            if (layer >= 0) { prefab.layer = layer; }
            prefab.tag = "PhysicsProp";

            // placeholder mesh until the look is borrowed
            var placeholder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            placeholder.name = "Look";
            placeholder.transform.SetParent(prefab.transform, false);
            placeholder.transform.localScale = Vector3.one * 0.2f;
            // The cube's own collider is removed so the root box stays the only pickup collider.
            UnityEngine.Object.DestroyImmediate(placeholder.GetComponent<Collider>());

            // The pickup box sits on the root, not under the look, so it never turns. Only what you see turns.
            var collider = prefab.AddComponent<BoxCollider>();
            collider.size = Vector3.one * 0.25f;

            var scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(prefab.transform, false);
            var nodeLayer = LayerMask.NameToLayer("ScanNode");
            if (nodeLayer >= 0) { scanNode.layer = nodeLayer; }
            var nodeCollider = scanNode.AddComponent<BoxCollider>();
            nodeCollider.isTrigger = true;
            nodeCollider.size = Vector3.one * 0.4f;
            var node = scanNode.AddComponent<ScanNodeProperties>();
            node.headerText = name;
            node.subText = scrap ? "Value: " : "Company R&D gear";
            node.nodeType = scrap ? 2 : 0;
            node.maxRange = 13;
            node.minRange = 1;
            node.requiresLineOfSight = true;

            var audio = prefab.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.maxDistance = 30;

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "CompanyRnD_" + name.Replace(" ", "") + "Item";
            item.itemName = name;
            item.spawnPrefab = prefab;
            item.isScrap = scrap;
            item.weight = weight;
            item.minValue = min;
            item.maxValue = max;
            item.canBeGrabbedBeforeGameStart = true;
            item.disallowUtilitySlot = true;
            item.itemSpawnsOnGround = true;
            var gearDef = gearId != null ? Catalog.Get(gearId) : null;
            // Gear with a battery above zero shows "Fire" and other gear shows "Use". Kits
            // override this below, and scrap has no tooltip.
            item.toolTips = gearId != null
                ? new[] { gearDef != null && gearDef.Battery > 0f ? "Fire : [LMB]" : "Use : [LMB]" }
                : new string[0];
            if (kitFor != null)
            {
                item.toolTips = new[] { "Use kit : [LMB]" };
            }
            if (gearDef != null)
            {
                item.requiresBattery = true;
                item.batteryUsage = 100000f;
            }
            // only gear carries saved variables
            item.saveItemVariable = gearId != null;
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            item.clinkAudios = new AudioClip[0];
            item.spawnPositionTypes = new List<ItemGroup>();

            GrabbableObject behaviour;
            // A gear id wins over kitFor. Anything with neither becomes a plain physics prop.
            if (gearId != null)
            {
                var gear = prefab.AddComponent<GearItem>();
                gear.GearId = gearId;
                behaviour = gear;
                // every gun is charged when found, and comes back the same way
                if (gearDef != null) { gear.insertedBattery = new Battery(false, 1f); }
            }
            else if (kitFor != null)
            {
                var kit = prefab.AddComponent<KitItem>();
                kit.GearId = kitFor;
                behaviour = kit;
            }
            else
            {
                behaviour = prefab.AddComponent<PhysicsProp>();
            }
            behaviour.grabbable = true;
            behaviour.grabbableToEnemies = true;
            behaviour.itemProperties = item;
            behaviour.mainObjectRenderer = placeholder.GetComponent<MeshRenderer>();

            // A model from the mod's own bundle, when there is one, replaces the placeholder.
            var asset = model != null ? Stations.Bundle?.LoadAsset<GameObject>("CompanyRnD_Prop_" + model) : null;
            if (asset != null)
            {
                // Destroyed at once so that the bounds and the renderer lookups below see only the
                // model.
                UnityEngine.Object.DestroyImmediate(placeholder);

                var piece = UnityEngine.Object.Instantiate(asset, prefab.transform, false);
                piece.name = "Look";
                // Gear takes its turn from the catalog. Other items use turn, which defaults to no
                // rotation.
                piece.transform.localRotation = Quaternion.Euler(gearId != null ? Catalog.Get(gearId).ModelTurn : turn);

                // The pickup box is fitted to the model's own mesh, and the scan node is a little larger than it.
                var modelBounds = MeshBounds(prefab);
                if (modelBounds != null)
                {
                    collider.center = modelBounds.Value.center;
                    // Each side is at least 0.12. The scan node is 0.15 larger, so a 0.3 box gets
                    // a 0.45 node.
                    collider.size = Vector3.Max(modelBounds.Value.size, Vector3.one * 0.12f);
                    nodeCollider.size = collider.size + Vector3.one * 0.15f;
                }

                behaviour.mainObjectRenderer = piece.GetComponentInChildren<MeshRenderer>();

                var clawName = gearId != null ? Catalog.Get(gearId)?.ModelPart : null;
                var clawAsset = clawName != null
                    ? Stations.Bundle?.LoadAsset<GameObject>("CompanyRnD_Prop_" + clawName)
                    : null;
                if (clawAsset != null)
                {
                    var claw = UnityEngine.Object.Instantiate(clawAsset, piece.transform, false);
                    claw.name = "Claw";
                }

                // Only bundle models skip tinting on white. A white tint would only make identical
                // copies.
                if (tint != Color.white)
                {
                    foreach (var r in piece.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        r.sharedMaterials = r.sharedMaterials.Select(mat => Tint(mat, tint)).ToArray();
                    }
                }
            }

            prefab.AddComponent<Findable>();

            NetworkPrefabs.RegisterNetworkPrefab(prefab);
            // Only scrap with a rarity above zero enters the level spawn pool. Everything else is
            // registered as a plain item.
            if (scrap && rarity > 0)
            {
                Items.RegisterScrap(item, rarity, Levels.LevelTypes.All);
            }
            else
            {
                Items.RegisterItem(item);
            }

            var made = new Made { Id = gearId, Look = look, Tint = tint, Item = item, Prefab = prefab, Scrap = scrap,
                HasModel = asset != null, Model = model, Hold = gearId != null ? Catalog.Get(gearId).Hold : null };
            // The list keeps registration order, and BorrowLooks and SpawnFor walk it in that
            // order.
            UsableItems.made.Add(made);
            return made;
        }

        /// <summary>
        /// Borrows icons, sounds and hold poses from the game's own items, and for items without a model of their own
        /// the look of the item named in Look, with the pickup box and scan node fitted to it.
        /// </summary>
        public static void BorrowLooks()
        {
            Weapons.BorrowSounds();
            Specimens.BorrowSounds();

            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            // Before the game's item list exists, nothing is borrowed and placeholders stay. The
            // sounds above are borrowed either way.
            if (items == null) { return; }

            foreach (var m in made)
            {
                var source = items.FirstOrDefault(i => i != null && i.itemName == m.Look);
                if (source?.spawnPrefab == null)
                {
                    // An item without a match keeps its placeholder and gets no icon, sounds or
                    // hold pose.
                    Plugin.Log.LogWarning($"{m.Item.itemName}: no vanilla '{m.Look}' to borrow a look from");
                    continue;
                }

                var oldLook = m.Prefab.transform.Find("Look");
                // Only the untouched placeholder cube passes this test. Bundle models are excluded
                // by HasModel, so each item's look is replaced at most once.
                if (!m.HasModel && oldLook != null && oldLook.GetComponent<MeshFilter>()?.sharedMesh != null
                    && oldLook.childCount == 0 && oldLook.name == "Look" && oldLook.GetComponent<MeshRenderer>() != null)
                {
                    // Destroyed at once, not deferred, so that SetRest's Find("Look") meets only
                    // the new look and not the old cube.
                    UnityEngine.Object.DestroyImmediate(oldLook.gameObject, true);
                    // The look is chosen in this order: the item's own look, then the turret gun
                    // for turret-modelled gear, then a copy of the borrowed item. A null at any
                    // step falls through to the next.
                    var own = m.OwnLook?.Invoke()
                        ?? (Catalog.Get(m.Id)?.ModelFrom == "Turret" ? TurretGun() : null);
                    var look = own ?? Stations.VisualCopy(source.spawnPrefab);
                    look.name = "Look";
                    look.transform.SetParent(m.Prefab.transform, false);
                    foreach (var r in look.GetComponentsInChildren<MeshRenderer>())
                    {
                        // a gun glows in the colour it shoots
                        r.sharedMaterials = r.sharedMaterials.Select(mat => Tint(mat, m.Tint, GlowsFor(m.Id)))
                            .ToArray();
                    }
                    var renderers = look.GetComponentsInChildren<MeshRenderer>(true);
                    if (renderers.Length > 0)
                    {
                        m.Prefab.GetComponent<GrabbableObject>().mainObjectRenderer = renderers[0];
                    }
                    // The pickup box gets the look's size, not the 20cm cube it was made from: the bounds are the
                    // box round every corner of every mesh, each pushed through its own transform.
                    Bounds? aabb = null;
                    // The same corner walk as MeshBounds, but in the prefab root's frame, so the
                    // look's own placement counts.
                    foreach (var f in look.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (f.sharedMesh == null) { continue; }
                        var l = f.sharedMesh.bounds;
                        for (var sx = -1; sx <= 1; sx += 2)
                        for (var sy = -1; sy <= 1; sy += 2)
                        for (var sz = -1; sz <= 1; sz += 2)
                        {
                            var corner = m.Prefab.transform.InverseTransformPoint(
                                f.transform.TransformPoint(l.center + Vector3.Scale(l.extents,
                                    new Vector3(sx, sy, sz))));
                            if (aabb == null) { aabb = new Bounds(corner, Vector3.zero); }
                            else
                            {
                                var wider = aabb.Value; wider.Encapsulate(corner); aabb = wider;
                            }
                        }
                    }
                    if (aabb != null)
                    {
                        var col = m.Prefab.GetComponent<BoxCollider>();
                        col.center = aabb.Value.center;
                        // The minimum here is 0.08 per side, not the 0.12 used for bundle models.
                        col.size = Vector3.Max(aabb.Value.size, Vector3.one * 0.08f);
                        // and the scan node is a little larger than the pickup box
                        var node = m.Prefab.transform.Find("ScanNode")?.GetComponent<BoxCollider>();
                        if (node != null) { node.size = col.size + Vector3.one * 0.15f; }
                    }
                }

                var item = m.Item;
                item.itemIcon = source.itemIcon;
                item.grabSFX = source.grabSFX;
                item.dropSFX = source.dropSFX;
                item.pocketSFX = source.pocketSFX;
                item.throwSFX = source.throwSFX;
                // From here on, source is the hold item when one is found. So the hold pose, clink
                // sounds and the cork and horn clips below all come from it, while the icon and
                // grab sounds above stay with the look item.
                if (m.Hold != null) { source = items.FirstOrDefault(i => i != null && i.itemName == m.Hold && i.spawnPrefab != null) ?? source; }
                item.grabAnim = source.grabAnim;
                item.useAnim = source.useAnim;
                item.grabAnimationTime = source.grabAnimationTime;
                item.positionOffset = source.positionOffset;
                item.rotationOffset = source.rotationOffset;
                item.restingRotation = source.restingRotation;
                item.verticalOffset = source.verticalOffset;
                item.floorYOffset = source.floorYOffset;
                item.twoHanded = false;
                item.twoHandedAnimation = false;
                // This must run after the borrowed rest values are copied. It overrides them only
                // for models listed in RestUp, and Heavy below overrides both.
                SetRest(m);
                if (m.Heavy)
                {
                    item.twoHanded = item.twoHandedAnimation = true;
                    item.restingRotation = Vector3.zero;
                    item.floorYOffset = 0;
                    // A heavy item lies unturned on the floor, raised by half its box height: a
                    // box 0.5 high gives 0.25.
                    item.verticalOffset = m.Prefab.GetComponent<BoxCollider>().size.y / 2f;
                }
                if (source.clinkAudios != null) { item.clinkAudios = source.clinkAudios; }

                // clips for gear use, taken from the game's items that carry them
                var cork = source.spawnPrefab.GetComponent<TetraChemicalItem>();
                // These are static clips. The last processed item that carries one sets it.
                if (cork != null && cork.releaseGasSFX != null) { GearUse.StimClip = cork.releaseGasSFX; }
                var horn = source.spawnPrefab.GetComponent<NoisemakerProp>();
                if (horn != null && horn.noiseSFX != null && horn.noiseSFX.Length > 0)
                {
                    GearUse.HornClip = horn.noiseSFX[0];
                }
            }
        }

        /// <summary>
        /// A copy of the turret's own gun rod, cleared of its see-through parts, centred on itself, turned by TurretTurn
        /// and scaled to 1.2 at its longest side.
        /// </summary>
        static GameObject TurretGun()
        {
            var turret = TrapItems.Prefab<Turret>()?.GetComponentInChildren<Turret>(true);
            if (turret?.turretRod == null)
            {
                Plugin.Log.LogWarning("Turret SMG: no turret found to copy");
                return null;
            }

            var gun = Stations.VisualCopy(turret.turretRod.gameObject);
            RemoveSeeThrough(gun);
            // Measured after the see-through parts are removed, so they do not count toward the
            // size.
            var bounds = MeshBounds(gun);
            if (bounds == null) { UnityEngine.Object.Destroy(gun); return null; }
            var size = bounds.Value.size;
            var longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // The gun is scaled so its longest side becomes 1.2; a longest side of 0.6 gives a
            // scale of 2. Near-zero sizes keep a scale of 1 rather than blowing up.
            var fit = longest > 0.001f ? 1.2f / longest : 1f;

            var wrap = new GameObject("TurretGun");
            var turned = new GameObject("Turn");
            turned.transform.SetParent(wrap.transform, false);
            turned.transform.localRotation = Quaternion.Euler(TurretTurn);
            gun.transform.SetParent(turned.transform, false);
            // Centring the gun on its own centre first keeps the turned gun inside its box.
            gun.transform.localPosition = -bounds.Value.center;
            // The scale sits on the outer object, so the turn and the centring are scaled
            // together.
            wrap.transform.localScale = Vector3.one * fit;
            return wrap;
        }

        /// <summary>Removes the see-through and light parts of a turret model: every renderer with a material at render
        /// queue 2501 or later, or one named like a laser, glass, light or beam.</summary>
        internal static void RemoveSeeThrough(GameObject gun)
        {
            foreach (var r in gun.GetComponentsInChildren<MeshRenderer>(true).ToList())
            {
                var mats = r.sharedMaterials;
                var seeThrough = mats.Any(m => m != null
                    && (m.renderQueue >= 2501
                        || m.name.ToLowerInvariant().Contains("laser")
                        || m.name.ToLowerInvariant().Contains("glass")
                        || m.name.ToLowerInvariant().Contains("light")
                        || m.name.ToLowerInvariant().Contains("beam")));
                // one line per part: its mesh, its materials and whether it is kept
                TestLog.Log("MODEL", $"turret_part mesh=\"{r.GetComponent<MeshFilter>()?.sharedMesh?.name}\" mats=\"{string.Join(",", mats.Where(m => m != null).Select(m => m.name + ":" + m.renderQueue))}\" kept={!seeThrough}");
                if (seeThrough) { UnityEngine.Object.DestroyImmediate(r.gameObject); }
            }
        }

        /// <summary>Gets the bounds of all meshes under root, w.r.t. root's frame (encapsulates all meshes' transformed bounds).</summary>
        internal static Bounds? MeshBounds(GameObject root)
        {
            Bounds? bounds = null;
            foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) { continue; }
                var b = f.sharedMesh.bounds;
                for (var sx = -1; sx <= 1; sx += 2)
                for (var sy = -1; sy <= 1; sy += 2)
                for (var sz = -1; sz <= 1; sz += 2)
                {
                    // All eight corners of each mesh's box go from mesh space to world space to
                    // root space, so child rotations and scales count. A mesh with extents
                    // (0.5,0.1,0.1) under a child turned 90° about z adds a size of (0.2,1,0.2).
                    // The result is null when no mesh is found, and inactive children are
                    // included.
                    var corner = root.transform.InverseTransformPoint(
                        f.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz))));
                    if (bounds == null) { bounds = new Bounds(corner, Vector3.zero); }
                    else
                    {
                        var wider = bounds.Value; wider.Encapsulate(corner); bounds = wider;
                    }
                }
            }
            return bounds;
        }

        // Gear that runs on a battery and has a tint glows in the colour it shoots.
        // Everything else keeps a look's own surface colours, so a model is never flooded with a tone.
        static bool GlowsFor(string gearId)
        {
            var gear = Catalog.Get(gearId);
            return gear != null && gear.Battery > 0f && gear.Tint != Color.white;
        }

        static readonly Dictionary<(Material, Color), Material> tinted = new Dictionary<(Material, Color), Material>();

        static Material Tint(Material src, Color tint)
        {
            return Tint(src, tint, false);
        }

        static Material Tint(Material src, Color tint, bool glow)
        {
            if (glow)
            {
                // the glowing copy is made from the plain tinted one, so both stay shared
                var plain = Tint(src, tint, false);
                if (plain == null) { return null; }
                if (tinted.TryGetValue((plain, tint), out var lit)) { return lit; }

                lit = new Material(plain) { name = plain.name + "_glow" };
                if (lit.HasProperty("_EmissiveColor"))
                {
                    // Emission is pushed to 2.5 times the tint, an HDR value: (0.35,0.95,1)
                    // becomes about (0.88,2.38,2.5).
                    lit.SetColor("_EmissiveColor", tint * 2.5f);
                    lit.SetColor("_EmissiveColorLDR", tint);
                }
                if (lit.HasProperty("_EmissionColor")) { lit.SetColor("_EmissionColor", tint * 2.5f); }
                lit.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;

                tinted[(plain, tint)] = lit;
                if (shadersFixed) { UseGameShader(lit); }
                return lit;
            }

            {
                // A null slot in a material array stays null.
                if (src == null) { return null; }
                // Each source material and colour pair is copied once and then reused.
                if (tinted.TryGetValue((src, tint), out var existing)) { return existing; }

                // copies only - never the item's own
                var copy = new Material(src) { name = src.name + "_rnd" };
                // The source colour is multiplied by the tint. A white base gives exactly the tint
                // colour.
                if (copy.HasProperty("_BaseColor")) { copy.SetColor("_BaseColor", src.GetColor("_BaseColor") * tint); }
                if (copy.HasProperty("_Color")) { copy.SetColor("_Color", src.GetColor("_Color") * tint); }

                tinted[(src, tint)] = copy;
                if (shadersFixed) { UseGameShader(copy); }
                return copy;
            }
        }

        /// <summary>
        /// Gives a tinted copy the game's own shader of the same name, keeping its render queue.
        /// </summary>
        static void UseGameShader(Material m)
        {
            var real = Shader.Find(m.shader.name);
            // If the shader is not loaded yet, the copy keeps the shader it has.
            if (real == null) { return; }
            // Assigning a shader can reset the render queue, so it is saved and put back.
            var q = m.renderQueue;
            m.shader = real;
            m.renderQueue = q;
        }

        /// <summary>
        /// Set once the game's shaders can be found. Tints made before that get their shader restored by
        /// FixTintedShaders, and every tint made after it gets it directly.
        /// </summary>
        static bool shadersFixed;

        public static void FixTintedShaders()
        {
            // The flag is set before the loop, so any tint made from here on gets the shader
            // directly.
            shadersFixed = true;
            foreach (var m in tinted.Values)
            {
                if (m != null) { UseGameShader(m); }
            }
        }

        public static void SpawnFor(string gearId, Vector3 at)
        {
            // Scrap entries have a null Id, so a null gearId matches the first scrap made.
            var made = UsableItems.made.FirstOrDefault(x => x.Id == gearId);
            if (made == null) { return; }

            var obj = UnityEngine.Object.Instantiate(made.Prefab, at + Vector3.up * 0.40f,
                Quaternion.identity, RoundManager.Instance.spawnedScrapContainer);
            // With no fall time, the object drops from 0.40 above the spot.
            obj.GetComponent<GrabbableObject>().fallTime = 0f;
            // In Netcode for GameObjects, Spawn is a server-side call.
            obj.GetComponent<NetworkObject>().Spawn();
        }

        public static bool IsItemGear(string gearId)
        {
            return made.Any(x => x.Id == gearId);
        }

        /// <summary>
        /// The claw part on a gear item's look, if it has one.
        /// </summary>
        public static Transform ClawOf(GrabbableObject item)
        {
            return item == null ? null : item.transform.Find("Look/Claw");
        }

        public static GrabbableObject SpawnScrapByName(string itemName, Vector3 at)
        {
            var item = StartOfRound.Instance?.allItemsList?.itemsList?
                .FirstOrDefault(i => i != null && i.itemName == itemName);
            if (item?.spawnPrefab == null)
            {
                Plugin.Log.LogWarning("No item called " + itemName);
                return null;
            }

            var obj = UnityEngine.Object.Instantiate(item.spawnPrefab,
                at + Vector3.up * 0.40f,
                Quaternion.identity,
                RoundManager.Instance.spawnedScrapContainer);

            var grab = obj.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            var no = obj.GetComponent<NetworkObject>();
            no.Spawn();
            // An integer Random.Range excludes its maximum, so the +1 makes maxValue reachable:
            // 60..140 gives 60 through 140.
            var value = UnityEngine.Random.Range(item.minValue, item.maxValue + 1);
            grab.SetScrapValue(value);
            // the value is sent to every client too, so each one sees it on the scrap
            Net.NoticeAllRaw(new Reply { Type = "value", NetId = no.NetworkObjectId, Slot = value });
            return grab;
        }

        /// <summary>Sets the scrap value - waits for the spawn to land first: the first set happens before it exists, and the
        /// one the client does afterwards can arrive before the object has spawned too. A set that lands twice is harmless -
        /// it is the same number.</summary>
        public static System.Collections.IEnumerator SetValue(ulong id, int value)
        {
            // Polls once a frame for up to 10 seconds. If the object never spawns, it stops
            // silently with no value set.
            var until = Time.time + 10f;
            while (Time.time < until)
            {
                if (Unity.Netcode.NetworkManager.Singleton?.SpawnManager is { } man
                    && man.SpawnedObjects.TryGetValue(id, out var no))
                {
                    var grab = no.GetComponent<GrabbableObject>();
                    if (grab != null) { grab.SetScrapValue(value); }
                    yield break;
                }
                yield return null;
            }
        }

        public static GrabbableObject SpawnByName(string itemName, Vector3 at)
        {
            var item = StartOfRound.Instance?.allItemsList?.itemsList?
                .FirstOrDefault(i => i != null && i.itemName == itemName);
            if (item?.spawnPrefab == null)
            {
                Plugin.Log.LogWarning("No item called " + itemName + " to give");
                return null;
            }

            var obj = UnityEngine.Object.Instantiate(item.spawnPrefab,
                at + Vector3.up * 0.40f,
                Quaternion.identity,
                RoundManager.Instance.spawnedScrapContainer);

            var grab = obj.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            // Unlike SpawnScrapByName, this sets no scrap value.
            obj.GetComponent<NetworkObject>().Spawn();
            return grab;
        }
    }
}
