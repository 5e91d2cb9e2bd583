/*
 * Builds a WinForms settings page that stacks a title block, three hosted cards and two bordered
 * sections (backup/restore and support report) in a single-column auto-sized table. Clicking a
 * section button calls the action the caller passed in. Events from the hosted cards are relayed
 * through the page's own events, so the owner subscribes only to the page. The busy-state methods
 * disable and relabel buttons, then restyle them with the palette stored by ApplyTheme, which also
 * recolors every section. Internal read-only properties expose button text, enabled state and
 * label settings for inspection.
 */
using System.Diagnostics.CodeAnalysis;

namespace PelriTo.Server.Tray;

[SuppressMessage(
    "Microsoft.Performance",
    "CA1812:AvoidUninstantiatedInternalClasses",
    Justification = "Instantiated by the main form.")]
internal sealed class PelriToSettingsPage : UserControl, IPelriToThemedPage
{
    /// <summary>
    /// Single-column table with six auto-sized rows in a fixed order: title stack, access card,
    /// start-with-Windows card, backup destination card, backup panel, support panel.
    /// FirstHostedCardHeading relies on the access card sitting in row 1.
    /// </summary>
    private readonly TableLayoutPanel _root;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly PelriToAccessCard _accessCard;
    private readonly PelriToBackupDestinationCard _backupDestinationCard;
    private readonly PelriToStartWithWindowsCard _startWithWindowsCard;

    /// <summary>
    /// Bordered backup section. The band, header line and body are kept as fields so ApplyTheme can
    /// recolor them after construction.
    /// </summary>
    private readonly Panel _backupPanel;
    private readonly TableLayoutPanel _backupBand;
    private readonly Panel _backupHeaderLine;
    private readonly TableLayoutPanel _backupBody;
    private readonly Label _backupTitleLabel;
    private readonly Label _backupDescriptionLabel;
    private readonly Button _backupButton;
    private readonly Button _restoreButton;

    private readonly Panel _supportPanel;
    private readonly TableLayoutPanel _supportBand;
    private readonly Panel _supportHeaderLine;
    private readonly TableLayoutPanel _supportBody;
    private readonly Label _supportTitleLabel;
    private readonly Label _supportDescriptionLabel;
    private readonly Button _supportReportButton;
    /// <summary>
    /// The palette from the last ApplyTheme call. The busy-state methods reuse it so buttons
    /// restyled after an enable change match the current theme.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;

    /// <summary>
    /// The three actions run directly on the matching button click. publicMcpUrl is only forwarded
    /// to the access card.
    /// </summary>
    public PelriToSettingsPage(
        Action backupAction,
        Action restoreAction,
        Action exportSupportReportAction,
        string publicMcpUrl = "")
    {
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;
        // _root is docked Top and auto-sized, so the page shows scroll bars when its content is
        // taller than the visible area.
        AutoScroll = true;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Settings",
            Margin = new Padding(0, 0, 0, 4)
        };

