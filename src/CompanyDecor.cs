using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompanyRnD;

// Ship decoration, outside the ship too. While landed at the Company, build mode
// works near the ship and the ship's bounds are stretched, so a piece can be put
// down outside. Such a piece is stored with the pose of each of its parts, held
// there while the Company map is loaded and hidden everywhere else.
internal static class CompanyDecor
{
    static ShipBuildModeManager Build => ShipBuildModeManager.Instance;
    private static readonly Dictionary<int, PlaceableShipObject> byId = new Dictionary<int, PlaceableShipObject>();
    private static BoxCollider shipBox;
    private static Vector3 shipBoxSize;
    private static bool stretched;
    /// <summary>
    /// The original enabled or mute flag of each component we switched off. An entry means the
    /// object is currently hidden by us.
    /// </summary>
    private static readonly Dictionary<GameObject, List<(Component c, bool was)>> hiddenState = new Dictionary<GameObject, List<(Component, bool)>>();
    // placements wait a few frames before they are recorded
    private static readonly Dictionary<int, (PlaceableShipObject p, Vector3 at, int after)> pending =
        new Dictionary<int, (PlaceableShipObject, Vector3, int)>();
    /// <summary>
    /// Release happens only on the frame a stored piece is first picked up, not on every frame it
    /// is held.
    /// </summary>
    private static PlaceableShipObject lastMoving;
    private static bool hooked;
    private static float lookupTimer;

    public static bool AllowedHere() => Research.AtCompany &&
        StartOfRound.Instance != null &&
        StartOfRound.Instance.shipHasLanded &&
        !StartOfRound.Instance.shipIsLeaving;

    private static bool CompanyMapLoaded()
    {
        var sc = SceneManager.GetSceneByName(Research.CompanyScene);
        return sc.IsValid() && sc.isLoaded;
    }

