/*
 * Drives the R&D benches from frame to frame. Update ticks research every two seconds and passes a
 * tick to the other systems each frame. Only while the player is at the Company with its scene
 * loaded does it work out which bench the camera is aimed at and turn that, plus the held item,
 * into a prompt, control tips and a network Request. Decide clears the static prompt and tips each
 * frame and refills them, and ApplyTips and HoverTip read them afterwards. Decide checks its cases
 * in a fixed priority: moving a bench, the open menu, a finished gear, scrap on a bench, starting
 * research, then opening the menu. OnReply dispatches each Reply from Net by its Type string.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace CompanyRnD
{
    // Runs every frame on the Plugin: ticks research, handles the keys, works out
    // what the player is looking at on a bench and draws the prompt.
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// Holds the last result of the at-the-Company test, so logging and cleanup run only on the
        /// frame it changes.
        /// </summary>
        static bool atBase;
        /// <summary>
        /// Counts down to the next research tick. It starts at zero, so the first Update ticks
        /// straight away.
        /// </summary>
        static float tickTimer;
        /// <summary>
        /// Set once LogItemNamesOnce has written its list, so the list is logged a single time.
        /// </summary>
        static bool loggedItems;
        /// <summary>
        /// This frame's hover text. It is reset to null in Update before Decide runs, and HoverTip
        /// reads it.
        /// </summary>
        static string prompt;

        // The bench whose menu is open
        static int menuRobot = -1;
        /// <summary>
        /// Holds the text of the last notice shown, so the same notice arriving again doesn't pop
        /// up a second tip.
        /// </summary>
        internal static string lastNotice = "";

        // What the player is looking at right now
        static int lookRobot = -1;
        static bool lookScrap;
        static bool lookReady;              // Looking at a finished gear on a bench
        static int optionIndex;             // Which project the held item would start
        static string optionItem;           // The item the player was asked about

        /// <summary>
        /// Null when there is no network manager or no local player yet, so callers check it before
        /// use.
        /// </summary>
        static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;
        /// <summary>
        /// Returns false when no keyboard is present, rather than indexing a null device.
        /// </summary>
        static bool Pressed(Key k) => Keyboard.current != null && Keyboard.current[k].wasPressedThisFrame;
        // The Interact action, as rebound, which the prompts name; E when it isn't there.
        static bool InteractPressed() => IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Interact", false) is { } a ? a.WasPressedThisFrame() : Pressed(Key.E);
        /// <summary>
        /// Reads a key name from config, ignoring case. Enum.TryParse also accepts numeric strings,
        /// so IsDefined turns away numbers that aren't real keys, and None is turned away too. A
        /// blank, misspelt or "None" setting therefore never fires. For example, "f" gives Key.F.
        /// </summary>
        static bool Pressed(string name) => System.Enum.TryParse(name, ignoreCase: true, out Key k) && k != Key.None && System.Enum.IsDefined(typeof(Key), k) && Pressed(k);

        /// <summary>
        /// The host can always manage benches. Other players can only when the AnyoneCanUse setting
        /// is on.
        /// </summary>
        static bool CanManage => Plugin.Settings.AnyoneCanUse.Value || Net.IsHost;

        void Update()
        {
            // Research ticks every two seconds
            if ((tickTimer -= Time.deltaTime) <= 0)
            {
                tickTimer = 2f;
                Research.Tick();
            }

            ResearchHints.Tick(Local);
            TestLog.TickHeld(Local);
            var me = Local;

            // Keys that work anywhere, even out of the hold
            if (me != null && !me.isTypingChat && !me.inTerminalMenu && !TerminalMenu.IsOpen)
            {
                // The headlamp key only works once the player has some level of the headlamp gear.
                if (Effects.LevelOf(me, "headlamp") > 0f && Pressed(Plugin.Settings.HeadlampKey.Value))
                    GearEffects.ToggleLamp(me);
                if (Plugin.Settings.ShowEffects.Value && Pressed(Plugin.Settings.EffectsKey.Value))
                    EffectsHud.Toggle();
            }

            VanillaUpgrades.Tick();

            var sor = StartOfRound.Instance;
            // All four conditions must hold. The round must exist, research must say the Company
            // is the current moon, the ship must not be in its ship phase, and the Company scene
            // must actually be loaded.
            bool atNow = sor != null && Research.AtCompany && !sor.inShipPhase
                         && CompanyLoaded();
            if (atNow != atBase)
            {
                atBase = atNow;
                Plugin.Log.LogInfo($"At the Company: {atNow} (ship landed: {sor?.shipHasLanded}, t={Time.time:0.0})");
                // Leaving the Company closes the menu, stops any move and clears the stations, so
                // nothing is left pointing at bench objects that no longer exist.
                if (!atNow) { CloseMenu(); Mover.Cancel(); Stations.Clear(); }
            }

            // Both are cleared every frame. When Decide doesn't run because the player is away
            // from the Company, tips stays null and ApplyTips falls back to the held item's own
            // tips.
            prompt = null;
            tips = null;
            PlayerControllerB player = Local;

            PaintShop.Pump();

            CompanyStorage.Tick(atBase);

            if (atBase && player != null)
            {
                Decide(player);
            }
            // TrapItems gets the player only away from the Company, and null while at it.
            TrapItems.Tick(atBase ? null : player);
            // This runs after Decide so it sees the tips Decide set this frame.
            ApplyTips(player);
        }

        // What the player was holding last frame. The bottom corner only redraws when
        // this or the tips change.
        static GrabbableObject tipsHeld;
        /// <summary>
        /// The tips array last pushed to the HUD, kept for the change check.
        /// </summary>
        static string[] shownTips;
        static string[] tips;

        static void ApplyTips(PlayerControllerB p)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;

            var held = p?.currentlyHeldObjectServer;
            // Decide builds a new tips array every frame, so the arrays are compared by content,
            // not by reference. For example, the two mover tips rebuilt each frame compare equal,
            // so the HUD isn't redrawn. Both arrays being null also counts as the same.
            bool same = held == tipsHeld &&
                (tips == null ? shownTips == null : shownTips != null && tips.SequenceEqual(shownTips));
            // Updated before the early return, so the next frame compares against the current held
            // item.
            tipsHeld = held;
            if (same) return;

            // Priority is this runner's tips, then the held item's own control tips, then an empty
            // corner.
            if (tips != null) hud.ChangeControlTipMultiple(tips, false);
            else if (p?.currentlyHeldObjectServer != null)
                p.currentlyHeldObjectServer.SetControlTipsForItem();
            else hud.ClearControlTips();
            shownTips = tips;
        }

        void LateUpdate()
        {
            // Station late work only runs while at the Company.
            if (atBase) Stations.LateTick();

            GearEffects.Tick();
            CompanyDecor.Tick();
            EffectsHud.Tick(Local);
        }

        // The Place-mode key. The controls preview shows [B] by default, and it's rebindable:
        // the input system's own BuildMode action is what knows which key that is, so ask it.
        static bool BuildPressed()
        {
            try
            {
                var a = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("BuildMode", throwIfNotFound: false);
                // Uses the rebindable action when it exists. Otherwise, or if the lookup throws,
                // it falls back to the B key.
                if (a != null) return a.WasPressedThisFrame();
            }
            catch { /* the input system isn't up yet */ }
            return Pressed(Key.B);
        }

        static bool CompanyLoaded()
        {
            // Looks the scene up by name. A scene that isn't loaded comes back invalid or not
            // loaded, and counts as false.
            var s = SceneManager.GetSceneByName(Research.CompanyScene);
            return s.IsValid() && s.isLoaded;
        }

        static void Decide(PlayerControllerB p)
        {
            // The label of the Interact binding, with E as the default, used in every prompt
            // below.
            string e = Keys.Label("Interact", "E");
            // Syncs the stations first, so Stations.All matches the saved robots before anything
            // indexes it.
            Stations.Sync();

            // Moving a bench
            if (Mover.Robot >= 0)
            {
                // The && binds tighter than ||, so JustStarted only gates the build key and not
                // the mouse click. That stops the same B press that began the move from also
                // placing the bench. Tab, Escape or death cancels, and R rotates.
                Mover.Update(p, !Mover.JustStarted && BuildPressed() || Mouse.current?.leftButton.wasPressedThisFrame == true,
                    Pressed(Key.Tab) || Pressed(Key.Escape) || p.isPlayerDead,
                    Pressed(Key.R));
                prompt = "Place : " + Keys.Label("BuildMode", "B");
                tips = new[] { "Rotate : [R]", "Cancel : [Tab]" };
                // While a bench is being moved, no other prompt or key handling runs.
                return;
            }

            // The bench menu owns everything while it's open
            if (TerminalMenu.IsOpen)
            {
                // The menu closes on death, on a stale index, or when the player is more than 5
                // units from the bench. The || short-circuits, so an out-of-range index is never
                // used.
                if (p.isPlayerDead || menuRobot >= Stations.All.Count ||
                    Vector3.Distance(p.transform.position, Stations.All[menuRobot].Root.transform.position) > 5f)
                    CloseMenu();
                else
                    TerminalMenu.Update();
                // Covers the menu closing by any path, whether through CloseMenu or through
                // TerminalMenu itself during Update.
                if (!TerminalMenu.IsOpen) menuRobot = -1;
                return;
            }

            // What are we looking at?
            FindLookTarget(p);

            // Test log only: who pressed R while looking at what.
            if (Pressed(Key.R))
            {
                var heldNow = p.currentlyHeldObjectServer;
                TestLog.Log("KEY", $"R lookRobot={lookRobot} lookScrap={lookScrap} lookReady={lookReady} " +
                    $"held=\"{heldNow?.itemProperties?.itemName}\" " +
                    $"researchable={heldNow != null && Researchable(heldNow)} " +
                    $"options={(heldNow != null ? Options(heldNow.itemProperties.itemName).Count : 0)} " +
                    $"busy={(lookRobot >= 0 && Store.S.Robots[lookRobot].Busy)}");
            }

            // Nothing to do without a bench in view, or while a terminal or chat has focus.
            if (lookRobot < 0 || p.inTerminalMenu || p.isTypingChat) return;

            var r = Store.S.Robots[lookRobot];

            // A finished gear is waiting
            if (lookReady)
            {
                // Picks the first ready gear with a count above zero whose rule is on. If none
                // qualifies, gear is null, and the prompt is built only when Catalog.Get returns a
                // definition.
                string gear = r.Ready.Where(kv => kv.Value > 0 && Rules.On(kv.Key)).Select(kv => kv.Key).FirstOrDefault();
                var g = Catalog.Get(gear);
                if (g != null)
                {
                    prompt = "Take " + g.Name + " : " + e;
                    tips = new[] { r.Ready[gear] + " on " + r.Name + "'s bench", g.Effect };
                    if (InteractPressed())
                        Net.Send(new Request { Type = "take", Robot = lookRobot, GearId = gear,
                            Player = Effects.PlayerKey(p) });
                }
                // Returns even when nothing was found, so looking at the ready spot never falls
                // through to the menu prompt.
                return;
            }

            // Scrap is in there - research continues, or it can be taken back
            if (lookScrap)
            {
                var pr = r.Current;
                // Cycling and taking back are offered only when the project still allows
                // cancelling and this player can manage. Otherwise the text only reports the
                // research.
                if (pr.CancelAllowed && CanManage)
                {
                    // Nothing to put it back with, or both hands are on something two-handed
                    if (p.FirstEmptyItemSlot() < 0 ||
                       (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties.twoHanded))
                    { prompt = "[Hands full]"; return; }

                    // Every project this can go towards, the one running first
                    var opts = Options(pr.InputItem, pr);
                    // FindIndex returns -1 when the running project isn't among the options, and
                    // Max clamps that to 0. For example, with options unlock, effect and duration
                    // and duration running, at is 2 and the prompt shows (3/3).
                    int at = Mathf.Max(0, opts.FindIndex(o => o.gear.Id == pr.GearId && o.track == pr.Track));
                    // With no options at all, the label falls back to the gear's name and its
                    // track name.
                    string label = opts.Count > 0 ? opts[at].label : Catalog.Get(pr.GearId)?.Name + " (" + Research.TrackName(pr.Track) + ")";
                    // Say the point of the project, not just its name
                    var pg = Catalog.Get(pr.GearId);
                    string why = pg != null ? Research.Explain(pg, pr.Track) : "";
                    prompt = opts.Count > 1
                        ? label + "\n" + why + "\nNext project (" + (at + 1) + "/" + opts.Count + ") : [R]     Take back : " + e
                        : label + "\n" + why + "\nTake back : " + e;
                    tips = new[] { label, why, "Taking it back cancels research" };

                    // R is checked before Interact, so pressing both in one frame only cycles.
                    if (opts.Count > 1 && Pressed(Key.R))
                    {
                        // Wraps around. From the last of three options (at = 2), the next is (2 +
                        // 1) % 3 = 0, the first option.
                        var next = opts[(at + 1) % opts.Count];
                        Net.Send(new Request { Type = "retarget", Robot = lookRobot, GearId = next.gear.Id, Track = next.track });
                        TestLog.Log("RESEARCH", $"cycle item=\"{pr.InputItem}\" to={next.gear.Id}/{next.track} option={(at + 1) % opts.Count + 1}/{opts.Count}");
                    }
                    else if (InteractPressed())
                        Net.Send(new Request { Type = "cancel", Robot = lookRobot });
                }
                else
                {
                    prompt = "Researching";
                    tips = new[] { pr.InputItem + " is locked in", "Done on the deadline day" };
                }
                return;
            }

            // The player's going to put scrap on an empty bench - pick what it becomes
            var held = p.currentlyHeldObjectServer;
            // Options are offered only for an idle bench, a player who can manage, and a
            // researchable held item. Otherwise the list is empty.
            var options = !r.Busy && CanManage && held?.itemProperties != null && Researchable(held)
                ? Options(held.itemProperties.itemName) : new();

            if (options.Count > 0)
            {
                // Options puts unlock tracks first, so an unlock starts by default. The player
                // switches projects with R once the sample sits on the bench.
                var o = options[0];
                prompt = "Research : " + e;
                tips = options.Count > 1 ? new[] { "Place it, then pick the project with [R]" }
                                         : new[] { "Project: " + o.label };
                if (InteractPressed())
                    Net.Send(new Request { Type = "start", Robot = lookRobot, GearId = o.gear.Id, Track = o.track,
                        Item = held.itemProperties.itemName, Value = held.scrapValue, Slot = p.currentItemSlot,
                        // Only the broken robot carries a colour palette
                        Palette = held.itemProperties.itemName == BrokenRobotItem.ItemName
                            ? BrokenRobotItem.PaletteFor(held.NetworkObjectId) : null });
                return;
            }

            // Otherwise it opens the bench's menu
            prompt = "Use bench : " + e;
            // Tips cover three cases. A researchable item on an idle bench that still gave no
            // options is reported as not researchable. Empty hands with manage rights also show
            // the move key. Otherwise only the bench name is shown.
            tips = held?.itemProperties != null && Researchable(held) && !r.Busy
                 ? new[] { r.Name ?? "", held.itemProperties.itemName + " can't be researched" }
                 : held == null && CanManage ? new[] { r.Name ?? "", "Move : " + Keys.Label("BuildMode", "B") } : new[] { r.Name ?? "" };
            // Interact opens the menu first. Only when Interact isn't pressed can empty hands and
            // the build key start a move.
            if (InteractPressed())
                OpenMenu(p, lookRobot);
            else if (held == null && CanManage && BuildPressed())
                Mover.Begin(lookRobot);
        }

        // Gear, kits, copies and bodies can't be researched
        internal static bool Researchable(GrabbableObject held)
        {
            // Gear, kits, weapon copies and bodies are refused first. Checking for null here also
            // protects the itemProperties read.
            if (held == null || held is GearItem || held is KitItem || Weapons.IsCopy(held.itemProperties.itemName) || held is RagdollGrabbableObject) return false;
            // Any scrap qualifies, and so does a non-scrap item that at least one gear is fed by.
            return held.itemProperties.isScrap || Catalog.GearFedBy(held.itemProperties.itemName).Any();
        }

        // Every project this item could start, as (gear, track, label)
        static List<(GearDef gear, string track, string label)> Options(string itemName, Project onBench) => Options(itemName);

        /// <summary>
        /// Goes through every gear fed by the item. The robot gear gives a single repair option
        /// that is not filtered by CanResearch. Vanilla gear offers three tracks and other gear
        /// offers five, each kept only if Research.CanResearch allows it. OrderBy is stable, so
        /// unlock options move to the front while the rest keep their added order. For example, a
        /// custom gear with Battery 0 and no Look yields "Unlock X", "X: stronger", "X: lasts
        /// longer" and so on.
        /// </summary>
        internal static List<(GearDef gear, string track, string label)> Options(string itemName)
        {
            var list = new List<(GearDef, string, string)>();
            foreach (var g in Catalog.GearFedBy(itemName))
            {
                if (g.Id == "robot")
                    list.Add((g, "repair", "Repair into a new robot"));
                else if (g.Vanilla != null)
                {
                    Offer("effect", g.Vanilla + ": stronger");
                    Offer("duration", g.Id == "v_shotgun" ? "Shotgun: holds more shells" : g.Vanilla + ": lasts longer");
                    Offer("cooldown", g.Vanilla + ": faster");
                    continue;
                }
                else
                {
                    Offer("unlock", "Unlock " + g.Name);
                    Offer("effect", g.Name + ": " + (g.Battery > 0 ? "more damage" : "stronger"));
                    Offer("duration", g.Name + ": " + (g.Look != null ? "more uses" : "lasts longer"));
                    Offer("yield", g.Name + ": more at a time");
                    Offer("cooldown", g.Name + ": " + (g.Battery > 0 ? "more shots per charge" : "recharges faster"));
                }

                // A local function that captures the current gear g and filters each track through
                // CanResearch.
                void Offer(string track, string label)
                {
                    if (Research.CanResearch(g, track)) list.Add((g, track, label));
                }
            }
            // Item2 is the track, so only unlock entries sort ahead of the rest.
            return list.OrderBy(o => o.Item2 == "unlock" ? 0 : 1).ToList();
        }

        // ---- Looking ----

        static void FindLookTarget(PlayerControllerB p)
        {
            // Cleared first, so a frame without a hit leaves nothing targeted.
            lookRobot = -1;
            lookScrap = false;
            lookReady = false;
            if (p.gameplayCamera == null) return;

            var cam = p.gameplayCamera.transform;
            var ray = new Ray(cam.position, cam.forward);
            // Starts as the 3-unit reach and shrinks to each hit's distance, so a later bench
            // collider only wins if it is nearer.
            float best = 3f;
            // Bounded by both lists, so every index stays valid in Store.S.Robots as well.
            for (int i = 0; i < Stations.All.Count && i < Store.S.Robots.Count; i++)
            {
                var s = Stations.All[i];

                // A ready-gear or scrap hit ends the search at once, with no distance check, so
                // station order decides between those hits.
                if (Stations.LookingAtReady(s, ray)) { lookRobot = i; lookReady = true; break; }
                if (Stations.LookingAtScrap(s, ray)) { lookRobot = i; lookScrap = true; break; }

                if (s.BenchCol == null) continue;
                if (s.BenchCol.Raycast(ray, out RaycastHit hit, best))
                {
                    best = hit.distance;
                    lookRobot = i;
                }
            }
        }

        // ---- Bench menu ----

        static void OpenMenu(PlayerControllerB p, int robot)
        {
            // Set before opening, so Decide's menu branch sees which bench the menu belongs to.
            menuRobot = robot;

            // Only a bench with nothing going on does the greeting.
            if (Store.S.Robots[robot].Current == null) Stations.PlayOnce(robot, "Wave", 1.8f);
            // The title carries the robot's name, and MenuRows is handed over as a closure bound
            // to this player and bench.
            TerminalMenu.Open(p, "Company R&D  //  " + Store.S.Robots[robot].Name, () => MenuRows(p, robot));
        }

        static void CloseMenu()
        {
            TerminalMenu.Close();
            menuRobot = -1;
        }

        static List<TerminalMenu.Row> MenuRows(PlayerControllerB p, int i)
        {
            var rows = new List<TerminalMenu.Row>();
            var all = Store.S;
            // Returns an empty menu if the bench index is now past the end of the robot list.
            if (i >= all.Robots.Count) return rows;
            Robot r = all.Robots[i];

            // A running make job is reported ahead of a research project.
            if (r.Making != null)
            {
                var g = Catalog.Get(r.Making.GearId);
                rows.Add(new TerminalMenu.Row { Text = "Status: making " + g?.Name
                    + " (" + Research.Yield(r.Making.GearId) + " per run, ready on the deadline day, repeats)" });
                if (CanManage) rows.Add(new TerminalMenu.Row { Text = "Stop making " + g?.Name,
                    OnChoose = () => Net.Send(new Request { Type = "stopmake", Robot = i }) });
            }
            else if (r.Current != null)
            {
                var g = Catalog.Get(r.Current.GearId);
                rows.Add(new TerminalMenu.Row { Text = "Status: researching " + g?.Name + " (" + Research.TrackName(r.Current.Track) + ")" });
                rows.Add(new TerminalMenu.Row { Text = "Sample: " + r.Current.InputItem });
                // The wording follows CancelAllowed, the same flag that gates Take back in Decide.
                rows.Add(new TerminalMenu.Row { Text = r.Current.CancelAllowed
                    ? "Take the sample back off the bench to cancel (today only)." : "Locked in. Done on the deadline day." });
            }
            else
            {
                rows.Add(new TerminalMenu.Row { Text = "Status: idle" });
                rows.Add(new TerminalMenu.Row { Text = "To research: hold scrap at the bench, press [E]. [R] changes the project." });
            }
            // Empty rows act as spacers between sections.
            rows.Add(new TerminalMenu.Row { Text = "" });

            if (CanManage)
            {
                rows.Add(new TerminalMenu.Row { Text = "Rename robot",
                    OnChoose = () => TerminalMenu.StartTyping(r.Name, n => Net.Send(new Request { Type = "rename", Robot = i, Name = n })) });
                rows.Add(new TerminalMenu.Row { Text = "Random name",
                    OnChoose = () => Net.Send(new Request { Type = "rename", Robot = i, Name = Names.Random() }) });
                rows.Add(new TerminalMenu.Row { Text = "Move station",
                    OnChoose = () => { CloseMenu(); Mover.Begin(i); } });
            }

            rows.Add(new TerminalMenu.Row { Text = "" });
            rows.Add(new TerminalMenu.Row { Text = "Gear this robot can make for free  (to buy gear, type CRD STORE on the ship's terminal)" });
            bool any = false;
            // Lists each unlocked gear except the robot. The make row appears only for a manager
            // at an idle bench.
            foreach (var g in Catalog.Active)
            {
                if (g.Id == "robot") continue;
                GearProgress pr = all.Progress(g.Id);
                if (!pr.Unlocked) continue;
                any = true;
                // A level above zero adds the "you have it" mark.
                float pow = Effects.LevelOf(p, g.Id);
                string stat = Catalog.Summary(g, pr);
                rows.Add(new TerminalMenu.Row { Text = g.Name + "  // " + stat + (pow > 0 ? "  [you have it]" : "") });
                if (CanManage && !r.Busy)
                {
                    rows.Add(new TerminalMenu.Row {
                        Text = "  Have " + r.Name + " make it  (" + Research.Yield(g.Id) + " per run, free, ready on the deadline day)",
                        OnChoose = () => Net.Send(new Request { Type = "make", Robot = i, GearId = g.Id }) });
                }
            }
            // Says so when no gear is unlocked, so the section isn't left blank.
            if (!any) rows.Add(new TerminalMenu.Row { Text = "  Nothing unlocked yet." });

            // With spoilers on, every active gear is listed with its items and tags.
            if (Plugin.Settings.Spoilers.Value)
            {
                rows.Add(new TerminalMenu.Row { Text = "" });
                rows.Add(new TerminalMenu.Row { Text = "All projects (spoilers on)" });
                foreach (var g in Catalog.Active)
                    rows.Add(new TerminalMenu.Row {
                        Text = "  " + g.Name + ": " + string.Join(", ", g.Items)
                            + " or [" + string.Join(", ", g.Tags) + "]" });
            }

            return rows;
        }

        // ---- Called by Net on every client ----

        public static void OnReply(Reply r)
        {
            // Each branch handles one Type and returns. Branches that read Pos first check its
            // length, so a short array is ignored.
            if (r == null) return;
            if (r.Type == "shrink") { Weapons.Shrink(r.NetId, r.Slot); return; }
            if (r.Type == "value")
            { StartOfRound.Instance?.StartCoroutine(UsableItems.SetValue(r.NetId, r.Slot)); return; }
            if (r.Type == "lamp") { GearEffects.SetLamp(r.NetId, r.Slot != 0); return; }
            // A beam needs six floats, a start position followed by an end position.
            if (r.Type == "beam" && r.Pos != null && r.Pos.Length >= 6)
            {
                if (r.Item == "hook")
                {
                    // Another player's hook: draw its rope from their hand to where it hit
                    if (Local != null && (int)Local.playerClientId != r.Slot)
                    {
                        // A temporary anchor at the start position, destroyed after 2 seconds. The
                        // rope starts there when the firing player holds nothing.
                        var o = new GameObject("CompanyRnD.RopeStart"); o.transform.position = new Vector3(r.Pos[0], r.Pos[1], r.Pos[2]);
                        UnityEngine.Object.Destroy(o, 2f);
                        var held = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(
                            x => x != null && (int)x.playerClientId == r.Slot)?.currentlyHeldObjectServer;
                        var claw = UsableItems.ClawOf(held);
                        StartOfRound.Instance.StartCoroutine(
                            Specimens.Rope(held != null ? held.transform : o.transform,
                                new Vector3(r.Pos[3], r.Pos[4], r.Pos[5]), 1f, claw));
                    }
                }
                else Weapons.Beam(r.Item, r.Pos);
                return;
            }
            if (r.Type == "jam" && r.Pos != null && r.Pos.Length >= 5) { GearUse.Jam(r.Pos); return; }
            if (r.Type == "stun" && r.Pos != null && r.Pos.Length >= 1) { Weapons.StunHere(r.NetId, r.Pos[0]); return; }
            if (r.Type == "chill" && r.Pos != null && r.Pos.Length >= 1) { FreezeRay.Chill(r.NetId, r.Slot, r.Pos[0]); return; }
            if (r.Type == "frozen" && r.Pos != null && r.Pos.Length >= 1) { FreezeRay.Freeze(r.NetId, r.Pos[0]); return; }
            if (r.Type == "cloak" && r.Pos != null && r.Pos.Length >= 1) { Specimens.Cloak(r.NetId, r.Pos[0]); return; }
            if (r.Type == "placedgone") { Specimens.Gone(r.NetId); return; }
            if (r.Type == "placed" && r.Pos != null && r.Pos.Length >= 4) { Specimens.Placed(r.Item, r.Slot, r.Pos, r.NetId); return; }
            if (r.Type == "sampled") { Specimens.MarkSampled(r.NetId); return; }
            // For "uses", Slot carries the remaining use count, not a slot.
            if (r.Type == "uses")
            {
                if (Unity.Netcode.NetworkManager.Singleton != null &&
                    Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(r.NetId, out var no) &&
                    no.TryGetComponent(out GearItem gi))
                {
                    gi.UsesLeft = r.Slot; gi.RefreshTips();
                    // Held and empty: get it out of the player's hand
                    if (r.Slot <= 0 && gi.playerHeldBy != null && gi.playerHeldBy == Local && Local.currentlyHeldObjectServer == gi)
                        Local.DespawnHeldObject();
                }
                return;
            }
            if (r.Type == "consume")
            {
                var p = Local;
                // Slot 50 means the item-only slot. Any other slot is bounds-checked and gives
                // null when out of range.
                var held = p == null ? null : r.Slot == 50 ? p.ItemOnlySlot
                         : p.ItemSlots != null && r.Slot >= 0 && r.Slot < p.ItemSlots.Length ? p.ItemSlots[r.Slot] : null;
                // The name must match, so an item that changed since the request was sent is left
                // alone.
                if (held != null && held.itemProperties.itemName == r.Item)
                {
                    try
                    {
                        // Slot 50 is the item-only slot: drop it from the hand, then have
                        // the host despawn it.
                        if (r.Slot == 50)
                        {
                            ulong id = held.NetworkObjectId;
                            // The item is discarded only if it is in hand. Its id was saved first,
                            // so the despawn request still names it.
                            if (p.currentlyHeldObjectServer == held) p.DiscardHeldObject();
                            Net.Send(new Request { Type = "despawn", Name = id.ToString() });
                        }
                        else p.DestroyItemInSlotAndSync(r.Slot);
                        // Success, failure and a mismatch each write their own test-log line.
                        TestLog.Log("RESEARCH", $"consumed item=\"{r.Item}\" slot={r.Slot}");
                    }
                    catch (System.Exception e)
                    {
                        TestLog.Log("RESEARCH", $"consume_error item=\"{r.Item}\" slot={r.Slot} {e.GetType().Name}");
                        Plugin.Log.LogError(e);
                    }
                }
                else
                    TestLog.Log("RESEARCH", $"consume_failed item=\"{r.Item}\" slot={r.Slot} found=\"{held?.itemProperties?.itemName}\"");
                return;
            }
            if (r.Type == "grab")
            {
                // Pick the returned piece up once it has spawned
                var p = Local;
                // Runs on the player's own coroutine host, because the piece may not have spawned
                // yet.
                if (p != null) p.StartCoroutine(GrabReturned(p, r.NetId));
                return;
            }
            if (r.Type == "flare" && r.Pos != null && r.Pos.Length >= 4) { GearUse.Flare(r.Pos); return; }
            if (r.Type == "notice")
            {
                // Plays the reply's animation on the bench when one is named.
                if (r.Robot >= 0 && r.Anim != null) Stations.PlayOnce(r.Robot, r.Anim, 1.6f);
                // Skips a notice whose text matches the last one shown.
                if (r.Text != lastNotice)
                {
                    lastNotice = r.Text;
                    HUDManager.Instance?.DisplayTip("Company R&D", r.Text);
                }
            }
        }

        // The piece has to be spawned before it can be held, so wait up to three
        // seconds for it to arrive.
        internal static System.Collections.IEnumerator GrabReturned(PlayerControllerB p, ulong id)
        {
            // The spawn manager is read once. If it was null, the loop only ends at the timeout,
            // and no then stays null.
            var sm = Unity.Netcode.NetworkManager.Singleton?.SpawnManager;
            float until = Time.time + 3f;
            Unity.Netcode.NetworkObject no = null;
            while (Time.time < until && (sm == null || !sm.SpawnedObjects.TryGetValue(id, out no))) yield return null;
            // Give it a moment to settle
            yield return new WaitForSeconds(0.25f);
            // Gives up when the object never spawned or the player has no free slot.
            if (no == null || p.FirstEmptyItemSlot() < 0) yield break;
            var g = no.GetComponent<GrabbableObject>();
            // Skips a piece someone else has already picked up.
            if (g == null || g.isHeld) yield break;

            // Point the camera at it for the grab, then put the camera back.
            var cam = p.gameplayCamera.transform;
            var was = cam.rotation;
            // Turns the camera to face the piece for the grab call, then restores the saved
            // rotation straight after.
            cam.rotation = Quaternion.LookRotation(g.transform.position - cam.position);
            p.BeginGrabObject();
            cam.rotation = was;
        }
        // ---- Tool tips ----

        public static void LogItemNamesOnce()
        {
            // Waits until the item list exists, and logs only the first time.
            if (loggedItems || StartOfRound.Instance?.allItemsList == null) return;
            loggedItems = true;
            // Only scrap items are listed, joined by " | ".
            var names = StartOfRound.Instance.allItemsList.itemsList
                .Where(i => i != null && i.isScrap).Select(i => i.itemName);
            Plugin.Log.LogInfo("Scrap items in this game: " + string.Join(" | ", names));
        }

        /// <summary>
        /// Returns null while the menu is open, this frame's prompt at the Company, and the trap
        /// prompt anywhere else.
        /// </summary>
        public static string HoverTip => TerminalMenu.IsOpen ? null
            : atBase ? prompt : TrapItems.Prompt;

        /// <summary>
        /// Builds the prompt style once and caches it: 18-point centred wrapped orange text on a
        /// 1x1 semi-transparent black texture.
        /// </summary>
        static class Styles
        {
            static GUIStyle prompt;
            public static GUIStyle Prompt
            {
                get
                {
                    if (prompt != null) return prompt;
                    // The single pixel must be applied before the texture is used as a background.
                    var bg = new Texture2D(1, 1);
                    bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
                    bg.Apply();
                    prompt = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 18,
                        alignment = TextAnchor.MiddleCenter,
                        wordWrap = true
                    };
                    prompt.normal.textColor = new Color(1f, 0.42f, 0f);
                    prompt.normal.background = bg;
                    return prompt;
                }
            }
        }
    }
}
