/*
 * Opens the main window, lets it handle pending messages, then checks its title and that each of
 * its two tabs holds exactly one control of the expected type, with Health Audit first.
 */
namespace PrilaRen.Tests;

public class MainFormTests
{
    public MainFormTests() => Sandbox.Reset();

    [Fact]
    public void Start_opens_the_main_window_with_its_two_tabs()
    {
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

        Assert.Equal("Network Optimizer", form.Text);
        var tabs = Controls.Find<TabControl>(form);
        Assert.Equal(new[] { "Health Audit", "Analytics" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.IsType<HealthAuditControl>(Assert.Single(tabs.TabPages[0].Controls.Cast<Control>()));
        Assert.IsType<AnalyticsControl>(Assert.Single(tabs.TabPages[1].Controls.Cast<Control>()));
    }
}
