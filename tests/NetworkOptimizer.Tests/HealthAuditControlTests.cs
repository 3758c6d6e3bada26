/*
 * Checks the Health Audit tab end to end, then the report's Markdown and HTML output. The tab test
 * opens the real window, picks an adapter, seeds registry values for it, clicks Run Audit and
 * reads the report box. The other two tests build a HealthAuditReport by hand and inspect its
 * text.
 */
namespace PrilaRen.Tests;

public class HealthAuditControlTests
{
    public HealthAuditControlTests() => Sandbox.Reset();

    [Fact]
    public void Run_audit_shows_the_report_for_the_chosen_adapter()
    {
        using var form = new MainForm();
        form.Show();
        var audit = Controls.Find<HealthAuditControl>(form);

        var adapters = Controls.Find<ComboBox>(audit);
        // The loopback adapter is left out of the list.
        Assert.DoesNotContain(adapters.Items.Cast<AdapterOption>(), a => a.DisplayName == "lo");
        // On a machine with no listed adapter, an entry is added and selected so the audit has one
        // to read; Add returns the new item's index.
        if (adapters.SelectedItem is null) adapters.SelectedIndex = adapters.Items.Add(new AdapterOption("test0", "test0", "Up", true));
        var chosen = (AdapterOption)adapters.SelectedItem!;
        // The values are seeded after the form has opened, so the audit has to read them when Run
        // Audit is clicked.
        Sandbox.Seed(Sandbox.Tcpip, ("EnableRSS", 0));
        Sandbox.Seed(Sandbox.Tcpip + @"\Interfaces\" + chosen.KeyName, ("MTU", 1400));

        Controls.Button(audit, "Run Audit").PerformClick();

        var text = Controls.Find<RichTextBox>(audit).Text;
        Assert.Contains("| ✖ Warning | Hardware / CPU | Receive Side Scaling (RSS) Disabled | Disabled |", text);
        Assert.Contains($"| {chosen.DisplayName}: Reduced MTU Detected | 1400 bytes |", text);
        Assert.True(Controls.Button(audit, "Export Report").Enabled);
    }

    [Fact]
    public void Markdown_counts_the_findings_with_one_table_row_each()
    {
        var report = new HealthAuditReport(75, new[]
        {
            new AuditFinding("A", "Adapter Status", HealthSeverity.Optimal, "Ethernet | Link Speed: 1.0 Gbps", "keep", "why"),
            new AuditFinding("B", "TCP Stack", HealthSeverity.Advisory, "off", "try", "why"),
            new AuditFinding("C", "DNS", HealthSeverity.Warning, "bad", "fix", "why"),
            new AuditFinding("D", "DNS", HealthSeverity.Warning, "bad", "fix", "why"),
        }, DateTime.Now);

        // Split on newline with any carriage return trimmed, so either line ending passes.
        var lines = report.ToMarkdown().Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        Assert.Contains("- **Overall Network Health Score**: 75 / 100", lines);
        Assert.Contains("- **Findings Summary**: 1 Optimal, 1 Advisory, 2 Warning(s)", lines);
        // A pipe inside a cell is escaped so it does not split the table row.
        Assert.Contains(@"| ✔ Optimal | Adapter Status | A | Ethernet \| Link Speed: 1.0 Gbps | keep |", lines);
        Assert.Equal(new[] { "✔ Optimal", "▲ Advisory", "✖ Warning", "✖ Warning" },
            lines.Where(l => l.StartsWith("| ") && !l.StartsWith("| Status") && !l.StartsWith("| :")).Select(l => l.Split('|')[1].Trim()));
    }

    [Fact]
    public void Html_encodes_the_findings_text()
    {
        var report = new HealthAuditReport(100, new[]
        {
            new AuditFinding("MTU <1280", "Adapter", HealthSeverity.Optimal, "a & b", "keep", "why"),
        }, DateTime.Now);

        var html = report.ToHtml();

        Assert.Contains("<strong>MTU &lt;1280</strong>", html);
        Assert.Contains("<td>a &amp; b</td>", html);
        Assert.DoesNotContain("MTU <1280", html);
    }
}
