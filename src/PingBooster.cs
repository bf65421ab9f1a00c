/*
 * Tunes the machine's network path by timing DNS lookups and host pings, then applies the choice
 * through Windows command-line tools run as hidden child processes. Each public method moves its
 * blocking work onto Task.Run, waits for every process it starts to exit, and swallows exceptions,
 * so callers get default values rather than errors. The host returned by
 * FindBestFortniteServerAsync feeds EnforceFortniteServerRulesAsync, whose per-address block rules
 * RemoveFortniteServerRulesAsync clears by their shared name prefix. SetDnsAsync returns the
 * adapter name that RevertDnsAsync needs, and RevertDnsAsync also deletes the rule
 * ApplyGeoFilterAsync creates.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Linq;

namespace FORTNITE_OPTIMIZER
{
    public static class PingBooster
    {
        /// <summary>
        /// Resolvers probed in dictionary order by FindBestDnsAsync; each value is passed to
        /// nslookup as its server argument and is what that method returns.
        /// </summary>
        private static readonly Dictionary<string, string> DnsServers = new()
        {
            { "Cloudflare", "1.1.1.1" },
            { "Google", "8.8.8.8" },
            { "Quad9", "9.9.9.9" },
            { "OpenDNS", "208.67.222.222" }
        };

        public static async Task<string> FindBestDnsAsync()
        {
            string bestName = "Cloudflare";
            string bestIp = "1.1.1.1";
            long bestTime = long.MaxValue;

            // The loop runs sequentially on one pool thread, so the captured best values need no
            // lock, unlike the parallel ping search below.
            await Task.Run(() =>
            {
                string targetHost = "qosping-aws-eu-west-3.epicgames.com";
                
                foreach (var kvp in DnsServers)
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        ProcessStartInfo psi = new ProcessStartInfo("nslookup", $"{targetHost} {kvp.Value}")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                        };
                        using (Process? p = Process.Start(psi))
                        {
                            // Output is redirected but never read; WaitForExit blocks until
                            // nslookup finishes, and a null process means the stopwatch times only
                            // the start attempt.
                            p?.WaitForExit();
                        }
                        sw.Stop();
                        
                        if (sw.ElapsedMilliseconds < bestTime)
                        {
                            bestTime = sw.ElapsedMilliseconds;
                            bestName = kvp.Key;
                            bestIp = kvp.Value;
                        }
                    }
                    catch { }
                }
            });

            return bestIp;
        }

        /// <summary>
        /// Pings every region host concurrently and keeps the lowest positive round-trip time.
        /// Because bestPing starts at 999, only replies faster than 999 ms can win, so 999 in the
        /// result means no usable reply. The 1000 ms timeout per Send bounds how long each host can
        /// hold up the search.
        /// </summary>
        public static async Task<(string BestServerName, string BestHost, long BestPing)> FindBestFortniteServerAsync()
        {
            var servers = new Dictionary<string, string>
            {
                { "Europa (AWS Paris)", "qosping-aws-eu-west-3.epicgames.com" },
                { "Europa (AWS Frankfurt)", "qosping-aws-eu-central-1.epicgames.com" },
                { "Europa (AWS London)", "qosping-aws-eu-west-2.epicgames.com" },
                { "EE.UU. Este (AWS Virginia)", "qosping-aws-us-east-1.epicgames.com" },
                { "EE.UU. Este (AWS Ohio)", "qosping-aws-us-east-2.epicgames.com" },
                { "EE.UU. Oeste (AWS California)", "qosping-aws-us-west-1.epicgames.com" },
                { "EE.UU. Oeste (AWS Oregon)", "qosping-aws-us-west-2.epicgames.com" },
                { "Sudamérica (AWS São Paulo)", "qosping-aws-sa-east-1.epicgames.com" }
            };

            string bestServer = "Desconocido";
            string bestHost = "qosping-aws-eu-west-3.epicgames.com"; 
            long bestPing = 999; // 999 represents no valid explicit ping reply

            await Task.Run(() =>
            {
                // The ForEach body runs on several threads, so the three best values are compared
                // and written only under this lock, keeping name, host and ping consistent with
                // each other.
                object lockObj = new object();
                
                Parallel.ForEach(servers, server =>
                {
                    try
                    {
                        Ping pinger = new Ping();
                        PingReply reply = pinger.Send(server.Value, 1000); // 1 second hard timeout per host
                        
                        // A zero RoundtripTime is discarded along with failed statuses, so a host
                        // reporting 0 ms never wins.
                        if (reply != null && reply.Status == IPStatus.Success && reply.RoundtripTime > 0)
                        {
                            lock (lockObj)
                            {
                                if (reply.RoundtripTime < bestPing)
                                {
                                    bestPing = reply.RoundtripTime;
                                    bestServer = server.Key;
                                    bestHost = server.Value;
                                }
                            }
                        }
                    }
                    catch { }
                });

                // Fallback if no host answered: default host, no measured ping (stays 999)
                if (bestPing == 999)
                {
                    // This label differs from the dictionary key, so callers can tell a measured
                    // Paris win from this default.
                    bestServer = "Europa (AWS París, sin respuesta)";
                    bestHost = "qosping-aws-eu-west-3.epicgames.com";
                }
            });

            return (bestServer, bestHost, bestPing);
        }

        /// <summary>
        /// Blocks outbound traffic to every address currently resolved for the three listed hosts
        /// except bestHost. A bestHost outside this list leaves all three hosts blocked. Each
        /// address gets its own rule, deleted before being added so repeated runs do not stack
        /// rules under the same name.
        /// </summary>
        public static async Task EnforceFortniteServerRulesAsync(string bestHost)
        {
            var allHosts = new List<string>
            {
                "qosping-aws-eu-west-3.epicgames.com",
                "qosping-aws-eu-central-1.epicgames.com",
                "qosping-aws-eu-west-2.epicgames.com"
            };

            await Task.Run(() =>
            {
                foreach (var host in allHosts)
                {
                    if (host == bestHost) continue;

                    try
                    {
                        // A resolution failure throws here and skips only this host, because the
                        // try sits inside the loop.
                        var addresses = Dns.GetHostAddresses(host);
                        foreach (var addr in addresses)
                        {
                            string ruleName = $"FortniteOptimizer_Block_{addr}";

                            // Delete old rule if exists
                            ProcessStartInfo psiDel = new ProcessStartInfo("netsh", $"advfirewall firewall delete rule name=\"{ruleName}\"")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false
                            };
                            Process.Start(psiDel)?.WaitForExit();

                            // Add new block
                            ProcessStartInfo psiAdd = new ProcessStartInfo("netsh", $"advfirewall firewall add rule name=\"{ruleName}\" dir=out action=block remoteip={addr}")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false
                            };
                            Process.Start(psiAdd)?.WaitForExit();
                        }
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Clears the per-address block rules in two passes: a PowerShell wildcard removal by
        /// display name, then a cmd loop over the netsh rule listing. Both passes run even when the
        /// first has already removed everything, but a failure to start the first skips the second
        /// because they share one try.
        /// </summary>
        public static async Task RemoveFortniteServerRulesAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    ProcessStartInfo psiDel = new ProcessStartInfo("powershell", "-NoProfile -Command \"Remove-NetFirewallRule -DisplayName 'FortniteOptimizer_Block_*'\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process.Start(psiDel)?.WaitForExit();
                    
                    // Fallback command to bulk delete
                    ProcessStartInfo psiFallback = new ProcessStartInfo("cmd", "/c FOR /F \"tokens=1,* delims=:\" %i IN ('netsh advfirewall firewall show rule name^=all ^| findstr FortniteOptimizer_Block_') DO FOR /F \"tokens=*\" %k IN (\"%j\") DO netsh advfirewall firewall delete rule name=\"%k\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // The outer FOR splits each matching listing line at its first colon, and the
                    // inner FOR strips the leading spaces from the remainder, leaving the bare
                    // rule name; the carets keep = and | inside the quoted command.
                    Process.Start(psiFallback)?.WaitForExit();
                }
                catch { }
            });
        }

        public static async Task<string> SetDnsAsync(string dnsIp)
        {
            string appliedAdapter = "Desconocido";
            await Task.Run(() =>
            {
                try
                {
                    var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                        n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                        n.GetIPProperties().GatewayAddresses.Count > 0)
                        .OrderByDescending(n => n.GetIPv4Statistics().BytesReceived)
                        .ToList();

                    var bestAdapter = interfaces.FirstOrDefault();

                    if (bestAdapter != null)
                    {
                        appliedAdapter = bestAdapter.Name;

                        // Only the parsed address, not the raw string, is placed in the netsh
                        // argument, so text that is not an IP address never reaches the command
                        // line.
                        if (!IPAddress.TryParse(dnsIp, out IPAddress? dnsAddress)) return;
                        
                        // Primary DNS
                        string arg = $"interface ipv4 set dns name=\"{bestAdapter.Name}\" static {dnsAddress} primary";
                        ProcessStartInfo psi1 = new ProcessStartInfo("netsh", arg)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        Process.Start(psi1)?.WaitForExit();
                        
                        // Secondary DNS (Cloudflare 1.0.0.1 base fallback if primary is different, otherwise just setting redundant)
                        string arg2 = $"interface ipv4 add dns name=\"{bestAdapter.Name}\" 1.0.0.1 index=2";
                        ProcessStartInfo psi2 = new ProcessStartInfo("netsh", arg2)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        Process.Start(psi2)?.WaitForExit();
                    }
                }
                catch { }
            });
            return appliedAdapter;
        }

        /// <summary>
        /// Flushes the resolver cache, deletes the geo-filter rule, then returns the adapter's IPv4
        /// DNS to DHCP. Null, empty or Desconocido names, the last being what SetDnsAsync returns
        /// when no adapter was found, do nothing at all, not even the flush. The per-address block
        /// rules are left for RemoveFortniteServerRulesAsync.
        /// </summary>
        public static async Task RevertDnsAsync(string adapterName)
        {
            if (string.IsNullOrEmpty(adapterName) || adapterName == "Desconocido") return;

            await Task.Run(() =>
            {
                try
                {
                    ProcessStartInfo psi1 = new ProcessStartInfo("ipconfig", "/flushdns")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process.Start(psi1)?.WaitForExit();

                    string arg = $"advfirewall firewall delete rule name=\"Fortnite GeoFilter\""; 
                    ProcessStartInfo psi2 = new ProcessStartInfo("netsh", arg)
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process.Start(psi2)?.WaitForExit();

                    ProcessStartInfo psi3 = new ProcessStartInfo("netsh", $"interface ipv4 set dns name=\"{adapterName}\" dhcp")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process.Start(psi3)?.WaitForExit();
                }
                catch { }
            });
        }

        /// <summary>
        /// Replaces the single geo-filter rule with one that blocks outbound traffic to the two
        /// range lists other than the winner's. winner must match Paris, London or Frankfurt
        /// exactly; any other value runs only the cleanup, leaving no rule. For example, London
        /// joins parisRanges and frankRanges into one comma-separated remoteip list.
        /// </summary>
        public static async Task ApplyGeoFilterAsync(string winner)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Clean prior rule
                    ProcessStartInfo psiClean = new ProcessStartInfo("netsh", "advfirewall firewall delete rule name=\"Fortnite GeoFilter\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // Deleting first means repeated calls keep a single rule under this name
                    // rather than adding another beside it.
                    Process.Start(psiClean)?.WaitForExit();

                    string rangesToBlock = "";

                    string londonRanges = "3.8.0.0/14,3.9.0.0/16,18.130.0.0/16,35.176.0.0/15,52.56.0.0/16";
                    string frankRanges = "3.120.0.0/14,18.184.0.0/15,18.192.0.0/16,35.156.0.0/14,52.28.0.0/15,52.29.0.0/16,52.57.0.0/16";
                    string parisRanges = "35.180.0.0/16,35.181.0.0/16,52.47.0.0/16";

                    if (winner == "Paris") rangesToBlock = londonRanges + "," + frankRanges;
                    else if (winner == "London") rangesToBlock = parisRanges + "," + frankRanges;
                    else if (winner == "Frankfurt") rangesToBlock = parisRanges + "," + londonRanges;

                    if (!string.IsNullOrEmpty(rangesToBlock))
                    {
                        string rule = $"advfirewall firewall add rule name=\"Fortnite GeoFilter\" dir=out action=block remoteip=\"{rangesToBlock}\"";
                        ProcessStartInfo psiApply = new ProcessStartInfo("netsh", rule)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        Process.Start(psiApply)?.WaitForExit();
                    }
                }
                catch { }
            });
        }
    }
}
