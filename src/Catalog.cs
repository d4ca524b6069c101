/*
 * Defines every piece of research gear and works out which scrap items count towards which gear.
 * The static Gear list holds the definitions. AllTracks, Has and Summary turn a definition and a
 * player's GearProgress into offerable tracks and a one-line description. Item matching goes from
 * an exact listed name in Items, to tags, to ScrapMatch extras. Tags are resolved in order from
 * explicit tags, then the embedded mod patches, then substring guesses. Explicit tags come from
 * the config string, which is parsed lazily on the first TagsFor call, and from CompanyRnD.json
 * files, which are added whenever LoadExternalTagFiles runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace CompanyRnD;

// The catalog of apparatus. Vanilla gears upgrade by getting more of the item itself
// (a better shovel), so each of these lists the scrap that counts towards each upgrade,
// vanilla or modded. Everything else is something new, looked for by tag.
internal static class Catalog
{
    /// <summary>
    /// The list is built during static initialisation of Catalog, so the Specimens.ItemOf calls in
    /// it run then. Ids are looked up by Get and Rules, and the Requires values ("recall", "mine",
    /// "arc") name Ids of other entries here. Several items feed more than one gear: "Broken
    /// teleporter core" feeds recall and relay, the tissue samples feed hushed and lowprofile, and
    /// "Easter egg" feeds mine, frag and v_stun.
    /// </summary>
    public static readonly List<GearDef> Gear =
    [
        new GearDef
        {
            // Has no Tags, so only an item whose normalised name equals "brokenrobot" feeds it.
            // AllTracks gives it the single "repair" track.
            Id = "robot", Name = "Robot repair", Effect = "Repairs it into a new research robot, in its colour.",
            Items = ["Broken robot"], BasePrice = 0,
            DescribeLevel = l => "",
        },
        new GearDef
        {
            Id = "featherfall", Name = "Featherfall", Effect = "Less fall damage.",
            Items = ["Hairdryer", "Cracked jetpack thruster"], Tags = ["air"], BasePrice = 40, MaxEffect = 5,
            DescribeLevel = l => l >= 5f ? "no fall damage" : $"{Math.Round(100f * (1f - Effects.FeatherfallMult(l)))}% less fall damage",
        },
        new GearDef
        {
            Id = "plating", Name = "Plating", Effect = "Less damage taken.",
            Items = ["Metal sheet", "Stop sign", "Yield sign"], Tags = ["metal"], BasePrice = 60,
            DescribeLevel = l => $"{Math.Round(100f * (1f - Effects.PlatingMult(l)))}% less damage",
        },
        new GearDef
        {
            Id = "hushed", Name = "Hushed Steps", Effect = "Enemies hear you from less far away.",
            Items = ["Whoopie cushion", "Toilet paper", "Earth Leviathan tissue sample", "Forest Keeper tissue sample", "Old Bird tissue sample", "Eyeless dog tissue sample"],
            Tags = ["soft"], BasePrice = 50, MaxEffect = 0,
            DescribeLevel = l => $"heard {Math.Round(100f * (1f - GearEffects.HushedMult(l)))}% less far",
        },
        new GearDef
        {
            Id = "lowprofile", Name = "Low Profile", Effect = "Enemies see you from less far away.",
            Items = ["Comedy", "Tragedy", "Earth Leviathan tissue sample", "Forest Keeper tissue sample", "Old Bird tissue sample", "Eyeless dog tissue sample"],
            Tags = ["disguise"], BasePrice = 70, MaxEffect = 0,
            DescribeLevel = l => $"seen {Math.Round(100f * (1f - GearEffects.LowProfileMult(l)))}% less far",
        },
        new GearDef
        {
            Id = "headlamp", Name = "Headlamp", Effect = "A hands-free light that's always on.",
            Items = ["Fancy lamp"], Tags = ["light"], BasePrice = 35, MaxEffect = 0,
            DescribeLevel = l => $"{14f + 5f * l:0.#} m beam",
        },
        new GearDef
        {
            Id = "wayfinder", Name = "Wayfinder", Effect = "A compass bar at the top of the screen pointing to the exits.",
            Items = ["Steering wheel"], Tags = ["navigation"], BasePrice = 45, MaxEffect = 3,
            DescribeLevel = l => l < 2f ? "main entrance" : l < 3f ? "main entrance and fire exits" : "all exits, with distances",
        },
        new GearDef
        {
            Id = "fogvision", Name = "Fog Vision", Effect = "See further in fog.",
            Items = ["Magnifying glass"], Tags = ["optics"], BasePrice = 40, MaxEffect = 0,
            DescribeLevel = l => $"fog {GearEffects.FogMult(l):0.#}x thinner",
        },
        new GearDef
        {
            Id = "recall", Name = "Recall Beacon", Effect = "Teleports you back to the ship.",
            Items = ["Broken teleporter core"], BasePrice = 70, MaxEffect = 2,
            Look = "Remote", Model = "RecallBeacon", Tint = new Color(0.4f, 0.9f, 1f),
            DescribeLevel = l => l >= 2f ? "keeps what you carry" : "you drop what you carry",
        },
        new GearDef
        {
            Id = "relay", Name = "Relay Beacon", Effect = "Use once to mark a spot; use again to teleport back to it.",
            Items = ["Broken teleporter core"], Requires = "recall", BasePrice = 90, MaxEffect = 2, Cooldown = 20f,
            Look = "Remote", Model = "RelayBeacon", Tint = new Color(0.6f, 0.5f, 1f),
            DescribeLevel = l => l >= 2f ? "keeps what you carry" : "you drop what you carry",
        },
        new GearDef
        {
            Id = "lidar", Name = "LIDAR Pulse", Effect = "Briefly outlines the walls and rooms around you with glowing dots.",
            Items = ["Laser pointer"], Tags = ["optics"], BasePrice = 40, Cooldown = 15f,
            Look = "Laser pointer", Model = "LidarDevice", Tint = new Color(0.4f, 1f, 0.9f),
            DescribeLevel = l => $"{Lidar.Range(l):0} m, shows {Lidar.Seconds(l):0} s",
        },
        new GearDef
        {
            Id = "jammer", Name = "Trap Jammer", Effect = "Shuts off nearby turrets and mines for a while.",
            Items = ["Remote"], Tags = ["electronic"], BasePrice = 60,
            Look = "Laser pointer", Model = "TrapJammer", Tint = new Color(1f, 0.85f, 0.2f),
            DescribeLevel = l => $"{12f + 4f * l:0.#} m, {6f + 3f * l:0.#} s",
        },
        new GearDef
        {
            Id = "scare", Name = "Scare Horn", Effect = "A blast that stuns nearby enemies for a moment.",
            Items = ["Airhorn", "Clown horn"], Tags = ["noisy"], BasePrice = 45,
            Look = "Airhorn", Model = "ScareHorn", ModelTurn = new Vector3(3f, -99f, -90f), Tint = Color.white,
            DescribeLevel = l => $"{10f + 3f * l:0.#} m, {1.5f + 0.75f * l:0.#} s stun",
        },
        new GearDef
        {
            Id = "stim", Name = "Stim Shot", Effect = "Full stamina and a burst of speed.",
            Items = ["Flask", "Chemical jug"], Tags = ["chemical"], BasePrice = 30,
            Look = "TZP-Inhalant", Model = "StimShot", Tint = new Color(0.5f, 1f, 0.45f),
            DescribeLevel = l => $"+{15f * l:0.#}% speed for {6f + 2f * l:0.#} s",
        },
        new GearDef
        {
            Id = "flare", Name = "Flare Pack", Effect = "Drops a bright flare that burns for a while.",
            Items = ["Old phone"], Tags = ["light"], BasePrice = 20,
            Look = "Old phone", Model = "FlarePack", Tint = Color.white,
            DescribeLevel = l => $"burns {60f + 30f * l:0} s",
        },

        V("v_shovel", "Shovel", "digging", ["Dust pan", "Garbage lid", "Stop sign", "Yield sign"], ["effect", "cooldown"],
            "Hits harder; swings come round faster.", l => $"hits {Rules.Whole(l)}x as hard"),
        V("v_knife", "Kitchen knife", "blade", ["Teeth", "Egg beater", "Cookie pan", "Bone"], ["effect", "cooldown"],
            "Hits harder; stabs come faster.", l => $"+{Rules.Whole(l) - 1} damage a hit"),
        V("v_flashlight", "Flashlight", "lighting", ["Fancy lamp"], ["effect", "duration"],
            "Brighter and further; the battery lasts longer.", l => $"{100f + 25f * (l - 1f):0.#}% light"),
        V("v_proflashlight", "Pro-flashlight", "lighting", ["Laser pointer", "Magnifying glass"], ["effect", "duration"],
            "Brighter and further; the battery lasts longer.", l => $"{100f + 25f * (l - 1f):0.#}% light"),
        V("v_walkie", "Walkie-talkie", "speech", ["Old phone", "Ear", "Tongue"], ["effect", "duration"],
            "Picks up voices from further away; the battery lasts longer.", l => $"{100f + 25f * (l - 1f):0.#}% pickup range"),
        V("v_boombox", "Boombox", "music", ["Bell", "Airhorn", "Clown horn", "Cash register", "Zed Dog"], ["duration"],
            "The battery lasts longer.", null),
        V("v_jetpack", "Jetpack", "engine", ["V-type engine", "Hairdryer", "Toy train", "Cracked jetpack thruster"],
            ["effect", "duration"], "More thrust; the fuel lasts longer.", l => $"{100f + 25f * (l - 1f):0.#}% thrust"),
        V("v_ladder", "Extension ladder", "climbing", ["Large axle", "Metal sheet", "Knee", "Foot"], ["duration"],
            "Stays up longer.", null),
        V("v_lockpicker", "Lockpicker", "lock", ["Toy cube", "Gift", "Hand", "Big bolt"], ["cooldown"],
            "Picks locks faster.", null),
        V("v_tzp", "TZP-Inhalant", "medicine", ["Pill bottle", "Perfume bottle", "Candy", "Red soda", "Heart"], ["duration"],
            "Each can lasts longer.", null),
        V("v_radar", "Radar-booster", "signal", ["Clock", "Control pad", "Remote", "Magic 7 ball", "Steering wheel"], ["cooldown"],
            "Its flash recharges faster.", null),
        V("v_spray", "Spray paint", "paint", ["Painting", "Brush", "Toothpaste"], ["duration"],
            "Each can holds more paint.", null),
        V("v_weed", "Weed killer", "garden", ["Bottles", "Chemical jug", "Mug", "Plastic cup", "Tea kettle"], ["duration"],
            "Each bottle holds more.", null),
        V("v_stun", "Stun grenade", "thrown", ["Homemade flashbang", "Soccer ball", "Easter egg", "Egg"], ["effect"],
            "Stuns every enemy around it, further away and for longer.",
            l => l <= 1f ? "vanilla stun" : $"stuns everything within {VanillaUpgrades.StunRadius(l):0} m for {VanillaUpgrades.StunSeconds(l):0.#} s"),
        V("v_zap", "Zap gun", "precious", ["Hive", "Gold bar", "Golden cup", "Ring", "Toy robot"], ["effect", "duration"],
            "Locks on and stuns faster; the battery lasts longer.", l => $"locks on {100f + 25f * (l - 1f):0.#}% as fast"),
        V("v_shotgun", "Shotgun", "gun", ["Homemade flashbang", "Ribcage"], ["effect", "duration", "cooldown"],
            "More damage a shot; holds more shells; reloads faster.", l => $"+{Rules.Whole(l) - 1} damage a shot"),

        new GearDef
        {
            Id = "hammer", Name = "Breaching Hammer", Effect = "A slower, heavier shovel that also breaks locked doors open.",
            Items = ["Large axle", "Big bolt"], Tags = ["metal"], BasePrice = 80, MaxEffect = 1,
            SpawnItem = "Breaching Hammer",
            DescribeLevel = l => "hits twice as hard as a shovel, breaks locks",
        },
        new GearDef
        {
            Id = "mine", Name = "Portable Mine", Effect = "Pull the pin and throw it like a stun grenade; it arms as a landmine where it lands. Enemies set it off too.",
            Items = ["Easter egg", "Disarmed landmine"], Tags = ["explosive"], BasePrice = 50, MaxEffect = 1,
            SpawnItem = "Portable Mine",
            DescribeLevel = l => "a thrown landmine anyone or anything can trigger",
        },
        new GearDef
        {
            Id = "frag", Name = "Frag Grenade", Effect = "A grenade that explodes instead of flashing.",
            Items = ["Easter egg"], Tags = ["explosive"], Requires = "mine", BasePrice = 40, MaxEffect = 0,
            SpawnItem = "Frag Grenade",
            DescribeLevel = l => $"kills within {2f + 0.5f * l:0.#} m, hurts within {5f + l:0.#} m",
        },
        new GearDef
        {
            Id = "shotgun", Name = "Company Shotgun", Effect = "A shotgun from the Company, with shells.",
            Items = ["Shotgun", "Ammo"], BasePrice = 250, MaxEffect = 1,
            SpawnItem = "Shotgun", SpawnExtra = "Ammo", SpawnExtraCount = 2,
            DescribeLevel = l => "a shotgun and two shells",
        },
        new GearDef
        {
            Id = "smg", Name = "Turret SMG", Effect = "A reprogrammed turret. Low damage, but enemies flinch back. Runs on a battery.",
            Items = ["Shotgun", "Disarmed turret"], Tags = ["electronic"], BasePrice = 150, MaxEffect = 1,
            Battery = 0.04f, Cooldown = 0.15f, ModelFrom = "Turret", Look = "Pro-flashlight", Tint = Color.white,
            DescribeLevel = l => "1 damage a shot, enemies flinch",
        },
        new GearDef
        {
            Id = "arc", Name = "Arc Rifle", Effect = "An electric shot that damages and stuns. Kills small enemies.",
            Items = ["Apparatus"], BasePrice = 200, MaxEffect = 0,
            Battery = 0.12f, Cooldown = 0.8f, Look = "Pro-flashlight", Model = "ArcRifle", ModelTurn = new Vector3(-87f, -90f, 12f), Tint = Color.white,
            DescribeLevel = l => $"{Rules.Whole(1f + l)} damage, stuns {1.5f + 0.5f * l:0.#} s",
        },
        new GearDef
        {
            Id = "shrink", Name = "Shrink Ray", Effect = "Shrinks an enemy to half size: slower, and easy to catch in a Specimen Jar.",
            Items = ["Apparatus", "Magnifying glass"], Tags = ["optics"], Requires = "arc", BasePrice = 220, MaxEffect = 0,
            Battery = 0.2f, Cooldown = 1f, Look = "Pro-flashlight", Model = "ShrinkRay", ModelTurn = new Vector3(-87f, -90f, 12f), Tint = Color.white,
            DescribeLevel = l => $"half size for {15f + 10f * l:0} s",
        },
        new GearDef
        {
            Id = "freeze", Name = "Freeze Ray", Effect = "Each hit chills an enemy and slows it more; enough hits freeze it solid, and a frozen enemy takes double damage.",
            Items = ["Apparatus", "Chemical jug"], Tags = ["chemical"], Requires = "arc", BasePrice = 220, MaxEffect = 0,
            Battery = 0.15f, Cooldown = 0.8f, Look = "Pro-flashlight", Model = "FreezeRay", ModelTurn = new Vector3(87f, 90f, -12f), Tint = new Color(0.55f, 0.8f, 1f),
            DescribeLevel = l => $"{FreezeRay.HitsToFreeze(l)} hits freeze it for {FreezeRay.FrozenSeconds(l):0} s, double damage while frozen",
        },
        new GearDef
        {
            Id = "exo", Name = "Hoarding Exoskeleton", Effect = "What you carry feels lighter.",
            Items = [Specimens.ItemOf("hoarder")], BasePrice = 70, MaxEffect = 0,
            DescribeLevel = l => $"carried weight feels {Mathf.RoundToInt(100f * (1f - Exoskeleton.Mult(l)))}% lighter",
        },
        new GearDef
        {
            Id = "jar", Name = "Specimen Jar", Effect = "Catch a small creature (dead, stunned or shrunk), or take a tissue sample from a living big one.",
            Items = ["Jar of pickles"], BasePrice = 60, MaxEffect = 0, Cooldown = 2f,
            Look = "Jar of pickles", Model = "SpecimenJar",
            DescribeLevel = l => $"reach {Specimens.Reach(l):0.#} m" + (l >= 3f ? ", catches small creatures even awake" : ""),
        },
        new GearDef
        {
            Id = "sporebomb", Name = "Spore Bomb", Effect = "Bursts into a spore cloud. Enemies can't see anyone inside it.",
            Items = [Specimens.ItemOf("spore")], BasePrice = 70, MaxEffect = 0, Cooldown = 20f,
            Look = "Easter egg", Model = "SporeBomb", ModelTurn = new Vector3(-47f, 94f, 82f), Tint = Color.white,
            DescribeLevel = l => $"{Specimens.CloudRadius(l):0} m cloud for {Specimens.CloudSeconds(l):0} s",
        },
        new GearDef
        {
            Id = "slimetrap", Name = "Slime Trap", Effect = "Leaves a sticky puddle that slows enemies down.",
            Items = [Specimens.ItemOf("blob")], BasePrice = 60, MaxEffect = 0, Cooldown = 10f,
            Look = "Jar of pickles", Model = "SlimeTrap", ModelTurn = new Vector3(-87f, 180f, 12f), Tint = Color.white,
            DescribeLevel = l => $"lasts {Specimens.SlimeSeconds(l):0} s",
        },
        new GearDef
        {
            Id = "hook", Name = "Ceiling Hook", Effect = "A short grapple: pulls you up to the ledge or ceiling you're looking at.",
            Items = [Specimens.ItemOf("flea")], BasePrice = 80, MaxEffect = 0, Cooldown = 5f,
            Look = "Spray paint", Model = "GrappleHook", ModelPart = "GrappleClaw",
            DescribeLevel = l => $"reach {Specimens.HookReach(l):0} m",
        },
        new GearDef
        {
            Id = "cloak", Name = "Shade Cloak", Effect = "Enemies can't see you for a short time.",
            Items = [Specimens.ItemOf("bracken")], BasePrice = 120, MaxEffect = 0, Cooldown = 30f,
            Look = "Tragedy", Model = "ShadeCloak", Tint = new Color(0.3f, 0.3f, 0.38f),
            DescribeLevel = l => $"unseen for {Specimens.CloakSeconds(l):0.#} s",
        },
        new GearDef
        {
            Id = "stasis", Name = "Stasis Mine", Effect = "Freezes the first enemy that steps on it.",
            Items = [Specimens.ItemOf("coil")], BasePrice = 90, MaxEffect = 0, Cooldown = 5f,
            Look = "Stun grenade", Model = "StasisMine", Hold = "Easter egg", ModelTurn = new Vector3(36f, -145f, -123f), Tint = Color.white,
            DescribeLevel = l => $"frozen for {Specimens.StasisSeconds(l):0} s",
        },
        new GearDef
        {
            Id = "decoy", Name = "Music Box Decoy", Effect = "Plays a tune that draws enemies to it.",
            Items = [Specimens.ItemOf("jester")], BasePrice = 90, MaxEffect = 0, Cooldown = 20f,
            Look = "Toy robot", Model = "MusicBox", Hold = "Easter egg", ModelTurn = new Vector3(47f, -86f, -82f), Tint = Color.white,
            DescribeLevel = l => $"plays for {Specimens.DecoySeconds(l):0} s",
        },
        new GearDef
        {
            Id = "floatvest", Name = "Float Vest", Effect = "Sink more slowly and hold your breath longer.",
            Items = ["Rubber Ducky", "Plastic fish"], Tags = ["floaty"], BasePrice = 35, MaxEffect = 0,
            DescribeLevel = l => $"sink and lose air {Math.Round(100f * (1f - GearEffects.FloatMult(l)))}% slower",
        },
    ];

    /// <summary>
    /// Keyed by the Norm form of an item name, so "Old phone" and "OLD-PHONE" share one entry. Sets
    /// are unions across the config and every CompanyRnD.json file. Any entry here hides both the
    /// patches and the guessed tags for that item.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> explicitTags = new();

    // Words in an item's name that give it a tag when nothing else does.
    private static readonly Dictionary<string, string[]> guessWords = new()
    {
        ["air"] = ["dryer", "fan", "blower", "thruster", "jetpack", "balloon"],
        ["metal"] = ["metal", "steel", "iron", "sheet", "sign", "bolt", "axle", "pipe", "wrench", "girder"],
        ["soft"] = ["cushion", "pillow", "plush", "fumo", "nesoberi", "paper", "towel", "sock", "blanket"],
        ["disguise"] = ["mask", "costume", "wig", "comedy", "tragedy", "disguise"],
        ["light"] = ["lamp", "lantern", "bulb", "flashlight", "candle", "torch"],
        ["navigation"] = ["compass", "map", "wheel", "globe", "sextant"],
        ["optics"] = ["magnif", "lens", "binocular", "telescope", "spyglass", "glasses"],
        ["floaty"] = ["duck", "float", "buoy", "raft", "inflat", "pool"],
        ["electronic"] = ["remote", "radio", "phone", "circuit", "chip", "battery", "console", "controller"],
        ["noisy"] = ["horn", "bell", "whistle", "siren", "drum", "speaker", "cymbal"],
        ["explosive"] = ["egg", "grenade", "bomb", "dynamite", "nuke", "mine", "explosive", "tnt", "firework"],
        ["chemical"] = ["flask", "chemical", "jug", "vial", "potion", "beaker", "bottle"],
    };

    /// <summary>
    /// Null until the first read of Patches, which fills it from LoadPatches and then keeps it.
    /// </summary>
    private static Dictionary<string, HashSet<string>> patches;
    /// <summary>
    /// Set before parsing starts, so ParseConfigTags does its work at most once per run, even if
    /// the config string yields nothing.
    /// </summary>
    private static bool configParsed;

    /// <summary>
    /// Builds an upgrade entry for a vanilla item. The item itself goes first in Items, followed by
    /// its scrap, so v_boombox gets ["Boombox", "Bell", "Airhorn", ...]. Its single tag lets
    /// unlisted scrap feed it through TagsFor. When describe is null, the level text is the fixed
    /// effect sentence at every level.
    /// </summary>
    private static GearDef V(string id, string item, string tag, string[] scrap, string[] tracks, string effect, Func<float, string> describe) => new()
    {
        Id = id,
        Name = item + " upgrades",
        Vanilla = item,
        VTracks = tracks,
        Items = new[] { item }.Concat(scrap).ToArray(),
        Tags = [tag],
        Effect = effect,
        BasePrice = 0,
        MaxEffect = 0,
        DescribeLevel = describe ?? (l => effect),
    };

    /// <summary>
    /// Deferred LINQ, so Rules.On is checked again each time this is enumerated rather than once.
    /// </summary>
    public static IEnumerable<GearDef> Active => Gear.Where(g => Rules.On(g.Id));

    // the offer tracks for one gear
    public static string[] AllTracks(GearDef g)
    {
        // The checks run in order and the first match wins. This order matches the branches in
        // Summary, apart from robot, which has no branch of its own there.
        if (g.Id == "robot") return ["repair"];
        // Returns the VTracks array given to V, such as ["effect", "cooldown"] for v_shovel.
        if (g.Vanilla != null) return g.VTracks;
        // Battery is checked before SpawnItem and Look. So smg, which also has a Look, gets only
        // effect and cooldown.
        if (g.Battery > 0f) return ["effect", "cooldown"];
        // Spawned items such as hammer, mine, frag and shotgun get effect and yield.
        if (g.SpawnItem != null) return ["effect", "yield"];
        // Held devices with a Look but no Battery, such as recall, jammer or jar, get all four
        // tracks.
        if (g.Look != null) return ["effect", "duration", "yield", "cooldown"];
        // The rest, passive gear such as featherfall, plating or floatvest, get effect and
        // duration.
        return ["effect", "duration"];
    }

    /// <summary>
    /// A track counts only if three things hold. It is one of AllTracks, the gear passes Rules.On,
    /// and Rules.Gain for that track is above zero.
    /// </summary>
    public static bool Has(GearDef g, string track) => AllTracks(g).Contains(track) && Rules.On(g.Id) && Rules.Gain(g.Id, track) > 0;

    // A line describing the gear at its current levels
    public static string Summary(GearDef g, GearProgress p)
    {
        // The effect level is passed through Rules.Effect before DescribeLevel sees it. For
        // example, on a flashlight a value of 3 reads as 100 + 25 * 2 = 150% light.
        string effectText = g.DescribeLevel != null ? g.DescribeLevel(Rules.Effect(g.Id, p.EffectLevel)) : g.Effect;
        // Vanilla upgrades list only the tracks that Has allows. If none pass, the summary is an
        // empty string.
        if (g.Vanilla != null)
        {
            var parts = new List<string>();
            if (Has(g, "effect")) parts.Add(effectText);
            // The shotgun's duration track is its shell count. Every other vanilla item's duration
            // track scales how long it lasts.
            if (Has(g, "duration")) parts.Add(g.Id == "v_shotgun"
                ? $"holds {VanillaUpgrades.Shells(p.DurationLevel)} shells"
                : $"lasts {VanillaUpgrades.Lasts(g, p.DurationLevel):0.#}x as long");
            // TimeShare is turned into a percentage saving, so a share of 0.8 prints "20% faster".
            if (Has(g, "cooldown")) parts.Add($"{Math.Round(100f * (1f - VanillaUpgrades.TimeShare(g, p.CooldownLevel)))}% faster");
            return string.Join(", ", parts);
        }
        else if (g.Battery > 0f) return $"{effectText}, {Weapons.Shots(g, p.CooldownLevel)} shots per charge";
        else if (g.SpawnItem != null)
        {
            // A count of 1 or less is left out, so the line is just the effect text.
            int n = Research.AtATime(g, p);
            return n <= 1 ? effectText : $"{effectText}, {n} at a time";
        }
        else if (g.Look != null)
        {
            // Held devices show four things together: uses, how many can be carried at once, and
            // the recharge in seconds with one decimal.
            return $"{effectText}, {Research.UsesName(g.Id, p.DurationLevel)}, {Research.AtATime(g, p)} at a time, {Research.CooldownFor(g, p.CooldownLevel):0.#} s recharge";
        }
        else return $"{effectText}, lasts {Research.DurationName(g, p.DurationLevel)}{(Rules.IsGlobal(g.Id) ? ", works for the whole crew" : "")}";
    }

    /// <summary>
    /// Returns null for an unknown id. If ids repeated, the first entry in Gear would win.
    /// </summary>
    public static GearDef Get(string id) => Gear.FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// Lowercases, then keeps only letters and digits. Null becomes empty, so "TZP-Inhalant"
    /// becomes "tzpinhalant" and "Stop sign" becomes "stopsign".
    /// </summary>
    public static string Norm(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The item name is normalised, but the tag is only trimmed and lowercased. So " Metal " and
    /// "metal" add the same tag.
    /// </summary>
    private static void AddTag(string item, string tag)
    {
        string key = Norm(item);
        // The new set is stored before the tag is added, so the first tag for an item is not lost.
        if (!explicitTags.TryGetValue(key, out var tags)) explicitTags[key] = tags = new HashSet<string>();
        tags.Add(tag.Trim().ToLowerInvariant());
    }

    // Files that other mods can drop into the plugins folder:
    //   { "items": { "item name": ["tag", ...] } }
    public static void LoadExternalTagFiles(string pluginRoot)
    {
        // A file that fails to read or parse is skipped with a warning; the files after it are
        // still read.
        try
        {
            // Searches every folder under pluginRoot for files named exactly CompanyRnD.json.
            foreach (string path in Directory.GetFiles(pluginRoot, "CompanyRnD.json", SearchOption.AllDirectories))
            {
                ExternalTags data;
                // A read or parse error only skips this file.
                try { data = JsonConvert.DeserializeObject<ExternalTags>(File.ReadAllText(path)); }
                catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read {path}: {e.Message}"); continue; }
                // A file whose JSON is null, or that has no "items" key, adds nothing but is still
                // logged as loaded.
                foreach (var kv in data?.items ?? new Dictionary<string, string[]>())
                {
                    // A file may give the same item as others, and the tags are merged into one
                    // set.
                    foreach (string tag in kv.Value) AddTag(kv.Key, tag);
                }
                // Logged for each file that parsed, whether or not it added tags.
                Plugin.Log.LogInfo($"Loaded research tags from {path}");
            }
        } catch (Exception e)
        {
            // Reached when the directory search itself fails. In that case no files after the
            // failure are read.
            Plugin.Log.LogWarning($"Couldn't read CompanyRnD.json files: {e.Message}");
        }
    }

    // Tags for other mods' scrap, shipped with the plugin and read once.
    public static Dictionary<string, HashSet<string>> Patches => patches ??= LoadPatches();

    /// <summary>
    /// Reads the embedded scrap_patches.json resource. Any failure is logged, and whatever entries
    /// were added before it are returned.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadPatches()
    {
        var result = new Dictionary<string, HashSet<string>>();
        try
        {
            using Stream stream = typeof(Catalog).Assembly.GetManifestResourceStream("CompanyRnD.scrap_patches.json");
            using var reader = new StreamReader(stream);
            // Expected shape: mod name maps to an object of item name to a space-separated tag
            // string.
            var mods = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
            foreach (var mod in mods)
            {
                foreach (var item in mod.Value)
                {
                    // Tags are split on spaces with empty pieces dropped, so "metal  light" gives
                    // {"metal", "light"}. If two mods list items that normalise to the same key,
                    // the later one replaces the earlier set.
                    result[Norm(item.Key)] = new HashSet<string>(item.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
        } catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't read the scrap mod patches: {e.Message}");
        }
        // Never null, so the Patches cache always holds a dictionary after the first read.
        return result;
    }

    // "item=tag,tag;item=tag" from the config, read once.
    private static void ParseConfigTags()
    {
        // The guard plus the flag set on the next line mean later edits to the ExtraTags setting
        // are not re-read in this run.
        if (configParsed) return;
        configParsed = true;
        foreach (string entry in (Plugin.Settings.ExtraTags.Value ?? "").Split(';'))
        {
            // An entry without exactly one '=' is skipped. This includes the empty piece after a
            // trailing ';' and entries such as "a=b=c".
            string[] parts = entry.Split('=');
            if (parts.Length != 2) continue;
            // For example, "Old phone=light, electronic" adds "light" and "electronic" under the
            // key "oldphone".
            foreach (string tag in parts[1].Split(','))
            {
                // Blank tags from ",," or a trailing comma are dropped.
                if (tag.Trim() != "") AddTag(parts[0], tag);
            }
        }
    }

    // Explicit tags first, then the patches, then whatever the item's name suggests.
    public static HashSet<string> TagsFor(string itemName)
    {
        // Parsing happens here, so config tags are in place before the first lookup.
        ParseConfigTags();
        // Returns the stored set itself, not a copy. Explicit tags replace patches and guesses
        // entirely rather than adding to them.
        if (explicitTags.TryGetValue(Norm(itemName), out var tags)) return tags;
        // A patched item also skips the name guessing.
        if (Patches.TryGetValue(Norm(itemName), out var patched)) return patched;
        string n = Norm(itemName);
        // Guesses match substrings of the normalised name, so prefixes like "magnif" and "inflat"
        // work. For example, "Big bolt" becomes "bigbolt", which contains "bolt", giving "metal".
        // "Easter egg" becomes "easteregg", which contains "egg", giving "explosive".
        // ScrapMatch.WordTags gets the raw name and adds its own tags.
        return new HashSet<string>(guessWords.Where(kv => kv.Value.Any(w => n.Contains(w))).Select(kv => kv.Key).Concat(ScrapMatch.WordTags(itemName)));
    }

    /// <summary>
    /// An exact match after Norm on both sides, so case, spaces and punctuation do not matter. A
    /// listed name never counts as a partial match.
    /// </summary>
    public static bool Lists(GearDef g, string itemName)
    {
        string n = Norm(itemName);
        return g.Items.Any(i => Norm(i) == n);
    }

    public static IEnumerable<GearDef> DirectlyFedBy(string itemName)
    {
        HashSet<string> tags = TagsFor(itemName);
        // Only gear passing Rules.On is returned. A gear is included if it lists the item by name
        // or shares at least one tag with it.
        return Active.Where(g => Lists(g, itemName) || tags.Overlaps(g.Tags));
    }

    /// <summary>
    /// Also accepts ScrapMatch.Extra matches. Unlike DirectlyFedBy, it checks the gear given
    /// without filtering by Rules.On.
    /// </summary>
    public static bool Feeds(GearDef g, string itemName) => Lists(g, itemName) || TagsFor(itemName).Overlaps(g.Tags) || ScrapMatch.Extra(itemName).Contains(g);

    /// <summary>
    /// DirectlyFedBy results come first, then the ScrapMatch extras, in that order.
    /// </summary>
    public static IEnumerable<GearDef> GearFedBy(string itemName) => DirectlyFedBy(itemName).Concat(ScrapMatch.Extra(itemName));

    /// <summary>
    /// Mirrors the CompanyRnD.json shape, { "items": { name: [tags] } }, for Json.NET to fill.
    /// </summary>
    private class ExternalTags
    {
        public Dictionary<string, string[]> items;
    }
}
