/*
 * Shows a simple page with a bold title, a description and a fixed "Planned" caption, stacked in a
 * single-column table. It starts in the Light palette, and ApplyTheme recolors it when the host
 * switches themes through IPelriToThemedPage.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelriTo;

internal sealed class PelriToPlaceholderPage : UserControl, IPelriToThemedPage
{
    private readonly TableLayoutPanel _root;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly Label _plannedLabel;

    public PelriToPlaceholderPage(string title, string description)
    {
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold, GraphicsUnit.Point),
            Text = title,
            Margin = new Padding(0, 0, 0, 4)
        };

        // A height of 0 in MaximumSize leaves the height open, so this auto-sized label wraps its
        // text at 680 pixels wide and grows downward as needed.
        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point),
            Text = description,
            Margin = new Padding(0, 0, 0, 8)
        };

        _plannedLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Planned",
            Margin = new Padding(0)
        };

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        // The first three auto-size rows fit the labels, and the fourth row at 100 percent takes
        // the rest of the height, which keeps the labels packed at the top.
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        _root.Controls.Add(_titleLabel, 0, 0);
        _root.Controls.Add(_descriptionLabel, 0, 1);
        _root.Controls.Add(_plannedLabel, 0, 2);

        Controls.Add(_root);
        // Colors are set here so the page is readable before any host calls ApplyTheme, and a
        // later call simply overwrites them.
        ApplyTheme(PelriToPalette.Light);
    }

    public void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        // The caption uses the Border color instead of a text color, which gives it a muted look.
        _plannedLabel.ForeColor = palette.Border;
    }
}
