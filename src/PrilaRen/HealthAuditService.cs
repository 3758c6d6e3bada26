/*
 * Runs a fixed sequence of network health checks and turns them into a scored report. The global
 * TCP stack values are read once, and catalog settings are read through the supplied registry
 * service. Active network interfaces and their DNS resolvers are also inspected, and per-adapter
 * TCP settings are checked when an adapter key is given. Each check appends zero or one finding
 * per subject to a shared list, so the report keeps the order in which checks ran. The score is
 * derived only from the counts of Warning and Advisory findings once every check has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace PrilaRen;

internal static class HealthAuditService
{
    /// <summary>
    /// Both adapter arguments are optional. Without a non-empty adapterKey the interface-level MTU,
    /// NoDelay and ACK checks are skipped entirely. Findings that point at a non-optimal catalog
    /// setting pass that setting, a target value and true as trailing arguments. Optimal interface
    /// findings pass false instead, and purely informational findings pass no setting at all.
    /// </summary>
    public static HealthAuditReport RunAudit(RegistryService service, string? adapterKey = null, string? adapterName = null)
    {
        // Single accumulator for every check below; its final contents drive both the report list
        // and the score.
        var findings = new List<AuditFinding>();
        // Read once up front and consulted by the auto-tuning, RSS and ECN checks. A key absent
        // from this lookup silently produces no finding for that check.
        var tcp = RegistryService.ReadWindowsTcpValues();

        // TCP Receive Window Auto-Tuning
        var autoTuning = SettingCatalog.Global.FirstOrDefault(s => s.Name == "TcpAutoTuningLevelLocal");
        // Only levels 3 and 0 get dedicated findings; any other stored level, such as 1 or 2,
        // falls to the Restricted advisory. The catalog entry found above may be null and is
        // passed through without a check.
        if (tcp.TryGetValue("TcpAutoTuningLevelLocal", out var autoTuneLevel))
        {
            // Level 3 is the state this audit treats as Normal and optimal, so this finding
            // carries no setting to change.
            if (autoTuneLevel == 3)
            {
                findings.Add(new AuditFinding("Receive Window Auto-Tuning", "TCP Stack", HealthSeverity.Optimal,
                    "Normal (Optimal)", "Maintain current state.",
                    "Windows dynamically manages receive windows to maximize throughput on high-bandwidth links."));
            }
            else if (autoTuneLevel == 0)
            {
                findings.Add(new AuditFinding("Receive Window Auto-Tuning Disabled", "TCP Stack", HealthSeverity.Warning,
                    "Disabled", "Enable Auto-Tuning (Set to Normal).",
                    "Disabling auto-tuning severely bottlenecks modern broadband and fiber connections to legacy speeds.",
                    autoTuning, 3, true));
            }
            else
            {
                findings.Add(new AuditFinding("Receive Window Auto-Tuning Restricted", "TCP Stack", HealthSeverity.Advisory,
                    "Level " + autoTuneLevel, "Consider setting to Normal (3) unless troubleshooting specific middlebox issues.",
                    "Restricted tuning can throttle throughput on high-latency connections.", autoTuning, 3, true));
            }
        }

        // RSS (Receive Side Scaling)
        var rss = SettingCatalog.Global.FirstOrDefault(s => s.Name == "EnableRSS");
        // Only the exact value 1 counts as enabled. Any other stored number, not just 0, is
        // reported as disabled with a target of 1.
        if (tcp.TryGetValue("EnableRSS", out var rssVal))
        {
            if (rssVal == 1)
            {
                findings.Add(new AuditFinding("Receive Side Scaling (RSS)", "Hardware / CPU", HealthSeverity.Optimal,
                    "Enabled", "Maintain enabled state.",
                    "RSS distributes network packet processing across multiple CPU cores to prevent single-core bottlenecks."));
            }
            else
            {
                findings.Add(new AuditFinding("Receive Side Scaling (RSS) Disabled", "Hardware / CPU", HealthSeverity.Warning,
                    "Disabled", "Enable RSS.",
                    "Disabling RSS forces all network receive processing onto CPU core 0, creating gaming micro-stutters and transfer bottlenecks.", rss, 1, true));
            }
        }

        // PMTU Discovery
        var pmtu = SettingCatalog.Global.FirstOrDefault(s => s.Name == "EnablePMTUDiscovery");
        // Unlike the TCP-value checks, this one reads the catalog setting's current value through
        // the service, so it needs the catalog entry to exist.
        if (pmtu != null)
        {
            var row = service.GetSettingRow(pmtu);
            // Only the exact string "0" is treated as disabled. An unset or empty current value
            // falls into the Optimal branch.
            if (row.Current == "0")
            {
                findings.Add(new AuditFinding("PMTU Discovery Disabled", "TCP Stack", HealthSeverity.Warning,
                    "Disabled (0)", "Enable PMTU Discovery.",
                    "Disabling PMTU forces default packet sizes of 576 bytes on off-subnet routes, severely limiting transmission speeds.", pmtu, 1, true));
            }
            else
            {
                findings.Add(new AuditFinding("Path MTU Discovery", "TCP Stack", HealthSeverity.Optimal,
                    "Enabled", "Maintain enabled state.",
                    "Allows TCP to dynamically discover the maximum safe packet size without fragmentation."));
            }
        }

        // ECN (Explicit Congestion Notification)
        if (tcp.TryGetValue("EcnCapability", out var ecn))
        {
            // The ECN findings never attach a catalog setting, so neither branch offers a target
            // value. The advisory still lowers the score by 5.
            if (ecn == 1)
            {
                findings.Add(new AuditFinding("Explicit Congestion Notification (ECN)", "TCP Stack", HealthSeverity.Optimal,
                    "Enabled", "Maintain enabled state.",
                    "Allows routers to signal network congestion without dropping packets, preventing retransmission latency."));
            }
            else
            {
                findings.Add(new AuditFinding("Explicit Congestion Notification (ECN) Disabled", "TCP Stack", HealthSeverity.Advisory,
                    "Disabled", "Consider testing ECN if your ISP and network equipment support it.",
                    "With ECN disabled, routers signal congestion by dropping packets, which can increase jitter during bufferbloat."));
            }
        }

        // Legacy AFD Static Buffers (DefaultReceiveWindow)
        var afd = SettingCatalog.Global.FirstOrDefault(s => s.Name == "DefaultReceiveWindow");
        // Here the test is whether any value is configured at all, not which value. Any explicit
        // override is a Warning, and the null target means the remedy is removal rather than a new
        // value.
        if (afd != null)
        {
            var row = service.GetSettingRow(afd);
            if (row.IsConfigured)
            {
                findings.Add(new AuditFinding("Legacy Static AFD Receive Window Detected", "Legacy Configuration", HealthSeverity.Warning,
                    row.Current + " bytes",
                    "Remove AFD receive window override and revert to Windows managed.",
                    "Hardcoded AFD receive buffers override Windows 10/11 dynamic TCP auto-tuning and can cap download speeds.", afd, null, true));
            }
            else
            {
                findings.Add(new AuditFinding("AFD Dynamic Buffering", "Legacy Configuration", HealthSeverity.Optimal,
                    "Windows Managed", "No action required.",
                    "System relies on dynamic kernel socket buffer sizing."));
            }
        }

        // Network Throttling
        var multimedia = SettingCatalog.Global.FirstOrDefault(s => s.Name == "NetworkThrottlingIndex");
        if (multimedia != null)
        {
            var row = service.GetSettingRow(multimedia);
            // Accepts the value either as the decimal form 4294967295 or as text containing the
            // hex form ffffffff, matched case-insensitively. Every other value, including unset,
            // becomes the advisory with target 0xFFFFFFFF.
            if (row.Current == "4294967295" || row.Current.Contains("ffffffff", StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new AuditFinding("Network Throttling Disabled", "Multimedia / Gaming", HealthSeverity.Optimal,
                    "Disabled (0xFFFFFFFF)", "Optimal for low-latency networking during media playback.",
                    "Windows multimedia network packet throttling is completely disabled, preventing packet drops while audio/video is playing."));
            }
            else
            {
                findings.Add(new AuditFinding("Default Multimedia Network Throttling", "Multimedia / Gaming", HealthSeverity.Advisory,
                    row.Current + " packets/ms",
                    "Consider disabling throttling if you experience lag spikes or packet drops during voice chat or gaming.",
                    "Windows limits non-multimedia network processing to 10 packets/ms when audio or video is active.",
                    multimedia, 0xFFFFFFFF, true));
            }
        }

        // Adapter Status (Up / Down)
        try
        {
            // Loopback and tunnel interfaces are excluded so that only physical or virtual links
            // that are up are audited.
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToList();

            // The outer try covers this whole block. An exception from enumeration drops every
            // adapter finding, including this no-adapter warning, without affecting other checks.
            if (adapters.Count == 0)
            {
                findings.Add(new AuditFinding("No Active Network Interfaces", "Adapter Status", HealthSeverity.Warning,
                    "None detected", "Connect to a network.",
                    "No operational network adapter is currently connected."));
            }
            else
            {
                foreach (var iface in adapters)
                {
                    // Speed is reported in bits per second. For 2,500,000,000 this gives 2.5, so
                    // the label is "2.5 Gbps". For 100,000,000 it gives 0.1, so the Mbps branch
                    // formats "100 Mbps".
                    double gbps = iface.Speed / 1_000_000_000.0;
                    string speedStr = gbps >= 1.0 ? $"{gbps:F1} Gbps" : $"{(iface.Speed / 1_000_000.0):F0} Mbps";
                    findings.Add(new AuditFinding("Active Adapter: " + iface.Name, "Adapter Status", HealthSeverity.Optimal,
                        $"{iface.NetworkInterfaceType} | Link Speed: {speedStr}", "Adapter link active and operational.",
                        "Interface is reporting healthy link state."));

                    // DNS resolvers check
                    try
                    {
                        // The inner try means a failure reading one interface's IP properties
                        // drops only that interface's DNS finding. Its status finding was already
                        // added above.
                        var dns = iface.GetIPProperties().DnsAddresses.Select(d => d.ToString()).ToList();
                        // An interface with no DNS addresses produces no DNS finding at all.
                        if (dns.Count > 0)
                        {
                            string dnsStr = string.Join(", ", dns);
                            // Exact string comparison against a fixed set of IPv4 resolver
                            // addresses. A single match among several resolvers marks the
                            // interface Optimal. IPv6 resolver addresses never match this list.
                            bool isAnycast = dns.Any(d => d is "1.1.1.1" or "1.0.0.1" or "8.8.8.8" or "8.8.4.4" or "9.9.9.9" or "149.112.112.112" or "208.67.222.222" or "208.67.220.220");
                            if (isAnycast)
                            {
                                findings.Add(new AuditFinding(iface.Name + ": Public Anycast DNS", "DNS Configuration", HealthSeverity.Optimal,
                                    dnsStr, "High-performance anycast DNS detected.",
                                    "Interface is configured with known low-latency, resilient Anycast DNS resolvers."));
                            }
                            else
                            {
                                // Emitted once per interface whose resolvers include none of the
                                // listed addresses, so each such interface costs 5 points.
                                findings.Add(new AuditFinding(iface.Name + ": Standard / ISP DNS", "DNS Configuration", HealthSeverity.Advisory,
                                    dnsStr, "Consider testing Anycast DNS (1.1.1.1, 8.8.8.8, 9.9.9.9) in the Analytics tab.",
                                    "Local router or ISP default DNS can have higher latency and lack advanced DDoS/phishing mitigation."));
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Adapter Interface specific settings
        if (!string.IsNullOrEmpty(adapterKey))
        {
            // Used as the prefix of every interface finding title. It is also passed through on
            // each finding together with adapterKey.
            string adapterDisplayName = !string.IsNullOrEmpty(adapterName) ? adapterName : "Selected Adapter";

            // MTU Check
            var mtu = SettingCatalog.Interface.FirstOrDefault(s => s.Name == "MTU");
            if (mtu != null)
            {
                var row = service.GetSettingRow(mtu, adapterKey);
                // A configured value that fails to parse as an integer takes the same Windows
                // Managed branch as an unset one.
                if (row.IsConfigured && long.TryParse(row.Current, out var mtuVal))
                {
                    // The thresholds are checked in order. 1500 is Optimal, below 1280 is a
                    // Warning, and 1280 to 1491 is an Advisory. Everything else, for example 1492
                    // or 9000, is treated as a safe custom value. For instance, 1400 fails the
                    // first two tests and lands on the Advisory branch.
                    if (mtuVal == 1500)
                    {
                        findings.Add(new AuditFinding(adapterDisplayName + ": Standard MTU (1,500)", "Adapter Interface", HealthSeverity.Optimal,
                            "1,500 bytes", "Maintain standard Ethernet MTU.",
                            "1,500 bytes is the standard maximum transmission unit for Ethernet and broadband links.", mtu, 1500, false, adapterKey, adapterDisplayName));
                    }
                    else if (mtuVal < 1280)
                    {
                        findings.Add(new AuditFinding(adapterDisplayName + ": Sub-Optimal Clamped MTU", "Adapter Interface", HealthSeverity.Warning,
                            mtuVal + " bytes", "Restore MTU to 1,500 or Windows managed.",
                            "MTU values below 1,280 violate IPv6 minimum requirements and cause excessive packet fragmentation.", mtu, 1500, true, adapterKey, adapterDisplayName));
                    }
                    else if (mtuVal < 1492)
                    {
                        findings.Add(new AuditFinding(adapterDisplayName + ": Reduced MTU Detected", "Adapter Interface", HealthSeverity.Advisory,
                            mtuVal + " bytes",
                            "Verify whether this adapter requires VPN or PPPoE encapsulation, or restore to 1,500.",
                            "A reduced MTU reduces payload efficiency unless required by specific tunneling encapsulation (e.g. PPPoE or WireGuard/IPsec).", mtu, 1500, true, adapterKey, adapterDisplayName));
                    }
                    else
                    {
                        // The target passed here is the current value itself with the flag false,
                        // so no change is proposed.
                        findings.Add(new AuditFinding(adapterDisplayName + ": Custom MTU Configured", "Adapter Interface", HealthSeverity.Optimal,
                            mtuVal + " bytes", "Custom MTU in safe operating range.",
                            "Interface is using a custom MTU matching network requirements.", mtu, mtuVal, false, adapterKey, adapterDisplayName));
                    }
                }
                else
                {
                    findings.Add(new AuditFinding(adapterDisplayName + ": MTU Configuration", "Adapter Interface", HealthSeverity.Optimal,
                        "Windows Managed (Default 1,500)", "No custom MTU override needed.",
                        "Windows dynamically establishes the standard 1,500 MTU for this adapter.", mtu, null, false, adapterKey, adapterDisplayName));
                }
            }

            // TCPNoDelay
            var noDelay = SettingCatalog.Interface.FirstOrDefault(s => s.Name == "TCPNoDelay");
            if (noDelay != null)
            {
                var row = service.GetSettingRow(noDelay, adapterKey);
                // Any value other than the string "1", including unset, yields the advisory. The
                // displayed text tells configured values apart from Windows Managed.
                if (row.Current == "1")
                {
                    findings.Add(new AuditFinding(adapterDisplayName + ": TCP NoDelay Enabled", "Adapter Interface", HealthSeverity.Optimal,
                        "Enabled (1)", "Optimal for competitive gaming and interactive low-latency traffic.",
                        "Bypasses Nagle's algorithm on this interface to send small packets immediately without buffering.", noDelay, 1, false, adapterKey, adapterDisplayName));
                }
                else
                {
                    findings.Add(new AuditFinding(adapterDisplayName + ": Standard Nagle Packet Buffering", "Adapter Interface", HealthSeverity.Advisory,
                        row.IsConfigured ? row.Current + " (Disabled)" : "Windows Managed",
                        "Consider enabling TCPNoDelay (1) if you play fast-paced multiplayer games or use real-time interactive apps.",
                        "Nagle algorithm buffers small packets to optimize throughput, which can add 10-40ms latency to real-time inputs.", noDelay, 1, true, adapterKey, adapterDisplayName));
                }
            }

            // TcpAckFrequency
            var ackFreq = SettingCatalog.Interface.FirstOrDefault(s => s.Name == "TcpAckFrequency");
            if (ackFreq != null)
            {
                var row = service.GetSettingRow(ackFreq, adapterKey);
                // Same pattern as NoDelay: only "1" is optimal, and both configured non-1 values
                // and unset values cost 5 points with a target of 1.
                if (row.Current == "1")
                {
                    findings.Add(new AuditFinding(adapterDisplayName + ": Immediate TCP ACK (Frequency 1)", "Adapter Interface", HealthSeverity.Optimal,
                        "Immediate (1)", "Optimal for latency-critical workloads and fast server response times.",
                        "TCP acknowledges every packet immediately without delaying up to 200ms.", ackFreq, 1, false, adapterKey, adapterDisplayName));
                }
                else
                {
                    findings.Add(new AuditFinding(adapterDisplayName + ": Delayed ACK Buffering", "Adapter Interface", HealthSeverity.Advisory,
                        row.IsConfigured ? "Frequency " + row.Current : "Windows Managed",
                        "Consider setting TcpAckFrequency to 1 for latency-sensitive gaming or interactive remote desktop.",
                        "Delayed ACKs wait to combine acknowledgements, which saves bandwidth on large downloads but increases gaming latency.", ackFreq, 1, true, adapterKey, adapterDisplayName));
                }
            }

            // TcpDelAckTicks
            var delAckTicks = SettingCatalog.Interface.FirstOrDefault(s => s.Name == "TcpDelAckTicks");
            if (delAckTicks != null)
            {
                var row = service.GetSettingRow(delAckTicks, adapterKey);
                // Only an explicit "0" produces a finding. Any other value, or no value, adds
                // nothing and leaves the score unchanged.
                if (row.Current == "0")
                {
                    findings.Add(new AuditFinding(adapterDisplayName + ": Zero Delayed ACK Ticks", "Adapter Interface", HealthSeverity.Optimal,
                        "0 Ticks", "Minimum ACK delay active.",
                        "Disables the delayed-ACK timer completely on this network interface.", delAckTicks, 0, false, adapterKey, adapterDisplayName));
                }
            }
        }

        // The score starts at 100 and loses 20 per Warning and 5 per Advisory, while Optimal
        // findings cost nothing. For example, 2 warnings and 3 advisories give 100 - 40 - 15 = 45.
        int score = 100;
        score -= findings.Count(f => f.Severity == HealthSeverity.Warning) * 20;
        score -= findings.Count(f => f.Severity == HealthSeverity.Advisory) * 5;
        // The score is clamped so that many findings cannot go negative; 5 warnings alone already
        // reach 0.
        if (score < 0) score = 0;

        // The timestamp is local time, not UTC.
        return new HealthAuditReport(score, findings, DateTime.Now);
    }
}
