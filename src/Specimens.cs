/*
 * Defines which enemies can be caught whole or sampled, registers one jar or vial item per kind,
 * and runs the placeable gear. The host's OnHost routes requests. A "jar" request goes to HostJar,
 * which spawns the item and then either despawns a small enemy or records a big one in sampled.
 * Cloak and other gear are broadcast to everyone as replies carrying the values Cloak and Placed
 * take. Placed builds a dot mesh owned by a self-expiring PlacedThing, and cloak timers and spore
 * clouds feed Unseen, CloakLeft and CoverLeft. Hook runs locally: raycast, Rope animation, a beam
 * request, then a pull.
 */
namespace CompanyRnD;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

/// Specimen jars and tissue samples, and the gear that gets placed in the world.
internal static class Specimens
{
    /// <summary>
    /// KindOf takes the first kind whose Enemy list holds the exact lower-cased enemy name, so
    /// names must be written in lower case. The four Big kinds yield tissue samples from living
    /// enemies; the rest are caught whole as specimens.
    /// </summary>
    public static readonly Kind[] Kinds =
    {
        new() { Key = "hoarder", Name = "Hoarding bug", Enemy = new[] { "hoarding bug", "hoarderbug" }, Tint = new Color(1.0f, 0.8f, 0.3f) },
        new() { Key = "spore", Name = "Spore lizard", Enemy = new[] { "puffer", "spore lizard" }, Tint = new Color(0.55f, 1.0f, 0.45f) },
        new() { Key = "blob", Name = "Hygrodere", Enemy = new[] { "blob", "hygrodere" }, Tint = new Color(0.35f, 1.0f, 0.85f) },
        new() { Key = "flea", Name = "Snare flea", Enemy = new[] { "centipede", "snare flea" }, Tint = new Color(0.95f, 0.75f, 0.55f) },
        new() { Key = "bracken", Name = "Bracken", Enemy = new[] { "flowerman", "bracken" }, Tint = new Color(0.85f, 0.3f, 0.3f) },
        new() { Key = "coil", Name = "Coil-head", Enemy = new[] { "spring", "coil-head", "coilhead" }, Tint = new Color(0.7f, 0.75f, 1.0f) },
        new() { Key = "jester", Name = "Jester", Enemy = new[] { "jester" }, Tint = new Color(1.0f, 0.45f, 0.9f) },
        new() { Key = "worm", Name = "Earth Leviathan", Big = true, Enemy = new[] { "earth leviathan", "sandworm" }, Tint = new Color(1.0f, 0.6f, 0.35f) },
        new() { Key = "giant", Name = "Forest Keeper", Big = true, Enemy = new[] { "forestgiant", "forest giant", "forest keeper" }, Tint = new Color(0.55f, 0.85f, 0.45f) },
        new() { Key = "oldbird", Name = "Old Bird", Big = true, Enemy = new[] { "radmech", "old bird" }, Tint = new Color(0.55f, 0.6f, 0.8f) },
        new() { Key = "dog", Name = "Eyeless dog", Big = true, Enemy = new[] { "mouthdog", "eyeless dog" }, Tint = new Color(1.0f, 0.4f, 0.4f) },
    };

    /// <summary>
    /// First throws if no kind has this key. For example, ItemOf("blob") gives "Hygrodere
    /// specimen".
    /// </summary>
    public static string ItemOf(string key) => Kinds.First(k => k.Key == key).Item;

    /// The only ones you may carry or turn in.
    public static string[] TissueItems => Kinds.Where(k => k.Big).Select(k => k.Item).ToArray();

    /// <summary>
    /// Item is derived from Name and Big, so "Earth Leviathan" with Big set becomes "Earth
    /// Leviathan tissue sample". That string is what gets registered, spawned and checked with
    /// Rules.ItemOn.
    /// </summary>
    internal class Kind
    {
        public string Key, Name;
        public string[] Enemy;
        public bool Big;
        public string Item => Big ? Name + " tissue sample" : Name + " specimen";
        public Color Tint = Color.white;
    }

