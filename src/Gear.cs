using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace CompanyRnD;

/// <summary>The simpler Suit effects — each one is a short per-frame pass or a hook,
/// no animation, no persistent playback object.</summary>
internal static class GearEffects
{
    /// <summary>Hushed Steps' hearing multiplier, shared with the detection patch.</summary>
    public static float HushedMult(float l) => Mathf.Pow(0.75f, l);

    /// <summary>Low-Profile Credentials' sight multiplier, shared with the patch it feeds.</summary>
    public static float LowProfileMult(float l) => Mathf.Pow(0.8f, l);

    /// <summary>Fog Vision's multiplier on how far one sees through the fog.</summary>
    public static float FogMult(float l) => 1f + 1.5f * l;

    /// <summary>Float Vest's sink / suffocation multiplier.</summary>
    public static float FloatMult(float l) => Mathf.Pow(0.6f, l);

    private static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

    public static void Tick()
    {
        Headlamps();
        Wayfinder.Update();
        FogVision();
        FloatVest();
    }

    /// <summary>Toggle my own lamp; the host keeps the set so every client sees it.</summary>
    public static void ToggleLamp(PlayerControllerB me)
    {
        // `on` is the lamp's current state, so Value asks for the opposite: 0 to turn it off, 1 to
        // turn it on. This only sends the request and leaves LampOff unchanged.
        var on = !LampOff.Contains(me.playerClientId);
        Net.Send(new Request { Type = "lamp", Slot = (int)me.playerClientId, Value = on ? 0 : 1 });
        TestLog.Log("HEADLAMP", $"toggle on={!on}");
    }

    public static void SetLamp(ulong clientId, bool on)
    {
        // Add and Remove on a HashSet ignore repeats, so getting the same state twice is harmless.
        if (on) LampOff.Remove(clientId); else LampOff.Add(clientId);
    }

    // ----- Headlamps ------------------------------------------------------

    private static readonly Dictionary<PlayerControllerB, Light> lamps = new();
    /// <summary>
    /// Holds the client ids whose lamp is off. A player who is not listed counts as on, so every
    /// lamp starts on.
    /// </summary>
    public static readonly HashSet<ulong> LampOff = [];

    /// <summary>A second light per equipped player, a child of their own camera so it points
    /// wherever they're looking. The Suit panel toggles it, and the gear's level only sets how
    /// bright and wide.</summary>
    private static void Headlamps()
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return;

