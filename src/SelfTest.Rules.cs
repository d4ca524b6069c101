/*
 * Runs a self-test of the configurable rules as a coroutine, plus a separate coroutine that
 * gathers game numbers and pictures for the wiki. RulesFlow snapshots the save store and the rule
 * JSON first. It then runs named checks, each returning null on success or a message on failure,
 * which change settings and compare results with expected numbers. At the end it undoes the
 * settings, restores the store and confirms the rules match the starting JSON. WikiRun rebuilds
 * its output folder, writes game.json with the research put back, waits for a landing at the
 * Company, then runs the turret, picture and storage coroutines in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD;

internal static partial class SelfTest
{
    /// <summary>
    /// Yields only in the flashlight step, where real-time waits give the battery usage time to
    /// change. The snapshots taken at the start and the restore at the end must bracket every
    /// check.
    /// </summary>
    private static IEnumerator RulesFlow()
    {
        // Taken before any check touches progress, so the restore at the end can put unlocks,
        // levels and robots back.
        var snapshot = Store.ToJson();
        // The live store state, which the checks change directly; nothing here works on a copy.
        var S = Store.S;
        // The rule JSON before any setting changes; the final check compares against it.
        var basis = Rules.ToJson();

        // The config file has to cover every knob.
        Check("config: every item and upgrade path has its settings", () =>
        {
            // Each item needs an Enabled entry and a Scope entry only if it is passive. Every
            // config track also needs a Gain entry and a CostCurve entry.
            foreach (var g in Catalog.Gear)
            {
                var s = Rules.SectionFor(g);
                if (!Rules.File.TryGetEntry<bool>(s, "Enabled", out _)) return "[" + s + "] has no Enabled";
                // Comparing with != fails in both directions: a passive item without Scope, or a
                // non-passive item with one.
                if (Rules.File.TryGetEntry<GearScope>(s, "Scope", out _) != Kits.Passive.Contains(g)) return "[" + s + "] " + (Kits.Passive.Contains(g) ? "has no Scope" : "shouldn't have a Scope");
                foreach (var track in Rules.ConfigTracks(g))
                {
                    // Capitalises the track name, so "effect" becomes "Effect" and the entries
                    // looked up are "EffectGain" and "EffectCostCurve".
                    var key = char.ToUpperInvariant(track[0]) + track.Substring(1);
                    if (!Rules.File.TryGetEntry<float>(s, key + "Gain", out _) || !Rules.File.TryGetEntry<float>(s, key + "CostCurve", out _))
                        return "[" + s + "] is missing " + key + " settings";
                }
            }
            // Counts the section names held by more than one item; any such item would read and
            // write another item's entries.
            var twins = Catalog.Gear.GroupBy(Rules.SectionFor).Count(g => g.Count() > 1);
            return twins == 0 ? null : twins + " items share a section";
        });

        // The untouched config must give base behaviour. For example, recall is capped at 2 even
        // at level 5, and effect step 4 of plating needs 8 copies.
        Check("config: the defaults change nothing", () => First(
            Want("items off", Rules.Current.OffGear.Count + Rules.Current.OffItems.Count, 0),
            Want("changed gains and costs", Rules.Current.Gain.Count + Rules.Current.Cost.Count, 0),
            Want("plating level 3", Rules.Effect("plating", 3), 3),
            Want("recall level 5 (caps at 2)", Rules.Effect("recall", 5), 2),
            Want("copies for step 4", Research.CopiesNeeded("plating", "effect", 4), 8),
            Want("lidar uses at duration 2", GearUse.UsesFor("lidar", 2), 5),
            Want("lidar uses at duration 11", GearUse.UsesFor("lidar", 11), int.MaxValue),
            Want("lidar wait at cooldown 1", Research.CooldownFor(Catalog.Get("lidar"), 1), 10.5f),
            Want("shotgun shells at duration 2", VanillaUpgrades.Shells(2), 4),
            Want("flashlight lasts at duration 2", VanillaUpgrades.Lasts(Catalog.Get("v_flashlight"), 2), 2)));

        // A switched-off item can't be researched, bought, made, and has no effects.
        CheckWith("config: gear that's off can't be researched, bought, made or felt", () =>
        {
            var plating = Catalog.Get("plating");
            var p = S.Progress("plating"); p.Unlocked = true;
            // A permanent level 2 effect is added for this player, so switching off must hide an
            // effect already held, not just block new ones.
            S.EffectsOf(MyKey).Add(new ActiveEffect { GearId = "plating", Level = 2, Permanent = true });
            if (Effects.LevelOf(P, "plating") != 2) return "the effect wasn't there to begin with";
            if (!Catalog.GearFedBy("Metal sheet").Contains(plating)) return "metal sheets didn't feed it to begin with";
            // From here on, every request below must be refused by the host, because plating is
            // off.
            SetFor<bool>("plating", "Enabled", false);
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The chained assignment sets credits to 5000 and keeps that 5000 in was. This leaves
            // enough money for a buy to go through if it were allowed.
            var was = terminal.groupCredits = 5000; var orders = Delivery.Orders.Count;
            // The host double-checks before it spends a thing.
            Research.Handle(new Request { Type = "buy", GearId = "plating", Value = 1, Slot = Research.Price(plating, p) }, Me);
            Research.Handle(new Request { Type = "make", Robot = 0, GearId = "plating" }, Me);
            var started = S.Robots[0].Making != null;
            Research.Handle(new Request { Type = "start", Robot = 0, GearId = "plating", Track = "effect", Item = "Metal sheet", Value = 1 }, Me);
            var researching = S.Robots[0].Current != null;
            S.Robots[0].Making = null; S.Robots[0].Current = null;
            // First returns the first non-null message, so the earliest failing expectation is the
            // one reported.
            var bad = First(Want("credits after trying to buy", terminal.groupCredits, was), Want("orders after trying to buy", Delivery.Orders.Count, orders),
                started ? "a robot started making it" : null, researching ? "a robot started researching it" : null,
                Want("its effect", Effects.LevelOf(P, "plating"), 0), Catalog.GearFedBy("Metal sheet").Contains(plating) ? "metal sheets still feed it" : null);
            if (bad != null) return bad;
            // Switched back on: its own settings aren't lost, so it all works again.
            SetFor<bool>("plating", "Enabled", true);
            // After switching back on, the level 2 effect and the unlock must be intact, showing
            // that disabling changed nothing stored.
            return First(Want("its effect once it's back on", Effects.LevelOf(P, "plating"), 2f),
                p.Unlocked ? null : "the research was lost");
        });

        // An item that's off can't be used by the player.
        CheckWith("config: gear that's off can't be used", () =>
        {
            // The finally block drops the spawned LIDAR on every return path, including early
            // failures.
            var lidar = SpawnGear("lidar");
            if (lidar == null) return "the LIDAR didn't spawn";
            try
            {
                SetFor<bool>("lidar", "Enabled", false);
                // NextUse is zeroed so any successful use shows as NextUse above 0; that is the
                // only sign of use this check reads.
                lidar.NextUse = 0; GearUse.Use(lidar);
                if (lidar.NextUse > 0) return "it still worked";
                SetFor<bool>("lidar", "Enabled", true);
                GearUse.Use(lidar);
                return lidar.NextUse > 0 ? null : "it didn't work once it was back on";
            }
            finally { Drop(lidar); }
        });

        // Gear that's off no longer stands in the way of what needs it.
        CheckWith("config: needing gear that's off doesn't block what comes after it", () =>
        {
            // Both are locked first, so the Arc Rifle is the only thing that can block the Shrink
            // Ray.
            S.Progress("arc").Unlocked = false; S.Progress("shrink").Unlocked = false;
            // A precondition: if the Shrink Ray were already researchable with the Arc Rifle
            // locked, the check would prove nothing.
            if (Research.CanResearch(Catalog.Get("shrink"), "unlock")) return "the Shrink Ray didn't need the Arc Rifle to begin with";
            SetFor<bool>("arc", "Enabled", false);
            return Research.CanResearch(Catalog.Get("shrink"), "unlock") ? null : "the Shrink Ray can't be unlocked";
        });

        // A gain changes how much each level gives.
        CheckWith("config: gains change what each level gives", () =>
        {
            // The expected effects fit 1 + (level − 1) × gain. At gain 2, level 1 gives 1 and
            // level 3 gives 1 + 2 × 2 = 5. Hushed keeps gain 1, so its level 3 stays 3.
            SetFor<float>("plating", "EffectGain", 2);
            SetFor<float>("lidar", "DurationGain", 0.5f); SetFor<float>("lidar", "CooldownGain", 2);
            SetFor<float>("lidar", "YieldGain", 3);
            SetFor<float>("v_shotgun", "DurationGain", 2);
            return First(
                Want("plating level 1 at gain 2", Rules.Effect("plating", 1), 1),
                Want("plating level 3 at gain 2", Rules.Effect("plating", 3), 5),
                Want("hushed level 3 (untouched)", Rules.Effect("hushed", 3), 3),
                Want("lidar uses at duration 1, gain 0.5", GearUse.UsesFor("lidar", 1), 2),
                Want("lidar wait at cooldown 1, gain 2", Research.CooldownFor(Catalog.Get("lidar"), 1), 7.35f),
                Want("lidars at a time at yield 1, gain 3", Research.AtATime(Catalog.Get("lidar"), new GearProgress { YieldLevel = 1 }), 4),
                Want("shotgun shells at duration 2, gain 2", VanillaUpgrades.Shells(2), 6));
        });

        // Gains change what each level gives, but not where the caps are: you can always reach them.
        CheckWith("config: caps can be reached at any gain", () =>
        {
            // At gain 0.5, level 2 gives 1 + 0.5 = 1.5, below recall's cap of 2, so it must stay
            // researchable. Level 3 reaches 2 and must stop.
            var recall = Catalog.Get("recall");
            var r = S.Progress("recall"); r.Unlocked = true;
            SetFor<float>("recall", "EffectGain", 0.5f);
            r.EffectLevel = 2;
            if (!Research.CanResearch(recall, "effect")) return "recall stopped at 1.5 of 2";
            r.EffectLevel = 3;
            if (Research.CanResearch(recall, "effect") || Rules.Effect("recall", 3) != 2)
                return "recall level 3 gives " + Rules.Effect("recall", 3) + ", still improvable=" + Research.CanResearch(recall, "effect");
            var feather = Catalog.Get("featherfall");
            var f = S.Progress("featherfall"); f.Unlocked = true;
            SetFor<float>("featherfall", "EffectGain", 0.1f);
            // At gain 0.1, level 41 gives 1 + 40 × 0.1 = 5, the featherfall cap. Fall damage there
            // must be 0, and no further research may be allowed.
            f.EffectLevel = 41;
            return First(Want("featherfall level 41 at gain 0.1", Rules.Effect("featherfall", 41), 5),
                Want("fall damage there", Effects.FeatherfallMult(Rules.Effect("featherfall", 41)), 0),
                Research.CanResearch(feather, "effect") ? "featherfall can still be improved" : null);
        });

        // A gain of zero switches that track off, but keeps the other paths in place.
        CheckWith("config: a gain of 0 turns one upgrade path off", () =>
        {
            var plating = Catalog.Get("plating");
            S.Progress("plating").Unlocked = true;
            // Gain 0 keeps the effect at 1 at any level and closes only the effect track; duration
            // must still be researchable.
            SetFor<float>("plating", "EffectGain", 0);
            return First(
                Research.CanResearch(plating, "effect") ? "the effect path is still there" : null,
                Research.CanResearch(plating, "duration") ? null : "the duration path went too",
                Want("plating level 4 at gain 0", Rules.Effect("plating", 4), 1));
        });

        // Each track costs what its own cost curve says; the base sits in Balance, the exponent per path.
        CheckWith("config: each upgrade path can have its own cost", () =>
        {
            // The expected copies fit curve^(step − 1), using the track's own curve or else the
            // shared Balance curve. Plating effect at curve 3 gives 3² = 9, and the shared default
            // gives 4 at step 3 and 8 at step 4. Hushed at curve 100, step 30, must be held at 1e6
            // rather than wrap round.
            SetFor<float>("plating", "EffectCostCurve", 3); SetFor<float>("hushed", "EffectCostCurve", 100);
            var bad = First(
                Want("plating effect step 3 at curve 3", Research.CopiesNeeded("plating", "effect", 3), 9),
                Want("plating duration step 3 (shared curve)", Research.CopiesNeeded("plating", "duration", 3), 4),
                Want("a huge step (capped, not wrapped round)", Research.CopiesNeeded("hushed", "effect", 30), 1e6f));
            if (bad != null) return bad;
            // With the shared base at 1, every step on a shared-curve track costs 1 copy, whatever
            // the step.
            Set<float>("Balance", "CostCurveBase", 1);
            if (Research.CopiesNeeded("plating", "duration", 5) != 1) return "the shared curve isn't used";
            // Starts from effect level 2 with no copies fed, with the plating effect curve still
            // at 3.
            var p = S.Progress("plating"); p.Unlocked = true; p.EffectLevel = 2; p.EffectCopies = 0;
            // One metal sheet is fed per round and the research finished. The level must stay 2
            // after one and two pieces and reach 3 only on the third.
            for (var step = 1; step <= 3; step++)
            {
                Research.Handle(new Request { Type = "start", Robot = 0, GearId = "plating", Track = "effect", Item = "Metal sheet", Value = 1 }, Me);
                if (S.Robots[0].Current == null) return "piece " + step + " wasn't accepted";
                FinishResearch(0);
                if (p.EffectLevel != (step < 3 ? 2 : 3)) return "level " + p.EffectLevel + " after " + step + " piece(s)";
            }
            return null;
        });

        // A vanilla upgrade that's turned off gives nothing and can't be researched.
        CheckWith("config: vanilla upgrades can be turned off", () =>
        {
            // The shovel is given levels first, so switching it off has something to take away.
            // Strength and swing time must fall back to 1.
            var shovel = S.Progress("v_shovel"); shovel.EffectLevel = 4; shovel.CooldownLevel = 2;
            if (VanillaUpgrades.EffectLevel("v_shovel") != 4) return "the shovel wasn't upgraded to begin with";
            SetFor<bool>("v_shovel", "Enabled", false);
            return First(Want("shovel strength", VanillaUpgrades.EffectLevel("v_shovel"), 1),
                Want("shovel swing time", VanillaUpgrades.TimeShare("v_shovel"), 1),
                Catalog.GearFedBy("Shovel").Any(g => g.Id == "v_shovel") ? "a shovel can still be researched" : null);
        });
        // Flipping a vanilla upgrade off withdraws it, just like any other piece of gear.
        var torch = StartOfRound.Instance.allItemsList.itemsList.First(i => i != null && i.itemName == "Flashlight");
        // Divides the current usage by the current Lasts factor to get the unupgraded usage, which
        // is the base for both comparisons.
        var normal = torch.batteryUsage / VanillaUpgrades.Lasts("v_flashlight");
        S.Progress("v_flashlight").DurationLevel = 2;
        // Real-time waits let the duration upgrade, and later the switch-off, reach the flashlight
        // item before its usage is read.
        yield return new WaitForSecondsRealtime(3);
        var upgraded = torch.batteryUsage;
        string threw = null;
        // An exception is caught and becomes the check's message through threw ??. This keeps the
        // coroutine running to UndoSettings.
        try { SetFor<bool>("v_flashlight", "Enabled", false); } catch (Exception e) { threw = e.Message; }
        yield return new WaitForSecondsRealtime(3);
        var off = torch.batteryUsage;
        // Settings are undone only after both readings have been taken.
        UndoSettings();
        Check("config: a battery upgrade that's turned off wears off", () => threw ??
            First(Want("upgraded battery", upgraded, normal * 2), Want("battery once off", off, normal)));

        // Any scrap or specimen can be cut from a moon's spawn list, and put back when it's allowed again.
        CheckWith("config: scrap that's off doesn't spawn, and comes back", () =>
        {
            // All three must have positive spawn rarity before the test, be exactly 0 when
            // switched off, and return to exactly the earlier totals after UndoSettings.
            var items = new[] { "Broken robot", "Broken teleporter core", "Cracked jetpack thruster" };
            var before = items.Select(n => TotalRarity(n)).ToArray();
            if (before.Any(x => x <= 0)) return "they didn't spawn to begin with: " + string.Join(", ", before);
            foreach (var name in items) Set("Scrap and specimens", name, false);
            if (items.Any(n => TotalRarity(n) != 0)) return "still on a moon's list: " + string.Join(", ", items.Where(n => TotalRarity(n) != 0));
            UndoSettings();
            var after = items.Select(n => TotalRarity(n)).ToArray();
            return before.SequenceEqual(after) ? null : "before " + string.Join(", ", before) + ", after " + string.Join(", ", after);
        });

        // You pick, for each passive path, whether it's one crewmate's or everyone's.
        CheckWith("config: each passive upgrade can be individual or global", () =>
        {
            var passive = Kits.Passive.ToList();
            foreach (var g in passive)
            {
                // Everyone starts out not owning anything, whatever a battery test or an earlier run left behind.
                foreach (var e in S.Players.Values) e.RemoveAll(a => a.GearId == g.Id);
                var progress = S.Progress(g.Id); progress.Unlocked = true; progress.EffectLevel = 1; progress.DurationLevel = 0;
                S.EffectsOf("self-test crewmate").Add(new ActiveEffect { GearId = g.Id, Level = 2, Permanent = true });
                var individual = CheckScope("individual");            // Individual: the default, and what's here to start with.
                if (individual != null) return individual;
                SetFor<GearScope>(g.Id, "Scope", GearScope.Global);
                if (Effects.LevelOf(P, g.Id) != Rules.Effect(g.Id, 2)) return g.Id + ": global, a crewmate's doesn't work for you";
                if (!ShowsCrewGear()) return g.Id + ": global, it's not on your effects list";
                // Once the crewmate's better effect reaches you, researching your own must not
                // count as an improvement.
                if (Research.WouldImprove(MyKey, g)) return g.Id + ": global, you could waste a kit";
                // Switching one item to global must leave every other passive item individual.
                if (passive.Any(o => o != g && Rules.IsGlobal(o.Id))) return g.Id + ": it made other gear global too";
                // The robot can do the research once, not once for you and once for them.
                S.Robots[0].Ready[g.Id] = 1;
                Research.Handle(new Request { Type = "take", Robot = 0, GearId = g.Id, Player = MyKey }, Me);
                if (!(S.Robots[0].Ready.TryGetValue(g.Id, out var left) && left == 1)) return g.Id + ": global, a robot's spare was wasted";
                S.Robots[0].Ready.Remove(g.Id);
                // Back to one crewmate's, and what they already had comes back.
                SetFor<GearScope>(g.Id, "Scope", GearScope.Individual);
                // The pattern binds bad only when CheckScope returns a non-null message.
                if (CheckScope("individual again") is { } bad) return bad;
                // Returning to individual must keep the crewmate's own effect rather than discard
                // it.
                if (!S.EffectsOf("self-test crewmate").Any(a => a.GearId == g.Id)) return g.Id + ": switching lost the crewmate's effect";
            }
            return null;
        });
        // Each case gives the text, whether it parses, the factor and whether it is per player.
        // Invalid text, including "1,5" with a comma, "-2" and "NaN", falls back to factor 1 per
        // player, the same as "n".
        Check("config: reads every kind of GlobalPriceMultiplier", () =>
        {
            return First(
                Parses("n", true, 1, true), Parses(" N ", true, 1, true), Parses("2", true, 2, false), Parses("1.5", true, 1.5f, false),
                Parses("0", true, 0, false), Parses("0.5n", true, 0.5f, true), Parses("0.5 * n", true, 0.5f, true), Parses("n*2", true, 2, true),
                Parses("", false, 1, true), Parses("lots", false, 1, true), Parses("-2", false, 1, true), Parses("NaN", false, 1, true),
                Parses("nn", false, 1, true), Parses("1,5", false, 1, true));
        });
        // PriceMultiplier and a global upgrade's own price, multiplied together. A per-player base means
        // the price grows with how many of you there are.
        CheckWith("config: global upgrades cost more, and only them", () =>
        {
            // The real player count is kept and put back in finally, whatever the outcome.
            var now = S.PricePlayers;
            try
            {
            var p = S.Progress("hushed"); p.Unlocked = true; p.DurationLevel = 0;
            var q = S.Progress("plating"); q.Unlocked = true; q.DurationLevel = 0;
            S.PricePlayers = 4; Set<string>("Balance", "GlobalPriceMultiplier", "n");
            // The expected pairs fit hushed first and plating second. Hushed goes 50 → 4 × 50 =
            // 200 under "n" with 4 players, 0.5 × 4 × 50 = 100 under "0.5n", and 3 × 50 = 150
            // under the fixed "3". Plating, still individual, stays at 60.
            string bad = Price("individual", 50, 60);
            SetFor<GearScope>("hushed", "Scope", GearScope.Global);
            if (bad == null) bad = Price("n, 4 players", 200, 60);
            Set<string>("Balance", "GlobalPriceMultiplier", "0.5n");
            if (bad == null) bad = Price("0.5n", 100, 60);
            Set<string>("Balance", "GlobalPriceMultiplier", "3");
            if (bad == null) bad = Price("3", 150, 60);
            Set<string>("Balance", "GlobalPriceMultiplier", "n");
            // And on top of that, the multiplier everything gets priced with.
            Set<float>("Balance", "PriceMultiplier", 2);
            // PriceMultiplier 2 doubles both: 2 × 4 × 50 = 400 for hushed and 2 × 60 = 120 for
            // plating.
            if (bad == null) bad = Price("with PriceMultiplier 2", 400, 120);
            Research.CountPlayers();
            // Want returns null on a match, so ?? moves on to the price check. With the count back
            // to one player, hushed costs 2 × 1 × 50 = 100.
            if (bad == null) bad = Want("players counted", S.PricePlayers, StartOfRound.Instance.connectedPlayersAmount + 1)
                ?? Price("counted again, 1 player", 100, 120);
            return bad;
            }
            finally { S.PricePlayers = now; }
        });
        // The host's rules have to travel with the network: a client plays with whatever it's sent.
        CheckWith("config: what a client receives matches the host", () =>
        {
            // Sets a non-default value of each kind (multiplier, scope, switch, gain, curve,
            // scrap, shared base) so the round trip covers all of them.
            Set<float>("Balance", "PriceMultiplier", 3); Set<string>("Balance", "GlobalPriceMultiplier", "0.5n");
            SetFor<GearScope>("hushed", "Scope", GearScope.Global);
            SetFor<bool>("plating", "Enabled", false); SetFor<float>("lidar", "YieldGain", 2.5f);
            SetFor<float>("hushed", "EffectCostCurve", 4); Set<bool>("Scrap and specimens", Specimens.ItemOf("jester"), false);
            Set<float>("Balance", "CostCurveBase", 1.5f);
            var sent = Rules.ToJson();
            // Resetting to a new RuleSet mimics a fresh client. The check that plating is on
            // proves the reset happened before FromJson.
            Rules.Use(new RuleSet());                   // a client starts from the defaults...
            if (!Rules.On("plating")) return "a client doesn't start from the defaults";
            Rules.FromJson(sent);                       // ...and takes the host's.
            // The JSON must come back byte for byte, and each value sent must be read back on the
            // client side.
            return First(Rules.ToJson() == sent ? null : "it changed on the way", Rules.On("plating") ? "plating is on" : null,
                Rules.IsGlobal("hushed") ? null : "hushed isn't global", Want("price multiplier", Rules.Current.Price, 3), Want("global price", Rules.Current.GlobalPrice, 0.5f),
                Rules.Current.GlobalPerPlayer ? null : "the global price isn't per player",
                Want("lidar yield gain", Rules.Gain("lidar", "yield"), 2.5f), Want("hushed cost", Rules.Curve("hushed", "effect"), 4), Want("shared curve", Rules.Curve("plating", "duration"), 1.5f),
                Rules.ItemOn(Specimens.ItemOf("jester")) ? "jester specimens are on" : null);
        });
        // Gain 0.37 is set on every track of every item. The pattern rejects three or more
        // decimals, NaN, Infinity and exponent notation in any description or summary.
        CheckWith("config: every description reads properly at odd gains", () =>
        {
            // At an odd gain, every track's description and the summary still read cleanly:
            // no long decimals, NaN, infinities or exponents, at every level.
            foreach (var g in Catalog.Gear)
                foreach (var t in Rules.ConfigTracks(g)) SetFor<float>(g.Id, char.ToUpperInvariant(t[0]) + t.Substring(1) + "Gain", 0.37f);
            // The robot item is left out of the level loop.
            foreach (var g in Catalog.Gear.Where(x => x.Id != "robot"))
                for (var level = 1; level <= 6; level++)
                {
                    var p = S.Progress(g.Id); p.Unlocked = true; p.EffectLevel = level;
                    // The other tracks sit one level below the effect, so level 1 also covers
                    // level 0 on those tracks.
                    p.DurationLevel = p.YieldLevel = p.CooldownLevel = level - 1;
                    var bad = Rules.ConfigTracks(g).Select(t => Research.Explain(g, t)).Append(Catalog.Summary(g, p)).FirstOrDefault(
                        x => string.IsNullOrEmpty(x) || System.Text.RegularExpressions.Regex.IsMatch(x, @"\d\.\d{3,}|NaN|Infinity|E[+-]\d"));
                    if (bad != null) return g.Id + " level " + level + ": \"" + bad + "\"";
                }
            Note("example: " + Research.Explain(Catalog.Get("lidar"), "yield"));
            return null;
        });
        // Settings, then the store, are put back and saved. The last check confirms the rule JSON
        // matches what was read at the start.
        UndoSettings();
        Store.FromJson(snapshot); Store.Save();
        Check("config: all settings were put back", () => Rules.ToJson() == basis ? null : "left over: " + Rules.ToJson());
    }

    // Pictures for the wiki, taken at the Company.

    internal static bool WikiOnly => Environment.GetCommandLineArgs().Any(a => a.Equals("--rnd-wiki", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The output folder sits under the BepInEx root, so it moves with the install.
    /// </summary>
    private static string WikiFolder => Path.Combine(Paths.BepInExRootPath, "CompanyRnD-wiki");

    // The numbers the wiki prints are read from the game itself, so they match the version you're playing.
    private static IEnumerator WikiRun()
    {
        // The folder is wiped and recreated so it holds only this run's files. If that fails, the
        // run stops.
        try { if (Directory.Exists(WikiFolder)) Directory.Delete(WikiFolder, true); Directory.CreateDirectory(WikiFolder); }
        catch (Exception e) { Fail("wiki: folder", e.GetBaseException().Message); yield break; }
        // Reading the numbers changes the research, so it's put back afterwards.
        Check("wiki: the game's numbers are saved", () =>
        {
            // WikiNumbers changes research, so the snapshot is restored in finally even if it
            // throws. The check fails if the store JSON differs afterwards.
            var snapshot = Store.ToJson(); object numbers;
            try { numbers = WikiNumbers(); } finally { Store.FromJson(snapshot); }
            File.WriteAllText(Path.Combine(WikiFolder, "game.json"), Newtonsoft.Json.JsonConvert.SerializeObject(numbers, Newtonsoft.Json.Formatting.Indented));
            return Store.ToJson() == snapshot ? null : "the research changed";
        });
        DebugCommands.GoToCompany();
        // Waits in one-second steps, up to 120, until the ship has landed and the moon is the
        // Company.
        for (var t = 0f; t < 120 && !(StartOfRound.Instance.shipHasLanded && Research.AtCompany); t++) yield return new WaitForSecondsRealtime(1);
        if (!Research.AtCompany || !StartOfRound.Instance.shipHasLanded) { Fail("wiki: land at the Company", "didn't land"); yield break; }
        // Give the landing time to settle before setting up.
        yield return new WaitForSecondsRealtime(12);
        // The chosen spot is kept in the wikiSpot field; without one, the run stops before any
        // pictures are taken.
        if (!WikiSpot(out wikiSpot)) { Fail("wiki: a clear spot for pictures", "none found"); yield break; }
        Note($"wiki: pictures taken at {wikiSpot:F1}");
        // Each nested coroutine finishes before the next starts, so the turret, pictures and
        // storage trip run strictly in order.
        yield return WikiTurret();
        yield return WikiPictures();
        yield return StorageTrip();
    }
}
