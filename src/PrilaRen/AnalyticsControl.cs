/*
 * Provides a Windows Forms panel that measures network performance and compares each run against a
 * stored baseline. A run pings a host list, times DNS lookups and TCP connections on port 443, and
 * folds the results into an immutable snapshot. That snapshot goes, together with the current
 * baseline, to the grid routine that renders per-metric deltas. The latest run and the baseline
 * live in two fields that the save, clear and export actions read; the baseline is also kept as
 * JSON under the local application-data folder and reloaded on construction. Buttons are enabled
 * or revealed as the state they act on comes into being.
 */
namespace PrilaRen;

internal sealed class AnalyticsControl : UserControl
{
    /// <summary>
    /// Shared palette for buttons, labels and grid styling; Green and Orange also carry meaning in
    /// the delta column, where they mark improvement and regression.
    /// </summary>
    private static readonly Color Navy = Color.FromArgb(15, 45, 75);
    private static readonly Color Cobalt = Color.FromArgb(37, 86, 196);
    private static readonly Color Turquoise = Color.FromArgb(25, 176, 161);
    private static readonly Color Orange = Color.FromArgb(242, 143, 28);
    private static readonly Color Green = Color.FromArgb(46, 160, 67);
    private static readonly Color Red = Color.FromArgb(218, 54, 51);
    private static readonly Color Canvas = Color.FromArgb(242, 247, 251);
    private static readonly Color Surface = Color.White;
    private static readonly Color Muted = Color.FromArgb(82, 101, 119);
    private static readonly Color Border = Color.FromArgb(207, 220, 232);