        foreach (var pl in players)
        {
            if (pl == null) continue;
            // Dead or uncontrolled players get level 0, so their lamp is hidden below.
            var lvl = pl.isPlayerControlled && !pl.isPlayerDead
                ? Effects.LevelOf(pl, "headlamp") : 0f;
            lamps.TryGetValue(pl, out var lamp);

            // The light is disabled rather than destroyed, so turning it back on reuses it.
            if (lvl <= 0f || LampOff.Contains(pl.playerClientId))
            {
                if (lamp != null) lamp.enabled = false;
                continue;
            }
            if (lamp == null)
            {
                var source = pl.allHelmetLights != null && pl.allHelmetLights.Length > 0
                    ? pl.allHelmetLights[0] : pl.helmetLight;
                if (source == null || pl.gameplayCamera == null) continue; // retry once the model is up
                // Cloning a helmet light keeps its look. Parenting it to the camera makes it
                // follow the player's view.
                lamp = Object.Instantiate(source.gameObject, pl.gameplayCamera.transform).GetComponent<Light>();
                lamp.name = "CompanyRnD.Headlamp";
                lamp.transform.localPosition = new Vector3(0, 0.15f, 0.1f);
                lamp.transform.localRotation = Quaternion.identity;
                lamps[pl] = lamp;
                // The clone copies the source's active state, and the helmet light's object may be
                // inactive.
                lamp.gameObject.SetActive(true);
            }
            lamp.enabled = true;
            // Level 1 gives range 19 and angle 63°. The angle reaches the 90° cap from level 4.375
            // up.
            lamp.range = 14f + 5f * lvl;
            lamp.spotAngle = Mathf.Min(90f, 55f + 8f * lvl);
        }
    }

    // ----- Fog Vision -----------------------------------------------------

    private static readonly Dictionary<Object, float> fogOriginal = new();
    private static float fogTimer, fogApplied;

    /// <summary>Each client thins the fog on its own screen only; it is visual, so nothing
    /// has to be replicated.</summary>
    private static void FogVision()
    {
        var me = Local;
        var lvl = me != null && !me.isPlayerDead && !Research.AtCompany
            ? Effects.LevelOf(me, "fogvision") : 0f;
        // Between rescans, nothing is redone unless the level changed, and a change applies at
        // once. The timer is always decremented because it is the left operand.
        if ((fogTimer -= Time.deltaTime) > 0f && lvl == fogApplied) return;
        fogTimer = 2f; // catch fogs that spawn after this point

        // Level 0 writes the saved values back and forgets them.
        if (lvl == 0f) { RestoreFog(); fogApplied = 0f; return; }
        // Level 1 gives 2.5 times the mean free path and level 2 gives 4 times. A longer path
        // means thinner fog.
        var mult = FogMult(lvl);
        foreach (var local in Object.FindObjectsOfType<LocalVolumetricFog>())
        {
            // Only the first value seen is saved, so every level scales the original and levels
            // never stack.
            if (!fogOriginal.ContainsKey(local)) fogOriginal[local] = local.parameters.meanFreePath;
            local.parameters.meanFreePath = fogOriginal[local] * mult;
        }
        foreach (var volume in Object.FindObjectsOfType<Volume>())
        {
            // The profile is shared, so every volume using it changes. Keying by the Fog component
            // stores it only once.
            if (volume.sharedProfile == null || !volume.sharedProfile.TryGet<Fog>(out var fog)) continue;
            if (!fogOriginal.ContainsKey(fog)) fogOriginal[fog] = fog.meanFreePath.value;
            fog.meanFreePath.value = fogOriginal[fog] * mult;
        }
        fogApplied = lvl;
    }

    private static void RestoreFog()
    {
        // The explicit `!= null` uses Unity's destroyed-object check, which `is` skips, so fogs
        // unloaded since then are passed over.
        foreach (var kv in fogOriginal)
            if (kv.Key is LocalVolumetricFog l && l != null) l.parameters.meanFreePath = kv.Value;
            else if (kv.Key is Fog f && f != null) f.meanFreePath.value = kv.Value;
        // After clearing, the next activation reads the values fresh.
        fogOriginal.Clear();
    }

    // ----- Float Vest -----------------------------------------------------

    private static float lastSink = -1f, lastAir = -1f;

    /// <summary>Drowning already moved both numbers; this scales the step back.</summary>
    private static void FloatVest()
    {
        var me = Local;
        // -1 means there is no baseline yet, so the first frame after spawning is not scaled.
        if (me == null || me.isPlayerDead) { lastSink = lastAir = -1f; return; }
        var lvl = Effects.LevelOf(me, "floatvest");
        if (lvl > 0f)
        {
            var mult = FloatMult(lvl);
            // Only a rise in sinking is scaled. For example, with a baseline of 0.2, a new value
            // of 0.3 and level 1 (×0.6), the result is 0.26.
            if (lastSink >= 0f && me.sinkingValue > lastSink)
                me.sinkingValue = lastSink + (me.sinkingValue - lastSink) * mult;
            // The timer counts down, so only the drop is scaled. With 1.0 falling to 0.9 at level
            // 1, the result is 0.94.
            if (lastAir >= 0f && StartOfRound.Instance.drowningTimer < lastAir)
                StartOfRound.Instance.drowningTimer = lastAir - (lastAir - StartOfRound.Instance.drowningTimer) * mult;
        }
        // This is recorded after scaling and also at level 0, so the next step is measured from
        // the adjusted value.
        lastSink = me.sinkingValue;
        lastAir = StartOfRound.Instance.drowningTimer;
    }
}

