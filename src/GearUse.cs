using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD;

// The player-side action of a piece of gear, and the table of what each one does. New items go here.
internal static class GearUse
{
    public static AudioClip HornClip, StimClip, JamClip;

    // one green burst of dots at a spot, so you can see when a stim was used
    public static void StimBurst(Vector3 at)
    {
        var mat = Lidar.Glow(new Color(0.45f, 1f, 0.4f));
        if (mat == null) return;
        var go = new GameObject("CompanyRnD.Stim");
        go.transform.position = at;
        var pts = new List<Vector3>();
        for (int i = 0; i < 40; i++)
            pts.Add(Random.onUnitSphere * Random.Range(0.3f, 0.7f));
        var mesh = Lidar.Dots(pts, 0.035f);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        StartOfRound.Instance.StartCoroutine(Expand(go, mesh));
    }

    private static IEnumerator Expand(GameObject go, Mesh mesh)
    {
        // grows out and disappears over about half a second
        for (float t = 0f; t < 0.6f && go != null; t += Time.deltaTime)
        {
            go.transform.localScale = Vector3.one * (1f + (t * 2.5f));
            yield return null;
        }
        if (go != null) Object.Destroy(go);
        // The mesh is destroyed even if the object was already gone.
        Object.Destroy(mesh);
    }

    // How many uses a piece of gear gets. Each step of duration research adds two uses;
    // from 11 steps on there is no limit.
    public static int UsesFor(string gearId, int durationLevel = 0)
    {
        float steps = Rules.Steps(gearId, "duration", durationLevel);
        // Zero steps give 1 use and 3 steps give 7 (1 + 2×3) before Rules.Whole. From 11 steps on,
        // int.MaxValue stands for unlimited.
        if (steps >= Research.Permanent) return int.MaxValue;
        return Rules.Whole(1f + (2f * steps));
    }

