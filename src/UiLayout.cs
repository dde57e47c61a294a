namespace AnonymousNet;

/// <summary>
/// Centralizes the geometry shared by the research dock, HUD, tutorials, and
/// modal popups. Keeping these values together prevents complementary classes
/// from independently overlapping the left and right control rails.
/// </summary>
internal static class UiLayout
{
    public const float ScreenMargin = 18;

    /// <summary>
    /// The rail, gap and drawer widths add up to 80 + 8 + 440 = 528.
    /// </summary>
    public const float RightTabRailWidth = 80;
    public const float RightDrawerGap = 8;
    public const float RightDrawerWidth = 440;

    /// <summary>
    /// Tied to ScreenMargin, so the tutorial's left edge moves with the shared margin instead of
    /// keeping its own value.
    /// </summary>
    public const float TutorialLeft = ScreenMargin;
    public const float TutorialCenterOffsetY = -16;
    public const float TutorialWidth = 400;
    public const float TutorialHeight = 190;
    public const float TutorialCollapsedWidth = 132;
    public const float TutorialCollapsedHeight = 46;

    public const float NoticeGap = 24;
    public const float NoticeWidth = 400;
    public const float NoticeHeight = 82;
}
