/*
 * Checks the audit's findings against registry values seeded under the sandboxed local machine
 * hive, calling RunAudit directly. Each test seeds only the keys it cares about. Anything left
 * unseeded is absent, and the audit reports its default state for it. Findings are picked by exact
 * title, and each title must occur exactly once. Adapter findings appear only when an adapter key
 * is passed, and their titles start with its display name.
 */
namespace PrilaRen.Tests;

public class HealthAuditServiceTests
{
    private const string Adapter = "{5D2F6A1C-0000-4E11-9D7B-7E57ADA97E21}";
    private const string AdapterKeyPath = Sandbox.Tcpip + @"\Interfaces\" + Adapter;

    public HealthAuditServiceTests() => Sandbox.Reset();

    private static HealthAuditReport Audit(string? adapterKey = null) =>
        HealthAuditService.RunAudit(new RegistryService(), adapterKey, adapterKey is null ? null : "Test NIC");

    private static AuditFinding Find(HealthAuditReport report, string title) =>
        Assert.Single(report.Findings, f => f.Title == title);

    [Fact]
    public void Audit_reads_the_registry_and_the_chosen_adapter()
    {
        Sandbox.Seed(Sandbox.Tcpip, ("TcpAutoTuningLevelLocal", 3), ("EnableRSS", 1), ("EcnCapability", 1), ("EnablePMTUDiscovery", 1));
        Sandbox.Seed(AdapterKeyPath, ("MTU", 1500), ("TCPNoDelay", 1), ("TcpAckFrequency", 1), ("TcpDelAckTicks", 0));

        var report = Audit(Adapter);

        Assert.Equal(HealthSeverity.Optimal, Find(report, "Receive Window Auto-Tuning").Severity);
        Assert.Equal(HealthSeverity.Optimal, Find(report, "Receive Side Scaling (RSS)").Severity);
        Assert.Equal(HealthSeverity.Optimal, Find(report, "Explicit Congestion Notification (ECN)").Severity);
        Assert.Equal(HealthSeverity.Optimal, Find(report, "Path MTU Discovery").Severity);
        Assert.Equal(HealthSeverity.Optimal, Find(report, "AFD Dynamic Buffering").Severity);
        // No multimedia throttling value was seeded, so this is the default the audit reports.
        Assert.Equal("10 packets/ms", Find(report, "Default Multimedia Network Throttling").CurrentState);
        // 1500 falls in the standard band and is shown with a group separator.
        Assert.Equal("1,500 bytes", Find(report, "Test NIC: Standard MTU (1,500)").CurrentState);
        Assert.Equal(Adapter, Find(report, "Test NIC: TCP NoDelay Enabled").AdapterKey);
        Assert.Equal(HealthSeverity.Optimal, Find(report, "Test NIC: Immediate TCP ACK (Frequency 1)").Severity);
        Assert.Equal("0 Ticks", Find(report, "Test NIC: Zero Delayed ACK Ticks").CurrentState);
    }

    /// <summary>
    /// Both levels are fixable back to a recommended value of 3: level 0 as a warning and level 1
    /// as an advisory.
    /// </summary>
    [Theory]
    [InlineData(0, "Receive Window Auto-Tuning Disabled", "Warning", "Disabled")]
    [InlineData(1, "Receive Window Auto-Tuning Restricted", "Advisory", "Level 1")]
    public void Auto_tuning_off_or_restricted_is_fixable_back_to_normal(long level, string title, string severity, string state)
    {
        Sandbox.Seed(Sandbox.Tcpip, ("TcpAutoTuningLevelLocal", level));

        var report = Audit();
        var finding = Find(report, title);

        Assert.Equal(severity, finding.Severity.ToString());
        Assert.Equal(state, finding.CurrentState);
        Assert.Equal(3, finding.RecommendedValue);
        Assert.Contains(finding, report.FixableFindings);
    }

    [Fact]
    public void Disabled_rss_and_pmtu_are_fixable_warnings()
    {
        Sandbox.Seed(Sandbox.Tcpip, ("EnableRSS", 0), ("EnablePMTUDiscovery", 0));

        var report = Audit();

        var rss = Find(report, "Receive Side Scaling (RSS) Disabled");
        var pmtu = Find(report, "PMTU Discovery Disabled");
        Assert.All(new[] { rss, pmtu }, f => Assert.Equal(HealthSeverity.Warning, f.Severity));
        Assert.Equal(1, rss.RecommendedValue);
        Assert.Equal("Disabled (0)", pmtu.CurrentState);
        Assert.Contains(pmtu, report.FixableFindings);
    }