    public static void Use(GearItem it)
    {
        var p = it.playerHeldBy;
        var def = Catalog.Get(it.GearId);

        if (!Rules.On(it.GearId))
        {
            HUDManager.Instance?.DisplayTip(def?.Name, "The host has turned this item off.");
            TestLog.Log("USE", $"gear={it.GearId} blocked=turned_off");
            return;
        }

        var prog = Store.S.Progress(it.GearId);
        // The effect level is at least 1, so Rules.Effect is never asked for level 0.
        int level = Mathf.Max(1, prog.EffectLevel);
        float lvl = Rules.Effect(it.GearId, level);

        // the first use works out how many uses this item gets
        if (it.UsesLeft < 0) it.UsesLeft = UsesFor(it.GearId, prog.DurationLevel);
        TestLog.Log("USE", $"gear={it.GearId} lvl={lvl} uses_before={it.UsesLeft} unlimited={Store.S.DebugUnlimited} at={TestLog.P(p.transform.position)} inside={p.isInsideFactory} cooling={Time.time < it.NextUse}");

        // Battery items fire through the weapons and keep their own cooldown.
        if (def != null && def.Battery > 0f)
        {
            // Battery items skip the tip, the use count and the spend message. Only their own
            // cooldown is set.
            if (Time.time < it.NextUse) return;                        // still charging, still nothing happens
            it.NextUse = Time.time + def.Cooldown;
            Weapons.Fire(it, p, def, prog);
            return;
        }

        if (Time.time < it.NextUse)
        {
            HUDManager.Instance?.DisplayTip(def?.Name, $"Recharging: {it.NextUse - Time.time:0.#} s.");
            TestLog.Log("USE", $"gear={it.GearId} blocked=cooldown seconds_left={it.NextUse - Time.time:0.0}");
            return;
        }
        // research shortens the wait between uses
        it.StartCooldown(Research.CooldownFor(def, prog.CooldownLevel));

        // the jar's target is found before a use is spent
        EnemyAI specimen = null;
        string why;

        // the holding jar only spends a use when it can catch something; otherwise it shows why
        if (it.GearId == "jar" && !Specimens.CanJar(p, lvl, out specimen, out why))
        {
            HUDManager.Instance?.DisplayTip(def?.Name, why);
            TestLog.Log("JAR", $"no_catch reason=\"{why}\"");
            // A failed catch waits only half a second instead of the full cooldown.
            it.NextUse = Time.time + 0.5f;
            return;
        }

        // the relay's first use only marks the spot and spends nothing
        if (it.GearId == "relay" && !it.HasMark)
        {
            // The mark stays on the item, and every later use returns to this same spot.
            it.HasMark = true;
            it.Mark = p.transform.position;
            it.MarkInside = p.isInsideFactory;
            HUDManager.Instance?.DisplayTip(def?.Name, "Spot marked. Use it again to come back here.");
            TestLog.Log("RELAY", $"marked at={TestLog.P(it.Mark)} inside={it.MarkInside}");
            return;
        }

        // Position and facing are read before any effect moves the player. Every placement below
        // is measured from them.
        var pos = p.transform.position;
        var fwd = p.transform.forward;

        // the relay's later uses take the player back to the marked spot
        if (it.GearId == "relay")
        {
            // int.MaxValue means unlimited and is never counted down. The debug switch also skips
            // the count.
            if (it.UsesLeft != int.MaxValue && !Store.S.DebugUnlimited) it.UsesLeft--;
            bool gone2 = it.UsesLeft <= 0;
            // The host is told about the spend before the item is despawned.
            Net.Send(new Request { Type = "spend", Name = it.NetworkObjectId.ToString() });
            if (gone2) p.DespawnHeldObject();
            Relay(p, lvl, it.Mark, it.MarkInside);
            TestLog.Log("USE", $"gear=relay done uses_after={it.UsesLeft} gone={gone2} cooldown={Research.CooldownFor(def, prog.CooldownLevel):0.0}");
            if (gone2) { HUDManager.Instance?.DisplayTip(def?.Name, "Used up."); return; }
            it.RefreshTips();
            return;
        }

        // a use counts down once, here
        if (it.UsesLeft != int.MaxValue && !Store.S.DebugUnlimited) it.UsesLeft--;
        bool gone = it.UsesLeft <= 0;

        // the host is told a use was spent
        Net.Send(new Request { Type = "spend", Name = it.NetworkObjectId.ToString() });
        // The despawn comes before the effect. The effects below use only the player, the saved
        // position and the jar's target, not the item.
        if (gone) p.DespawnHeldObject();

        switch (it.GearId)
        {
            case "recall": // back to the ship
                Recall(p, lvl);
                break;
            case "lidar": // a scan pulse from the camera
                Lidar.Pulse(p.gameplayCamera.transform.position, lvl);
                break;
            case "jammer": // the host quiets what is close, for a few seconds
                EffectsHud.Start("jammer", JamSeconds(lvl));
                Net.Send(new Request { Type = "use", GearId = "jammer", Value = level, Pos = V(pos) });
                break;
            case "scare": // a horn that stuns things around you, with a sound
                if (HornClip != null && p.itemAudio != null) p.itemAudio.PlayOneShot(HornClip);
                Net.Send(new Request { Type = "use", GearId = "scare", Value = level, Pos = V(pos) });
                break;
            case "stim": // brief speed boost for the user, with a sound
                p.StartCoroutine(Stim(p, lvl));
                if (StimClip != null && p.itemAudio != null) p.itemAudio.PlayOneShot(StimClip);
                HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
                // Drunkness is only raised to 0.35, never lowered.
                p.drunkness = Mathf.Max(p.drunkness, 0.35f);
                // The beam runs from 1.2 m above the player's feet down to the feet.
                Net.Send(new Request { Type = "beam", GearId = "stim", Pos = new[] { pos.x, pos.y + 1.2f, pos.z, pos.x, pos.y, pos.z } });
                break;
            case "flare": // a red light just ahead of you
                Net.Send(new Request { Type = "use", GearId = "flare", Value = level, Pos = V(pos + fwd * 0.6f) });
                break;
            case "mine": // the host puts the mine ahead of you
                Net.Send(new Request { Type = "use", GearId = "mine", Value = level, Pos = V(pos + fwd * 1.2f) });
                break;
            case "jar": // needs the creature also, so the host knows which one to take
                // specimen is set here, because CanJar returned true for the jar above.
                Net.Send(new Request { Type = "use", GearId = "jar", Value = level, Pos = V(pos), Name = specimen.NetworkObjectId.ToString() });
                break;
            case "stasis":
            case "decoy":
            case "sporebomb": // placed 1.2 m ahead; the spore bomb goes off where you stand
            case "slimetrap":
                Net.Send(new Request { Type = "use", GearId = it.GearId, Value = level, Pos = V(pos + fwd * (it.GearId == "sporebomb" ? 0f : 1.2f)) });
                break;
            case "cloak": // sent with who asked, so the host knows whom to hide
                // Slot carries the user's client id, so the host can tell whom to hide.
                Net.Send(new Request { Type = "use", GearId = "cloak", Value = level, Pos = V(pos), Slot = (int)p.playerClientId });
                HUDManager.Instance?.DisplayTip(def?.Name, $"Enemies can't see you for {Specimens.CloakSeconds(lvl):0} s.");
                break;
            case "hook": // handled by the specimens
                Specimens.Hook(p, lvl);
                break;
        }

        TestLog.Log("USE", $"gear={it.GearId} done uses_after={it.UsesLeft} gone={gone} cooldown={Research.CooldownFor(def, prog.CooldownLevel):0.0}");
        if (gone) { HUDManager.Instance?.DisplayTip(def?.Name, "Used up."); return; }
        it.RefreshTips(); // the uses left change the moment you fire, so this is where it shows
    }

