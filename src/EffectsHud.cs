/*
 * Keeps and draws a bottom-left list of the local player's active effects. Start records timed
 * effects by gear id. Tick hides the overlay when the player is missing or dead, the list is
 * toggled off, the setting is off or a terminal is open; otherwise it rebuilds the text at most
 * every 0.25 s. Lines merges unexpired timed entries with the specimen cloak and cover timers,
 * sorted by time remaining, then adds passive modules read from Effects, using Left to word each
 * module's remaining duration. Ensure builds the overlay canvas lazily, once, and keeps it across
 * scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD
{
    // Active effects list, bottom left.
    internal static class EffectsHud
    {
        /// <summary>
        /// Gear id mapped to the Time.time at which that timed effect ends; expired entries are
        /// only filtered out in Lines and are removed only when Tick clears the whole map.
        /// </summary>
        private static readonly Dictionary<string, float> timed = new Dictionary<string, float>();

        public static void Start(string gearId, float seconds)
        {
            // When the id is absent, until stays 0, so Max picks now plus seconds; a restart never
            // shortens a running effect, e.g. until 50, now 40, seconds 5 gives Max(50, 45) = 50.
            timed.TryGetValue(gearId, out float until);
            timed[gearId] = Mathf.Max(until, Time.time + seconds);
        }

        private static bool hidden;
        public static void Toggle()
        {
            hidden = !hidden;
            // Zeroing the throttle makes the next Tick redraw at once instead of waiting up to
            // 0.25 s.
            next = 0f;
            TestLog.Log("HUD", $"effects_hidden={hidden}");
        }

        private static GameObject canvasGo;
        private static TextMeshProUGUI text;
        private static float next;

        public static void Tick(PlayerControllerB me)
        {
            // With no player or a dead one, all timed effects are dropped so they are not listed
            // again later.
            if (me == null || me.isPlayerDead) timed.Clear();
            if (me == null || me.isPlayerDead || hidden || !Plugin.Settings.ShowEffects.Value
                || TerminalMenu.IsOpen || me.inTerminalMenu)
            {
                if (canvasGo != null) canvasGo.SetActive(false);
                // Reset so the list redraws on the first Tick after the hiding condition ends.
                next = 0f;
                return;
            }
            if (Time.time < next) return;
            next = Time.time + 0.25f;

            var lines = Lines(me);
            // An empty list hides the canvas without creating it, so Ensure runs only once there
            // is something to show.
            if (lines.Count == 0) { if (canvasGo != null) canvasGo.SetActive(false); return; }
            Ensure();
            canvasGo.SetActive(true);
            // The header shows the toggle key from settings, upper-cased.
            text.text = "EFFECTS  [" + Plugin.Settings.EffectsKey.Value.ToUpperInvariant() + "]\n"
                      + string.Join("\n", lines);
        }

        internal static List<string> Lines(PlayerControllerB me)
        {
            var lines = new List<string>();
            // Keeps unexpired entries only, naming each by its catalog entry or by the raw id when
            // the catalog has none; the second value is the seconds remaining.
            var timedNow = timed.Where(t => t.Value > Time.time).Select(t =>
                (Catalog.Get(t.Key)?.Name ?? t.Key, t.Value - Time.time)).ToList();
            float cloak = Specimens.CloakLeft(me), cover = Specimens.CoverLeft(me);
            if (cloak > 0) timedNow.Add((Catalog.Get("cloak").Name, cloak));
            if (cover > 0) timedNow.Add((Catalog.Get("sporebomb").Name + " cover", cover));
            // Sorted soonest-ending first; CeilToInt rounds up, so 0.2 s left shows as 1 s rather
            // than 0 s.
            foreach (var (name, s) in timedNow.OrderBy(s => s.Item2))
                lines.Add($"{name}: {Mathf.CeilToInt(s)} s");

            string key = Effects.PlayerKey(me);
            // Without a player key, only the timed lines are shown.
            if (key == null) return lines;
            // Passive modules in effect; highest level first when several of the same
            // module are stacked.
            var rows = Kits.Passive.Where(g => Rules.On(g.Id))
                .Select(g => (def: g, e: Effects.Affecting(key, g.Id)
                    .OrderByDescending(x => x.Level).ThenByDescending(Research.Lasting).FirstOrDefault()))
                .Where(x => x.e != null).OrderBy(x => Research.Lasting(x.e)).ToList();
            foreach (var (g, e) in rows)
            {
                // The headlamp row gets an "(off)" suffix while this player's client id is in
                // GearEffects.LampOff.
                bool lampOff = e.GearId == "headlamp" && GearEffects.LampOff.Contains(me.playerClientId);
                // Modules that Rules.IsGlobal reports are tagged "(crew)".
                lines.Add(g.Name + (Rules.IsGlobal(g.Id) ? " (crew)" : "") + (lampOff ? " (off)" : "")
                          + ": " + Left(e));
            }
            return lines;
        }

        internal static string Left(ActiveEffect e)
        {
            if (e.Permanent) return "permanent";
            // A non-negative UntilQuota marks a quota-bound effect: n = UntilQuota - NextDeadline
            // + 1, floored at 1, e.g. 5 and 3 give 3 quotas left, while 5 and 7 give -1, shown as
            // 1.
            if (e.UntilQuota >= 0)
            {
                int n = Mathf.Max(1, e.UntilQuota - Store.S.NextDeadline + 1);
                return n == 1 ? "1 quota left" : n + " quotas left";
            }
            // Any effect neither permanent nor quota-bound is counted in moons.
            return e.MoonsLeft == 1 ? "1 moon left" : e.MoonsLeft + " moons left";
        }

        private static void Ensure()
        {
            if (canvasGo != null) return;
            canvasGo = new GameObject("CompanyRnD.Effects");
            // Surviving scene loads keeps the static canvasGo and text references valid.
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 90;
            var scaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            // Scaling against 1920x1080 makes the font size and offsets below reference pixels at
            // any screen size.
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            var go = new GameObject("List", typeof(RectTransform));
            go.transform.SetParent(canvasGo.transform, false);
            text = go.AddComponent<TextMeshProUGUI>();
            // Uses the terminal screen's font when a Terminal exists; otherwise TextMeshPro's
            // default stays.
            var ft = UnityEngine.Object.FindObjectOfType<Terminal>()?.screenText?.textComponent?.font;
            if (ft != null) text.font = ft;
            text.fontSize = 18;
            text.color = TerminalMenu.Orange;
            text.alignment = TextAlignmentOptions.BottomLeft;
            // Turning raycastTarget off keeps the overlay from catching pointer input.
            text.raycastTarget = false;
            var rt = text.rectTransform;
            // Pivot and anchors at the screen's left middle, offset 36 right and 40 up; with
            // bottom-left alignment in a 420x380 box the list grows upward from its bottom.
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(36f, 40f);
            rt.sizeDelta = new Vector2(420f, 380f);
        }
    }
}
