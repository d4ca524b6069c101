using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class MultiplayerTests
    {
        private static string FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port.ToString();
        }

        [Fact]
        public void A_second_host_joins_and_its_requests_run_on_the_host()
        {
            string port = FreePort();
            var host = new HostRun();
            var client = new HostRun();
            Directory.CreateDirectory(host.Config);
            Directory.CreateDirectory(client.Config);
            File.WriteAllText(Path.Combine(host.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\n");
            File.WriteAllText(Path.Combine(client.Config, "solnebex.companyrnd.cfg"), "[Gear - Recall Beacon]\nEnabled = false\n");
            var log = new System.Text.StringBuilder();
            host.Start("--listen", port);
            client.Start("--join", port);
            try
            {
                log.Append("H1 " + host.Step("host\nchat crd credits 2000\nchat crd unlock\nchat crd company\nwait 5\n"));
                log.Append("C1 " + client.Step("host\nwait 1\ntype crd store\ntype crd store recall beacon 2\ntype confirm\nwait 1\n"));
                log.Append("C2 " + client.Step("travel experimentation\nland\ngoto 0 -200 0\nshow near\n"));
                string scrap = Regex.Match(client.Output, @"\n(\S[^\n]*?) at [0-9.]+ m").Groups[1].Value;
                log.Append("C3 " + client.Step($"goto {scrap}\ngrab\ngoto 0 0 0\nleave\ntravel company\nland\ngoto bench 1\nslot 2\npress E\npress DownArrow\npress E\nwait 1\npress Escape\nshow tips\nslot 1\nshow tips\npress E\nwait 1\nshow held\n"));
                log.Append("C4 " + client.Step("type crd store float vest\ntype confirm\nwait 1\n"));
                log.Append("H2 " + host.Step("goto bench 1\nshow tips\n"));
            }
            finally
            {
                client.Stop();
                host.Stop();
                File.WriteAllText("/tmp/h19/test.log", log.ToString() + "\n=====HOST\n" + host.Output + "\n=====CLIENT\n" + client.Output);
            }
        }
    }
}