        // A MaximumSize height of 0 means no height limit, so this auto-sized label wraps at 760
        // pixels and grows downward.
        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point),
            Text = "Back up this computer's PelriTo data, restore a portable backup, or export a support report.",
            Margin = new Padding(0, 0, 0, 12)
        };

        _accessCard = new PelriToAccessCard(publicMcpUrl, false);
        // Each relay uses ?.Invoke, so a card event is dropped when nothing subscribes to the
        // page. The page's event is read when the card raises its event, so handlers added after
        // construction still receive it.
        _accessCard.BrowseRequested += () => BrowseAccessFolderRequested?.Invoke();
        _accessCard.SelectionChanged += () => AccessSelectionChanged?.Invoke();
        _accessCard.RegenerateRequested += () => RegenerateAccessTokenRequested?.Invoke();
        _accessCard.CopyTextRequested += text => CopyAccessTextRequested?.Invoke(text);

        _backupDestinationCard = new PelriToBackupDestinationCard();
        _backupDestinationCard.BrowseRequested += () => BrowseBackupDestinationRequested?.Invoke();

        _startWithWindowsCard = new PelriToStartWithWindowsCard();
        _startWithWindowsCard.StartWithWindowsChosen += enabled =>
            StartWithWindowsChosen?.Invoke(enabled);

        _backupTitleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Backup & Restore",
            Margin = new Padding(0)
        };

        _backupDescriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = "Backup Context writes an unencrypted .mcbackup of this computer's activity, memory, and weekly digests. Store that file accordingly. Restore Backup replaces this computer's context; it does not merge.",
            Margin = new Padding(0, 0, 0, 8)
        };

        // CreateButton attaches the lambda as the Click handler. The sender and event arguments
        // are discarded before calling the caller's action.
        _backupButton = CreateButton("Backup Context",
            (_, _) => backupAction());
        _restoreButton = CreateButton("Restore Backup",
            (_, _) => restoreAction());

        // WrapContents lets the Restore button move below the Backup button when the panel is too
        // narrow for both on one row.
        var backupButtons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        backupButtons.Controls.Add(_backupButton);
        backupButtons.Controls.Add(_restoreButton);

        _backupBody = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        // One auto-size row per child, so each row takes its own control's height.
        _backupBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _backupBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _backupBody.Controls.Add(_backupDescriptionLabel, 0, 0);
        _backupBody.Controls.Add(backupButtons, 0, 1);

        _backupBand = PelriToCardHeader.CreateTitleBand(_backupTitleLabel, 12);
        _backupHeaderLine = PelriToCardHeader.CreateHeaderLine();
        _backupPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
            Padding = new Padding(0),
            BorderStyle = BorderStyle.FixedSingle
        };
        _backupPanel.Controls.Add(PelriToCardHeader.CreateTitleStack(
            _backupBand, _backupHeaderLine, _backupBody, false));

        _supportTitleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Support Report",
            Margin = new Padding(0)
        };

        _supportDescriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = "Export a privacy-bounded diagnostic archive for support. The archive is saved locally and revealed in Windows Explorer when ready.",
            Margin = new Padding(0, 0, 0, 8)
        };

        _supportReportButton = CreateButton("Export Support Report",
            (_, _) => exportSupportReportAction());

        _supportBody = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        _supportBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _supportBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _supportBody.Controls.Add(_supportDescriptionLabel, 0, 0);
        _supportBody.Controls.Add(_supportReportButton, 0, 1);

        _supportBand = PelriToCardHeader.CreateTitleBand(_supportTitleLabel, 12);
        _supportHeaderLine = PelriToCardHeader.CreateHeaderLine();
        _supportPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
            Padding = new Padding(0),
            BorderStyle = BorderStyle.FixedSingle
        };
        _supportPanel.Controls.Add(PelriToCardHeader.CreateTitleStack(
            _supportBand, _supportHeaderLine, _supportBody, false));

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 6,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Adds one auto-size row for each of the six children placed below. The count must stay in
        // step with RowCount and the Add calls.
        for (var i = 0; i < 6; i++)
        {
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        // Labels show '&' literally instead of treating it as a mnemonic prefix.
        foreach (var label in new[]
        {
            _titleLabel,
            _descriptionLabel,
            _backupTitleLabel,
            _backupDescriptionLabel,
            _supportTitleLabel,
            _supportDescriptionLabel
        })
        {
            // For example, the title "Backup & Restore" would otherwise lose its '&' and underline
            // the character after it. DisplayLabelsRenderAmpersands checks that this setting
            // holds.
            label.UseMnemonic = false;
        }

        var titleStack = PelriToTitleStack.CreateTitleStack(_titleLabel, _descriptionLabel);

        // Row indexes here fix the visual order and the row that FirstHostedCardHeading inspects.
        _root.Controls.Add(titleStack, 0, 0);
        _root.Controls.Add(_accessCard, 0, 1);
        _root.Controls.Add(_startWithWindowsCard, 0, 2);
        _root.Controls.Add(_backupDestinationCard, 0, 3);
        _root.Controls.Add(_backupPanel, 0, 4);
        _root.Controls.Add(_supportPanel, 0, 5);

        Controls.Add(_root);

        // Runs last because ApplyTheme touches every control field. Calling it earlier would reach
        // fields that are still null.
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>
    /// Read-only views of control state, used to inspect the page without reaching into its private
    /// controls.
    /// </summary>
    internal string SupportReportButtonText => _supportReportButton.Text;
    internal bool SupportReportButtonEnabled => _supportReportButton.Enabled;

    internal string TitleText => _titleLabel.Text;
    internal string BackupButtonText => _backupButton.Text;
    internal string RestoreButtonText => _restoreButton.Text;
    internal bool BackupButtonEnabled => _backupButton.Enabled;
    internal bool RestoreButtonEnabled => _restoreButton.Enabled;

    internal PelriToAccessCard AccessCard => _accessCard;

    /// <summary>
    /// Returns the access card's static heading only when row 1 holds a PelriToAccessCard.
    /// Otherwise it returns an empty string.
    /// </summary>
    internal string FirstHostedCardHeading => _root.GetControlFromPosition(0, 1) is PelriToAccessCard
        ? PelriToAccessCard.HeadingText
        : string.Empty;

    internal PelriToBackupDestinationCard BackupDestinationCard => _backupDestinationCard;
    internal PelriToStartWithWindowsCard StartWithWindowsCard => _startWithWindowsCard;
    internal bool StartWithWindowsChecked => _startWithWindowsCard.StartWithWindowsChecked;

    /// <summary>
    /// True only when all six page labels have mnemonics turned off and each of the three hosted
    /// cards reports the same for its own labels.
    /// </summary>
    internal bool DisplayLabelsRenderAmpersands =>
        new[]
        {
            _titleLabel,
            _descriptionLabel,
            _backupTitleLabel,
            _backupDescriptionLabel,
            _supportTitleLabel,
            _supportDescriptionLabel
        }.All(label => label.UseMnemonic == false) &&
        _accessCard.DisplayLabelsRenderAmpersands &&
        _backupDestinationCard.DisplayLabelsRenderAmpersands &&
        _startWithWindowsCard.DisplayLabelsRenderAmpersands;

    internal void ApplyStartWithWindows(bool startWithWindows)
    {
        _startWithWindowsCard.ApplyStartWithWindows(startWithWindows);
    }

    /// <summary>
    /// Relayed from the hosted cards' events wired in the constructor. Each stays null until the
    /// owner subscribes.
    /// </summary>
    internal event Action? BrowseBackupDestinationRequested;
    internal event Action? BrowseAccessFolderRequested;
    internal event Action? AccessSelectionChanged;
    internal event Action? RegenerateAccessTokenRequested;
    internal event Action<string>? CopyAccessTextRequested;
    internal event Action<bool>? StartWithWindowsChosen;

    internal void ApplyBackupDestination(string path)
    {
        _backupDestinationCard.ApplyPath(path);
    }

    /// <summary>Toggles support-report export busy state.</summary>
    internal void SetSupportReportBusy(bool isBusy)
    {
        // The button is restyled with the stored palette so its look follows the new Enabled state
        // under the current theme.
        _supportReportButton.Enabled = !isBusy;
        _supportReportButton.Text = isBusy ? "Exporting..." : "Export Support Report";
        PelriToButtonTheme.ApplyAction(_supportReportButton, _palette, false);
    }

    internal void SetBackupBusy(bool isBusy)
    {
        // A backup disables both buttons, so a restore cannot start while it runs. Only the Backup
        // text changes: SetBackupBusy(true) shows "Backing Up..." next to a disabled "Restore
        // Backup". Because this method and SetRestoreBusy set the same Enabled flags, clearing
        // either busy state re-enables both buttons.
        _backupButton.Enabled = !isBusy;
        _restoreButton.Enabled = !isBusy;
        _backupButton.Text = isBusy ? "Backing Up..." : "Backup Context";
        PelriToButtonTheme.ApplyAction(_backupButton, _palette, false);
        PelriToButtonTheme.ApplyAction(_restoreButton, _palette, false);
    }

    internal void SetRestoreBusy(bool isBusy)
    {
        _backupButton.Enabled = !isBusy;
        _restoreButton.Enabled = !isBusy;
        // Mirror of SetBackupBusy: both buttons are disabled, but only the Restore label changes,
        // to "Preparing Restore...".
        _restoreButton.Text = isBusy ? "Preparing Restore..." : "Restore Backup";
        PelriToButtonTheme.ApplyAction(_backupButton, _palette, false);
        PelriToButtonTheme.ApplyAction(_restoreButton, _palette, false);
    }

    public void ApplyTheme(PelriToPalette palette)
    {
        // Stored before any other step so later busy-state calls restyle buttons with this
        // palette.
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;

        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;

        // Each hosted card themes its own controls. The page only passes the palette on.
        _accessCard.ApplyTheme(palette);
        _backupDestinationCard.ApplyTheme(palette);
        _startWithWindowsCard.ApplyTheme(palette);

        _backupPanel.BackColor = palette.CardBackground;
        // Colors the title band, divider line and body of the backup section as a unit. The
        // panel's own background is set just above.
        PelriToCardHeader.ApplyTitleBand(_backupBand, _backupHeaderLine, _backupBody, palette);
        _backupTitleLabel.ForeColor = palette.PrimaryText;
        _backupDescriptionLabel.ForeColor = palette.SecondaryText;

        _supportPanel.BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_supportBand, _supportHeaderLine, _supportBody, palette);
        _supportTitleLabel.ForeColor = palette.PrimaryText;
        _supportDescriptionLabel.ForeColor = palette.SecondaryText;

        // All three buttons use the same action styling with the new palette.
        PelriToButtonTheme.ApplyAction(_backupButton, palette, false);
        PelriToButtonTheme.ApplyAction(_restoreButton, palette, false);
        PelriToButtonTheme.ApplyAction(_supportReportButton, palette, false);
    }

    /// <summary>
    /// Creates a flat, auto-sized action button with 8 pixels of right margin for spacing in a flow
    /// panel, and attaches the click handler.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick)
    {
        var button = new Button
        {
            AutoSize = true,
            Text = text,
            Height = 32,
            Padding = new Padding(10, 3, 10, 3),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true
        };
        // FlatAppearance settings only take effect because FlatStyle is Flat.
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }
}