    // Teleports the player to the marked spot; below level 2 the held items are dropped first.
    private static void Relay(PlayerControllerB p, float lvl, Vector3 to, bool inside)
    {
        if (lvl < 2f) p.DropAllHeldItemsAndSyncNonexact();

        p.isInsideFactory = inside;
        StartOfRound.Instance.SwitchIsInsideFactoryRpc((int)p.playerClientId, inside);

        // If the ship bounds are missing, the spot counts as off the ship.
        bool onShip = StartOfRound.Instance.shipInnerRoomBounds != null && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(to);
        p.isInElevator = onShip;
        p.isInHangarShipRoom = onShip;
        p.averageVelocity = 0f;
        p.velocityLastFrame = Vector3.zero;
        var from = p.transform.position;
        p.TeleportPlayer(to, false, 0f, false, true);
        TestLog.Log("RELAY", $"teleported from={TestLog.P(from)} to={TestLog.P(to)} inside={inside} kept_items={lvl >= 2f}");
    }

    // how long the jammer stays on, for its level. The host uses this to switch things off and back on.
    private static float JamSeconds(float lvl) => 6f + 3f * lvl;

    /// <summary>
    /// The fourth value is 0 here. OnHost reads only the first three for position.
    /// </summary>
    private static float[] V(Vector3 v) => new[] { v.x, v.y, v.z, 0f };

    // Sends the player back to the ship with the game's own teleport.
    private static void Recall(PlayerControllerB p, float lvl)
    {
        var sor = StartOfRound.Instance;
        // below level 2 the held items are dropped
        if (lvl < 2f) p.DropAllHeldItemsAndSyncNonexact();

        if (p.isInsideFactory)
        {
            sor.SwitchIsInsideFactoryRpc((int)p.playerClientId, false);
        }

        // The player goes to the first spawn point and falls back to the middle of the ship when
        // there is none.
        var to = sor.playerSpawnPositions != null && sor.playerSpawnPositions.Length > 0
            ? sor.playerSpawnPositions[0].position
            : sor.middleOfShipNode.position;

        p.isInElevator = true;
        p.isInHangarShipRoom = true;
        p.isInsideFactory = false;
        p.averageVelocity = 0f;
        p.velocityLastFrame = Vector3.zero;
        var from = p.transform.position;
        p.TeleportPlayer(to, false, 0f, false, true);
        TestLog.Log("RECALL", $"teleported from={TestLog.P(from)} to={TestLog.P(to)} kept_items={lvl >= 2f}");
    }

    // Brief speed boost for the user: move-speed multiplier, stamina kept up.
    private static IEnumerator Stim(PlayerControllerB p, float lvl)
    {
        p.sprintMeter = 1f;
        // At level 2 speed rises ×1.3 for 10 s.
        float boost = 1f + 0.15f * lvl;
        float seconds = 6f + 2f * lvl;
        TestLog.Log("STIM", $"speed_before={p.movementSpeed:0.00} boost={boost:0.00} seconds={seconds:0}");
        p.movementSpeed *= boost;
        EffectsHud.Start("stim", seconds);
        float until = Time.time + seconds;
        while (Time.time < until && p != null && !p.isPlayerDead)
        {
            // Stamina is held at 0.6 or more for as long as the boost lasts.
            p.sprintMeter = Mathf.Max(p.sprintMeter, 0.6f);
            yield return null;
        }
        // The speed is divided by the same factor it was multiplied by, so the boost is undone
        // even when death ends the loop early.
        if (p != null) p.movementSpeed /= boost;
    }

