/*
 * Builds a settings card that shows the backup destination path inside a thin outline and offers a
 * Browse button. The card picks no folder itself: Browse raises BrowseRequested, and the caller
 * shows the result with ApplyPath. ApplyTheme colors the title band, labels, path outline and
 * button from a palette, and the constructor ends by applying the light palette. The read-only
 * properties expose the title, path, button state, colors, font and mnemonic settings for
 * inspection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class PelriToBackupDestinationCard : Panel
{
    internal const string HeadingText = "Backup destination";
    internal const string DescriptionText =
        "Choose where PelriTo should save backups. This path stays on this computer and is not included in a backup.";

    private readonly Label _titleLabel;
    private readonly TableLayoutPanel _titleBand;
    private readonly Panel _headerLine;
    private readonly TableLayoutPanel _body;
    private readonly Label _descriptionLabel;
    /// <summary>
    /// A Label rather than a text box, so the path is display-only; with UseMnemonic off, an
    /// "&amp;" in a path shows literally instead of marking an access key.
    /// </summary>
    private readonly Label _pathBox;
    /// <summary>
    /// Outer panel from WrapPath; its 1-pixel padding leaves a strip of its own back color visible
    /// around _pathInner.
    /// </summary>
    private readonly Panel _pathFrame;
    private readonly Panel _pathInner;
    private readonly Button _browseButton;
    /// <summary>
    /// Holds the last palette given to ApplyTheme, starting as Light.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;

    internal PelriToBackupDestinationCard()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        Margin = new Padding(0, 8, 0, 0);
        Padding = new Padding(0);
        BorderStyle = BorderStyle.FixedSingle;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = HeadingText,
            Margin = new Padding(0)
        };

        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = DescriptionText,
            Margin = new Padding(0, 0, 0, 8)
        };

        _pathBox = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            MaximumSize = new Size(720, 0),
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Regular, GraphicsUnit.Point),
            Margin = new Padding(0),
            UseMnemonic = false
        };
        // The inner panel comes back through the out parameter so ApplyTheme can color it apart
        // from the outer frame.
        _pathFrame = WrapPath(_pathBox, out _pathInner);

        // The click only forwards to BrowseRequested; with no subscriber it does nothing.
        _browseButton = CreateButton("Browse", delegate(object sender, EventArgs e)
        {
            if (BrowseRequested != null)
            {
                BrowseRequested();
            }
        });

        FlowLayoutPanel buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        buttonRow.Controls.Add(_browseButton);

        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        // Three auto-size rows: description, framed path, button row.
        for (int index = 0; index < 3; index++)
        {
            _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        _body.Controls.Add(_descriptionLabel, 0, 0);
        _body.Controls.Add(_pathFrame, 0, 1);
        _body.Controls.Add(buttonRow, 0, 2);

        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(
            _titleBand,
            _headerLine,
            _body,
            fillBody: false));

        // The title and description also show "&" literally; DisplayLabelsRenderAmpersands is true
        // only while all three labels have UseMnemonic off.
        _titleLabel.UseMnemonic = false;
        _descriptionLabel.UseMnemonic = false;
        ApplyTheme(PelriToPalette.Light);
    }

    internal event Action BrowseRequested;

    internal string TitleText
    {
        get { return _titleLabel.Text; }
    }

    internal string PathText
    {
        get { return _pathBox.Text; }
    }

    internal bool BrowseEnabled
    {
        get { return _browseButton.Enabled; }
    }

    internal bool DisplayLabelsRenderAmpersands
    {
        get { return !_titleLabel.UseMnemonic && !_descriptionLabel.UseMnemonic && !_pathBox.UseMnemonic; }
    }

    internal Color PathForeColor
    {
        get { return _pathBox.ForeColor; }
    }

    internal Color PathFrameBackColor
    {
        get { return _pathFrame.BackColor; }
    }

    internal bool PathUsesSemibold
    {
        // Compares the family name of the path font, which the constructor sets to Segoe UI
        // Semibold.
        get { return _pathBox.Font.FontFamily.Name == "Segoe UI Semibold"; }
    }

    /// <summary>
    /// The text is used as given. AutoSize with a 720-pixel maximum width and no height limit makes
    /// a long path wrap and the label grow taller.
    /// </summary>
    internal void ApplyPath(string path)
    {
        _pathBox.Text = path;
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        _pathBox.ForeColor = palette.PrimaryText;
        // The frame takes the border color and the inner panel the card color, so the frame's
        // 1-pixel padding reads as an outline around the path.
        _pathFrame.BackColor = palette.Border;
        _pathInner.BackColor = palette.CardBackground;
        // false selects the secondary toggle colors rather than the primary button colors.
        PelriToButtonTheme.ApplyAction(_browseButton, palette, false);
    }

    /// <summary>
    /// Two nested panels: the outer padding of 1 sets the outline thickness, and the inner padding
    /// of 4 sets the gap between outline and text.
    /// </summary>
    private static Panel WrapPath(Control path, out Panel inner)
    {
        inner = new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0),
            Padding = new Padding(4)
        };
        inner.Controls.Add(path);

        return new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(1),
            Controls = { inner }
        };
    }

    /// <summary>
    /// A flat button with a 1-pixel border; PelriToButtonTheme.ApplyAction later attaches its own
    /// painted face to it.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick)
    {
        Button button = new Button
        {
            AutoSize = true,
            Text = text,
            Height = 32,
            Padding = new Padding(10, 3, 10, 3),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true
        };
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }
}
