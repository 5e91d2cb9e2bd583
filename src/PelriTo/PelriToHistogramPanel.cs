/*
 * Draws a bar chart of HistogramItem counts. UpdateData swaps in the items and clears hover state.
 * OnPaint scales every bar against the largest count and thins out the labels so they do not
 * overlap. Mouse moves map an x position to a bar through IndexAt and show that bar's count in a
 * tooltip. Slot widths are recomputed from the current client width on each paint and hit test, so
 * nothing is cached across resizes. When all counts are zero, or there are no items, EmptyText is
 * centered instead.
 */
using PelriTo.Server.Models;

namespace PelriTo;

/// <summary>One bar a bucket, bucket labels underneath, a tooltip with the bar's count.</summary>
internal sealed class PelriToHistogramPanel : Panel
{
    internal const string EmptyText = "No activity in this range";
    private const int LabelHeight = 16;
    private const int BarGap = 2;

    private readonly ToolTip _toolTip = new();
    private readonly Font _labelFont = new("Segoe UI", 7.5F, FontStyle.Regular, GraphicsUnit.Point);
    private IReadOnlyList<HistogramItem> _items = Array.Empty<HistogramItem>();
    private string _tooltipLabel = "";
    private PelriToPalette _palette = PelriToPalette.Light;
    /// <summary>
    /// -1 means no bar is hovered; OnMouseMove compares against this so the tooltip is only reset
    /// when the pointer crosses into another bar.
    /// </summary>
    private int _hoveredIndex = -1;

    public PelriToHistogramPanel()
    {
        DoubleBuffered = true;
        // Repaints the whole control on resize, because every slot width depends on ClientSize.
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// All over an empty list is true, so no items also counts as empty, which keeps OnPaint from
    /// calling Max on an empty list.
    /// </summary>
    internal bool IsEmpty => _items.All(static item => item.Count == 0);

    internal void SetTheme(bool isDark)
    {
        _palette = PelriToPalette.For(isDark);
        BackColor = _palette.HistogramBackground;
        Invalidate();
    }

    internal void UpdateData(IReadOnlyList<HistogramItem> items, string tooltipLabel)
    {
        _items = items ?? Array.Empty<HistogramItem>();
        _tooltipLabel = tooltipLabel ?? "";
        _hoveredIndex = -1;
        // The old tooltip text belongs to the previous data, so it is cleared rather than left
        // showing a stale count.
        _toolTip.SetToolTip(this, null);
        Invalidate();
    }

    internal string TooltipTextAt(int index)
        => $"{_items[index].Count:N0} {_tooltipLabel}";

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.Clear(_palette.HistogramBackground);
        if (IsEmpty)
        {
            TextRenderer.DrawText(graphics, EmptyText, _labelFont, ClientRectangle, _palette.HistogramEmptyText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            return;
        }

        // Clamped to 1 so the height ratio below never divides by zero.
        int max = Math.Max(1, _items.Max(static item => item.Count));
        int plotHeight = Math.Max(0, ClientSize.Height - LabelHeight);
        int labelWidth = _items.Max(item => TextRenderer.MeasureText(item.Label, _labelFont).Width);
        // How many bars apart labels are drawn: the widest label divided by one bar width, rounded
        // up. Labels 30 px wide over 12 px bars give ceil(2.5) = 3, so labels sit under bars 0, 3,
        // 6, … and each may span three bar widths.
        int labelStep = Math.Max(1, (int)Math.Ceiling(labelWidth / Math.Max(1F, BarWidth())));
        using SolidBrush track = new(_palette.HistogramTrack);
        using SolidBrush bar = new(_palette.HistogramBar);
        for (int index = 0; index < _items.Count; index++)
        {
            RectangleF slot = BarSlot(index, plotHeight);
            graphics.FillRectangle(track, slot);
            // Height is proportional to the largest count: with max 40 and a 100 px slot, a count
            // of 10 draws 25 px, grown upward from the slot's bottom.
            float height = slot.Height * _items[index].Count / max;
            graphics.FillRectangle(bar, slot.Left, slot.Bottom - height, slot.Width, height);
            if (index % labelStep == 0)
            {
                Rectangle labelBounds = new((int)slot.Left, plotHeight, (int)(BarWidth() * labelStep), LabelHeight);
                TextRenderer.DrawText(graphics, _items[index].Label, _labelFont, labelBounds, _palette.HistogramLabel,
                    TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hovering an empty chart shows no tooltip, since no bars are drawn there.
        int index = IsEmpty ? -1 : IndexAt(e.X);
        if (index == _hoveredIndex)
        {
            return;
        }

        _hoveredIndex = index;
        _toolTip.SetToolTip(this, index < 0 ? null : TooltipTextAt(index));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoveredIndex = -1;
        _toolTip.SetToolTip(this, null);
    }

    internal int IndexAt(int x)
    {
        if (_items.Count == 0 || x < 0 || x >= ClientSize.Width)
        {
            return -1;
        }

        // Clamped to the last bar to guard against float rounding of x / width at the right edge
        // producing an index equal to Count.
        return Math.Min(_items.Count - 1, (int)(x / BarWidth()));
    }

    /// <summary>
    /// Equal share of the width per item; Math.Max keeps the width defined when there are no items.
    /// </summary>
    private float BarWidth() => ClientSize.Width / (float)Math.Max(1, _items.Count);

    private RectangleF BarSlot(int index, int plotHeight)
    {
        float width = BarWidth();
        // Each slot leaves BarGap pixels free on its right but is never narrower than 1 px.
        return new RectangleF(index * width, 0F, Math.Max(1F, width - BarGap), plotHeight);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            _labelFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
