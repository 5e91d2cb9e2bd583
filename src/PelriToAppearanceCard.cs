/*
 * Builds a bordered settings card offering Light and Dark radio choices. ApplyTheme recolors every
 * part from a palette and then checks the choice matching palette.IsDark. A click on a choice
 * raises DarkThemeChosen with that choice's fixed value. _suppressThemeEvents makes the click
 * handlers return silently while ApplyDarkThemeSelection sets the checked state itself. The
 * constructor ends with the light palette, so Light starts checked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class PelriToAppearanceCard : Panel
{
    private readonly Label _titleLabel;
    private readonly TableLayoutPanel _titleBand;
    private readonly Panel _headerLine;
    private readonly TableLayoutPanel _body;
    private readonly Label _descriptionLabel;
    private readonly RadioButton _lightChoice;
    private readonly RadioButton _darkChoice;
    /// <summary>
    /// Set only inside ApplyDarkThemeSelection; while it is true, the click handlers of both
    /// choices return without raising DarkThemeChosen.
    /// </summary>
    private bool _suppressThemeEvents;

    internal PelriToAppearanceCard()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        Margin = new Padding(0, 0, 0, 8);
        Padding = new Padding(0);
        BorderStyle = BorderStyle.FixedSingle;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Appearance",
            Margin = new Padding(0)
        };

        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = "Light or dark for this app on this computer. This choice is not included in a backup.",
            Margin = new Padding(0, 0, 0, 8)
        };

        _lightChoice = CreateThemeChoice("Light", isDark: false);
        _darkChoice = CreateThemeChoice("Dark", isDark: true);

        FlowLayoutPanel choiceRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        choiceRow.Controls.Add(_lightChoice);
        choiceRow.Controls.Add(_darkChoice);

        // One column with two auto-size rows: the description, then the row of choices.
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
        _body.Controls.Add(choiceRow, 0, 1);

        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(
            _titleBand,
            _headerLine,
            _body,
            fillBody: false));
        // Besides coloring, this checks Light through ApplyDarkThemeSelection, because the light
        // palette is not dark.
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>
    /// The card only reports the choice here; colors and the checked state change only when
    /// ApplyTheme is called.
    /// </summary>
    internal event Action<bool> DarkThemeChosen;

    /// <summary>
    /// After ApplyTheme this matches palette.IsDark, since ApplyDarkThemeSelection sets both
    /// buttons explicitly.
    /// </summary>
    internal bool SelectedIsDarkTheme
    {
        get { return _darkChoice.Checked; }
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        // Both choices sit in choiceRow, so the Parent check also gives that row the card
        // background.
        RadioButton[] choices = new RadioButton[] { _lightChoice, _darkChoice };
        for (int index = 0; index < choices.Length; index++)
        {
            RadioButton choice = choices[index];
            choice.ForeColor = palette.PrimaryText;
            choice.BackColor = palette.CardBackground;
            if (choice.Parent != null)
            {
                choice.Parent.BackColor = palette.CardBackground;
            }
        }

        // Runs last, so the checked state follows the palette passed in.
        ApplyDarkThemeSelection(palette.IsDark);
    }

    /// <summary>
    /// Goes through PerformClick, so the same Click handler runs as for a real click and raises
    /// DarkThemeChosen unless suppressed.
    /// </summary>
    internal void PerformThemeChoiceClick(bool isDark)
    {
        RadioButton choice = isDark ? _darkChoice : _lightChoice;
        choice.PerformClick();
    }

    /// <summary>
    /// isDark is captured by the handler, so each button always reports its own value; the
    /// accessible name becomes, for example, "Use dark theme".
    /// </summary>
    private RadioButton CreateThemeChoice(string text, bool isDark)
    {
        RadioButton radioButton = new RadioButton
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 18, 0),
            Text = text
        };
        radioButton.AccessibleName = "Use " + text.ToLowerInvariant() + " theme";

        radioButton.Click += delegate(object sender, EventArgs e)
        {
            if (_suppressThemeEvents)
            {
                return;
            }

            if (DarkThemeChosen != null)
            {
                DarkThemeChosen(isDark);
            }
        };

        return radioButton;
    }

    /// <summary>
    /// Both buttons are set directly rather than left to radio grouping, and the finally block
    /// clears the flag even if setting Checked throws, so later clicks still raise the event.
    /// </summary>
    private void ApplyDarkThemeSelection(bool isDark)
    {
        _suppressThemeEvents = true;
        try
        {
            _darkChoice.Checked = isDark;
            _lightChoice.Checked = !isDark;
        }
        finally
        {
            _suppressThemeEvents = false;
        }
    }
}