    public static Kind KindOf(EnemyAI e)
    {
        // A null enemy or a missing type gives an empty name and returns null without searching.
        // Otherwise the match is on the whole trimmed name, so "Hoarding Bug " becomes "hoarding
        // bug" and maps to hoarder.
        string n = (e?.enemyType?.enemyName ?? "").Trim().ToLowerInvariant();
        return n == "" ? null : Kinds.FirstOrDefault(k => k.Enemy.Contains(n));
    }

    public static void Register()
    {
        foreach (var k in Kinds)
        {
            // Big kinds get the Flask look, SampleVial, value 60, weight 120, scale 1.03 and a
            // fixed position. Small kinds get the pickle jar look, SpecimenJar, value 40, weight
            // 90, scale 1.1 and the zero vector.
            var m = UsableItems.Make(null, k.Item, k.Big ? "Flask" : "Jar of pickles", k.Big ? "SampleVial" : "SpecimenJar", k.Tint, keep: true, value: k.Big ? 60 : 40, weight: k.Big ? 120 : 90, scale: k.Big ? 1.03f : 1.1f,
                at: k.Big ? new Vector3(-47, 94, 82) : default);
            if (k.Big) m.Hold = "Easter egg";
        }
    }

    /// <summary>
    /// Level 0 reaches 2.2 units, and each level adds 0.4, so level 2 gives 3.0.
    /// </summary>
    public static float Reach(float lvl) => 2.2f + 0.4f * lvl;

    public static bool CanJar(PlayerControllerB p, float lvl, out EnemyAI target, out string why)
    {
        // The nearest candidate is chosen before its kind or state is checked. A closer unknown or
        // ineligible enemy therefore makes the whole call fail, even if an eligible one stands
        // behind it.
        target = null; why = "Nothing close enough to catch."; float best = float.MaxValue;
        var cam = p.gameplayCamera.transform;
        foreach (var e in RoundManager.Instance.SpawnedEnemies)
        {
            if (e == null) continue;
            // Distance and angle are measured to a point 0.4 above the enemy's origin rather than
            // its feet.
            var d = e.transform.position + Vector3.up * 0.4f - cam.position;
            // Big kinds get 2 extra units. At level 1 that is 2.6 for a small enemy and 4.6 for a
            // big one.
            if (d.magnitude > Reach(lvl) + (KindOf(e)?.Big == true ? 2f : 0)) continue;
            // Only enemies within 55 degrees of where the camera looks count.
            if (Vector3.Angle(cam.forward, d) > 55) continue;
            if (d.magnitude < best) { best = d.magnitude; target = e; }
        }
        if (target == null) return false;
        var kind = KindOf(target);
        if (kind == null) { why = "The jar doesn't know what that is."; target = null; return false; }
        // Turned off is turned off, big or little.
        if (!Rules.ItemOn(kind.Item)) { why = "The host has turned this specimen off."; target = null; return false; }
        // Samples only require a living enemy whose id is not yet in this machine's sampled set.
        if (kind.Big)
        {
            if (target.isEnemyDead) { why = "Samples have to come from a living one."; target = null; return false; }
            if (sampled.Contains(target.NetworkObjectId)) { why = "You already took a sample from this one."; target = null; return false; }
            return true;
        }
        // A small enemy may be jarred if it is dead, stunned or shrunk. From level 3 any lively
        // one passes too.
        if (target.isEnemyDead || target.stunNormalizedTimer > 0 || Weapons.IsShrunk(target) || lvl >= 3) return true;
        why = "It's too lively. Stun it, shrink it or kill it first.";
        target = null; return false;
    }

