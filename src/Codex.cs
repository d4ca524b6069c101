/*
 * Turns each moon's scrap rarity table into percentages and keeps only scrap that some gear is
 * made from, according to Catalog.GearFedBy. Build inverts those per-moon lists into a per-item
 * map of moons, and Where and WhereLine read that map. The map is built lazily from
 * StartOfRound.Instance.levels the first time it is needed. Lore is a fixed table keyed by
 * research id and read through For. Collection checks each enabled specimen kind against the saved
 * SeenItems list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CompanyRnD;

// Game knowledge the mod can lean on: which scrap an item can be made from (and
// of those, which moons carry it and how often), plus the lore texts that come
// with each research result.
// The level catalogue is read once and cached; call Codex.Reset() to rebuild it.
internal static class Codex
{
    public static readonly Dictionary<string, string> Lore = new Dictionary<string, string>
    {
        ["robot"] = "Company research units, model MANUL. Discarded in bulk after the " +
                    "Restructuring. They curl up when they power down, which the Company insists is a safety feature.",
        ["featherfall"] = "Soft-landing servos salvaged from hair dryers and burnt-out jetpacks. Not rated for " +
                          "catwalks. Rated for catwalks now.",
        ["plating"] = "Road signs, hammered thin and stitched into the suit lining. The Company reminds you that " +
                      "traffic laws still apply.",
        ["hushed"] = "Suit soles packed with whoopie-cushion rubber and toilet paper. Smells faintly of a party " +
                     "nobody enjoyed.",
        ["lowprofile"] = "A woven mask-mesh over the visor that breaks up your outline. Comedy and tragedy, in " +
                         "equal parts.",
        ["headlamp"] = "A lamp bulb grafted onto the helmet. Hands-free, always on, and impossible to turn off. " +
                       "Bring spare eyelids.",
        ["wayfinder"] = "A steering wheel's gyro, sewn into the visor. It points home. It does not judge you for " +
                        "needing it.",
        ["fogvision"] = "Ground magnifying lenses that sharpen the visor through fog. Side effects: seeing what's " +
                        "in the fog.",
        ["floatvest"] = "Inflatable lining harvested from rubber ducks. It squeaks under pressure. So will you.",
        ["recall"] = "One shard of a broken ship teleporter, cradled in a phone handset. Press, pray, arrive. The " +
                     "first models forgot to bring your luggage.",
        ["relay"] = "Two shards of teleporter core in a radio housing, tuned to each other. One stays where you " +
                    "leave it. The other brings you back.",
        ["lidar"] = "A camera rebuilt around a laser pointer. It paints the walls with light for a few seconds, " +
                    "which is longer than most employees need.",
        ["jammer"] = "A remote with every button hard-wired to 'off'. Turrets and mines forget their purpose for a " +
                     "while.",
        ["scare"] = "An air horn, overclocked. Everything nearby flinches, including you.",
        ["stim"] = "Industrial-grade stimulant in a small green bottle. Do not read the label. There is no " +
                   "label.",
        ["flare"] = "A phone battery wired to burn red for a very long time. Everyone will know where you are. " +
                    "Everything will too.",
        ["mine"] = "A landmine with a carrying handle. The Company reminds you which end goes down.",
        ["hammer"] = "A shovel that went to the gym. Doors are now a suggestion.",
        ["frag"] = "A stun grenade with the flash swapped for something less forgiving.",
        ["shotgun"] = "Confiscated from a Nutcracker, inspected, approved and resold to you at a modest markup.",
        ["smg"] = "A turret, gently convinced to work for you. It still thinks everything is an intruder.",
        ["arc"] = "An apparatus in a gun-shaped housing. Point away from face.",
        ["shrink"] = "The apparatus, focused through a lens. Things come out smaller. The Company is not liable " +
                     "for what comes out of the jar later.",
        ["freeze"] = "The apparatus, run through chemical coolant. Chill it, freeze it, then hit it hard: frozen " +
                     "things break easily.",
        ["exo"] = "Hoarding bug leg joints, braced along your spine. It wants to carry everything home. So do you.",
        ["jar"] = "A pickle jar, emptied and blessed by R&D. It holds anything small enough and anything too tired " +
                  "to argue.",
        ["sporebomb"] = "A spore lizard's defensive puff, bottled. Breathe through your mouth.",
        ["slimetrap"] = "A thimble of hygrodere, spread thin. Enemies wade; you don't.",
        ["hook"] = "A snare flea's silk, wound on a spool. It wants to go up. Let it.",
        ["cloak"] = "Bracken hide, cured and hooded. While you wear it, things forget you were ever there.",
        ["stasis"] = "A coil-head's spring, wound tight and pointed upward. Don't look away from it either.",
        ["decoy"] = "A jester's music box, tuned to stop just before the last note.",
    };
    /// <summary>
    /// Keyed by the Catalog.Norm form of the item name; null until the first successful Build and
    /// again after Reset.
    /// </summary>
    private static Dictionary<string, List<(string moon, float pct)>> where;
    /// <summary>
    /// Level count at the last build; a different count forces a rebuild, but a same-length array
    /// with other contents does not.
    /// </summary>
    private static int levelsSeen = -1;

    public static void Reset()
    {
        where = null;
        // Clearing both means the next Where call rebuilds from whatever levels exist then.
        levelsSeen = -1;
    }

    // which moons carry an item, most common first
    public static List<(string moon, float pct)> Where(string item)
    {
        // Build returns without building while StartOfRound has no instance, so the map can still
        // be null here.
        Build();
        // Both this lookup and Build use Catalog.Norm keys, so any spelling Norm folds together
        // finds the same entry; a miss yields a fresh empty list.
        return where != null && where.TryGetValue(Catalog.Norm(item), out var v)
            ? v
            : new List<(string, float)>();
    }

    // scrap chances on one moon, as 0..100, for the scrap that feeds some gear
    public static List<(string item, float pct)> OnMoon(SelectableLevel lvl)
    {
        var outp = new List<(string, float)>();
        if (lvl?.spawnableScrap == null)
            return outp;
        // The total covers every entry with an item, gear-feeding or not, so a share is of the
        // whole table: rarities 30, 10 and 60 with only the 30 feeding gear give 30%.
        float total = lvl.spawnableScrap.Where(s => s?.spawnableItem != null).Sum(s => s.rarity);
        // A zero or negative total would make the division meaningless, so the moon contributes
        // nothing.
        if (total <= 0)
            return outp;
        foreach (var s in lvl.spawnableScrap)
        {
            // Entries with no rarity or that feed no gear are left out, but they still counted
            // toward the total above.
            if (s?.spawnableItem == null || s.rarity <= 0 || !Catalog.GearFedBy(s.spawnableItem.itemName).Any())
                continue;
            outp.Add((s.spawnableItem.itemName, 100f * s.rarity / total));
        }
        // Sorted by percentage, most common first.
        return outp.OrderByDescending(x => x.Item2).ToList();
    }

    private static void Build()
    {
        var levels = StartOfRound.Instance?.levels;
        if (levels == null)
            return;
        // Still built for the same number of levels, so the cached map is reused.
        if (where != null && levelsSeen == levels.Length)
            return;
        levelsSeen = levels.Length;
        where = new Dictionary<string, List<(string, float)>>();
        foreach (var l in levels)
        {
            foreach (var (item, pct) in OnMoon(l))
            {
                string key = Catalog.Norm(item);
                if (!where.TryGetValue(key, out var list))
                    where[key] = list = new List<(string, float)>();
                // The same moon name lands in one item's list once per matching table entry, so an
                // item listed twice on a moon appears twice.
                list.Add((MoonName(l), pct));
            }
        }
        // Each item's moons are sorted by descending chance, which WhereLine relies on when it
        // takes the first few.
        foreach (var v in where.Values)
            v.Sort((a, b) => b.pct.CompareTo(a.pct));
    }

    /// <summary>
    /// Falls back to the level asset's name when the planet name is empty.
    /// </summary>
    public static string MoonName(SelectableLevel l) =>
        string.IsNullOrEmpty(l.PlanetName) ? l.name : l.PlanetName;

    public static string WhereLine(string item, int max = 3)
    {
        // the substituted parts aren't carried anywhere - you defuse them
        if (item == TrapItems.TurretName) return "a turret on a moon: switch it off, then hold the interact key";
        if (item == TrapItems.MineName) return "a landmine on a moon: switch it off, then hold the interact key";
        var list = Where(item);
        if (list.Count == 0)
            return "not found on any moon's scrap list";
        // With five moons and max 3, this gives the top three as "Moon 12.5%" (at most one
        // decimal) followed by " (+2 more)".
        return string.Join(", ", list.Take(max).Select(x => $"{x.moon} {x.pct:0.#}%"))
               + (list.Count > max ? $" (+{list.Count - max} more)" : "");
    }

    /// <summary>
    /// Unknown ids give an empty string rather than failing.
    /// </summary>
    public static string For(string id) => Lore.TryGetValue(id, out var t) ? t : "";

    public static string Collection()
    {
        var sb = new StringBuilder("COMPANY R&D: SPECIMEN COLLECTION\n\n");
        int have = 0;
        // Only kinds whose item Rules.ItemOn allows are listed and counted.
        var kinds = Specimens.Kinds.Where(k => Rules.ItemOn(k.Item)).ToList();
        foreach (var k in kinds)
        {
            // Names are compared in normalised form on both sides, so a seen item matches however
            // it was spelled when saved.
            bool got = Store.S.SeenItems.Any(x => Catalog.Norm(x) == Catalog.Norm(k.Item));
            if (got) have++;
            // Unseen kinds show as ??? unless the Spoilers setting is on; big kinds get a
            // tissue-sample suffix either way.
            sb.AppendLine("[" + (got ? "x" : " ") + "] " +
                          (got || Plugin.Settings.Spoilers.Value ? k.Name : "???") +
                          (k.Big ? " (tissue sample)" : ""));
        }
        // With no enabled kinds, this reads 0/0 and still prints the complete-collection line,
        // since have equals the count.
        sb.AppendLine($"\n{have}/{kinds.Count} researched." +
                      (have == kinds.Count ? " A complete collection. The Company is mildly impressed." : ""));
        return sb.ToString();
    }
}
