namespace PrilaRen.Tests;

public class MainFormTests
{
    public MainFormTests() => Sandbox.Reset();

    [Fact]
    public void Start_opens_the_main_window_with_the_analytics_tab()
    {
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

        Assert.Equal("Network Optimizer", form.Text);
        var tabs = Assert.IsType<TabControl>(Assert.Single(form.Controls.Cast<Control>()));
        var analytics = Assert.Single(tabs.TabPages.Cast<TabPage>(), p => p.Text == "Analytics");
        Assert.IsType<AnalyticsControl>(Assert.Single(analytics.Controls.Cast<Control>()));
    }
}