    // Finds it by network id, not position — the enemy may have moved since the request was sent.
    public static void HostJar(Request r)
    {
        // The request's Name carries the enemy's network id as text. A bad number or an id that is
        // no longer spawned drops the request silently.
        if (!ulong.TryParse(r.Name, out ulong id) || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
        var e = no.GetComponent<EnemyAI>();
        var kind = KindOf(e);
        // Kind and the host's on/off rule are checked again here, because the client's CanJar
        // result may be stale.
        if (e == null || kind == null || !Rules.ItemOn(kind.Item)) return;
        Vector3 at = new(r.Pos[0], r.Pos[1], r.Pos[2]);
        TestLog.Log("JAR", $"host_catch enemy={TestLog.E(e)} kind={kind.Key} big={kind.Big} dead={e.isEnemyDead} stunned={e.stunNormalizedTimer > 0} shrunk={Weapons.IsShrunk(e)}");
        if (kind.Big)
        {
            // HashSet.Add returns false for an id already present, so only the first request for a
            // given enemy spawns a sample.
            if (e.isEnemyDead || !sampled.Add(id)) return; // once only, even with several players at it
            // The "sampled" reply carries the enemy id to every machine and goes out before the
            // item spawns.
            Net.NoticeAllRaw(new Reply { Type = "sampled", NetId = id });
            UsableItems.SpawnScrapByName(kind.Item, at);
            TestLog.Log("JAR", $"sample_spawned item=\"{kind.Item}\"");
            Net.NoticeAll("Got a " + kind.Item + "!");
            return;
        }
        // The item spawns at the position the client sent, before the enemy is removed.
        UsableItems.SpawnScrapByName(kind.Item, at);
        TestLog.Log("JAR", $"specimen_spawned item=\"{kind.Item}\" enemy_removed=true");
        Net.NoticeAll("Caught a " + kind.Name + "!");
        // The IsSpawned check keeps a second request that arrives after the despawn from
        // despawning again.
        if (e.NetworkObject.IsSpawned) e.NetworkObject.Despawn(true); // the whole point: it's a pickle now
    }

    public static void MarkSampled(ulong id) => sampled.Add(id);
    /// <summary>
    /// Network ids of enemies already sampled. Nothing in this class removes entries, so an id
    /// stays marked for as long as the process runs.
    /// </summary>
    static readonly HashSet<ulong> sampled = new();

    public static void OnHost(Request r)
    {
        Vector3 at = new(r.Pos[0], r.Pos[1], r.Pos[2]);
        // A level of zero or below is treated as 1 before Rules.Effect scales it.
        int Lv = Mathf.Max(1, r.Value);
        float Eff = Rules.Effect(r.GearId, Lv);
        // Duration in seconds for the placed reply. For example, a spore bomb at effect 2 lasts 20
        // seconds, and gear without its own formula lasts 600.
        float s = r.GearId switch { "sporebomb" => CloudSeconds(Eff), "slimetrap" => SlimeSeconds(Eff), "decoy" => DecoySeconds(Eff), _ => 600 };
        if (r.GearId == "jar") HostJar(r);
        else if (r.GearId == "cloak")
            Net.NoticeAllRaw(new Reply { Type = "cloak", NetId = (ulong)r.Slot, Pos = new[] { CloakSeconds(Eff), 0, 0, 0 } });
        else Net.NoticeAllRaw(new Reply { Type = "placed", Item = r.GearId, Slot = Lv, NetId = ++placedCount, Pos = new[] { at.x, at.y, at.z, s } });
    }
    /// <summary>
    /// Counted only where OnHost runs. The pre-increment makes the first id 1.
    /// </summary>
    static ulong placedCount;

    public static void Cloak(ulong clientId, float seconds)
    {
        // Stores an end time, so a new cloak replaces any remaining time rather than adding to it.
        cloaked[clientId] = Time.time + seconds;
        TestLog.Log("CLOAK", $"player={clientId} seconds={seconds:0.0}");
    }

    public static void Gone(ulong id)
    {
        // Setting Until to 0 makes LateUpdate's expiry test pass, so destruction happens in one
        // place.
        foreach (var thing in UnityEngine.Object.FindObjectsOfType<PlacedThing>())
            if (thing.Id == id) thing.Until = 0; // it tidies itself up on its next frame
    }

    /// <summary>
    /// End time in seconds, keyed by player client id.
    /// </summary>
    static readonly Dictionary<ulong, float> cloaked = new();
    /// <summary>
    /// Spore clouds as centre, radius and end time. Placed prunes expired entries only when it adds
    /// a new one.
    /// </summary>
    static readonly List<(Vector3 pos, float r, float until)> clouds = new();

    // The rope is a line from the hand to the anchor, with a claw at its end: out, hold, back.
    public static IEnumerator Rope(Transform gun, Vector3 anchor, float hold, Transform handClaw = null)
    {
        // With no material nothing is drawn, and the held claw is never hidden.
        var glow = Lidar.Glow(new Color(0.55f, 0.5f, 0.45f), 0.4f);
        if (glow == null) yield break;
        var root = new GameObject("CompanyRnD.Rope");
        var line = root.AddComponent<LineRenderer>();
        line.sharedMaterial = glow; line.widthMultiplier = 0.025f; line.positionCount = 2; line.useWorldSpace = true;
        line.shadowCastingMode = ShadowCastingMode.Off;
        Mesh claw = null;
        GameObject tip;
        Renderer[] kept = null;
        // When a claw is given, the result is the claw's world position. If the gun transform is
        // destroyed, the rope end falls back to the anchor.
        Vector3 HandPos() => gun == null ? anchor : gun.position + (handClaw != null ? handClaw.position - gun.position : Vector3.zero);
        if (handClaw != null)
        {
            // The held item has its own claw: send a copy of it out and hide the original until it is back.
            tip = UnityEngine.Object.Instantiate(handClaw.gameObject, handClaw.position, handClaw.rotation);
            // Applying the claw's world scale as the copy's local scale gives the copy the same
            // size, since the copy has no parent at this point.
            tip.transform.localScale = handClaw.lossyScale;        // the claw's own scale, whatever the hand is
            // The copy is parented with its world position kept, so destroying root later also
            // removes the flying claw.
            tip.transform.SetParent(root.transform, true);
            kept = handClaw.GetComponentsInChildren<Renderer>();
            foreach (var r in kept) r.enabled = false;      // now only the rope and the flying claw are visible
        }
        else
        {
            // In the open, so the line always has something at the end of it.
            var pale = Lidar.Glow(new Color(0.8f, 0.8f, 0.85f), 1.5f);
            tip = new GameObject("Claw"); tip.transform.SetParent(root.transform, false);
            var p = new List<Vector3>();
            // Three points spaced 120 degrees apart on a 0.08 circle, plus the centre, make the
            // claw drawn in the open.
            for (int i = 0; i < 3; i++) { float a = i * Mathf.PI * 2 / 3f; p.Add(new Vector3(Mathf.Cos(a) * 0.08f, 0, Mathf.Sin(a) * 0.08f)); }
            p.Add(Vector3.zero);
            claw = Lidar.Dots(p, 0.04f);
            tip.AddComponent<MeshFilter>().sharedMesh = claw; tip.AddComponent<MeshRenderer>().sharedMaterial = pale;
        }
        // The throw and the reel each take 0.15 seconds. Hook starts the pull after the same 0.15
        // seconds, so the player moves once the claw has landed.
        const float throwIn = 0.15f, reelBack = 0.15f;
        float got = 0;
        // HandPos is read every frame, so the rope follows the player while the tip moves from
        // hand to anchor.
        while (got < throwIn)
        {
            Vector3 at = Vector3.Lerp(HandPos(), anchor, got / throwIn);
            line.SetPosition(0, HandPos()); line.SetPosition(1, at); tip.transform.position = at;
            yield return null;
            got += Time.deltaTime;
        }
        got = 0;
        // The rope stays pinned at the anchor for the hold time. Hook passes 1.4 seconds, longer
        // than the pull's 1.2.
        while (got < hold)
        {
            line.SetPosition(0, HandPos()); line.SetPosition(1, anchor); tip.transform.position = anchor;
            yield return null;
            got += Time.deltaTime;
        }
        got = 0;
        while (got < reelBack)
        {
            Vector3 at = Vector3.Lerp(anchor, HandPos(), got / throwIn);
            line.SetPosition(0, HandPos()); line.SetPosition(1, at); tip.transform.position = at;
            yield return null;
            got += Time.deltaTime;
        }
        // The claw mesh is built for each rope, so it is destroyed along with the object.
        if (claw != null) UnityEngine.Object.Destroy(claw);
        UnityEngine.Object.Destroy(root);
        // The hidden renderers are switched back on one by one, skipping any destroyed while the
        // rope was out.
        if (kept != null) foreach (var r in kept) if (r != null) r.enabled = true;
    }

    /// <summary>
    /// Remaining cloak seconds, or 0 for a null player, no entry, or an expired timer.
    /// </summary>
    public static float CloakLeft(PlayerControllerB p) =>
        p != null && cloaked.TryGetValue(p.playerClientId, out float u) ? Mathf.Max(0, u - Time.time) : 0;
    /// <summary>
    /// The longest remaining time among clouds the player stands in. DefaultIfEmpty keeps Max from
    /// throwing when the player stands in none.
    /// </summary>
    public static float CoverLeft(PlayerControllerB p) => p == null ? 0 :
        clouds.Where(c => Vector3.Distance(p.transform.position, c.pos) < c.r).Select(c => Mathf.Max(0, c.until - Time.time)).DefaultIfEmpty(0).Max();

    public static bool Unseen(PlayerControllerB p)
    {
        if (p == null) return false;
        // Both checks use a strict less-than, so a cloak ending at this exact time no longer hides
        // the player.
        if (cloaked.TryGetValue(p.playerClientId, out float u) && Time.time < u) return true;
        var at = p.transform.position;
        // Expired clouds stay in the list until the next spore bomb, so their end time is checked
        // here.
        foreach (var c in clouds) if (Time.time < c.until && Vector3.Distance(at, c.pos) < c.r) return true;
        return false;
    }
    /// <summary>
    /// At effect 2: radius 6, cloud 20 seconds, slime 40, hook reach 18, cloak 10, stasis 16, decoy
    /// 25.
    /// </summary>
    public static float CloudRadius(float l) => 4 + l;
    public static float CloudSeconds(float l) => 10 + 5 * l;
    public static float SlimeSeconds(float l) => 20 + 10 * l;
    public static float HookReach(float l) => 10 + 4 * l;
    public static float CloakSeconds(float l) => 5 + 2.5f * l;
    public static float StasisSeconds(float l) => 8 + 4 * l;
    public static float DecoySeconds(float l) => 15 + 5 * l;

    // The things themselves: shapes made of LiDAR dots, one shared material.
    public static void Placed(string gearId, int rawLevel, float[] pos, ulong id)
    {
        float Eff = Rules.Effect(gearId, rawLevel);
        Vector3 at = new(pos[0], pos[1], pos[2]);
        // Where the floor is, so nothing opens in mid-air or underground.
        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var floor, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
            at = floor.point;
        // The fourth value is the duration the host computed in OnHost.
        float s = pos[3];
        var host = new GameObject("CompanyRnD." + gearId);
        host.transform.position = at;
        Color tint; List<Vector3> pts;
        switch (gearId)
        {
            case "sporebomb": tint = new Color(0.55f, 1f, 0.35f); pts = Cloud(at + Vector3.up, CloudRadius(Eff), 260); break;
            case "slimetrap": tint = new Color(0.3f, 1f, 0.5f); pts = Disc(at, 2.5f, 140); break;
            // Two rings sit on the floor and a third sits 0.15 higher.
            case "stasis": tint = new Color(0.5f, 0.9f, 1f); pts = Ring(at, 0.6f, 40); pts.AddRange(Ring(at, 0.35f, 24)); pts.AddRange(Ring(at + Vector3.up * 0.15f, 0.6f, 40)); break;
            default: tint = new Color(1f, 0.45f, 0.8f); pts = Ring(at, 0.4f, 30); break;
        }
        var glow = Lidar.Glow(tint);
        if (glow != null)
        {
            // The host object sits at the floor point, so points are made relative to it before
            // the mesh is built.
            host.AddComponent<MeshFilter>().sharedMesh = Lidar.Dots(pts.Select(v => v - at).ToList(), gearId == "sporebomb" ? 0.06f : 0.04f);
            var rend = host.AddComponent<MeshRenderer>();
            rend.sharedMaterial = glow;
            rend.shadowCastingMode = ShadowCastingMode.Off;
        }
        // A decoy is only audible if BorrowSounds found the tune.
        if (gearId == "decoy" && Specimens.JesterTune != null)
        {
            var src = host.AddComponent<AudioSource>();
            src.clip = Specimens.JesterTune; src.loop = true; src.spatialBlend = 1f; src.maxDistance = 30f; src.rolloffMode = AudioRolloffMode.Linear;
            src.Play();
        }
        TestLog.Log("PLACED", $"gear={gearId} lvl={Eff} at={TestLog.P(at)} seconds={s:0} id={id}");
        var thing = host.AddComponent<PlacedThing>();
        thing.GearId = gearId; thing.Level = Eff; thing.Until = Time.time + s; thing.Id = id;
        // Each machine that calls Placed keeps its own cloud list, which Unseen and CoverLeft read
        // locally.
        if (gearId == "sporebomb") { clouds.RemoveAll(c => Time.time > c.until); clouds.Add((at, CloudRadius(Eff), Time.time + s)); }
    }

    // A few hundred points — the reader costs per point, and this is one cloud.
    static List<Vector3> Cloud(Vector3 c, float r, int n)
    {
        var pts = new List<Vector3>();
        // Points fill a sphere of 0.8 times the radius, so the visible cloud sits inside the
        // radius that hides players.
        for (int i = 0; i < n; i++) pts.Add(c + UnityEngine.Random.insideUnitSphere * r * 0.8f);
        return pts;
    }
    static List<Vector3> Disc(Vector3 c, float r, int n)
    {
        var pts = new List<Vector3>();
        // Points are scattered over the disc and lifted 0.03 above the floor.
        for (int i = 0; i < n; i++) { var p = UnityEngine.Random.insideUnitCircle * r; pts.Add(c + new Vector3(p.x, 0.03f, p.y)); }
        return pts;
    }
    static List<Vector3> Ring(Vector3 c, float r, int n)
    {
        var pts = new List<Vector3>();
        // The n points are spaced evenly around the circle, 0.05 above the centre.
        for (int i = 0; i < n; i++) { float t = i * Mathf.PI * 2f / n; pts.Add(c + new Vector3(Mathf.Cos(t) * r, 0.05f, Mathf.Sin(t) * r)); }
        return pts;
    }

    public static void Hook(PlayerControllerB p, float lvl)
    {
        var cam = p.gameplayCamera.transform;
        // Trigger colliders are ignored, so only solid surfaces within HookReach can anchor the
        // hook.
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, HookReach(lvl), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            HUDManager.Instance?.DisplayTip("Ceiling Hook", "Nothing in reach to hook onto.", false, false, "");
            TestLog.Log("HOOK", "no_anchor_in_reach");
            return;
        }
        TestLog.Log("HOOK", $"anchor={TestLog.P(hit.point)} distance={hit.distance:0.0} reach={HookReach(lvl):0}");
        var held = p.currentlyHeldObjectServer;
        // The rope starts at the held item, using its claw if it has one, or at the camera when
        // nothing is held.
        p.StartCoroutine(Rope(held != null ? held.transform : p.gameplayCamera.transform, hit.point, 1.4f, UsableItems.ClawOf(held)));
        Vector3 from = held != null ? held.transform.position : cam.position;
        // The send carries start and anchor in one array, packing the player client id into Slot.
        Net.Send(new Request { Type = "beam", GearId = "hook", Slot = (int)p.playerClientId, Pos = new[] { from.x, from.y, from.z, hit.point.x, hit.point.y, hit.point.z } });
        // The target is 0.6 out from the surface along its normal, so the pull stops short of the
        // wall or ceiling.
        p.StartCoroutine(PullAfter(p, hit.point + hit.normal * 0.6f, 0.15f));
    }

