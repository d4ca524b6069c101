using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CompanyRnD;

/// <summary>
/// The shop: unlocked gear and the stock upgrades, paid for with the group's credits and
/// delivered by the dropship.
/// </summary>
internal static class Shop
{
    /// <summary>
    /// The most units in one purchase; Buy refuses fewer than 1 or more than this.
    /// </summary>
    public const int MaxAmount = 10;
    internal class Entry { public string Id, Name, About; public int Price; public List<string> Items; }

    public static List<Entry> Entries()
    {
        List<Entry> list = new();
        foreach (GearDef g in Catalog.Active)
            if (g.Id != "robot" && g.Vanilla == null)
            {
                GearProgress p = Store.S.Progress(g.Id);
                if (!p.Unlocked) continue;
                // The price is worked out afresh on every call, which is what Buy compares the
                // buyer's price against.
                list.Add(new Entry { Id = g.Id, Name = g.Name, About = Catalog.Summary(g, p), Price = Research.Price(g, p), Items = ItemsFor(g, p) });
            }

        // The stock upgrades, sold without your improvements.
        foreach ((string name, int price) in VanillaUpgrades.Stock)
            list.Add(new Entry { Id = "stock:" + name, Name = name, About = "Without your upgrades.", Price = price, Items = new List<string> { name } });

        return list;
    }
    /// <summary>What one unit of this gear delivers: its item (and any extras), repeated as many
    /// times as the gear yields at once.</summary>
    private static List<string> ItemsFor(GearDef g, GearProgress p)
    {
        List<string> items = new();
        if (g.SpawnItem != null)
        {
            items.Add(g.SpawnItem);
            for (int i = 0; i < g.SpawnExtraCount; i++) items.Add(g.SpawnExtra);
        }
        else items.Add(UsableItems.IsItemGear(g.Id) ? g.Name : Kits.NameFor(g));

        int each = Catalog.Has(g, "yield") ? Research.AtATime(g, p) : 1;
        // The whole list repeats per unit yielded: item A with one extra B and a yield of 3 gives
        // A, B, A, B, A, B.
        return Enumerable.Repeat(items, each).SelectMany(x => x).ToList();
    }

    public static List<Entry> Find(string typed)
    {
        string q = Catalog.Norm(typed);
        List<Entry> all = Entries();
        // An empty query matches nothing, rather than everything.
        if (q == "") return new List<Entry>();
        // An exact name wins over a prefix match, and a prefix match over a substring match.
        List<Entry> exact = all.Where(e => Catalog.Norm(e.Name) == q).ToList();
        if (exact.Count > 0) return exact;
        List<Entry> starts = all.Where(e => Catalog.Norm(e.Name).StartsWith(q)).ToList();
        return starts.Count > 0 ? starts : all.Where(e => Catalog.Norm(e.Name).Contains(q)).ToList();
    }

    /// <summary>Buys r.Value units of the gear, if the price the buyer saw (r.Slot) still holds and
    /// the group can afford it; the items join the dropship's orders.</summary>
    public static bool Buy(Request r, ulong sender)
    {
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        Entry e = Entries().FirstOrDefault(x => x.Id == r.GearId);
        if (terminal == null || e == null || r.Value < 1 || r.Value > MaxAmount) return false;

        int total = e.Price * r.Value;
        // A mismatch with Slot means the price moved since the buyer saw it; the price is checked
        // before the credits.
        string refused = total != r.Slot ? $"{e.Name}: the price has changed to ${e.Price} each. Nothing was bought."
            : terminal.groupCredits < total ? $"{e.Name}: not enough credits (${terminal.groupCredits} of ${total}). Nothing was bought." : null;
        if (refused != null) { Net.ReplyTo(sender, new Reply { Type = "notice", Text = refused }); return false; }

        TestLog.Log("SHOP", $"buy id={e.Id} amount={r.Value} total={total} credits_before={terminal.groupCredits}", 0f, null);
        terminal.groupCredits -= total;
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        // Each unit adds its full item list: 3 units of [A, B] add six orders.
        for (int i = 0; i < r.Value; i++) Delivery.Orders.AddRange(e.Items);
        Delivery.Changed();
        Net.ReplyTo(sender, new Reply { Type = "notice", Text = $"Ordered {r.Value} x {e.Name} for ${total} (${terminal.groupCredits} left). It's coming by dropship." });
        return true;
    }
}
