/*
 * Scripted coroutines drive the game through landings, departures, a reload and a firing, and
 * record each outcome through the class's Check, Fail, Note and Finish helpers. ReloadSetup builds
 * a known save and, only if every check passed, sets keepSave and either kills the process or
 * disconnects to the main menu. ReloadCheckRun then inspects the same save after it is loaded.
 * FiredRun sets due dates on a project, a robot's job and two effects, triggers the firing, and
 * checks how those dates move. The helpers at the end change settings, record how to undo each
 * change, and compare values into problem strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CompanyRnD;

/// <summary>
/// A check that the mod works: items left at the Company are saved in orbit and come back, an item in the ship
/// keeps its uses across a reload and a return to the main menu, and being fired moves the research's due dates
/// once.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Counts spawned grabbables with this item name, split by isInShipRoom, and returns the counts
    /// as text; callers compare that exact text, so two spawned copies with one in the ship give "1
    /// in the ship, 1 outside".
    /// </summary>
    private static string Where(string item)
    {
        // Objects whose NetworkObject is missing or not spawned are left out of both counts.
        var placed = Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.itemProperties != null && g.itemProperties.itemName == item
                && g.NetworkObject != null && g.NetworkObject.IsSpawned).ToList();
        int inShip = placed.Count(g => g.isInShipRoom);
        return inShip + " in the ship, " + (placed.Count - inShip) + " outside";
    }

    private static IEnumerator ReloadSetup()
    {
        StartOfRound sor = StartOfRound.Instance;
        // Precondition: the run needs a fresh save, so anything already stored on disk, or any
        // copy of A or C in the world, fails this check.
        Check("reload: it's a new save", () =>
            StoredOnDisk().Count != 0 || Where(ItemA) != "0 in the ship, 0 outside" || Where(ItemC) != "0 in the ship, 0 outside"
                ? "stored " + StoredNames(StoredOnDisk()) + "; " + ItemA + ": " + Where(ItemA) + "; " + ItemC + ": " + Where(ItemC)
                : null);
        List<NetworkObject> made = DebugCommands.SpawnInShip(ItemC, 1, true);
        yield return new WaitForSecondsRealtime(3f);
        // Null when the spawn returned nothing or the object has no GearItem.
        GearItem gear = made.FirstOrDefault()?.GetComponent<GearItem>();
        if (gear == null)
        {
            Fail("reload: put C in the ship", "couldn't");
            Finish();
            yield break;
        }
        // Two uses is a value that differs from a freshly made item, so ReloadCheckRun can tell
        // the count survived the reload.
        gear.UsesLeft = 2;
        yield return BackToCompany();
        if (!WikiSpot(out Vector3 spot))
        {
            Fail("reload: a clear spot", "none found");
            Finish();
            yield break;
        }
        UsableItems.SpawnByName(ItemA, spot + Vector3.left);
        UsableItems.SpawnByName(ItemB, spot + Vector3.right);
        yield return new WaitForSecondsRealtime(3f);
        // The orbit save should then hold exactly A and B, in that order, since the check compares
        // the whole "[A, B]" text.
        yield return LeaveMoon("the Company (reload, first visit)");
        yield return new WaitForSecondsRealtime(5f);
        string both = "[" + ItemA + ", " + ItemB + "]";
        Check("reload: A and B are saved in orbit", () =>
            StoredNames(StoredOnDisk()) != both ? StoredNames(StoredOnDisk()) : null);
        yield return BackToCompany();
        // On the second visit, A and B should be back outside, one copy each, and C should still
        // be in the ship.
        Check("reload: A and B came back, and C is in the ship", () =>
            Where(ItemA) != "0 in the ship, 1 outside" || Where(ItemB) != "0 in the ship, 1 outside"
                || Where(ItemC) != "1 in the ship, 0 outside"
                ? "A: " + Where(ItemA) + "; B: " + Where(ItemB) + "; C: " + Where(ItemC)
                : null);
        GrabbableObject outsideA = Outside(ItemA);
        gear = Object.FindObjectsOfType<GearItem>()
            .FirstOrDefault(g => g.itemProperties.itemName == ItemC && g.isInShipRoom);
        if (outsideA == null || gear == null)
        {
            Fail("reload: swap A and C", "one is missing");
            Finish();
            yield break;
        }
        // A is moved into the ship and C out onto the ground. Both flags are set by hand so that
        // Where counts each item on its new side.
        outsideA.transform.SetParent(sor.elevatorTransform, true);
        // The offset is rotated by the elevator's rotation, so it stays inside the ship whichever
        // way the ship faces.
        outsideA.transform.position = sor.elevatorTransform.position
            + sor.elevatorTransform.rotation * new Vector3(-1f, 0.5f, -5f);
        outsideA.isInShipRoom = outsideA.isInElevator = true;
        gear.transform.SetParent(RoundManager.Instance.spawnedScrapContainer, true);
        gear.transform.position = spot + Vector3.forward;
        gear.isInShipRoom = gear.isInElevator = false;
        yield return new WaitForSecondsRealtime(1f);
        Store.Save();
        Check("reload: swapped over, with one of each", () =>
            Where(ItemA) != "1 in the ship, 0 outside" || Where(ItemC) != "0 in the ship, 1 outside"
                ? "A: " + Where(ItemA) + "; C: " + Where(ItemC)
                : null);
        Check("no Company R&D errors in the log", () =>
            errors.Count != 0 ? $"{errors.Count} error(s); first: {errors[0]}" : null);
        // keepSave is set only when no check has failed, so a broken run never leaves a save for
        // ReloadCheckRun.
        if (failed > 0)
        {
            Finish();
            yield break;
        }
        keepSave = true;
        // Killing the process ends every coroutine at once, so results are written first and given
        // a second to land.
        if (ReloadCrash)
        {
            WriteResults();
            yield return new WaitForSecondsRealtime(1f);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            yield break;
        }
        Plugin.Log.LogInfo("[SELFTEST] leaving the game, as the menu does");
        GameNetworkManager.Instance.Disconnect();
        // Polls every half second for up to 30 seconds until the main menu's MenuManager exists.
        for (float t = 0f; t < 30f && Object.FindObjectOfType<MenuManager>() == null; t += 0.5f)
            yield return new WaitForSecondsRealtime(0.5f);
        Check("reload: back at the main menu", () =>
            Object.FindObjectOfType<MenuManager>() == null ? "it never came up" : null);
        Finish();
    }

    /// <summary>
    /// Runs on the save kept by ReloadSetup. The checks expect the layout from before the swap,
    /// with C in the ship holding 2 uses and A and B only in the stored list.
    /// </summary>
    private static IEnumerator ReloadCheckRun()
    {
        string both = "[" + ItemA + ", " + ItemB + "]";
        Check("after loading: A and B are still in the saved list", () =>
            StoredNames(StoredOnDisk()) != both ? StoredNames(StoredOnDisk()) : null);
        Check("after loading, in orbit: only C is in the ship", () =>
            Where(ItemC) != "1 in the ship, 0 outside" || Where(ItemA) != "0 in the ship, 0 outside"
                || Where(ItemB) != "0 in the ship, 0 outside"
                ? "A: " + Where(ItemA) + "; B: " + Where(ItemB) + "; C: " + Where(ItemC)
                : null);
        Check("after loading: C still has 2 uses", () =>
        {
            GearItem gear = Object.FindObjectsOfType<GearItem>().FirstOrDefault(g => g.itemProperties.itemName == ItemC);
            if (gear == null) return "it's gone";
            return gear.UsesLeft != 2 ? $"{gear.UsesLeft} uses" : null;
        });
        yield return BackToCompany();
        // Landing again should bring A and B back outside and leave C in the ship, with no
        // duplicates from the reload.
        Check("after loading, at the Company: A and B are outside, C is in the ship, and there's one of each", () =>
            Where(ItemA) != "0 in the ship, 1 outside" || Where(ItemB) != "0 in the ship, 1 outside"
                || Where(ItemC) != "1 in the ship, 0 outside"
                ? "A: " + Where(ItemA) + "; B: " + Where(ItemB) + "; C: " + Where(ItemC)
                : null);
        yield return LeaveMoon("the Company (after loading)");
        yield return new WaitForSecondsRealtime(5f);
        Check("after loading, back in orbit: the list still has A and B", () =>
            StoredNames(StoredOnDisk()) != both ? StoredNames(StoredOnDisk()) : null);
        Check("no Company R&D errors in the log", () =>
            errors.Count != 0 ? $"{errors.Count} error(s); first: {errors[0]}" : null);
        Finish();
    }

    private static IEnumerator FiredRun()
    {
        StartOfRound sor = StartOfRound.Instance;
        string both = "[" + ItemA + ", " + ItemB + "]";
        // Starts from the default settings, because the expected dates below assume them.
        Check("fired: the settings are the defaults", () =>
            !Plugin.Settings.KeepScrap.Value || !Plugin.Settings.KeepGear.Value || !Plugin.Settings.KeepUpgrades.Value
                || Plugin.Settings.FiredResearch.Value != default(ResearchOnFiring)
                ? "they've been changed"
                : null);
        yield return BackToCompany();
        if (!WikiSpot(out Vector3 spot))
        {
            Fail("fired: a clear spot", "none found");
            Finish();
            yield break;
        }
        UsableItems.SpawnByName(ItemA, spot + Vector3.left);
        UsableItems.SpawnByName(ItemB, spot + Vector3.right);
        yield return new WaitForSecondsRealtime(3f);
        yield return LeaveMoon("the Company (fired)");
        yield return new WaitForSecondsRealtime(5f);
        Check("fired: A and B are stored first", () =>
            StoredNames(StoredOnDisk()) != both ? StoredNames(StoredOnDisk()) : null);
        DebugCommands.SpawnInShip(ItemC, 1, true);
        yield return new WaitForSecondsRealtime(3f);
        Check("fired: C is in the ship first", () =>
            Where(ItemC) != "1 in the ship, 0 outside" ? Where(ItemC) : null);
        NeverFired();
        // Five quotas met, so the due dates below can be given as absolute quota numbers.
        TimeOfDay.Instance.timesFulfilledQuota = 5;
        if (FiredOnDeadline)
        {
            // SaveOnConfigSet is turned off so that switching to Restart does not write the config
            // file. Then the deadline is forced to now.
            Plugin.Settings.FiredResearch.ConfigFile.SaveOnConfigSet = false;
            Plugin.Settings.FiredResearch.Value = ResearchOnFiring.Restart;
            TimeOfDay.Instance.timeUntilDeadline = 0f;
            TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
            yield return new WaitForSecondsRealtime(1f);
            Check("fired: it's deadline day", () =>
                !Research.IsDeadlineDay ? $"{TimeOfDay.Instance.daysUntilDeadline} days left" : null);
        }
        // The setup check below expects due to be 5 normally and 6 on deadline day. left is then
        // the quotas still to go after the count resets: 5 - 5 = 0, or 6 - 5 = 1.
        int due = Research.FinishQuotaFor(1);
        int left = due - 5;
        Store.S.Robots[0].Making = null;
        Store.S.Robots[0].Current = new Project
        {
            GearId = "plating", Track = "unlock", InputItem = "Metal sheet", FinishQuota = due
        };
        Robot second = new Robot { Name = "Second", Making = new Production { GearId = "flare", FinishQuota = due } };
        Store.S.Robots.Add(second);
        ActiveEffect effect = new ActiveEffect { GearId = "plating", Level = 1, UntilQuota = due };
        Store.S.EffectsOf(MyKey).Add(effect);
        // This effect ends at quota 7, two quotas after the current 5, so after the count resets
        // it should end at 2.
        Store.S.EffectsOf(MyKey).Add(new ActiveEffect { GearId = "featherfall", Level = 1, UntilQuota = 7 });
        Store.Save();
        yield return new WaitForSecondsRealtime(1f);
        Check("fired: the quotas and end dates are set up", () =>
            Research.QuotaIndex != 5 || due != (FiredOnDeadline ? 6 : 5) || Store.S.Robots[0].Current == null
                || second.Making == null || !Store.S.EffectsOf(MyKey).Contains(effect)
                ? $"quotas {Research.QuotaIndex}, due {due}"
                : null);
        // Starts the firing; the wait gives the cutscene time to begin before it is checked.
        sor.ManuallyEjectPlayersServerRpc();
        yield return new WaitForSecondsRealtime(3f);
        Check("fired: it has started", () => !sor.firingPlayersCutsceneRunning ? "it hasn't" : null);
        bool early = false;
        float resetAt = -1f;
        float began = Time.realtimeSinceStartup;
        // Waits up to 90 seconds for the cutscene to end and the ship phase to return. early
        // records any job, project or effect that finished or vanished while it ran.
        for (float t = 0f; t < 90f && (sor.firingPlayersCutsceneRunning || !sor.inShipPhase); t += 0.5f)
        {
            early |= Store.S.Robots[0].Current == null || second.Making == null || second.Ready.Count > 0
                || !Store.S.EffectsOf(MyKey).Contains(effect);
            // Records when the count first reads 0. The time is measured after the 3-second wait,
            // hence the added 3 in the note. If the count never resets, the note shows 2.
            if (resetAt < 0f && Research.QuotaIndex == 0)
                resetAt = Time.realtimeSinceStartup - began;
            yield return new WaitForSecondsRealtime(0.5f);
        }
        Note($"fired: the count went back to 0 after about {resetAt + 3f:0} s");
        Check("fired: nothing finished while the crew was being fired", () => early ? "something did" : null);
        yield return new WaitForSecondsRealtime(8f);
        Check("fired: it has finished, and the crew is back in orbit", () =>
            sor.firingPlayersCutsceneRunning || !sor.inShipPhase ? "it's still going" : null);
        Check("fired: the game's number of quotas met goes back to 0", () =>
            Research.QuotaIndex != 0 ? $"it's {Research.QuotaIndex}" : null);
        Check("fired: the ship's items are lost", () =>
            Where(ItemC) != "0 in the ship, 0 outside" ? Where(ItemC) : null);
        Check("fired: the saved list still has A and B", () =>
            StoredNames(StoredOnDisk()) != both ? StoredNames(StoredOnDisk()) : null);
        Robot r0 = Store.S.Robots.FirstOrDefault();
        Robot r1 = Store.S.Robots.FirstOrDefault(r => r.Name == "Second");
        ActiveEffect e = Store.S.EffectsOf(MyKey).FirstOrDefault(x => x.GearId == "plating");
        Note(string.Format("fired: quotas met {0}. Due at: project {1}, robot's job {2}, effect {3}",
            Research.QuotaIndex,
            r0?.Current?.FinishQuota.ToString() ?? "gone",
            r1?.Making?.FinishQuota.ToString() ?? "gone",
            e?.UntilQuota.ToString() ?? "gone"));
        ActiveEffect f = Store.S.EffectsOf(MyKey).FirstOrDefault(x => x.GearId == "featherfall");
        // On deadline day with Restart, the project is expected to start over at 0. Otherwise it
        // keeps its remaining distance, left.
        int want = FiredOnDeadline ? 0 : left;
        Check($"fired: the project is now due at {want}", () =>
            r0?.Current == null ? "it's gone"
            : r0.Current.FinishQuota != want ? $"it's {r0.Current.FinishQuota}"
            : null);
        Check($"fired: the robot's job is now due at {left}, and nothing has been made", () =>
            r1?.Making == null ? "it's gone"
            : r1.Ready.Count > 0 ? "it made something"
            : r1.Making.FinishQuota != left ? $"it's {r1.Making.FinishQuota}"
            : null);
        Check($"fired: the effect now lasts until {left}", () =>
            e == null ? "it's gone"
            : e.UntilQuota != left ? $"it's {e.UntilQuota}"
            : null);
        Check("fired: the longer effect still has 2 quotas left", () =>
            f == null ? "it's gone"
            : f.UntilQuota != 2 ? $"it's {f.UntilQuota}"
            : null);
        // A FiredFrom of -1 means no date shift is pending, so the dates have moved and will not
        // move again.
        Check("fired: the dates only move once", () =>
            Store.S.FiredFrom != -1 ? $"it's still waiting ({Store.S.FiredFrom})" : null);
        // Reads the save file straight from disk, so the check covers what was written and not
        // only what is in memory.
        SaveState saved = JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(
            Path.Combine(Application.persistentDataPath, "CompanyRnD", "RnDSelfTest.json")));
        Check("fired: the new dates are saved", () =>
            saved.Robots[0].Current?.FinishQuota != want || saved.FiredFrom != -1
                ? $"{saved.Robots[0].Current?.FinishQuota}, {saved.FiredFrom}"
                : null);
        // effect and e may be the same object; both are set to 9 so the two crash cases below
        // start from a known date.
        effect.UntilQuota = 9;
        if (e != null) e.UntilQuota = 9;
        // Simulates a crash in which the shift was recorded but the game's count is still 4. Tick
        // should then leave the date at 9 and clear FiredFrom.
        Store.S.FiredFrom = Research.QuotaIndex + 4;
        TimeOfDay.Instance.timesFulfilledQuota = 4;
        Research.Tick();
        Check("fired: after a crash before the count reset, the dates stay the same", () =>
            e.UntilQuota != 9 || Store.S.FiredFrom != -1 ? $"{e.UntilQuota}, {Store.S.FiredFrom}" : null);
        // Now the count has reset to 0 with FiredFrom 4, so Tick should move the date back by 4,
        // from 9 to 5, and clear FiredFrom.
        TimeOfDay.Instance.timesFulfilledQuota = 0;
        Store.S.FiredFrom = 4;
        Research.Tick();
        Check("fired: after a crash once it had reset, the dates move", () =>
            e.UntilQuota != 5 || Store.S.FiredFrom != -1 ? $"{e.UntilQuota}, {Store.S.FiredFrom}" : null);
        yield return BackToCompany();
        // Being fired should not touch items stored at the Company: one copy each of A and B
        // should come back outside.
        Check("fired: A and B are still at the Company, with one of each", () =>
            Where(ItemA) != "0 in the ship, 1 outside" || Where(ItemB) != "0 in the ship, 1 outside"
                ? "A: " + Where(ItemA) + "; B: " + Where(ItemB)
                : null);
        yield return LeaveMoon("the Company (after being fired)");
        yield return new WaitForSecondsRealtime(5f);
        Check("fired: the next save still has A and B", () =>
            StoredNames(StoredOnDisk()) != both ? StoredNames(StoredOnDisk()) : null);
        Check("no Company R&D errors in the log", () =>
            errors.Count != 0 ? $"{errors.Count} error(s); first: {errors[0]}" : null);
        Finish();
    }

    /// <summary>Changes a setting until the next UndoSettings.</summary>
    private static void Set<T>(string section, string key, T value)
    {
        // Throws when no entry with this section, key and type exists. The old value is captured
        // before the change so the undo can restore it.
        if (!Rules.File.TryGetEntry<T>(section, key, out var entry))
            throw new Exception("no setting [" + section + "] " + key);
        T was = entry.Value;
        undo.Add(() => entry.Value = was);
        entry.Value = value;
    }

    /// <summary>
    /// Finds the settings section from the catalog entry for id, then sets the key as Set does.
    /// </summary>
    private static void SetFor<T>(string id, string key, T value)
        => Set(Rules.SectionFor(Catalog.Get(id)), key, value);

    /// <summary>Puts the changed settings back, most recent first.</summary>
    private static void UndoSettings()
    {
        // Runs undos newest first, so a setting changed twice ends on its first value: 1 set to 2
        // and then to 3 is undone to 2, then to 1.
        for (int i = undo.Count - 1; i >= 0; i--)
            undo[i]();
        undo.Clear();
    }

    /// <summary>
    /// The finally block restores the settings even when the test throws, so one failing test
    /// cannot leave changed settings for the next.
    /// </summary>
    private static void CheckWith(string name, Func<string> test)
    {
        Check(name, () =>
        {
            try { return test(); }
            finally { UndoSettings(); }
        });
    }

    /// <summary>
    /// Returns null when the two values are within 0.001 of each other, which absorbs float
    /// rounding. Otherwise it returns a message naming both values.
    /// </summary>
    private static string Want(string what, float got, float want)
        => Mathf.Abs(got - want) < 0.001f ? null : $"{what} is {got}, expected {want}";

    private static string Same(string what, string got, string want)
        => got == want ? null : what + " says \"" + got + "\", expected \"" + want + "\"";

    /// <summary>
    /// Returns the first non-null problem, or null when every comparison passed.
    /// </summary>
    private static string First(params string[] problems)
        => problems.FirstOrDefault(p => p != null);
}