    static IEnumerator PullAfter(PlayerControllerB p, Vector3 to, float delay)
    {
        yield return new WaitForSeconds(delay);
        yield return Pull(p, to);
    }

    static IEnumerator Pull(PlayerControllerB p, Vector3 to)
    {
        // The pull lasts at most 1.2 seconds and stops early within 0.4 of the target or if the
        // player dies.
        float end = Time.time + 1.2f;
        while (Time.time < end && p != null && !p.isPlayerDead)
        {
            var left = to - p.transform.position;
            if (left.magnitude < 0.4f) break;
            // Movement is capped at 18 units per second. ClampMagnitude means the last step lands
            // on the target instead of passing it.
            p.thisController.Move(Vector3.ClampMagnitude(left, 18f * Time.deltaTime));
            p.fallValue = 0; p.fallValueUncapped = 0; // the pull is no fall
            yield return null;
        }
        if (p != null)
        {
            // The fall values are cleared again after the last move.
            p.fallValue = 0; p.fallValueUncapped = 0;
            TestLog.Log("HOOK", $"pull_done at={TestLog.P(p.transform.position)} left_to_go={Vector3.Distance(p.transform.position, to):0.0}");
        }
    }

    /// <summary>
    /// Lives on the placed object, times out by Until, and applies the gear's effect to nearby
    /// enemies.
    /// </summary>
    internal class PlacedThing : MonoBehaviour
    {
        public string GearId;
        public float Level;
        public float Until;
        public ulong Id;
        /// <summary>
        /// next throttles the host checks to every 0.2 seconds, or every second for a decoy. fired
        /// marks a stasis that has already triggered.
        /// </summary>
        float next;
        bool fired;