    // Everything one decoration is made of. The transform you drag off the shelf
    // is often a child of what rides with the ship, so parents are climbed until
    // one that takes something else along.
    private static List<Transform> Parts(PlaceableShipObject p)
    {
        // With no ship, Lift returns every transform unchanged.
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        var starts = new[]
        {
            p.parentObject != null ? p.parentObject.transform : null,
            p.parentObjectSecondary,
            p.transform,
            p.mainTransform,
            p.mainMesh != null ? p.mainMesh.transform : null,
        }.Where(t => t != null).Distinct().ToList();
        var ours = new HashSet<Component>();
        foreach (var t in starts)
        {
            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) ours.Add(r);
            foreach (var c in t.GetComponentsInChildren<Collider>(true)) ours.Add(c);
        }
        var all = new HashSet<Transform>();
        foreach (var t in starts) all.Add(Lift(t, ship, ours));
        foreach (var c in ours) all.Add(Lift(c.transform, ship, ours));
        all.Remove(ship); // never move the ship itself
        var ts = all.Where(t => t != null).ToList();
        // drop parts that sit under another part
        return ts.Where(t => !ts.Any(o => o != t && t.IsChildOf(o))).ToList();
    }

    // step up while the parent holds nothing else of ours and isn't the ship
    private static Transform Lift(Transform t, Transform ship, HashSet<Component> ours)
    {
        // Only transforms under the ship are climbed. Anything else is used as it is.
        if (ship != null && t.IsChildOf(ship) && t != ship)
            while (t.parent != null && t.parent != ship)
            {
                var up = t.parent;
                // A parent is taken only if every renderer and collider under it belongs to this
                // piece, and any other placeable under it sits below t or uses one of our
                // colliders. This way climbing never takes along another decoration.
                bool alone = up.GetComponentsInChildren<Renderer>(true).All(ours.Contains)
                          && up.GetComponentsInChildren<Collider>(true).All(ours.Contains)
                          && up.GetComponentsInChildren<PlaceableShipObject>(true)
                                .All(x => x.transform.IsChildOf(t) || ours.Contains(x.placeObjectCollider));
                if (!alone) break;
                t = up;
            }
        return t;
    }

    private static string PathOf(Transform t)
    {
        var names = new List<string>();
        // The path is root-first. Siblings that share a name give the same path.
        for (var c = t; c != null; c = c.parent) names.Add(c.name);
        names.Reverse();
        return string.Join("/", names);
    }

    public static void Tick()
    {
        if (!hooked)
        {
            // Subscribed once. Hold runs again just before rendering, so the stored pose is what
            // gets drawn even if something moved the parts during the frame.
            Application.onBeforeRender += Hold;
            hooked = true;
        }
        var s = StartOfRound.Instance;
        if (s == null)
            return;
        if (shipBox == null)
        {
            // only a box collider can be stretched; otherwise the bounds stay as they are
            shipBox = s.shipInnerRoomBounds as BoxCollider;
            if (shipBox != null)
                shipBoxSize = shipBox.size;
        }
        // while building at the Company, the ship's bounds reach far enough to
        // place pieces outside
        bool want = AllowedHere() && Build != null && Build.InBuildMode;
        // Size is written only when the wanted state changes, so leaving build mode or the Company
        // puts the original back.
        if (shipBox != null && want != stretched)
        {
            stretched = want;
            // Local units. A 20 x 8 x 30 box becomes 180 x 68 x 190, reaching 80 further on each
            // horizontal side, which matches the 80 reach in BuildModePatches.Conditions.
            shipBox.size = want ? shipBoxSize + new Vector3(160f, 60f, 160f) : shipBoxSize;
        }
        WatchBuildMode();
        // Runs before Hold, so a piece recorded this tick is held in the same tick.
        RecordPending();
        Hold();
    }

    // keep stored pieces at their spots while the Company map is loaded, hide them otherwise
    private static void Hold()
    {
        var stored = Store.S.CompanyDecor;
        if (stored.Count == 0) return;
        bool mapLoaded = CompanyMapLoaded();
        foreach (var d in stored)
        {
            var p = Find(d.Id);
            if (p == null) continue;
            // The piece the player is dragging is left alone so their move isn't overridden.
            if (Build != null && Build.InBuildMode && Build.placingObject == p) continue;
            if (pending.ContainsKey(d.Id)) continue; // just placed: not recorded yet
            // The component tying it to the ship is off while the Company map is loaded, so it
            // can't pull the piece back. It is back on everywhere else.
            if (p.parentObject != null) p.parentObject.enabled = !mapLoaded;
            var parts = Parts(p);
            for (int i = 0; i < parts.Count; i++)
            {
                if (mapLoaded)
                {
                    var pose = d.PoseFor(PathOf(parts[i]), i);
                    if (pose != null)
                        parts[i].SetPositionAndRotation(new Vector3(pose[0], pose[1], pose[2]),
                                                        Quaternion.Euler(pose[3], pose[4], pose[5]));
                }
                Show(parts[i].gameObject, mapLoaded);
            }
        }
    }

    private static void WatchBuildMode()
    {
        var moving = Build != null && Build.InBuildMode ? Build.placingObject : null;
        if (moving != null && moving != lastMoving && Store.S.CompanyDecor.Any(d => d.Id == moving.unlockableID))
            Release(moving); // being moved again: when it is put down, the new spot is recorded
        lastMoving = moving;
    }

    private static PlaceableShipObject Find(int id)
    {
        // a full sweep is costly, so it runs at most every two seconds unless
        // the id is missing
        if (Time.time >= lookupTimer || !byId.ContainsKey(id))
        {
            // An id with no object behind it forces a full sweep on every call.
            lookupTimer = Time.time + 2f;
            byId.Clear();
            foreach (var p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                byId[p.unlockableID] = p;
        }
        PlaceableShipObject found;
        byId.TryGetValue(id, out found);
        return found;
    }

    // outside the ship's original (unstretched) bounds
    private static bool OutsideShip(Vector3 world)
    {
        if (shipBox == null)
            return false;
        // Tested in the box's local space against the original size, not the stretched one.
        var local = shipBox.transform.InverseTransformPoint(world) - shipBox.center;
        var h = shipBoxSize * 0.5f;
        return Mathf.Abs(local.x) > h.x || Mathf.Abs(local.y) > h.y || Mathf.Abs(local.z) > h.z;
    }

    private static void Show(GameObject go, bool on)
    {
        if (!on)
        {
            // If it is already hidden, the first saved state is kept, so hiding twice never
            // records "off" as the original.
            if (hiddenState.ContainsKey(go))
                return;
            var list = new List<(Component, bool)>();
            // turn off, don't delete, so everything can be restored
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                list.Add((r, r.enabled));
                r.enabled = false;
            }
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                list.Add((c, c.enabled));
                c.enabled = false;
            }
            foreach (var li in go.GetComponentsInChildren<Light>(true))
            {
                list.Add((li, li.enabled));
                li.enabled = false;
            }
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true))
            {
                // Audio is muted rather than disabled, and the earlier mute flag is saved.
                list.Add((a, a.mute));
                a.mute = true;
            }
            hiddenState[go] = list;
        }
        else
        {
            if (!hiddenState.TryGetValue(go, out var list))
                return;
            foreach (var (c, was) in list)
            {
                // Components destroyed since hiding compare equal to null and are skipped.
                if (c == null) continue;
                switch (c)
                {
                    case Renderer r: r.enabled = was; break;
                    case Collider cc: cc.enabled = was; break;
                    case Light li: li.enabled = was; break;
                    case AudioSource a: a.mute = was; break;
                }
            }
            hiddenState.Remove(go);
        }
    }

    private static void Release(PlaceableShipObject p)
    {
        if (p == null)
            return;
        if (p.parentObject != null)
            p.parentObject.enabled = true;
        foreach (var part in Parts(p))
            Show(part.gameObject, true);
    }

    public static void OnPlaced(PlaceableShipObject p, Vector3 placedAt)
    {
        if (p == null)
            return;
        // forget any earlier spot; the new one is recorded a few frames later
        Store.S.CompanyDecor.RemoveAll(d => d.Id == p.unlockableID);
        if (p.parentObject != null)
        {
            p.parentObject.enabled = true;
            p.parentObject.MoveToOffset();
        }
        Release(p);
        // Recorded no earlier than three frames on: placed at frame 100, it is read at frame 103
        // or later. Until then Hold skips it.
        pending[p.unlockableID] = (p, placedAt, Time.frameCount + 3);
    }

    // stored where it was put down, if that is outside the ship at the Company
    private static void RecordPending()
    {
        if (pending.Count == 0) return;
        // Copied, because entries are removed inside the loop.
        foreach (var id in pending.Keys.ToList())
        {
            var (p, at, after) = pending[id];
            if (Time.frameCount < after)
                continue;
            pending.Remove(id);
            if (p == null)
                continue;
            // The placement point decides inside or outside, not where the parts ended up.
            if (Research.AtCompany && OutsideShip(at))
            {
                var paths = new List<string>();
                var poses = new List<float[]>();
                foreach (var t in Parts(p))
                {
                    var e = t.eulerAngles;
                    paths.Add(PathOf(t));
                    // World position and Euler angles, which Hold restores through
                    // Quaternion.Euler.
                    poses.Add(new[] { t.position.x, t.position.y, t.position.z, e.x, e.y, e.z });
                }
                Store.S.CompanyDecor.Add(new DecorSpot { Id = p.unlockableID, Paths = paths, Poses = poses });
                Plugin.Log.LogInfo($"Decoration {p.unlockableID} ({p.name}) placed at the Company at {at}, parts: {string.Join(" | ", paths)}");
            }
            else
                Plugin.Log.LogInfo($"Decoration {p.unlockableID} ({p.name}) placed inside the ship at {at}");
            // Only the host saves and broadcasts. Other machines keep the record locally.
            if (Net.IsHost) { Store.Save(); Net.BroadcastState(); }
        }
    }

    // Taken back into storage. Called from the RPC after the game did its thing.
    public static void OnStored(int unlockableId)
    {
        // Nothing was stored for this id, so there is nothing to release or save.
        if (Store.S.CompanyDecor.RemoveAll(d => d.Id == unlockableId) == 0)
            return;
        Release(Find(unlockableId));
        if (Net.IsHost) { Store.Save(); Net.BroadcastState(); }
    }
}

