/*
 * Builds a WinForms shell that places a fixed-width navigation rail beside a content host holding
 * one page per catalog destination, with exactly one page visible at a time. A click on a rail row
 * raises the rail's DestinationSelected event, the shell shows that page and then raises
 * DestinationChosen. Programmatic navigation updates the rail silently and raises only PageShown.
 * Pages can be given a one-time asynchronous initialization that is cached per destination and
 * retried after a failure. Themes flow from the shell to the rail, its rows and any page that
 * implements the themed-page interface.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelriToServer;

/// <summary>
/// Top-level shell: fixed navigation rail + themed content host.
/// </summary>
internal sealed class PelriToMainShell : UserControl
{
    /// <summary>
    /// Width of the rail column in pixels. With the rail's 6-pixel padding on both sides this
    /// leaves 108 - 12 = 96, the value RowWidth reports.
    /// </summary>
    internal const int NavigationWidth = 108;

    private readonly TableLayoutPanel _layout;
    private readonly PelriToNavigationRail _navigation;
    private readonly Panel _contentHost;
    private readonly IReadOnlyDictionary<PelriToDestination, UserControl> _pages;
    /// <summary>
    /// Holds one initialization task per destination. Successful and still-running tasks stay here,
    /// so later callers share them. Faulted tasks are removed so the next request starts a fresh
    /// attempt.
    /// </summary>
    private readonly Dictionary<PelriToDestination, Task> _pageInitializationTasks = new();
    /// <summary>
    /// When null, page initialization is a no-op and EnsurePageInitializedAsync returns an already
    /// completed task.
    /// </summary>
    private readonly Func<PelriToDestination, CancellationToken, Task>? _initializePageAsync;

    internal PelriToDestination SelectedDestination { get; private set; }
    internal int PageCount => _pages.Count;
    internal UserControl SelectedPage => _pages[SelectedDestination];

    internal event Action<PelriToDestination>? PageShown;
    internal event Action<PelriToDestination>? DestinationChosen;

    public PelriToMainShell(
        IReadOnlyDictionary<PelriToDestination, UserControl> pages,
        Func<PelriToDestination, CancellationToken, Task>? initializePageAsync = null)
    {
        ValidatePages(pages);
        // Copies the validated pairs into a new dictionary, so adding or removing entries in the
        // caller's dictionary afterwards does not change the shell's page map.
        _pages = pages.ToDictionary(static pair => pair.Key, static pair => pair.Value);
        _initializePageAsync = initializePageAsync;

        Dock = DockStyle.Fill;
        Margin = new Padding(0);

        _navigation = new PelriToNavigationRail();
        _navigation.DestinationSelected += HandleDestinationSelected;

        _contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BorderStyle = BorderStyle.None
        };
        // Adds every page to the host hidden and in catalog order. ShowPage then only toggles
        // Visible and z-order and never adds or removes controls.
        foreach (PelriToDestinationDefinition definition in PelriToDestinationCatalog.All)
        {
            UserControl page = _pages[definition.Destination];
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _contentHost.Controls.Add(page);
        }

        _layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, NavigationWidth));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _layout.Controls.Add(_navigation, 0, 0);
        _layout.Controls.Add(_contentHost, 1, 0);
        Controls.Add(_layout);

        // Pages must already be in the host before this call, because ShowPage looks up and shows
        // the page for the initial destination.
        NavigateTo(PelriToDestination.StatusDiagnostics);
        ApplyTheme(PelriToPalette.Light);
    }

    internal void NavigateTo(PelriToDestination destination)
    {
        if (!_pages.ContainsKey(destination))
        {
            throw new ArgumentOutOfRangeException(nameof(destination));
        }

        // Passing raiseEvent false keeps the rail from calling back into
        // HandleDestinationSelected, so programmatic navigation never raises DestinationChosen.
        _navigation.SelectDestination(destination, raiseEvent: false);
        ShowPage(destination);
    }

    internal async Task NavigateToAndInitializeAsync(
        PelriToDestination destination,
        CancellationToken cancellationToken = default)
    {
        // The token is checked before navigating and again after the wait. A token cancelled early
        // leaves the current page unchanged, and a cancellation during the wait still surfaces
        // after it.
        cancellationToken.ThrowIfCancellationRequested();
        NavigateTo(destination);
        await EnsurePageInitializedAsync(destination, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
    }

    internal Task EnsurePageInitializedAsync(
        PelriToDestination destination,
        CancellationToken cancellationToken = default)
    {
        if (_initializePageAsync is null)
        {
            return Task.CompletedTask;
        }

        // Registers the task before starting the run, so a second call for the same destination
        // joins the existing attempt. It also lets a failure that happens synchronously find and
        // remove its own entry in the finally block.
        if (!_pageInitializationTasks.TryGetValue(destination, out Task? initializationTask))
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // TrySetResult or TrySetException within RunPageInitializationAsync.
            TaskCompletionSource<bool> completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            initializationTask = completion.Task;
            _pageInitializationTasks[destination] = initializationTask;
            // The returned task is discarded on purpose: RunPageInitializationAsync catches every
            // exception itself and reports it through the completion source.
            _ = RunPageInitializationAsync(destination, completion, initializationTask);
        }

        // Waiting is separately cancellable; actual initialization is deliberately not
        // cancelled merely because the caller stops waiting.
        return initializationTask.WaitAsync(cancellationToken);
    }

    internal UserControl GetPage(PelriToDestination destination)
    {
        return _pages[destination];
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.PageBackground;
        _layout.BackColor = palette.PageBackground;
        _contentHost.BackColor = palette.PageBackground;
        _navigation.ApplyTheme(palette);

        foreach (UserControl page in _pages.Values)
        {
            if (page is IPelriToThemedPage themedPage)
            {
                themedPage.ApplyTheme(palette);
            }
        }
    }

    internal void ActivateNavigationForTest(PelriToDestination destination)
    {
        _navigation.ActivateForTest(destination);
    }

    /// <summary>
    /// Reached only when a rail row is clicked or activated, never through NavigateTo.
    /// </summary>
    private void HandleDestinationSelected(PelriToDestination destination)
    {
        ShowPage(destination);
        DestinationChosen?.Invoke(destination);
    }

    private void ShowPage(PelriToDestination destination)
    {
        // Hides whichever page is currently recorded as selected before switching, so at most one
        // page stays visible.
        if (_pages.TryGetValue(SelectedDestination, out UserControl? previous))
        {
            previous.Visible = false;
        }

        SelectedDestination = destination;
        UserControl current = _pages[destination];
        current.Visible = true;
        current.BringToFront();
        PageShown?.Invoke(destination);
    }

    private async Task RunPageInitializationAsync(
        PelriToDestination destination,
        TaskCompletionSource<bool> completion,
        Task initializationTask)
    {
        try
        {
            // CancellationToken.None ties the work to no caller's token. A caller that stops
            // waiting does not abort the shared initialization.
            await _initializePageAsync!(destination, CancellationToken.None);
            completion.TrySetResult(true);
        }
        catch (Exception exception)
        {
            // Any exception, including OperationCanceledException, ends up faulting the task
            // through TrySetException.
            completion.TrySetException(exception);
        }
        finally
        {
            // Removes the entry only if it faulted and is still the same task instance. A
            // successful result stays cached, and an entry that has since been replaced by a newer
            // attempt is left alone.
            if (initializationTask.IsFaulted
                && _pageInitializationTasks.TryGetValue(destination, out Task? current)
                && ReferenceEquals(current, initializationTask))
            {
                _pageInitializationTasks.Remove(destination);
            }
        }
    }

    private static void ValidatePages(IReadOnlyDictionary<PelriToDestination, UserControl> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        HashSet<PelriToDestination> expected = PelriToDestinationCatalog.All
            .Select(static item => item.Destination)
            .ToHashSet();
        // Because dictionary keys are unique, a matching count plus every key being in the catalog
        // means the keys equal the catalog exactly. For example, five catalog destinations with
        // five keys, one of them outside the catalog, fails here.
        if (pages.Count != expected.Count || pages.Keys.Any(key => !expected.Contains(key)))
        {
            throw new ArgumentException(
                "The main shell requires exactly one page for every destination.",
                nameof(pages));
        }

        // Reference-distinct counting rejects one UserControl mapped to two destinations, which
        // ShowPage would otherwise show and hide as if it were two pages.
        if (pages.Values.Any(page => page is null)
            || pages.Values.Distinct(ReferenceEqualityComparer.Instance).Count() != pages.Count)
        {
            throw new ArgumentException(
                "Each destination must have its own non-null page instance.",
                nameof(pages));
        }
    }
}

internal sealed partial class PelriToNavigationRail : UserControl
{
    private const int RailPadding = 6;
    private const int RowHeight = 34;
    private const int RowGap = 2;
    private const int TextInset = 12;
    private const int TextEndInset = 4;
    /// <summary>
    /// NoPrefix and UseMnemonic false make an ampersand in a label render literally instead of
    /// marking an access key.
    /// </summary>
    private const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
        | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;

    private readonly Dictionary<PelriToDestination, NavigationRow> _rows = new();
    private readonly Font _regularFont;
    private readonly Font _selectedFont;
    private PelriToPalette _palette = PelriToPalette.Light;

    internal event Action<PelriToDestination>? DestinationSelected;

    internal PelriToDestination SelectedDestination { get; private set; }
    /// <summary>
    /// Measures with the semibold selected font and compares against 96 - 12 - 4 = 80 units of text
    /// room. A label that fits here also fits when it is not selected.
    /// </summary>
    internal bool AllLabelsFitWithoutTruncation => _rows.Values.All(row => TextRenderer.MeasureText(
        row.Text,
        _selectedFont,
        Size.Empty,
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width
        <= RowWidth - TextInset - TextEndInset);
    internal IReadOnlyList<PelriToDestination> DestinationOrder
        => PelriToDestinationCatalog.All.Select(static item => item.Destination).ToArray();
    internal static int RowWidth => 96;

    public PelriToNavigationRail()
    {
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        SetStyle(ControlStyles.ResizeRedraw, true);
        _regularFont = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
        _selectedFont = new Font("Segoe UI Semibold", 8.5F, FontStyle.Regular, GraphicsUnit.Point);

        SuspendLayout();
        foreach (PelriToDestinationDefinition definition in PelriToDestinationCatalog.All)
        {
            NavigationRow row = new()
            {
                Text = definition.Label,
                AccessibleName = definition.Label,
                TabStop = true,
                UseMnemonic = false,
                Font = _regularFont
            };
            // The foreach variable is a fresh capture on each pass, so each row's handler selects
            // its own destination and raises DestinationSelected.
            row.Click += (_, _) => SelectDestination(definition.Destination, raiseEvent: true);
            _rows.Add(definition.Destination, row);
            Controls.Add(row);
        }
        ResumeLayout();

        // Passes raiseEvent false because no shell has subscribed yet during construction.
        SelectDestination(PelriToDestination.StatusDiagnostics, raiseEvent: false);
        ApplyTheme(PelriToPalette.Light);
    }

    internal void SelectDestination(PelriToDestination destination, bool raiseEvent)
    {
        if (!_rows.ContainsKey(destination))
        {
            throw new ArgumentOutOfRangeException(nameof(destination));
        }

        SelectedDestination = destination;
        // Restyles every row, not just the old and new selection, so exactly one row uses the
        // selected font and state.
        ApplyRowThemes();
        if (raiseEvent)
        {
            DestinationSelected?.Invoke(destination);
        }
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.PageBackground;
        ApplyRowThemes();
        Invalidate();
    }

    internal void ActivateForTest(PelriToDestination destination)
    {
        // PerformClick goes through the same Click handler as the mouse, so it raises
        // DestinationSelected just like a user click.
        _rows[destination].PerformClick();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int padding = LogicalToDeviceUnits(RailPadding);
        int rowHeight = LogicalToDeviceUnits(RowHeight);
        int width = Math.Max(0, ClientSize.Width - padding * 2);
        int x = padding;
        int y = padding;
        // Stacks every row except settings from the top in catalog order. At 100% scaling, rows
        // start at y = 6, 42, 78 and so on, since each step is 34 + 2.
        foreach (PelriToDestinationDefinition definition in PelriToDestinationCatalog.All)
        {
            if (definition.Destination != PelriToDestination.SettingsMaintenance)
            {
                _rows[definition.Destination].SetBounds(x, y, width, rowHeight);
                y += rowHeight + LogicalToDeviceUnits(RowGap);
            }
        }

        // Pins the settings row to the bottom without letting it move above the last stacked row.
        // With four rows and a height of 200, y is 150 and the bottom slot is 160, so 160 is used.
        // With a height of 150 the bottom slot is 110, so 150 is used and the row extends past the
        // bottom edge.
        int settingsTop = Math.Max(
            y,
            ClientSize.Height - padding - rowHeight);
        _rows[PelriToDestination.SettingsMaintenance].SetBounds(x, settingsTop, width, rowHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen border = new(_palette.Border);
        // Draws a one-pixel divider in the rail's rightmost column, the border between the rail
        // and the content host.
        int x = ClientSize.Width - 1;
        e.Graphics.DrawLine(border, x, 0, x, ClientSize.Height);
    }

    private void ApplyRowThemes()
    {
        foreach ((PelriToDestination destination, NavigationRow row) in _rows)
        {
            bool selected = destination == SelectedDestination;
            row.Font = selected ? _selectedFont : _regularFont;
            row.SetState(selected, _palette);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The rail created both fonts and every row refers to them, so they are disposed
            // together with the rail.
            _regularFont.Dispose();
            _selectedFont.Dispose();
        }

        base.Dispose(disposing);
    }

    private sealed partial class NavigationRow : Button
    {
        private bool _hovered;
        private bool _isSelected;
        private PelriToPalette _palette = PelriToPalette.Light;

        internal NavigationRow()
        {
            FlatStyle = FlatStyle.Flat;
            DoubleBuffered = true;
        }

        internal void SetState(bool isSelected, PelriToPalette palette)
        {
            // Compared before the field is overwritten, so the accessibility StateChange fires
            // only on a real selection change and only once a window handle exists.
            bool selectionChanged = isSelected != _isSelected;
            _isSelected = isSelected;
            _palette = palette;
            BackColor = palette.PageBackground;
            Invalidate();
            if (selectionChanged && IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new RowAccessibleObject(this);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hovered = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // base.OnPaint is never called, so the standard flat button drawing is fully replaced
            // by the drawing below.
            graphics.Clear(BackColor);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int radius = LogicalToDeviceUnits(8);
            if (_isSelected || _hovered)
            {
                using SolidBrush brush = new(_isSelected ? _palette.NavSelectedBackground : _palette.NavHoverBackground);
                graphics.FillRoundedRectangle(
                    brush,
                    new RectangleF(0F, 0F, Width, Height),
                    new SizeF(radius, radius));
            }

            if (_isSelected)
            {
                int accentWidth = LogicalToDeviceUnits(3);
                // The accent bar is vertically centred. At 100% scaling in a 34-pixel row, the
                // 16-pixel bar starts at (34 - 16) / 2 = 9.
                int accentHeight = LogicalToDeviceUnits(16);
                using SolidBrush accent = new(_palette.Notice);
                graphics.FillRoundedRectangle(
                    accent,
                    new RectangleF(0F, (Height - accentHeight) / 2F, accentWidth, accentHeight),
                    new SizeF(accentWidth, accentWidth));
            }

            if (Focused && ShowFocusCues)
            {
                using Pen focusPen = new(_palette.PrimaryText);
                // Inset by 1.5 with a size reduced by 3 so the one-pixel focus outline stays
                // inside the control's bounds.
                graphics.DrawRoundedRectangle(
                    focusPen,
                    new RectangleF(1.5F, 1.5F, Width - 3, Height - 3),
                    new SizeF(radius - 2, radius - 2));
            }

            int inset = LogicalToDeviceUnits(PelriToNavigationRail.TextInset);
            // The text area runs from the 12-unit left inset to 4 units short of the right edge,
            // matching the room checked by AllLabelsFitWithoutTruncation. Max keeps the width from
            // going negative in a very narrow row.
            Rectangle textBounds = new(
                inset,
                0,
                Math.Max(0, Width - inset - LogicalToDeviceUnits(PelriToNavigationRail.TextEndInset)),
                Height);
            TextRenderer.DrawText(
                graphics,
                Text,
                Font,
                textBounds,
                _isSelected ? _palette.PrimaryText : _palette.ToggleForeground,
                PelriToNavigationRail.TextFlags);
        }

        private sealed partial class RowAccessibleObject : ButtonBaseAccessibleObject
        {
            private NavigationRow _owner;

            /// <summary>
            /// Always reports Selectable and adds Selected only for the row that is currently
            /// selected, so assistive tools can tell the rail's selection state.
            /// </summary>
            public override AccessibleStates State => base.State
                | AccessibleStates.Selectable
                | (_owner._isSelected ? AccessibleStates.Selected : AccessibleStates.None);
        }
    }
}
