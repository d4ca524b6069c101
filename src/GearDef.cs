/*
 * Plain data record for one piece of gear: gear with no Vanilla value and an Id other than "robot"
 * can be carried in the shop, and a set SpawnItem becomes its shelf name.
 */
using System;
using UnityEngine;

namespace CompanyRnD;

internal class GearDef
{
    public string Id;
    public string Name;
    public string Effect;
    public int BasePrice;
    public int MaxEffect;
    public Func<float, string> DescribeLevel;
    public string Look;
    /// <summary>
    /// HasCharge treats any value above zero as charge left.
    /// </summary>
    public float Battery;
    public string SpawnItem;
    public string SpawnExtra;
    public int SpawnExtraCount;
    public string Vanilla;
    public string[] VTracks;
    public string Requires;
    public string Model;
    public string Hold;
    public Vector3 ModelTurn;
    public string ModelFrom;
    public string ModelPart;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public string[] Items = new string[0];
    public string[] Tags = new string[0];
    public Color Tint = Color.white;
    public float Cooldown = 10f;
}
