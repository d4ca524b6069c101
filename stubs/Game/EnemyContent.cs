// Stand-in for the game: its creatures as plain data (every creature src names), for the Host to build.
using System;

/// <summary>
/// The game's own creatures, one row each: the enemyName the game uses, the creature class and its
/// health. Big creatures are the ones src only takes tissue samples from. The numbers are the
/// stand-in's own.
/// </summary>
public static class EnemyContent
{
    public sealed class Row
    {
        public string Name;
        public Type Kind;
        public int HP;
        public bool Big;
    }

    private static Row R(string name, int hp, bool big = false, Type kind = null)
    {
        return new Row { Name = name, Kind = kind ?? typeof(EnemyAI), HP = hp, Big = big };
    }

    public static readonly Row[] All =
    {
        R("Hoarding bug", 2),
        R("Puffer", 3),
        R("Blob", 3),
        R("Centipede", 2),
        R("Flowerman", 3),
        R("Spring", 3),
        R("Jester", 3, kind: typeof(JesterAI)),
        R("Earth Leviathan", 20, big: true),
        R("ForestGiant", 20, big: true),
        R("RadMech", 20, big: true),
        R("MouthDog", 12, big: true),
    };
}
