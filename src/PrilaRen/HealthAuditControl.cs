/*
 * Lets the user pick a non-loopback network adapter, run a health audit on it through
 * HealthAuditService with a RegistryService, view the report as Markdown, and save it as Markdown
 * or HTML. The latest report is kept in a field, and the export button stays disabled until a
 * first audit has filled it.
 */
using System.Net.NetworkInformation;

namespace PrilaRen;

internal sealed class HealthAuditControl : UserControl
{
    private readonly RegistryService registryService = new();
    private readonly ComboBox adapterBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Button runAuditButton = new() { Text = "Run Audit", AutoSize = true, Height = 30 };
    private readonly Button exportReportButton = new() { Text = "Export Report", AutoSize = true, Height = 30, Enabled = false };
    private readonly RichTextBox reportBox = new() { ReadOnly = true, BackColor = Color.White, Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f) };

    private HealthAuditReport? report;

    public HealthAuditControl()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(24, 18, 24, 18);

        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => new AdapterOption(n.Id, n.Name, n.OperationalStatus.ToString(), n.OperationalStatus == OperationalStatus.Up))
            .ToArray();
        adapterBox.Items.AddRange(adapters);
        // Preselects the first adapter whose status is Up; if none is up, FirstOrDefault yields
        // null and nothing is selected.
        adapterBox.SelectedItem = adapters.FirstOrDefault(a => a.IsRecommended);

        runAuditButton.Click += (_, _) => RunAudit();
        exportReportButton.Click += (_, _) => ExportReport();

        var controlsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false };
        controlsPanel.Controls.Add(new Label { Text = "Adapter:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
        controlsPanel.Controls.Add(adapterBox);
        controlsPanel.Controls.Add(runAuditButton);
        controlsPanel.Controls.Add(exportReportButton);

        // Order matters for docking: the fill control is added first and the top panel last, so
        // the panel is docked first and the report box takes the remaining space.
        Controls.Add(reportBox);
        Controls.Add(controlsPanel);
    }

    private void RunAudit()
    {
        var chosen = adapterBox.SelectedItem as AdapterOption;
        // With no adapter selected, chosen is null, so a null key and a null display name are
        // passed on.
        report = HealthAuditService.RunAudit(registryService, chosen?.KeyName, chosen?.DisplayName);
        reportBox.Text = report.ToMarkdown();
        exportReportButton.Enabled = true;
    }

    private void ExportReport()
    {
        if (report is null) return;

        using var sfd = new SaveFileDialog
        {
            Title = "Export Audit Report",
            Filter = "Markdown Report (*.md)|*.md|HTML Report (*.html)|*.html",
            FileName = $"network-audit-{DateTime.Now:yyyyMMdd-HHmmss}.md"
        };

        if (sfd.ShowDialog() == DialogResult.OK)
        {
            try
            {
                // The format follows the chosen file's extension: only a name ending in .html, in
                // any case, gets HTML; any other name, including the default .md, gets Markdown.
                bool html = sfd.FileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase);
                File.WriteAllText(sfd.FileName, html ? report.ToHtml() : report.ToMarkdown());
                MessageBox.Show($"Audit report successfully exported to:\n{sfd.FileName}", "Report Exported",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to export report: {ex.Message}", "Export Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
