// Stand-in for the game: its items as plain data (every item src names), for the Host to build.
using System;

/// <summary>
/// The game's own items, one row each: name, item class, scrap or store gear, value range (scrap)
/// or price (gear), weight, two-handed, conductive metal, battery seconds (0: no battery). The
/// numbers are the stand-in's own. OnMoons false: never spawned as scrap on a moon.
/// </summary>
public static class ItemContent
{
    public sealed class Row
    {
        public string Name;
        public Type Kind;
        public bool Scrap;
        public int MinValue, MaxValue, Price;
        public float Weight;
        public bool TwoHanded, Metal;
        public float BatterySeconds;
        public bool OnMoons = true;
    }

    private static Row S(string name, int min, int max, float weight, bool metal = false, bool twoHanded = false, Type kind = null)
    {
        return new Row { Name = name, Kind = kind ?? typeof(PhysicsProp), Scrap = true, MinValue = min, MaxValue = max, Weight = weight, Metal = metal, TwoHanded = twoHanded };
    }

    private static Row G(string name, Type kind, int price, float weight, float battery = 0f, bool metal = false, bool twoHanded = false)
    {
        return new Row { Name = name, Kind = kind, Price = price, Weight = weight, BatterySeconds = battery, Metal = metal, TwoHanded = twoHanded, OnMoons = false };
    }

    public static readonly Row[] All =
    {
        // Store gear.
        G("Shovel", typeof(Shovel), 30, 1.08f, metal: true),
        G("Flashlight", typeof(FlashlightItem), 15, 1f, battery: 120f, metal: true),
        G("Pro-flashlight", typeof(FlashlightItem), 25, 1.05f, battery: 300f, metal: true),
        G("Walkie-talkie", typeof(WalkieTalkie), 15, 1f, battery: 800f, metal: true),
        G("Boombox", typeof(PhysicsProp), 60, 1.15f, battery: 400f, metal: true),
        G("Jetpack", typeof(JetpackItem), 700, 1.5f, battery: 60f, metal: true, twoHanded: true),
        G("Extension ladder", typeof(ExtensionLadderItem), 60, 1.2f, metal: true),
        G("Lockpicker", typeof(LockPicker), 20, 1.15f, metal: true),
        G("TZP-Inhalant", typeof(TetraChemicalItem), 120, 1f),
        G("Radar-booster", typeof(RadarBoosterItem), 60, 1.2f, metal: true),
        G("Spray paint", typeof(SprayPaintItem), 50, 1f, metal: true),
        G("Weed killer", typeof(SprayPaintItem), 25, 1.05f),
        G("Stun grenade", typeof(StunGrenadeItem), 30, 1.05f, metal: true),
        G("Zap gun", typeof(PatcherTool), 400, 1.1f, battery: 20f, metal: true),
        G("Ammo", typeof(PhysicsProp), 0, 1f, metal: true),
        // Scrap that is also a tool.
        S("Shotgun", 30, 90, 1.15f, metal: true, kind: typeof(ShotgunItem)),
        S("Kitchen knife", 35, 70, 1f, metal: true, kind: typeof(KnifeItem)),
        S("Airhorn", 50, 80, 1f, kind: typeof(NoisemakerProp)),
        S("Clown horn", 50, 80, 1f, metal: true, kind: typeof(NoisemakerProp)),
        S("Homemade flashbang", 10, 30, 1.05f, kind: typeof(StunGrenadeItem)),
        S("Body", 5, 5, 1.4f, twoHanded: true, kind: typeof(RagdollGrabbableObject)),
        // Scrap.
        S("Apparatus", 80, 160, 1.3f, metal: true, twoHanded: true),
        S("Bell", 45, 85, 1.3f, metal: true),
        S("Big bolt", 20, 50, 1.2f, metal: true),
        S("Bone", 10, 30, 1f),
        S("Bottles", 40, 70, 1.2f, twoHanded: true),
        S("Brush", 20, 50, 1f),
        S("Candy", 5, 25, 1f),
        S("Cash register", 80, 160, 1.8f, metal: true, twoHanded: true),
        S("Chemical jug", 30, 90, 1.3f, twoHanded: true),
        S("Clock", 30, 60, 1.05f),
        S("Comedy", 30, 60, 1f),
        S("Control pad", 30, 90, 1.2f, metal: true, twoHanded: true),
        S("Cookie pan", 10, 40, 1.1f, metal: true),
        S("Dust pan", 10, 30, 1f),
        S("Ear", 5, 30, 1f),
        S("Easter egg", 10, 40, 1f),
        S("Egg", 10, 30, 1.05f, twoHanded: true),
        S("Egg beater", 10, 40, 1.1f, metal: true),
        S("Fancy lamp", 60, 120, 1.2f, metal: true, twoHanded: true),
        S("Flask", 15, 40, 1.2f),
        S("Foot", 5, 30, 1f),
        S("Garbage lid", 20, 40, 1.1f, metal: true, twoHanded: true),
        S("Gift", 10, 40, 1f),
        S("Gold bar", 100, 200, 1.8f, metal: true),
        S("Golden cup", 40, 80, 1.15f),
        S("Hairdryer", 60, 90, 1.1f),
        S("Hand", 5, 30, 1f),
        S("Heart", 5, 30, 1.05f, twoHanded: true),
        S("Hive", 40, 150, 1.3f, metal: true, twoHanded: true),
        S("Jar of pickles", 30, 60, 1.15f),
        S("Knee", 5, 30, 1f),
        S("Large axle", 35, 70, 1.15f, metal: true, twoHanded: true),
        S("Laser pointer", 30, 90, 1f),
        S("Magic 7 ball", 35, 75, 1.15f),
        S("Magnifying glass", 40, 70, 1.1f),
        S("Metal sheet", 10, 30, 1.1f, metal: true),
        S("Mug", 15, 50, 1.05f),
        S("Old phone", 20, 60, 1.1f),
        S("Painting", 60, 120, 1.3f, twoHanded: true),
        S("Perfume bottle", 45, 95, 1.1f),
        S("Pill bottle", 10, 30, 1f),
        S("Plastic cup", 5, 25, 1f),
        S("Plastic fish", 20, 40, 1f),
        S("Red soda", 20, 60, 1.05f, metal: true),
        S("Remote", 20, 45, 1.05f),
        S("Ribcage", 15, 40, 1.15f, twoHanded: true),
        S("Ring", 50, 110, 1.05f, metal: true),
        S("Rubber Ducky", 5, 25, 1f),
        S("Soccer ball", 20, 40, 1.05f, twoHanded: true),
        S("Steering wheel", 10, 40, 1.1f),
        S("Stop sign", 20, 50, 1.25f, metal: true),
        S("Tea kettle", 30, 70, 1.15f, metal: true),
        S("Teeth", 50, 70, 1f),
        S("Toilet paper", 10, 40, 1.05f, twoHanded: true),
        S("Tongue", 5, 30, 1f),
        S("Toothpaste", 10, 30, 1f),
        S("Toy cube", 20, 45, 1f),
        S("Toy robot", 60, 130, 1.2f, metal: true),
        S("Toy train", 30, 70, 1.1f),
        S("Tragedy", 30, 60, 1f),
        S("V-type engine", 20, 55, 1.2f, metal: true, twoHanded: true),
        S("Whoopie cushion", 5, 20, 1f),
        S("Yield sign", 20, 50, 1.25f, metal: true),
        S("Zed Dog", 30, 70, 1.1f, metal: true),
    };
}
