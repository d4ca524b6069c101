using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CompanyRnD
{
    // Plays a host once through the mod without anyone touching anything. Started with `--rnd-selftest`, off otherwise.
    // Starts a LAN host on a save of its own so a real one isn't in the way, walks the ship and into a day, checks what's
    // there, flies to the Company and checks research, building, looks, repairs, storage and the rules there.
    // Writes a verdict to BepInEx/CompanyRnD-selftest.txt, which a script can watch.
    internal static partial class SelfTest
    {
        public const string Flag = "--rnd-selftest";
        const string SaveName = "RnDSelfTest";          // fixed, so a left-over one is found and cleared
        const float Deadline = 15f * 60f;

        static int passed, failed;
        static bool finished;
        static MonoBehaviour host;
        static bool retried;
        static bool keepSave;
        static Vector3 wikiSpot;

        /// <summary>
        /// The switch is matched ignoring case.
        /// </summary>
        public static bool Requested => Environment.GetCommandLineArgs().Any(a => a.Equals(Flag, StringComparison.OrdinalIgnoreCase));

        static string ResultsPath => Path.Combine(Paths.BepInExRootPath, "CompanyRnD-selftest.txt");

        public static void Start(MonoBehaviour runner)
        {
            if (!Requested) return;
            host = runner;
            Application.logMessageReceived += OnLog;
            // Overwrites any earlier verdict, so a watching script never reads a stale result; a
            // failed write doesn't stop the run.
            try { File.WriteAllText(ResultsPath, $"RUNNING {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n"); } catch { }
            runner.StartCoroutine(Run());
            runner.StartCoroutine(Watchdog());
            Plugin.Log.LogInfo("[SELFTEST] started");
        }

        static void OnLog(string msg, string stack, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception) return;
            // The test's own failure lines carry this tag and are logged as errors; counting them
            // would make every failure look like a mod error too.
            if (msg.Contains("[SELFTEST]")) return;
            // At most 50 are kept, each reduced to the first message line and the first stack
            // frame in the mod's namespace.
            if ((msg.Contains("Company R&D") || msg.Contains("CompanyRnD") || (stack?.Contains("CompanyRnD.") ?? false)) && errors.Count < 50)
                errors.Add($"{type}: {msg.Split('\n')[0]} | {(stack ?? "").Split('\n').FirstOrDefault(l => l.Contains("CompanyRnD."))?.Trim()}");
        }

        static IEnumerator Run()
        {
            // launch mode screen: wait for it and pick LAN
            PreInitSceneScript pre = null;
            for (float t = 0; t < 60f; t += 0.5f) { pre = Object.FindObjectOfType<PreInitSceneScript>(); if (pre != null) break; yield return new WaitForSecondsRealtime(0.5f); }
            if (pre == null) { Fail("launch", "no launch-mode screen"); Finish(); yield break; }
            yield return new WaitForSecondsRealtime(2f);
            pre.ChooseLaunchOption(false);

            // wait for the main menu
            MenuManager menu = null;
            for (float t = 0; t < 60f; t += 0.5f)
            {
                menu = Object.FindObjectOfType<MenuManager>();
                // Only a menu outside the init scene with the network manager up counts, and menu
                // is cleared otherwise, so a timeout leaves it null and fails below.
                if (menu != null && !menu.isInitScene && GameNetworkManager.Instance != null) break;
                menu = null;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            if (menu == null) { Fail("menu", "main menu never loaded"); Finish(); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            // The reload check leg needs the save a previous run left, so only it keeps the file.
            if (!ReloadCheck) DeleteTestSave();                 // clean start unless a reload is coming
            var gnm = GameNetworkManager.Instance;
            gnm.currentSaveFileName = SaveName;
            gnm.lobbyHostSettings = new HostSettings("RnD self-test", false, "");
            Plugin.Log.LogInfo($"[SELFTEST] hosting LAN on save {SaveName}");
            gnm.StartHost();

            // wait until the ship is loaded and a player is in it
            for (float t = 0; t < 90f; t += 0.5f)
            {
                var sor = StartOfRound.Instance;
                if (sor != null && sor.localPlayerController != null && sor.inShipPhase && TimeOfDay.Instance != null) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            if (StartOfRound.Instance?.localPlayerController == null) { Fail("host", "never got into the ship"); Finish(); yield break; }
            yield return new WaitForSecondsRealtime(5f);
            Pass("host", $"in the ship, save {gnm.currentSaveFileName}, host={Net.IsHost}");

            if (Arrivals)                                       // before the reload legs, which never return
            {
                yield return new WaitForSecondsRealtime(5f);
                yield return ArrivalsRun();
                yield break;
            }

            if (Reload)                                         // before anything that spawns or researches, so what's checked is what a reload finds
            {
                yield return new WaitForSecondsRealtime(5f);
                yield return ReloadFired ? FiredRun() : (ReloadCheck ? ReloadCheckRun() : ReloadSetup());
                yield break;
            }

            if (WikiOnly || WikiPlay)                           // before the flow that spawns everything
            {
                yield return new WaitForSecondsRealtime(5f);
                yield return WikiPlay ? WikiPlayRun() : WikiRun();
                Check("no Company R&D errors in the log", () => errors.Count == 0 ? null : $"{errors.Count} error(s); first: {errors[0]}");
                Finish();
                yield break;
            }

            // give the ship a moment to settle
            yield return new WaitForSecondsRealtime(10f);
            yield return MoonLeg();

            // Waits for the moon scene to unload, at most 60 s, then goes on regardless.
            for (float t = 0; t < 60f; t += 0.5f) { if (SceneManager.sceneCount <= 1) break; yield return new WaitForSecondsRealtime(0.5f); }

            Check("catalog", CatalogOk);
            Check("every scrap can be researched", ScrapOk);
            Check("names", NamesOk);
            Check("save round trip", SaveRoundTrip);
            yield return ShipSaveFlow();                    // spawns our own items, so has to run before anything below spawns more
            yield return SpawnEveryGear();

            // to the Company
            DebugCommands.GoToCompany();
            // One-second steps, so up to 120 s for the flight and landing.
            for (float t = 0; t < 120f; t++) { if (StartOfRound.Instance.shipHasLanded && Research.AtCompany) break; yield return new WaitForSecondsRealtime(1f); }
            if (!Research.AtCompany || !StartOfRound.Instance.shipHasLanded)
            { Fail("land at Company", $"level={StartOfRound.Instance.currentLevel?.sceneName} landed={StartOfRound.Instance.shipHasLanded}"); Finish(); yield break; }
            // Passing before this wait would let the station check run before stations exist.
            yield return new WaitForSecondsRealtime(8f);        // stations spawn a few frames after the level loads
            Pass("land at Company", "landed");
            // Fewer stations than robots fails; more is allowed.
            Check("stations", () => Stations.All.Count < Store.S.Robots.Count ? $"{Stations.All.Count} stations for {Store.S.Robots.Count} robots" : null);

            yield return ResearchFlow();
            yield return BuyAndMake();
            yield return LooksFlow();
            yield return RepairFlow();
            yield return StorageFlow();
            yield return RulesFlow();
            Check("save round trip at the Company", SaveRoundTrip);
            yield return AfterCompany();

            yield return new WaitForSecondsRealtime(3f);
            Check("no Company R&D errors in the log", () => errors.Count == 0 ? null : $"{errors.Count} error(s); first: {errors[0]}");
            Finish();
        }

        static IEnumerator Watchdog()
        {
            // Wiki play and arrivals get 30 min, the wiki alone 20 min, the full run 15 min.
            float wait = WikiPlay || Arrivals ? 1800f : (WikiOnly ? 1200f : Deadline);
            yield return new WaitForSecondsRealtime(wait);
            // A run that already finished is left alone, so the verdict is written once.
            if (!finished) { Fail("deadline", $"still running after {wait:0} s"); Finish(); }
        }

        static string CatalogOk()
        {
            var items = StartOfRound.Instance.allItemsList.itemsList.Where(i => i != null).Select(i => i.itemName).ToHashSet();
            var bad = new List<string>();
            foreach (var g in Catalog.Gear)
            {
                if (string.IsNullOrEmpty(g.Id) || string.IsNullOrEmpty(g.Name)) bad.Add("gear without id/name");
                // Gear needs at least one feeding item or one tag, or nothing can ever go towards
                // it.
                if (g.Items.Length == 0 && (g.Tags == null || g.Tags.Length == 0)) bad.Add($"{g.Id}: nothing feeds it");
            }
            // Counts ids that repeat, not extra copies: three gear with one id add 1.
            int dup = Catalog.Gear.GroupBy(g => g.Id).Count(x => x.Count() > 1);
            if (dup > 0) bad.Add($"{dup} duplicate ids");
            // items the catalog names that don't exist in this game are a warning, not a failure (mods can supply them)
            var missing = Catalog.Gear.SelectMany(g => g.Items).Distinct().Where(i => !items.Contains(i)).ToList();
            // Missing feeding items are only noted, never failed.
            Note($"catalog: {Catalog.Gear.Count} gear; feeding items not in this game: {(missing.Count == 0 ? "none" : string.Join(", ", missing))}");
            return bad.Count == 0 ? null : string.Join("; ", bad);
        }

        static string ScrapOk()
        {
            var bad = new List<string>();
            var names = ScrapMatch.All();
            var known = new HashSet<string>(ScrapMatch.VanillaNames.Select(Catalog.Norm));
            foreach (var name in names)
            {
                var fed = Catalog.GearFedBy(name).ToList();
                // Each scrap needs some open-ended gear, at least one track it can research now,
                // and agreement with Catalog.Feeds without repeats.
                if (!fed.Any(ScrapMatch.OpenEnded)) bad.Add(name + ": nothing it can always go towards");
                if (!fed.Any(g => Catalog.AllTracks(g).Append("unlock").Any(t => Research.CanResearch(g, t)))) bad.Add(name + ": nothing to research right now");
                if (fed.Any(g => !Catalog.Feeds(g, name)) || fed.Distinct().Count() != fed.Count) bad.Add(name + ": the bench and the host disagree, or it's listed twice");
                if (known.Contains(Catalog.Norm(name)))
                { if (ScrapMatch.Extra(name).Count > 0) bad.Add(name + ": vanilla scrap shouldn't need a closest match"); }
                else
                {
                    var extra = ScrapMatch.Extra(name);
                    Note("scrap \"" + name + "\": " + string.Join(", ", fed.Select(g => g.Name)) + (extra.Count > 0 ? " (closest match)" : ""));
                }
            }

            // a vanilla item we don't catch is silently excluded; a catalog item with no scrap of its own is silently unbuildable
            var here = new HashSet<string>(names.Select(Catalog.Norm));
            var missing = ScrapMatch.VanillaNames.Where(v => !here.Contains(Catalog.Norm(v))).ToList();
            if (missing.Count > 0) bad.Add("vanilla scrap not in the game: " + string.Join(", ", missing));

            // each vanilla gear has scrap of its own besides its base name
            foreach (var g in Catalog.Gear.Where(x => x.Vanilla != null))
                if (!g.Items.Any(i => Catalog.Norm(i) != Catalog.Norm(g.Vanilla) && here.Contains(Catalog.Norm(i)))) bad.Add($"{g.Vanilla}: no scrap of its own");

            // and a made-up item gets a sensible closest match
            foreach (var (modded, tool, key, expect) in new[] { ("Cracked Magic Orb", false, false, "Magic 7 ball"), ("Rusty Register", true, true, "Cash register"), ("Zzyx", true, true, "") })
            {
                var m = ScrapMatch.Closest(modded, tool, key);
                if (m is null || (expect != "" && m != expect) || m is "Apparatus" or "Shotgun" or "Kitchen knife") bad.Add($"closest match for {modded}: {m ?? "none"}");
                else Note($"closest match for a made-up \"{modded}\": {m}");
            }

            // patches reference no tag that doesn't exist, and every patch has something it can always go towards
            var used = new HashSet<string>(Catalog.Gear.SelectMany(g => g.Tags));
            // Fewer than 400 loaded patches fails.
            if (Catalog.Patches.Count < 400) bad.Add($"only {Catalog.Patches.Count} scrap mod patches loaded");
            // A patch fails if none of its tags reach open-ended gear, or if any tag is carried by
            // no gear at all.
            foreach (var p in Catalog.Patches.Where(p => !p.Value.Any(t => Catalog.Gear.Any(g => g.Tags.Contains(t) && ScrapMatch.OpenEnded(g)))
                                                      || p.Value.Any(t => !used.Contains(t))))
                bad.Add($"patch {p.Key} has an unknown tag, or nothing it can always go towards");
            Note($"scrap mod patches: {Catalog.Patches.Count}");

            // body is excluded (it's a body), and anything not vanilla is reported, not failed
            if (ScrapMatch.IsScrap("Body")) bad.Add("players' bodies count as scrap");

            Note($"scrap: {names.Count} kinds, {names.Count(a => !known.Contains(Catalog.Norm(a)))} not vanilla");
            // Only the first 8 problems are reported, to keep the verdict line short.
            return bad.Count == 0 ? null : string.Join("; ", bad.Take(8));
        }

        static string NamesOk()
        {
            for (int i = 0; i < 50; i++)
            {
                var n = Names.Random();
                // Random names must be 7 characters with a dash in the middle, three each side.
                if (n.Length != 7 || n[3] != '-') return "bad random name " + n;
            }
            // 50 characters must be cut to 36.
            if (Names.Clean(new string('x', 50)).Length != 36) return "Clean doesn't cut to 36";
            // The expected value runs the same filter over "hllo<>"; '<' and '>' are math symbols,
            // not punctuation, so it comes to "hllo".
            if (Names.Clean("héllo<>") != new string("hllo<>".Where(c => c < 128 && (char.IsLetterOrDigit(c) || char.IsPunctuation(c) || c == ' ')).ToArray())) return "Clean kept non-ASCII";
            return null;
        }

        static string SaveRoundTrip()
        {
            Store.Save();
            string a = Store.ToJson();
            string file = Path.Combine(Application.persistentDataPath, "CompanyRnD", GameNetworkManager.Instance.currentSaveFileName + ".json");
            // The file goes through SaveState and back so layout differences drop out, but the
            // comparison is by string, so it holds only while Store.ToJson writes exactly what a
            // default JsonConvert serialization of SaveState writes.
            string b = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(file)));
            return a == b ? null : "the saved file doesn't match the state";
        }

        // Save the ship the way pressing the ship button does, bring it all back, and check the things the player actually
        // notices: the game's own search finds what we put in the ship, and what comes back after the load is ours, with
        // its uses intact. The load has to throw nothing. Spawns its own scrap and a knock-off of a kit, and deletes them again.
        static IEnumerator ShipSaveFlow()
        {
            var sor = StartOfRound.Instance;
            string gearName = Catalog.Get("recall").Name;
            string[] names = { "Broken robot", "Broken teleporter core", "Disarmed turret", "Disarmed landmine",
                               Specimens.Kinds[0].Item, gearName, "Breaching Hammer", Kits.NameFor(Catalog.Get("plating")) };
            var made = new List<NetworkObject>();
            foreach (var n in names) made.AddRange(DebugCommands.SpawnInShip(n, 1, quiet: true));
            yield return new WaitForSecondsRealtime(2f);

            // Searched once, after the 2 s settle, the way the game's own search would see them.
            var found = Object.FindObjectsOfType<GrabbableObject>();
            Check("ship save: the game's searches find our items", () =>
            {
                var missing = made.Where(no => no == null || !found.Contains(no.GetComponent<GrabbableObject>()))
                    .Select(no => no == null ? "(gone)" : no.GetComponent<GrabbableObject>().itemProperties.itemName).ToList();
                // Checked first, since a short spawn would otherwise show as nothing missing.
                if (made.Count != names.Length) return $"only {made.Count} of {names.Length} spawned";
                return missing.Count > 0 ? "not found: " + string.Join(", ", missing) : null;
            });

            var gear = made.Select(no => no == null ? null : no.GetComponent<GearItem>()).FirstOrDefault(g => g != null);
            // 2 is the marker the uses check looks for after the load.
            if (gear != null) gear.UsesLeft = 2;

            string err = null;
            // Caught rather than thrown: an exception would end this coroutine and leave the run
            // to the watchdog's deadline.
            try { GameNetworkManager.Instance.SaveItemsInShip(); } catch (Exception e) { err = e.GetBaseException().Message; }
            // The originals go before the load, so anything matching their names afterwards has
            // been rebuilt from the save.
            foreach (var no in made) if (no != null && no.IsSpawned) no.Despawn();
            yield return new WaitForSecondsRealtime(1f);
            // Taken after the despawn and before the load, so `back` holds only what the load
            // spawns.
            var before = new HashSet<NetworkObject>(NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values);

            // If saving threw, loading is skipped and the save error is what the next check
            // reports.
            if (err == null) try { sor.LoadShipGrabbableItems(); } catch (Exception e) { err = e.GetBaseException().Message; }
            yield return new WaitForSecondsRealtime(2f);

            var back = NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
                .Where(no => no != null && !before.Contains(no) && no.GetComponent<GrabbableObject>() != null).ToList();

            Check("ship save: our items come back after saving and loading", () =>
            {
                if (err != null) return err;
                var missing = names.Where(n => !back.Any(no => no.GetComponent<GrabbableObject>().itemProperties.itemName == n)).ToList();
                return missing.Count == 0 ? null : "missing: " + string.Join(", ", missing);
            });
            Check("ship save: gear keeps its uses", () =>
            {
                var g = back.Select(no => no.GetComponent<GearItem>()).FirstOrDefault(x => x != null && x.itemProperties.itemName == gearName);
                return g == null ? "no gear came back" : g.UsesLeft != 2 ? $"{g.UsesLeft} uses, expected 2" : null;
            });

            // Whatever the load brought back is removed, so later legs don't meet these items.
            foreach (var no in back) if (no != null && no.IsSpawned) no.Despawn();
            yield return new WaitForSecondsRealtime(1f);
        }

        // Takes a gear item and some scrap off the ship and checks what the Company storage keeps of them,
        // the gear's uses included.
        static IEnumerator StorageFlow()
        {
            string gearName = Catalog.Get("recall").Name;
            var made = DebugCommands.SpawnInShip(gearName, 1, quiet: true);
            made.AddRange(DebugCommands.SpawnInShip("Broken teleporter core", 1, quiet: true));
            yield return new WaitForSecondsRealtime(2f);
            foreach (var no in made)
            { var g = no.GetComponent<GrabbableObject>(); g.isInShipRoom = g.isInElevator = false; if (g is GearItem gg) gg.UsesLeft = 2; }

            // Taken while the items still exist, before they are despawned below.
            var kept = CompanyStorage.Snapshot();
            Check("Company storage: keeps our items, and gear's uses", () =>
            {
                var gear = kept.FirstOrDefault(s => s.Name == gearName);
                return !kept.Any(s => s.Name == "Broken teleporter core") ? "the scrap isn't kept"
                    : gear == null ? "the gear isn't kept"
                    : gear.Data != 2 ? $"kept with {gear.Data?.ToString() ?? "no"} uses" : null;
            });
            foreach (var no in made) if (no != null && no.IsSpawned) no.Despawn();
        }
    }
}