    // the host's side of a use request
    public static void OnHost(Request r)
    {
        // A request without at least three position values is dropped for every gear type, the
        // weapons included.
        if (r?.Pos == null || r.Pos.Length < 3) return;
        var at = new Vector3(r.Pos[0], r.Pos[1], r.Pos[2]);
        // The level is at least 1 here too, whatever Value the client sent.
        float lvl = Rules.Effect(r.GearId, Mathf.Max(1, r.Value));

        switch (r.GearId)
        {
            // one shooter with four bullet types; the bullet decides the reaction
            case "smg":
            case "arc":
            case "shrink":
            case "freeze":
                Weapons.OnHostHit(r);
                break;
            case "mine":
                Weapons.PlaceMine(at);
                break;
            // specimens, decoys, stasis, cloak, and the holding jar
            case "jar":
            case "stasis":
            case "cloak":
            case "decoy":
            case "sporebomb":
            case "slimetrap":
                Specimens.OnHost(r);
                break;
            case "jammer":
            {
                // Level 1 gives a 16 m range for 9 s.
                float range = 12f + 4f * lvl, seconds = JamSeconds(lvl);
                // the active turrets and mines in range are switched off, and back on once the time is up
                var turrets = Object.FindObjectsOfType<Turret>().Where(t => t.turretActive && Vector3.Distance(t.transform.position, at) < range).ToList();
                var mines = Object.FindObjectsOfType<Landmine>().Where(m => m.mineActivated && Vector3.Distance(m.transform.position, at) < range).ToList();
                TestLog.Log("JAMMER", $"range={range:0} seconds={seconds:0} turrets={turrets.Count} mines={mines.Count}");
                foreach (var s in turrets) s.ToggleTurretServerRpc(false);
                foreach (var m in mines) m.ToggleMineServerRpc(false);
                // The fourth and fifth values carry the range and the seconds, which Jam reads on
                // every client.
                Net.NoticeAllRaw(new Reply { Type = "jam", Pos = new[] { at.x, at.y, at.z, range, seconds } });
                StartOfRound.Instance.StartCoroutine(Rearm(turrets, mines, seconds));
                break;
            }
            case "scare":
            {
                // Level 1 gives a 13 m range and a 2.25 s stun.
                float range = 10f + 3f * lvl, stun = 1.5f + 0.75f * lvl;
                foreach (var e in Object.FindObjectsOfType<EnemyAI>())
                    if (!e.isEnemyDead && Vector3.Distance(e.transform.position, at) < range) Weapons.StunAll(e, stun);
                RoundManager.Instance.PlayAudibleNoise(at, 30f, 1f, noiseID: 0);
                // The count is taken again after the stun and counts enemies that are not dead in
                // range.
                TestLog.Log("SCARE", $"range={range:0} stun={stun:0.0} enemies_in_range={Object.FindObjectsOfType<EnemyAI>().Count(e => !e.isEnemyDead && Vector3.Distance(e.transform.position, at) < range)}");
                break;
            }
            case "flare":
            {
                // every player gets the flare; the fourth value is how long it lasts
                Net.NoticeAllRaw(new Reply { Type = "flare", Pos = new[] { at.x, at.y, at.z, 60f + 30f * lvl } });
                break;
            }
        }
    }

    // when the jammer's time is up the turrets and mines are switched back on, the same call it uses to
    // switch them off
    private static IEnumerator Rearm(List<Turret> turrets, List<Landmine> mines, float after)
    {
        yield return new WaitForSeconds(after);
        // Objects destroyed during the wait are skipped.
        foreach (var t in turrets) if (t != null) t.ToggleTurretServerRpc(true);
        foreach (var m in mines) if (m != null) m.ToggleMineServerRpc(true);
    }

    // the jammer's ring of yellow dots and a marker over each turret or mine in range.
    // on every player's screen, run from the note the host sends back to all of them
    public static void Jam(float[] p)
    {
        // Jam needs all five values: the position, then the range, then the seconds.
        if (p == null || p.Length < 5) return;
        var at = new Vector3(p[0], p[1], p[2]);
        float range = p[3];
        float seconds = p[4];
        var col = new Color(1f, 0.85f, 0.2f);

        // a short buzz the moment it goes off
        var so = new GameObject("CompanyRnD.JamSound");
        so.transform.position = at;
        var src = so.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.maxDistance = 25f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.clip = JamClip ?? Weapons.ZapClip;
        src.pitch = 0.7f;
        if (src.clip != null) src.Play();
        // The sound object is removed after 3 s, whatever the clip's length.
        Object.Destroy(so, 3f);

        // the ring runs outward across the range, then goes
        StartOfRound.Instance.StartCoroutine(Sweep(at, range, col));

        // a ring over each turret and mine in range, gone when the jammer is done
        foreach (var t in Object.FindObjectsOfType<Turret>())
            if (Vector3.Distance(t.transform.position, at) < range) Marker(t.transform.position, col, seconds);
        // On this side the markers go over every turret and mine in range, active or not.
        foreach (var m in Object.FindObjectsOfType<Landmine>())
            if (Vector3.Distance(m.transform.position, at) < range) Marker(m.transform.position, col, seconds);
    }

