/*
 * Keeps the mod's state in the static Store.S, which the rest of the program reads and changes,
 * and stores it as one JSON file per game save slot. Load picks that file by the current slot name
 * and deletes it if the slot's own save file is gone. It then deserializes the file or builds a
 * fresh state and migrates legacy stock and outdated robot placements; any exception falls back to
 * a new state. Save writes S back, ToJson and FromJson move the same state as a string, and
 * CleanUpOrphans deletes JSON files whose slot save has vanished. Names makes random robot names
 * and filters input strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CompanyRnD
{
    internal class SaveState
    {
        public int Version = 1;
        /// <summary>Saves below the current place version get every robot's placed flag cleared on load.</summary>
        public int PlaceVersion;
        public List<Robot> Robots = new List<Robot>();
        public Dictionary<string, GearProgress> Gear = new Dictionary<string, GearProgress>();
        public Dictionary<string, List<ActiveEffect>> Players = new Dictionary<string, List<ActiveEffect>>();
        public List<string> SeenItems = new List<string>();
        public bool DebugUnlimited;
        public List<DecorSpot> CompanyDecor = new List<DecorSpot>();
        public List<StoredItem> StoredItems = new List<StoredItem>();
        public List<string> Orders = new List<string>();
        public int OnTheWay;
        public int PricePlayers;
        public int NextDeadline;
        public int FiredFrom = -1;
        /// <summary>Legacy: moved into the first robot's ready boxes on load.</summary>
        public Dictionary<string, int> Stock = new Dictionary<string, int>();

        /// <summary>
        /// Creates and stores a default GearProgress the first time an id is asked for, so a lookup
        /// alone adds an entry that gets saved with the rest.
        /// </summary>
        public GearProgress Progress(string id) =>
            this.Gear.TryGetValue(id, out GearProgress p) ? p : (this.Gear[id] = new GearProgress());
        /// <summary>
        /// Returns the stored list itself, creating it on first use, so effects added to the result
        /// become part of the saved state.
        /// </summary>
        public List<ActiveEffect> EffectsOf(string player) =>
            this.Players.TryGetValue(player, out List<ActiveEffect> e) ? e : (this.Players[player] = new List<ActiveEffect>());
    }

    internal static class Store
    {
        /// <summary>
        /// Raising this clears Placed on every robot in any save loaded with a lower PlaceVersion;
        /// Load then stores the new value, so this happens once per save.
        /// </summary>
        public const int CurrentPlaceVersion = 3;

        public static SaveState S = NewState();

        /// <summary>
        /// New states already carry the current place version, so Load's placement reset never
        /// fires for them, and they start with one randomly named robot.
        /// </summary>
        public static SaveState NewState() => new SaveState
        {
            PlaceVersion = CurrentPlaceVersion,
            Robots = { new Robot { Name = Names.Random() } },
        };

        private static string FilePath()
        {
            // Falls back to "LCSaveFile1" when there is no network manager or no name; for
            // example, slot LCSaveFile2 maps to CompanyRnD/LCSaveFile2.json.
            string save = GameNetworkManager.Instance?.currentSaveFileName ?? "LCSaveFile1";
            return Path.Combine(UnityEngine.Application.persistentDataPath, "CompanyRnD", save + ".json");
        }

        public static void Load()
        {
            try
            {
                string path = FilePath();
                // New-game detection: the slot's save file is deleted when the player starts a game there.
                string realSave = Path.Combine(UnityEngine.Application.persistentDataPath,
                    GameNetworkManager.Instance?.currentSaveFileName ?? "LCSaveFile1");
                if (File.Exists(path) && !File.Exists(realSave))
                {
                    File.Delete(path);
                    Plugin.Log.LogInfo("New game in this slot: R&D data reset.");
                }
                S = File.Exists(path) ? JsonConvert.DeserializeObject<SaveState>(File.ReadAllText(path)) : NewState();
                // Stock from old saves goes into the first robot's ready boxes.
                if (S.Stock.Count > 0 && S.Robots.Count > 0)
                {
                    foreach (var p in S.Stock)
                    {
                        // TryGetValue leaves have at 0 for a missing key, so counts add up: stock
                        // {a:3} with ready {a:2} gives 5.
                        S.Robots[0].Ready.TryGetValue(p.Key, out int have);
                        S.Robots[0].Ready[p.Key] = have + p.Value;
                    }
                    // Clearing the stock stops the same counts from being added again the next
                    // time this state is saved and loaded.
                    S.Stock.Clear();
                }
                // Old saves: robot positions are discarded once so the robots get placed again.
                if (S.PlaceVersion < CurrentPlaceVersion)
                {
                    foreach (Robot r in S.Robots) r.Placed = false;
                    S.PlaceVersion = CurrentPlaceVersion;
                }
                // Ensures there is at least one robot, even when a save holds an empty list.
                if (S.Robots.Count == 0) S.Robots.Add(new Robot { Name = Names.Random() });
                Plugin.Log.LogInfo($"Loaded R&D save from {path}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Couldn't load R&D save, starting fresh: {e}");
                // The file on disk stays untouched until the next Save overwrites it with this
                // fresh state.
                S = NewState();
            }
        }

        public static void Save()
        {
            try
            {
                string path = FilePath();
                // Creates the CompanyRnD folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(S, Formatting.Indented));
            }
            catch (System.Exception e)
            {
                // Only logs the error; S stays in memory unchanged.
                Plugin.Log.LogError($"Couldn't save R&D data: {e}");
            }
        }

        // Host sync helpers — ship the whole save as one JSON string (small file).
        public static string ToJson() => JsonConvert.SerializeObject(S);
        /// <summary>
        /// A null result, such as from the string "null", keeps the current S; unlike Load, no
        /// migrations run on the received state.
        /// </summary>
        public static void FromJson(string json) => S = JsonConvert.DeserializeObject<SaveState>(json) ?? S;

        /// <summary>R&amp;D data follows the save slot: <c>&lt;save&gt;.json</c> is removed once the slot's own
        /// save file is gone.</summary>
        public static void CleanUpOrphans()
        {
            try
            {
                string dir = Path.Combine(UnityEngine.Application.persistentDataPath, "CompanyRnD");
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, "*.json"))
                {
                    string save = Path.GetFileNameWithoutExtension(f);    // e.g. LCSaveFile1
                    // Uses the same slot-file test as Load: the JSON file's base name joined to
                    // persistentDataPath.
                    if (!File.Exists(Path.Combine(UnityEngine.Application.persistentDataPath, save)))
                    {
                        File.Delete(f);
                        Plugin.Log.LogInfo($"Removed R&D data for deleted save {Path.GetFileName(f)}");
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't tidy R&D files: {e.Message}"); }
        }
    }

    internal static class Names
    {
        private const string Vowels = "AEIOU";
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Repeats until the three letters hold at least one vowel and one consonant, so "XQZ" or
        /// "AEI" is rejected and "BAX" is accepted, giving a name such as "BAX-007".
        /// </summary>
        public static string Random()
        {
            string code;
            bool hasVowel, hasCons;
            do
            {
                code = new string(System.Linq.Enumerable.Range(0, 3).Select(_ => (char)('A' + rng.Next(26))).ToArray());
                hasVowel = System.Linq.Enumerable.Any(code, c => Vowels.IndexOf(c) >= 0);
                hasCons = System.Linq.Enumerable.Any(code, c => Vowels.IndexOf(c) < 0);
            } while (!(hasVowel && hasCons));    // pronounceable, unlike raw random letters
            // rng.Next(1000) yields 0 to 999, padded to three digits.
            return $"{code}-{rng.Next(1000):000}";
        }

        /// <summary>Printable ASCII letters, digits, punctuation and spaces only, at most 36 chars.</summary>
        public static string Clean(string s)
        {
            // Keeps only ASCII letters, digits, punctuation and spaces, so symbols such as + or $
            // and tabs are dropped; null becomes an empty string.
            string t = new string((s ?? "").Where(ch => ch < 128 && (char.IsLetterOrDigit(ch) || char.IsPunctuation(ch) || ch == ' '))
                .ToArray()).Trim();
            // Truncates after trimming, so a cut at 36 characters can still end in a space.
            return t.Length > 36 ? t.Substring(0, 36) : t;
        }
    }
}
