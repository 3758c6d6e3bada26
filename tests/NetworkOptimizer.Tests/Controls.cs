namespace PrilaRen.Tests;

// Finds a control of the program's own tree, as a user would see it.
internal static class Controls
{
    /// <summary>
    /// Depth first, with each control listed before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Exactly one match is asserted, so a test fails when a control becomes ambiguous.
    /// </summary>
    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        Assert.Single(All(root).OfType<T>(), c => match?.Invoke(c) ?? true);

    /// <summary>
    /// A substring match lets the button text carry more than the given words.
    /// </summary>
    public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text.Contains(text));
}
