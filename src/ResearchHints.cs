using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyRnD {
    /// When a new item enters your hand, say which tech it feeds and leave it be until another turns up.
    /// With spoilers on, the hint names the gear it researches into.
    internal static class ResearchHints {
        /// <summary>
        /// Set before any check below, so an item that is skipped stays skipped until the hand
        /// changes.
        /// </summary>
        private static GrabbableObject last;
        private static readonly HashSet<string> shown = new HashSet<string>();

        /// Called a few times a second, so it does nothing until the held item changes.
        public static void Tick(PlayerControllerB p) {
            GrabbableObject held = p == null ? null : p.currentlyHeldObjectServer;
            if (held == last) return;
            last = held;            // every item in hand, once: not twice a second after
            string name = held == null ? null : held.itemProperties?.itemName;
            if (string.IsNullOrEmpty(name) || held is GearItem || held is KitItem || Weapons.IsCopy(name)) return;
            string key = Catalog.Norm(name);
            // Keyed by normalized name and never cleared here, so a second copy of the same item
            // gets no second hint.
            if (shown.Contains(key)) return;

            var targets = Catalog.GearFedBy(name).ToList();
            // Hints only when the item feeds gear of its own or upgrades of the vanilla item it
            // is.
            if (!Catalog.DirectlyFedBy(name).Any(g => g.Vanilla == null || Catalog.Norm(g.Vanilla) == key)) return;
            if (Store.S.SeenItems.Any(x => Catalog.Norm(x) == key)) return;
            shown.Add(key);

            string says;
            // A lone robot target is named even with spoilers off.
            if (!Plugin.Settings.Spoilers.Value && !(targets.Count == 1 && targets[0].Id == "robot")) says = "bring it to a research bench at the Company.";
            else says = "researches into " + string.Join(", ", targets.Select(g => g.Name)) + ".";
            TestLog.Log("HINT", "item=\"" + name + "\"");
            HUDManager.Instance?.DisplayTip("Research this!", name + ": " + says, false, false, "");
        }
    }
}