internal class DecorSpot
{
    public int Id;
    public float X, Y, Z;            // legacy single-part fields, still read for old states
    public float RX, RY, RZ;
    // The parts are stored by path, not by index: the hierarchy can grow under
    // any part later, and an index would shift - a path just matches the
    // transform it names.
    public List<string> Paths = new List<string>();
    public List<float[]> Poses = new List<float[]>();

    // pose for a part, by where it lives
    public float[] PoseFor(string path, int i)
    {
        // Siblings of one name share a path, so the part's own index is taken when it matches.
        int at = i < Paths.Count && Paths[i] == path ? i : Paths.IndexOf(path);
        if (at >= 0 && at < Poses.Count) return Poses[at];
        // The state has paths but not this one, so this part is left where it is.
        if (Paths.Count > 0) return null; // has names, and ours is not among them
        return PoseOf(i); // older states without paths
    }

    /// <summary>
    /// Older states: by index, or for part 0 with no pose list, the single X..RZ pose.
    /// </summary>
    public float[] PoseOf(int i) => i < Poses.Count ? Poses[i] :
        (i == 0 && Poses.Count == 0) ? new[] { X, Y, Z, RX, RY, RZ } : null;
}

[HarmonyPatch(typeof(ShipBuildModeManager))]
internal static class BuildModePatches
{
    // At the Company, building is also allowed standing within reach of the ship.
    [HarmonyPostfix]
    [HarmonyPatch("PlayerMeetsConditionsToBuild")]
    private static void Conditions(ref bool __result)
    {
        // Only ever turns a false result true. A true result is never touched.
        if (__result || !CompanyDecor.AllowedHere())
            return;
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null || me.isPlayerDead || me.isTypingChat || me.inSpecialInteractAnimation || me.inTerminalMenu)
            return;
        // Measured from the ship's origin, up to 80 units away.
        if (Vector3.Distance(me.transform.position, StartOfRound.Instance.elevatorTransform.position) > 80f)
            return;
        __result = true;
    }

    // Every placement is noted with the spot it was put down at.
    [HarmonyPostfix]
    [HarmonyPatch("PlaceShipObject")]
    private static void Placed(Vector3 placementPosition, PlaceableShipObject placeableObject)
        => CompanyDecor.OnPlaced(placeableObject, placementPosition);

    /// <summary>
    /// Runs after the client RPC on each machine that receives it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("StoreShipObjectClientRpc")]
    private static void Stored(int unlockableID)
        => CompanyDecor.OnStored(unlockableID);
}
