using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD;

/// <summary>Feather Fall and Plating, applied to the local player: less fall damage and less damage taken.</summary>
internal static class Effects
{
    /// <summary>Fall damage scaled by this. Level 5 and up takes none.</summary>
    public static float FeatherfallMult(float level) => level >= 5f ? 0f : Mathf.Pow(0.6f, level);

    /// <summary>Damage taken, scaled by this.</summary>
    public static float PlatingMult(float level) => Mathf.Pow(0.85f, level);

    /// <summary>The key a player's effects are kept under: their Steam id, or their name without one.</summary>
    public static string PlayerKey(PlayerControllerB p) => p == null ? null : p.playerSteamId != 0 ? p.playerSteamId.ToString() : p.playerUsername;

    /// <summary>The effects of a gear that reach a player: every player's rows of that kind when the gear works
    /// for everyone, otherwise the player's own.</summary>
    public static IEnumerable<ActiveEffect> Affecting(string playerKey, string gearId)
    {
        // Gear that works for everyone counts every player's rows, not just this one's.
        if (Rules.IsGlobal(gearId))
            return Store.S.Players.Values.SelectMany(l => l).Where(e => e.GearId == gearId);
        // A null key or a player with no rows gives nothing.
        return playerKey != null && Store.S.Players.TryGetValue(playerKey, out var list)
            ? list.Where(e => e.GearId == gearId)
            : System.Linq.Enumerable.Empty<ActiveEffect>();
    }

    /// <summary>The strongest level of a gear a player is affected by: a module they carry, or one that works for
    /// everyone. 0 if off or unaffected.</summary>
    public static float LevelOf(PlayerControllerB p, string gearId)
    {
        if (!Rules.On(gearId)) return 0f;
        var key = PlayerKey(p);
        if (key == null) return 0f;
        // DefaultIfEmpty keeps Max from throwing when there are no rows.
        var level = Affecting(key, gearId).Select(e => e.Level).DefaultIfEmpty(0).Max();
        // The highest level is turned into the gear's effect value. Level 0 means unaffected.
        return level > 0 ? Rules.Effect(gearId, level) : 0f;
    }
}

/// <summary>
/// Feather Fall and Plating reduce damage the local player takes. Applied on their owning client, which is the one whose
/// damage is real - so their own falls and hits are lighter, for them and as far as other clients see. Enemies and gear
/// are unchanged.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
internal static class DamagePatch
{
    private static void Prefix(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
    {
        // Other clients' copies of this player are left alone, so damage is cut once.
        if (__instance != GameNetworkManager.Instance?.localPlayerController) return; // only their own client's damage is real

        var mult = 1f;
        // Feather Fall applies to fall damage and to deaths caused by gravity.
        if (fallDamage || causeOfDeath == CauseOfDeath.Gravity)
        {
            var f = Effects.LevelOf(__instance, "featherfall");
            if (f > 0f) mult *= Effects.FeatherfallMult(f);
        }
        var plating = Effects.LevelOf(__instance, "plating");
        if (plating > 0f) mult *= Effects.PlatingMult(plating);

        // The effects multiply. For example, Feather Fall 1 and Plating 1 give 0.6 × 0.85 = 0.51,
        // so 40 damage becomes 20. At Feather Fall 5 and up, falls do nothing. Damage is never
        // raised and never goes below 0.
        if (mult < 1f) damageNumber = Mathf.Max(0, Mathf.RoundToInt(damageNumber * mult));
    }
}
