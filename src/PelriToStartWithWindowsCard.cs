/*
 * A settings card with a heading, a wrapped description and one checkbox for starting at sign-in.
 * A user click raises StartWithWindowsChosen with the new state. ApplyStartWithWindows shows the
 * stored state without raising it, and ApplyTheme recolors the panel, header and labels from a
 * palette.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class PelriToStartWithWindowsCard : Panel
{
    internal const string HeadingText = "Start with Windows";
    internal const string DescriptionText =
        "Start PelriTo in the tray when you sign in to Windows. This choice stays on this computer.";
    internal const string CheckText = "Start PelriTo when I sign in";

    private readonly Label _titleLabel;
    private readonly TableLayoutPanel _titleBand;
    private readonly Panel _headerLine;
    private readonly TableLayoutPanel _body;
    private readonly Label _descriptionLabel;
    private readonly CheckBox _startCheck;
    /// <summary>
    /// This flag is set only while ApplyStartWithWindows writes Checked, so the Click handler stays
    /// silent during that write.
    /// </summary>
    private bool _suppressEvents;

    internal PelriToStartWithWindowsCard()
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

        _startCheck = new CheckBox
        {
            AutoSize = true,
            Text = CheckText,
            Margin = new Padding(0),
            UseMnemonic = false
        };
        // With AutoCheck, a CheckBox toggles Checked before it raises Click, so the handler
        // reports the new value. Setting Checked in code raises CheckedChanged, not Click.
        _startCheck.Click += (_, _) =>
        {
            if (!_suppressEvents)
            {
                StartWithWindowsChosen?.Invoke(_startCheck.Checked);
            }
        };

        // This is a single column with two auto-sized rows: the description in row 0 and the
        // checkbox in row 1.
        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.Controls.Add(_descriptionLabel, 0, 0);
        _body.Controls.Add(_startCheck, 0, 1);

        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        // With fillBody false, the body keeps its auto-sized height under the title band and
        // header line.
        Controls.Add(PelriToCardHeader.CreateTitleStack(_titleBand, _headerLine, _body, fillBody: false));

        // With mnemonics off, an ampersand in the text is drawn literally and is not treated as an
        // access-key marker.
        _titleLabel.UseMnemonic = false;
        _descriptionLabel.UseMnemonic = false;
        // The light palette is applied at construction, so the card has colors before any later
        // ApplyTheme call.
        ApplyTheme(PelriToPalette.Light);
    }

    internal event Action<bool>? StartWithWindowsChosen;

    internal bool StartWithWindowsChecked => _startCheck.Checked;

    /// <summary>
    /// This is true only when all three labels have mnemonics turned off.
    /// </summary>
    internal bool DisplayLabelsRenderAmpersands =>
        !_titleLabel.UseMnemonic && !_descriptionLabel.UseMnemonic && !_startCheck.UseMnemonic;

    /// <summary>Shows the stored state without raising <see cref="StartWithWindowsChosen"/>.</summary>
    internal void ApplyStartWithWindows(bool startWithWindows)
    {
        _suppressEvents = true;
        // The finally block clears the flag even if setting Checked throws, so later user clicks
        // still raise the event.
        try
        {
            _startCheck.Checked = startWithWindows;
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        _startCheck.ForeColor = palette.PrimaryText;
        // The checkbox back color is set explicitly to the card background so it matches the
        // panel.
        _startCheck.BackColor = palette.CardBackground;
    }
}
