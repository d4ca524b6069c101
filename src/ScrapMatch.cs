/*
 * Builds a cache of scrap items from the current round's item list, keyed by normalized name. It
 * uses that cache to say whether a name is scrap, to list scrap names, to tag names by theme
 * words, and to pick extra gear a scrap item can feed. Every public query except OpenEnded,
 * Closest and VanillaNames first calls Refresh. Refresh rebuilds the cache only when the round
 * object or its item count changes, and clears the memoized Extra results with it. Extra falls
 * back on Closest, which scores a fixed list of known scrap names by word overlap, trigram overlap
 * and matching metal and two-handed flags, then breaks ties with a name hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanyRnD
{
    // Ties scrap item names to the gear they can feed, including names the game's own lists
    // don't know, by matching them to the closest known scrap.
    internal static class ScrapMatch
    {
        /// <summary>
        /// Maps each normalized scrap name to the first item seen with that name; later duplicates
        /// are ignored.
        /// </summary>
        private static readonly Dictionary<string, Item> scrap = new Dictionary<string, Item>();
        /// <summary>
        /// Memoized Extra results per normalized name, empty lists included; they are cleared with
        /// every rebuild, since matches depend on the scrap set.
        /// </summary>
        private static readonly Dictionary<string, List<GearDef>> extra = new Dictionary<string, List<GearDef>>();
        private static StartOfRound builtFor;
        /// <summary>
        /// Starting at -1 forces the first Refresh to rebuild even when there is no round and the
        /// count is 0.
        /// </summary>
        private static int builtCount = -1;

        /// <summary>
        /// Drops only the memoized Extra results; the scrap cache stays until Refresh sees a new
        /// round or count.
        /// </summary>
        public static void Reset()
        {
            extra.Clear();
        }

        private static void Refresh()
        {
            StartOfRound round = StartOfRound.Instance;
            List<Item> items = round?.allItemsList?.itemsList;
            int total = items?.Count ?? 0;
            // Only a different round object or a different item count triggers a rebuild.
            if (round == builtFor && total == builtCount) return;
            builtFor = round;
            builtCount = total;

            scrap.Clear();
            extra.Clear();
            // With no item list both caches stay empty, so IsScrap returns false and All returns
            // an empty list.
            if (items == null) return;
            foreach (Item item in items)
            {
                if (item == null || !item.isScrap
                    || string.IsNullOrEmpty(item.itemName) || IsBody(item)) continue;
                string key = Catalog.Norm(item.itemName);
                if (!scrap.ContainsKey(key)) scrap[key] = item;
            }
        }

        // Dead bodies count as scrap but are left out.
        private static bool IsBody(Item i) =>
            i.itemName == "Body" || (i.spawnPrefab != null && i.spawnPrefab.GetComponent<RagdollGrabbableObject>() != null);

        public static bool IsScrap(string itemName)
        {
            Refresh();
            return scrap.ContainsKey(Catalog.Norm(itemName));
        }

        public static List<string> All()
        {
            Refresh();
            // Returns names as the items spell them, one per normalized key.
            return scrap.Values.Select(i => i.itemName).ToList();
        }

        // Gear with no final end of its own: whatever is fed in still has somewhere to go.
        public static bool OpenEnded(GearDef g)
        {
            // Checks run in order: disabled gear never qualifies, robot always does, and gear with
            // Requires never does. Vanilla gear qualifies if any of its tracks exists. Other gear
            // qualifies through an uncapped effect, a yield, or a battery with a cooldown.
            if (!Rules.On(g.Id)) return false;
            if (g.Id == "robot") return true;
            if (g.Requires != null) return false;
            if (g.Vanilla != null) return g.VTracks.Any(t => Catalog.Has(g, t));
            return (g.MaxEffect == 0 && Catalog.Has(g, "effect")) || Catalog.Has(g, "yield") ||
                (g.Battery > 0f && Catalog.Has(g, "cooldown"));
        }

        // item name -> gear it feeds by resemblance, if no gear it feeds directly is open-ended.
        public static List<GearDef> Extra(string itemName)
        {
            Refresh();
            string name = Catalog.Norm(itemName);
            // Cached answers are returned as the same list instance each time until the cache is
            // cleared.
            if (extra.TryGetValue(name, out List<GearDef> made)) return made;

            made = new List<GearDef>();
            if (scrap.TryGetValue(name, out Item item))
            {
                List<GearDef> direct = Catalog.DirectlyFedBy(itemName).ToList();
                // Resemblance is only used when none of the gear the item feeds directly is
                // open-ended; names not in the scrap cache get an empty list.
                if (!direct.Any(OpenEnded))
                {
                    string match = Closest(itemName, item.isConductiveMetal, item.twoHanded);
                    // With a match, every active gear listing that name is taken. Without one,
                    // only the first open-ended active gear other than robot is taken. Gear
                    // already fed directly is removed either way.
                    made = (match != null
                            ? Catalog.Active.Where(g => Catalog.Lists(g, match))
                            : Catalog.Active.Where(g => g.Id != "robot" && OpenEnded(g)).Take(1))
                        .Where(g => !direct.Contains(g))
                        .ToList();
                }
            }
            return extra[name] = made;
        }

        private static Known K(string name, bool metal = false, bool twoHanded = false) =>
            new Known { Name = name, Metal = metal, TwoHanded = twoHanded };

        /// <summary>
        /// Known scrap names with metal and two-handed flags; these are the candidates Closest
        /// scores.
        /// </summary>
        private static readonly Known[] vanilla =
        {
            K("Airhorn"), K("Apparatus", true, true), K("Bell", true), K("Big bolt", true), K("Bone"),
            K("Bottles", false, true), K("Brush"), K("Candy"), K("Cash register", true, true),
            K("Chemical jug", false, true), K("Clock"), K("Clown horn", true), K("Comedy"),
            K("Control pad", true, true), K("Cookie pan", true), K("Dust pan"), K("Ear"), K("Easter egg"),
            K("Egg", false, true), K("Egg beater", true), K("Fancy lamp", true, true), K("Flask"), K("Foot"),
            K("Garbage lid", true, true), K("Gift"), K("Gold bar", true), K("Golden cup"), K("Hairdryer"),
            K("Hand"), K("Heart", false, true), K("Hive", true, true), K("Homemade flashbang"),
            K("Jar of pickles"), K("Kitchen knife", true), K("Knee"), K("Large axle", true, true),
            K("Laser pointer"), K("Magic 7 ball"), K("Magnifying glass"), K("Metal sheet", true), K("Mug"),
            K("Old phone"), K("Painting", false, true), K("Perfume bottle"), K("Pill bottle"),
            K("Plastic cup"), K("Plastic fish"), K("Red soda", true), K("Remote"), K("Ribcage", false, true),
            K("Ring", true), K("Rubber Ducky"), K("Shotgun"), K("Soccer ball", false, true),
            K("Steering wheel"), K("Stop sign", true), K("Tea kettle", true), K("Teeth"),
            K("Toilet paper", false, true), K("Tongue"), K("Toothpaste"), K("Toy cube"), K("Toy robot", true),
            K("Toy train"), K("Tragedy"), K("V-type engine", true, true), K("Whoopie cushion"),
            K("Yield sign", true), K("Zed Dog", true)
        };

        /// <summary>
        /// These names are never returned as a match.
        /// </summary>
        private static readonly HashSet<string> special = new HashSet<string>
        {
            "Apparatus", "Shotgun", "Kitchen knife"
        };

        // Ties break on a hash of both names, so equal matches spread over the candidates.
        private static uint Mix(string a, string b)
        {
            // FNV-1a over the normalized pair, applied per char rather than per byte.
            uint h = 2166136261u;
            string s = Catalog.Norm(a) + "|" + Catalog.Norm(b);
            for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619u;
            return h;
        }

        public static IEnumerable<string> VanillaNames => vanilla.Select(v => v.Name);

        /// <summary>
        /// Candidates must be outside special and listed by some active open-ended gear; returns
        /// null if none qualify. Word overlap counts three times trigram overlap, each 0–1000
        /// before weighting, plus 300 for a matching metal flag and 200 for a matching two-handed
        /// flag. E.g. "Gold Cup" against "Golden cup" shares only "cup": 2000*1/4 = 500, weighted
        /// to 1500.
        /// </summary>
        public static string Closest(string itemName, bool metal, bool twoHanded)
        {
            HashSet<string> words = Words(itemName);
            HashSet<string> grams = Trigrams(itemName);
            return vanilla.Where(v => !special.Contains(v.Name) &&
                    Catalog.Active.Any(g => Catalog.Lists(g, v.Name) && OpenEnded(g)))
                .Select(v => new
                {
                    v.Name,
                    Score = 3000 * Overlap(words, Words(v.Name)) / 1000
                        + Overlap(grams, Trigrams(v.Name))
                        + (v.Metal == metal ? 300 : 0) + (v.TwoHanded == twoHanded ? 200 : 0)
                })
                .OrderByDescending(x => x.Score).ThenBy(x => Mix(itemName, x.Name))
                .ThenBy(x => x.Name, StringComparer.Ordinal)
                .Select(x => x.Name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Dice overlap scaled so equal sets give 1000 and disjoint sets 0; two empty sets give 0
        /// instead of dividing by zero.
        /// </summary>
        private static int Overlap(HashSet<string> a, HashSet<string> b) =>
            a.Count + b.Count == 0 ? 0 : 2000 * a.Count(b.Contains) / (a.Count + b.Count);

        private static HashSet<string> Trigrams(string s)
        {
            string t = Catalog.Norm(s);
            var set = new HashSet<string>();
            // Names shorter than three characters after normalization give an empty set, so their
            // trigram score is 0.
            for (int i = 0; i + 3 <= t.Length; i++) set.Add(t.Substring(i, 3));
            return set;
        }

        // Filler words carry no meaning.
        private static readonly HashSet<string> filler = new HashSet<string>
        {
            "a", "an", "and", "of", "the", "old", "big", "large", "small", "fancy", "type", "v"
        };

        private static HashSet<string> Words(string name)
        {
            var sb = new System.Text.StringBuilder();
            char prev = ' ';
            // A null name yields an empty word set.
            foreach (char c in name ?? "")
            {
                // Splits camelCase, so "RubberDucky" becomes "rubber ducky"; prev starts as a
                // space, so no split precedes the first letter.
                if (char.IsUpper(c) && char.IsLower(prev)) sb.Append(' ');
                // Every non-alphanumeric becomes a separator: "V-type engine" gives v, type and
                // engine, and after filler removal only "engine" remains.
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
                prev = c;
            }
            return new HashSet<string>(sb.ToString()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Length > 3 && w.EndsWith("s", StringComparison.Ordinal)
                    && !w.EndsWith("ss", StringComparison.Ordinal) ? w.Substring(0, w.Length - 1) : w)
                .Where(w => !filler.Contains(w)));
        }

        // Theme tags read from the words of a scrap name.
        private static readonly Dictionary<string, string[]> wordTags = new Dictionary<string, string[]>
        {
            ["soft"] = new[] { "suku", "teddy" },
            ["digging"] = new[] { "shovel", "spade", "rake", "broom", "dustpan", "trowel", "pickaxe", "hoe", "bucket" },
            ["blade"] = new[] { "knife", "blade", "sword", "dagger", "scissor", "axe", "saw", "razor", "cleaver", "fork", "tooth", "teeth", "fang", "claw" },
            ["lighting"] = new[] { "lamp", "lantern", "bulb", "candle", "torch", "lighter", "neon", "flashlight" },
            ["speech"] = new[] { "phone", "telephone", "radio", "microphone", "walkie", "antenna", "intercom", "ear", "tongue" },
            ["music"] = new[] { "guitar", "piano", "violin", "trumpet", "record", "vinyl", "cassette", "drum", "bell", "speaker", "flute", "music", "boombox" },
            ["engine"] = new[] { "engine", "motor", "turbine", "fuel", "gasoline", "rocket", "propeller", "fan", "train", "car" },
            ["climbing"] = new[] { "ladder", "rope", "stair", "chair", "stool", "axle", "pole", "hook", "chain" },
            ["lock"] = new[] { "key", "lock", "padlock", "safe", "puzzle", "cube", "gift", "present", "chest", "wallet" },
            ["medicine"] = new[] { "pill", "medicine", "syringe", "drug", "inhaler", "perfume", "candy", "soda", "coffee", "chocolate", "cigarette", "heart" },
            ["signal"] = new[] { "radar", "clock", "watch", "computer", "monitor", "television", "tv", "camera", "satellite", "keyboard", "laptop" },
            ["paint"] = new[] { "paint", "painting", "brush", "crayon", "marker", "pencil", "pen", "ink", "poster", "picture", "toothpaste" },
            ["garden"] = new[] { "plant", "flower", "seed", "pot", "vase", "mug", "cup", "bottle", "kettle", "teapot", "goblet", "jar" },
            ["thrown"] = new[] { "ball", "flashbang", "baseball", "basketball", "football", "frisbee", "dart", "rock", "stone" },
            ["precious"] = new[] { "gold", "golden", "silver", "diamond", "ruby", "emerald", "crystal", "gem", "ring", "necklace", "crown", "coin", "trophy", "jewel" },
            ["gun"] = new[] { "gun", "shotgun", "pistol", "revolver", "rifle", "musket", "bullet", "ammo", "shell", "cannon" }
        };

        public static IEnumerable<string> WordTags(string itemName)
        {
            // Names outside the scrap cache get no tags; a tag is yielded when any of its words
            // appears among the name's words, evaluated lazily.
            if (!IsScrap(itemName)) return Enumerable.Empty<string>();
            var words = Words(itemName);
            return wordTags.Where(kv => kv.Value.Any(words.Contains)).Select(kv => kv.Key);
        }

        /// <summary>
        /// Metal and TwoHanded are compared against an item's isConductiveMetal and twoHanded when
        /// Closest scores it.
        /// </summary>
        private struct Known
        {
            public string Name;
            public bool Metal;
            public bool TwoHanded;
        }
    }
}
