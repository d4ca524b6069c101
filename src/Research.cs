/*
 * Runs the research robots, production runs and crew gear for the company, with every end date
 * counted in fulfilled quotas. Clients send requests to Handle. Each request that changes saved
 * state ends in a save and then a broadcast, and the others return early. Tick is driven on the
 * host and finishes projects and runs once QuotaReached holds, and it also drops expired
 * quota-based effects. OnFired records the quota count at firing, and AfterFired then holds Tick
 * back until the firing cutscene ends, moving every end quota onto the reset count exactly once.
 * All progress, robots and effects live in the shared Store.S.
 */
using System.Linq;
using UnityEngine;
using Unity.Netcode;

namespace CompanyRnD;

internal static class Research
{
    /// <summary>
    /// Compared against the current level's sceneName; starting, moving, making and taking are only
    /// accepted while this holds.
    /// </summary>
    public const string CompanyScene = "CompanyBuilding";
    /// <summary>
    /// Quota count at or above which a duration counts as permanent; it also closes the duration
    /// track for non-vanilla gear.
    /// </summary>
    public const int Permanent = 11;

    /// <summary>
    /// Falls back to 0 without a TimeOfDay instance, so end quotas computed before the game is
    /// loaded count from the first quota.
    /// </summary>
    public static int QuotaIndex => TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;
    /// <summary>
    /// Shifts FinishQuotaFor by one: at quota index 3, FinishQuotaFor(1) is 3 on an ordinary day
    /// and 4 on the deadline day, and QuotaReached(3) only holds on index 3's deadline day or once
    /// the index passes 3.
    /// </summary>
    public static bool IsDeadlineDay => TimeOfDay.Instance != null && TimeOfDay.Instance.daysUntilDeadline <= 0;
    public static bool AtCompany => StartOfRound.Instance?.currentLevel != null
        && StartOfRound.Instance.currentLevel.sceneName == CompanyScene;

    /// <summary>The quota number something lasting N quotas finishes on; on the deadline day
    /// the count starts from the next one.</summary>
    public static int FinishQuotaFor(int quotas) => QuotaIndex + quotas - 1 + (IsDeadlineDay ? 1 : 0);

    /// <summary>Done once the quota count is past the due one, or on the due one's deadline day.</summary>
    public static bool QuotaReached(int finishQuota) => QuotaIndex > finishQuota
        || (QuotaIndex == finishQuota && IsDeadlineDay);

