// The Host: the player's part, one command a line.
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    internal class Player
    {
        private static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

        public void Run(string line)
        {
            int space = line.IndexOf(' ');
            string cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Every command except type leaves the terminal first, so a later command does not run
            // with the terminal still open.
            if (cmd != "type" && terminal != null && terminal.terminalInUse) terminal.QuitTerminal();
            switch (cmd)
            {
                case "host": Host(rest.Length > 0 ? int.Parse(rest) : 1); break;
                case "type": Type(terminal, rest); break;
                case "chat":
                    HUDManager.Instance.chatTextField.text = rest;
                    HUDManager.Instance.SubmitChat_performed();
                    Program.Run(0.2f);
                    break;
                case "press": Press(Key(rest)); break;
                case "hold": Hold(rest); break;
                case "click": Click(); break;
                case "text": Keyboard.current.Type(rest); Program.Step(); break;
                case "goto": Goto(rest); break;
                case "look": Look(Where(rest)); Program.Step(); break;
                case "grab": Grab(); Program.Run(0.2f); Held(); break;
                case "drop": Me.DiscardHeldObject(); Program.Run(0.5f); break;
                case "slot": Me.SwitchToItemSlot(int.Parse(rest) - 1); Program.Step(); Held(); break;
                case "sell": Sell(); break;
                case "travel": Travel(rest); break;
                case "land": Land(); break;
                case "leave": Leave(); break;
                case "wait": Program.Run(Num(rest)); break;
                case "show": Show(rest.ToLowerInvariant()); break;
                case "save": GameNetworkManager.Instance.SaveGame(); Program.Step(); Console.WriteLine("Saved."); break;
                case "delete": Delete(int.Parse(rest)); break;
                case "set": Set(rest); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("Unknown command: " + cmd); break;
            }
        }

        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Host(int slot)
        {
            var pre = UnityEngine.Object.FindObjectOfType<PreInitSceneScript>();
            if (pre != null) { pre.ChooseLaunchOption(false); Program.Run(0.5f); }
            var gnm = GameNetworkManager.Instance;
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (Program.JoinPort > 0)
            {
                nm.MessageTransport = Unity.Netcode.LoopbackTransport.Join(nm, Program.JoinPort);
                gnm.StartClient();
                Program.Run(1f);
                Console.WriteLine($"Joined the game on port {Program.JoinPort} as client {nm.LocalClientId}: the ship is in orbit.");
                return;
            }
            if (Program.ListenPort > 0) nm.MessageTransport = Unity.Netcode.LoopbackTransport.Listen(nm, Program.ListenPort);
            // The slot number goes into the save file's name: slot 2 saves to LCSaveFile2.
            gnm.currentSaveFileName = "LCSaveFile" + slot;
            gnm.lobbyHostSettings = new HostSettings("Host", false);
            gnm.StartHost();
            Program.Run(1f);
            Console.WriteLine($"Hosting save slot {slot}: the ship is in orbit.");
        }

        /// <summary>The main menu's delete button of that save slot, pressed.</summary>
        private static void Delete(int slot)
        {
            var button = new GameObject("DeleteFileButton").AddComponent<DeleteFileButton>();
            // Slots are counted from 1 on the command line but from 0 by fileToDelete, so delete 3
            // clears file index 2.
            button.fileToDelete = slot - 1;
            button.DeleteFile();
            UnityEngine.Object.Destroy(button.gameObject);
            Program.Step();
            Console.WriteLine($"Save slot {slot} deleted.");
        }

        /// <summary>LethalConfig's menu: sets the value of a setting it was handed while the game runs.</summary>
        private static void Set(string rest)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Program.LethalConfigGuid))
            {
                Console.WriteLine("Without LethalConfig, settings are changed in the .cfg before the start (start with --with-lethalconfig to change them while playing).");
                return;
            }
            // The value is everything after the last space, and Section/Key comes before it. So
            // `set General/Speed 2.5` sets key Speed in section General. Section and key names may
            // contain spaces; the value may not.
            int space = rest.LastIndexOf(' ');
            string[] def = rest.Substring(0, space).Split('/');
            string value = rest.Substring(space + 1);
            var entry = LethalConfig.LethalConfigManager.ConfigItems.Select(i => i.BaseConfigEntry)
                .First(e => e.Definition.Section == def[0] && e.Definition.Key == def[1]);
            entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value)
                : Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
            Program.Step();
            Console.WriteLine($"Set {def[0]}/{def[1]} to {value}.");
        }

        private static void Type(Terminal terminal, string text)
        {
            if (!terminal.terminalInUse) terminal.BeginUsingTerminal();
            terminal.TextChanged(terminal.screenText.text + text);
            terminal.OnSubmit();
            Program.Step();
            Console.WriteLine(terminal.screenText.text);
        }

        private static Key Key(string name)
        {
            string n = name.ToLowerInvariant();
            // Up and down become UpArrow and DownArrow. Any other name must match a Key value,
            // ignoring case.
            if (n == "up" || n == "down") name += "Arrow";
            if (Enum.TryParse(name, true, out Key k)) return k;
            throw new ArgumentException("no key " + name);
        }

        /// <summary>One frame with the key down. E also does the game's interact (grab, or the held item's own, such as
        /// a reload), Escape opens or closes its pause menu.</summary>
        private static void Press(Key key)
        {
            Keyboard.current.Press(key);
            var me = Me;
            if (key == UnityEngine.InputSystem.Key.E && me != null && me.hoveringOverItem != null) me.BeginGrabObject();
            else if (key == UnityEngine.InputSystem.Key.E && me != null && me.hoveringOverTrigger != null) me.hoveringOverTrigger.onInteract?.Invoke(me);
            else if (key == UnityEngine.InputSystem.Key.E && me != null && me.hoveringOverTrigger == null && me.currentlyHeldObjectServer != null)
                me.currentlyHeldObjectServer.ItemInteractLeftRight(true);
            var pause = key == UnityEngine.InputSystem.Key.Escape ? UnityEngine.Object.FindObjectOfType<QuickMenuManager>() : null;
            if (pause != null && pause.isMenuOpen) { pause.CloseQuickMenu(); Console.WriteLine("The pause menu closes."); }
            else if (pause != null) { pause.OpenQuickMenu(); if (pause.isMenuOpen) Console.WriteLine("The pause menu opens."); }
            Program.Step();
            Keyboard.current.Release(key);
            Program.Step();
        }

        private static void Hold(string rest)
        {
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Key key = Key(a[0]);
            Keyboard.current.Press(key);
            Program.Run(Num(a[1]));
            Keyboard.current.Release(key);
            Program.Step();
        }

        /// <summary>The left mouse button for one frame: it also uses the held item, as the game does.</summary>
        private static void Click()
        {
            Mouse.current.leftButton.Press();
            var me = Me;
            if (me != null && !me.inTerminalMenu && !me.isTypingChat && me.currentlyHeldObjectServer != null)
                me.currentlyHeldObjectServer.UseItemOnClient(true);
            Program.Step();
            Mouse.current.leftButton.Release();
            Program.Run(0.2f);
        }

        /// <summary>A point, or the centre of a thing (a bench's top): `bench N`, desk, ship, door, entrance, terminal, or an item,
        /// creature, turret or mine by name (the nearest).</summary>
        private static Vector3 Where(string what)
        {
            string[] a = what.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (IsPoint(what))
                return new Vector3(Num(a[0]), Num(a[1]), Num(a[2]));
            Transform t = Thing(what.ToLowerInvariant());
            if (t == null) throw new ArgumentException("nothing called " + what);
            var box = t.GetComponentInChildren<Collider>();
            if (box == null || !box.enabled) return t.position;
            // A bench is looked at on its top, where a sample or ready gear lies.
            return what.ToLowerInvariant().StartsWith("bench ") ? box.bounds.center + Vector3.up * box.bounds.extents.y : box.bounds.center;
        }

        private static bool IsPoint(string what)
        {
            string[] a = what.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return a.Length == 3 && a.All(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        }

        private static Transform Thing(string what)
        {
            var sor = StartOfRound.Instance;
            if (what.StartsWith("bench "))
            {
                // bench N looks for the object named CompanyRnD.Station followed by N-1, and
                // returns its Bench child when it has one.
                var station = All<Transform>().FirstOrDefault(t => t.name == "CompanyRnD.Station" + (int.Parse(what.Substring(6)) - 1));
                return station?.Find("Bench") ?? station;
            }
            switch (what)
            {
                case "desk": return UnityEngine.Object.FindObjectOfType<DepositItemsDesk>()?.transform;
                case "ship": return sor?.middleOfShipNode;
                case "door": return sor?.shipDoorNode;
                case "terminal": return UnityEngine.Object.FindObjectOfType<Terminal>()?.transform;
                case "entrance": return All<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0)?.transform;
                case "turret": return Nearest(All<Turret>().Select(x => x.transform));
                case "mine": case "landmine": return Nearest(All<Landmine>().Select(x => x.transform));
            }
            var piece = Nearest(All<PlaceableShipObject>().Where(p => p.parentObject != null && p.parentObject.name.ToLowerInvariant() == what)
                .Select(p => p.parentObject.transform));
            if (piece != null) return piece;
            return Nearest(All<GrabbableObject>().Where(g => !g.isHeld && g.itemProperties != null && g.itemProperties.itemName.ToLowerInvariant() == what)
                       .Select(g => g.transform))
                ?? Nearest(All<EnemyAI>().Where(e => e.enemyType != null && e.enemyType.enemyName.ToLowerInvariant() == what).Select(e => e.transform));
        }

        private static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

        private static Transform Nearest(System.Collections.Generic.IEnumerable<Transform> ts)
            => ts.OrderBy(t => Vector3.Distance(t.position, Me.transform.position)).FirstOrDefault();

        /// <summary>Walks to 1.5 m before the thing (a point: onto it), on its floor, and looks at it.</summary>
        private static void Goto(string what)
        {
            var me = Me;
            Vector3 at = Where(what);
            Vector3 flat = me.transform.position - at;
            flat.y = 0f;
            bool point = IsPoint(what);
            // With the player at (4, 0, 0) and the thing at the origin, flat is (4, 0, 0) and the
            // stand point is (1.5, 0, 0), on the player's side. If the player is within 0.1 m of
            // it horizontally, the stand point is 1.5 m along -z instead.
            Vector3 stand = point ? at : at + (flat.magnitude < 0.1f ? Vector3.back : flat.normalized) * 1.5f;
            if (!point) stand.y = me.transform.position.y;
            // A thing on another floor (inside the facility): stand on the floor below it.
            if (!point && Mathf.Abs(at.y - stand.y) > 3f && Physics.Raycast(new Ray(new Vector3(stand.x, at.y, stand.z), Vector3.down), out RaycastHit floor, 5f, ~0, QueryTriggerInteraction.Ignore))
                stand.y = floor.point.y;
            // The player is teleported here, not walked, so nothing on the way is crossed.
            me.TeleportPlayer(stand);
            if (!point) Look(at);
            // The item walked to is the one aimed at, even where another lies in the same spot.
            aimed = point ? null : Thing(what.ToLowerInvariant())?.GetComponent<GrabbableObject>();
            Program.Step();
        }

        private static GrabbableObject aimed;

        /// <summary>Grabs what the player looks at: the item walked to when it is in view and reach.</summary>
        private static void Grab()
        {
            var me = Me;
            Transform cam = me.gameplayCamera.transform;
            int slot = me.FirstEmptyItemSlot();
            // The remembered item is grabbed directly only when all of these hold: it is not held,
            // a slot is empty, the hand holds no two-handed item, and the camera ray hits its
            // collider within grab distance. Otherwise the game's own grab of whatever is looked
            // at runs.
            var box = aimed != null && !aimed.isHeld ? aimed.GetComponent<Collider>() : null;
            if (box != null && slot >= 0 && me.currentlyHeldObjectServer?.itemProperties?.twoHanded != true
                && box.Raycast(new Ray(cam.position, cam.forward), out _, me.grabDistance))
                me.GrabItem(aimed, slot);
            else me.BeginGrabObject();
        }

        /// <summary>Turns the body to the point and tilts the camera up or down to it.</summary>
        private static void Look(Vector3 at)
        {
            var me = Me;
            Vector3 d = at - me.gameplayCamera.transform.position;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            if (flat.sqrMagnitude > 1e-6f) me.transform.rotation = Quaternion.LookRotation(flat);
            // A target 1 m above the camera and 1 m away on the flat gives atan2(1, 1) = 45°, so
            // the pitch is -45 and the camera tilts up. A target below gives a positive pitch and
            // tilts it down.
            float pitch = -Mathf.Atan2(d.y, flat.magnitude) * Mathf.Rad2Deg;
            me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0f, 0f);
        }

        private static void Sell()
        {
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (desk == null) { Console.WriteLine("There is no desk here."); return; }
            desk.PlaceItemOnCounter(Me);
            desk.SellItemsOnServer();
            Program.Run(0.5f);
            Console.WriteLine($"Sold for {desk.lastSaleValue}. Credits: {UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits}");
        }

        private static void Travel(string moon)
        {
            var sor = StartOfRound.Instance;
            string m = moon.ToLowerInvariant();
            int i = Array.FindIndex(sor.levels, l => l.PlanetName.ToLowerInvariant().Contains(m)
                || (m == "company" && l.sceneName == Moons.CompanyScene));
            if (i < 0) { Console.WriteLine("No moon called " + moon); return; }
            sor.ChangeLevelServerRpc(i, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);
            // This loop and the later ones stop after 30 seconds of stepped time (60 when
            // leaving), even if the ship never gets there, so a stuck transition still ends the
            // command.
            for (float t = 0; t < 30f && sor.travellingToNewLevel; t += Program.Frame) Program.Step();
            Program.Run(0.5f);
            Console.WriteLine("Orbiting " + sor.currentLevel.PlanetName + ".");
        }

        private static void Land()
        {
            var sor = StartOfRound.Instance;
            sor.StartGameServerRpc();
            for (float t = 0; t < 30f && !sor.shipHasLanded; t += Program.Frame) Program.Step();
            Program.Run(2f);
            Console.WriteLine(sor.shipHasLanded ? "Landed on " + sor.currentLevel.PlanetName + "." : "The ship didn't land.");
        }

        private static void Leave()
        {
            var sor = StartOfRound.Instance;
            sor.EndGameServerRpc(0);
            for (float t = 0; t < 60f && !sor.inShipPhase; t += Program.Frame) Program.Step();
            Program.Run(2f);
            if (sor.firingPlayersCutsceneRunning) Console.WriteLine("The deadline passed with the quota unmet: you are fired.");
            for (float t = 0; t < 30f && sor.firingPlayersCutsceneRunning; t += Program.Frame) Program.Step();
            Console.WriteLine(sor.inShipPhase ? "In orbit. " + State() : "The ship didn't leave.");
        }

        private static string State()
        {
            var time = TimeOfDay.Instance;
            var sor = StartOfRound.Instance;
            int credits = UnityEngine.Object.FindObjectOfType<Terminal>()?.groupCredits ?? 0;
            return $"Moon: {sor?.currentLevel?.PlanetName}, landed: {sor?.shipHasLanded}, credits: {credits}, "
                + $"quota: {time?.quotaFulfilled}/{time?.profitQuota}, days left: {time?.daysUntilDeadline}{Weather()}";
        }

        /// <summary>The fog around the player and, in water, how far they have sunk and the air they have left.</summary>
        private static string Weather()
        {
            string said = "";
            foreach (var v in All<UnityEngine.Rendering.Volume>())
                if (v.sharedProfile != null && v.sharedProfile.TryGet<UnityEngine.Rendering.HighDefinition.Fog>(out var fog))
                    said += $", fog: {fog.meanFreePath.value:0} m";
            if (Me != null && Me.sinkingValue > 0f)
                said += $", sunk: {Me.sinkingValue * 100f:0}%, air: {StartOfRound.Instance.drowningTimer * 100f:0}%";
            return said;
        }

        private static void Held()
        {
            var me = Me;
            for (int i = 0; i < me.ItemSlots.Length; i++)
            {
                var it = me.ItemSlots[i];
                if (it == null) continue;
                string value = it.itemProperties.isScrap ? $", value {it.scrapValue}" : "";
                string battery = it.insertedBattery != null ? $", battery {it.insertedBattery.charge * 100f:0}%" : "";
                Console.WriteLine($"Slot {i + 1}: {it.itemProperties.itemName}{value}{battery}{(it.isBeingUsed ? ", in use" : "")}{(i == me.currentItemSlot ? " (in hand)" : "")}");
            }
            if (me.ItemSlots.All(x => x == null)) Console.WriteLine("Your hands are empty.");
        }

        private static void Show(string what)
        {
            var me = Me;
            var hud = HUDManager.Instance;
            switch (what)
            {
                case "held": Held(); break;
                case "near":
                    foreach (var g in All<GrabbableObject>().Where(g => !g.isHeld && Vector3.Distance(g.transform.position, me.transform.position) < 15f))
                        Console.WriteLine($"{g.itemProperties.itemName}{(g.isBeingUsed ? " (in use)" : "")} at {Vector3.Distance(g.transform.position, me.transform.position):0.0} m");
                    // Substring(18) drops the CompanyRnD.Station prefix. The index is shown plus
                    // 1, so it matches the bench N used by goto and look.
                    foreach (var st in All<Transform>().Where(t => t.name.StartsWith("CompanyRnD.Station") && t.gameObject.activeInHierarchy && Vector3.Distance(t.position, me.transform.position) < 15f))
                        Console.WriteLine($"Bench {int.Parse(st.name.Substring(18)) + 1} at {Vector3.Distance(st.position, me.transform.position):0.0} m, robot in {st.GetComponentInChildren<SkinnedMeshRenderer>()?.sharedMaterial?.name ?? "no paint"}");
                    foreach (var p in All<PlaceableShipObject>().Where(p => p.mainMesh != null && p.mainMesh.GetComponent<Renderer>().enabled
                                 && Vector3.Distance(p.mainMesh.transform.position, me.transform.position) < 15f))
                        Console.WriteLine($"{p.mainTransform.name} (furniture) at {Vector3.Distance(p.mainMesh.transform.position, me.transform.position):0.0} m");
                    foreach (var e in All<EnemyAI>().Where(e => Vector3.Distance(e.transform.position, me.transform.position) < 60f))
                        Console.WriteLine($"{e.enemyType.enemyName}{(e.isEnemyDead ? " (dead)" : e.stunNormalizedTimer > 0f ? " (stunned)" : "")} at {Vector3.Distance(e.transform.position, me.transform.position):0.0} m{(e.targetPlayer == me ? ", watching you" : "")}");
                    foreach (var l in All<Light>().Where(l => l.isActiveAndEnabled && !l.transform.IsChildOf(me.transform) && Vector3.Distance(l.transform.position, me.transform.position) < 30f))
                        Console.WriteLine($"A light at {Vector3.Distance(l.transform.position, me.transform.position):0.0} m");
                    break;
                case "effects":
                    Screen.Texts("Effects");
                    foreach (var t in All<TMPro.TextMeshProUGUI>().Where(t => t.isActiveAndEnabled && t.transform.parent?.parent?.name == "CompanyRnD.Wayfinder"))
                        Console.WriteLine($"Compass: {t.text.Replace("\n", " ")} at {t.rectTransform.anchoredPosition.x:+0;-0;0} px");
                    break;
                case "menu": Screen.Texts("Menu"); break;
                case "tips":
                    Console.WriteLine("Prompt: " + me.cursorTip?.text);
                    foreach (string l in hud.controlTipLines) Console.WriteLine("Tip: " + l);
                    break;
                case "state": Console.WriteLine(State()); break;
                default: Console.WriteLine("show held|near|effects|menu|tips|state"); break;
            }
        }
    }
}
