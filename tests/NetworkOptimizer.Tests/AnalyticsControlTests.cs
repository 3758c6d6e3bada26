/*
 * Drives the Analytics tab through real windows: it clicks buttons, pumps the message loop until a
 * benchmark ends, then reads the grid, the on-screen log and the audit log file. Each test gets a
 * fresh registry and data folder from Sandbox.Reset in the constructor. Every form it opens is
 * kept so Dispose can close it. Baselines are planted as files in the current or legacy data
 * folder before Start, because a form reads them when it starts. Something listens on loopback
 * port 443 only in the test that needs a handshake to succeed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PrilaRen.Tests;

public class AnalyticsControlTests : IDisposable
{
    /// <summary>
    /// Latency is 500 ms and the DNS and handshake timings are zero, so a loopback run comes out
    /// below it on latency and at or above it on those two.
    /// </summary>
    private const string KnownBaseline =
        """{"Timestamp":"2026-01-02T03:04:05","AvgLatencyMs":500,"JitterMs":10,"DnsResolveTimeMs":0,"TcpHandshakeMs":0,"PacketLossPct":0}""";

    /// <summary>
    /// Metric names in grid row order; the first test compares the first column with them exactly.
    /// </summary>
    private static readonly string[] Metrics =
        { "ICMP Average Latency", "Latency Jitter", "Packet Loss", "DNS Query Resolution", "TCP Handshake (Port 443)" };

    private readonly TcpListener handshakeListener = new(IPAddress.Loopback, 443);
    private readonly List<Form> forms = new();
    private readonly string baselinePath = Path.Combine(Sandbox.DataFolder(), "baseline.json");
    private readonly string legacyBaselinePath = Path.Combine(Sandbox.DataFolder("PrisaLix Network Optimizer"), "baseline.json");
    private readonly string logPath = Path.Combine(Sandbox.DataFolder(), "audit.log");

    public AnalyticsControlTests() => Sandbox.Reset();

    public void Dispose()
    {
        forms.ForEach(f => f.Dispose());
        handshakeListener.Stop();
    }

    // Starts the program's main window on its Analytics tab, its awaits coming back to this thread as in the program.
    private AnalyticsControl Start()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm();
        // Kept for Dispose, since Saved_baseline_is_loaded_at_the_next_start opens a second form
        // while the first is still alive.
        forms.Add(form);
        form.Show();
        // PerformClick does nothing on a button that cannot be selected, and the Analytics page is
        // the second tab, so it has to be shown before any click.
        Controls.Find<TabControl>(form).SelectedIndex = 1;
        return Controls.Find<AnalyticsControl>(form);
    }

    private static void RunBenchmark(AnalyticsControl analytics)
    {
        var run = Controls.Button(analytics, "Run Benchmark");
        run.PerformClick();
        // Run Benchmark stays disabled while a run is going, so its coming back enabled marks the
        // end, whether the run finished or was cancelled. Pumping messages lets the run's
        // continuations execute on this thread. The wait gives up after 30 s.
        for (var waited = Stopwatch.StartNew(); !run.Enabled && waited.Elapsed < TimeSpan.FromSeconds(30);)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        Assert.True(run.Enabled, "the benchmark did not end");
    }

    /// <summary>
    /// Each row as its cell texts; the tests read them as metric, baseline, current value and
    /// delta.
    /// </summary>
    private static List<string[]> Grid(AnalyticsControl analytics) =>
        Controls.Find<DataGridView>(analytics).Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray()).ToList();

    private static void Write(string path, string content)
    {
        // Reset deletes the data folder, so the directory has to be created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    [Fact]
    public void Benchmark_fills_the_grid_and_the_log_from_local_replies()
    {
        // Something must accept on loopback 443 for the handshake step to succeed in this test.
        handshakeListener.Start();
        var analytics = Start();

        RunBenchmark(analytics);

        var rows = Grid(analytics);
        Assert.Equal(Metrics, rows.Select(r => r[0]));
        // With no baseline, every row shows Not set as its baseline and a dash as its delta.
        Assert.All(rows, r => Assert.Equal(new[] { "Not set", "—" }, new[] { r[1], r[3] }));
        var log = Controls.Find<RichTextBox>(analytics).Text;
        Assert.Contains("Reply from 127.0.0.1: ", log);
        Assert.Contains("Resolved localhost: ", log);
        Assert.Contains("TCP Handshake with 127.0.0.1:443: ", log);
        Assert.Contains("\tBenchmarkCompleted\tLatency=", File.ReadAllText(logPath));
    }

    [Fact]
    public void Cancel_at_the_first_reply_stops_the_run_before_its_figures()
    {
        var analytics = Start();
        var log = Controls.Find<RichTextBox>(analytics);
        var cancel = Controls.Button(analytics, "Cancel");
        // Clicking Cancel from the log's text event stops the run as soon as the first reply is
        // written, so exactly one reply line is expected.
        log.TextChanged += (_, _) => { if (log.Text.Contains("Reply from")) cancel.PerformClick(); };

        RunBenchmark(analytics);

        Assert.Single(log.Lines, l => l.Contains("Reply from"));
        Assert.Contains("Benchmark cancelled by user.", log.Text);
        Assert.Empty(Grid(analytics));
        // A cancelled run writes no audit entry, so after Reset the log file never appears.
        Assert.False(File.Exists(logPath));
    }

    [Fact]
    public void Cancel_during_the_last_handshake_stops_the_run_before_its_figures()
    {
        var stalled = new TcpListener(IPAddress.Parse("127.0.0.4"), 443);
        // The listener is started but never accepts, so the connection the benchmark opens to this
        // address stays pending.
        stalled.Start(0);
        using var queued = new TcpClient("127.0.0.4", 443); // fills the backlog: the benchmark's handshake waits
        var hosts = Environment.GetEnvironmentVariable("NETWORK_OPTIMIZER_BENCHMARK_HOSTS");
        // Only the stalled address is benchmarked, so its handshake is the step being cancelled.
        // The old value is restored in finally because Sandbox sets it for every test.
        Environment.SetEnvironmentVariable("NETWORK_OPTIMIZER_BENCHMARK_HOSTS", "127.0.0.4");
        try
        {
            var analytics = Start();
            var log = Controls.Find<RichTextBox>(analytics);
            var cancel = Controls.Button(analytics, "Cancel");
            // BeginInvoke queues the click to run from the message loop after this text change
            // returns, while the handshake announced by that log line is still waiting.
            log.TextChanged += (_, _) => { if (log.Text.EndsWith("(port 443)...\n")) analytics.BeginInvoke(cancel.PerformClick); };

            RunBenchmark(analytics);

            Assert.Contains("Benchmark cancelled by user.", log.Text);
            Assert.Empty(Grid(analytics));
            Assert.False(File.Exists(logPath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("NETWORK_OPTIMIZER_BENCHMARK_HOSTS", hosts);
            stalled.Stop();
        }
    }

    [Fact]
    public void Saved_baseline_is_loaded_at_the_next_start()
    {
        var analytics = Start();
        RunBenchmark(analytics);
        // Column 2 holds this run's values; after a restart they must reappear in the baseline
        // column.
        var measured = Grid(analytics).Select(r => r[2]).ToList();

        Controls.Button(analytics, "Save as Baseline").PerformClick();

        Assert.True(File.Exists(baselinePath));
        Assert.Contains("\tBaselineSaved\tLatency=", File.ReadAllText(logPath));
        // A new form reads the saved baseline as the next program start would.
        var next = Start();
        var rows = Grid(next);
        Assert.Equal(measured, rows.Select(r => r[1]));
        // Baseline and current both come from the same saved figures, so every delta reads No
        // change.
        Assert.All(rows, r => Assert.Equal("No change (0.0)", r[3]));
        Controls.Find<Label>(next, l => l.Text.StartsWith("📌 Baseline loaded"));
    }

    [Fact]
    public void Baseline_in_the_legacy_folder_is_loaded_too()
    {
        Write(legacyBaselinePath, KnownBaseline);

        // AvgLatencyMs 500 from the planted file shows as 500.0 ms in the first row's baseline
        // column.
        Assert.Equal("500.0 ms", Grid(Start())[0][1]);
    }

    [Fact]
    public void Damaged_baseline_is_ignored_at_start()
    {
        Write(baselinePath, "{ damaged");

        var analytics = Start();

        // An unreadable file counts as no baseline: there are no rows and no visible Clear button.
        Assert.Empty(Grid(analytics));
        Assert.False(Controls.Button(analytics, "Clear Baseline").Visible);
    }

    [Fact]
    public void Clear_deletes_both_baselines_and_empties_the_grid_without_a_run()
    {
        Write(baselinePath, KnownBaseline);
        Write(legacyBaselinePath, KnownBaseline);
        var analytics = Start();
        // One row per metric once a baseline is loaded.
        Assert.Equal(5, Grid(analytics).Count);

        Controls.Button(analytics, "Clear Baseline").PerformClick();

        Assert.False(File.Exists(baselinePath));
        Assert.False(File.Exists(legacyBaselinePath));
        Assert.Empty(Grid(analytics));
        Assert.Contains("\tBaselineCleared\t", File.ReadAllText(logPath));
    }

    [Fact]
    public void Run_after_a_baseline_shows_signed_deltas_and_no_change_where_they_agree()
    {
        Write(baselinePath, KnownBaseline);
        var analytics = Start();

        RunBenchmark(analytics);

        var delta = Grid(analytics).ToDictionary(r => r[0], r => r[3]);
        // Against 500 ms, a loopback average of, for example, 0.3 ms gives -499.7 ms and -99.94%,
        // shown as -99.9%.
        Assert.Matches(new Regex(@"^-\d+\.\d ms \(-\d+\.\d%\)$"), delta["ICMP Average Latency"]);
        // With a DNS baseline of 0, the difference is positive and the percentage shows as +0.0%.
        Assert.Matches(new Regex(@"^\+\d+\.\d ms \(\+0\.0%\)$"), delta["DNS Query Resolution"]);
        Assert.Equal("No change (0.0)", delta["TCP Handshake (Port 443)"]); // nothing listens on 443 in this test: 0 against 0
    }
}
