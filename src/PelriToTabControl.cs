/*
 * Paints tab headers and the control's background itself, taking colors from the PelriToTheme dark
 * flag and border color. The constructor switches to owner-drawn, fixed-size tabs, and the
 * background-erase message is answered by filling with BackColor. RefreshTheme repaints the
 * control and its children, so theme changes show on the next paint.
 */
using System.Drawing;
using System.Windows.Forms;

internal sealed class PelriToTabControl : TabControl
{
    private const int WM_ERASEBKGND = 0x14;
    private static readonly Size DefaultItemSize = new(150, 28);
    public PelriToTabControl()
    {
        // Owner-draw fixed mode makes Windows raise DrawItem for each tab header, sized by
        // ItemSize.
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = DefaultItemSize;
        Padding = new Point(12, 4);
        DrawItem += OnDrawTabItem;
    }
    public void RefreshTheme()
    {
        // Without a handle nothing is on screen yet, and the first paint already reads the current
        // theme.
        if (!IsHandleCreated)
        {
            return;
        }
        Invalidate(true);
    }
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_ERASEBKGND)
        {
            using var g = Graphics.FromHdc(m.WParam);
            using var backgroundBrush = new SolidBrush(BackColor);
            g.FillRectangle(backgroundBrush, ClientRectangle);
            // A nonzero result tells Windows the background is erased, so default erasing is
            // skipped.
            m.Result = 1;
            return;
        }
        base.WndProc(ref m);
    }
    private void OnDrawTabItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= TabCount)
        {
            return;
        }
        var tabPage = TabPages[e.Index];
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        var (backgroundColor, textColor) = selected
            ? GetSelectedPalette()
            : GetUnselectedPalette();
        using (var backgroundBrush = new SolidBrush(backgroundColor))
        {
            e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
        }
        // The text area is inset 4 pixels per side; a 150-wide tab gives 142 pixels starting at
        // X+4.
        var textRectangle = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics,
            tabPage.Text,
            Font,
            textRectangle,
            textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        using var borderPen = new Pen(PelriToTheme.GetBorderColor());
        // DrawRectangle covers width+1 pixels, so subtracting one keeps the right and bottom edges
        // inside the tab bounds.
        e.Graphics.DrawRectangle(
            borderPen,
            e.Bounds.X,
            e.Bounds.Y,
            e.Bounds.Width - 1,
            e.Bounds.Height - 1);
    }
    private static (Color BackColor, Color TextColor) GetSelectedPalette()
    {
        if (!PelriToTheme.DarkTheme)
        {
            return (Color.FromArgb(86, 112, 181), Color.White);
        }
        // Selected text stays white in both themes; only the fill changes.
        return (Color.FromArgb(109, 78, 124), Color.White);
    }
    private static (Color BackColor, Color TextColor) GetUnselectedPalette()
    {
        if (!PelriToTheme.DarkTheme)
        {
            return (Color.FromArgb(248, 249, 251), Color.FromArgb(68, 77, 92));
        }
        return (Color.FromArgb(49, 53, 60), Color.FromArgb(220, 225, 233));
    }
}