/// <summary>Hushed Steps at the source: a noise made right at an equipped player carries
/// less far and less loud.</summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise))]
// ReSharper disable once InconsistentNaming
internal static class HushedStepsPatch
{
    private static void Prefix(Vector3 noisePosition, ref float noiseRange, ref float noiseLoudness)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return;
        foreach (var p in players)
        {
            if (p == null || !p.isPlayerControlled) continue;
            // Only noises within 1.5 m count. Comparing squared lengths avoids a square root.
            if ((p.transform.position - noisePosition).sqrMagnitude > 1.5f * 1.5f) continue;
            var lvl = Effects.LevelOf(p, "hushed");
            // The first controlled player within range decides, and later players are not checked.
            if (lvl <= 0f) return;
            // Level 1 scales range and loudness by 0.75, and level 2 by about 0.56.
            var mult = GearEffects.HushedMult(lvl);
            noiseRange *= mult;
            noiseLoudness *= mult;
            return;
        }
    }
}

/// <summary>Low-Profile Credentials and the Specimens cloak (Specimens.Unseen) are one check
/// at the sight source.</summary>
[HarmonyPatch(typeof(EnemyAI))]
// ReSharper disable once InconsistentNaming
internal static class LowProfilePatch
{
    private static bool Hidden(EnemyAI ai, PlayerControllerB pl, int range)
    {
        if (pl == null) return false;
        // The cloak hides the player at any distance and comes before any gear check.
        if (Specimens.Unseen(pl))
        {
            TestLog.Log("UNSEEN", $"enemy={TestLog.E(ai)} ignored_player={pl.playerClientId} (cloak or spore cloud)",
                2f, "unseen" + ai.NetworkObjectId);
            return true;
        }
        var lvl = Effects.LevelOf(pl, "lowprofile");
        if (lvl <= 0f) return false;
        var eye = ai.eye != null ? ai.eye.position : ai.transform.position;
        // The sight range shrinks by 0.8 per level. A range of 20 at level 1 hides anyone beyond
        // 16 m.
        return Vector3.Distance(eye, pl.gameplayCamera.transform.position)
               > range * GearEffects.LowProfileMult(lvl);
    }

    [HarmonyPostfix, HarmonyPatch(nameof(EnemyAI.CheckLineOfSightForPlayer))]
    private static void One(EnemyAI __instance, int range, ref PlayerControllerB __result)
    {
        if (Hidden(__instance, __result, range)) __result = null;
    }

    [HarmonyPostfix, HarmonyPatch(nameof(EnemyAI.CheckLineOfSightForClosestPlayer))]
    private static void Closest(EnemyAI __instance, int range, ref PlayerControllerB __result)
    {
        if (Hidden(__instance, __result, range)) __result = null;
    }

    [HarmonyPostfix,
     HarmonyPatch(nameof(EnemyAI.GetAllPlayersInLineOfSightNonAlloc), typeof(PlayerControllerB[]),
         typeof(float), typeof(int), typeof(Transform), typeof(float), typeof(int))]
    private static void AllNonAlloc(EnemyAI __instance, PlayerControllerB[] playersArray, int range,
        ref int __result)
    {
        // The kept players are packed to the front in order, the freed slots are nulled, and the
        // count returned is the number kept.
        if (playersArray == null || __result <= 0) return;
        var kept = 0;
        for (var i = 0; i < __result && i < playersArray.Length; i++)
            if (!Hidden(__instance, playersArray[i], range)) playersArray[kept++] = playersArray[i];
        for (var i = kept; i < __result && i < playersArray.Length; i++) playersArray[i] = null;
        __result = kept;
    }

    [HarmonyPostfix, HarmonyPatch(nameof(EnemyAI.GetAllPlayersInLineOfSight))]
    private static void All(EnemyAI __instance, int range, ref PlayerControllerB[] __result)
    {
        if (__result == null) return;
        var kept = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(__result, p => !Hidden(__instance, p, range)));
        // When everyone is hidden, this returns null and never an empty array.
        __result = kept.Length > 0 ? kept : null;
    }
}

/// <summary>
/// The wayfinder: marks over the HUD that swing with where you're looking — to the main door,
/// or, at higher levels, to the other doors too, with the distance at the top level. Own canvas
/// at the top of the screen.
/// </summary>
internal static class Wayfinder
{
    /// <summary>
    /// ±90° maps to ±320 px on the 640 px bar. A door 45° to the right sits at x = 160.
    /// </summary>
    private const float HalfWidth = 320f, HalfAngle = 90f;
    private static GameObject canvasGo;
    private static RectTransform bar;
    private static readonly List<TextMeshProUGUI> marks = [];

