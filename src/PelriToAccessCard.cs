/*
 * Builds a WinForms card that lets the user pick one of three access modes (whole index, folder,
 * or both) and shows, for each side, the address, a JSON snippet and the copy buttons that apply.
 * Callers push state in through ApplyState, ApplyFolder, ApplyTokenUses and SuggestFolder, which
 * all recompute visibility and texts in RefreshDerived from the shared fields _mode,
 * _sessionFolder, _token and _tokenUses. ApplyTheme repaints colours from the current palette.
 * User actions leave through events: mode buttons go through Choose and raise SelectionChanged,
 * while Browse, Copy and Regenerate only raise requests for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelriTo.Server.Services;

internal sealed class PelriToAccessCard : Panel
{
    internal const string HeadingText = "AI Access";
    internal const string CopyAddressButtonText = "Copy address";
    internal const string CopyJsonButtonText = "Copy JSON";
    internal const string BrowseButtonText = "Browse";
    internal const string RegenerateButtonText = "Regenerate";
    internal const string SetupFolderRequiredText = "Choose a folder to continue.";
    internal const string SettingsFolderRequiredText = "Choose a folder to turn on Folder access.";
    internal const string TokenColumnHeader = "Token";
    internal const string ActivatedColumnHeader = "Activated";
    internal const string LastUseColumnHeader = "Last use";
    internal const string RequestsColumnHeader = "Requests";

    /// <summary>
    /// Target colour for the left card's wash; WashTowardBlue blends the card background toward it
    /// by LeftCardWash.
    /// </summary>
    internal static readonly Color WashBlue = Color.FromArgb(99, 130, 191);

    /// <summary>
    /// Used for the connect link in every palette, and for the Browse button while a folder is
    /// still required.
    /// </summary>
    internal static readonly Color ConnectLinkBlue = Color.FromArgb(86, 112, 181);

    /// <summary>
    /// Fraction of the way from the card background to WashBlue, so 0.35 keeps 65 percent of the
    /// original colour.
    /// </summary>
    internal const double LeftCardWash = 0.35;

    /// <summary>
    /// Fonts are static and shared by every card instance, so they are never disposed per card.
    /// </summary>
    private static readonly Font ValueFont = new("Segoe UI Semibold", 9F);

    private static readonly Font ActionFont = new("Segoe UI", 8.5F);

    private static readonly Font SentenceFont = new("Segoe UI", 9F);

    private static readonly Font TableHeaderFont = new("Segoe UI Semibold", 8.25F);

    private static readonly Font RequiredFont = new("Segoe UI", 9F, FontStyle.Bold);

    private readonly string _publicMcpUrl;

    private readonly Label _titleLabel;

    private readonly TableLayoutPanel _titleBand;

    private readonly FlowLayoutPanel _modeTrack;

    private readonly Panel _headerLine;

    private readonly TableLayoutPanel _body;

    private readonly Button _wholeIndexToggle;

    private readonly Button _bothToggle;

    private readonly Button _folderToggle;

    private readonly Panel _leftCard;

    private readonly Panel _rightCard;

    private readonly Label _leftOffLabel;

    private readonly Label _leftSentence;

    private readonly TableLayoutPanel _leftDetails;

    private readonly Label _leftAddressValue;

    private readonly FlowLayoutPanel _leftButtons;

    private readonly Button _leftCopyAddressButton;

    private readonly Button _leftCopyJsonButton;

    private readonly Button _regenerateButton;

    private readonly Label _leftJsonBox;

    private readonly Label _pendingLabel;

    private readonly Label _rightOffLabel;

    private readonly Label _rightSentence;

    private readonly TableLayoutPanel _rightDetails;

    private readonly Panel _tokenFrame;

    private readonly Panel _tokenInner;

    private readonly TableLayoutPanel _tokenTable;

    /// <summary>
    /// Grid of 7 rows by 4 columns: row 0 holds the column headers and rows 1 to 6 hold at most six
    /// token-use lines.
    /// </summary>
    private readonly Label[,] _tokenCells;

    /// <summary>
    /// Empty block in the left column whose height SyncLeftColumnSpacer keeps equal to the right
    /// column's folder stack, so the left and right addresses start at the same height.
    /// </summary>
    private readonly Panel _leftColumnSpacer;

    private readonly Label _folderBox;

    private readonly FlowLayoutPanel _browseRow;

    private readonly Button _browseButton;

    private readonly Label _folderRequiredLabel;

    private readonly Label _rightAddressValue;

    private readonly Button _rightCopyAddressButton;

    private readonly Button _rightCopyJsonButton;

    private readonly FlowLayoutPanel _rightButtons;

    private readonly Label _rightJsonBox;

    private readonly LinkLabel _connectLink;

    /// <summary>
    /// Every label whose colour ApplyTheme sets and whose mnemonic handling the constructor turns
    /// off, including all token cells.
    /// </summary>
    private readonly Label[] _displayLabels;

    private PelriToAccessUiMode _mode;

    /// <summary>
    /// True only while ApplyState runs; Choose and ApplyFolder check it so that state pushed in by
    /// the host does not raise SelectionChanged back to it.
    /// </summary>
    private bool _suppressEvents;

    private PelriToPalette _palette = PelriToPalette.Light;

    private string _token = "";

    private IReadOnlyList<PelriToTokenUseLine> _tokenUses = Array.Empty<PelriToTokenUseLine>();

    /// <summary>
    /// Remembered across mode switches: ApplyState ignores a blank folder, so switching modes does
    /// not lose a chosen path.
    /// </summary>
    private string _sessionFolder = "";

    /// <summary>
    /// The setup flag only changes wording: it picks the setup or settings variants of the pending
    /// and folder-required sentences.
    /// </summary>
    internal PelriToAccessCard(string publicMcpUrl, bool setup = false)
    {
        // Stored as empty when null, so the Length checks in RefreshDerived never meet null.
        _publicMcpUrl = publicMcpUrl ?? "";

        Dock = DockStyle.Top;
        AutoSize = true;
        Margin = new Padding(0, 0, 0, 8);
        Padding = new Padding(0);
        BorderStyle = BorderStyle.FixedSingle;

        _titleLabel = CreateTitle(HeadingText);
        _wholeIndexToggle = CreateHeaderMode(PelriToAccessUi.WholeIndexName, PelriToAccessUiMode.WholeIndex);
        _bothToggle = CreateHeaderMode(PelriToAccessUi.FolderAndWholeIndexName, PelriToAccessUiMode.FolderAndWholeIndex);
        _folderToggle = CreateHeaderMode(PelriToAccessUi.FolderName, PelriToAccessUiMode.Folder);
        _modeTrack = PelriToCardHeader.CreateTrack(_wholeIndexToggle, _bothToggle, _folderToggle);

        _leftOffLabel = CreateCardBody(PelriToAccessUi.WholeIndexOffText);
        _leftSentence = CreateSideSentence(PelriToAccessUi.WholeIndexSideSentence);
        _leftAddressValue = CreateValueLabel();
        _leftJsonBox = CreateJsonLabel();
        // The handler reads the label's Text at click time, so the copied text is whatever
        // RefreshDerived last placed there.
        _leftCopyAddressButton = CreateButton(CopyAddressButtonText, (_, _) => CopyTextRequested?.Invoke(_leftAddressValue.Text));
        _leftCopyJsonButton = CreateButton(CopyJsonButtonText, (_, _) => CopyTextRequested?.Invoke(_leftJsonBox.Text));
        _regenerateButton = CreateButton(RegenerateButtonText, (_, _) => RegenerateRequested?.Invoke());
        _leftButtons = CreateButtonRow(_leftCopyAddressButton, _leftCopyJsonButton, _regenerateButton);
        _pendingLabel = CreateCardBody(setup
            ? PelriToAccessUi.SetupWholeIndexAddressPendingSentence
            : PelriToAccessUi.WholeIndexAddressPendingSentence);
        // Starts at height 0; SyncLeftColumnSpacer sizes it once the right column's folder
        // controls have been measured.
        _leftColumnSpacer = new Panel
        {
            Height = 0,
            Margin = new Padding(0),
            Dock = DockStyle.Top
        };
        _tokenFrame = CreateTokenFrame(out _tokenInner, out _tokenTable, out _tokenCells);
        // Row order matters: the spacer sits above the address so that it pushes the address down
        // by the height of the folder box, Browse row and required label on the right.
        _leftDetails = CreateDetails(
            _leftSentence,
            _leftColumnSpacer,
            _pendingLabel,
            _leftAddressValue,
            _leftButtons,
            _leftJsonBox,
            _tokenFrame);

        _rightOffLabel = CreateCardBody(PelriToAccessUi.FolderOffText);
        _rightSentence = CreateSideSentence(PelriToAccessUi.FolderSideSentence);
        _folderBox = CreatePathLabel();
        _browseButton = CreateButton(BrowseButtonText, (_, _) => BrowseRequested?.Invoke());
        _browseRow = CreateButtonRow(_browseButton);
        _folderRequiredLabel = CreateCardBody(setup
            ? SetupFolderRequiredText
            : SettingsFolderRequiredText);
        _folderRequiredLabel.Font = RequiredFont;
        _rightAddressValue = CreateValueLabel();
        _rightJsonBox = CreateJsonLabel();
        _rightCopyAddressButton = CreateButton(CopyAddressButtonText, (_, _) => CopyTextRequested?.Invoke(_rightAddressValue.Text));
        _rightCopyJsonButton = CreateButton(CopyJsonButtonText, (_, _) => CopyTextRequested?.Invoke(_rightJsonBox.Text));
        _rightButtons = CreateButtonRow(_rightCopyAddressButton, _rightCopyJsonButton);
        // Folder box, Browse row and required label come before the address here; the left spacer
        // mirrors exactly these three rows.
        _rightDetails = CreateDetails(
            _rightSentence,
            _folderBox,
            _browseRow,
            _folderRequiredLabel,
            _rightAddressValue,
            _rightButtons,
            _rightJsonBox);

        // Two equal columns; the left card's right margin of 8 gives the gap between the cards.
        TableLayoutPanel bothRow = CreateEqualRow(2, 0);
        _leftCard = WrapCard(_leftOffLabel, _leftDetails, 8);
        _rightCard = WrapCard(_rightOffLabel, _rightDetails, 0);
        bothRow.Controls.Add(_leftCard, 0, 0);
        bothRow.Controls.Add(_rightCard, 1, 0);

        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _connectLink = CreateConnectLink();
        _body.Controls.Add(bothRow, 0, 0);
        _body.Controls.Add(_connectLink, 0, 1);

        _titleBand = CreateAccessTitleBand(_titleLabel, _modeTrack);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(_titleBand, _headerLine, _body, false));

        // The title is listed too, but ApplyTheme keeps it on the primary text colour while the
        // others start from secondary.
        List<Label> displayLabels =
        [
            _titleLabel, _leftOffLabel, _leftSentence, _leftAddressValue, _leftJsonBox, _pendingLabel,
            _rightOffLabel, _rightSentence, _folderBox, _folderRequiredLabel, _rightAddressValue, _rightJsonBox
        ];
        foreach (Label cell in _tokenCells)
        {
            displayLabels.Add(cell);
        }

        _displayLabels = displayLabels.ToArray();
        foreach (Label label in _displayLabels)
        {
            // Without this an ampersand in a folder path or address would become an underlined
            // access key instead of showing as typed.
            label.UseMnemonic = false;
        }

        _connectLink.UseMnemonic = false;

        // The initial state is whole index with no folder and no token; ApplyState suppresses
        // events, so construction raises no SelectionChanged.
        ApplyState(PelriToAccessUiMode.WholeIndex, "", "", null);
        ApplyTheme(PelriToPalette.Light);
    }

    internal event Action? BrowseRequested;

    internal event Action? SelectionChanged;

    internal event Action? RegenerateRequested;

    internal event Action<string>? CopyTextRequested;

    internal PelriToAccessUiMode SelectedMode => _mode;

    internal string FolderText => _sessionFolder;

    internal string FolderLineText => _folderBox.Text;

    /// <summary>
    /// The side sentence properties, like the address and JSON ones below, return an empty string
    /// whenever the control is hidden, so they report what the user can actually see.
    /// </summary>
    internal string LeftSentenceText => _leftDetails.Visible ? _leftSentence.Text : "";

    internal string RightSentenceText => _rightDetails.Visible ? _rightSentence.Text : "";

    /// <summary>
    /// Whole index mode shows the public address on the left; folder and both modes show it on the
    /// right.
    /// </summary>
    internal string PublicAddressText => _mode == PelriToAccessUiMode.WholeIndex ? LeftAddressText : RightAddressText;

    /// <summary>
    /// Only both mode puts the token address on the left; every other mode reports none.
    /// </summary>
    internal string TokenAddressText => _mode == PelriToAccessUiMode.FolderAndWholeIndex ? LeftAddressText : "";

    internal string LeftAddressText => _leftAddressValue.Visible ? _leftAddressValue.Text : "";

    internal string RightAddressText => _rightAddressValue.Visible ? _rightAddressValue.Text : "";

    internal string LeftJsonText => _leftJsonBox.Visible ? _leftJsonBox.Text : "";

    internal string RightJsonText => _rightJsonBox.Visible ? _rightJsonBox.Text : "";

    internal bool LeftCopyButtonsVisible => _leftButtons.Visible;

    internal bool RightCopyButtonsVisible => _rightButtons.Visible;

    internal string FolderRequiredText => _folderRequiredLabel.Visible ? _folderRequiredLabel.Text : "";

    internal bool FolderRequiredIsBold => _folderRequiredLabel.Font.Bold;

    internal Color FolderRequiredForeColor => _folderRequiredLabel.ForeColor;

    internal Color BrowseBackColor => _browseButton.BackColor;

    internal bool ConnectLinkVisible => _connectLink.Visible;

    /// <summary>
    /// Returns just the clickable part of the link text, using the range set by CreateConnectLink.
    /// </summary>
    internal string ConnectLinkAreaText => _connectLink.Text.Substring(_connectLink.LinkArea.Start, _connectLink.LinkArea.Length);

    internal string LeftOffText => _leftOffLabel.Visible ? _leftOffLabel.Text : "";

    internal string RightOffText => _rightOffLabel.Visible ? _rightOffLabel.Text : "";

    internal bool LeftCardVisible => _leftCard.Visible;

    internal bool RightCardVisible => _rightCard.Visible;

    internal int LeftCardWidth => _leftCard.Width;

    internal int RightCardWidth => _rightCard.Width;

    internal string PendingSentenceText => _pendingLabel.Visible ? _pendingLabel.Text : "";

    internal string ConnectLinkText => _connectLink.Text;

    internal string ConnectLinkUrl => "https://www.vendor.example/PelriTo.html#connect";

    internal Color ConnectLinkColor => _connectLink.LinkColor;

    internal bool TokenAddressVisible => TokenAddressText.Length > 0;

    internal bool FolderRowVisible => _rightDetails.Visible;

    internal bool RegenerateVisible => _regenerateButton.Visible;

    /// <summary>
    /// Whole index mode needs nothing more; folder and both modes need a non-blank folder before
    /// anything can be committed.
    /// </summary>
    internal bool CanCommit => _mode == PelriToAccessUiMode.WholeIndex || !string.IsNullOrWhiteSpace(_sessionFolder);

    internal IReadOnlyList<string> ModeToggleTexts => [_wholeIndexToggle.Text, _bothToggle.Text, _folderToggle.Text];

    internal bool DisplayLabelsRenderAmpersands => _displayLabels.All(label => !label.UseMnemonic);

    internal Color FolderPathForeColor => _folderBox.ForeColor;

    internal Color LeftAddressForeColor => _leftAddressValue.ForeColor;

    internal Color RightAddressForeColor => _rightAddressValue.ForeColor;

    internal Color LeftJsonForeColor => _leftJsonBox.ForeColor;

    internal Color RightJsonForeColor => _rightJsonBox.ForeColor;

    internal int LeftAddressTop => TopIn(_leftDetails, _leftAddressValue);

    internal int RightAddressTop => TopIn(_rightDetails, _rightAddressValue);

    internal int PathLabelHeight => _folderBox.Height;

    /// <summary>
    /// Vertical gap between the bottom of the folder box and the top of the Browse row, both
    /// measured within the right details table.
    /// </summary>
    internal int BrowseBelowPath => TopIn(_rightDetails, _browseRow) - (TopIn(_rightDetails, _folderBox) + _folderBox.Height);

    internal int ModeButtonHeight => _wholeIndexToggle.Height;

    internal int ModeButtonBorderSize => _wholeIndexToggle.FlatAppearance.BorderSize;

    internal int ActionButtonHeight => _browseButton.Height;

    internal bool DynamicValuesUseSemibold => new Label[]
    {
        _folderBox,
        _leftAddressValue,
        _rightAddressValue,
        _leftJsonBox,
        _rightJsonBox
    }.All(label => label.Font.FontFamily.Name == "Segoe UI Semibold");

    internal Color LeftCardBackColor => _leftCard.BackColor;

    internal Color RightCardBackColor => _rightCard.BackColor;

    internal Color WholeIndexToggleBackColor => _wholeIndexToggle.BackColor;

    internal Color WholeIndexToggleBorderColor => _wholeIndexToggle.FlatAppearance.BorderColor;

    internal Color BothToggleBackColor => _bothToggle.BackColor;

    internal Color FolderToggleBackColor => _folderToggle.BackColor;

    /// <summary>
    /// Checks the mode as well as the frame, because the frame keeps whatever visibility it last
    /// had.
    /// </summary>
    internal bool TokenTableVisible => _mode == PelriToAccessUiMode.FolderAndWholeIndex && _tokenFrame.Visible;

    internal Color TokenFrameBackColor => _tokenFrame.BackColor;

    internal Color TokenHeaderForeColor => _tokenCells[0, 0].ForeColor;

    internal Color TokenValueForeColor => _tokenCells[1, 0].ForeColor;

    /// <summary>
    /// Compares the family and the size within a tenth of a point, since the font size is a float.
    /// </summary>
    internal bool TokenValuesUseValueFace => _tokenCells[1, 0].Font.FontFamily.Name == "Segoe UI Semibold"
        && Math.Abs(_tokenCells[1, 0].Font.SizeInPoints - ValueFont.SizeInPoints) < 0.1F;

    /// <summary>
    /// Joins the visible, non-empty cells in row-major order, header row first, since foreach walks
    /// a two-dimensional array row by row. For example, one use line gives the four headers
    /// followed by that line's four values.
    /// </summary>
    internal string TokenTableFlatText
    {
        get
        {
            if (!TokenTableVisible)
            {
                return "";
            }

            List<string> parts = [];
            foreach (Label cell in _tokenCells)
            {
                if (!cell.Visible || cell.Text.Length == 0)
                {
                    continue;
                }

                parts.Add(cell.Text);
            }

            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// Programmatic entry point: it sets every piece of state at once and recomputes the view, with
    /// events suppressed. A null token or use list becomes empty, but a blank folder keeps the
    /// previous one.
    /// </summary>
    internal void ApplyState(PelriToAccessUiMode mode, string folder, string token, IReadOnlyList<PelriToTokenUseLine>? tokenUses = null)
    {
        _suppressEvents = true;
        try
        {
            _mode = mode;
            _token = token ?? "";
            _tokenUses = tokenUses ?? Array.Empty<PelriToTokenUseLine>();
            if (!string.IsNullOrWhiteSpace(folder))
            {
                _sessionFolder = folder;
            }

            // The finally block clears the flag even if RefreshDerived throws, so later user
            // clicks are not silently ignored.
            RefreshDerived();
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// Unlike ApplyState this overwrites the folder even with an empty value, which clears it. It
    /// raises SelectionChanged unless called while ApplyState is running.
    /// </summary>
    internal void ApplyFolder(string folder)
    {
        _sessionFolder = folder ?? "";
        RefreshDerived();
        if (!_suppressEvents)
        {
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Switches to folder mode, keeps the current folder and use lines, and clears the token; goes
    /// through ApplyState, so no SelectionChanged is raised.
    /// </summary>
    internal void SuggestFolder()
    {
        ApplyState(PelriToAccessUiMode.Folder, _sessionFolder, "", _tokenUses);
    }

    /// <summary>
    /// Refreshes only the token table data and the view; it raises no event.
    /// </summary>
    internal void ApplyTokenUses(IReadOnlyList<PelriToTokenUseLine>? tokenUses)
    {
        _tokenUses = tokenUses ?? Array.Empty<PelriToTokenUseLine>();
        RefreshDerived();
    }

    /// <summary>
    /// Clicks the button instead of calling Choose directly, so the result matches a user click,
    /// including SelectionChanged.
    /// </summary>
    internal void PerformModeClick(PelriToAccessUiMode mode)
    {
        ModeButton(mode).PerformClick();
    }

    /// <summary>
    /// Order matters: the generic passes come first and the specific ones override them. Labels get
    /// secondary text, then value labels and token rows 1 to 6 get primary text. PaintContainers
    /// gives every panel the card colour, ApplySideFills then repaints both cards, and
    /// ApplyFolderPrompt runs after the button theming so the prompt styling wins.
    /// </summary>
    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyBand(_titleBand, _modeTrack, _headerLine, palette);
        _body.BackColor = palette.CardBackground;
        // The body is placed inside a stack from PelriToCardHeader, and that parent needs the card
        // colour as well.
        if (_body.Parent is not null)
        {
            _body.Parent.BackColor = palette.CardBackground;
        }

        _titleLabel.ForeColor = palette.PrimaryText;
        foreach (Label label in _displayLabels)
        {
            if (!ReferenceEquals(label, _titleLabel))
            {
                label.ForeColor = palette.SecondaryText;
            }
        }

        foreach (Label label in new[] { _leftAddressValue, _leftJsonBox, _folderBox, _rightAddressValue, _rightJsonBox })
        {
            label.ForeColor = palette.PrimaryText;
        }

        // Starts at row 1 so the header row keeps the secondary colour set above.
        for (int row = 1; row < _tokenCells.GetLength(0); row++)
        {
            for (int column = 0; column < _tokenCells.GetLength(1); column++)
            {
                _tokenCells[row, column].ForeColor = palette.PrimaryText;
            }
        }

        PaintContainers(_body, palette.CardBackground);
        ApplySideFills();
        _connectLink.BackColor = palette.CardBackground;
        _connectLink.LinkColor = ConnectLinkBlue;
        _connectLink.ActiveLinkColor = ConnectLinkBlue;
        _connectLink.VisitedLinkColor = ConnectLinkBlue;
        _connectLink.ForeColor = palette.PrimaryText;
        PelriToButtonTheme.ApplyAction(_leftCopyAddressButton, palette, false);
        PelriToButtonTheme.ApplyAction(_leftCopyJsonButton, palette, false);
        PelriToButtonTheme.ApplyAction(_regenerateButton, palette, false);
        PelriToButtonTheme.ApplyAction(_rightCopyAddressButton, palette, false);
        PelriToButtonTheme.ApplyAction(_rightCopyJsonButton, palette, false);
        ApplyModeChrome();
        ApplyFolderPrompt();
    }

    /// <summary>
    /// Recurses through the whole tree; TableLayoutPanel and FlowLayoutPanel derive from Panel, so
    /// they are repainted too, while labels and buttons keep their own colours.
    /// </summary>
    private static void PaintContainers(Control root, Color back)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Panel)
            {
                child.BackColor = back;
            }

            PaintContainers(child, back);
        }
    }

    /// <summary>
    /// Derives every visible text and visibility from the mode, folder, token and use lines. In
    /// whole index mode the left side shows the public address and the right shows its off text. In
    /// folder mode the left shows its off text and the right shows the folder controls. In both
    /// mode the left shows the token address and the right the public address, and both addresses
    /// need a folder.
    /// </summary>
    private void RefreshDerived()
    {
        bool offered = _mode != PelriToAccessUiMode.WholeIndex;
        bool both = _mode == PelriToAccessUiMode.FolderAndWholeIndex;
        bool hasFolder = !string.IsNullOrWhiteSpace(_sessionFolder);
        bool canCommit = CanCommit;

        // The token address is built only in both mode; elsewhere it is empty, which also hides
        // Regenerate.
        string tokenAddress = both ? PelriToAccessUi.TokenAddress(_publicMcpUrl, _token) : "";
        string leftAddress = _mode == PelriToAccessUiMode.WholeIndex ? _publicMcpUrl : tokenAddress;

        _leftOffLabel.Visible = _mode == PelriToAccessUiMode.Folder;
        _leftDetails.Visible = _mode != PelriToAccessUiMode.Folder;
        // If the left address is empty, nothing on the left is shown; in both mode with a folder
        // set, the pending sentence shows in its place.
        bool showLeft = canCommit && leftAddress.Length > 0;
        _leftAddressValue.Text = leftAddress;
        _leftAddressValue.Visible = showLeft;
        _leftButtons.Visible = showLeft;
        _leftJsonBox.Text = showLeft ? PelriToAccessUi.JsonSnippet(leftAddress) : "";
        _leftJsonBox.Visible = showLeft;
        _regenerateButton.Visible = both && tokenAddress.Length > 0;
        _pendingLabel.Visible = both && canCommit && !showLeft;
        // The token table needs both mode and a folder; FillTokenTable also hides it when there
        // are no use lines.
        FillTokenTable(both && canCommit);

        _rightOffLabel.Visible = !offered;
        _rightDetails.Visible = offered;
        bool showRight = offered && canCommit;
        // The text is always set, but it is shown only when the folder side is offered and a
        // folder is chosen. The copy buttons follow the same rule, while the JSON also needs a
        // non-empty public address.
        _rightAddressValue.Text = _publicMcpUrl;
        _rightAddressValue.Visible = showRight;
        _rightButtons.Visible = showRight;
        bool showRightJson = showRight && _publicMcpUrl.Length > 0;
        _rightJsonBox.Text = showRightJson ? PelriToAccessUi.JsonSnippet(_publicMcpUrl) : "";
        _rightJsonBox.Visible = showRightJson;
        _folderBox.Text = _sessionFolder;
        _folderRequiredLabel.Visible = offered && !hasFolder;
        _connectLink.Visible = canCommit;

        ApplyModeChrome();
        ApplySideFills();
        ApplyFolderPrompt();
        // Realigns the spacer at once, because visibility changes above may alter the right
        // column's folder stack height.
        SyncLeftColumnSpacer();
    }

    /// <summary>
    /// The side that is off in the current mode takes the page background. The left card, when
    /// active, is washed toward blue. The token frame gets the border colour and its inner panel
    /// the card fill, so the frame's 1-pixel padding shows as a border line.
    /// </summary>
    private void ApplySideFills()
    {
        Color leftFill = _mode == PelriToAccessUiMode.Folder
            ? _palette.PageBackground
            : WashTowardBlue(_palette.CardBackground, LeftCardWash);
        Color rightFill = _mode == PelriToAccessUiMode.WholeIndex
            ? _palette.PageBackground
            : _palette.CardBackground;

        _leftCard.BackColor = leftFill;
        PaintContainers(_leftCard, leftFill);
        _tokenFrame.BackColor = _palette.Border;
        _tokenInner.BackColor = leftFill;
        _rightCard.BackColor = rightFill;
        PaintContainers(_rightCard, rightFill);
    }

    /// <summary>
    /// While a folder is still needed in folder or both mode, Browse is drawn as a filled blue
    /// button. Hover is 15 percent toward white and pressed is 15 percent toward black; otherwise
    /// it uses the normal action styling.
    /// </summary>
    private void ApplyFolderPrompt()
    {
        bool prompt = _mode != PelriToAccessUiMode.WholeIndex && string.IsNullOrWhiteSpace(_sessionFolder);
        if (prompt)
        {
            _browseButton.BackColor = ConnectLinkBlue;
            _browseButton.ForeColor = Color.White;
            _browseButton.FlatAppearance.BorderColor = ConnectLinkBlue;
            _browseButton.FlatAppearance.MouseOverBackColor = Mix(ConnectLinkBlue, Color.White, 0.15);
            _browseButton.FlatAppearance.MouseDownBackColor = Mix(ConnectLinkBlue, Color.Black, 0.15);
        }
        else
        {
            PelriToButtonTheme.ApplyAction(_browseButton, _palette, false);
        }

        // Sets the required label back to primary text after ApplyTheme set every label to
        // secondary.
        _folderRequiredLabel.ForeColor = _palette.PrimaryText;
    }

    /// <summary>
    /// Runs the spacer sync on every layout pass, because label heights are only final after
    /// layout.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        SyncLeftColumnSpacer();
    }

    private void SyncLeftColumnSpacer()
    {
        // Layout can be raised while the constructor is still assigning fields, so these may still
        // be null.
        if (_leftColumnSpacer is null || _browseRow is null || _rightDetails is null || _folderBox is null)
        {
            return;
        }

        // The folder stack is the folder box plus the Browse row, plus the required label when
        // shown, each with its bottom margin. With the right side hidden the spacer hides too and
        // keeps its last height.
        bool rightVisible = _rightDetails.Visible;
        int folderStackHeight = _folderBox.Height + _folderBox.Margin.Bottom
                                + _browseRow.Height + _browseRow.Margin.Bottom;
        if (_folderRequiredLabel.Visible)
        {
            folderStackHeight += _folderRequiredLabel.Height + _folderRequiredLabel.Margin.Bottom;
        }

        // Properties are written only when they change, which avoids starting further layout
        // passes from inside OnLayout.
        if (_leftColumnSpacer.Visible != rightVisible)
        {
            _leftColumnSpacer.Visible = rightVisible;
        }

        if (rightVisible && folderStackHeight > 0 && _leftColumnSpacer.Height != folderStackHeight)
        {
            _leftColumnSpacer.Height = folderStackHeight;
        }
    }

    private void ApplyModeChrome()
    {
        bool whole = _mode == PelriToAccessUiMode.WholeIndex;
        bool both = _mode == PelriToAccessUiMode.FolderAndWholeIndex;
        PelriToCardHeader.ApplyMode(_wholeIndexToggle, _palette, whole);
        PelriToCardHeader.ApplyMode(_bothToggle, _palette, both);
        PelriToCardHeader.ApplyMode(_folderToggle, _palette, _mode == PelriToAccessUiMode.Folder);
    }

    internal static Color WashTowardBlue(Color fill, double amount)
    {
        return Mix(fill, WashBlue, amount);
    }

    private static Color Mix(Color from, Color toward, double amount)
    {
        return Color.FromArgb(
            MixChannel(from.R, toward.R, amount),
            MixChannel(from.G, toward.G, amount),
            MixChannel(from.B, toward.B, amount));
    }

    /// <summary>
    /// Linear blend of one colour channel, rounded half away from zero. For example, 255 toward 99
    /// at 0.35 gives 255 - 54.6 = 200.4, which becomes 200.
    /// </summary>
    private static int MixChannel(int from, int toward, double amount)
    {
        return (int)Math.Round(from + ((toward - from) * amount), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// User path for a mode change: it ignores clicks while ApplyState runs, otherwise stores the
    /// mode, refreshes, and raises SelectionChanged.
    /// </summary>
    private void Choose(PelriToAccessUiMode mode)
    {
        if (_suppressEvents)
        {
            return;
        }

        _mode = mode;
        RefreshDerived();
        SelectionChanged?.Invoke();
    }

    private Button ModeButton(PelriToAccessUiMode mode)
    {
        // Any mode value not listed falls back to the whole index button.
        return mode switch
        {
            PelriToAccessUiMode.Folder => _folderToggle,
            PelriToAccessUiMode.FolderAndWholeIndex => _bothToggle,
            _ => _wholeIndexToggle
        };
    }

    private Button CreateHeaderMode(string text, PelriToAccessUiMode mode)
    {
        // Measures with a bold font so that the button width fits its label; 18 pixels are added
        // for padding and the border.
        using var font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        int width = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
        Button button = PelriToCardHeader.CreateModeButton(text, true, width + 18);
        button.Click += (_, _) => Choose(mode);
        return button;
    }

    private static TableLayoutPanel CreateAccessTitleBand(Label title, Control modes)
    {
        title.Anchor = AnchorStyles.Left;
        title.Margin = new Padding(0);
        TableLayoutPanel band = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.BandPadding(12)
        };
        // The title takes the remaining width and the mode buttons size to their content at the
        // right.
        band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        band.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        band.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        band.Controls.Add(title, 0, 0);
        band.Controls.Add(modes, 1, 0);
        return band;
    }

    private static LinkLabel CreateConnectLink()
    {
        const string text = PelriToAccessUi.ConnectLinkText;
        const string anchor = PelriToAccessUi.ConnectLinkPhrase;
        LinkLabel link = new LinkLabel
        {
            AutoSize = true,
            Text = text,
            Margin = new Padding(0, 4, 0, 0),
            LinkBehavior = LinkBehavior.HoverUnderline,
            TabStop = true
        };
        // Only the phrase inside the full sentence is clickable; the range starts where an ordinal
        // search finds the phrase.
        link.LinkArea = new LinkArea(text.IndexOf(anchor, StringComparison.Ordinal), anchor.Length);
        link.LinkClicked += (_, _) => OpenConnectHelp();
        return link;
    }

    private static void OpenConnectHelp()
    {
        string url = "https://www.vendor.example/PelriTo.html#connect";
        // The address is parsed and must be http or https before anything is launched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        // Process.Start can return null; when it returns a process, the handle is disposed at once
        // and the process is left running.
        Process.Start(NetCompat.DesktopOpen(uri.AbsoluteUri))?.Dispose();
    }

    private static TableLayoutPanel CreateEqualRow(int columns, int bottomMargin)
    {
        TableLayoutPanel row = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ColumnCount = columns,
            RowCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0, 0, 0, bottomMargin),
            Padding = new Padding(0)
        };
        for (int i = 0; i < columns; i++)
        {
            // Each column gets an equal share of the width, so 2 columns are 50 percent each.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
        }

        row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        return row;
    }

    /// <summary>
    /// Stacks the off label above the details; RefreshDerived shows one or the other, so each card
    /// shows either its off text or its details.
    /// </summary>
    private static Panel WrapCard(Label offLabel, Control details, int rightMargin)
    {
        TableLayoutPanel stack = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 2,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        offLabel.Margin = new Padding(0);
        details.Margin = new Padding(0);
        stack.Controls.Add(offLabel, 0, 0);
        stack.Controls.Add(details, 0, 1);

        return new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, rightMargin, 0),
            Padding = new Padding(8),
            BorderStyle = BorderStyle.FixedSingle,
            Controls = { stack }
        };
    }

    /// <summary>
    /// One auto-sized row per control, in argument order; the row of a hidden control collapses, so
    /// hidden parts leave no gap.
    /// </summary>
    private static TableLayoutPanel CreateDetails(params Control[] rows)
    {
        TableLayoutPanel panel = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = rows.Length,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < rows.Length; i++)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rows[i].Dock = DockStyle.Top;
            panel.Controls.Add(rows[i], 0, i);
        }

        return panel;
    }

    private static FlowLayoutPanel CreateButtonRow(params Button[] buttons)
    {
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 4),
            Padding = new Padding(0)
        };
        foreach (Button button in buttons)
        {
            row.Controls.Add(button);
        }

        return row;
    }

    /// <summary>
    /// Shows the frame only when asked and when there are use lines. Lines beyond six are not
    /// shown: with 9 lines, rows 1 to 6 show the first six, and with 2 lines, rows 3 to 6 are
    /// hidden. Hidden rows keep their old text.
    /// </summary>
    private void FillTokenTable(bool both)
    {
        bool show = both && _tokenUses.Count > 0;
        _tokenFrame.Visible = show;
        if (!show)
        {
            return;
        }

        // Row 0 holds the headers, so the capacity is the row count minus one.
        int count = Math.Min(_tokenUses.Count, _tokenCells.GetLength(0) - 1);
        for (int row = 1; row < _tokenCells.GetLength(0); row++)
        {
            bool visible = row <= count;
            for (int column = 0; column < _tokenCells.GetLength(1); column++)
            {
                _tokenCells[row, column].Visible = visible;
            }

            if (!visible)
            {
                continue;
            }

            PelriToTokenUseLine line = _tokenUses[row - 1];
            _tokenCells[row, 0].Text = line.Role;
            _tokenCells[row, 1].Text = line.Activated;
            _tokenCells[row, 2].Text = line.LastUse;
            _tokenCells[row, 3].Text = line.RequestCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Adds up Top offsets from the control up to the ancestor. If the ancestor is not in the
    /// chain, the sum runs to the top-level parent.
    /// </summary>
    private static int TopIn(Control ancestor, Control control)
    {
        int top = 0;
        Control? current = control;
        while (current is not null && !ReferenceEquals(current, ancestor))
        {
            top += current.Top;
            current = current.Parent;
        }

        return top;
    }

    /// <summary>
    /// Builds the token table inside two panels and hands all three parts back through out
    /// parameters, so the constructor can keep the inner panel and the cells for later filling and
    /// colouring. The frame starts hidden.
    /// </summary>
    private static Panel CreateTokenFrame(out Panel inner, out TableLayoutPanel table, out Label[,] cells)
    {
        string[] headers = [TokenColumnHeader, ActivatedColumnHeader, LastUseColumnHeader, RequestsColumnHeader];
        cells = new Label[7, headers.Length];
        table = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ColumnCount = headers.Length,
            RowCount = 7,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        for (int i = 0; i < headers.Length; i++)
        {
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / headers.Length));
        }

        for (int row = 0; row < 7; row++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (int column = 0; column < headers.Length; column++)
            {
                bool header = row == 0;
                Label cell = new Label
                {
                    AutoSize = true,
                    Font = header ? TableHeaderFont : ValueFont,
                    Text = header ? headers[column] : "",
                    Margin = new Padding(0, 0, 6, 0),
                    UseMnemonic = false
                };
                cells[row, column] = cell;
                table.Controls.Add(cell, column, row);
            }
        }

        table.Margin = new Padding(0);
        inner = new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0),
            Padding = new Padding(4)
        };
        inner.Controls.Add(table);

        // The 1-pixel padding leaves a strip around the inner panel; ApplySideFills gives it the
        // border colour.
        return new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 0),
            Padding = new Padding(1),
            Visible = false,
            Controls = { inner }
        };
    }

    private static Label CreateTitle(string text)
    {
        return new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            Text = text,
            Margin = new Padding(0, 0, 0, 4)
        };
    }

    /// <summary>
    /// A zero maximum height with a fixed maximum width lets an auto-sized label wrap onto more
    /// lines instead of growing wider.
    /// </summary>
    private static Label CreateBody(string text, int maxWidth)
    {
        return new Label
        {
            AutoSize = true,
            MaximumSize = new Size(maxWidth, 0),
            Text = text,
            Margin = new Padding(0, 0, 0, 4)
        };
    }

    private static Label CreateCardBody(string text)
    {
        return CreateBody(text, 340);
    }

    /// <summary>
    /// Fixed at exactly two text lines high, measured from a sample string, so both side sentences
    /// take the same height and the rows below line up.
    /// </summary>
    private static Label CreateSideSentence(string text)
    {
        Label sentence = CreateCardBody(text);
        sentence.Font = SentenceFont;
        sentence.AutoSize = false;
        int line = TextRenderer.MeasureText("Ag", SentenceFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Height;
        sentence.Size = new Size(340, line * 2);
        return sentence;
    }

    private static Label CreateValueLabel()
    {
        Label value = CreateCardBody("");
        value.Font = ValueFont;
        return value;
    }

    /// <summary>
    /// Fixed to one line high at card width, so a long folder path is cut off instead of wrapping
    /// and changing the spacer height.
    /// </summary>
    private static Label CreatePathLabel()
    {
        Label value = CreateValueLabel();
        value.AutoSize = false;
        int line = TextRenderer.MeasureText("Ag", ValueFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Height;
        value.Size = new Size(340, line);
        return value;
    }

    /// <summary>
    /// Fixed at 340 by 120 so that the JSON snippet occupies the same space on both sides.
    /// </summary>
    private static Label CreateJsonLabel()
    {
        Label value = CreateValueLabel();
        value.AutoSize = false;
        value.Size = new Size(340, 120);
        return value;
    }

    /// <summary>
    /// Width is the measured text plus 16 pixels and height is a fixed 24; mnemonics are off so
    /// that an ampersand in the caption shows as typed.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick)
    {
        int textWidth = TextRenderer.MeasureText(text, ActionFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
        Button button = new Button
        {
            Text = text,
            Font = ActionFont,
            AutoSize = false,
            Size = new Size(textWidth + 16, 24),
            Padding = new Padding(0),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 6, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            UseVisualStyleBackColor = false,
            UseMnemonic = false,
            TabStop = true
        };
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }
}
