using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameNetcodeStuff;
using UnityEngine.InputSystem;

namespace CompanyRnD
{
    // Full-screen list menu in the terminal's look: a bordered orange panel on a black page.
    // While it is open the player cannot move, look or interact, and the mouse is free.
    internal static class TerminalMenu
    {
        internal class Row
        {
            public string Text;
            public Action OnChoose;
            public bool Selectable => OnChoose != null;
            public bool Enabled = true;    // greyed out when false
        }

        public static readonly Color Orange = new Color(1f, 0.42f, 0f, 1f);

        static GameObject canvasGo;
        static TextMeshProUGUI title, footer;
        static RectTransform bodyRoot;
        static TMP_FontAsset font;
        static readonly List<RowView> views = new List<RowView>();
        static List<Row> rows = new List<Row>();

        static string header = "";
        static int selected = -1;
        /// <summary>
        /// int.MinValue can never equal Time.frameCount, so before the first Open no frame counts
        /// as the opening frame.
        /// </summary>
        static int openedFrame = int.MinValue;
        static Func<List<Row>> build;
        static PlayerControllerB player;

        static bool typing;
        static string typed = "";
        static Action<string> onTyped;

        const int VisibleRows = 14;
        static int scroll = 0;
        static bool followSelection = true;

        public static bool IsOpen => canvasGo != null && canvasGo.activeSelf;
        public static bool IsTyping => typing;

        public static void Open(PlayerControllerB p, string heading, Func<List<Row>> rowBuilder)
        {
            // The canvas is built once and reused by every later Open.
            Ensure();
            player = p; header = heading; build = rowBuilder; selected = -1; typing = false; scroll = 0;
            followSelection = true;
            openedFrame = Time.frameCount;
            canvasGo.SetActive(true);

            // Freeze this player only: these fields are per-instance.
            // disableInteract keeps E from picking anything up while the list is open.
            p.disableLookInput = true; p.disableMoveInput = true; p.disableInteract = true;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // The first Refresh fills rows so the search below has something to look in. The
            // second redraws with that selection highlighted and scrolled into view.
            Refresh();
            // -1 when no row has an action; every later use checks for that.
            selected = rows.FindIndex(r => r.Selectable);
            Refresh();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            // Unhooks the keyboard text handler, so characters typed after closing are not
            // collected.
            StopTyping();
            canvasGo.SetActive(false);
            if (player != null)
            {
                player.disableLookInput = false; player.disableMoveInput = false; player.disableInteract = false;
            }
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            // Cleared so a later Close with no Open in between leaves other players' input flags
            // alone.
            player = null;
        }

        // Text entry for naming something. Confirmed with [Enter]; [Esc] or [Tab] abandons it.
        public static void StartTyping(string start, Action<string> done)
        {
            typing = true; typed = start ?? ""; onTyped = done;
            // StopTyping removes exactly this handler, so every way out of typing must go through
            // it.
            Keyboard.current.onTextInput += OnChar;
        }

        static void StopTyping()
        {
            if (!typing) return;
            typing = false;
            Keyboard.current.onTextInput -= OnChar;
        }

        static void OnChar(char c)
        {
            // Backspace and Enter arrive here as control characters; Update handles them from key
            // state instead.
            if (!typing || char.IsControl(c)) return;
            // Names are capped at 36 characters; extra keystrokes are dropped silently.
            if (typed.Length < 36) typed += c;
        }

        public static void Update()
        {
            if (!IsOpen) return;
            // Hold the cursor free every frame, in case something else locks it while the menu is open.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;

            var kb = Keyboard.current;
            if (kb == null) return;
            // The frame it opens: the E that opened it is still held. Listen next frame.
            bool sameFrame = Time.frameCount == openedFrame;

            if (typing)
            {
                if (kb.backspaceKey.wasPressedThisFrame && typed.Length > 0)
                    typed = typed.Substring(0, typed.Length - 1);
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                {
                    var result = typed;
                    // Stopped before the callback runs, since the callback may start a new entry
                    // and stopping afterwards would cancel it.
                    StopTyping();
                    onTyped?.Invoke(result);
                }
                else if (kb.escapeKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame)
                    StopTyping();   // abandon, and back to the menu underneath
                Refresh();
                // Returning here means movement, Tab and menu keys cannot close the menu while
                // typing.
                return;
            }

            // Movement keys close the menu.
            bool moveKey = kb.wKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame ||
                           kb.sKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame;

            if (kb.tabKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame || MenuKeyPressed() || moveKey) { Close(); return; }

            if (kb.upArrowKey.wasPressedThisFrame)   { Move(-1); followSelection = true; }
            if (kb.downArrowKey.wasPressedThisFrame) { Move(1); followSelection = true; }

            // Wheel scroll, and hover moves the selection.
            var m = Mouse.current;
            int hovered = -1;
            if (m != null)
            {
                var at = m.position.ReadValue();
                // View i shows row scroll + i, so the hit index is shifted back into the row list.
                for (int i = 0; i < views.Count && scroll + i < rows.Count; i++)
                    if (views[i].Go.activeSelf && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)views[i].Go.transform, at, null))
                        { hovered = scroll + i; break; }
                float wheel = m.scroll.ReadValue().y;
                // Scroll may go past either end for a moment; Refresh clamps it.
                if (wheel > 0.1f) { scroll--; followSelection = false; }
                else if (wheel < -0.1f) { scroll++; followSelection = false; }
                // Moving the mouse takes over from the arrow keys, and scrolling with the wheel does NOT:
                // otherwise spinning the wheel would snap to whatever row sits under the cursor.
                if (hovered >= 0 && rows[hovered].Selectable && m.delta.ReadValue().sqrMagnitude > 0.5f) selected = hovered;
            }