    public static void Update()
    {
        var me = GameNetworkManager.Instance?.localPlayerController;
        var lvl = me != null && !me.isPlayerDead && StartOfRound.Instance != null
                  && !StartOfRound.Instance.inShipPhase && !Research.AtCompany
            ? Effects.LevelOf(me, "wayfinder") : 0f;
        if (lvl <= 0f)
        {
            if (canvasGo != null) canvasGo.SetActive(false);
            return;
        }
        Ensure();
        canvasGo.SetActive(true);

        // The doors are rescanned every 3 s. The timer starts at 0, so the first frame scans at
        // once.
        if ((doorTimer -= Time.deltaTime) <= 0f) { doorTimer = 3f; doors = Object.FindObjectsOfType<EntranceTeleport>(); }
        var cam = me.gameplayCamera.transform;
        // The heading is flattened onto the horizontal plane, so looking up or down does not move
        // the marks.
        var heading = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
        // Outside, the doors into the building; inside, the doors out. Level 1 shows only the main one.
        var targets = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(doors,
            d => d != null && d.isEntranceToBuilding != me.isInsideFactory && (lvl >= 2f || d.entranceId == 0)));

        var n = 0;
        foreach (var door in targets)
        {
            var to = Vector3.ProjectOnPlane(door.transform.position - cam.position, Vector3.up);
            var angle = Vector3.SignedAngle(heading, to, Vector3.up);
            if (Mathf.Abs(angle) > HalfAngle) continue; // behind, or past the 180° edges
            // Marks are pooled. The list only grows, and surplus marks are hidden below.
            if (n >= marks.Count) marks.Add(Mark());
            var mark = marks[n++];
            mark.gameObject.SetActive(true);
            mark.rectTransform.anchoredPosition = new Vector2(angle / HalfAngle * HalfWidth, 0f);
            var side = door.entranceId == 0 ? "MAIN" : "EXIT";
            // Level 3 adds the distance along the ground; height difference is ignored.
            mark.text = lvl >= 3f ? $"v\n{side}\n{Mathf.RoundToInt(to.magnitude)}m" : $"v\n{side}";
        }
        for (; n < marks.Count; n++) marks[n].gameObject.SetActive(false);
    }

    private static EntranceTeleport[] doors = [];
    private static float doorTimer;

    private static void Ensure()
    {
        if (canvasGo != null) return;
        canvasGo = new GameObject("CompanyRnD.Wayfinder");
        // Ensure creates the canvas only once, so it has to survive scene loads.
        Object.DontDestroyOnLoad(canvasGo);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // With a 1920×1080 reference, the bar covers a third of the screen width at any
        // resolution.
        scaler.referenceResolution = new Vector2(1920, 1080);

        var barGo = new GameObject("Bar", typeof(RectTransform), typeof(Image));
        barGo.transform.SetParent(canvasGo.transform, false);
        bar = barGo.GetComponent<RectTransform>();
        bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
        bar.pivot = new Vector2(0.5f, 1f);
        bar.anchoredPosition = new Vector2(0, -24);
        bar.sizeDelta = new Vector2(640, 2);
        barGo.GetComponent<Image>().color = new Color(TerminalMenu.Orange.r, TerminalMenu.Orange.g, TerminalMenu.Orange.b, 0.6f);
    }

    private static TextMeshProUGUI Mark()
    {
        var go = new GameObject("Mark", typeof(RectTransform));
        // As children of the bar, x = 0 is the bar's centre.
        go.transform.SetParent(bar, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        // The terminal's font is used when a Terminal exists; otherwise the TextMeshPro default
        // stays.
        var ui = Object.FindObjectOfType<Terminal>()?.screenText?.textComponent;
        if (ui != null) t.font = ui.font;
        t.fontSize = 18f;
        t.color = TerminalMenu.Orange;
        t.alignment = TextAlignmentOptions.Top;
        t.raycastTarget = false;
        t.rectTransform.sizeDelta = new Vector2(120f, 80f);
        t.rectTransform.pivot = new Vector2(0.5f, 1f);
        return t;
    }
}