    /// <summary>Copies of a gear needed to improve a track to the next level, at its rate,
    /// rounded to a whole number of copies, at least one and a million at most.</summary>
    public static int CopiesNeeded(string gearId, string track, int step)
    {
        // The curve is floored at 1, so a zero or negative curve behaves like 1 and costs never
        // shrink as steps rise.
        float perStep = Mathf.Max(1f, Rules.Curve(gearId, track));
        // Geometric growth: step 1 costs perStep^0 = 1 copy, and with a curve of 2, step 4 costs
        // 8; step 0 gives 0.5, which the floor below lifts to 1.
        float copies = Mathf.Pow(perStep, step - 1);
        // Capped at a million before rounding, so a large step can't overflow RoundToInt.
        return Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(1e6f, copies)));
    }

    /// <summary>Requirements that are switched off are skipped: the first enabled one up the
    /// chain has to be unlocked.</summary>
    private static bool RequirementMet(GearDef g)
    {
        string need = g.Requires;
        // A switched-off requirement is replaced by its own requirement until an enabled one or
        // the end of the chain is reached; an unknown id also ends the chain.
        while (need != null && !Rules.On(need))
            need = Catalog.Get(need)?.Requires;
        // No enabled requirement left means nothing blocks the gear.
        return need == null || Store.S.Progress(need).Unlocked;
    }

    /// <summary>
    /// Used both by the start and retarget requests, so a client can't open a track the menus would
    /// hide.
    /// </summary>
    public static bool CanResearch(GearDef g, string track)
    {
        // A missing or switched-off gear has no open tracks at all.
        if (g == null || !Rules.On(g.Id)) return false;
        // The robot entry only ever takes the repair track and never reads progress.
        if (g.Id == "robot") return track == "repair";
        var p = Store.S.Progress(g.Id);

        // Vanilla gear is never unlocked by research; other gear only once, and only with its
        // requirement met.
        if (track == "unlock")
            return g.Vanilla == null && !p.Unlocked && RequirementMet(g);

        // Improving tracks need the gear to be available: vanilla, or unlocked.
        if (g.Vanilla == null && !p.Unlocked) return false;
        if (!Catalog.Has(g, track)) return false;
        switch (track)
        {
            // A MaxEffect of 0 means no cap; otherwise the track closes once the current level's
            // effect reaches the cap.
            case "effect": return g.MaxEffect == 0 || Rules.Effect(g.Id, p.EffectLevel) < g.MaxEffect;
            // A vanilla gear's duration has no cap; everything else stops at permanent.
            case "duration": return g.Vanilla != null || Rules.Steps(g.Id, "duration", p.DurationLevel) < Permanent;
            // Battery gear is improved in shots per charge and is never closed here; other
            // non-vanilla gear closes at the one-second floor, which CooldownFor clamps to.
            case "cooldown": return g.Vanilla != null || g.Battery > 0f
                || CooldownFor(g, p.CooldownLevel) > 1f;   // 1 s is the floor
            // Yield has no cap here.
            default: return true;
        }
    }

    /// <summary>How many you get per purchase.</summary>
    public static int AtATime(GearDef g, GearProgress p) => 1 + ExtraYield(g.Id, p.YieldLevel);

    /// <summary>Whole extra copies from the gear's yield level.</summary>
    private static int ExtraYield(string gearId, int level) => Rules.Whole(Rules.Steps(gearId, "yield", level));

    /// <summary>Seconds between uses at a cooldown level, never under one.</summary>
    public static float CooldownFor(GearDef g, int level)
        => Mathf.Max(1f, (g?.Cooldown ?? 10f) * Mathf.Pow(0.7f, Rules.Steps(g?.Id, "cooldown", level)));

    /// <summary>How long a gear lasts once bought: uses for items without a battery, quotas,
    /// one moon, or permanent for everything else.</summary>
    public static string DurationName(GearDef g, int level)
    {
        // Without a definition the duration is read with a null gear id, as quotas.
        if (g == null) return QuotasName(Quotas(null, level));

        // Gear with a look and no battery is a held item and lasts a number of uses; battery gear
        // and effects last quotas.
        bool item = g.Look != null && g.Battery <= 0f;
        return item ? UsesName(g.Id, level) : QuotasName(Quotas(g.Id, level));
    }

    public static string UsesName(string gearId, int level)
    {
        // int.MaxValue from UsesFor stands for unlimited.
        int uses = GearUse.UsesFor(gearId, level);
        return uses == int.MaxValue ? "unlimited uses" : uses == 1 ? "1 use" : $"{uses} uses";
    }

    private static int Quotas(string gearId, int level) => Rules.Whole(Rules.Steps(gearId, "duration", level));

    /// <summary>
    /// Example: 0 gives "one moon", 3 gives "3 quotas", and 11 or more gives "permanent".
    /// </summary>
    private static string QuotasName(int quotas) => quotas <= 0 ? "one moon"
        : quotas == 1 ? "one quota"
        : quotas >= Permanent ? "permanent"
        : $"{quotas} quotas";

    // ---------------------------------------------------------------- host

    public static void Handle(Request r, ulong sender)
    {
        if (r == null) return;
        var s = Store.S;
        // The host may always command; other players only when AnyoneCanUse is set. Only the cases
        // that test canCommand are limited by it.
        bool canCommand = Plugin.Settings.AnyoneCanUse.Value || sender == NetworkManager.ServerClientId;

        // Cases that return change nothing saved, or persist through their own handlers; cases
        // that break reach the save and broadcast at the end.
        switch (r.Type)
        {
            case "hello":
                Net.SendStateTo(sender);
                return;   // nothing changed: no save, no broadcast

            case "rename":
                // The robot index comes from the client, so every robot case checks it against the
                // list before indexing.
                if (!canCommand || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                string nm = Names.Clean(r.Name);
                // A name that cleans down to nothing gets a random one.
                s.Robots[r.Robot].Name = nm == "" ? Names.Random() : nm;
                break;

            case "start":
            {
                if (!canCommand || !AtCompany || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                var robot = s.Robots[r.Robot];
                if (robot.Busy) return;   // taken since the client last saw it
                var g = Catalog.Get(r.GearId);
                if (g == null) return;
                // The item has to be one the gear accepts and not a weapon copy.
                if (Weapons.IsCopy(r.Item) || !Catalog.Feeds(g, r.Item)) return;
                if (!CanResearch(g, r.Track)) return;

                // Finishes with the current quota, or the next one if it is already the deadline
                // day; cancelling stays allowed until OnShipLeft clears it.
                robot.Current = new Project
                {
                    GearId = g.Id,
                    Track = r.Track,
                    InputItem = r.Item,
                    InputValue = r.Value,
                    Palette = r.Palette,
                    FinishQuota = FinishQuotaFor(1),
                    CancelAllowed = true
                };
                // Each item name is recorded once.
                if (!s.SeenItems.Contains(r.Item)) s.SeenItems.Add(r.Item);

                // Tells the sender to take the item out of that slot; from here on it exists only
                // as the project's InputItem and InputValue.
                Net.ReplyTo(sender, new Reply { Type = "consume", Slot = r.Slot, Item = r.Item });
                Net.NoticeAll($"{robot.Name} started researching {g.Name} ({TrackName(r.Track)}).");
                TestLog.Log("RESEARCH", $"start robot={r.Robot} gear={g.Id} track={r.Track} " +
                    $"item=\"{r.Item}\" finish_quota={robot.Current.FinishQuota}");
                break;
            }

            case "retarget":
            {
                // Switch a running project to another gear or track, keeping the item fed in.
                if (!canCommand || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                var robot = s.Robots[r.Robot];
                var pr = robot.Current;
                var g = Catalog.Get(r.GearId);
                // The kept input item must also feed the new gear; once leaving has locked the
                // project it can't be retargeted, and its FinishQuota stays as it was.
                if (pr == null || !pr.CancelAllowed || g == null || !Catalog.Feeds(g, pr.InputItem)) return;
                if (!CanResearch(g, r.Track)) return;

                pr.GearId = g.Id;
                pr.Track = r.Track;
                TestLog.Log("RESEARCH", $"retarget robot={r.Robot} gear={g.Id} track={r.Track}");
                Net.NoticeAll($"{robot.Name} will research {g.Name} ({TrackName(r.Track)}).", exceptRobot: r.Robot);
                break;
            }

            case "move":
            {
                // Remembers where the robot was placed.
                if (!canCommand || !AtCompany || r.Robot < 0 || r.Robot >= s.Robots.Count || r.Pos == null || r.Pos.Length != 4)
                    return;
                // Pos must hold exactly x, y, z and yaw, in that order.
                var robot = s.Robots[r.Robot];
                robot.Placed = true;
                (robot.X, robot.Y, robot.Z, robot.Yaw) = (r.Pos[0], r.Pos[1], r.Pos[2], r.Pos[3]);
                break;
            }

            case "cancel":
            {
                if (!canCommand || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                var robot = s.Robots[r.Robot];
                // Once leaving has locked the project it can no longer be cancelled.
                if (robot.Current == null || !robot.Current.CancelAllowed) return;

                // The fed item is respawned with its recorded value; if it can't be found nothing
                // spawns, but the project is still dropped.
                var returned = SpawnScrapAtBench(r.Robot, robot.Current.InputItem, robot.Current.InputValue);
                // The grab reply carries the spawned object's network id so the sender can pick it
                // up.
                if (returned != null)
                    Net.ReplyTo(sender, new Reply { Type = "grab", Item = robot.Current.InputItem, NetId = returned.NetworkObjectId });
                Net.NoticeAll($"{robot.Name} stopped researching and returned the {robot.Current.InputItem}.");
                // Cleared only after the notice, which reads the project's item name.
                robot.Current = null;
                break;
            }

            case "make":
            {
                if (!canCommand || !AtCompany || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                var robot = s.Robots[r.Robot];
                var g = Catalog.Get(r.GearId);
                // The robot entry can't be made, and a busy robot takes no run.
                if (robot.Busy || g == null || g.Id == "robot" || !Rules.On(g.Id)) return;
                if (!s.Progress(g.Id).Unlocked) return;

                robot.Making = new Production { GearId = g.Id, FinishQuota = FinishQuotaFor(1) };
                // The count in the notice is worked out now; Tick works it out again at
                // completion, so a change in crew size changes what is delivered.
                Net.NoticeAll($"{robot.Name} is making {g.Name}: {Yield(g.Id)} ready on the deadline day.");
                break;
            }

            case "stopmake":
            {
                if (!canCommand || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                // Nothing to stop means no save or broadcast.
                if (s.Robots[r.Robot].Making == null) return;
                s.Robots[r.Robot].Making = null;
                break;
            }

            case "use":
                // Needs at least x, y and z and an enabled gear; the handler works on its own,
                // with no save here.
                if (r.Pos == null || r.Pos.Length < 3 || !Rules.On(r.GearId)) return;
                GearUse.OnHost(r);
                return;

            case "packup":
                TrapItems.OnHost(r, sender);
                return;

            case "beam":
                // Relayed to everyone only with at least six position values.
                if (r.Pos != null && r.Pos.Length >= 6)
                    Net.NoticeAllRaw(new Reply { Type = "beam", Item = r.GearId, Pos = r.Pos, Slot = r.Slot });
                return;

            case "lamp":
                // Relayed as-is, with Slot carried in NetId and Value in Slot.
                Net.NoticeAllRaw(new Reply { Type = "lamp", NetId = (ulong)r.Slot, Slot = r.Value });
                return;

            case "despawn":
                // Despawns a spawned network object by its id.
                if (ulong.TryParse(r.Name, out ulong despawnId)
                    && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(despawnId, out var despawnObj)
                    && despawnObj.IsSpawned)
                {
                    // Despawns on every client and destroys the object.
                    despawnObj.Despawn(destroy: true);
                    TestLog.Log("RESEARCH", $"despawned id={despawnId}");
                }
                return;

            case "spend":
            {
                // One use of a gear item. Host owns the counter; the reply carries what's left.
                if (!ulong.TryParse(r.Name, out ulong spendId)
                    || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(spendId, out var spendObj))
                    return;
                // The object's id arrives as text in Name.
                var gear = spendObj.GetComponent<GearItem>();
                if (gear == null) return;
                // A negative count means not yet set; it is filled in from the current duration
                // level on the first spend.
                if (gear.UsesLeft < 0)
                    gear.UsesLeft = GearUse.UsesFor(gear.GearId, s.Progress(gear.GearId).DurationLevel);
                // The host's own use was already counted by GearUse on this same copy.
                if (gear.UsesLeft != int.MaxValue && !s.DebugUnlimited && sender != NetworkManager.ServerClientId)
                    gear.UsesLeft = Mathf.Max(0, gear.UsesLeft - 1);
                // Sent to everyone so every client shows the host's count.
                Net.NoticeAllRaw(new Reply { Type = "uses", NetId = spendId, Slot = gear.UsesLeft });
                return;   // not a change to anything saved
            }

            case "take":
            {
                // Takes one finished copy from a robot's bench.
                var takeGear = Catalog.Get(r.GearId);
                // The taker is named by a non-empty player key, which Give matches against
                // players.
                if (takeGear == null || !Rules.On(takeGear.Id) || !AtCompany
                    || string.IsNullOrEmpty(r.Player) || r.Robot < 0 || r.Robot >= s.Robots.Count) return;
                var tp = s.Progress(takeGear.Id);
                var ready = s.Robots[r.Robot].Ready;
                // Ready maps gear ids to finished copies waiting on that robot's bench.
                if (!tp.Unlocked || !ready.TryGetValue(takeGear.Id, out int tkHave) || tkHave <= 0) return;

                // Crew-wide gear is only taken when it improves on what the crew already has.
                if (Rules.IsGlobal(takeGear.Id) && !WouldImprove(r.Player, takeGear))
                {
                    // Refused with a notice to the taker only; the copy stays and nothing is
                    // saved.
                    Net.ReplyTo(sender, new Reply
                    {
                        Type = "notice",
                        Text = $"The crew already has {takeGear.Name}, and it's at least as good. "
                             + "This one stays on the bench for later.",
                    });
                    return;
                }

                // The entry is removed at the last copy, so Ready only holds positive counts.
                if (tkHave == 1) ready.Remove(takeGear.Id); else ready[takeGear.Id] = tkHave - 1;
                Give(r.Player, takeGear, tp);
                Net.ReplyTo(sender, new Reply
                {
                    Type = "notice",
                    Text = $"You took {takeGear.Name} ({DurationName(takeGear, tp.DurationLevel)}).",
                });
                break;
            }

            case "buy":
                // A false result means the purchase changed nothing.
                if (!Shop.Buy(r, sender)) return;
                break;

            case "usekit":
            {
                if (!Kits.OnHost(r, sender)) return;
                break;
            }

            default:
                // Unknown request types are ignored.
                return;
        }

        // Saved first, so the broadcast state matches what was saved.
        Store.Save();
        Net.BroadcastState();
    }

    /// <summary>Item gear is spawned at the player (or the ship when they can't be found);
    /// everything else is given as an effect.</summary>
    private static void Give(string player, GearDef g, GearProgress p)
    {
        // Item gear, or gear that names an item to spawn, is placed in the world; all other gear
        // becomes an effect.
        if (UsableItems.IsItemGear(g.Id) || g.SpawnItem != null)
        {
            // Finds the controlled player whose key matches, then falls back to the ship's
            // elevator, then to the world origin.
            Vector3 at = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(
                x => x != null && x.isPlayerControlled && Effects.PlayerKey(x) == player)?.transform.position
                ?? StartOfRound.Instance?.elevatorTransform.position ?? Vector3.zero;
            // The named item spawns once, followed by SpawnExtraCount copies of SpawnExtra.
            if (g.SpawnItem != null)
            {
                UsableItems.SpawnByName(g.SpawnItem, at);
                for (int i = 0; i < g.SpawnExtraCount; i++) UsableItems.SpawnByName(g.SpawnExtra, at);
            }
            else UsableItems.SpawnFor(g.Id, at);
        }
        else GiveEffect(player, g, p);
    }

    /// <summary>Taking an effect replaces whatever that player had of the same gear.</summary>
    internal static void GiveEffect(string player, GearDef g, GearProgress p)
    {
        var list = Store.S.EffectsOf(player);
        // Keeps at most one effect per gear for the player.
        list.RemoveAll(e => e.GearId == g.Id);
        list.Add(NewEffect(g, p, FinishQuotaFor(1)));
    }

    /// <summary>Would taking it improve on what's already there? Nothing present may be at
    /// least as good in both level and how long it lasts.</summary>
    internal static bool WouldImprove(string player, GearDef g)
    {
        // Compares against an effect made now from NextDeadline. Example: an existing level 2
        // effect until quota 5 (Lasting 1005) blocks a fresh level 2 one until quota 4, but not a
        // fresh level 3 one; a permanent effect blocks any one at the same or lower level.
        var fresh = NewEffect(g, Store.S.Progress(g.Id), Store.S.NextDeadline);
        return !Effects.Affecting(player, g.Id).Any(e => e.Level >= fresh.Level && Lasting(e) >= Lasting(fresh));
    }

    /// <summary>How long an effect has left, on one scale: permanent above all, quota-based
    /// effects above every moon-based one.</summary>
    internal static int Lasting(ActiveEffect e) => e.Permanent ? int.MaxValue
        : e.UntilQuota < 0 ? e.MoonsLeft
        : 1000 + e.UntilQuota;

    private static ActiveEffect NewEffect(GearDef g, GearProgress p, int nextDeadline)
    {
        var e = new ActiveEffect { GearId = g.Id, Level = p.EffectLevel };
        // Three outcomes: permanent, one moon, or a quota end; with next deadline 4 and 3 quotas,
        // UntilQuota is 4 + 3 − 1 = 6.
        int quotas = Quotas(g.Id, p.DurationLevel);
        if (quotas >= Permanent) e.Permanent = true;
        else if (quotas <= 0) e.MoonsLeft = 1;          // one moon
        else e.UntilQuota = nextDeadline + quotas - 1;
        return e;
    }

    // ---------------------------- pricing

    public static int Price(GearDef g, GearProgress p)
        => Mathf.RoundToInt(g.BasePrice
            * (1f + 0.5f * Rules.Steps(g.Id, "duration", p.DurationLevel))
            * Rules.Current.Price
            * (Rules.IsGlobal(g.Id) ? Rules.GlobalPriceNow : 1f));

    // ---------------------------- yield + storage cabinet

    /// <summary>Records the crew size used for pricing.</summary>
    public static void CountPlayers()
    {
        // Host only.
        if (!Net.IsHost || StartOfRound.Instance == null) return;
        // +1 counts the host (connectedPlayersAmount excludes them).
        int seen = StartOfRound.Instance.connectedPlayersAmount + 1;
        TestLog.Log("SHOP", $"players_counted={seen} before={Store.S.PricePlayers}");
        // An unchanged count skips the save and broadcast.
        if (seen == Store.S.PricePlayers) return;
        Store.S.PricePlayers = seen;
        Store.Save();
        Net.BroadcastState();
    }

    /// <summary>
    /// Connected players plus the host, at least 1; it is 1 without a StartOfRound instance.
    /// </summary>
    public static int Yield() => Mathf.Max(1, (StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1));

    public static int Yield(string gearId)
    {
        var g = Catalog.Get(gearId);
        // Crew size plus the extra from the yield level when the gear has a yield track; for
        // example, three players and one extra give 4.
        return Yield() + (g != null && Catalog.Has(g, "yield")
            ? ExtraYield(gearId, Store.S.Progress(gearId).YieldLevel) : 0);
    }

    // ---------------------------- names

    /// <summary>One short sentence on what the next level does here, and how many copies have
    /// been collected toward it.</summary>
    public static string Explain(GearDef g, string track)
    {
        if (track == "repair") return "Turns the broken robot into a new research robot";
        if (track == "unlock") return g.Effect;

        var progress = Store.S.Progress(g.Id);
        int level, copies;
        string what;
        // Maps a level to the text shown for it; the step search below calls it repeatedly.
        System.Func<int, string> describe;

        switch (track)
        {
            case "effect":
                level = progress.EffectLevel; copies = progress.EffectCopies;
                what = "";
                // Describes the effect value at the level, or nothing when the gear has no
                // description.
                describe = l => g.DescribeLevel == null ? "" : g.DescribeLevel(Rules.Effect(g.Id, l));
                // A vanilla gear whose description says nothing new is shown by level instead.
                if (g.Vanilla != null && (describe(level) == "" || describe(level) == g.Effect))
                {
                    // Vanilla gear with no new wording is prefixed with its effect text and shown
                    // by level number.
                    what = g.Effect + " ";
                    describe = l => $"level {l}";
                }
                break;
            case "duration":
                level = progress.DurationLevel; copies = progress.DurationCopies;
                // The shotgun's duration is a shell count, not a multiple.
                if (g.Id == "v_shotgun")
                {
                    what = "Shells it holds: ";
                    describe = l => VanillaUpgrades.Shells(l).ToString();
                }
                else if (g.Vanilla != null)
                {
                    what = "Battery, fuel or contents last (times as long): ";
                    describe = l => $"{VanillaUpgrades.Lasts(g, l):0.##}x";
                }
                else if (g.Look != null)
                {
                    what = "Uses per item: ";
                    describe = l => UsesName(g.Id, l);
                }
                else
                {
                    what = "How long it lasts once bought: ";
                    describe = l => DurationName(g, l);
                }
                break;
            case "yield":
                level = progress.YieldLevel; copies = progress.YieldCopies;
                what = "How many you get per purchase or production run: ";
                // Counts from one copy, as AtATime does, not from the crew size used by Yield.
                describe = l => $"{1 + ExtraYield(g.Id, l)}";
                break;
            case "cooldown":
                level = progress.CooldownLevel; copies = progress.CooldownCopies;
                // Battery gear is described in shots per charge.
                if (g.Battery > 0f)
                {
                    what = "Shots per battery charge: ";
                    describe = l => $"{Weapons.Shots(g, l)}";
                }
                else if (g.Vanilla != null)
                {
                    what = "How much faster it swings, reloads or works: ";
                    // A time share of 0.8 reads as 20% faster.
                    describe = l => $"{100f * (1f - VanillaUpgrades.TimeShare(g, l)):0.#}%";
                }
                else
                {
                    what = "Wait between uses: ";
                    describe = l => $"{CooldownFor(g, l):0.##} s";
                }
                break;
            // Unknown tracks get no explanation.
            default: return "";
        }

        string now = describe(level);   // same words for several steps: read to the first change
        int step = 1;
        while (step < 50 && describe(level + step) == now) step++;
        // Example: if levels 3 and 4 both read "2 quotas" and level 5 reads "3 quotas", step ends
        // at 2 and the text reads "2 quotas -> 3 quotas after 2 steps"; after 49 unchanged levels
        // the search gives up.
        string line = step == 1
            ? $"{what}{now} -> {describe(level + 1)}"
            : step < 50 ? $"{what}{now} -> {describe(level + step)} after {step} steps"
            : $"{what}{now} (a very small step)";

        // The effect track counts from the current level and the others from the next one,
        // matching the need that Complete checks for each track.
        int need = CopiesNeeded(g.Id, track, track == "effect" ? level : level + 1);   // what this purchase goes toward
        // The copy count is only shown when more than one copy is needed.
        return need > 1 ? $"{line} ({copies}/{need} copies so far)" : line;
    }

    public static string TrackName(string t) => t switch
    {
        "unlock" => "unlock",
        "effect" => "improve effect",
        "repair" => "repair",
        "yield" => "improve yield",
        "cooldown" => "improve cooldown",
        _ => "improve duration",
    };

    // ---------------------------------------------------------------- deadline

    public static void Tick()
    {
        // Host only, and nothing finishes until AfterFired has moved end dates onto the reset
        // quota count.
        if (!Net.IsHost || TimeOfDay.Instance == null || !AfterFired()) return;

        // NextDeadline follows FinishQuotaFor(1); a change on its own is enough to save and
        // broadcast.
        bool changed = Store.S.NextDeadline != FinishQuotaFor(1);
        Store.S.NextDeadline = FinishQuotaFor(1);

        // Iterates over a copy because a completed repair adds a robot to the list.
        foreach (var robot in Store.S.Robots.ToList())
        {
            var pr = robot.Current;
            if (pr == null || !QuotaReached(pr.FinishQuota)) continue;
            Complete(robot, pr);
            // Cleared after Complete, which reads the project.
            robot.Current = null;
            changed = true;
        }

        foreach (var robot in Store.S.Robots)
        {
            var m = robot.Making;
            // Looked up before the switched-off check; a null gear leaves the notice without a
            // name.
            var g = m == null ? null : Catalog.Get(m.GearId);
            if (m != null && !Rules.On(m.GearId))
            {
                // The gear was switched off while the run was being made: drop the run.
                robot.Making = null;
                m = null;
                changed = true;
            }
            if (m == null || !QuotaReached(m.FinishQuota)) continue;

            // The yield is taken at completion, so crew size at this moment counts.
            int yield = Yield(m.GearId);
            // Added to any copies already waiting on the bench.
            robot.Ready[m.GearId] = (robot.Ready.TryGetValue(m.GearId, out int have) ? have : 0) + yield;
            Net.NoticeAll($"{robot.Name} made {yield} {g?.Name}. They're on its bench.",
                exceptRobot: Store.S.Robots.IndexOf(robot), celebrateKey: "Celebrate");
            // A repeating run starts again for the next quota; otherwise the robot is freed.
            if (m.Repeat) m.FinishQuota = FinishQuotaFor(1); else robot.Making = null;
            changed = true;
        }

        // Only quota-based effects (UntilQuota of 0 or more) expire here; moon-based ones are
        // counted down in OnShipLeft.
        foreach (var list in Store.S.Players.Values)
            changed |= list.RemoveAll(e => e.UntilQuota >= 0 && QuotaReached(e.UntilQuota)) > 0;

        if (changed) { Store.Save(); Net.BroadcastState(); }
    }

    private static void Complete(Robot robot, Project pr)
    {
        // Taken before a repair appends a robot, so the index is the finishing robot's.
        int robotIndex = Store.S.Robots.IndexOf(robot);

        // A repair adds a new robot and leaves the repairing one and all gear progress unchanged.
        if (pr.Track == "repair")
        {
            var replacement = new Robot
            {
                Name = Names.Random(),
                // The look recorded with the project, or the factory one.
                Palette = string.IsNullOrEmpty(pr.Palette) ? "factory" : pr.Palette,
            };
            Store.S.Robots.Add(replacement);
            Net.NoticeAll($"{robot.Name} repaired the broken robot! Meet {replacement.Name}.",
                exceptRobot: robotIndex, celebrateKey: "Celebrate");
            return;
        }

        var g = Catalog.Get(pr.GearId);
        var p = Store.S.Progress(pr.GearId);

        string effect;
        if (pr.Track == "unlock")
        {
            p.Unlocked = true;
            effect = $"{g.Name} is unlocked";
        }
        else if (pr.Track == "effect")
        {
            // Each finished project adds one copy. With a curve of 2, moving from level 3 needs
            // CopiesNeeded at step 3, that is 4 copies.
            p.EffectCopies++;
            int need = CopiesNeeded(g.Id, "effect", p.EffectLevel);
            // On reaching the need, the level rises and copies reset to zero; since copies grow by
            // one, none are lost.
            if (p.EffectCopies >= need)
            {
                p.EffectLevel++;
                p.EffectCopies = 0;
                effect = $"{g.Name} effect is now level {p.EffectLevel}";
            }
            else effect = $"{g.Name} effect: {p.EffectCopies}/{need} samples toward level {p.EffectLevel + 1}";
        }
        else if (pr.Track == "yield")
        {
            p.YieldCopies++;
            // Counted against the next level, so the first yield level needs perStep^0 = 1 copy.
            int need = CopiesNeeded(g.Id, "yield", p.YieldLevel + 1);
            if (p.YieldCopies >= need)
            {
                p.YieldLevel++;
                p.YieldCopies = 0;
                effect = $"{g.Name} now comes {AtATime(g, p)} at a time";
            }
            else effect = $"{g.Name} yield: {p.YieldCopies}/{need} samples toward +{p.YieldLevel + 1}";
        }
        else if (pr.Track == "cooldown")
        {
            p.CooldownCopies++;
            int need = CopiesNeeded(g.Id, "cooldown", p.CooldownLevel + 1);
            // The wording depends on the kind of gear: shots per charge for battery gear, percent
            // faster for vanilla gear, seconds for the rest.
            if (p.CooldownCopies >= need)
            {
                p.CooldownLevel++;
                p.CooldownCopies = 0;
                // A battery gun's reload isn't a number of seconds, it's its charges; a game tool's is a share of its time.
                effect = g.Battery > 0f
                    ? $"{g.Name} now gets {Weapons.Shots(g, p.CooldownLevel)} shots per charge"
                    : g.Vanilla != null ? $"{g.Name} now {System.Math.Round(100f * (1f - VanillaUpgrades.TimeShare(g, p.CooldownLevel)))}% faster"
                    : $"{g.Name} now recharges in {CooldownFor(g, p.CooldownLevel):0.#} s";
            }
            else effect = g.Battery > 0f
                ? $"{g.Name} battery: {p.CooldownCopies}/{need} samples toward the next level"
                : $"{g.Name} cooldown: {p.CooldownCopies}/{need} samples toward the next level";
        }
        else
        {
            // Any other track is treated as duration.
            p.DurationCopies++;
            int need = CopiesNeeded(g.Id, "duration", p.DurationLevel + 1);
            if (p.DurationCopies >= need)
            {
                p.DurationLevel++;
                p.DurationCopies = 0;
                // Vanilla gear reads as shells or as a multiple; item gear reads as uses, and
                // other gear as quotas.
                effect = g.Vanilla != null ? $"{g.Name} now {(g.Id == "v_shotgun" ? "holds " : "lasts ")}{Lasts(p.DurationLevel)}"
                    : $"{g.Name} now {(UsableItems.IsItemGear(g.Id) ? "has " : "lasts ")}{DurationName(g, p.DurationLevel)}";
            }
            else effect = $"{g.Name} duration: {p.DurationCopies}/{need} samples toward {(g.Vanilla != null ? Lasts(p.DurationLevel + 1) : DurationName(g, p.DurationLevel + 1))}";
            // The game's tools: as `rnd unlocked` shows them, a shell count for the shotgun, times as long for the rest.
            string Lasts(int l) => g.Id == "v_shotgun" ? $"{VanillaUpgrades.Shells(l)} shells" : $"{VanillaUpgrades.Lasts(g, l):0.#}x as long";
        }

        // The robot's index is passed so that robot's own notice is handled apart from the others.
        Net.NoticeAll($"{robot.Name} finished! {effect}.",
            exceptRobot: robotIndex, celebrateKey: "Celebrate");
        TestLog.Log("RESEARCH", $"complete gear={g.Id} track={pr.Track} " +
            $"effect={p.EffectLevel} duration={p.DurationLevel} yield={p.YieldLevel} " +
            $"cooldown={p.CooldownLevel} unlocked={p.Unlocked}");
    }

    // ---------------------------------------------------------------- firing

    /// <summary>Leaving locks running projects against cancelling; leaving a moon also counts
    /// down moon-based effects and drops the ones that ran out.</summary>
    public static void OnShipLeft(bool leftCompany)
    {
        // Host only.
        if (!Net.IsHost) return;

        // Leaving, from a moon or the company, locks every running project against cancelling and
        // retargeting.
        foreach (var r in Store.S.Robots)
            if (r.Current != null) r.Current.CancelAllowed = false;

        // Moon-based effects are only counted down when leaving a moon, not the company.
        if (!leftCompany)
            foreach (var list in Store.S.Players.Values)
            {
                foreach (var e in list)
                    if (e.MoonsLeft > 0) e.MoonsLeft--;
                // Drops effects that are neither permanent nor quota-based once no moons are left;
                // one that starts at 1 goes after a single moon.
                list.RemoveAll(e => !e.Permanent && e.UntilQuota < 0 && e.MoonsLeft <= 0);
            }

        Store.Save();
        Net.BroadcastState();
    }

    /// <summary>True once no firing is pending, or once the firing cutscene is over; end dates
    /// are then moved to the reset quota count.</summary>
    private static bool AfterFired()
    {
        // The quota index at firing; a negative value means no firing is pending.
        int met = Store.S.FiredFrom;
        // Remaining quotas after the reset, never below zero: an end of 7 after firing at 5
        // becomes 2.
        int Left(int end) => Mathf.Max(0, end - met);

        if (met < 0) return true;
        // Waits while the firing cutscene runs, so Tick does nothing until it ends.
        if (StartOfRound.Instance == null || StartOfRound.Instance.firingPlayersCutsceneRunning) return false;

        // Cleared first, so the rebase below happens only once per firing.
        Store.S.FiredFrom = -1;

        // Moved only when firing happened at 0 or the quota counter has actually dropped below the
        // recorded index.
        if (met == 0 || QuotaIndex < met)
        {
            // With Restart, running projects end at quota 0; otherwise they keep their remaining
            // quotas.
            bool restart = Plugin.Settings.FiredResearch.Value == ResearchOnFiring.Restart;
            foreach (var r in Store.S.Robots)
            {
                if (r.Current != null)
                    r.Current.FinishQuota = restart ? 0 : Left(r.Current.FinishQuota);
                if (r.Making != null)
                    r.Making.FinishQuota = Left(r.Making.FinishQuota);
            }
            // Quota-based effects are moved the same way; moon-based ones keep their count.
            foreach (var e in Store.S.Players.Values.SelectMany(l => l))
                if (e.UntilQuota >= 0) e.UntilQuota = Left(e.UntilQuota);
            Plugin.Log.LogInfo($"Fired after {met} quotas: end dates moved to match");
        }
        // Saved and broadcast even when nothing was moved, since FiredFrom changed.
        Store.Save();
        Net.BroadcastState();
        return true;
    }

    public static void OnFired()
    {
        if (!Net.IsHost) return;
        var cfg = Plugin.Settings;

        // Research progress is cleared unless KeepUpgrades is set.
        if (!cfg.KeepUpgrades.Value) Store.S.Gear.Clear();
        // All players' effects are cleared unless KeepGear is set.
        if (!cfg.KeepGear.Value) Store.S.Players.Clear();
        CompanyStorage.OnFired();
        Delivery.OnFired();
        // With Delete, running projects are dropped; otherwise they are kept for AfterFired to
        // move.
        foreach (var r in Store.S.Robots)
            if (r.Current != null && cfg.FiredResearch.Value == ResearchOnFiring.Delete)
                r.Current = null;

        // Recorded so that AfterFired can compute remaining quotas once the counter resets.
        Store.S.FiredFrom = QuotaIndex;
        Store.Save();
        Net.BroadcastState();
    }

    /// <summary>Spawns a scrap item by name at the robot's bench (or above the local player)
    /// with the given value.</summary>
    private static NetworkObject SpawnScrapAtBench(int robot, string itemName, int value)
    {
        // Finds the first item in the game's list with that exact name.
        var prefab = StartOfRound.Instance?.allItemsList?.itemsList?.FirstOrDefault(i => i.itemName == itemName)?.spawnPrefab;
        if (prefab == null) { Plugin.Log.LogWarning("Can't return " + itemName + ": item not found"); return null; }

        // Raised slightly above the bench spot, or above the local player when the robot has no
        // spot.
        var here = (Stations.ScrapSpot(robot) ?? StartOfRound.Instance.localPlayerController.transform.position + Vector3.up) + Vector3.up * 0.1f;
        var obj = Object.Instantiate(prefab, here, Quaternion.identity);
        var grab = obj.GetComponent<GrabbableObject>();
        grab.fallTime = 0f;
        var net = obj.GetComponent<NetworkObject>();
        // With destroyWithScene false, the object isn't despawned when its scene unloads.
        net.Spawn(destroyWithScene: false);
        grab.SetScrapValue(value);
        // Sets the value on the host, then sends it to the clients for this object.
        RoundManager.Instance.SyncScrapValuesClientRpc(new[] { (NetworkObjectReference)net }, new[] { value });
        return net;
    }
}
