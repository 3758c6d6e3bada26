/*
 * Isolates test state. A static constructor sets environment variables before any member is first
 * used, Reset clears the seeded hive keys and the data folder, and Seed writes DWORD values.
 * Because tests share the registry, the environment and this folder, the assembly runs them one at
 * a time.
 */
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace PrilaRen.Tests;

// Points Mono's file-backed registry and the local application data folder at a temporary folder,
// before the first registry use and before AnalyticsControl reads its paths; the benchmark at this machine.
internal static class Sandbox
{
    public const string Tcpip = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

    /// <summary>
    /// A fresh folder under the temp path for each test run.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "network-optimizer-tests-" + Guid.NewGuid().ToString("N"));

    static Sandbox()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("NETWORK_OPTIMIZER_BENCHMARK_HOSTS", "127.0.0.1,127.0.0.2,127.0.0.3,127.0.0.4");
        Environment.SetEnvironmentVariable("NETWORK_OPTIMIZER_DNS_HOSTS", "localhost");
    }

    public static string DataFolder(string product = "FennoRio.com Network Optimizer") =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product);

    public static void Reset()
    {
        // Passing false means a missing key is not an error.
        Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        var data = Path.Combine(Root, "data");
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    public static void Seed(string path, params (string Name, long Value)[] values)
    {
        using var key = Registry.LocalMachine.CreateSubKey(path);
        foreach (var (name, value) in values)
        {
            // A DWORD is 32 bits, so values up to 0xFFFFFFFF are cast without an overflow check
            // and keep their bits.
            key.SetValue(name, unchecked((int)value), RegistryValueKind.DWord);
        }
    }
}
