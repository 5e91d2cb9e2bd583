/*
 * Shared UI pieces: navigation and access-mode enums, an interface for pages that take a palette,
 * the standard page padding, and a helper that stacks a title label over a description label in
 * one auto-sizing column.
 */
namespace PelriTo;

internal enum PelriToDestination
{
    Home,
    ExploreContext,
    StatusDiagnostics,
    SettingsMaintenance
}

internal enum PelriToAccessUiMode
{
    WholeIndex,
    Folder,
    FolderAndWholeIndex
}

internal interface IPelriToThemedPage
{
    void ApplyTheme(PelriToPalette palette);
}

internal static class PelriToSpacing
{
    /// <summary>
    /// A new Padding on every read: 24 on the left and right, 20 on the top and bottom.
    /// </summary>
    internal static Padding Page => new(24, 20, 24, 20);
}

internal static class PelriToTitleStack
{
    /// <summary>The page heading block: title over description.</summary>
    internal static TableLayoutPanel CreateTitleStack(Label title, Label description)
    {
        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Both rows size to their labels, so with AutoSize and GrowAndShrink the docked stack is
        // only as tall as the title and description together.
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(title, 0, 0);
        stack.Controls.Add(description, 0, 1);
        return stack;
    }
}
