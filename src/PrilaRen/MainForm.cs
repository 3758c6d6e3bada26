/*
 * Builds the main 1180 by 780 window, holding a tab control with one tab for the health audit and
 * one for analytics.
 */
namespace PrilaRen;

internal sealed class MainForm : Form
{
    public MainForm()
    {
        Text = "Network Optimizer";
        Size = new Size(1180, 780);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Tab("Health Audit", new HealthAuditControl()));
        tabs.TabPages.Add(Tab("Analytics", new AnalyticsControl()));
        Controls.Add(tabs);
    }

    private static TabPage Tab(string text, Control content)
    {
        var page = new TabPage(text);
        page.Controls.Add(content);
        return page;
    }
}