            // Confirm with E, Enter or a click on a row; keys are ignored on the frame the menu opened.
            bool confirm = !sameFrame &&
                (kb.eKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame);
            if (m != null && m.leftButton.wasPressedThisFrame && hovered >= 0 && rows[hovered].Selectable)
                { selected = hovered; confirm = true; }
            // Greyed rows can be selected but never chosen.
            if (confirm && selected >= 0 && selected < rows.Count && rows[selected].Selectable && rows[selected].Enabled)
                rows[selected].OnChoose();
            // OnChoose may call Close, and Refresh would then redraw a hidden canvas.
            if (IsOpen) Refresh();   // redraw, unless choosing the row closed the menu
        }

        // The menu key, read through the running bindings since it can be rebound.
        static bool MenuKeyPressed()
        {
            try
            {
                var menu = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("OpenMenu", false);
                return menu != null && menu.WasPressedThisFrame();
            }
            catch { return false; }
        }

        // Only rows without an action are skipped; greyed rows stay reachable.
        static void Move(int dir)
        {
            if (rows.Count == 0) return;
            int i = selected;
            for (int step = 0; step < rows.Count; step++)
            {
                // Wraps around the list: with 5 rows, moving up from row 0 gives (0 - 1 + 5) % 5 =
                // 4. From -1, down gives row 0. If no row has an action, the loop ends with the
                // selection unchanged.
                i = (i + dir + rows.Count) % rows.Count;
                if (rows[i].Selectable) { selected = i; break; }
            }
        }

        static void Refresh()
        {
            // The builder runs on every redraw, so the list always shows current state. A null
            // builder or null result gives an empty list.
            rows = build?.Invoke() ?? new List<Row>();
            if (typing)
            {
                // Both typing rows have no action, so they can never be selected.
                rows.Add(new Row { Text = "" });
                rows.Add(new Row { Text = "New name: " + typed + "_" });
            }
            // Rows may have changed since the last frame, so the old index is checked again. It
            // falls back to the first row with an action, or -1.
            if (selected >= rows.Count || (selected >= 0 && !rows[selected].Selectable))
                selected = rows.FindIndex(r => r.Selectable);

            title.text = header.ToUpperInvariant();
            // Typing draws over the list, so it always sits at the bottom.
            if (typing) scroll = rows.Count - VisibleRows;
            // While browsing, keep the selection one row inside the window. When someone scrolled by
            // hand the selection is left wherever they put it, and only clamped onto the page.
            else if (followSelection && selected >= 0)
            {
                // Example: selected 3 while scroll is 5 gives scroll 2, so one row stays visible
                // above it.
                if (selected < scroll + 1) scroll = selected - 1;
                // Example: selected 20 while scroll is 0 gives scroll 7, so the selection sits on
                // the bottom row with no margin below.
                if (selected >= scroll + VisibleRows) scroll = selected - VisibleRows + 1;
            }
            // The highest scroll is rows.Count - 14, so the last page is always full when there
            // are more than 14 rows.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, rows.Count - VisibleRows));

            while (views.Count < VisibleRows) views.Add(MakeRow());
            for (int i = 0; i < views.Count; i++)
            {
                var v = views[i];
                int idx = scroll + i;
                if (idx >= rows.Count) { v.Go.SetActive(false); continue; }
                v.Go.SetActive(true);
                var r = rows[idx];
                string text = (r.Text ?? "").ToUpperInvariant();
                bool current = r.Selectable && idx == selected && !typing;   // the typed text carries its own cursor
                if (r.Selectable) text = (current ? "> " : "  ") + text;
                v.Text.text = text;
                v.Bg.enabled = current && r.Enabled;
                var col = (current && r.Enabled) ? Color.black : Orange;
                if (!r.Enabled) col.a = 0.4f;   // greyed: listed, not reachable
                v.Text.color = col;
            }

            // Example: 30 rows at scroll 5 gives hidden 5 and more 11, shown as "^5 v11 MORE".
            int hidden = scroll, more = Mathf.Max(0, rows.Count - scroll - VisibleRows);
            string arrows = (hidden > 0 || more > 0)
                ? "     " + (hidden > 0 ? $"^{hidden} " : "") + (more > 0 ? $"v{more} " : "") + "MORE"
                : "";
            footer.text = typing
                ? "SAVE : [ENTER]     CANCEL : [ESC]"
                : "SELECT : [UP/DOWN]     CHOOSE : " + Keys.Label("Interact", "E") + "     CLOSE : [ESC]" + arrows;
        }

        static void Ensure()
        {
            if (canvasGo != null) return;
            canvasGo = new GameObject("CompanyRnD.Menu");
            // Kept across scene loads; otherwise canvasGo would point at a destroyed object after
            // a load.
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases that have a lower sorting order.
            canvas.sortingOrder = 500;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            // Use the terminal's own font so it reads as part of the terminal rather than foreign UI.
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            font = term?.screenText?.textComponent?.font;

            // Box: black page, orange frame.
            var box = Panel(Panel(canvasGo.transform, "Border", Orange, new Vector2(1000, 700)).transform,
                            "Inner", new Color(0, 0, 0, 0.88f), new Vector2(996, 696));

            title = Text(box.transform, "Title", 32, new Vector2(0, 300), new Vector2(940, 50));
            Panel(box.transform, "Rule", Orange, new Vector2(940, 2)).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 268);
            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(box.transform, false);
            bodyRoot = body.GetComponent<RectTransform>();
            bodyRoot.sizeDelta = new Vector2(940, 520);
            bodyRoot.anchoredPosition = new Vector2(0, -6);
            var vl = body.AddComponent<VerticalLayoutGroup>();
            vl.childAlignment = TextAnchor.UpperLeft; vl.spacing = 2;
            vl.childControlWidth = true; vl.childControlHeight = true; vl.childForceExpandWidth = true; vl.childForceExpandHeight = false;
            Panel(box.transform, "Rule2", Orange, new Vector2(940, 2)).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -282);
            footer = Text(box.transform, "Footer", 22, new Vector2(0, -314), new Vector2(940, 36));

            // Built hidden; only Open shows it.
            canvasGo.SetActive(false);
        }

        static RowView MakeRow()
        {
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(bodyRoot, false);
            // Each row has a minimum height inside the vertical layout.
            row.AddComponent<LayoutElement>().minHeight = 34;
            var bg = row.AddComponent<Image>();
            bg.color = Orange; bg.raycastTarget = false; bg.enabled = false;
            var t = Text(row.transform, "Text", 26, Vector2.zero, Vector2.zero);
            // Text stretches across the row, with 8 pixels of padding on the left and right.
            var tr = t.rectTransform; tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = new Vector2(8, 0); tr.offsetMax = new Vector2(-8, 0);
            t.alignment = TextAlignmentOptions.MidlineLeft;
            return new RowView { Go = row, Bg = bg, Text = t };
        }

        class RowView { public GameObject Go; public Image Bg; public TextMeshProUGUI Text; }

        static GameObject Panel(Transform parent, string name, Color c, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().sizeDelta = size;
            var img = go.GetComponent<Image>(); img.color = c; img.raycastTarget = false;
            return go;
        }

        static TextMeshProUGUI Text(Transform parent, string name, float size, Vector2 pos, Vector2 box)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>(); rt.sizeDelta = box; rt.anchoredPosition = pos;
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size; t.color = Orange; t.alignment = TextAlignmentOptions.Left;
            t.richText = true; t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return t;
        }
    }

    // Labels for the keys a player can rebind, read from the running bindings instead of hardcoded,
    // falling back to the default name when nothing is bound.
    internal static class Keys
    {
        public static string Label(string action, string fallback)
        {
            try
            {
                var a = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction(action);
                string s = a?.GetBindingDisplayString(InputBinding.DisplayStringOptions.DontIncludeInteractions);
                if (!string.IsNullOrEmpty(s))
                {
                    // Several bindings show joined by "|"; only the first is shown.
                    var first = s.Split('|')[0].Trim();
                    return "[" + first + "]";
                }
            }
            catch { }
            return "[" + fallback + "]";
        }
    }

    // Esc closes the menu rather than opening the pause one; while a name is typed, Update's Esc abandons
    // just the name. Prefix-false skips the original method.
    [HarmonyLib.HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    internal static class MenuEscPatch
    {
        /// <summary>
        /// Returning false skips the original method, so the pause menu does not open on the Esc
        /// that closes this menu.
        /// </summary>
        static bool Prefix() { if (!TerminalMenu.IsOpen) return true; if (TerminalMenu.IsTyping) return false; TerminalMenu.Close(); TestLog.Log("MENU","esc_closed_robot_menu"); return false; }
    }

    // No jumping while the menu is open.
    [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    internal static class MenuJumpPatch
    {
        /// <summary>
        /// False skips the original jump handler for as long as the menu is open.
        /// </summary>
        static bool Prefix() => !TerminalMenu.IsOpen;
    }

    // No crouching while the menu is open.
    [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
    internal static class MenuCrouchPatch
    {
        static bool Prefix() => !TerminalMenu.IsOpen;
    }
}
