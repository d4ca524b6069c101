/*
 * Keeps one station (a bench with a robot model) for each entry in Store.S.Robots, in the shared
 * list All, where station i always belongs to robot i. Each station is either instantiated from
 * the asset bundle's prefab or built from primitive boxes, and starts hidden. Sync, called
 * repeatedly, either snaps the station to the robot's stored pose or finds it a first spot. That
 * spot comes from a row beside a placed robot, a spot saved to disk, the floor around the selling
 * desk, or the ground outside the ship door. Sync then refreshes the paint, the item shown on the
 * bench, the ready gift and the animator state. LoadBundle must run before the first Spawn for the
 * prefab to be used, and LateTick adds a smoothed head turn toward nearby players on top of the
 * current head pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using UnityEngine;

namespace CompanyRnD
{
    /// <summary>Robot stations: a bench and a robot for each robot, loaded from the asset bundle or built from placeholder boxes.</summary>
    internal static class Stations
    {
        /// <summary>
        /// Stays null when the bundle file is missing, which leaves stationPrefab null too.
        /// </summary>
        static AssetBundle bundle;
        /// <summary>
        /// When null, Spawn builds a placeholder from primitives instead of instantiating.
        /// </summary>
        static GameObject stationPrefab;
        /// <summary>
        /// The selling desk's material, cached on the first placeholder build and reused for later
        /// placeholders, even if the desk can no longer be found.
        /// </summary>
        static Material fallbackMat;
        /// <summary>
        /// Set only once a game shader matching the bundle was found, so FixShaders keeps retrying
        /// until then.
        /// </summary>
        static bool shadersFixed;

        public static AssetBundle Bundle => bundle;

        /// <summary>
        /// Looks for a file named "companyrnd" in the plugin folder. Without it, the method returns
        /// before anything is loaded, so every station becomes a placeholder box.
        /// </summary>
        public static void LoadBundle(string pluginDir)
        {
            string path = Path.Combine(pluginDir, "companyrnd");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"No asset bundle at {path}; using placeholder boxes.");
                return;
            }

            bundle = AssetBundle.LoadFromFile(path);
            stationPrefab = bundle?.LoadAsset<GameObject>("CompanyRnD_Station");
            PaintShop.Load(bundle);
            Plugin.Log.LogInfo($"Asset bundle loaded: station={stationPrefab != null}, {PaintShop.All.Count} robot colours");
        }

        /// <summary>
        /// Sorted alphabetically, whereas PalettesNewestFirst only reverses PaintShop.All, so that
        /// list's last entry comes first.
        /// </summary>
        public static IEnumerable<string> PaletteNames => PaintShop.All.Select(p => p.name).OrderBy(k => k);

        /// <summary>Paint order — the newest colour first.</summary>
        public static IEnumerable<string> PalettesNewestFirst => PaintShop.All.Select(p => p.name).Reverse();

        /// <summary>
        /// Gives null for an index outside All or a station with no ScrapSpot transform, and the
        /// spot's world position otherwise.
        /// </summary>
        public static Vector3? ScrapSpot(int robot)
        {
            return robot >= 0 && robot < All.Count && All[robot].ScrapSpot != null ? All[robot].ScrapSpot.position : null;
        }

        /// <summary>
        /// Releases palettes, destroys every station root and empties the list, so the next Sync
        /// spawns fresh stations starting from index 0.
        /// </summary>
        public static void Clear()
        {
            PaintShop.ReleaseAll();
            foreach (var s in All)
                if (s.Root != null) UnityEngine.Object.Destroy(s.Root);
            All.Clear();
        }

        /// <summary>Keep station objects aligned with the robots list; snap placed stations to their spot.</summary>
        public static void Sync()
        {
            // Trimming from the end keeps All the same length as the robots list, so index i keeps
            // pairing station i with robot i.
            var robots = Store.S.Robots;
            while (All.Count > robots.Count) { UnityEngine.Object.Destroy(All[^1].Root); All.RemoveAt(All.Count - 1); }

            // Allows one default placement per Sync call. The next call can then see the previous
            // station as active, or on the host as Placed, when it picks the following spot.
            bool placedOne = false;
            for (int i = 0; i < robots.Count; i++)
            {
                // New stations come back inactive, so an unplaced robot falls into the placement
                // branch below.
                if (i >= All.Count) All.Add(Spawn(i));
                var st = All[i];
                var r = robots[i];

                // The stored pose is reapplied on each call, but not while Mover.IsMoving reports
                // this index, so it does not overwrite the station during a move.
                if (r.Placed && !Mover.IsMoving(i))
                {
                    st.Root.transform.position = new Vector3(r.X, r.Y, r.Z);
                    st.Root.transform.rotation = Quaternion.Euler(0, r.Yaw, 0);
                    if (!st.Root.activeSelf) st.Root.SetActive(true);
                }
                else if (!r.Placed && !st.Root.activeSelf && !placedOne && Time.time >= st.NextTry)
                {
                    // NextTry is set before the search, so a failed spot search (for example,
                    // before the ship lands) waits 0.5 s instead of raycasting every frame.
                    st.NextTry = Time.time + 0.5f;
                    var spot = DefaultSpot(i);
                    if (spot != null)
                    {
                        placedOne = true;
                        var (p, yaw) = spot.Value;
                        st.Root.transform.SetPositionAndRotation(p, Quaternion.Euler(0, yaw, 0));
                        st.Root.SetActive(true);
                        Plugin.Log.LogInfo($"Station {i} ({r.Palette}) placed at {p}");
                        // Only the host writes the spot into the robot record, saves and
                        // broadcasts. Other peers show their locally found spot until their copy
                        // of the robot reads Placed, after which the branch above uses the stored
                        // pose.
                        if (Net.IsHost)
                        {
                            r.Placed = true;
                            r.X = p.x; r.Y = p.y; r.Z = p.z; r.Yaw = yaw;
                            Store.Save();
                            Net.BroadcastState();
                        }
                    }
                }

                // keep the painted colour matching the robot
                if (st.Root.activeSelf)
                {
                    // ApplyPalette leaves st.Palette unchanged when the material is missing, so
                    // the comparison fails again and the paint is retried on the next call.
                    if (st.Palette != r.Palette) ApplyPalette(st, r.Palette);
                    UpdateScrapVisual(st, r);
                    UpdateReadyVisual(st, r);
                    UpdateAnim(st, r);
                }
            }
        }

        /// <summary>If the game ships a shader of the same name, swap the bundle's materials over to the game's copy.</summary>
        public static void FixShaders()
        {
            // Only the first material's shader name is used to test whether the game's shader is
            // available yet. If it is not, the flag stays false and a later call tries again.
            if (shadersFixed || bundle == null) return;
            var mats = bundle.LoadAllAssets<Material>();
            if (mats.Length == 0 || Shader.Find(mats[0].shader.name) == null) return;

            shadersFixed = true;
            // Each material whose shader name resolves in the game is switched to the game's copy.
            // Materials with no match keep their bundle shader, and all of them are logged.
            foreach (var m in mats)
            {
                var original = m.shader;
                var match = Shader.Find(original.name);
                if (match != null) m.shader = match;
                Plugin.Log.LogInfo($"Material {m.name}: shader '{original.name}' (supported={original.isSupported}) -> game copy found={match != null}, supported={m.shader.isSupported}");
            }
            // The painted and tinted copies held by PaintShop and UsableItems get the same swap
            // once the bundle materials are done.
            PaintShop.FixPaintedShaders();
            UsableItems.FixTintedShaders();
        }

        /// <summary>
        /// Diagnostic text covering the station's position, active state, layer and renderer count,
        /// plus details for at most the first three renderers.
        /// </summary>
        public static string Describe(int i)
        {
            if (i < 0 || i >= All.Count) return "no station";
            var s = All[i];
            var rs = s.Root.GetComponentsInChildren<Renderer>(true);
            return $"at {s.Root.transform.position}, active={s.Root.activeInHierarchy}, layer={LayerMask.LayerToName(s.Root.layer)}, renderers={rs.Length} " +
                   string.Join("; ", rs.Take(3).Select(r => $"{r.GetType().Name} enabled={r.enabled} visible={r.isVisible} mat={(r.sharedMaterial ? r.sharedMaterial.shader.name : "none")}"));
        }

        /// <summary>
        /// Runtime state for one station. Palette and State cache the last values applied, so Sync
        /// and UpdateAnim only do work when the robot's values change.
        /// </summary>
        internal class Station
        {
            public GameObject Root;
            public Animator Anim;
            public Collider BenchCol;
            public Transform ScrapSpot;
            public GameObject ScrapVisual;
            public string ScrapVisualItem;
            public string Palette, State;
            /// <summary>
            /// OneShotUntil is the Time.time at which a PlayOnce animation may be replaced. NextTry
            /// is the earliest Time.time for the next default-spot search.
            /// </summary>
            public float OneShotUntil, NextTry;
            public bool ScrapVisualPainted;
            public GameObject ReadyVisual;
            public Transform Head;
            /// <summary>
            /// Smoothed extra rotation that LateTick multiplies onto the head's current pose each
            /// frame.
            /// </summary>
            public Quaternion Look = Quaternion.identity;
            public Vector3 FaceLocal = Vector3.forward;     // head's forward in root space, measured off the bind pose
        }

        /// <summary>
        /// Index i belongs to Store.S.Robots[i]. Sync adds to and trims this list to keep that
        /// pairing.
        /// </summary>
        public static readonly List<Station> All = new();

        /// <summary>
        /// Builds a hidden station for the given index, from the prefab when one was loaded and
        /// from primitives otherwise.
        /// </summary>
        static Station Spawn(int index)
        {
            var st = new Station();
            if (stationPrefab != null)
            {
                FixShaders();
                st.Root = UnityEngine.Object.Instantiate(stationPrefab);
                st.Anim = st.Root.GetComponentInChildren<Animator>();
                st.BenchCol = st.Root.transform.Find("Bench")?.GetComponent<Collider>();
                st.ScrapSpot = st.Root.transform.Find("Bench/ScrapSpot");
                // Searched by name through all descendants, inactive ones included, so the head
                // bone can sit anywhere in the rig.
                st.Head = st.Root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Head");
                if (st.Head != null)
                    st.FaceLocal = Quaternion.Inverse(st.Head.rotation * Quaternion.Inverse(st.Root.transform.rotation)) * Vector3.forward;
            }
            else
            {
                st.Root = Placeholder(out st.BenchCol, out st.ScrapSpot);
            }

            // The index in the name tells stations apart. DontDestroyOnLoad keeps them across
            // scene loads, so Clear is where they are removed.
            st.Root.name = "CompanyRnD.Station" + index;
            UnityEngine.Object.DontDestroyOnLoad(st.Root);

            // Put the station's mesh colliders on the game's "Room" layer.
            int roomLayer = LayerMask.NameToLayer("Room");
            // NameToLayer returns -1 when the layer does not exist, and then the layers are left
            // as they are.
            if (roomLayer >= 0)
            {
                foreach (var mc in st.Root.GetComponentsInChildren<MeshCollider>(true))
                    mc.gameObject.layer = roomLayer;
                if (stationPrefab == null && st.BenchCol != null)
                    st.BenchCol.gameObject.layer = roomLayer;        // placeholder bench has a plain Collider
            }
            st.Root.SetActive(false);   // shown after we find a floor
            return st;
        }

        /// <summary>
        /// Cube bench (1 m tall, centred at y 0.5, so its top is at 1.0 m), a capsule body 1.6 m
        /// tall behind it with its collider removed, and a ScrapSpot 2 cm above the bench top.
        /// </summary>
        static GameObject Placeholder(out Collider col, out Transform spot)
        {
            var root = new GameObject();
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            // Borrows the selling desk's first mesh material. If there is none, the primitives
            // keep their default material.
            var mat = fallbackMat ?? desk?.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
            fallbackMat = mat;

            var bench = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bench.name = "Bench";
            bench.transform.SetParent(root.transform, false);
            bench.transform.localScale = new Vector3(0.66f, 1f, 1.1f);
            bench.transform.localPosition = new Vector3(0, 0.5f, 0.9f);
            col = bench.GetComponent<Collider>();

            var chassis = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            chassis.transform.SetParent(root.transform, false);
            chassis.transform.localScale = new Vector3(0.5f, 0.8f, 0.5f);
            chassis.transform.localPosition = new Vector3(0, 0.8f, 0.0f);
            UnityEngine.Object.Destroy(chassis.GetComponent<Collider>());

            spot = new GameObject("ScrapSpot").transform;
            spot.SetParent(root.transform, false);
            spot.localPosition = new Vector3(0, 1.02f, 0.9f);

            if (mat != null)
                foreach (var r in root.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = mat;
            return root;
        }

        /// <summary>A spot for a new robot: next in line after a placed one, else a remembered spot, else by the selling desk or the ship door.</summary>
        static (Vector3 pos, float yaw)? DefaultSpot(int index)
        {
            var robots = Store.S.Robots;
            // Anchor is the lowest-index robot, other than this one, already marked Placed, or -1
            // when none is.
            int anchor = Enumerable.Range(0, robots.Count).Where(j => j != index && robots[j].Placed).DefaultIfEmpty(-1).First();
            if (anchor >= 0)
                return NextInRow(new Vector3(robots[anchor].X, robots[anchor].Y, robots[anchor].Z), robots[anchor].Yaw, index);

            var known = KnownSpot.Get();            // remembered from a previous run
            // The saved spot is returned as-is for any index without an anchor. Once the host
            // marks that robot Placed, later robots use the row path instead.
            if (known != null) return known;

            var nearDesk = NearDesk(index);         // next to the selling desk
            // The desk spot is saved so later runs skip the search.
            if (nearDesk != null) { KnownSpot.Set(nearDesk.Value); return nearDesk; }

            var sor = StartOfRound.Instance;
            if (sor == null || !sor.shipHasLanded) return null;   // wait for the ship to land

            var spot = DoorSpot(index);             // out in front of the landed ship's door
            if (spot != null) KnownSpot.Set(spot.Value);
            return spot;
        }

        /// <summary>Remembers where the bench stood, so the next run goes back there.</summary>
        static class KnownSpot
        {
            /// <summary>
            /// Read from disk at most once per run while the read succeeds. A parse error or an
            /// array that is not four long makes Get return null.
            /// </summary>
            static float[] cached;
            static string FilePath => Path.Combine(Paths.ConfigPath, "CompanyRnD.spot.v3.json");

            /// <summary>
            /// Returns the saved position and yaw from a JSON array of x, y, z and yaw.
            /// </summary>
            public static (Vector3, float)? Get()
            {
                try
                {
                    if (cached == null && File.Exists(FilePath))
                        cached = JsonConvert.DeserializeObject<float[]>(File.ReadAllText(FilePath));
                }
                catch { cached = null; }
                if (cached == null || cached.Length != 4) return null;
                return (new Vector3(cached[0], cached[1], cached[2]), cached[3]);
            }

            /// <summary>
            /// Updates the cache before writing, so this run keeps the spot even when the file
            /// write fails silently.
            /// </summary>
            public static void Set((Vector3, float) s)
            {
                cached = new[] { s.Item1.x, s.Item1.y, s.Item1.z, s.Item2 };
                try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(cached)); } catch { }
            }
        }

        /// <summary>The nearest floor hit under a column of air, skipping helper layers, the ship and the stations.</summary>
        static RaycastHit? Ground(Vector3 at, float fromY, float depth, float below = float.MaxValue)
        {
            var sor = StartOfRound.Instance;
            // Layer names that do not exist map to -1 and are dropped here.
            int[] skipLayers = new[] { "LineOfSight", "Triggers", "ScanNode", "MapRadar", "InteractableObject", "PhysicsObject", "Player", "Enemies", "Ignore Raycast" }
                .Select(LayerMask.NameToLayer).Where(l => l >= 0).ToArray();

            // Accepts only surfaces with normal.y above 0.7 (slopes under about 45.6 degrees) and
            // points strictly below the below value. Hits on the ship's elevator or on any station
            // are rejected.
            var hits = Physics.RaycastAll(new Vector3(at.x, fromY, at.z), Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > 0.7f && h.point.y < below
                            && !skipLayers.Contains(h.collider.gameObject.layer)
                            && (sor == null || sor.elevatorTransform == null || !h.transform.IsChildOf(sor.elevatorTransform))
                            && !All.Any(s => s.Root != null && h.transform.IsChildOf(s.Root.transform)))
                .OrderBy(h => h.distance).ToArray();
            return hits.Length == 0 ? null : hits[0];
        }

        /// <summary>A clear floor spot around the selling desk, the one closest to the ship.</summary>
        static (Vector3 pos, float yaw)? NearDesk(int index)
        {
            // Returns null when there is no desk, no StartOfRound, no floor under the desk, or no
            // clear spot around it.
            var sor = StartOfRound.Instance;
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (desk == null || sor == null) return null;

            // Work from the floor under the desk, not the desk itself.
            Vector3 deskPos = desk.transform.position;
            // Example: with the desk at y 10, the ray runs from 10.2 down to 4.2 and only accepts
            // hits below 9.7, so the desk's own top does not count as floor.
            var f0 = Ground(deskPos, deskPos.y + 0.2f, 6f, deskPos.y - 0.3f);
            if (f0 == null) { Plugin.Log.LogWarning($"Couldn't find the floor under the selling desk (desk at {deskPos})."); return null; }
            float floorY = f0.Value.point.y;

            // Distances are measured to the ship's landing point, then to the elevator, and
            // finally to the desk itself.
            Vector3 shipRef = sor.shipLandingPosition != null ? sor.shipLandingPosition.position
                             : sor.elevatorTransform != null ? sor.elevatorTransform.position
                             : deskPos;

            // Candidate spots in a full circle around the desk, a few distances out.
            (Vector3 pos, float yaw)? best = null;
            // Four distances times 16 directions, 22.5 degrees apart, gives 64 candidates.
            foreach (float dist in new[] { 2.5f, 3.2f, 4f, 5f })
            {
                for (int step = 0; step < 16; step++)
                {
                    var far = Quaternion.Euler(0, 22.5f * step, 0) * Vector3.forward;   // out from the desk, full circle
                    var f = Ground(deskPos + far * dist, floorY + 1.5f, 3f);
                    // A candidate is kept only if its floor lies within 0.4 m of the desk's floor
                    // height.
                    if (f == null || Mathf.Abs(f.Value.point.y - floorY) > 0.4f) continue;

                    var p = f.Value.point;
                    // The test box spans 0.2 to 2.0 m above the floor, 0.9 m wide and 1.8 m long,
                    // turned along the outward direction. Any non-trigger collider inside it
                    // rejects the spot.
                    if (Physics.CheckBox(p + Vector3.up * 1.1f, new Vector3(0.45f, 0.9f, 0.9f), Quaternion.LookRotation(far), ~0, QueryTriggerInteraction.Ignore))
                        continue;       // something solid is in the way

                    float d = Vector3.Distance(p, shipRef);
                    // The second slot of best holds the distance to shipRef during this search,
                    // not a yaw; the real yaw is worked out below once the winner is known.
                    if (best == null || d < best.Value.yaw) best = (p, d);
                }
            }
            // Ties keep the earliest candidate, because the comparison is strict.
            if (best == null) { Plugin.Log.LogWarning($"No clear floor next to the selling desk (floor y={floorY:0.00})."); return null; }

            var pos = best.Value.pos;

            // Face toward the ship.
            Vector3 flat = Vector3.ProjectOnPlane(shipRef - pos, Vector3.up);
            // When the ship reference is within 0.1 m horizontally, the direction is too short to
            // use and the yaw falls back to 0.
            float yaw = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat).eulerAngles.y : 0f;

            // Index 0 takes the spot itself, and higher indices line up to its left.
            Vector3 p2 = Row(pos, yaw, index, floorY);
            Plugin.Log.LogInfo($"Station {index} placed by the selling desk at {p2} (desk at {deskPos}, floor {f0.Value.collider.name} y={floorY:0.00})");
            return (p2, yaw);
        }

        /// <summary>
        /// Works in the horizontal direction from the middle of the ship to the door, trying 5,
        /// 6.5, 4 and then 8 m out. The first distance with ground wins.
        /// </summary>
        static (Vector3 pos, float yaw)? DoorSpot(int index)
        {
            var sor = StartOfRound.Instance;
            if (sor?.shipDoorNode == null || sor.middleOfShipNode == null) return null;

            Vector3 door = sor.shipDoorNode.position;
            Vector3 outside = Vector3.ProjectOnPlane(door - sor.middleOfShipNode.position, Vector3.up).normalized;
            // Used unless a wall is found behind the spot, in which case the yaw is replaced
            // below.
            float yaw = Quaternion.LookRotation(-outside).eulerAngles.y;   // face back toward the ship

            // Candidate spots straight out from the door, trying other distances if there's no ground.
            foreach (float dist in new[] { 5f, 6.5f, 4f, 8f })
            {
                var f0 = Ground(door + outside * dist, door.y + 1.5f, 6f);
                if (f0 == null) continue;

                Vector3 pos = f0.Value.point;
                string hugged = "nothing";

                // Back it up against the first wall further out, if there is one.
                var solid = Physics.RaycastAll(pos + Vector3.up * 1.2f, outside, 40f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => Mathf.Abs(h.normal.y) < 0.4f && !h.collider.isTrigger
                                && (sor.elevatorTransform == null || !h.transform.IsChildOf(sor.elevatorTransform))
                                && LayerMask.LayerToName(h.collider.gameObject.layer) != "LineOfSight")
                    .OrderBy(h => h.distance).FirstOrDefault();
                // A wall within 1 m is ignored. Otherwise the spot moves 0.55 m in front of the
                // wall along its normal, if ground there lies within 1 m of the first spot's
                // height, and the station faces away from the wall.
                if (solid.collider != null && solid.distance > 1f)
                {
                    Vector3 dir = Vector3.ProjectOnPlane(solid.normal, Vector3.up).normalized;
                    var clear = Ground(solid.point + dir * 0.55f, pos.y + 1.5f, 3f);
                    if (clear != null && Mathf.Abs(clear.Value.point.y - pos.y) < 1f)
                    {
                        pos = clear.Value.point;
                        hugged = solid.collider.name;
                        yaw = Quaternion.LookRotation(dir).eulerAngles.y;
                    }
                }

                // Further units line up beside it.
                Vector3 p2 = Row(pos, yaw, index, pos.y);
                Plugin.Log.LogInfo($"Station {index} placed in front of the ship at {p2} (back against: {hugged})");
                return (p2, yaw);
            }

            Plugin.Log.LogWarning("No ground in front of the ship door either.");
            return null;
        }

        /// <summary>Walks out from a placed robot until the next unit's footprint on the floor is free.</summary>
        static (Vector3 pos, float yaw) NextInRow(Vector3 basePos, float yaw, int index)
        {
            var left = Quaternion.Euler(0, yaw, 0) * Vector3.left;
            var robots = Store.S.Robots;
            for (int step = 1; step < 200; step++)
            {
                // Example: an anchor at x 0 with yaw 0 has left pointing along -x, so step 1 is at
                // x -1.15 and step 2 is at x -2.3.
                var slot = basePos + left * Spacing * step;
                bool robotThere = robots.Where((r, j) => j != index && r.Placed)
                                        .Any(r => Vector3.Distance(new Vector3(r.X, slot.y, r.Z), slot) < Spacing * 0.5f);
                bool stationThere = All.Where((s, j) => j != index && s.Root != null && s.Root.activeSelf)
                                       .Any(s => Vector3.Distance(new Vector3(s.Root.transform.position.x, slot.y, s.Root.transform.position.z), slot) < Spacing * 0.5f);
                if (robotThere || stationThere) continue;

                var floor = Ground(slot, basePos.y + 1.5f, 3f);
                // The floor height is used only when it lies within 0.5 m of the anchor's height,
                // and the anchor's height is kept otherwise.
                if (floor != null && Mathf.Abs(floor.Value.point.y - basePos.y) < 0.5f) slot.y = floor.Value.point.y;
                return (slot, yaw);
            }
            return (basePos + left * Spacing * index, yaw);     // no free slot: fall back to the robot's index
        }

        /// <summary>Robots in a row are Spacing apart.</summary>
        public const float Spacing = 1.15f;

        /// <summary>
        /// Offsets index n by n times Spacing to the left of the first spot, for example index 2 by
        /// 2.3 m. The height comes from whatever floor the ray finds, cast from 1.5 m above floorY
        /// and 3 m deep.
        /// </summary>
        static Vector3 Row(Vector3 first, float yaw, int index, float floorY)
        {
            if (index == 0) return first;
            var left = Quaternion.Euler(0, yaw, 0) * Vector3.left;
            var slot = first + left * Spacing * index;
            // Hit the actual floor so uneven ground doesn't float the bench in the air.
            var f = Ground(slot, floorY + 1.5f, 3f);
            return f != null ? f.Value.point : slot;
        }

        /// <summary>
        /// Paints only the SkinnedMeshRenderers under a child named "Robot". A placeholder has no
        /// such child, so it records the palette without painting anything.
        /// </summary>
        static void ApplyPalette(Station st, string palette)
        {
            var m = PaintShop.Get(palette);
            if (m == null) return;
            st.Palette = palette;
            var robot = st.Root.transform.Find("Robot");
            foreach (var r in robot?.GetComponentsInChildren<SkinnedMeshRenderer>() ?? Array.Empty<SkinnedMeshRenderer>())
                r.sharedMaterial = m;
        }

        // ─── animation ──────────────────────────────────────────────────────

        /// <summary>How far and how wide a robot looks for players: close and narrow while working, far and wide when idle.</summary>
        const float WorkRange = 3f, WorkYaw = 70f;
        /// <summary>
        /// Idle robots watch up to 25 m away within 90 degrees of their front. Working robots only
        /// watch within 3 m and 70 degrees.
        /// </summary>
        const float IdleRange = 25f, IdleYaw = 90f;

        /// <summary>
        /// Multiplies the smoothed Look onto the head rotation each frame, so it needs to run after
        /// the animator has posed the head.
        /// </summary>
        public static void LateTick()
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            for (int i = 0; i < All.Count; i++)
            {
                var st = All[i];
                if (st.Head == null || st.Root == null || !st.Root.activeInHierarchy) continue;

                // A station with no matching robot, or a robot with no Current job, counts as
                // idle.
                bool idle = i >= Store.S.Robots.Count || Store.S.Robots[i].Current == null;
                float range = idle ? IdleRange : WorkRange, yaw = idle ? IdleYaw : WorkYaw;

                PlayerControllerB watched = null;
                Vector3 target = default;
                // The search starts at the range limit, so the nearest qualifying player wins.
                // Eyes closer than 0.2 m are skipped.
                float best = range;
                if (players != null) foreach (var p in players)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    var eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
                    var to = eye - st.Head.position;
                    float d = to.magnitude;
                    if (d > best || d < 0.2f) continue;
                    var local = st.Root.transform.InverseTransformDirection(to);
                    // Horizontal angle from the root's forward. For example, local (1, 0, 1) is 45
                    // degrees and passes, while (1, 0, -0.1) is about 96 degrees and is rejected
                    // in both modes.
                    if (Mathf.Abs(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg) > yaw) continue;
                    best = d; watched = p; target = eye;
                }

                // Turn from where the head actually points toward the nearest player's eyes.
                var want = Quaternion.identity;
                if (watched != null)
                {
                    var from = st.Head.rotation * st.FaceLocal;
                    var to = (target - st.Head.position).normalized;
                    want = Quaternion.FromToRotation(from, to);
                }
                // Frame-rate independent easing: at 60 fps the blend factor is about 0.095 per
                // frame. With nobody watched, want is identity, so the head eases back to its
                // animated pose.
                st.Look = Quaternion.Slerp(st.Look, want, 1 - Mathf.Exp(-6f * Time.deltaTime));
                st.Head.rotation = st.Look * st.Head.rotation;
            }
        }

        /// <summary>
        /// Crossfades to the named state, and UpdateAnim leaves it alone until the given number of
        /// seconds has passed.
        /// </summary>
        public static void PlayOnce(int robot, string anim, float seconds)
        {
            if (robot < 0 || robot >= All.Count || All[robot].Anim == null) return;
            All[robot].Anim.CrossFade(anim, 0.15f);
            All[robot].OneShotUntil = Time.time + seconds;
            // Clearing State makes UpdateAnim's next check differ from the wanted state, which
            // crossfades back to Working or Sleep.
            All[robot].State = null;    // re-evaluate once it's done
        }

        /// <summary>Deterministic 0..1 from the robot's name — each robot keeps its own phase and tempo.</summary>
        static float Quirk(string name, int salt)
        {
            unchecked
            {
                int h = 17 + salt;
                foreach (char c in name ?? "") h = h * 31 + c;
                return (h & 0x7fffffff) % 1000 / 1000f;
            }
        }

        static void UpdateAnim(Station st, Robot r)
        {
            // Speed ranges from 0.92 to about 1.08 and is set on every call, before the one-shot
            // check.
            if (st.Anim != null) st.Anim.speed = 0.92f + 0.16f * Quirk(r.Name, 3);  // shared controller, different tempo
            if (st.Anim == null || Time.time < st.OneShotUntil) return;
            string want = r.Busy ? "Working" : "Sleep";
            if (st.State == want) return;
            st.State = want;
            // The last argument is the normalized start time, so robots sharing a controller do
            // not loop in step.
            st.Anim.CrossFade(want, 0.3f, 0, Quirk(r.Name, 7));             // each robot starts its loop at its own phase
        }

        /// <summary>
        /// The bench shows a copy of the current job's input item, and nothing when there is no
        /// job.
        /// </summary>
        static void UpdateScrapVisual(Station st, Robot r)
        {
            string want = r.Current?.InputItem;
            // A ScrapVisual can only exist when want is non-null, so r.Current is non-null on the
            // repaint path.
            if (st.ScrapVisualItem == want)
            {
                // repaint once the robot's colour is available
                if (st.ScrapVisual != null && !st.ScrapVisualPainted)
                {
                    var m = PaintShop.Get(r.Current.Palette);
                    if (m != null)
                    {
                        foreach (var mr in st.ScrapVisual.GetComponentsInChildren<MeshRenderer>()) mr.sharedMaterial = m;
                        st.ScrapVisualPainted = true;
                    }
                }
                return;
            }
            if (st.ScrapVisual != null) UnityEngine.Object.Destroy(st.ScrapVisual);
            // The new item name is recorded even when the lookup below fails, so a failed lookup
            // is not repeated until the item changes.
            st.ScrapVisual = null; st.ScrapVisualItem = want;
            if (want == null || st.ScrapSpot == null) return;
            // Copy the item's prefab, found by name.
            var item = StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(i => i.itemName == want);
            if (item?.spawnPrefab == null) return;

            st.ScrapVisual = VisualCopy(item.spawnPrefab);
            // Marked as already painted when the job has no palette, so no repaint is attempted.
            st.ScrapVisualPainted = string.IsNullOrEmpty(r.Current?.Palette);
            st.ScrapVisual.transform.SetParent(st.ScrapSpot, false);
            // Sit it flat the way the game lays it on a surface.
            st.ScrapVisual.transform.localRotation = Quaternion.Euler(item.restingRotation);

            // Lay it so its long axis runs along the bench, not across it.
            var rs = st.ScrapVisual.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return;
            // Recomputed after the rotation, because world bounds change when the copy turns.
            Bounds Footprint() { var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate(r.bounds); return b; }

            var axis = st.ScrapSpot.parent;                       // bench faces where the robot looks
            var size = Footprint().size;
            float across = Mathf.Abs(Vector3.Dot(axis.right, size)), along = Mathf.Abs(Vector3.Dot(axis.forward, size));
            if (across > along) st.ScrapVisual.transform.Rotate(0, 90, 0, Space.Self);

            // Centres the copy on the spot horizontally and lifts or lowers it so its lowest point
            // sits at the spot's height.
            var fit = Footprint();
            st.ScrapVisual.transform.position += new Vector3(
                st.ScrapSpot.position.x - fit.center.x,
                st.ScrapSpot.position.y - fit.min.y,              // flat on the bench's top, not halfway through
                st.ScrapSpot.position.z - fit.center.z);
        }

        /// <summary>
        /// Layers whose meshes are left out of visual copies.
        /// </summary>
        static bool HelperLayer(int layer)
        {
            var name = LayerMask.LayerToName(layer);
            return name == "ScanNode" || name == "MapRadar" || name == "Triggers" || name == "InteractableObject";
        }

        /// <summary>A copy of the item's own meshes, without the scan-node box or any other helper child.</summary>
        internal static GameObject VisualCopy(GameObject prefab)
        {
            var root = new GameObject("ScrapVisual");
            // Combined with each part's localToWorld, this gives the part's matrix in the prefab
            // root's local space. The root's rotation is dropped, and its scale is restored in
            // AddMesh.
            var toModel = prefab.transform.worldToLocalMatrix;

            // Place each mesh relative to the prefab's root.
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf?.sharedMesh == null || !r.enabled || !r.gameObject.activeSelf || HelperLayer(r.gameObject.layer) || r.name.IndexOf("scan", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                AddMesh(root, mf.sharedMesh, r.sharedMaterials, toModel * r.transform.localToWorldMatrix, prefab.transform.lossyScale);
            }
            foreach (var r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh == null || !r.enabled || HelperLayer(r.gameObject.layer)) continue;
                AddMesh(root, r.sharedMesh, r.sharedMaterials, toModel * r.transform.localToWorldMatrix, prefab.transform.lossyScale);
            }
            return root;
        }

        /// <summary>
        /// Position comes from the matrix's translation column times the root scale. Rotation and
        /// scale come from the matrix, with the root scale multiplied in.
        /// </summary>
        static void AddMesh(GameObject root, Mesh mesh, Material[] mats, Matrix4x4 m, Vector3 rootScale)
        {
            var go = new GameObject("part");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = Vector3.Scale(m.GetColumn(3), rootScale);
            // A negative determinant means the part is mirrored, which Matrix4x4.rotation cannot
            // express. Flipping local x first leaves a plain rotation to read out.
            if (m.determinant < 0)
            {
                // A mirrored part: take the rotation from the matrix with the reflection removed,
                // then put the reflection back as a negative x scale.
                var mirror = Matrix4x4.Scale(new Vector3(-1, 1, 1));
                var fixedUp = m * mirror;
                go.transform.localRotation = fixedUp.rotation;
                var s = fixedUp.lossyScale;
                s.x = -s.x;
                go.transform.localScale = Vector3.Scale(s, rootScale);
                // Records each mirrored part in the test log.
                TestLog.Log("MODEL", $"mirrored_part mesh=\"{mesh?.name}\" kept_mirrored=True");
            }
            else
            {
                go.transform.localRotation = m.rotation;
                go.transform.localScale = Vector3.Scale(m.lossyScale, rootScale);
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        // ─── ready-gear indicator ───────────────────────────────

        static void UpdateReadyVisual(Station st, Robot r)
        {
            // Shown while any Ready entry has a positive count and Rules.On accepts its key,
            // provided the station has a ScrapSpot. The gift is only created or destroyed when
            // that answer changes.
            bool want = r.Ready.Any(kv => kv.Value > 0 && Rules.On(kv.Key)) && st.ScrapSpot != null;
            if (want == (st.ReadyVisual != null)) return;
            if (!want) { UnityEngine.Object.Destroy(st.ReadyVisual); st.ReadyVisual = null; return; }

            // The game's own Gift box.
            var gift = StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(i => i != null && i.itemName == "Gift");
            var g = gift?.spawnPrefab != null ? VisualCopy(gift.spawnPrefab) : GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Without the game's Gift item, a 0.25 m cube stands in, with its collider removed
            // like the copied gift.
            if (gift?.spawnPrefab == null) { g.transform.localScale = Vector3.one * 0.25f; UnityEngine.Object.Destroy(g.GetComponent<Collider>()); }
            g.name = "ReadyGear";
            var axis = st.ScrapSpot.parent;                 // the bench's local frame — the robot faces its +Z
            g.transform.SetParent(st.ScrapSpot, false);
            // Placed 0.35 m along the bench's forward from the spot, then raised so its lowest
            // point sits at the spot's height.
            g.transform.position = st.ScrapSpot.position + axis.forward * 0.35f;
            var rs = g.GetComponentsInChildren<Renderer>();
            if (rs.Length > 0)
            {
                var b = rs[0].bounds;
                foreach (var x in rs) b.Encapsulate(x.bounds);
                g.transform.position += Vector3.up * (st.ScrapSpot.position.y - b.min.y);
            }
            st.ReadyVisual = g;
        }

        /// <summary>Does the ray hit the ready-gear box? Bounds, not colliders: the copy has none.</summary>
        public static bool LookingAtReady(Station st, Ray ray)
        {
            if (st.ReadyVisual == null) return false;
            foreach (var r in st.ReadyVisual.GetComponentsInChildren<Renderer>())
            {
                var b = r.bounds; b.Expand(0.08f);
                if (b.IntersectRay(ray, out float d) && d < 3f) return true;
            }
            return false;
        }

        /// <summary>Does the ray hit the item on the bench? Bounds, not colliders: the copy has none.</summary>
        public static bool LookingAtScrap(Station st, Ray ray)
        {
            if (st.ScrapVisual == null) return false;
            foreach (var r in st.ScrapVisual.GetComponentsInChildren<Renderer>())
            {
                var b = r.bounds; b.Expand(0.08f);
                if (b.IntersectRay(ray, out float d) && d < 3f) return true;
            }
            return false;
        }
    }
}
