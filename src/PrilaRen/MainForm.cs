namespace PrilaRen;

internal sealed class MainForm : Form
{
    public MainForm()
    {
        Text = "Network Optimizer";
        Size = new Size(1180, 780);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var analyticsTab = new TabPage("Analytics");
        analyticsTab.Controls.Add(new AnalyticsControl());
        tabs.TabPages.Add(analyticsTab);
        Controls.Add(tabs);
    }
}
