using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CompanyRnD {
    /// <summary>
    /// What the host dialed in: turn anything off, set how fast a track ramps, how pricey the company is, what
    /// live research is worth. Bound when the mod loads so it's there for the menu; every client adopts the
    /// host's set at hello.
    /// </summary>
    internal class RuleSet {
        public float Price = 1f;        // PriceMultiplier
        public float GlobalPrice = 1f;  // GlobalPriceMultiplier: Global gear costs this much more (or less)
        // Whether GlobalPriceMultiplier counts the crew you start with: "n" (the number of players at start)
        // or a fixed number, 0.5 for half, 0 for free (host's menu, like the others).
        public bool GlobalPerPlayer = true;
        public float Curve = 2f;        // CostCurveBase
        public HashSet<string> OffGear = new HashSet<string>();        // gear off for this host; the research is kept
        public HashSet<string> GlobalGear = new HashSet<string>();     // gear that turns on for the whole crew
        public HashSet<string> OffItems = new HashSet<string>();       // our own scrap that won't spawn
        // Per gear and track ("effect", "duration", "yield", "cooldown"), a multiplier; a missing one is 1
        // ("off" is OffGear). Host's menu, only that.
        public Dictionary<string, Dictionary<string, float>> Gain = new Dictionary<string, Dictionary<string, float>>();
        public Dictionary<string, Dictionary<string, float>> Cost = new Dictionary<string, Dictionary<string, float>>();
    }

    /// <summary>
    /// Reads and binds the host's rules. Every change, whether local, from JSON or at session
    /// start, goes through Use.
    /// </summary>
    internal static class Rules {
        public static RuleSet Current { get; private set; } = new RuleSet();
        private const string ItemSection = "Scrap and specimens";

        /// <summary>
        /// A null id is never on; any id not in OffGear, known or not, is on.
        /// </summary>
        public static bool On(string gearId) => gearId != null && !Current.OffGear.Contains(gearId);
        public static bool IsGlobal(string gearId) => gearId != null && Current.GlobalGear.Contains(gearId);
        public static bool ItemOn(string itemName) => !Current.OffItems.Contains(itemName);
        /// <summary>
        /// A gear or track with no entry counts as 1.
        /// </summary>
        public static float Gain(string id, string track)
            => id != null && Current.Gain.TryGetValue(id, out var m) && m.TryGetValue(track, out var v) ? v : 1f;
        /// <summary>
        /// Falls back to CostCurveBase. FromConfig only stores curves above 0, so a 0 in the file
        /// means the base.
        /// </summary>
        public static float Curve(string id, string track)
            => id != null && Current.Cost.TryGetValue(id, out var m) && m.TryGetValue(track, out var v) ? v : Current.Curve;

        /// <summary>
        /// Off gear gives 1, not 0. Level 3 with an effect gain of 0.5 gives 1 + 2 * 0.5 = 2.
        /// Levels under 1 count as 1. A MaxEffect of 0 means no cap.
        /// </summary>
        public static float Effect(string id, int level) {
            if (!On(id)) return 1f;
            // Snapped as well as steps(): 1+4*0.1 is 1.4000000000000001 and that number reaches the save.
            float e = Snap(1f + (Mathf.Max(1, level) - 1) * Gain(id, "effect"));
            int cap = Catalog.Get(id)?.MaxEffect ?? 0;    // boolean uses stay boolean
            return cap > 0 ? Mathf.Min(cap, e) : e;
        }
        /// <summary>
        /// Off gear gives no steps. Level 4 with a gain of 0.5 gives 2.
        /// </summary>
        public static float Steps(string id, string track, int level)
            => On(id) ? Snap(level * Gain(id, track)) : 0f;
        // Large caps can come from a typo; a float cast would wrap int min.
        public static int Whole(float v) => Mathf.FloorToInt(Mathf.Min(v, 1e6f) + 0.001f);

        /// Rounds to three decimals.
        private static float Snap(float v) => Mathf.Round(v * 1000f) / 1000f;

        // -- the menu-facing reads --
        public static string SectionFor(GearDef g) => g.Vanilla == null ? "Gear - " + g.Name : "Vanilla - " + g.Vanilla;

        /// <summary>
        /// Repair takes no config. On/off gear (MaxEffect 1) has no effect level to scale.
        /// </summary>
        public static IEnumerable<string> ConfigTracks(GearDef g)
            => Catalog.AllTracks(g).Where(t => t != "repair" && !(t == "effect" && g.MaxEffect == 1));

        // Our own scrap and specimens, each an entry in the item section.
        private static IEnumerable<string> OwnItems => new[] { BrokenRobotItem.ItemName, UsableItems.CoreName, UsableItems.ThrusterName }
            .Concat(Specimens.Kinds.Select(k => k.Item)).Concat(TrapItems.Names);

        public static ConfigFile File { get; private set; }
        private static readonly Dictionary<string, ConfigEntry<bool>> gearOn = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, ConfigEntry<GearScope>> scope = new Dictionary<string, ConfigEntry<GearScope>>();
        private static readonly Dictionary<string, ConfigEntry<bool>> itemOn = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, Dictionary<string, TrackCfg>> tracks = new Dictionary<string, Dictionary<string, TrackCfg>>();
        private class TrackCfg { public ConfigEntry<float> Gain, Cost; }

        public static void Bind(ConfigFile c) {
            File = c;
            // Restored after the single Save below.
            bool was = c.SaveOnConfigSet;
            c.SaveOnConfigSet = false;        // one write at startup, not one per entry
            // Shared by every gain and cost curve.
            var range = new AcceptableValueRange<float>(0f, 100f);
            // Individual or Global, for passives only.
            var passives = Kits.Passive.ToList();
            foreach (var g in Catalog.Gear) {
                string sec = SectionFor(g);
                gearOn[g.Id] = c.Bind(sec, "Enabled", true,
                    g.Id == "robot" ? "Broken robots can be repaired into new research robots. The host's setting applies to everyone."
                    : g.Vanilla != null ? "The " + g.Vanilla + " can be upgraded. If off, it works exactly like vanilla, even if it was upgraded before (the research is kept). The host's setting applies to everyone."
                    : "If off, it can't be researched, bought, made or used (research is kept in case you turn it back on). Breaching Hammers, grenades, mines and shotguns you already have keep working. The host's setting applies to everyone.");
                // Only passives get a Scope entry, so GlobalGear can only hold passives.
                if (passives.Contains(g))
                    scope[g.Id] = c.Bind(sec, "Scope", GearScope.Individual,
                        "Individual: it only works for the player who turned it on (more like vanilla). "
                        + "Global: when one player turns it on, everyone in the crew gets it for as long as it lasts (more like Lategame Upgrades). "
                        + "Global costs more (see GlobalPriceMultiplier in [Balance]). You can change this at any time without losing effects. "
                        + "The host's setting applies to everyone.");
                // Made for every gear, even one with no configurable tracks.
                var per = tracks[g.Id] = new Dictionary<string, TrackCfg>();
                foreach (string t in ConfigTracks(g)) {
                    // "effect" becomes "EffectGain" and "EffectCostCurve".
                    string name = char.ToUpperInvariant(t[0]) + t.Substring(1);
                    // The cost defaults to 0, which means CostCurveBase.
                    per[t] = new TrackCfg {
                        Gain = c.Bind(sec, name + "Gain", 1f,
                            new ConfigDescription(GainText(g, t), range)),
                        Cost = c.Bind(sec, name + "CostCurve", 0f,
                            new ConfigDescription("How fast the " + t + " path gets more expensive: step n costs this^(n-1) pieces of scrap "
                                + "(1 = always 1; 2 = 1, 2, 4, 8...; 3 = 1, 3, 9, 27...). 0 = use CostCurveBase from [Balance].", range)),
                    };
                }
            }
            foreach (string name in OwnItems)
                itemOn[name] = c.Bind(ItemSection, name, true,
                    Specimens.Kinds.Any(k => k.Item == name) ? "If off, the Specimen Jar can't collect this. The host's setting applies to everyone."
                    : TrapItems.Names.Contains(name) ? "If off, these can't be packed up. Any you already have can still be researched. The host's setting applies to everyone."
                    : name == BrokenRobotItem.ItemName ? "If off, broken robots don't spawn on moons. If on (and robot repair is on too), every moon has "
                        + "at least one. Any you already have can still be researched. The host's setting applies to everyone."
                    : "If off, this scrap doesn't spawn on moons. Any you already have can still be researched. The host's setting applies to everyone.");
            c.Save();
            c.SaveOnConfigSet = was;
            // Each later edit goes through LocalChanged, which a client in a session ignores.
            c.SettingChanged += (_, __) => LocalChanged();
            // Current is built only once every entry is bound.
            Use(FromConfig());
            WarnAboutDeadEnds();
            Plugin.Log.LogInfo($"Item settings: {gearOn.Count + itemOn.Count} on/off, {tracks.Values.Sum(t => t.Count)} upgrade paths; "
                + $"off here: {(Current.OffGear.Count + Current.OffItems.Count == 0 ? "nothing" : string.Join(", ", Current.OffGear.Concat(Current.OffItems)))}");
        }

        /// What to write in the config files to say how much each level of a track is worth, per gear.
        private static string GainText(GearDef g, string track) {
            string what;
            switch (track) {
                case "effect":
                    string one = g.DescribeLevel?.Invoke(1), two = g.DescribeLevel?.Invoke(2);
                    // The example is shown only when both levels describe themselves and differ.
                    what = "how much stronger each effect level makes it" + (one != null && one != two ? " (normally level 1: " + one + "; level 2: " + two + ")" : "");
                    if (g.MaxEffect > 1) what += $". It still tops out at what level {g.MaxEffect} normally gives";
                    break;
                case "duration":
                    what = g.Id == "v_shotgun" ? "how many more shells each level adds (normally +1)"
                        : g.Vanilla != null ? "how much longer each level makes it last (normally +50%)"
                        : g.Look != null ? "how many more uses each level adds (normally +2; unlimited after 11 normal levels' worth)"
                        : "how much longer each level makes it last once you turn it on (normally +1 quota; permanent after 11 normal levels' worth)";
                    break;
                case "yield":
                    what = "how many more you get at a time per level (normally +1)";
                    break;
                // Covers "cooldown" and any other track name.
                default:
                    what = g.Battery > 0f ? "how much less battery a shot uses per level (normally 25% less)"
                        : g.Vanilla != null ? "how much faster each level makes it (normally 20% less time)"
                        : "how much shorter each level makes the wait between uses (normally 30% shorter, never under 1 s)";
                    break;
            }
            return "Multiplies " + what + ". 1 = normal, 2 = each level counts as two, 0.5 = each counts as half, 0 = turns this upgrade path off. "
                + "Things that only come whole (damage, shells, quotas, uses, items) round down.";
        }

        /// The form an "n" price takes in a config file: "n", a number or a number times "n" (0.5n),
        /// optionally with "*". False: an unreadable value (n).
        internal static bool ReadMultiplier(string text, out float number, out bool perPlayer) {
            // Lowercased, with spaces and "*" removed: "0.5 * N" becomes "0.5n".
            string t = (text ?? "").ToLowerInvariant().Replace(" ", "").Replace("*", "");
            // Takes "n" on either side: "0.5n" and "n0.5" both give 0.5 per player.
            perPlayer = t.EndsWith("n") || t.StartsWith("n");
            if (perPlayer) t = t.EndsWith("n") ? t.Substring(0, t.Length - 1) : t.Substring(1);
            number = 1f;
            if (t == "" && perPlayer) return true;                // plain "n"
            // Signs aren't allowed, so a negative value fails. Only 0 to 1000 is accepted.
            if (float.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number)
                && number >= 0f && number <= 1000f) return true;
            // An unreadable value falls back to plain "n": 1 per player. This also undoes the 0
            // that a failed TryParse leaves in number.
            number = 1f; perPlayer = true; return false;
        }

        /// The GlobalPriceMultiplier in effect; with n it scales with the crew.
        public static float GlobalPriceNow =>
            Current.GlobalPrice * (Current.GlobalPerPlayer ? Mathf.Max(1, Store.S.PricePlayers) : 1f);

        private static RuleSet FromConfig() {
            var r = new RuleSet { Curve = Plugin.Settings.CostCurveBase.Value, Price = Plugin.Settings.PriceMultiplier.Value };
            // On failure ReadMultiplier has already set 1 per player, which matches the "Using n"
            // in the warning.
            if (!ReadMultiplier(Plugin.Settings.GlobalPriceMultiplier.Value, out r.GlobalPrice, out r.GlobalPerPlayer))
                Plugin.Log.LogWarning("GlobalPriceMultiplier \"" + Plugin.Settings.GlobalPriceMultiplier.Value
                    + "\" can't be read (use n, a number, or a number times n, like 0.5n). Using n.");
            foreach (var c in gearOn) if (!c.Value.Value) r.OffGear.Add(c.Key);
            foreach (var c in scope) if (c.Value.Value == GearScope.Global) r.GlobalGear.Add(c.Key);
            foreach (var c in itemOn) if (!c.Value.Value) r.OffItems.Add(c.Key);
            foreach (var g in tracks)
                foreach (var t in g.Value) {
                    // Only values that differ from the default are stored; the readers give the
                    // default for anything missing.
                    if (t.Value.Gain.Value != 1f) Put(r.Gain, g.Key, t.Key, t.Value.Gain.Value);
                    if (t.Value.Cost.Value > 0f) Put(r.Cost, g.Key, t.Key, t.Value.Cost.Value);
                }
            return r;
        }

        private static void Put(Dictionary<string, Dictionary<string, float>> into, string id, string track, float v) {
            if (!into.TryGetValue(id, out var m)) into[id] = m = new Dictionary<string, float>();
            m[track] = v;
        }

        /// <summary>
        /// Checks only gear with no tags that is made from at least one item. Specimens count as
        /// off while the jar is off.
        /// </summary>
        private static void WarnAboutDeadEnds() {
            var specimens = new HashSet<string>(Specimens.Kinds.Select(k => k.Item));
            foreach (var g in Catalog.Active)
                if (g.Tags.Length == 0 && g.Items.Length > 0
                    && !g.Items.Any(item => ItemOn(item) && (!specimens.Contains(item) || On("jar"))))
                    Plugin.Log.LogWarning(g.Name + " is on, but everything it's researched from is turned off (" + string.Join(", ", g.Items) + ").");
        }

        /// Called when a game starts: whoever hosts it (or plays solo) dials the rules in; everyone else
        /// waits for the host's at hello.
        public static void StartSession() => Use(Net.IsHost ? FromConfig() : new RuleSet());

        private static void LocalChanged() {
            if (!Net.IsHost && Net.InSession) return;       // the host's rules are the crew's; not theirs
            Use(FromConfig());
            // Solo or outside a session this also runs, and sends the new set out after applying
            // it.
            Net.BroadcastRules();
        }

        public static void Use(RuleSet r) {
            // A null set, such as from JSON "null", becomes the defaults.
            Current = r ?? new RuleSet();
            ScrapMatch.Reset();
            Codex.Reset();
            ApplyScrap();
        }

        /// <summary>
        /// Serializes the whole set, dictionaries included, for clients to read back with FromJson.
        /// </summary>
        public static string ToJson() { return JsonConvert.SerializeObject(Current); }
        public static void FromJson(string json) { Use(JsonConvert.DeserializeObject<RuleSet>(json)); }

        // -- Which of our own scrap moons spawn (rarity 0 when off) -------
        private static readonly Dictionary<SpawnableItemWithRarity, int> normalRarity = new Dictionary<SpawnableItemWithRarity, int>();

        /// <summary>
        /// Runs right before every scrap spawn, so a level loaded after a rule change still gets
        /// the current rarities.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        internal static class ScrapPatch { private static void Prefix() => ApplyScrap(); }

        /// <summary>
        /// Each entry's rarity is saved when it is zeroed and put back when the item turns on
        /// again.
        /// </summary>
        public static void ApplyScrap() {
            // currentLevel may be null or also in levels. Nulls are filtered below, and a repeat
            // finds the rarity already at 0.
            var levels = (StartOfRound.Instance?.levels ?? new SelectableLevel[0])
                .Append(RoundManager.Instance?.currentLevel);
            var ours = new HashSet<string>(OwnItems);
            foreach (var e in levels.Where(l => l?.spawnableScrap != null).SelectMany(l => l.spawnableScrap)) {
                string name = e?.spawnableItem?.itemName;
                // Vanilla and other mods' scrap are left alone.
                if (name == null || !ours.Contains(name)) continue;
                if (!ItemOn(name)) {
                    // An entry already at 0 isn't recorded, so repeat runs never overwrite the
                    // saved rarity with 0.
                    if (e.rarity != 0) { normalRarity[e] = e.rarity; e.rarity = 0; }
                } else if (normalRarity.TryGetValue(e, out int r)) {
                    e.rarity = r; normalRarity.Remove(e);
                }
            }
        }
    }

    // Who gets a passive gear's effect: the player who turned it on, or the whole crew.
    internal enum GearScope { Individual, Global }
}
