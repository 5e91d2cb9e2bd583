/*
 * Builds the header of a card and gives it colors: a band holding a title or a track of mode
 * buttons, a one-pixel divider line, and a body, stacked in a single-column table. The Create
 * methods set only layout. Colors come from the Apply methods, which take band, track, chip and
 * line colors from a palette, so those must be called after the controls are built. In dark
 * palettes these colors are blended from the card, text and page colors. In light palettes they
 * reuse palette colors directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class PelriToCardHeader
{
    /// <summary>
    /// Serves both as the track's inner padding and as the gap between neighbouring buttons.
    /// </summary>
    internal const int TrackPadding = 2;
    internal const int BandPaddingY = 3;
    internal const int ModeButtonHeight = 24;

    internal static Padding BandPadding(int horizontal)
    {
        return new Padding(horizontal, BandPaddingY, horizontal, BandPaddingY);
    }

    /// <summary>
    /// A width of zero or less gives an auto-sized button with 8-pixel side padding. A positive
    /// width fixes both Size and MinimumSize to that width with no padding. Height is
    /// ModeButtonHeight either way.
    /// </summary>
    internal static Button CreateModeButton(string text, bool tabStop, int width = 0)
    {
        bool fixedWidth = width > 0;
        Button button = new Button
        {
            Text = text,
            AutoSize = !fixedWidth,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Size = new Size(fixedWidth ? width : 0, ModeButtonHeight),
            MinimumSize = new Size(fixedWidth ? width : 0, ModeButtonHeight),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0),
            Padding = fixedWidth ? new Padding(0) : new Padding(8, 0, 8, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point),
            UseVisualStyleBackColor = false,
            TabStop = tabStop
        };
        // Flat buttons draw a border by default, so it is removed here. ApplyMode removes it
        // again.
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    internal static FlowLayoutPanel CreateTrack(params Button[] buttons)
    {
        FlowLayoutPanel track = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(TrackPadding),
            Margin = new Padding(0)
        };

        for (int i = 0; i < buttons.Length; i++)
        {
            // Every button except the last gets a right margin of TrackPadding. Three buttons
            // therefore get two 2-pixel gaps and no gap after the last one.
            buttons[i].Margin = i < buttons.Length - 1 ? new Padding(0, 0, TrackPadding, 0) : new Padding(0);
            track.Controls.Add(buttons[i]);
        }

        return track;
    }

    /// <summary>
    /// Changes the label's anchor and margin in place, then puts it in a one-cell table. The
    /// table's vertical padding is BandPaddingY and its horizontal padding is the given inset.
    /// </summary>
    internal static TableLayoutPanel CreateTitleBand(Label title, int horizontalInset)
    {
        title.Anchor = AnchorStyles.Left;
        title.Margin = new Padding(0);

        TableLayoutPanel band = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = BandPadding(horizontalInset)
        };
        band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        band.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        band.Controls.Add(title, 0, 0);
        return band;
    }

    internal static Panel CreateHeaderLine()
    {
        return new Panel { Height = 1, Dock = DockStyle.Fill, Margin = new Padding(0) };
    }

    /// <summary>
    /// With fillBody the stack docks Fill and the body row takes the remaining height. Without it
    /// the stack docks Top and sizes itself to its content.
    /// </summary>
    internal static TableLayoutPanel CreateTitleStack(Control band, Control line, Control body, bool fillBody)
    {
        TableLayoutPanel stack = new TableLayoutPanel
        {
            Dock = fillBody ? DockStyle.Fill : DockStyle.Top,
            AutoSize = !fillBody,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The fixed 1-pixel row matches the Panel height from CreateHeaderLine.
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        stack.RowStyles.Add(fillBody ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(band, 0, 0);
        stack.Controls.Add(line, 0, 1);
        stack.Controls.Add(body, 0, 2);
        return stack;
    }

    internal static Padding TitleBodyPadding(int horizontal)
    {
        // The top inset is fixed at 4, while the bottom reuses the horizontal value.
        return new Padding(horizontal, 4, horizontal, horizontal);
    }

    internal static void ApplyTitleBand(Control band, Control line, Control body, PelriToPalette palette)
    {
        band.BackColor = HeaderBand(palette);
        line.BackColor = HeaderLine(palette);
        body.BackColor = palette.CardBackground;

        // The body's parent, when there is one, also gets the card background so the area around
        // the body matches. This step is skipped until the body has been added to a parent.
        Control parent = body.Parent;
        if (parent is not null)
        {
            parent.BackColor = palette.CardBackground;
        }
    }

    internal static void ApplyBand(Control band, Control track, Control line, PelriToPalette palette)
    {
        band.BackColor = HeaderBand(palette);
        track.BackColor = HeaderTrack(palette);
        line.BackColor = HeaderLine(palette);
    }

    /// <summary>
    /// A selected button uses the chip color for its back, border, hover and pressed colors, so it
    /// shows no hover change. Unselected buttons use the track color with the palette's toggle
    /// hover and pressed colors. Only selected buttons switch text color by Enabled.
    /// </summary>
    internal static void ApplyMode(Button button, PelriToPalette palette, bool selected)
    {
        Color track = HeaderTrack(palette);
        Color chip = HeaderChip(palette);
        button.FlatAppearance.BorderSize = 0;
        SetExplicitBackColor(button, selected ? chip : track);
        button.ForeColor = selected
            ? (button.Enabled ? palette.PrimaryText : palette.DisabledForeground)
            : palette.SecondaryText;
        button.FlatAppearance.BorderColor = selected ? chip : track;
        button.FlatAppearance.MouseOverBackColor = selected ? chip : palette.ToggleHoverBackground;
        button.FlatAppearance.MouseDownBackColor = selected ? chip : palette.TogglePressedBackground;
        PelriToButtonTheme.PaintOwnFace(button, palette, selected);
    }

    private static void SetExplicitBackColor(Button button, Color color)
    {
        // If the color already matches, a neighbouring color is set first so the final assignment
        // still changes the value. Example: current and target 0xFF202020 give a temporary
        // 0xFF202021, then 0xFF202020.
        if (button.BackColor.ToArgb() == color.ToArgb())
        {
            button.BackColor = Color.FromArgb(color.ToArgb() ^ 1);
        }

        button.BackColor = color;
    }

    private static Color HeaderBand(PelriToPalette palette)
    {
        // In dark palettes the card background is moved 10% toward the primary text color.
        return palette.IsDark
            ? Mix(palette.CardBackground, palette.PrimaryText, 10)
            : palette.SurfaceBackground;
    }

    private static Color HeaderTrack(PelriToPalette palette)
    {
        // Each channel is lowered by 8 and clamped at 0, so the band (40,40,40) becomes (32,32,32)
        // and a channel of 5 becomes 0. The result is opaque.
        static int Down(int channel) => Math.Max(0, channel - 8);
        Color band = HeaderBand(palette);
        return Color.FromArgb(Down(band.R), Down(band.G), Down(band.B));
    }

    private static Color HeaderChip(PelriToPalette palette)
    {
        // In dark palettes the band color is moved a further 22% toward the primary text color.
        return palette.IsDark
            ? Mix(HeaderBand(palette), palette.PrimaryText, 22)
            : palette.CardBackground;
    }

    private static Color HeaderLine(PelriToPalette palette)
    {
        // In dark palettes the line is 45% of the way from the card background to the page
        // background.
        return palette.IsDark
            ? Mix(palette.CardBackground, palette.PageBackground, 45)
            : palette.Border;
    }

    private static Color Mix(Color from, Color toward, int percent)
    {
        static int Channel(int start, int end, int percent)
        {
            // Integer division truncates toward zero. Start 30, end 230 at 10% gives 30 + 2000/100
            // = 50. Start 230, end 30 gives 210. A percent from 0 to 100 keeps the result between
            // start and end.
            return start + (((end - start) * percent) / 100);
        }

        return Color.FromArgb(
            Channel(from.R, toward.R, percent),
            Channel(from.G, toward.G, percent),
            Channel(from.B, toward.B, percent));
    }
}