        void LateUpdate()
        {
            // Everything placed also goes away once the round is over and the ship phase begins.
            if (Time.time > Until || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                var mf = GetComponent<MeshFilter>();
                if (mf) UnityEngine.Object.Destroy(mf.sharedMesh); // not the shared glow
                Destroy(gameObject);
                return;
            }
            var list = RoundManager.Instance?.SpawnedEnemies;
            if (list == null) return;

            if (GearId == "slimetrap")
            {
                // Each machine slows the enemies it owns, so this runs everywhere, not only on the host.
                foreach (var e in list)
                {
                    // Each machine only touches enemies it owns. Speed is capped at 1.2 every
                    // frame within 2.5 units, and nothing here restores it afterwards.
                    if (e == null || !e.IsOwner || e.isEnemyDead || e.agent == null) continue;
                    if (Vector3.Distance(e.transform.position, transform.position) < 2.5f)
                    { e.agent.speed = Mathf.Min(e.agent.speed, 1.2f); TestLog.Log("SLIME", $"slowing enemy={TestLog.E(e)}", 2f, "slime" + e.NetworkObjectId); }
                }
                return;
            }
            if (!Net.IsHost || fired || Time.time < next) return; // the one-shot stasis is the host's call
            next = Time.time + 0.2f;

            if (GearId == "stasis")
            {
                foreach (var e in list)
                {
                    if (e == null || e.isEnemyDead) continue;
                    if (Vector3.Distance(e.transform.position, transform.position) < 1.3f)
                    {
                        // Setting this flag first means later checks do nothing while the
                        // broadcast removal arrives.
                        fired = true; // one net ring per thing
                        TestLog.Log("STASIS", $"triggered enemy={TestLog.E(e)} seconds={Specimens.StasisSeconds(Level):0}");
                        Weapons.StunAll(e, Specimens.StasisSeconds(Level));
                        Net.NoticeAllRaw(new Reply { Type = "placedgone", NetId = Id }); // every copy of the ring, not just this one
                        break;
                    }
                }
            }
            else if (GearId == "decoy")
            {
                // The enemies listen for it the way they listen for the player.
                RoundManager.Instance.PlayAudibleNoise(transform.position, 30f, 0.9f, 0, false, 0);
                TestLog.Log("DECOY", $"noise at={TestLog.P(transform.position)} tune={Specimens.JesterTune != null}", 5f);
                // A decoy makes its noise once a second instead of on the 0.2-second check.
                next = Time.time + 1f;
            }
        }
    }

    public static AudioClip JesterTune;

    /// <summary>
    /// Looks through every level's inside and outside enemy lists and takes the first prefab with a
    /// JesterAI. Null lists and missing components are skipped. If none is found, JesterTune keeps
    /// its earlier value.
    /// </summary>
    public static void BorrowSounds()
    {
        var jester = StartOfRound.Instance?.levels?.SelectMany(l => (l?.Enemies ?? new List<SpawnableEnemyWithRarity>())
            .Concat(l?.OutsideEnemies ?? new List<SpawnableEnemyWithRarity>())).Select(s => s?.enemyType?.enemyPrefab?.GetComponent<JesterAI>()).FirstOrDefault(j => j != null);
        if (jester != null) JesterTune = jester.popGoesTheWeaselTheme;
    }
}