    private static IEnumerator Sweep(Vector3 at, float range, Color col)
    {
        var mat = Lidar.Glow(col);
        if (mat == null) yield break;
        var go = new GameObject("CompanyRnD.JamRing");
        go.transform.position = at + (Vector3.up * 0.3f);
        var pts = new List<Vector3>();
        for (int i = 0; i < 64; i++)
        {
            // The 64 dots sit on a unit circle, so the x and z scale is the ring's radius, from
            // 0.5 m out to the full range.
            float a = i * Mathf.PI * 2f / 64;
            pts.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
        }
        go.AddComponent<MeshFilter>().sharedMesh = Lidar.Dots(pts, 0.04f);
        Renderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        const float time = 0.6f;
        for (float t = 0f; t < time && go != null; t += Time.deltaTime)
        {
            float s = Mathf.Lerp(0.5f, range, t / time);
            go.transform.localScale = new Vector3(s, 1f, s);
            yield return null;
        }
        // Each sweep builds its own mesh, so the mesh is destroyed along with the object.
        if (go != null) { Object.Destroy(go.GetComponent<MeshFilter>().sharedMesh); Object.Destroy(go); }
    }

    // a small ring of dots over a jammed turret or mine, gone after the given seconds
    private static void Marker(Vector3 at, Color col, float seconds)
    {
        var mat = Lidar.Glow(col);
        if (mat == null) return;
        var go = new GameObject("CompanyRnD.Jammed");
        go.transform.position = at + (Vector3.up * 0.1f);
        var list = new List<Vector3>();
        for (int i = 0; i < 16; i++)
        {
            float a = i * Mathf.PI * 2f / 16;
            list.Add(new Vector3(Mathf.Cos(a) * 0.6f, 0f, Mathf.Sin(a) * 0.6f));
        }
        var mesh = Lidar.Dots(list, 0.04f);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        UnityEngine.Object.Destroy(go, seconds);
        // The mesh goes 0.1 s after the object that shows it.
        UnityEngine.Object.Destroy(mesh, seconds + 0.1f);
    }

    // a red light at a spot for the given seconds. Where the local player has a helmet light,
    // a copy of it is used instead of the plain light.
    public static void Flare(float[] pos)
    {
        if (pos == null || pos.Length < 4) return;
        var go = new GameObject("CompanyRnD.Flare");
        go.transform.position = new Vector3(pos[0], pos[1] + 0.2f, pos[2]);
        var red = go.AddComponent<Light>();
        red.type = LightType.Point;
        red.color = new Color(1f, 0.25f, 0.15f);
        red.range = 18f;
        red.intensity = 40f;
        var helmet = StartOfRound.Instance?.localPlayerController?.allHelmetLights?.FirstOrDefault();
        if (helmet != null)
        {
            Object.Destroy(go);
            go = Object.Instantiate(helmet.gameObject);
            go.name = "CompanyRnD.Flare";
            go.transform.position = new Vector3(pos[0], pos[1] + 0.2f, pos[2]);
            var nl = go.GetComponent<Light>();
            nl.type = LightType.Point;
            nl.color = new Color(1f, 0.25f, 0.15f);
            nl.range = 18f;
            nl.enabled = true;
            go.SetActive(true);
        }
        // The fourth value sets how many seconds the flare lasts, for either kind of light.
        Object.Destroy(go, pos[3]);
    }
}

// the usable items borrow their looks when the round starts
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class BorrowLooksPatch
{
    private static void Postfix() => UsableItems.BorrowLooks();
}

// items of the resting set land a little higher when they fall, along the parent's own up,
// but only where there is ground below them
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallToGround))]
internal static class SpawnedHeightPatch
{
    private static void Postfix(GrabbableObject __instance, bool justSpawned)
    {
        if (justSpawned || __instance.itemProperties == null || !UsableItems.rests.Contains(__instance.itemProperties)) return;
        // Only items with ground within 80 m below them are raised.
        if (!Physics.Raycast(__instance.transform.position, Vector3.down, 80f, 268437760)) return;
        Transform parent = __instance.transform.parent;
        // With a parent, the 4 cm lift along world up is converted into the parent's space.
        // Without one, it is added as it is.
        __instance.targetFloorPosition += parent != null ? parent.InverseTransformVector(Vector3.up * 0.04f) : Vector3.up * 0.04f;
    }
}
