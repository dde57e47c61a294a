/*
 * Supplies the dark terminal palette and factory helpers that build Godot styleboxes, labels,
 * buttons, cards and separators. Box is the shared primitive: SkinButton and Card style their
 * states with it, and Caps is Label plus uppercasing. The colours are read-only statics, and
 * callers add the returned controls to their own trees.
 */
using System;
using Godot;

namespace AnonymousNet;

/// <summary>
/// Shared visual constants and widget factories for the terminal-style interface.
/// </summary>
public static class UiKit
{
    public static readonly Color Background = new("#081219");
    public static readonly Color Surface = new("#0d1b23");
    public static readonly Color SurfaceRaised = new("#122630");
    public static readonly Color Border = new("#1d3943");
    public static readonly Color Text = new("#edf3ef");
    public static readonly Color Muted = new("#9aadb2");
    public static readonly Color Cyan = new("#79d7c7");
    public static readonly Color Amber = new("#e5c77d");
    public static readonly Color Red = new("#e17b79");
    public static readonly Color Threat = new("#ff5f78");
    public static readonly Color Green = new("#93d18b");
    public static readonly Color Blue = new("#79aeda");
    /// <summary>
    /// Multiplies every size passed to Label and Caps, so Label's default 16 becomes 19 (19.2
    /// rounded) and Caps' default 12 becomes 14; SkinButton's fixed 15 and 17 bypass it.
    /// </summary>
    private const float TypographyScale = 1.2f;

    /// <summary>Colour for a 0..1 badness: Cyan when fine, through Amber, to Red.</summary>
    public static Color Heat(float t)
    {
        // Clamping keeps any input on the ramp: t of 0.25 gives the Cyan–Amber midpoint, and t of
        // 0.75 gives the Amber–Red midpoint.
        t = Mathf.Clamp(t, 0f, 1f);
        return t < 0.5f ? Cyan.Lerp(Amber, t * 2f) : Amber.Lerp(Red, t * 2f - 1f);
    }

    /// <summary>
    /// Applies one width, radius and padding to all four sides and corners; a null colour falls
    /// back to Surface or Border.
    /// </summary>
    public static StyleBoxFlat Box(Color? background = null, Color? border = null, int radius = 7, int width = 1, float padding = 12)
    {
        return new StyleBoxFlat
        {
            BgColor = background ?? Surface,
            BorderColor = border ?? Border,
            BorderWidthLeft = width,
            BorderWidthTop = width,
            BorderWidthRight = width,
            BorderWidthBottom = width,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            ContentMarginLeft = padding,
            ContentMarginRight = padding,
            ContentMarginTop = padding,
            ContentMarginBottom = padding
        };
    }

    public static Label Label(string text, int size = 16, Color? color = null)
    {
        // Ignoring the mouse lets clicks pass through the label to the controls beneath it.
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        // The floor of 10 keeps small requests readable: size 8 scales to 9.6, rounds to 10, and
        // stays 10.
        label.AddThemeFontSizeOverride("font_size", Math.Max(10, Mathf.RoundToInt(size * TypographyScale)));
        label.AddThemeColorOverride("font_color", color ?? Text);
        return label;
    }

    public static Label Caps(string text, int size = 12, Color? color = null)
    {
        // The invariant culture makes the uppercasing independent of the user's locale.
        var label = Label(text.ToUpperInvariant(), size, color ?? Muted);
        label.AddThemeConstantOverride("outline_size", 0);
        return label;
    }

    public static void SkinButton(Button button, bool accent = false, bool danger = false, bool compact = false)
    {
        // Danger takes precedence when both danger and accent are set.
        Color border = danger ? Red : accent ? Amber : Border;
        Color hoverBorder = danger ? Red : accent ? Amber : Cyan;
        button.AddThemeStyleboxOverride("normal", Box(SurfaceRaised, border, 7, 1, compact ? 8 : 12));
        button.AddThemeStyleboxOverride("hover", Box(danger ? new Color("#371d21") : accent ? new Color("#322b19") : new Color("#16313a"), hoverBorder, 7, 1, compact ? 8 : 12));
        // The pressed state draws a two-pixel border with one pixel less padding than the other
        // states.
        button.AddThemeStyleboxOverride("pressed", Box(Background, border, 7, 2, compact ? 7 : 11));
        // The transparent fill means focus shows only as a cyan outline.
        button.AddThemeStyleboxOverride("focus", Box(Colors.Transparent, Cyan, 7, 1, compact ? 8 : 12));
        button.AddThemeColorOverride("font_color", accent ? Amber : Text);
        button.AddThemeColorOverride("font_hover_color", Text);
        button.AddThemeColorOverride("font_pressed_color", Cyan);
        button.AddThemeColorOverride("font_disabled_color", new Color(Muted, 0.45f));
        button.AddThemeFontSizeOverride("font_size", compact ? 15 : 17);
        // A zero minimum width leaves the button's width to its container.
        button.CustomMinimumSize = new Vector2(0, compact ? 38 : 46);
        button.ClipText = true;
        button.FocusMode = Control.FocusModeEnum.All;
    }

    public static PanelContainer Card(Control content, Color? border = null, float padding = 12)
    {
        var panel = new PanelContainer();
        // Without a border argument the card uses the standard border at 52% opacity.
        panel.AddThemeStyleboxOverride("panel", Box(Surface, border ?? new Color(Border, 0.52f), 8, 1, padding));
        panel.AddChild(content);
        return panel;
    }

    public static HSeparator Separator()
    {
        var separator = new HSeparator();
        separator.AddThemeStyleboxOverride("separator", new StyleBoxLine { Color = new Color(Border, 0.72f), Thickness = 1 });
        return separator;
    }

    public static void FullRect(Control control)
    {
        // Anchors and offsets are reset together so the control fills its parent.
        control.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }
}