    /// <summary>
    /// Secondary baseline location, read only when the primary file is absent and deleted along
    /// with it on clear; saves always go to BaselineFilePath.
    /// </summary>
    private static readonly string LegacyBaselineFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrisaLix Network Optimizer",
        "baseline.json");

    /// <summary>
    /// Primary baseline file under the user's local application-data folder; SaveBaseline creates
    /// its directory on demand.
    /// </summary>
    private static readonly string BaselineFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FennoRio.com Network Optimizer",
        "baseline.json");

    /// <summary>
    /// One benchmark result, and also the JSON shape of the baseline file and of JSON exports.
    /// System.Text.Json writes these property names as keys and binds them back through the
    /// positional constructor, so renaming a property makes previously saved files load with that
    /// metric at its default of 0. Times are milliseconds, loss is a percentage from 0 to 100.
    /// </summary>
    private sealed record BenchmarkSnapshot(
        DateTime Timestamp,
        double AvgLatencyMs,
        double JitterMs,
        double DnsResolveTimeMs,
        double TcpHandshakeMs,
        double PacketLossPct);

    private readonly Button runBenchmarkButton;
    private readonly Button cancelBenchmarkButton;
    private readonly Button setBaselineButton;
    private readonly Button clearBaselineButton;
    private readonly Button exportBenchmarkButton;
    private readonly Label baselineStatusLabel = new();
    private readonly RichTextBox resultsBox = new();
    private readonly DataGridView metricsGrid = new();
    
    /// <summary>
    /// Baseline the grid compares against; null until one is loaded or saved, and again after a
    /// clear.
    /// </summary>
    private BenchmarkSnapshot? baselineSnapshot;
    /// <summary>
    /// Non-null only while RunBenchmarkAsync is in progress; CancelBenchmark and Dispose signal it,
    /// and the run's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? benchmarkCts;
    /// <summary>
    /// Most recent completed run; cancelled or failed runs leave the previous value in place. Save
    /// and export do nothing while it is null.
    /// </summary>
    private BenchmarkSnapshot? lastRunSnapshot;

    public AnalyticsControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Canvas;
        Padding = new Padding(24, 18, 24, 18);

        runBenchmarkButton = new Button
        {
            Text = "⚡ Run Benchmark",
            BackColor = Turquoise,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10.5f),
            Height = 38,
            AutoSize = true,
            Padding = new Padding(12, 4, 12, 4),
            Cursor = Cursors.Hand
        };
        runBenchmarkButton.FlatAppearance.BorderSize = 0;
        // The async lambda hands control back to the message loop at the first await, so the UI
        // stays responsive. The run disables this button itself to prevent overlapping runs, and
        // RunBenchmarkAsync catches its own exceptions, which matters because nothing observes
        // them from this event handler.
        runBenchmarkButton.Click += async (_, _) => await RunBenchmarkAsync();

        // Hidden until a run starts; RunBenchmarkAsync shows it and its finally block hides it
        // again.
        cancelBenchmarkButton = new Button
        {
            Text = "⏹ Cancel",
            BackColor = Red,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10.5f),
            Height = 38,
            AutoSize = true,
            Padding = new Padding(12, 4, 12, 4),
            Cursor = Cursors.Hand,
            Visible = false
        };
        cancelBenchmarkButton.FlatAppearance.BorderSize = 0;
        cancelBenchmarkButton.Click += (_, _) => CancelBenchmark();

        // Disabled until a benchmark completes and disabled again after saving; re-enabled by the
        // next completed run, or by a clear while a run is on record.
        setBaselineButton = new Button
        {
            Text = "📌 Save as Baseline",
            BackColor = Surface,
            ForeColor = Cobalt,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10.5f),
            Height = 38,
            AutoSize = true,
            Padding = new Padding(12, 4, 12, 4),
            Cursor = Cursors.Hand,
            Enabled = false
        };
        setBaselineButton.FlatAppearance.BorderColor = Cobalt;
        setBaselineButton.Click += (_, _) => SaveBaseline();

        // Shown once a baseline exists, whether loaded or saved, and hidden after clearing.
        clearBaselineButton = new Button
        {
            Text = "🗑\uFE0F Clear Baseline",
            BackColor = Surface,
            ForeColor = Muted,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10.0f),
            Height = 38,
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
            Cursor = Cursors.Hand,
            Visible = false
        };
        clearBaselineButton.FlatAppearance.BorderColor = Border;
        clearBaselineButton.Click += (_, _) => ClearBaseline();

        // Stays disabled until the first completed run, since ExportBenchmark needs
        // lastRunSnapshot; nothing disables it again afterwards.
        exportBenchmarkButton = new Button
        {
            Text = "📤 Export Benchmark",
            BackColor = Surface,
            ForeColor = Cobalt,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10.0f),
            Height = 38,
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
            Cursor = Cursors.Hand,
            Enabled = false
        };
        exportBenchmarkButton.FlatAppearance.BorderColor = Cobalt;
        exportBenchmarkButton.Click += (_, _) => ExportBenchmark();

        baselineStatusLabel.Text = "No baseline captured yet. Run a benchmark before applying tweaks to measure delta.";
        baselineStatusLabel.ForeColor = Muted;
        baselineStatusLabel.Font = new Font("Segoe UI", 9.5f);
        baselineStatusLabel.Dock = DockStyle.Fill;
        baselineStatusLabel.TextAlign = ContentAlignment.MiddleLeft;

        resultsBox.ReadOnly = true;
        resultsBox.BackColor = Surface;
        resultsBox.Font = new Font("Consolas", 9.5f);
        resultsBox.BorderStyle = BorderStyle.FixedSingle;
        resultsBox.Dock = DockStyle.Fill;

        // Order matters: the grid's columns must exist before LoadSavedBaseline adds rows (adding
        // rows to a column-less grid throws, and that catch would silently drop the baseline), and
        // the buttons and label above must exist before BuildLayout places them.
        ConfigureMetricsGrid();
        BuildLayout();
        LoadSavedBaseline();
    }

    private void ConfigureMetricsGrid()
    {
        metricsGrid.Dock = DockStyle.Fill;
        metricsGrid.BackgroundColor = Surface;
        metricsGrid.BorderStyle = BorderStyle.None;
        metricsGrid.ReadOnly = true;
        metricsGrid.AllowUserToAddRows = false;
        metricsGrid.AllowUserToDeleteRows = false;
        metricsGrid.AllowUserToResizeRows = false;
        metricsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        metricsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        metricsGrid.RowHeadersVisible = false;
        metricsGrid.EnableHeadersVisualStyles = false;
        metricsGrid.ColumnHeadersHeight = 32;
        metricsGrid.RowTemplate.Height = 28;
        metricsGrid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Navy,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.5f),
            Padding = new Padding(4)
        };
        metricsGrid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Surface,
            ForeColor = Color.FromArgb(38, 55, 70),
            SelectionBackColor = Color.FromArgb(232, 241, 249),
            SelectionForeColor = Navy,
            Font = metricsGrid.Font,
            Padding = new Padding(4)
        };
        metricsGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 250, 253);

        // The "Delta" name is what CellFormatting matches on, and this column order is the cell
        // order AddMetricRow passes values in and the Markdown and CSV exports read by index.
        metricsGrid.Columns.Add("Metric", "Performance Metric");
        metricsGrid.Columns.Add("Baseline", "Baseline (Pre-Tweak)");
        metricsGrid.Columns.Add("Current", "Latest Test");
        metricsGrid.Columns.Add("Delta", "Improvement / Delta");

        // Colours the delta text by its first character. Negative numbers formatted with F1
        // already begin with "-", while AddMetricRow prefixes "+" to positive ones; "No change
        // (0.0)" and the "—" placeholder match neither and keep the default colour. For example
        // "-4.5 ms (-22.5%)" turns green. All five metrics shown are lower-is-better, packet loss
        // included, so this reading holds for every row.
        metricsGrid.CellFormatting += (_, e) =>
        {
            if (metricsGrid.Columns[e.ColumnIndex].Name == "Delta")
            {
                var val = e.Value as string;
                if (val != null && e.CellStyle != null)
                {
                    if (val.StartsWith("-"))
                    {
                        e.CellStyle.ForeColor = Green; // Negative delta is improvement (lower latency/jitter)
                    }
                    else if (val.StartsWith("+"))
                    {
                        e.CellStyle.ForeColor = Orange; // Positive delta is regression
                    }
                }
            }
        };
    }

    private void BuildLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            Padding = new Padding(0)
        };
        // Fixed 52-pixel strip for the button row; the remaining height splits 45/55 between the
        // grid and the diagnostics log.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));

        var controlsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        controlsPanel.Controls.Add(runBenchmarkButton);
        controlsPanel.Controls.Add(cancelBenchmarkButton);
        // Spacer labels, 12 and 16 pixels wide, separate the run controls, the baseline/export
        // group and the status text; WrapContents is off so all of it stays on one line.
        controlsPanel.Controls.Add(new Label { Width = 12 });
        controlsPanel.Controls.Add(setBaselineButton);
        controlsPanel.Controls.Add(clearBaselineButton);
        controlsPanel.Controls.Add(exportBenchmarkButton);
        controlsPanel.Controls.Add(new Label { Width = 16 });
        controlsPanel.Controls.Add(baselineStatusLabel);

        var gridContainer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2
        };
        gridContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        gridContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var gridHeader = new Label
        {
            Text = "📊 Comparative Telemetry & Impact",
            Font = new Font("Segoe UI Semibold", 11.5f),
            ForeColor = Navy,
            Dock = DockStyle.Fill
        };
        gridContainer.Controls.Add(gridHeader, 0, 0);
        gridContainer.Controls.Add(metricsGrid, 0, 1);

        var outputContainer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            Margin = new Padding(0, 10, 0, 0)
        };
        outputContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        outputContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var outputHeader = new Label
        {
            Text = "📋 Real-Time Benchmark Diagnostics",
            Font = new Font("Segoe UI Semibold", 11.5f),
            ForeColor = Navy,
            Dock = DockStyle.Fill
        };
        outputContainer.Controls.Add(outputHeader, 0, 0);
        outputContainer.Controls.Add(resultsBox, 0, 1);

        layout.Controls.Add(controlsPanel, 0, 0);
        layout.Controls.Add(gridContainer, 0, 1);
        layout.Controls.Add(outputContainer, 0, 2);

        Controls.Add(layout);
    }

    private void LoadSavedBaseline()
    {
        try
        {
            // Prefers the primary file and falls back to the secondary one; when neither exists
            // the path stays primary and the Exists check below skips loading.
            string sourcePath = File.Exists(BaselineFilePath)
                ? BaselineFilePath
                : File.Exists(LegacyBaselineFilePath) ? LegacyBaselineFilePath : BaselineFilePath;

            if (File.Exists(sourcePath))
            {
                string json = File.ReadAllText(sourcePath);
                // A JSON literal null yields null and is ignored; any read or parse failure jumps
                // to the empty catch, leaving the control with no baseline, as if no file existed.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<BenchmarkSnapshot>(json);
                if (loaded != null)
                {
                    baselineSnapshot = loaded;
                    baselineStatusLabel.Text = $"📌 Baseline loaded ({baselineSnapshot.Timestamp:yyyy-MM-dd HH:mm:ss}): " +
                                               $"{baselineSnapshot.AvgLatencyMs:F1}ms avg latency, {baselineSnapshot.JitterMs:F1}ms jitter.";
                    baselineStatusLabel.ForeColor = Cobalt;
                    clearBaselineButton.Visible = true;
                    // Passes the baseline as both sides, so the grid shows it in both columns with
                    // every delta "No change (0.0)" until a run supplies the current side.
                    UpdateComparisonGrid(baselineSnapshot, baselineSnapshot);
                }
            }
        }
        catch { /* Ignore corrupted file */ }
    }

    private void SaveBaseline()
    {
        if (lastRunSnapshot is null) return;
        // Same instance as lastRunSnapshot; the record is immutable, so the two fields cannot
        // drift apart through later changes.
        baselineSnapshot = lastRunSnapshot;

        baselineStatusLabel.Text = $"📌 Baseline locked ({baselineSnapshot.Timestamp:HH:mm:ss}): " +
                                   $"{baselineSnapshot.AvgLatencyMs:F1}ms avg latency, {baselineSnapshot.JitterMs:F1}ms jitter.";
        baselineStatusLabel.ForeColor = Cobalt;
        clearBaselineButton.Visible = true;
        // Both arguments are the same snapshot here, so every delta reads "No change (0.0)".
        UpdateComparisonGrid(baselineSnapshot, lastRunSnapshot);
        setBaselineButton.Enabled = false;

        // The in-memory baseline and label are already updated before the write. A failed write is
        // swallowed, so the baseline then lasts only for this session, and the audit entry below
        // is still recorded.
        try
        {
            string? dir = Path.GetDirectoryName(BaselineFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Indented JSON of the record's properties, read back by LoadSavedBaseline on the next
            // construction.
            string json = System.Text.Json.JsonSerializer.Serialize(baselineSnapshot, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(BaselineFilePath, json);
        }
        catch { /* Ignore save errors */ }

        AuditService.Record("BaselineSaved", $"Latency={baselineSnapshot.AvgLatencyMs:F1}ms, Jitter={baselineSnapshot.JitterMs:F1}ms");
    }

    private void ClearBaseline()
    {
        baselineSnapshot = null;

        try
        {
            // Both locations are removed; leaving the secondary file would let LoadSavedBaseline
            // fall back to it on the next start.
            if (File.Exists(BaselineFilePath))
            {
                File.Delete(BaselineFilePath);
            }

            if (File.Exists(LegacyBaselineFilePath))
            {
                File.Delete(LegacyBaselineFilePath);
            }
        }
        catch { /* Ignore */ }

        baselineStatusLabel.Text = "Baseline cleared. Run a benchmark and save it to re-establish a comparison baseline.";
        baselineStatusLabel.ForeColor = Muted;
        clearBaselineButton.Visible = false;
        setBaselineButton.Enabled = lastRunSnapshot is not null;

        // With a run on record, the grid redraws it against no baseline, so the Baseline column
        // reads "Not set" and the delta "—"; otherwise the rows are simply removed.
        if (lastRunSnapshot is not null)
        {
            UpdateComparisonGrid(null, lastRunSnapshot);
        }
        else
        {
            metricsGrid.Rows.Clear();
        }

        AuditService.Record("BaselineCleared", "User cleared persistent baseline snapshot.");
    }

    private void CancelBenchmark()
    {
        // Only signals the token: RunBenchmarkAsync notices at its next check or pending
        // WaitAsync, reports the cancellation and resets the buttons in its finally. With no run
        // active the field is null and nothing happens.
        try { benchmarkCts?.Cancel(); } catch { }
    }

    private async Task RunBenchmarkAsync()
    {
        runBenchmarkButton.Enabled = false;
        cancelBenchmarkButton.Visible = true;
        resultsBox.Clear();
        resultsBox.AppendText($"Starting network telemetry benchmark at {DateTime.Now:HH:mm:ss}...\n");

        // A fresh source per run; the token is captured locally so every check below belongs to
        // this run.
        benchmarkCts = new CancellationTokenSource();
        var token = benchmarkCts.Token;

        try
        {
            resultsBox.AppendText("• Measuring ICMP round-trip latency & jitter across diverse edge endpoints...\n");
            string[] testHosts = { "1.1.1.1", "8.8.8.8", "9.9.9.9", "208.67.222.222" };
            // An environment variable, when set, replaces the host list entirely; entries are
            // split on commas and used as-is without trimming. The same list is reused for the TCP
            // phase below.
            testHosts = Environment.GetEnvironmentVariable("NETWORK_OPTIMIZER_BENCHMARK_HOSTS")?.Split(',') ?? testHosts;
            // rtts and rttHosts are parallel lists: index i holds a reply time and the host it
            // came from, which the jitter loop needs to pair replies by host.
            var rtts = new List<long>();
            var rttHosts = new List<string>();
            int packetsSent = 0;
            int packetsReceived = 0;

            using (var ping = new System.Net.NetworkInformation.Ping())
            {
                foreach (var host in testHosts)
                {
                    token.ThrowIfCancellationRequested();
                    // Three echo requests per host, so the default four hosts give 12 packets
                    // sent.
                    for (int i = 0; i < 3; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        // Counted before the attempt, so timeouts, errors and non-success replies
                        // all count as lost.
                        packetsSent++;
                        try
                        {
                            // Each ping times out after 1200 ms, and WaitAsync lets cancellation
                            // interrupt a pending reply instead of waiting out that timeout.
                            // Cancellation is rethrown to the outer handler, while every other
                            // failure is swallowed here.
                            var reply = await ping.SendPingAsync(host, 1200).WaitAsync(token);
                            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                packetsReceived++;
                                rtts.Add(reply.RoundtripTime);
                                rttHosts.Add(host);
                                resultsBox.AppendText($"  Reply from {host}: {reply.RoundtripTime}ms\n");
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { /* timeouts */ }
                    }
                }
            }

            token.ThrowIfCancellationRequested();
            // Mean over successful replies only; with no replies at all it reports 0.
            double avgLatency = rtts.Count > 0 ? rtts.Average() : 0;
            
            // Jitter is the mean absolute difference between consecutive successful replies from
            // the same host. Example: host A replies 20, 24, 22 and host B replies 30, 31 give
            // differences 4, 2 and 1 (the A-to-B step is skipped), so jitter = 7 / 3 ≈ 2.3 ms. A
            // lost middle packet makes the first and third replies consecutive.
            double jitter = 0;
            if (rtts.Count > 1)
            {
                double sumDiff = 0;
                int pairs = 0;
                for (int i = 1; i < rtts.Count; i++)
                {
                    if (rttHosts[i] != rttHosts[i - 1]) continue; // jitter is the variation within one host's replies
                    sumDiff += Math.Abs(rtts[i] - rtts[i - 1]);
                    pairs++;
                }
                jitter = pairs > 0 ? sumDiff / pairs : 0;
            }

            // Example: 12 sent and 9 received gives (3 / 12) × 100 = 25%, shown with no decimals
            // in the summary.
            double lossPct = packetsSent > 0 ? ((double)(packetsSent - packetsReceived) / packetsSent) * 100.0 : 0.0;

            // DNS Resolution (using BCL asynchronous DNS client)
            resultsBox.AppendText("• Benchmarking recursive DNS resolution timing...\n");
            var dnsHosts = new[] { "google.com", "cloudflare.com", "microsoft.com", "github.com" };
            // Same override rule as the ping hosts, through a second environment variable.
            dnsHosts = Environment.GetEnvironmentVariable("NETWORK_OPTIMIZER_DNS_HOSTS")?.Split(',') ?? dnsHosts;
            var dnsTimes = new List<double>();
            foreach (var host in dnsHosts)
            {
                token.ThrowIfCancellationRequested();
                // Failed lookups record no time and are left out of the average rather than
                // counted as slow.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    await System.Net.Dns.GetHostAddressesAsync(host).WaitAsync(token);
                    sw.Stop();
                    dnsTimes.Add(sw.Elapsed.TotalMilliseconds);
                    resultsBox.AppendText($"  Resolved {host}: {sw.Elapsed.TotalMilliseconds:F1}ms\n");
                }
                catch (OperationCanceledException) { throw; }
                catch { sw.Stop(); }
            }
            // Average of successful lookups only; 0 when none succeeded.
            double avgDns = dnsTimes.Count > 0 ? dnsTimes.Average() : 0;

            // TCP Handshake timing
            token.ThrowIfCancellationRequested();
            resultsBox.AppendText("• Testing TCP 3-way handshake completion latency (port 443)...\n");
            var tcpTimes = new List<double>();
            // Reuses the ping host list, including any environment override.
            foreach (var host in testHosts)
            {
                token.ThrowIfCancellationRequested();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    using var tcpClient = new System.Net.Sockets.TcpClient();
                    // ConnectAsync gets the token directly, while the 1500 ms delay caps the wait;
                    // whichever task finishes first wins. WhenAny does not throw on cancellation,
                    // so a cancel during this wait surfaces at the next token check. When the
                    // delay wins, no time is recorded and the client is disposed as the try block
                    // exits.
                    var connectTask = tcpClient.ConnectAsync(host, 443, token).AsTask();
                    var delayTask = Task.Delay(1500, token);
                    var completed = await Task.WhenAny(connectTask, delayTask);
                    // Connected is checked because a connect task that faulted also counts as
                    // completed.
                    if (completed == connectTask && tcpClient.Connected)
                    {
                        sw.Stop();
                        tcpTimes.Add(sw.Elapsed.TotalMilliseconds);
                        resultsBox.AppendText($"  TCP Handshake with {host}:443: {sw.Elapsed.TotalMilliseconds:F1}ms\n");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            token.ThrowIfCancellationRequested();
            double avgTcp = tcpTimes.Count > 0 ? tcpTimes.Average() : 0;

            // Local timestamp; the snapshot becomes lastRunSnapshot only after all three phases
            // finish without cancellation.
            var snapshot = new BenchmarkSnapshot(DateTime.Now, avgLatency, jitter, avgDns, avgTcp, lossPct);
            lastRunSnapshot = snapshot;

            resultsBox.AppendText($"\nBenchmark finished. Summary:\n" +
                                  $"Average Latency: {avgLatency:F1}ms | Jitter: {jitter:F1}ms | Loss: {lossPct:F0}%\n" +
                                  $"DNS Lookup Avg: {avgDns:F1}ms | TCP Handshake Avg: {avgTcp:F1}ms\n");

            // Compares against whatever baseline is held, showing "Not set" when there is none.
            UpdateComparisonGrid(baselineSnapshot, snapshot);
            setBaselineButton.Enabled = true;
            exportBenchmarkButton.Enabled = true;

            AuditService.Record("BenchmarkCompleted", $"Latency={avgLatency:F1}ms, Jitter={jitter:F1}ms, DNS={avgDns:F1}ms, TCP={avgTcp:F1}ms");
        }
        catch (OperationCanceledException)
        {
            resultsBox.AppendText("\n⏹ Benchmark cancelled by user.\n");
        }
        catch (Exception ex)
        {
            resultsBox.AppendText($"\nError during benchmark: {ex.Message}\n");
        }
        finally
        {
            // Runs after success, cancellation and error alike; nulling the disposed source tells
            // CancelBenchmark and Dispose that no run is active.
            runBenchmarkButton.Enabled = true;
            cancelBenchmarkButton.Visible = false;
            benchmarkCts?.Dispose();
            benchmarkCts = null;
        }
    }

    private void UpdateComparisonGrid(BenchmarkSnapshot? baseline, BenchmarkSnapshot current)
    {
        // Rebuilt from scratch each time; the row order below is the order the Markdown and CSV
        // exports write.
        metricsGrid.Rows.Clear();
        
        AddMetricRow("ICMP Average Latency", baseline?.AvgLatencyMs, current.AvgLatencyMs, "ms");
        AddMetricRow("Latency Jitter", baseline?.JitterMs, current.JitterMs, "ms");
        AddMetricRow("Packet Loss", baseline?.PacketLossPct, current.PacketLossPct, "%");
        AddMetricRow("DNS Query Resolution", baseline?.DnsResolveTimeMs, current.DnsResolveTimeMs, "ms");
        AddMetricRow("TCP Handshake (Port 443)", baseline?.TcpHandshakeMs, current.TcpHandshakeMs, "ms");
    }

    private void AddMetricRow(string name, double? baseVal, double currVal, string unit, bool lowerIsBetter = true)
    {
        // Without a baseline, the Baseline column reads "Not set" and the delta keeps "—".
        string baseStr = baseVal.HasValue ? $"{baseVal.Value:F1} {unit}" : "Not set";
        string currStr = $"{currVal:F1} {unit}";
        string deltaStr = "—";

        if (baseVal.HasValue)
        {
            double diff = currVal - baseVal.Value;
            // Differences under 0.05 in magnitude would print as 0.0 with F1, so they read "No
            // change (0.0)" instead.
            if (Math.Abs(diff) < 0.05)
            {
                deltaStr = "No change (0.0)";
            }
            else
            {
                // Percent relative to the baseline. Example: baseline 20.0 and current 15.5 give
                // diff -4.5 and pct -22.5, shown as "-4.5 ms (-22.5%)". A baseline of 0 yields
                // 0.0% rather than dividing by zero, so loss rising from 0 to 8.3 reads "+8.3 %
                // (+0.0%)".
                double pct = baseVal.Value > 0 ? (diff / baseVal.Value) * 100.0 : 0.0;
                // Only positive differences get an explicit "+"; negative ones already carry "-"
                // from formatting, which the CellFormatting handler relies on.
                string sign = diff > 0 ? "+" : "";
                deltaStr = $"{sign}{diff:F1} {unit} ({sign}{pct:F1}%)";
            }
        }

        metricsGrid.Rows.Add(name, baseStr, currStr, deltaStr);
    }

    private void ExportBenchmark()
    {
        // Nothing to export until a run has completed.
        if (lastRunSnapshot is null) return;

        using var sfd = new SaveFileDialog
        {
            Title = "Export Benchmark Telemetry",
            Filter = "CSV File (*.csv)|*.csv|Markdown Report (*.md)|*.md|JSON File (*.json)|*.json",
            FileName = $"fennorio-benchmark-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };

        if (sfd.ShowDialog() == DialogResult.OK)
        {
            try
            {
                string content;
                // The format follows the extension of the chosen file name, not the selected
                // filter; any name not ending in .json or .md is written as CSV.
                if (sfd.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // JSON carries both snapshots plus the export time; the baseline serializes as
                    // null when none is held.
                    var payload = new { BaselineSnapshot = baselineSnapshot, LatestSnapshot = lastRunSnapshot, ExportedAt = DateTimeOffset.Now };
                    content = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                }
                else if (sfd.FileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("# FennoRio.com Network Optimizer - Comparative Telemetry Benchmark");
                    sb.AppendLine();
                    sb.AppendLine($"- **Scan Timestamp**: {lastRunSnapshot.Timestamp:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine();
                    sb.AppendLine("| Performance Metric | Baseline (Pre-Tweak) | Latest Test | Improvement / Delta |");
                    sb.AppendLine("| :--- | :--- | :--- | :--- |");
                    // Markdown and CSV copy the grid's displayed text, so they show whatever
                    // comparison the grid holds at that moment; right after saving a baseline, for
                    // example, every delta reads "No change (0.0)".
                    foreach (DataGridViewRow row in metricsGrid.Rows)
                    {
                        sb.AppendLine($"| {row.Cells[0].Value} | {row.Cells[1].Value} | {row.Cells[2].Value} | {row.Cells[3].Value} |");
                    }
                    content = sb.ToString();
                }
                else
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("Performance Metric,Baseline,Latest Test,Delta");
                    foreach (DataGridViewRow row in metricsGrid.Rows)
                    {
                        // Each cell is wrapped in double quotes, so the comma-free column split
                        // survives values containing spaces or parentheses.
                        sb.AppendLine($"\"{row.Cells[0].Value}\",\"{row.Cells[1].Value}\",\"{row.Cells[2].Value}\",\"{row.Cells[3].Value}\"");
                    }
                    content = sb.ToString();
                }

                // Overwrites the chosen file; any write error falls through to the error dialog
                // below, and no audit entry is recorded in that case.
                File.WriteAllText(sfd.FileName, content);
                AuditService.Record("BenchmarkExported", $"Path={sfd.FileName}");
                MessageBox.Show($"Benchmark data successfully exported to:\n{sfd.FileName}", "Benchmark Exported",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to export benchmark: {ex.Message}", "Export Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Signals any benchmark still running when the control is torn down; errors from
                // cancelling or disposing the source are ignored so base disposal always runs.
                benchmarkCts?.Cancel();
                benchmarkCts?.Dispose();
            }
            catch { }
        }

        base.Dispose(disposing);
    }
}
