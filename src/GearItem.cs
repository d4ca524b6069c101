using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyRnD;

internal class GearItem : PhysicsProp
{
    public string GearId;
    public float NextUse;
    public int UsesLeft = -1; // -1 means the uses are worked out on the first use
    // state for the relay's marked spot
    public bool HasMark;
    public Vector3 Mark;
    public bool MarkInside;
    internal readonly ExactCharge Exact = new();

    private float cooldownLength = 1f;

    public void StartCooldown(float seconds)
    {
        NextUse = Time.time + seconds;
        // The floor of 0.01 s keeps the divisor in Update above zero when a cooldown of zero
        // seconds is started.
        cooldownLength = Mathf.Max(0.01f, seconds);
    }

    // for items without a battery of their own, the battery bar shows how far the cooldown has run.
    // With no cooldown running the item shows charged.
    public override void Update()
    {
        base.Update();

        var def = Catalog.Get(GearId);
        if (def == null || def.Battery > 0f || insertedBattery == null) return;

        float wait = NextUse - Time.time;
        // For a 10 s cooldown with 4 s left, the bar shows 1 - 4/10 = 0.6.
        insertedBattery.charge = wait > 0f ? Mathf.Clamp01(1f - (wait / cooldownLength)) : 1f;
        insertedBattery.empty = false;
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (!buttonDown) return;
        // Only the owner's copy runs the use, so each press is spent once and not on every client.
        if (playerHeldBy == null || !IsOwner) return; // only the owner's copy uses it
        GearUse.Use(this);
    }

    // the item's own control tips, with a line for the uses left added where that is shown
    public override void SetControlTipsForItem()
    {
        string[] tips = itemProperties?.toolTips ?? new string[0];

        // uses left, only for things that hold a count, and only when the config turns it on
        var def = Catalog.Get(GearId);
        if (Plugin.Settings.ShowUsesLeft.Value && def != null && def.Battery <= 0f)
        {
            // Before the first use, UsesLeft is still -1, so the tip shows the count the first use
            // would work out from the current research.
            int left = Store.S.DebugUnlimited ? int.MaxValue
                     : UsesLeft >= 0 ? UsesLeft
                     : GearUse.UsesFor(GearId, Store.S.Progress(GearId).DurationLevel);
            tips = tips.Concat(new[] { left == int.MaxValue ? "Uses left : unlimited" : $"Uses left : {left}" }).ToArray();
        }

        HUDManager.Instance?.ChangeControlTipMultiple(tips, holdingItem: true, itemProperties);
    }

    // rewrites the control tips, but only when this is the item in the local player's hand
    public void RefreshTips()
    {
        var local = StartOfRound.Instance?.localPlayerController;
        if (local != null && playerHeldBy == local && local.currentlyHeldObjectServer == this)
            SetControlTipsForItem();
    }

    // the uses left are kept with the save
    public override int GetItemDataToSave() => UsesLeft;
    /// <summary>
    /// An unused item saves -1, so after loading it still works out its uses on its first use.
    /// </summary>
    public override void LoadItemSaveData(int saveData) => UsesLeft = saveData;
}
