/*
 * Gives WinForms buttons rounded, custom-painted faces colored from a palette. ApplyAction and
 * ApplyToggle set BackColor, ForeColor and the FlatAppearance colors, then call PaintOwnFace. On a
 * button's first call, PaintOwnFace stores a FaceState for it in a weak table and hooks its mouse,
 * keyboard, focus, enabled and visible events. Those handlers update the hover and press flags and
 * invalidate the button. OnPaintFace then combines the flags with the stored colors to draw the
 * backdrop, face, border, selection bar, focus ring and text. Whether focus and access-key cues
 * show is asked of Windows with WM_QUERYUISTATE.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal static class PelriToButtonTheme
{
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Primary buttons take the button colors and others the toggle colors; border, hover and
    /// pressed colors come from the toggle set either way. ForeColor takes the disabled color if
    /// the button is disabled at the time of this call.
    /// </summary>
    public static void ApplyAction(Button button, PelriToPalette palette, bool isPrimary)
    {
        Color background = isPrimary ? palette.ButtonBackground : palette.ToggleBackground;
        Color foreground = isPrimary ? palette.ButtonForeground : palette.ToggleForeground;
        Color border = palette.ToggleBorder;

        button.BackColor = background;
        button.ForeColor = button.Enabled ? foreground : palette.DisabledForeground;
        button.FlatAppearance.BorderColor = border;
        button.FlatAppearance.MouseDownBackColor = palette.TogglePressedBackground;
        button.FlatAppearance.MouseOverBackColor = palette.ToggleHoverBackground;
        PaintOwnFace(button, palette, false);
    }

    /// <summary>
    /// Unselected toggles look exactly like secondary action buttons. Selected ones use one color
    /// for face, border, hover and press, so the outline blends in and the mouse does not change
    /// the face.
    /// </summary>
    public static void ApplyToggle(Button button, PelriToPalette palette, bool selected)
    {
        if (!selected)
        {
            ApplyAction(button, palette, false);
            return;
        }

        Color background = palette.ToggleSelectedBackground;
        button.BackColor = background;
        button.ForeColor = button.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        button.FlatAppearance.BorderColor = background;
        button.FlatAppearance.MouseDownBackColor = background;
        button.FlatAppearance.MouseOverBackColor = background;
        PaintOwnFace(button, palette, true);
    }

    /// <summary>
    /// Paint state for one button: Palette and Selected come from the last Apply call, Hovered and
    /// Pressed from the mouse, SpacePressed from the space key.
    /// </summary>
    private sealed class FaceState
    {
        internal PelriToPalette Palette { get; set; } = PelriToPalette.Light;
        internal bool Selected { get; set; }
        internal bool Hovered { get; set; }
        internal bool Pressed { get; set; }
        internal bool SpacePressed { get; set; }
    }

    /// <summary>
    /// Keys are held weakly, so an entry does not keep its button alive; having an entry also marks
    /// that a button's handlers are already attached.
    /// </summary>
    private static readonly ConditionalWeakTable<Button, FaceState> Faces = new ConditionalWeakTable<Button, FaceState>();

    /// <summary>
    /// Handlers are attached only on the first call for a button, so repeated theme changes do not
    /// stack duplicate subscriptions. MouseCaptureChanged shares the release handler, so the
    /// pressed state also ends when capture is lost.
    /// </summary>
    internal static void PaintOwnFace(Button button, PelriToPalette palette, bool selected)
    {
        if (!Faces.TryGetValue(button, out FaceState face))
        {
            face = new FaceState();
            Faces.Add(button, face);
            button.Paint += OnPaintFace;
            button.MouseEnter += OnFaceMouseEnter;
            button.MouseLeave += OnFaceMouseLeave;
            button.MouseDown += OnFaceMouseDown;
            button.MouseUp += OnFaceMouseReleased;
            button.MouseCaptureChanged += OnFaceMouseReleased;
            button.KeyDown += OnFaceKeyDown;
            button.KeyUp += OnFaceKeyUp;
            button.LostFocus += OnFaceLostFocus;
            // A change to Enabled or Visible clears all three transient flags, so the button does
            // not come back looking hovered or pressed.
            button.EnabledChanged += OnFaceReset;
            button.VisibleChanged += OnFaceReset;
        }

        face.Palette = palette;
        face.Selected = selected;
        button.Invalidate();
    }

    private static void OnFaceMouseEnter(object sender, EventArgs e)
    {
        UpdateFace(sender, face => face.Hovered = true);
    }

    private static void OnFaceMouseLeave(object sender, EventArgs e)
    {
        UpdateFace(sender, face => face.Hovered = false);
    }

    private static void OnFaceMouseDown(object sender, MouseEventArgs e)
    {
        // Only the left mouse button shows the pressed face.
        if (e.Button == MouseButtons.Left)
        {
            UpdateFace(sender, face => face.Pressed = true);
        }
    }

    private static void OnFaceMouseReleased(object sender, EventArgs e)
    {
        UpdateFace(sender, face => face.Pressed = false);
    }

    private static void OnFaceKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            UpdateFace(sender, face => face.SpacePressed = true);
        }
    }

    private static void OnFaceKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            UpdateFace(sender, face => face.SpacePressed = false);
        }
    }

    private static void OnFaceLostFocus(object sender, EventArgs e)
    {
        UpdateFace(sender, face => face.SpacePressed = false);
    }

    private static void OnFaceReset(object sender, EventArgs e)
    {
        UpdateFace(sender, face =>
        {
            face.Hovered = false;
            face.Pressed = false;
            face.SpacePressed = false;
        });
    }

    /// <summary>
    /// Ignores senders that are not buttons or have no entry; the Invalidate call makes the next
    /// paint show the change.
    /// </summary>
    private static void UpdateFace(object sender, Action<FaceState> change)
    {
        Button button = sender as Button;
        if (button != null && Faces.TryGetValue(button, out FaceState face))
        {
            change(face);
            button.Invalidate();
        }
    }

    private static void OnPaintFace(object sender, PaintEventArgs e)
    {
        Button button = sender as Button;
        if (button == null || !Faces.TryGetValue(button, out FaceState face))
        {
            return;
        }

        PelriToPalette palette = face.Palette;
        Graphics graphics = e.Graphics;
        // Clearing to the surface behind the button makes the corners outside the rounded shape
        // match it.
        graphics.Clear(BackdropColor(button, palette));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;

        // 8 logical units scaled to the display; at 150% scaling this gives 12.
        int radius = button.LogicalToDeviceUnits(8);
        // The half-pixel inset and the width and height reduced by one keep a 1-pixel outline
        // inside the client area.
        RectangleF rectangle = new RectangleF(0.5F, 0.5F, button.Width - 1F, button.Height - 1F);
        using (SolidBrush brush = new SolidBrush(FaceColor(button, face)))
        {
            graphics.FillRoundedRectangle(brush, rectangle, new SizeF(radius, radius));
        }

        using (Pen border = new Pen(button.FlatAppearance.BorderColor))
        {
            graphics.DrawRoundedRectangle(border, rectangle, new SizeF(radius, radius));
        }

        // A 16 by 3 bar centred horizontally, 2 units above the bottom edge. At 100% scaling on an
        // 80 by 32 button it spans x 32 to 48 at y 27.
        if (face.Selected)
        {
            int indicatorWidth = button.LogicalToDeviceUnits(16);
            int indicatorHeight = button.LogicalToDeviceUnits(3);
            int indicatorY = button.Height - indicatorHeight - button.LogicalToDeviceUnits(2);
            using (SolidBrush indicator = new SolidBrush(palette.Notice))
            {
                graphics.FillRoundedRectangle(
                    indicator,
                    new RectangleF((button.Width - indicatorWidth) / 2F, indicatorY, indicatorWidth, indicatorHeight),
                    new SizeF(indicatorHeight, indicatorHeight));
            }
        }

        (bool showFocusRectangle, bool showMnemonics) = KeyboardCues(button);
        // The focus ring sits 2 pixels inside the face with a corner 4 smaller, so 8 becomes 4 at
        // 100% scaling, and it is drawn only when Windows reports focus cues as visible.
        if (button.Focused && showFocusRectangle)
        {
            using (Pen focus = new Pen(palette.PrimaryText))
            {
                graphics.DrawRoundedRectangle(
                    focus,
                    RectangleF.Inflate(rectangle, -2F, -2F),
                    new SizeF(radius - 4, radius - 4));
            }
        }

        DrawFaceText(button, face, graphics, showMnemonics);
    }

    /// <summary>
    /// Walks up the parents to the first fully opaque BackColor, skipping transparent ones; with no
    /// such parent, the page background is used.
    /// </summary>
    private static Color BackdropColor(Button button, PelriToPalette palette)
    {
        for (Control parent = button.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.BackColor.A == byte.MaxValue)
            {
                return parent.BackColor;
            }
        }

        return palette.PageBackground;
    }

    /// <summary>
    /// A disabled button shows BackColor. The press color needs the space key, or a press while the
    /// pointer is still over the button, so dragging off shows the plain face. Color.Empty marks
    /// "no state" and falls back to BackColor.
    /// </summary>
    private static Color FaceColor(Button button, FaceState face)
    {
        if (!button.Enabled)
        {
            return button.BackColor;
        }

        Color state = face.SpacePressed || (face.Pressed && face.Hovered)
            ? button.FlatAppearance.MouseDownBackColor
            : face.Hovered
                ? button.FlatAppearance.MouseOverBackColor
                : Color.Empty;

        return state.IsEmpty ? button.BackColor : state;
    }

    private static void DrawFaceText(
        Button button,
        FaceState face,
        Graphics graphics,
        bool showMnemonics)
    {
        // Single line, vertically centred, cut with an ellipsis, horizontal alignment taken from
        // TextAlign.
        TextFormatFlags flags = TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine |
            TextFormatFlags.EndEllipsis |
            HorizontalTextFlag(button.TextAlign);
        // With UseMnemonic off, "&" is drawn literally; with it on but cues hidden by Windows, "&"
        // still marks the access key but its underline is not drawn.
        if (!button.UseMnemonic)
        {
            flags |= TextFormatFlags.NoPrefix;
        }
        else if (!showMnemonics)
        {
            flags |= TextFormatFlags.HidePrefix;
        }

        Color foreground = button.Enabled ? button.ForeColor : face.Palette.DisabledForeground;
        // The client area less Padding; with padding (10, 3, 10, 3) on a 100 by 32 button the text
        // box runs from 10 to 90 across and 3 to 29 down.
        Rectangle textBounds = Rectangle.FromLTRB(
            button.Padding.Left,
            button.Padding.Top,
            button.Width - button.Padding.Right,
            button.Height - button.Padding.Bottom);
        // Selected text that is not already bold is drawn in Segoe UI Semibold at the same size
        // and unit; that font is created for this paint and disposed after it.
        if (face.Selected && !button.Font.Bold)
        {
            using (Font selectedFont = new Font("Segoe UI Semibold", button.Font.Size, FontStyle.Regular, button.Font.Unit))
            {
                TextRenderer.DrawText(graphics, button.Text, selectedFont, textBounds, foreground, flags);
            }
        }
        else
        {
            TextRenderer.DrawText(graphics, button.Text, button.Font, textBounds, foreground, flags);
        }
    }

    /// <summary>
    /// ContentAlignment values are bit flags, so masking all three left or all three right values
    /// tests the column whatever the row: MiddleRight gives Right, and every centre value falls
    /// through to HorizontalCenter.
    /// </summary>
    private static TextFormatFlags HorizontalTextFlag(ContentAlignment alignment)
    {
        if ((alignment & (ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft)) != 0)
        {
            return TextFormatFlags.Left;
        }
        if ((alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
        {
            return TextFormatFlags.Right;
        }

        return TextFormatFlags.HorizontalCenter;
    }

    /// <summary>
    /// Bit 0x1 of the reply hides focus rectangles and bit 0x2 hides access-key underlines; each
    /// cue shows only while its bit is clear.
    /// </summary>
    private static (bool showFocusRectangle, bool showMnemonics) KeyboardCues(Button button)
    {
        int cues = (int)SendMessage(button.Handle, 0x129 /* WM_QUERYUISTATE */, IntPtr.Zero, IntPtr.Zero);
        return ((cues & 0x1) == 0, (cues & 0x2) == 0);
    }
}
