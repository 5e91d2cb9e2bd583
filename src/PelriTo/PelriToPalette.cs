/*
 * Holds one named set of colors for theming the WinForms UI, with two shared instances, Dark and
 * Light, and For choosing between them by a dark-mode flag. Themed controls read single properties
 * from a palette, as the placeholder page's ApplyTheme does. Every property is required and
 * init-only, so any new palette must set all of them in its initializer, and no palette can be
 * changed once built. Because it is a record, two palettes with the same values compare equal, and
 * a variant can be made with a with-expression.
 */
using System.Drawing;

namespace PelriTo;

internal sealed record PelriToPalette
{
    /// <summary>
    /// Some roles share one value on purpose here: Border, AccentBackground, SelectedBackground and
    /// ToggleBorder are all (70, 78, 76), SurfaceBackground matches CardBackground, and
    /// DisabledForeground matches SecondaryText. Changing one of these does not change the others.
    /// </summary>
    public static PelriToPalette Dark { get; } = new()
    {
        IsDark = true,
        PageBackground = Color.FromArgb(20, 22, 26),
        CardBackground = Color.FromArgb(36, 39, 45),
        SurfaceBackground = Color.FromArgb(36, 39, 45),
        InputBackground = Color.FromArgb(12, 13, 16),
        PrimaryText = Color.FromArgb(236, 239, 244),
        SecondaryText = Color.FromArgb(164, 171, 184),
        ButtonBackground = Color.FromArgb(49, 53, 60),
        ButtonForeground = Color.FromArgb(220, 225, 233),
        Border = Color.FromArgb(70, 78, 76),
        AccentBackground = Color.FromArgb(70, 78, 76),
        SelectedBackground = Color.FromArgb(70, 78, 76),
        SelectedForeground = Color.White,
        NavHoverBackground = Color.FromArgb(27, 29, 34),
        NavSelectedBackground = Color.FromArgb(42, 46, 52),
        ToggleBackground = Color.FromArgb(49, 53, 60),
        ToggleForeground = Color.FromArgb(220, 225, 233),
        ToggleBorder = Color.FromArgb(70, 78, 76),
        ToggleHoverBackground = Color.FromArgb(56, 60, 68),
        TogglePressedBackground = Color.FromArgb(60, 65, 73),
        ToggleSelectedBackground = Color.FromArgb(68, 73, 82),
        DisabledForeground = Color.FromArgb(164, 171, 184),
        DisabledInputBackground = Color.FromArgb(26, 29, 35),
        Success = Color.FromArgb(28, 126, 74),
        Error = Color.FromArgb(185, 73, 54),
        Notice = Color.FromArgb(40, 156, 180),
        HistogramBackground = Color.FromArgb(28, 31, 36),
        HistogramLabel = Color.FromArgb(200, 206, 218),
        HistogramBar = Color.FromArgb(84, 112, 160),
        HistogramTrack = Color.FromArgb(36, 39, 45),
        HistogramEmptyText = Color.FromArgb(120, 126, 138)
    };

    /// <summary>
    /// Success and Error are the same as in Dark, while Notice differs. CardBackground,
    /// InputBackground and ButtonBackground are all plain white, so borders are what set inputs and
    /// buttons apart from cards in this theme.
    /// </summary>
    public static PelriToPalette Light { get; } = new()
    {
        IsDark = false,
        PageBackground = Color.FromArgb(246, 248, 251),
        CardBackground = Color.White,
        SurfaceBackground = Color.FromArgb(240, 242, 245),
        InputBackground = Color.White,
        PrimaryText = Color.FromArgb(26, 32, 44),
        SecondaryText = Color.FromArgb(87, 96, 112),
        ButtonBackground = Color.White,
        ButtonForeground = Color.FromArgb(26, 32, 44),
        Border = Color.FromArgb(207, 214, 224),
        AccentBackground = Color.FromArgb(200, 205, 206),
        SelectedBackground = Color.FromArgb(200, 205, 206),
        SelectedForeground = Color.FromArgb(26, 32, 44),
        NavHoverBackground = Color.FromArgb(239, 241, 245),
        NavSelectedBackground = Color.FromArgb(226, 230, 236),
        ToggleBackground = Color.FromArgb(248, 249, 251),
        ToggleForeground = Color.FromArgb(68, 77, 92),
        ToggleBorder = Color.FromArgb(200, 205, 206),
        ToggleHoverBackground = Color.FromArgb(241, 245, 250),
        TogglePressedBackground = Color.FromArgb(236, 240, 246),
        ToggleSelectedBackground = Color.FromArgb(226, 230, 236),
        DisabledForeground = Color.FromArgb(120, 128, 140),
        DisabledInputBackground = Color.FromArgb(243, 245, 248),
        Success = Color.FromArgb(28, 126, 74),
        Error = Color.FromArgb(185, 73, 54),
        Notice = Color.FromArgb(16, 142, 172),
        HistogramBackground = Color.FromArgb(250, 251, 253),
        HistogramLabel = Color.FromArgb(50, 56, 68),
        HistogramBar = Color.FromArgb(99, 130, 191),
        HistogramTrack = Color.FromArgb(230, 234, 240),
        HistogramEmptyText = Color.FromArgb(140, 148, 162)
    };

    /// <summary>
    /// For(palette.IsDark) gives back the same shared instance for Dark and Light, so the flag can
    /// be used to round-trip from a palette to its theme.
    /// </summary>
    public required bool IsDark { get; init; }
    public required Color PageBackground { get; init; }
    public required Color CardBackground { get; init; }
    public required Color SurfaceBackground { get; init; }
    public required Color InputBackground { get; init; }
    public required Color PrimaryText { get; init; }
    public required Color SecondaryText { get; init; }
    public required Color ButtonBackground { get; init; }
    public required Color ButtonForeground { get; init; }
    public required Color Border { get; init; }
    public required Color AccentBackground { get; init; }
    public required Color SelectedBackground { get; init; }
    public required Color SelectedForeground { get; init; }
    public required Color NavHoverBackground { get; init; }
    public required Color NavSelectedBackground { get; init; }
    public required Color ToggleBackground { get; init; }
    public required Color ToggleForeground { get; init; }
    public required Color ToggleBorder { get; init; }
    public required Color ToggleHoverBackground { get; init; }
    public required Color TogglePressedBackground { get; init; }
    public required Color ToggleSelectedBackground { get; init; }
    public required Color DisabledForeground { get; init; }
    public required Color DisabledInputBackground { get; init; }
    public required Color Success { get; init; }
    public required Color Error { get; init; }
    public required Color Notice { get; init; }

    /// <summary>
    /// The histogram colors form their own group; HistogramTrack in Dark is the same as
    /// CardBackground.
    /// </summary>
    public required Color HistogramBackground { get; init; }
    public required Color HistogramLabel { get; init; }
    public required Color HistogramBar { get; init; }
    public required Color HistogramTrack { get; init; }
    public required Color HistogramEmptyText { get; init; }

    /// <summary>
    /// For(true) returns Dark and For(false) returns Light. It creates no new object, so every
    /// caller gets the same shared instance, which stays unchanged because its properties are
    /// init-only.
    /// </summary>
    public static PelriToPalette For(bool isDark)
        => isDark ? Dark : Light;
}