    [Fact]
    public void Afd_receive_window_override_is_a_fixable_warning_back_to_windows_managed()
    {
        Sandbox.Seed(@"SYSTEM\CurrentControlSet\Services\AFD\Parameters", ("DefaultReceiveWindow", 70000));

        var report = Audit();

        var afd = Find(report, "Legacy Static AFD Receive Window Detected");
        Assert.Equal(HealthSeverity.Warning, afd.Severity);
        Assert.Equal("70000 bytes", afd.CurrentState);
        // There is no recommended value, yet the finding is fixable, since the fix hands the
        // window back to Windows management rather than writing a number.
        Assert.Null(afd.RecommendedValue);
        Assert.Contains(afd, report.FixableFindings);
    }

    [Fact]
    public void Throttling_disabled_by_0xFFFFFFFF_is_read_unsigned()
    {
        // Seed stores 0xFFFFFFFF as the int -1, which has the same 32 bits, so the audit must read
        // the value unsigned to see it.
        Sandbox.Seed(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", ("NetworkThrottlingIndex", 0xFFFFFFFF));

        var finding = Find(Audit(), "Network Throttling Disabled");

        Assert.Equal(HealthSeverity.Optimal, finding.Severity);
    }

    [Theory]
    [InlineData(1200, "Test NIC: Sub-Optimal Clamped MTU", "Warning")]
    [InlineData(1400, "Test NIC: Reduced MTU Detected", "Advisory")]
    [InlineData(9000, "Test NIC: Custom MTU Configured", "Optimal")]
    public void Adapter_mtu_bands(long mtu, string title, string severity)
    {
        // 1200 is a warning, 1400 an advisory and 9000 optimal; unlike 1500, these values are
        // shown without a group separator.
        Sandbox.Seed(AdapterKeyPath, ("MTU", mtu));

        var finding = Find(Audit(Adapter), title);

        Assert.Equal(severity, finding.Severity.ToString());
        Assert.Equal(mtu + " bytes", finding.CurrentState);
    }

    [Fact]
    public void Adapter_without_a_key_of_its_own_is_windows_managed()
    {
        // Nothing is seeded, so the adapter has no key of its own under Interfaces.
        var report = Audit(Adapter);

        Assert.Equal("Windows Managed (Default 1,500)", Find(report, "Test NIC: MTU Configuration").CurrentState);
        Assert.Equal("Windows Managed", Find(report, "Test NIC: Standard Nagle Packet Buffering").CurrentState);
        Assert.Equal("Windows Managed", Find(report, "Test NIC: Delayed ACK Buffering").CurrentState);
        // Without a key there is no ticks finding at all.
        Assert.DoesNotContain(report.Findings, f => f.Title.Contains("Delayed ACK Ticks"));
    }

    [Fact]
    public void Score_takes_20_a_warning_and_5_an_advisory_and_stops_at_0()
    {
        Sandbox.Seed(Sandbox.Tcpip, ("TcpAutoTuningLevelLocal", 1));
        var report = Audit();
        // The score is 100 minus 20 per warning and 5 per advisory, floored at 0; auto-tuning
        // level 1 alone, as an advisory, gives 95 if nothing else is flagged.
        Assert.Equal(Math.Max(0, 100 - 20 * report.WarningCount - 5 * report.AdvisoryCount), report.Score);

        // Seeding again overwrites level 1 with 0. Auto-tuning 0, RSS 0, PMTU 0 and an AFD
        // override are each warnings in the tests above, taking 80 and leaving 20. The adapter's
        // MTU of 1000 and any other findings must take the rest for the score to reach 0.
        Sandbox.Seed(Sandbox.Tcpip, ("TcpAutoTuningLevelLocal", 0), ("EnableRSS", 0), ("EnablePMTUDiscovery", 0));
        Sandbox.Seed(@"SYSTEM\CurrentControlSet\Services\AFD\Parameters", ("DefaultReceiveWindow", 65536));
        Sandbox.Seed(AdapterKeyPath, ("MTU", 1000));
        Assert.Equal(0, Audit(Adapter).Score);
    }
}
