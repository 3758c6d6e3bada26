/*
 * Runs the main window in a message loop on an STA thread.
 */
namespace PrilaRen;

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new MainForm());
}
