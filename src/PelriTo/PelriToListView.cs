namespace PelriTo;

internal sealed class PelriToListView : ListView
{
    public PelriToListView()
    {
        DoubleBuffered = true;
    }

    /// <summary>Carries the list's current colours to its rows.</summary>
    internal void RefreshTheme()
    {
        foreach (ListViewItem item in Items)
        {
            item.ForeColor = ForeColor;
            item.BackColor = BackColor;
        }

        Invalidate();
    }
}
