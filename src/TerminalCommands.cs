/*
 * Adds Company R&D pages and gear orders to the game's terminal through two Harmony patches. A
 * postfix on Start inserts the mod's commands into the text of the "help" keyword's node. A prefix
 * on ParsePlayerSentence reads the typed line off the screen and takes over any sentence whose
 * first word is "rnd" or "crd", returning a freshly built node so the game's own parser is
 * skipped. Orders take two sentences: Order checks the request and stores a pending Request and
 * its confirm node in static fields, then the next sentence is read as CONFIRM or DENY, and
 * Confirm hands the stored request to Net.Send. Pages are built from Store.S save data together
 * with Catalog, Research, Codex and Shop lookups.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CompanyRnD
{
    // The terminal is the UI: RND STORE, RND STATUS, RND UNLOCKED.
    // Patched onto Start so the help text is complete before first use.
    [HarmonyPatch(typeof(Terminal))]
    internal static class TerminalCommands
    {
        /// <summary>
        /// The node shown for the pending order. Parse compares it by reference against the
        /// terminal's current node, and clears it after any sentence that isn't a confirm or deny
        /// answer.
        /// </summary>
        static TerminalNode confirmNode;
        /// <summary>
        /// Pending purchase, overwritten by each order that reaches the confirm step. Confirm sends
        /// whatever is held here.
        /// </summary>
        static Request order;

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        static void AddToHelp(Terminal __instance)
        {
            // The null-conditional chain gives null if the node list, the keyword list or the
            // "help" keyword is missing, and the method then does nothing.
            TerminalNode help = __instance.terminalNodes?.allKeywords
                ?.FirstOrDefault(k => k != null && k.word == "help")?.specialKeywordResult;
            // The marker check stops a second Start on the same help node from inserting the block
            // twice.
            if (help == null || help.displayText.Contains(">CRD STORE")) { return; }
            const string block = ">CRD STORE\nBuy Company R&D gear, delivered by dropship.\n\n"
                + ">RND\nCompany R&D: robots, research and what scrap is for.\n\n";
            // Put the block just before the "[numberOfItemsOnRoute]" placeholder when the help
            // text has one, otherwise append it after trimming trailing newlines.
            int at = help.displayText.IndexOf("[numberOfItemsOnRoute]");
            help.displayText = at >= 0
                ? help.displayText.Insert(at, block)
                : help.displayText.TrimEnd('\n') + "\n\n" + block;
        }

        [HarmonyPrefix]
        [HarmonyPatch("ParsePlayerSentence")]
        static bool Parse(Terminal __instance, ref TerminalNode __result)
        {
            // Read what was actually typed off the screen.
            string screen = __instance.screenText?.text;
            // textAdded is the number of characters typed since the screen was last set. With
            // nothing typed, or a count longer than the screen, returning true lets the game's
            // parser run unchanged.
            if (screen == null || __instance.textAdded <= 0 || screen.Length < __instance.textAdded) { return true; }
            // Take the last textAdded characters, trimmed and lowercased. For example, a screen
            // ending in "RND Status " with textAdded 11 gives "rnd status".
            string typed = screen.Substring(screen.Length - __instance.textAdded).Trim().ToLowerInvariant();

            // Confirm or deny step of an order.
            if (confirmNode != null && __instance.currentNode == confirmNode && typed != "")
            {
                // Any prefix of the word counts, so "c", "con" and "confirm" all confirm. The
                // typed != "" guard above matters because the empty string is a prefix of every
                // word. Returning false skips the game's parser.
                if ("confirm".StartsWith(typed)) { __result = Node(Confirm()); confirmNode = null; return false; }
                if ("deny".StartsWith(typed)) { __result = Node("Order cancelled."); confirmNode = null; return false; }
            }
            // Any other input drops the pending confirmation, so a later "c" can't send an old
            // order.
            confirmNode = null;

            string[] args = typed.Split(' ');
            string verb = args[0];
            // The verb is the first space-separated word, so "rndstatus" is left to the game.
            if (verb != "rnd" && verb != "crd") { return true; }
            // Substring(3) works because both verbs are three letters long: "crd store shovel 2"
            // gives "store shovel 2".
            string sub = typed.Substring(3).Trim();
            // The trailing space separates an order from a bare "store", which falls through to
            // Page and shows the store listing.
            if (sub.StartsWith("store "))
            {
                __result = Order(__instance, sub.Substring(6).Trim());
                return false;
            }
            // Every other subcommand, including unknown or empty ones, gets a page. Unknown ones
            // show the menu.
            __result = Node(Page(sub));
            return false;
        }

        /// <summary>"name amount" puts the amount at the end. Buy it once if written "name".</summary>
        static TerminalNode Order(Terminal term, string what)
        {
            // An amount is taken only from a final word that parses as an integer. "shovel kit 3"
            // becomes amount 3 for "shovel kit". A lone "3" has no space before it, so it stays
            // the name, with amount 1.
            int amount = 1;
            int space = what.LastIndexOf(' ');
            if (space > 0 && int.TryParse(what.Substring(space + 1), out int n))
            {
                amount = n;
                what = what.Substring(0, space);
            }
            TestLog.Log("TERMINAL", $"order=\"{what}\" amount={amount}");
            // Zero and negative amounts such as "kit -2" parse but are rejected here, as are
            // amounts above Shop.MaxAmount.
            if (amount < 1 || amount > Shop.MaxAmount)
            {
                return Node($"You can order 1 to {Shop.MaxAmount} at a time.");
            }
            // Shop.Find may return no match, one match or several. Only a single match goes on to
            // pricing.
            List<Shop.Entry> found = Shop.Find(what);
            if (found.Count == 0) { return Node($"Nothing for sale matches \"{what}\".\n\nType CRD STORE for the list."); }
            if (found.Count > 1)
            {
                return Node($"Which one?\n\n{string.Join("\n", found.Select(e => $"* {e.Name}"))}\n\nType CRD STORE and more of its name.");
            }
            Shop.Entry entry = found[0];
            // Price times amount, e.g. 60 x 3 = 180, checked against the crew's current credits.
            // Nothing is deducted here.
            int total = entry.Price * amount;
            if (term.groupCredits < total)
            {
                return Node($"You can't afford that.\n{amount} x {entry.Name} costs ${total}. You have ${term.groupCredits}.");
            }
            // The request carries the amount in Value and the total cost in Slot.
            order = new Request { Type = "buy", GearId = entry.Id, Value = amount, Slot = total };
            // Total delivered items, e.g. an entry of 2 items ordered 3 times gives 6, with the
            // plural chosen from that count.
            int items = entry.Items.Count * amount;
            confirmNode = Node($"Order {amount} x {entry.Name}?\nTotal: ${total} of your ${term.groupCredits}.\n{entry.About}\n"
                + $"{items} item{(items == 1 ? "" : "s")}, delivered by dropship.\n\nPlease CONFIRM or DENY.");
            // Parse only treats the next input as an answer while the terminal's current node is
            // this same object.
            return confirmNode;
        }

        static string Confirm()
        {
            // Sends the most recently stored order. The message promises a later confirmation
            // because the result isn't known here.
            Net.Send(order);
            return "Order sent. You'll see a message when it goes through.\n\nIt comes by dropship once you're landed on a moon.";
        }

        static string StorePage()
        {
            StringBuilder sb = new StringBuilder();
            // Page has no terminal reference, so credits are read from the first Terminal found,
            // shown as 0 when there is none.
            Terminal t = Object.FindObjectOfType<Terminal>();
            sb.AppendLine("COMPANY R&D STORE\n");
            // The on-the-way count is shown only when it is positive.
            sb.AppendLine($"Credits: ${(t != null ? t.groupCredits : 0)}" + (Store.S.OnTheWay > 0 ? $"   On the way: {Store.S.OnTheWay}" : "") + "\n");
            List<Shop.Entry> entries = Shop.Entries();
            foreach (Shop.Entry e in entries)
            {
                sb.AppendLine($"* {e.Name}  ${e.Price}" + (e.Items.Count > 1 ? $"  ({e.Items.Count} items)" : ""));
                sb.AppendLine("  " + e.About);
            }
            // With nothing for sale the page ends early, without the ordering hints.
            if (entries.Count == 0) { sb.AppendLine("Nothing for sale yet. Unlock gear by researching scrap at a bench."); return sb.ToString().TrimEnd(); }
            // The multiplier note appears only when a listed entry is whole-crew gear and the
            // multiplier isn't 1. The player count shown is never below 1.
            if (entries.Any(e => Rules.IsGlobal(e.Id)) && Rules.GlobalPriceNow != 1f)
            {
                int n = Mathf.Max(1, Store.S.PricePlayers);
                sb.AppendLine($"\nWhole-crew upgrades cost {Rules.GlobalPriceNow:0.##}x" + (Rules.Current.GlobalPerPlayer ? $" ({n} player{(n == 1 ? "" : "s")} at the last landing or takeoff)." : "."));
            }
            sb.AppendLine("\nTo order: CRD STORE <name> <amount>");
            sb.AppendLine("Passive gear comes as a kit: pick it up and use it.");
            sb.AppendLine("Robots can make any gear you've unlocked for free.");
            return sb.ToString().TrimEnd();
        }

        static TerminalNode Node(string text)
        {
            // Every call creates a new node, which is why the confirm node can be matched by
            // reference. clearPreviousText makes each page replace the screen.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text + "\n\n";
            node.clearPreviousText = true;
            node.maxCharactersToType = 35;
            return node;
        }

        static string Page(string sub)
        {
            TestLog.Log("TERMINAL", $"page=\"rnd {sub}\"");
            // The store page builds its own text, so it is handled before the switch.
            if (sub == "store") { return StorePage(); }
            SaveState s = Store.S;
            StringBuilder sb = new StringBuilder();
            switch (sub)
            {
                case "status":
                    {
                        sb.AppendLine("COMPANY R&D: ROBOTS\n");
                        foreach (Robot r in s.Robots)
                        {
                            if (r.Making != null)
                            {
                                sb.AppendLine($"* {r.Name}: making {Catalog.Get(r.Making.GearId)?.Name} ({Research.Yield(r.Making.GearId)} per run)");
                            }
                            else if (r.Current == null) { sb.AppendLine($"* {r.Name}: idle"); }
                            else
                            {
                                GearDef def = Catalog.Get(r.Current.GearId);
                                // Deadlines left, floored at 0. FinishQuota 5 at QuotaIndex 3
                                // gives 2, shown as "in 3 deadline days". 0 means this quota's
                                // deadline day.
                                int left = Mathf.Max(0, r.Current.FinishQuota - Research.QuotaIndex);
                                sb.AppendLine($"* {r.Name}: {def?.Name} ({Research.TrackName(r.Current.Track)})");
                                sb.AppendLine($"  using {r.Current.InputItem}, done {(left == 0 ? "this quota's deadline day" : $"in {left + 1} deadline days")}");
                            }
                        }
                        // Flatten every robot's Ready map, keeping only positive counts for gear
                        // that Rules.On allows, and tag each with its robot's name.
                        List<string> waiting = s.Robots.SelectMany(rb => rb.Ready
                            .Where(kv => kv.Value > 0 && Rules.On(kv.Key))
                            .Select(kv => $"{Catalog.Get(kv.Key)?.Name} x{kv.Value} ({rb.Name})")).ToList();
                        sb.AppendLine(waiting.Count > 0 ? "\nReady to take: " + string.Join(", ", waiting) : "\nNothing made and waiting yet.");
                        sb.AppendLine("Research and making are started at a bench on the Company moon.");
                        break;
                    }
                case "unlocked":
                    {
                        sb.AppendLine("COMPANY R&D: UNLOCKED\n");
                        bool any = false;
                        foreach (GearDef g in Catalog.Active)
                        {
                            // Vanilla gear is listed only once it is past its starting levels:
                            // effect above 1, or any duration or cooldown level. It never reaches
                            // the unlocked listing below.
                            GearProgress p = s.Progress(g.Id);
                            if (g.Vanilla != null)
                            {
                                // Upgrades of things you already had from the start.
                                if (p.EffectLevel > 1 || p.DurationLevel != 0 || p.CooldownLevel != 0)
                                {
                                    any = true;
                                    sb.AppendLine($"* {g.Vanilla} (upgraded)");
                                    sb.AppendLine("  " + Catalog.Summary(g, p));
                                }
                                continue;
                            }
                            if (!p.Unlocked) { continue; }
                            any = true;
                            // The ready count adds up copies waiting on every robot.
                            int ready = s.Robots.Sum(rb => rb.Ready.TryGetValue(g.Id, out int n) ? n : 0);
                            sb.AppendLine($"* {g.Name}  ${Research.Price(g, p)}" + (ready > 0 ? $"  ({ready} ready, free)" : ""));
                            sb.AppendLine("  " + Catalog.Summary(g, p));
                            sb.AppendLine($"  effect level {p.EffectLevel} ({p.EffectCopies}/{Research.CopiesNeeded(g.Id, "effect", p.EffectLevel)} to next)");
                        }
                        if (!any) { sb.AppendLine("Nothing yet. Bring scrap to a research bench."); }
                        else { sb.AppendLine("\nBuy gear with CRD STORE, or have a robot make it for free at its bench on the Company moon."); }
                        break;
                    }
                case "items":
                    {
                        bool spoil = Plugin.Settings.Spoilers.Value;
                        sb.AppendLine("COMPANY R&D: SCRAP -> RESEARCH\n");
                        // Rows join catalog items with seen items, merge spellings that
                        // Catalog.Norm makes equal (keeping the first), and sort them.
                        List<string> rows = Catalog.Active.SelectMany(g => g.Items)
                            .Concat(s.SeenItems).GroupBy(Catalog.Norm).Select(grp => grp.First()).OrderBy(x => x).ToList();
                        int secret = 0; int shown = 0;
                        foreach (string item in rows)
                        {
                            List<GearDef> gears = Catalog.GearFedBy(item).ToList();
                            if (gears.Count == 0) { continue; }
                            // Without spoilers, unseen items are only counted toward the "more to
                            // discover" line. Items that feed no gear are skipped before this.
                            if (!spoil && !s.SeenItems.Any(x => Catalog.Norm(x) == Catalog.Norm(item))) { secret++; continue; }
                            shown++;
                            sb.AppendLine($"* {item}");
                            sb.AppendLine("  found on: " + Codex.WhereLine(item, 3));
                            foreach (GearDef g in gears) { sb.AppendLine($"  -> {g.Name}: {g.Effect}"); }
                        }
                        if (spoil)
                        {
                            foreach (GearDef g in Catalog.Active.Where(g => g.Tags.Length > 0))
                            { sb.AppendLine($"* any [{string.Join(", ", g.Tags)}] scrap\n  -> {g.Name}: {g.Effect}"); }
                        }
                        if (shown == 0 && !spoil) { sb.AppendLine("Nothing discovered yet."); }
                        if (!spoil) { sb.AppendLine(secret > 0 ? $"\n{secret} more to discover. Hold scrap at a bench to find out." : "\nYou've found them all."); }
                        break;
                    }
                case "moons":
                    {
                        bool spoil = Plugin.Settings.Spoilers.Value;
                        sb.AppendLine("COMPANY R&D: RESEARCH SCRAP BY MOON\n");
                        // With no StartOfRound instance the loop has nothing to do. The Company
                        // moon is skipped by scene name.
                        foreach (SelectableLevel level in StartOfRound.Instance?.levels ?? new SelectableLevel[0])
                        {
                            if (level == null || level.sceneName == Research.CompanyScene) { continue; }
                            List<(string item, float pct)> all = Codex.OnMoon(level);
                            if (all.Count == 0) { continue; }
                            // All known items are kept but only the first five are printed, while
                            // hidden counts only unknown ones. Seven items with one unknown print
                            // five names plus ", 1 undiscovered".
                            List<(string item, float pct)> known = all.Where(f => spoil || s.SeenItems.Any(x => Catalog.Norm(x) == Catalog.Norm(f.item))).ToList();
                            int hidden = all.Count - known.Count;
                            sb.AppendLine($"* {Codex.MoonName(level)}: " +
                                (known.Count > 0 ? string.Join(", ", known.Take(5).Select(f => $"{f.item} {f.pct:0.#}%")) : "")
                                + (hidden > 0 ? $"{(known.Count > 0 ? ", " : "")}{hidden} undiscovered" : ""));
                        }
                        sb.AppendLine("\nPercent = that item's share of the moon's scrap.");
                        break;
                    }
                case "collection":
                    {
                        sb.Append(Codex.Collection());
                        break;
                    }
                default:
                    // The codex takes an argument, so it is matched here rather than as a case
                    // label.
                    if (sub == "codex" || sub.StartsWith("codex "))
                    {
                        // Bare "codex" is five characters and gives an empty query. With "codex "
                        // the query starts after the space.
                        string query = sub.Length > 5 ? sub.Substring(6).Trim() : "";
                        // The robot entry is always readable. Other entries need unlocking unless
                        // spoilers are on.
                        List<GearDef> open = Catalog.Active.Where(g => s.Progress(g.Id).Unlocked || g.Id == "robot" || Plugin.Settings.Spoilers.Value).ToList();
                        if (query == "")
                        {
                            sb.AppendLine("COMPANY R&D: CODEX\n");
                            foreach (GearDef g in open) { sb.AppendLine($"* {g.Name}"); }
                            sb.AppendLine("\nType RND CODEX <name> to read an entry. Entries appear as gear is unlocked.");
                        }
                        else
                        {
                            // A name prefix or exact id wins first, and only then is any entry
                            // whose name contains the query used.
                            GearDef g = open.FirstOrDefault(x => x.Name.ToLowerInvariant().StartsWith(query) || x.Id == query)
                                ?? open.FirstOrDefault(x => x.Name.ToLowerInvariant().Contains(query));
                            if (g == null) { sb.AppendLine($"No unlocked entry matches \"{query}\"."); break; }
                            sb.AppendLine($"CODEX: {g.Name.ToUpperInvariant()}\n");
                            sb.AppendLine(g.Effect);
                            string note = Codex.For(g.Id);
                            if (note != "") { sb.AppendLine("\n" + note); }
                            sb.AppendLine("\nResearched from: " + string.Join(", ", g.Items.Concat(g.Tags.Select(t => $"any [{t}] scrap"))));
                        }
                        break;
                    }
                    // Menu for an empty or unrecognised subcommand.
                    sb.AppendLine("COMPANY R&D\n");
                    sb.AppendLine(">CRD STORE\nBuy gear, delivered by dropship.\n");
                    sb.AppendLine(">RND STATUS\nYour research robots and what they're working on.\n");
                    sb.AppendLine(">RND UNLOCKED\nGear you've researched, with level and duration.\n");
                    sb.AppendLine(">RND ITEMS\nWhich scrap researches into what, and where it's found.\n");
                    sb.AppendLine(">RND MOONS\nWhich moons hold research scrap.\n");
                    sb.AppendLine(">RND CODEX\nNotes on each piece of gear.\n");
                    sb.AppendLine(">RND COLLECTION\nThe creatures you've researched.");
                    break;
            }
            // Trailing newlines are trimmed here because Node adds its own two.
            return sb.ToString().TrimEnd();
        }
    }
}
