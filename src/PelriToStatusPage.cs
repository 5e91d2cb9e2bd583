/*
 * Builds a WinForms diagnostics page with three parts: a header holding a title and action
 * buttons, two equal status cards for the HTTP and MCP channels, and a recent-activity list below
 * them. The constructor builds the control tree and applies the light palette. After that, data
 * arrives only through ApplySnapshot. It writes each card's state labels, stores each channel's
 * usage, and rebuilds the activity list only when its items changed. Usage and the chosen time
 * range are kept per channel, so a range click or a theme change can redraw the count label,
 * histogram and range buttons from stored data without a new snapshot. ApplyTheme stores the
 * palette before redrawing, because the range buttons and state colours read it.
 */
using System.Linq;
using PelriTo.Server.Models;

internal sealed class PelriToStatusPage : UserControl, IPelriToThemedPage
{
    private readonly TableLayoutPanel _root;
    private readonly TableLayoutPanel _header;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly FlowLayoutPanel _actionRow;
    private readonly Button _openWebUiButton;
    private readonly Button _copyMcpButton;
    private readonly TableLayoutPanel _cards;
    private readonly Label _httpTitleLabel;
    private readonly Label _httpStateLabel;
    private readonly Label _httpEndpointLabel;
    private readonly Label _httpCountLabel;
    private readonly Label _httpLastLabel;
    private readonly TableLayoutPanel _httpCardHeader;
    private readonly Panel _httpHeaderLine;
    private readonly TableLayoutPanel _httpBody;
    private readonly FlowLayoutPanel _httpRangePanel;
    private readonly Button _httpHourButton;
    private readonly Button _httpDayButton;
    private readonly Button _httpWeekButton;
    private readonly Label _mcpTitleLabel;
    private readonly Label _mcpStateLabel;
    private readonly Label _mcpEndpointLabel;
    private readonly Label _mcpCountLabel;
    private readonly Label _mcpLastLabel;
    private readonly TableLayoutPanel _mcpCardHeader;
    private readonly Panel _mcpHeaderLine;
    private readonly TableLayoutPanel _mcpBody;
    private readonly FlowLayoutPanel _mcpRangePanel;
    private readonly Button _mcpHourButton;
    private readonly Button _mcpDayButton;
    private readonly Button _mcpWeekButton;
    private readonly Panel _httpCard;
    private readonly Panel _mcpCard;
    private readonly PelriToHistogramPanel _httpHistogram;
    private readonly PelriToHistogramPanel _mcpHistogram;
    private readonly Panel _timelineContainer;
    private readonly TableLayoutPanel _timelineBand;
    private readonly Panel _timelineHeaderLine;
    private readonly Panel _timelineBody;
    private readonly Label _timelineHeader;
    private readonly PelriToListView _timelineList;
    /// <summary>
    /// Each card starts on the Day range. Its Day button is styled as selected the first time
    /// UpdateHttpUsage or UpdateMcpUsage runs.
    /// </summary>
    private DashboardTimeRange _httpSelectedRange = DashboardTimeRange.Day;
    private DashboardTimeRange _mcpSelectedRange = DashboardTimeRange.Day;
    /// <summary>
    /// Both usage fields stay null until the first snapshot. Until then ApplyUsageSlice draws an
    /// empty slice with a zero count.
    /// </summary>
    private DashboardChannelUsage? _httpUsage;
    private DashboardChannelUsage? _mcpUsage;
    /// <summary>
    /// This holds a copy of the last timeline that was drawn. Its starting value is empty, so a
    /// first snapshot with no items matches it and the list is not rebuilt.
    /// </summary>
    private IReadOnlyList<DashboardTimelineItem> _lastTimeline = Array.Empty<DashboardTimelineItem>();
    /// <summary>
    /// This is the palette last passed to ApplyTheme. StateColor and the range-button styling read
    /// it, so state colours follow the palette in use when ApplySnapshot runs.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;

