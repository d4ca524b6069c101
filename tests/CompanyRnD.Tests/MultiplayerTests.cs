/*
 * Runs two copies of the program over a loopback socket, one listening as host and one joining,
 * each with its own settings file, and drives them step by step. The tests check that on joining,
 * the host's rules and state replace the client's. They check that a client's take, rename, start
 * and buy requests run on the host and are answered back, and that AnyoneCanUse limits a client at
 * the benches. They also check that only a live settings change on the host reaches the client.
 * Both runs are stopped in finally, whatever the assertions do.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class MultiplayerTests
    {
        /// <summary>A host listening on a free loopback port and a second Host joining it, each with its own settings.</summary>
        private static (HostRun host, HostRun client) Pair(string hostCfg, string clientCfg, string hostFirst = "quit\n", bool lethalConfig = false)
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped right
            // away so that the host can listen on that number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string port = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            l.Stop();
            var host = new HostRun();
            var client = new HostRun();
            foreach (var (run, cfg) in new[] { (host, hostCfg), (client, clientCfg) })
            {
                Directory.CreateDirectory(run.Config);
                File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), cfg);
            }
            // hostFirst runs to the end on its own before either side starts, so the listening
            // host begins from what it left behind.
            host.Play(hostFirst);
            string with = lethalConfig ? "--with-lethalconfig" : "";
            // The host starts before the client so the port is listening when the client joins.
            // The LethalConfig switch goes to both sides or to neither.
            host.Start("--listen", port, with);
            client.Start("--join", port, with);
            return (host, client);
        }

        /// <summary>The client lands on a moon of its own world, takes the nearest scrap and brings it to the Company.</summary>
        private static string FetchScrap(HostRun client)
        {
            // The regex takes the name from the first line of show near that ends with a distance
            // in metres.
            string near = client.Step("travel experimentation\nland\ngoto 0 -200 0\nshow near\n");
            string scrap = Regex.Match(near, @"\n(\S[^\n]*?) at [0-9.]+ m").Groups[1].Value;
            return client.Step($"goto {scrap}\ngrab\ngoto 0 0 0\nleave\ntravel company\nland\n");
        }

        /// <summary>
        /// Returns the first word-digits robot name that follows "Tip:", or an empty string when
        /// there is none.
        /// </summary>
        private static string Robot(string tips) => Regex.Match(tips, @"Tip: (\w+-\d+)").Groups[1].Value;

        [Fact]
        public void A_joining_host_gets_rules_and_state_and_its_requests_run_on_the_host()
        {
            // Played first on its own: bench 1 of 2 makes a Featherfall kit, ready on the deadline day three days on.
            var (host, client) = Pair("[Debug]\nCommands = true\n", "[Gear - Recall Beacon]\nEnabled = false\n",
                "host\nchat crd unlock\nchat crd robot\nchat crd company\nwait 5\ngoto bench 1\npress E\npress DownArrow\npress DownArrow\npress DownArrow\npress E\n"
                + string.Concat(Enumerable.Repeat("press Escape\nleave\nchat crd company\nwait 5\n", 3)) + "quit\n");
            // This is the name of the robot that took the Featherfall job, read from everything
            // the host printed.
            string robot = Regex.Match(host.Output, @"(\w+-\d+) is making Featherfall").Groups[1].Value;
            try
            {
                host.Step("host\nchat crd company\nwait 5\n");
                // Hello: the host's rules (the recall beacon on) and its state (everything unlocked) replace the client's own.
                string joined = client.Step("host\nwait 1\ntype crd store\ntype crd store recall beacon\n");
                Assert.Contains("Joined the game on port", joined);
                // $35 and $70 are the host's prices, and the Recall Beacon is for sale even though
                // the client's own settings turned it off.
                Assert.Contains("* Float Vest  $35", joined);
                Assert.Contains("1 x Recall Beacon costs $70", joined);

                FetchScrap(client);
                // Take: the made kit leaves the host's bench for this player, who is told so.
                string took = client.Step("goto bench 1\nlook bench 1\nshow tips\npress E\nwait 1\nshow effects\n");
                Assert.Contains($"1 on {robot}'s bench", took);
                Assert.Contains("You took Featherfall (one moon)", took);
                Assert.Contains("Featherfall", took.Substring(took.IndexOf("> show effects")));
                // Rename (a random name from the bench menu) and start: both run on the host and come back.
                string bench = client.Step("goto bench 2\nslot 2\nshow tips\npress E\npress DownArrow\npress E\nwait 1\npress Escape\nshow tips\nslot 1\npress E\nwait 1\nshow held\n");
                // Matches[1] is the name shown after renaming, while Robot(bench) is the one shown
                // before.
                string renamed = Regex.Matches(bench, @"Tip: (\w+-\d+)")[1].Groups[1].Value;
                Assert.NotEqual(Robot(bench), renamed);
                Assert.Contains(renamed + " started researching", bench);
                Assert.Contains("Your hands are empty.", bench);
                // Buy: the order is paid from the host's credits, and its answer comes back.
                Assert.Contains("Ordered 1 x Float Vest for $35 ($25 left)", client.Step("type crd store float vest\ntype confirm\nwait 1\n"));

                string seen = host.Step("goto bench 2\nshow tips\n");
                Assert.Contains(renamed + " started researching", seen);
                Assert.Contains("Take back : [E]", seen);
                Assert.Contains("credits: 25", seen);
            }
            finally
            {
                client.Stop();
                host.Stop();
            }
        }

        [Fact]
        public void With_AnyoneCanUse_off_the_host_refuses_a_clients_start_cancel_and_rename_but_not_its_own()
        {
            var (host, client) = Pair("[Multiplayer]\nAnyoneCanUse = false\n[Debug]\nCommands = true\n", "");
            const string sample = "look bench 1\n";
            try
            {
                Assert.Contains("started researching", host.Step("host\nchat crd robot\nchat crd scrap\nchat crd company\nwait 5\ngoto Fancy lamp\ngrab\ngoto bench 1\npress E\n"));
                client.Step("host\nwait 1\n");
                FetchScrap(client);
                // The client tries to start research at bench 2, to rename that robot and to
                // cancel the host's research at bench 1.
                string tried = client.Step("goto bench 2\nshow tips\npress E\nwait 1\nshow held\nslot 2\nshow tips\npress E\npress DownArrow\npress E\nwait 1\npress Escape\nshow tips\n"
                    + sample + "press E\nwait 1\n" + sample + "show tips\n");
                Assert.Contains("Prompt: Research : [E]", tried);
                // When the start is refused, the scrap stays in the client's hand and no research
                // starts.
                Assert.Contains("(in hand)", tried);
                Assert.DoesNotContain("started researching", tried);
                var names = Regex.Matches(tried, @"Tip: (\w+-\d+)");
                // The same name before and after the rename attempt shows that the rename was
                // refused.
                Assert.Equal(names[0].Groups[1].Value, names[1].Groups[1].Value);
                Assert.DoesNotContain("stopped researching", tried);
                Assert.Contains("Take back : [E]", tried);

                // The host cancels its own research at bench 1 and renames the robot at bench 2,
                // and both are allowed.
                string own = host.Step(sample + "press E\nwait 1\ngoto bench 2\nslot 2\npress E\npress DownArrow\npress E\nwait 1\npress Escape\nshow tips\n");
                Assert.Contains("stopped researching and returned", own);
                Assert.DoesNotContain("Tip: " + names[0].Groups[1].Value, own);
                // The client hears of the cancellation after a short wait.
                Assert.Contains("stopped researching and returned", client.Step("wait 1\n"));
            }
            finally
            {
                client.Stop();
                host.Stop();
            }
        }

        [Fact]
        public void A_clients_own_settings_leave_the_crews_rules_but_a_live_change_on_the_host_reaches_it()
        {
            // LethalConfig is on for both sides so that the set command can change a setting while
            // the program runs.
            var (host, client) = Pair("[Debug]\nCommands = true\n", "[Debug]\nCommands = true\n", lethalConfig: true);
            const string off = "set Gear - Recall Beacon/Enabled false\n", ask = "type crd store recall beacon\n";
            try
            {
                host.Step("host\nchat crd unlock\n");
                client.Step("host\nwait 1\n");
                // A change on the client only alters its own settings, so the crew's rules still
                // sell the beacon. Only the host's change removes it, and it reaches the client
                // after a short wait.
                Assert.Contains("1 x Recall Beacon costs $70", client.Step(off + ask));
                Assert.Contains("Nothing for sale matches", host.Step(off + ask));
                Assert.Contains("Nothing for sale matches", client.Step("wait 1\n" + ask));
                // Debug commands are the host's alone, whatever the client's own setting says.
                Assert.Contains("Only the host can run debug commands.", client.Step("chat crd credits 999\n"));
            }
            finally
            {
                client.Stop();
                host.Stop();
            }
        }
    }
}
