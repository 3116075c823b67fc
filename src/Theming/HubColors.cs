using Avalonia.Media;

namespace ObriTix.Theming;

/// <summary>
/// The handful of colours every window paints with. Both themes give the same
/// names different values, so a window asks for Surface and never needs to know
/// which theme is on.
/// </summary>
public sealed record HubColors(
    Color Background,
    Color Surface,
    Color SurfaceAlt,
    Color Primary,
    Color OnPrimary,
    Color BubbleMine,
    Color OnBubbleMine,
    Color BubbleOther,
    Color Text,
    Color TextMuted,
    Color Border,
    Color Danger,
    bool Dark);