    /// <summary>
    /// These internal read-only views expose layout and label state, so callers can check sizing
    /// and text without reaching into the controls.
    /// </summary>
    internal int TimelineItemCount => _timelineList.Items.Count;
    internal int TimelineListClientWidth => _timelineList.ClientSize.Width;
    internal int TimelineDetailColumnWidth => _timelineList.Columns.Count > 3 ? _timelineList.Columns[3].Width : 0;
    internal string HttpStateText => _httpStateLabel.Text;
    internal string HttpActivityText => _httpCountLabel.Text;
    internal int HeaderHeight => _header.Height;
    internal bool ActionButtonsWrapContents => _actionRow.WrapContents;
    /// <summary>
    /// This is true only when every child of the action row lies inside the row's client area. The
    /// check covers each child, including one whose Visible was set to false.
    /// </summary>
    internal bool ActionButtonsFit => _actionRow.Controls.Cast<Control>()
        .All(button => _actionRow.ClientRectangle.Contains(button.Bounds));

    /// <summary>
    /// showOpenWebUi only hides the console button. The button is still created, wired to its
    /// action and added to the action row.
    /// </summary>
    public PelriToStatusPage(Action openWebUiAction, Action copyMcpAction, bool showOpenWebUi = true)
    {
        Dock = DockStyle.Fill;
        Padding = PelriToSpacing.Page;
        Margin = new Padding(0);
        BorderStyle = BorderStyle.None;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Diagnostics",
            Margin = new Padding(0, 0, 0, 4)
        };

        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(620, 0),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            Text = "Local service health, connection details, and recent HTTP/MCP activity.",
            Margin = new Padding(0)
        };

        var titleStack = PelriToTitleStack.CreateTitleStack(_titleLabel, _descriptionLabel);

        // Each click handler ignores its sender and event arguments and just invokes the action
        // the caller supplied.
        _openWebUiButton = CreateActionButton("HTTP console", (_, _) => openWebUiAction());
        _copyMcpButton = CreateActionButton("Copy MCP URL", (_, _) => copyMcpAction());

        // With wrapping off and AutoSize on, the buttons stay on one line and the row grows to
        // their total width. The Top|Right anchor pins the row to the right edge of its header
        // cell.
        _actionRow = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(12, 0, 0, 0),
            Padding = new Padding(0)
        };
        _openWebUiButton.Visible = showOpenWebUi;
        _actionRow.Controls.Add(_openWebUiButton);
        _actionRow.Controls.Add(_copyMcpButton);

        // The percent column gives all leftover width to the title stack. The auto-size column
        // takes exactly the width of the action row.
        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(0)
        };
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _header.Controls.Add(titleStack, 0, 0);
        _header.Controls.Add(_actionRow, 1, 0);

        _cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 4)
        };
        // The two 50% columns split the cards row evenly between HTTP and MCP.
        _cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        // CreateStatusCard returns the card panel and hands back its inner controls through out
        // parameters. This lets the readonly fields be assigned here in the constructor, which is
        // the only place they can be set.
        _httpCard = CreateStatusCard(
            "HTTP",
            out _httpCardHeader,
            out _httpHeaderLine,
            out _httpBody,
            out _httpTitleLabel,
            out _httpRangePanel,
            out _httpHourButton,
            out _httpDayButton,
            out _httpWeekButton,
            out _httpStateLabel,
            out _httpEndpointLabel,
            out _httpCountLabel,
            out _httpLastLabel,
            out _httpHistogram);

        _mcpCard = CreateStatusCard(
            "MCP",
            out _mcpCardHeader,
            out _mcpHeaderLine,
            out _mcpBody,
            out _mcpTitleLabel,
            out _mcpRangePanel,
            out _mcpHourButton,
            out _mcpDayButton,
            out _mcpWeekButton,
            out _mcpStateLabel,
            out _mcpEndpointLabel,
            out _mcpCountLabel,
            out _mcpLastLabel,
            out _mcpHistogram);

        // The 8-pixel inner margins together leave a 16-pixel gap between the two cards. The outer
        // edges stay flush.
        _httpCard.Margin = new Padding(0, 0, 8, 0);
        _mcpCard.Margin = new Padding(8, 0, 0, 0);
        _cards.Controls.Add(_httpCard, 0, 0);
        _cards.Controls.Add(_mcpCard, 1, 0);

        // Each range button routes to its own channel's setter, so the HTTP and MCP ranges change
        // independently.
        _httpHourButton.Click += (_, _) => SetHttpRange(DashboardTimeRange.Hour);
        _httpDayButton.Click += (_, _) => SetHttpRange(DashboardTimeRange.Day);
        _httpWeekButton.Click += (_, _) => SetHttpRange(DashboardTimeRange.Week);
        _mcpHourButton.Click += (_, _) => SetMcpRange(DashboardTimeRange.Hour);
        _mcpDayButton.Click += (_, _) => SetMcpRange(DashboardTimeRange.Day);
        _mcpWeekButton.Click += (_, _) => SetMcpRange(DashboardTimeRange.Week);

        _timelineList = new PelriToListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            HideSelection = false,
            MultiSelect = false,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        // These starting widths repeat the fixed widths that AdjustTimelineColumns sets again.
        // Only the Detail column is recomputed from the list's width.
        _timelineList.Columns.Add("Time", 118);
        _timelineList.Columns.Add("Source", 76);
        _timelineList.Columns.Add("Activity", 190);
        _timelineList.Columns.Add("Detail", 250);
        // Every resize refits the Detail column to the list's current client width.
        _timelineList.Resize += (_, _) => AdjustTimelineColumns();

        _timelineContainer = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        _timelineHeader = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = PelriToPalette.Light.PrimaryText,
            Text = "Recent activity",
            Margin = new Padding(0)
        };
        _timelineBody = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Padding = new Padding(8, 4, 8, 8)
        };
        _timelineList.Dock = DockStyle.Fill;
        _timelineBody.Controls.Add(_timelineList);
        // The timeline panel is built from the same title-band helpers as the cards: a band, a
        // divider line, then the padded body holding the list.
        _timelineBand = PelriToCardHeader.CreateTitleBand(_timelineHeader, 8);
        _timelineHeaderLine = PelriToCardHeader.CreateHeaderLine();
        _timelineContainer.Controls.Add(PelriToCardHeader.CreateTitleStack(_timelineBand, _timelineHeaderLine, _timelineBody, true));

        // The root has three rows. The header is sized to its content, the cards get a fixed 250
        // pixels, and the activity list takes all remaining height.
        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            Margin = new Padding(0),
            BackColor = Color.Transparent
        };
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 250F));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_cards, 0, 1);
        _root.Controls.Add(_timelineContainer, 0, 2);
        Controls.Add(_root);

        // Theming runs last because it touches every control built above. Through UpdateHttpUsage
        // and UpdateMcpUsage it also fills the count labels and histograms with empty Day slices
        // and styles the range buttons.
        ApplyTheme(PelriToPalette.Light);
        // This returns early while the list's client width is still zero. The Resize handler sizes
        // the columns once real layout happens.
        AdjustTimelineColumns();
    }

    public void ApplyTheme(PelriToPalette palette)
    {
        // The palette is stored first because UpdateHttpUsage and UpdateMcpUsage at the end style
        // the range buttons from _palette.
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _header.BackColor = palette.PageBackground;
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        _actionRow.BackColor = palette.PageBackground;
        PelriToButtonTheme.ApplyAction(_openWebUiButton, palette, false);
        PelriToButtonTheme.ApplyAction(_copyMcpButton, palette, false);

        _cards.BackColor = palette.PageBackground;
        // Both cards get the same treatment. The state labels are left out because their colour
        // comes from StateColor when a snapshot is applied.
        ApplyCardTheme(
            _httpCard,
            _httpCardHeader,
            _httpHeaderLine,
            _httpBody,
            _httpRangePanel,
            _httpTitleLabel,
            _httpEndpointLabel,
            _httpCountLabel,
            _httpLastLabel,
            palette);
        ApplyCardTheme(
            _mcpCard,
            _mcpCardHeader,
            _mcpHeaderLine,
            _mcpBody,
            _mcpRangePanel,
            _mcpTitleLabel,
            _mcpEndpointLabel,
            _mcpCountLabel,
            _mcpLastLabel,
            palette);
        _httpHistogram.SetTheme(palette.IsDark);
        _mcpHistogram.SetTheme(palette.IsDark);

        _timelineContainer.BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_timelineBand, _timelineHeaderLine, _timelineBody, palette);
        _timelineHeader.ForeColor = palette.PrimaryText;
        _timelineList.BackColor = palette.InputBackground;
        _timelineList.ForeColor = palette.PrimaryText;
        _timelineList.RefreshTheme();
        // The list's theme refresh runs before the columns are refit, and the Detail column is
        // recomputed against the current client width.
        AdjustTimelineColumns();
        // Rerunning the usage updates restyles the selected and unselected range buttons with the
        // new palette. It also redraws each histogram from the stored usage.
        UpdateHttpUsage();
        UpdateMcpUsage();
    }

    /// <summary>
    /// Status labels are written first. Usage is stored before the two updates, so the count labels
    /// and histograms show this snapshot's data for each card's chosen range. The timeline is
    /// refreshed last and may be skipped if it is unchanged.
    /// </summary>
    internal void ApplySnapshot(DashboardSnapshot snapshot)
    {
        ApplyStatusCard(snapshot.HttpStatus, _httpStateLabel, _httpEndpointLabel, _httpLastLabel);
        ApplyStatusCard(snapshot.McpStatus, _mcpStateLabel, _mcpEndpointLabel, _mcpLastLabel);
        _httpUsage = snapshot.HttpUsage;
        _mcpUsage = snapshot.McpUsage;
        UpdateHttpUsage();
        UpdateMcpUsage();
        UpdateTimeline(snapshot.Timeline);
    }

    /// <summary>
    /// The list is rebuilt only when the items differ from the last drawn copy. This avoids
    /// clearing the list and losing the selection on every unchanged snapshot.
    /// </summary>
    private void UpdateTimeline(IReadOnlyList<DashboardTimelineItem> timeline)
    {
        if (TimelineMatches(_lastTimeline, timeline))
        {
            return;
        }

        // BeginUpdate and EndUpdate suspend repainting while the list is cleared and refilled, so
        // the rebuild shows as a single redraw.
        _timelineList.BeginUpdate();
        _timelineList.Items.Clear();
        foreach (var item in timeline)
        {
            // Timestamps are Unix seconds converted to local time. For example, 0 becomes
            // 1970-01-01 00:00:00 UTC shifted by the machine's offset.
            var time = DateTimeOffset.FromUnixTimeSeconds(item.Timestamp)
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss");
            var listItem = new ListViewItem(time);
            listItem.SubItems.Add(item.Source);
            listItem.SubItems.Add(item.Title);
            // A null Detail becomes an empty sub-item, so every row always has four cells.
            listItem.SubItems.Add(item.Detail ?? string.Empty);
            _timelineList.Items.Add(listItem);
        }

        _timelineList.EndUpdate();
        // ToArray stores a copy, so later changes to the caller's list cannot make the next
        // comparison match wrongly.
        _lastTimeline = timeline.ToArray();
        AdjustTimelineColumns();
    }

    /// <summary>
    /// Two timelines match if they are the same reference, or if they have equal counts and
    /// pairwise-equal items in the same order. The same items in a different order count as a
    /// change.
    /// </summary>
    private static bool TimelineMatches(
        IReadOnlyList<DashboardTimelineItem> left,
        IReadOnlyList<DashboardTimelineItem> right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            // The static Equals treats two nulls as equal and one null as unequal. Otherwise it
            // calls the item's own Equals, which is plain reference equality unless the item type
            // overrides it.
            if (!Equals(left[index], right[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This does nothing until the four columns exist and the list has a positive client width.
    /// Otherwise it resets the first three columns to fixed widths and gives the rest to Detail.
    /// </summary>
    private void AdjustTimelineColumns()
    {
        if (_timelineList.Columns.Count < 4 || _timelineList.ClientSize.Width <= 0)
        {
            return;
        }

        _timelineList.Columns[0].Width = 118;
        _timelineList.Columns[1].Width = 76;
        _timelineList.Columns[2].Width = 190;
        // Detail gets the client width left after the fixed columns and 4 more pixels, but never
        // less than 130. For example, width 700 gives 700-118-76-190-4 = 312. Width 400 gives 12,
        // which is raised to 130, so the columns overrun the list.
        _timelineList.Columns[3].Width = Math.Max(130, _timelineList.ClientSize.Width - 118 - 76 - 190 - 4);
    }

    /// <summary>
    /// State text and colour come from the same state string. Last activity shows the local time,
    /// two spaces and the title, or a placeholder when no activity is set.
    /// </summary>
    private void ApplyStatusCard(DashboardChannelStatus status, Label stateLabel, Label endpointLabel, Label lastLabel)
    {
        stateLabel.Text = $"State: {status.State}";
        stateLabel.ForeColor = StateColor(status.State, _palette);
        endpointLabel.Text = $"Endpoint: {status.Endpoint}";
        lastLabel.Text = status.LastActivity is not null
            ? $"Last activity: {DateTimeOffset.FromUnixTimeSeconds(status.LastActivity.Timestamp).ToLocalTime():yyyy-MM-dd HH:mm:ss}  {status.LastActivity.Title}"
            : "Last activity: none yet";
    }

    /// <summary>
    /// Matching ignores case, so "OK" and "ok" both give Success and "INDEX_BUSY" gives Notice. Any
    /// other value, including null or an empty string, falls through to Error.
    /// </summary>
    internal static Color StateColor(string state, PelriToPalette palette)
    {
        if (string.Equals(state, "ok", StringComparison.OrdinalIgnoreCase))
        {
            return palette.Success;
        }

        if (string.Equals(state, "index_busy", StringComparison.OrdinalIgnoreCase))
        {
            return palette.Notice;
        }

        return palette.Error;
    }

    /// <summary>
    /// Choosing the range that is already selected changes nothing and skips the redraw.
    /// </summary>
    private void SetHttpRange(DashboardTimeRange range)
    {
        if (_httpSelectedRange == range)
        {
            return;
        }

        _httpSelectedRange = range;
        UpdateHttpUsage();
    }

    /// <summary>
    /// This mirrors SetHttpRange for the MCP card, using its own stored range.
    /// </summary>
    private void SetMcpRange(DashboardTimeRange range)
    {
        if (_mcpSelectedRange == range)
        {
            return;
        }

        _mcpSelectedRange = range;
        UpdateMcpUsage();
    }

    /// <summary>
    /// This redraws the HTTP count and histogram for the selected range. It then marks exactly one
    /// of the three range buttons as selected.
    /// </summary>
    private void UpdateHttpUsage()
    {
        ApplyUsageSlice(
            _httpUsage,
            _httpSelectedRange,
            _httpCountLabel,
            _httpHistogram);
        ApplyRangeButtonThemes(_httpHourButton, _httpDayButton, _httpWeekButton, _httpSelectedRange);
    }

    private void UpdateMcpUsage()
    {
        ApplyUsageSlice(
            _mcpUsage,
            _mcpSelectedRange,
            _mcpCountLabel,
            _mcpHistogram);
        ApplyRangeButtonThemes(_mcpHourButton, _mcpDayButton, _mcpWeekButton, _mcpSelectedRange);
    }

    private static void ApplyUsageSlice(
    DashboardChannelUsage? usage,
    DashboardTimeRange selectedRange,
    Label countLabel,
    PelriToHistogramPanel histogram)
    {
        // Both a null usage and a null result from GetRange fall back to an empty slice with
        // range-matched wording. This keeps the count text and histogram valid before any data
        // arrives.
        var slice = usage?.GetRange(selectedRange) ?? CreateEmptyUsageSlice(selectedRange);

        // The N0 format groups thousands by the current culture. For example, 12345 becomes
        // "12,345" under en-US. With no data on Day it reads "Activity (Last Day): 0", the card's
        // starting text.
        countLabel.Text = $"Activity ({slice.CountLabel}): {slice.ActivityCount:N0}";

        histogram.UpdateData(slice.Histogram, slice.TooltipLabel);
    }

    /// <summary>
    /// This makes a zero-count slice with an empty histogram for each range. An unrecognised range
    /// value gets the Day wording.
    /// </summary>
    private static DashboardUsageSlice CreateEmptyUsageSlice(DashboardTimeRange range)
    {
        return range switch
        {
            DashboardTimeRange.Hour => new DashboardUsageSlice("Last Hour", "in the last hour", 0, Array.Empty<HistogramItem>()),
            DashboardTimeRange.Day => new DashboardUsageSlice("Last Day", "in the last 24 hours", 0, Array.Empty<HistogramItem>()),
            DashboardTimeRange.Week => new DashboardUsageSlice("Last Week", "in the last 7 days", 0, Array.Empty<HistogramItem>()),
            _ => new DashboardUsageSlice("Last Day", "in the last 24 hours", 0, Array.Empty<HistogramItem>())
        };
    }

    /// <summary>
    /// Each button is selected only when its range equals the chosen one. A value outside the three
    /// known ranges leaves all three buttons unselected.
    /// </summary>
    private void ApplyRangeButtonThemes(
        Button hourButton,
        Button dayButton,
        Button weekButton,
        DashboardTimeRange selectedRange)
    {
        ApplyRangeButtonTheme(hourButton, selectedRange == DashboardTimeRange.Hour);
        ApplyRangeButtonTheme(dayButton, selectedRange == DashboardTimeRange.Day);
        ApplyRangeButtonTheme(weekButton, selectedRange == DashboardTimeRange.Week);
    }

    /// <summary>
    /// This is an instance method because the mode styling reads the stored _palette.
    /// </summary>
    private void ApplyRangeButtonTheme(Button button, bool isSelected)
    {
        PelriToCardHeader.ApplyMode(button, _palette, isSelected);
    }

    /// <summary>
    /// Besides the card panel and body, the header's parent gets the card background; in
    /// CreateStatusCard that parent is the three-row shell. The null check skips this when the
    /// header has no parent.
    /// </summary>
    private static void ApplyCardTheme(
    Panel panel,
    TableLayoutPanel header,
    Panel headerLine,
    TableLayoutPanel body,
    FlowLayoutPanel rangePanel,
    Label titleLabel,
    Label endpointLabel,
    Label countLabel,
    Label lastLabel,
    PelriToPalette palette)
    {
        panel.BackColor = palette.CardBackground;
        body.BackColor = palette.CardBackground;
        if (header.Parent is not null)
        {
            header.Parent.BackColor = palette.CardBackground;
        }

        // The shared band helper styles the header, the range track and the divider line together,
        // so they stay consistent with the timeline's title band.
        PelriToCardHeader.ApplyBand(header, rangePanel, headerLine, palette);
        titleLabel.ForeColor = palette.PrimaryText;
        endpointLabel.ForeColor = palette.SecondaryText;
        countLabel.ForeColor = palette.SecondaryText;
        lastLabel.ForeColor = palette.SecondaryText;
    }

    /// <summary>
    /// A card is a bordered panel holding a three-row shell: an auto-sized header band, a 1-pixel
    /// divider row and a body that fills the rest. The white colours set here last only until
    /// ApplyTheme replaces them.
    /// </summary>
    private static Panel CreateStatusCard(
        string title,
        out TableLayoutPanel header,
        out Panel headerLine,
        out TableLayoutPanel body,
        out Label titleLabel,
        out FlowLayoutPanel rangePanel,
        out Button hourButton,
        out Button dayButton,
        out Button weekButton,
        out Label stateLabel,
        out Label endpointLabel,
        out Label countLabel,
        out Label lastLabel,
        out PelriToHistogramPanel histogramPanel)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = Color.White
        };
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        titleLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = PelriToPalette.Light.PrimaryText,
            Text = title,
            Margin = new Padding(0)
        };
        // All three range buttons start unselected. The first UpdateHttpUsage or UpdateMcpUsage
        // call marks the current range.
        hourButton = PelriToCardHeader.CreateModeButton("Hour", false, 56);
        dayButton = PelriToCardHeader.CreateModeButton("Day", false, 56);
        weekButton = PelriToCardHeader.CreateModeButton("Week", false, 56);
        rangePanel = PelriToCardHeader.CreateTrack(hourButton, dayButton, weekButton);

        // The fixed grow style keeps the header at one row and two columns. The title takes the
        // percent column and the range track sizes itself in the auto column.
        header = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.BandPadding(10)
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        header.Controls.Add(titleLabel, 0, 0);
        header.Controls.Add(rangePanel, 1, 0);
        // The divider line fills the shell's absolute 1-pixel row, so its height is set by that
        // row.
        headerLine = new Panel
        {
            Height = 1,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };

        // "starting" is shown only until the first snapshot replaces it. It gets no colour until
        // then.
        stateLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "State: starting",
            Margin = new Padding(0, 0, 0, 4)
        };

        // The endpoint, count and last-activity labels are docked with a fixed height and
        // ellipsis. Long text is cut off at the card width instead of growing the row.
        endpointLabel = new Label
        {
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Height = 18,
            ForeColor = PelriToPalette.Light.SecondaryText,
            Text = "Endpoint:",
            Margin = new Padding(0, 0, 0, 4)
        };

        countLabel = new Label
        {
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Height = 18,
            ForeColor = PelriToPalette.Light.SecondaryText,
            Text = "Activity (Last Day): 0",
            Margin = new Padding(0, 0, 0, 4)
        };

        lastLabel = new Label
        {
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Height = 18,
            ForeColor = PelriToPalette.Light.SecondaryText,
            Text = "Last activity: none yet",
            Margin = new Padding(0, 0, 0, 4)
        };

        histogramPanel = new PelriToHistogramPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };

        // Four auto-sized label rows sit above one percent row. The histogram gets all the body
        // height the labels leave inside the card's share of the 250-pixel cards row.
        body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = new Padding(0),
            Padding = new Padding(10, 4, 10, 10),
            BackColor = Color.White
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.Controls.Add(stateLabel, 0, 0);
        body.Controls.Add(endpointLabel, 0, 1);
        body.Controls.Add(countLabel, 0, 2);
        body.Controls.Add(lastLabel, 0, 3);
        body.Controls.Add(histogramPanel, 0, 4);
        shell.Controls.Add(header, 0, 0);
        shell.Controls.Add(headerLine, 0, 1);
        shell.Controls.Add(body, 0, 2);
        card.Controls.Add(shell);

        return card;
    }

    /// <summary>
    /// AutoSize makes the width follow the text plus padding, and the right margin spaces
    /// neighbouring buttons. Colours are applied later by ApplyTheme.
    /// </summary>
    private static Button CreateActionButton(string text, EventHandler onClick)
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
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }
}
