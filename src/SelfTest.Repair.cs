/*
 * Runs part of an in-game self test and holds the helpers the other test steps share. RepairFlow
 * is the main coroutine: it spawns a broken robot, picks it up and repairs it at the first robot's
 * bench. It then checks that the new robot gets a station, researches, makes gear and is saved. It
 * forces each wait by setting TimeOfDay.daysUntilDeadline, then puts the real value back. Every
 * outcome goes through Check, Pass, Fail or Note into the shared results list and the passed and
 * failed counters, which WriteResults turns into a file once before Quit ends the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using Newtonsoft.Json;

namespace CompanyRnD
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// The deadline is set to 2 days so the repair has to wait, then to 0 to let it finish.
        /// Every early exit puts back the saved days value first.
        /// </summary>
        private static IEnumerator RepairFlow()
        {
            SaveState S = Store.S;
            PlayerControllerB p = P;
            TimeOfDay time = TimeOfDay.Instance;
            // The robot count before the repair matters because the repaired robot is expected to
            // be appended at index before; later steps read S.Robots[before].
            int before = S.Robots.Count;
            int days = time.daysUntilDeadline;
            time.daysUntilDeadline = 2;
            // Any held item is dropped first, so the pickup below leaves only the broken robot in
            // the hands.
            if (p.currentlyHeldObjectServer != null)
            {
                p.DiscardHeldObject(false, null, default, true);
                yield return new WaitForSecondsRealtime(1.5f);
            }

            Vector3 at = p.transform.position + p.transform.forward * 1.2f;
            GrabbableObject broken = UsableItems.SpawnScrapByName("Broken robot", at);
            string made = broken == null
                ? "no object"
                : $"{broken.GetType().Name} \"{broken.itemProperties?.itemName}\" active={broken.gameObject.activeInHierarchy}";
            Note($"repair: made a broken robot at {at}: {made}; player at {p.transform.position}, in the ship={p.isInHangarShipRoom}");
            // Polls 8 times at 0.25 s, 2 s in all. Unity's overloaded equality makes a destroyed
            // object compare equal to null, so a despawned robot ends the loop early.
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                if (broken == null)
                {
                    Note($"repair: it was destroyed within {(i + 1) * 0.25f:0.00} s");
                    break;
                }
            }
            if (broken != null)
                Note($"repair: after 2 s it's at {broken.transform.position}, active={broken.gameObject.activeInHierarchy}, spawned={broken.IsSpawned}" +
                     $", name \"{broken.itemProperties?.itemName}\", findable={UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Contains(broken)}");
            else
            {
                time.daysUntilDeadline = days;
                Fail("repair: spawn a broken robot", "it didn't stay (see the notes above)");
                yield break;
            }

            // The colour comes from the network id, and the repaired robot and its station are
            // later expected to carry this same palette.
            ulong id = broken.NetworkObjectId;
            string colour = BrokenRobotItem.PaletteFor(id);
            yield return Runner.GrabReturned(p, id);
            float t = 0;
            // Waits up to 5 s, in 20 polls, for the server-side held object to become the broken
            // robot.
            while (t < 5 && p.currentlyHeldObjectServer != broken) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            Check("repair: pick up a broken robot", () => p.currentlyHeldObjectServer == broken
                ? null
                : "holding " + (p.currentlyHeldObjectServer?.itemProperties?.itemName ?? "nothing"));
            // If the pickup failed, the spawned robot is despawned so it doesn't stay in the world
            // for later tests.
            if (p.currentlyHeldObjectServer != broken)
            {
                if (broken.NetworkObject.IsSpawned) broken.NetworkObject.Despawn(true);
                time.daysUntilDeadline = days;
                yield break;
            }

            // Exactly one bench option is expected for a broken robot: gear "robot" on track
            // "repair". An item that isn't researchable yields an empty list and fails the check.
            List<(GearDef, string, string)> options = Runner.Researchable(broken)
                ? Runner.Options(broken.itemProperties.itemName)
                : new List<(GearDef, string, string)>();
            Check("repair: the bench offers it", () =>
                options.Count == 1 && options[0].Item1.Id == "robot" && options[0].Item2 == "repair" ? null : $"{options.Count} options");

            // Robot 0 starts the repair; the player's current slot and the robot's colour travel
            // with the request.
            Net.Send(new Request
            {
                Type = "start", Robot = 0, GearId = "robot", Track = "repair",
                Item = broken.itemProperties.itemName, Value = broken.scrapValue, Slot = p.currentItemSlot, Palette = colour
            });
            yield return new WaitForSecondsRealtime(3f);
            Check("repair: starts in its own colour", () =>
                S.Robots[0].Current?.Track == "repair" && S.Robots[0].Current.Palette == colour
                    ? null
                    : "track " + (S.Robots[0].Current?.Track ?? "none") + ", colour " + S.Robots[0].Current?.Palette + ", expected " + colour);
            Check("repair: the broken robot leaves your hands", () =>
                broken != null && p.ItemSlots.Contains(broken) ? "still carried"
                : p.currentlyHeldObjectServer != null ? "still holding something" : null);
            Check("repair: it's shown on the bench", () => Stations.All[0].ScrapVisual != null ? null : "nothing on the bench");

            // With 2 days still left, 5 s later the robot count must be unchanged and robot 0 must
            // still have a current job.
            yield return new WaitForSecondsRealtime(5f);
            Check("repair: waits for deadline day", () =>
                S.Robots.Count != before || S.Robots[0].Current == null ? "it finished early" : null);

            // Polls every 0.5 s for up to 10 s for a robot to be added. The deadline then goes
            // back to 2 so nothing else finishes before its own step.
            time.daysUntilDeadline = 0;
            t = 0;
            while (t < 10 && S.Robots.Count == before) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            time.daysUntilDeadline = 2;
            Check("repair a broken robot", () =>
                S.Robots.Count != before + 1 ? $"robots {before} -> {S.Robots.Count}" : null);
            // Later steps index the new robot and its station, so anything but exactly one new
            // robot ends the flow.
            if (S.Robots.Count != before + 1)
            {
                time.daysUntilDeadline = days;
                yield break;
            }
            Check("repair: the first robot is free again", () => S.Robots[0].Busy ? "still busy" : null);

            int n = before;
            Robot bot = S.Robots[n];
            t = 0;
            // Waits up to 15 s for station n to exist and be active and for the robot to have a
            // saved spot. The extra 2 s gives the station time to settle before it is checked.
            while (t < 15 && (Stations.All.Count <= n || !Stations.All[n].Root.activeInHierarchy || !bot.Placed))
            {
                yield return new WaitForSecondsRealtime(0.5f);
                t += 0.5f;
            }
            yield return new WaitForSecondsRealtime(2f);
            Check("new robot gets a station", () =>
                Stations.All.Count < S.Robots.Count ? $"{Stations.All.Count} stations for {S.Robots.Count} robots" : null);
            Check("new robot: name and colour", () =>
                string.IsNullOrEmpty(bot.Name) ? "no name"
                : bot.Palette != colour ? "colour " + bot.Palette + ", expected " + colour : null);
            // Without a station at index n, Stations.All[n] below would throw, so the flow stops
            // here.
            if (Stations.All.Count <= n)
            {
                time.daysUntilDeadline = days;
                yield break;
            }

            Stations.Station st = Stations.All[n];
            Check("new robot: standing there, painted and animated", () =>
            {
                if (!st.Root.activeInHierarchy) return "not shown";
                if (!bot.Placed) return "has no saved spot";
                if (st.Palette != colour) return "painted " + st.Palette;
                if (!st.Root.GetComponentsInChildren<Renderer>().Any(r => r.enabled)) return "invisible";
                if (st.Anim == null) return "no animator";
                return st.Anim.isActiveAndEnabled ? null : "not animated";
            });
            // Any other station whose root lies closer than 0.35 units counts as an overlap.
            Check("new robot: has its own spot", () =>
            {
                for (int d = 0; d < Stations.All.Count; d++)
                    if (d != n && Vector3.Distance(Stations.All[d].Root.transform.position, st.Root.transform.position) < 0.35f)
                        return $"it overlaps station {d}";
                return null;
            });
            // The ray starts 2 units above the collider's centre and is 3 units long, so it
            // reaches 1 unit below the centre and must hit the collider on the way down.
            Check("new robot: its bench can be looked at", () =>
            {
                if (st.BenchCol == null || !st.BenchCol.enabled) return "no bench collider";
                Vector3 above = st.BenchCol.bounds.center + Vector3.up * 2f;
                return st.BenchCol.Raycast(new Ray(above, Vector3.down), out _, 3f) ? null : "looking at it does nothing";
            });

            // The shovel's effect level and copies are stored before the run; the research counts
            // as done if either one grows.
            GearProgress shovel = S.Progress("v_shovel");
            int level = shovel.EffectLevel;
            int copies = shovel.EffectCopies;
            Net.Send(new Request { Type = "start", Robot = n, GearId = "v_shovel", Track = "effect", Item = "Dust pan", Value = 10, Slot = -1 });
            yield return new WaitForSecondsRealtime(2f);
            // This also checks that the start reached only the new robot and left robot 0 idle.
            Check("new robot: starts research", () =>
                bot.Current?.GearId != "v_shovel" ? "didn't start"
                : S.Robots[0].Busy ? "it made the first robot busy too" : null);
            Check("new robot: works at its bench", () =>
                st.ScrapVisual == null ? "no scrap on its bench"
                : st.State != "Working" ? "animation is " + st.State : null);

            time.daysUntilDeadline = 0;
            t = 0;
            // Waits up to 10 s while research is still current and its FinishQuota is not
            // negative.
            while (t < 10 && bot.Current != null && bot.Current.FinishQuota >= 0) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            time.daysUntilDeadline = 2;
            Check("new robot: finishes research", () =>
                bot.Current != null ? "still researching"
                : shovel.EffectLevel <= level && shovel.EffectCopies <= copies ? "nothing improved" : null);

            GearDef make = FirstPlainGear();
            Net.Send(new Request { Type = "make", Robot = n, GearId = make.Id });
            yield return new WaitForSecondsRealtime(1.5f);
            Check("new robot: starts making gear", () => bot.Making?.GearId == make.Id ? null : "didn't start");

            time.daysUntilDeadline = 0;
            t = 0;
            // This wait is the last one, so the deadline goes back to the player's saved value
            // rather than 2. The extra second lets the ready package appear on the bench.
            while (t < 10 && !bot.Ready.ContainsKey(make.Id)) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
            time.daysUntilDeadline = days;
            yield return new WaitForSecondsRealtime(1f);
            Check("new robot: makes gear, ready on its bench", () =>
                bot.Ready.TryGetValue(make.Id, out int ready) && ready >= 1
                    ? (st.ReadyVisual == null ? "no package on its bench" : null)
                    : "nothing ready");

            // Making is stopped by calling Research.Handle directly rather than sending a request
            // over the network.
            Research.Handle(new Request { Type = "stopmake", Robot = n }, Me);
            // Saves, then reads the file back from persistentDataPath/CompanyRnD/<save name>.json.
            // The stored count, name, palette and placement must match the live robot.
            Check("new robot: is saved", () =>
            {
                Store.Save();
                SaveState saved = JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(
                    Path.Combine(Application.persistentDataPath, "CompanyRnD", GameNetworkManager.Instance.currentSaveFileName + ".json")));
                return saved.Robots.Count != before + 1 || saved.Robots[n].Name != bot.Name ||
                       saved.Robots[n].Palette != colour || !saved.Robots[n].Placed
                    ? "the save doesn't match it"
                    : null;
            });
        }

        /// <summary>
        /// A test returns null to pass or a message to fail. An exception fails the check with its
        /// base type and message, so one broken check doesn't stop the coroutine running it.
        /// </summary>
        private static void Check(string name, Func<string> test)
        {
            string problem;
            try { problem = test(); }
            catch (Exception e) { problem = "threw " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message; }
            if (problem == null) Pass(name, "");
            else Fail(name, problem);
        }

        /// <summary>
        /// The detail is shown in parentheses only when it isn't empty.
        /// </summary>
        private static void Pass(string name, string detail)
        {
            passed++;
            Add("PASS  " + name + (detail == "" ? "" : "  (" + detail + ")"));
        }

        private static void Fail(string name, string detail)
        {
            failed++;
            Add("FAIL  " + name + ": " + detail);
        }

        private static void Note(string text) => Add("NOTE  " + text);

        /// <summary>
        /// Each result line is kept for the results file and also logged with a [SELFTEST] prefix.
        /// </summary>
        private static void Add(string line)
        {
            results.Add(line);
            Plugin.Log.LogInfo("[SELFTEST] " + line);
        }

        /// <summary>
        /// WriteResults sets finished, so a second call here does nothing and the quit coroutine
        /// starts only once.
        /// </summary>
        private static void Finish()
        {
            if (finished) return;
            WriteResults();
            host.StartCoroutine(Quit());
        }

        /// <summary>
        /// The header reads "ALL PASSED" or "&lt;n&gt; FAILED" followed by both counts. An errors
        /// section is added only when errors were collected. A failed write is logged rather than
        /// thrown.
        /// </summary>
        private static void WriteResults()
        {
            finished = true;
            string head = failed == 0 ? "ALL PASSED" : failed + " FAILED";
            string text = $"{head}: {passed} passed, {failed} failed  ({DateTime.Now:yyyy-MM-dd HH:mm:ss}, Company R&D 0.5.4)\n" +
                          string.Join("\n", results) + "\n" +
                          (errors.Count > 0 ? "\nErrors from Company R&D in the log:\n" + string.Join("\n", errors) + "\n" : "");
            try { File.WriteAllText(ResultsPath, text); }
            catch (Exception e) { Plugin.Log.LogError("[SELFTEST] couldn't write results: " + e.Message); }
            Plugin.Log.LogInfo("[SELFTEST] done: " + text.Split('\n')[0]);
        }

        /// <summary>
        /// The 2 s wait uses real time; the test save is deleted unless keepSave is set, and then
        /// the application quits.
        /// </summary>
        private static IEnumerator Quit()
        {
            yield return new WaitForSecondsRealtime(2f);
            if (!keepSave) DeleteTestSave();
            Application.Quit();
        }

        /// <summary>
        /// Deletes both test save paths and ignores any errors, so a missing or locked file doesn't
        /// stop the quit.
        /// </summary>
        private static void DeleteTestSave()
        {
            foreach (string file in new[]
                     {
                         Path.Combine(Application.persistentDataPath, SaveName),
                         Path.Combine(Application.persistentDataPath, "CompanyRnD", "RnDSelfTest.json")
                     })
            {
                try { if (File.Exists(file)) File.Delete(file); }
                catch { }
            }
        }

        /// <summary>
        /// Reads the --rnd-arrivals flag through HasFlag on each access.
        /// </summary>
        internal static bool Arrivals { get => HasFlag("--rnd-arrivals"); }
        /// <summary>
        /// Only Flare Pack items whose network object is spawned are counted.
        /// </summary>
        private static List<GrabbableObject> Flares()
        {
            return UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g.itemProperties != null && g.itemProperties.itemName == "Flare Pack" &&
                            g.NetworkObject != null && g.NetworkObject.IsSpawned).ToList();
        }
        /// <summary>
        /// Teleports the player 0.1 units above the spot and clears the elevator and ship-room
        /// flags, so the player counts as outside.
        /// </summary>
        private static void GoOutside(Vector3 at) { Teleport(at + Vector3.up * 0.1f, false); P.isInElevator = false; P.isInHangarShipRoom = false; }
        /// <summary>
        /// Returns null when the item sits between 0.015 below and 0.06 above the ground. A gap of
        /// 0.08, for example, returns the GroundGap text as the problem.
        /// </summary>
        private static string BadHeight(GrabbableObject it)
        {
            if (it == null) return "it's gone";
            float? gap = Gap(it);
            if (gap == null) return "no ground found";
            return gap < -0.015f || gap > 0.06f ? GroundGap(it) : null;
        }
        /// <summary>
        /// In quiet mode a bad height is only noted; otherwise the gap is noted and also checked.
        /// </summary>
        private static void Resting(string what, GrabbableObject it, bool quiet = false)
        {
            if (quiet)
            { // say a failure but don't fail the test for it
                if (BadHeight(it) != null) Note(what + ": " + BadHeight(it));
                return;
            }
            Note(what + ": " + (it == null ? "gone" : GroundGap(it)));
            Check(what + " rests on the ground", () => BadHeight(it));
        }
        /// <summary>
        /// Collects every named item that isn't resting. For example, two bad out of five reads "2
        /// of 5 don't: a: ...; b: ...".
        /// </summary>
        private static void CheckAll(string what, List<string> names) => Check(what, () =>
        {
            var bad = names.Select(n => (n, h: BadHeight(Outside(n)))).Where(x => x.h != null).Select(x => x.n + ": " + x.h).ToList();
            return bad.Count == 0 ? null : $"{bad.Count} of {names.Count} don't: " + string.Join("; ", bad);
        });
        /// <summary>
        /// Tests ExactCharge on its own, with made-up charges and times, without any gun or battery
        /// in the scene.
        /// </summary>
        private static void ExactCharges()
        {
            Check("charge: late rounded charges don't change it", () =>
            {
                // Twelve shots each use 0.0022, so left ends at 0.9736 and its rounded percent at
                // 97. Battery readings of 1, 0.99 and 0.97 at time 1.9 must all give back 0.9736.
                var e = new ExactCharge();
                float left = 1f;
                for (int i = 0; i < 12; i++)
                {
                    left -= 0.0022f;
                    e.Sent(left, Mathf.RoundToInt(left * 100), i * 0.15f);
                }
                float first = e.Now(1f, 1.9f);
                float late = e.Now(0.99f, 1.9f);
                float newest = e.Now(0.97f, 1.9f);
                return First(new[]
                {
                    Mathf.Abs(first - left) < 1e-4f ? null : $"the first shot's 100% counted: {first}",
                    Mathf.Abs(late - left) < 1e-4f ? null : $"a later shot's 99% counted: {late}",
                    Mathf.Abs(newest - left) < 1e-4f ? null : $"the newest one's counted: {newest}"
                });
            });
            // After a send at 0.5, a battery reading of 1 must be taken as charging and 0.3 as
            // firing elsewhere. A tracker that never sent anything must return the battery's own
            // 0.42.
            Check("charge: charging it counts, and so does someone else firing it", () =>
            {
                var mine = new ExactCharge(); mine.Sent(0.5f, 50, 0f);
                var theirs = new ExactCharge(); theirs.Sent(0.5f, 50, 0f);
                var unseen = new ExactCharge();
                return First(new[]
                {
                    mine.Now(1f, 10f) != 1f ? "charging it didn't" : null,
                    theirs.Now(0.3f, 10f) != 0.3f ? "someone else firing it didn't" : null,
                    unseen.Now(0.42f, 0f) != 0.42f ? "a gun nobody here has fired doesn't use its battery's charge" : null
                });
            });
            // A reading of 0.9 at time 10 matches the older send, not the newest one at 0.5, and
            // must still count as 0.9.
            Check("charge: an old charge isn't mistaken for a late one", () =>
            {
                var e = new ExactCharge(); e.Sent(0.9f, 90, 0f); e.Sent(0.5f, 50, 1f);
                return e.Now(0.9f, 10f) != 0.9f ? "it was" : null;
            });
        }
        /// <summary>
        /// For each of four guns and each cooldown level from 0 to 10, a fresh gun is fired until
        /// its battery can't pay the shot cost. The count is compared with Weapons.Shots, and each
        /// gun's stored level is restored afterwards.
        /// </summary>
        private static IEnumerator RealShots(Vector3 spot)
        {
            GoOutside(spot);
            yield return new WaitForSecondsRealtime(1f);
            P.gameplayCamera.transform.localEulerAngles = new Vector3(-70f, 0f, 0f);
            foreach (string id in new[] { "smg", "arc", "shrink", "freeze" })
            {
                GearDef def = Catalog.Get(id);
                GearProgress prog = Store.S.Progress(id);
                int was = prog.CooldownLevel;
                var wrong = new List<string>();
                for (int level = 0; level <= 10; level++)
                {
                    prog.CooldownLevel = level;
                    int expected = Weapons.Shots(def, level);
                    // The cap stops a gun that never runs dry; with 10 expected shots it allows
                    // 30.
                    int limit = expected * 2 + 20;
                    int shots = 0;
                    float cost = Weapons.Cost(def, level);
                    var it = SpawnGear(id);
                    if (it == null) { wrong.Add($"level {level}: it didn't spawn"); continue; }
                    yield return null;
                    string threw = null;
                    while (shots < limit && it.insertedBattery != null && !it.insertedBattery.empty &&
                           Weapons.CanFire(it.Exact.Now(it.insertedBattery.charge), cost))
                    {
                        it.NextUse = 0; // pretend it's ready now
                        try { GearUse.Use(it); }
                        catch (Exception e) { threw = e.GetBaseException().Message; break; }
                        // Use should push NextUse past 0; if it stays at 0 the shot is treated as
                        // not fired.
                        if (it.NextUse <= 0) { threw = "it wasn't used"; break; }
                        if (++shots % 5 == 0) yield return null;
                    }
                    Drop(it);
                    if (threw != null) wrong.Add($"level {level}: {threw}");
                    else if (shots >= limit) wrong.Add($"level {level}: still firing after {shots} (should be {expected})");
                    else if (shots != expected) wrong.Add($"level {level}: {shots} (should be {expected})");
                    yield return null;
                }
                prog.CooldownLevel = was;
                Check($"shots: the {def.Name} gets as many shots from a full charge as its bench says",
                    () => wrong.Count == 0 ? null : string.Join("; ", wrong));
            }
            P.gameplayCamera.transform.localEulerAngles = Vector3.zero;
        }

        private static PlayerControllerB P { get => StartOfRound.Instance.localPlayerController; }

        /// <summary>
        /// Prefers the Experimentation scene; otherwise the first level that isn't the company
        /// building and spawns enemies and scrap. The result is -1 if none matches.
        /// </summary>
        private static int MoonIndex()
        {
            StartOfRound sor = StartOfRound.Instance;
            int exp = Array.FindIndex(sor.levels, l => l.sceneName == "Level1Experimentation");
            return exp >= 0 ? exp : Array.FindIndex(sor.levels, l => l.sceneName != "CompanyBuilding" && l.spawnEnemiesAndScrap);
        }

        /// <summary>
        /// Coroutines can't return values, so the landing result is passed out through ok[0]. The
        /// first wait, up to 60 s, lets extra scenes unload before routing.
        /// </summary>
        private static IEnumerator LandOnMoon(string testName, bool[] ok)
        {
            StartOfRound sor = StartOfRound.Instance;
            float t = 0;
            while (t < 60 && UnityEngine.SceneManagement.SceneManager.sceneCount > 1) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }

            int goTo = MoonIndex();
            if (sor.currentLevelID != goTo)
            {
                Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
                // Routing passes the terminal's credits, or 0 when no terminal is found.
                sor.ChangeLevelServerRpc(goTo, term != null ? term.groupCredits : 0);
                yield return new WaitForSecondsRealtime(2f);
                t = 0;
                while (t < 30 && sor.travellingToNewLevel) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
                yield return new WaitForSecondsRealtime(4f);
            }

            sor.StartGameServerRpc();
            t = 0;
            // Waits up to 120 s for the ship to land and the dungeon to finish generating.
            while (t < 120)
            {
                if (sor.shipHasLanded && RoundManager.Instance.dungeonCompletedGenerating) break;
                yield return new WaitForSecondsRealtime(1f); t++;
            }
            ok[0] = sor.shipHasLanded && RoundManager.Instance.dungeonCompletedGenerating;
            // The static retried flag allows one retry. The hung landing is left and a second
            // landing is tried; the flag is then cleared so later calls may retry again.
            if (!ok[0] && !retried)
            {
                retried = true;
                Note($"{testName}: hung (landed={sor.shipHasLanded} facility={RoundManager.Instance.dungeonCompletedGenerating}); trying once more");
                t = 0;
                while (t < 60 && !sor.shipHasLanded) { yield return new WaitForSecondsRealtime(1f); t++; }
                if (sor.shipHasLanded) yield return LeaveMoon("the hung landing");
                yield return new WaitForSecondsRealtime(10f);
                yield return LandOnMoon(testName + " (second try)", ok);
                retried = false;
                yield break;
            }
            // The pass detail is the planet's name.
            if (ok[0]) Pass(testName, sor.currentLevel.PlanetName);
            else Fail(testName, $"level={sor.currentLevel?.PlanetName} landed={sor.shipHasLanded} facility={RoundManager.Instance.dungeonCompletedGenerating}");
            yield return new WaitForSecondsRealtime(5f);
        }
    }
}
