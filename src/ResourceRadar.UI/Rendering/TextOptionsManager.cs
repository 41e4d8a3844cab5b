using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ResourceRadar.Compatibility;

namespace ResourceRadar.Rendering;

/// <summary>
/// Manages text rendering options based on OS version and DPI.
/// Windows 11 uses DirectWrite with different defaults than Windows 10.
/// </summary>
public static class TextOptionsManager
{
    /// <summary>
    /// Applies OS-specific text rendering options to a window.
    /// </summary>
    public static void ApplyWindowTextOptions(Window window)
    {
        // A null window is ignored without error.
        if (window == null)
        {
            return;
        }

        // Windows 11 is tested first, so its options win if both version flags are true.
        if (OsVersionHelper.IsWindows11)
        {
            ApplyWindows11TextOptions(window);
        }
        else if (OsVersionHelper.IsWindows10_1809OrGreater)
        {
            ApplyWindows10ModernTextOptions(window);
        }
        else
        {
            ApplyWindows10LegacyTextOptions(window);
        }

        // High DPI handling - always enable for sharp text
        window.UseLayoutRounding = true;
        // These values are inherited by child elements unless they set their own.
        window.SnapsToDevicePixels = true;

        // Apply DPI scaling settings
        var dpi = DpiAwarenessHelper.GetWindowDpi(window);
        // This runs after the OS options, so above 150% scale on Windows 10 it replaces their
        // Display formatting with Ideal.
        ApplyDpiScaling(window, dpi);
    }

    /// <summary>
    /// Applies text options for a specific TextBlock based on size.
    /// </summary>
    public static void ApplyTextBlockOptions(TextBlock textBlock, bool isSmallFont = true)
    {
        if (textBlock == null)
        {
            return;
        }

        // Small fonts (<=10px) get dedicated hinting options
        // Larger fonts use the standard options
        if (isSmallFont && textBlock.FontSize <= 10)
        {
            ApplySmallFontOptions(textBlock);
        }
        else
        {
            ApplyStandardFontOptions(textBlock);
        }

        // Common optimizations for all text
        OptimizeFontFamily(textBlock);
    }

    /// <summary>
    /// Recursively applies text options to all TextBlocks in a container.
    /// </summary>
    public static void ApplyToAllTextBlocks(DependencyObject container)
    {
        if (container == null)
        {
            return;
        }

        // Apply to window itself if it's a window
        if (container is Window window)
        {
            // Window options go on first; the per-TextBlock values set next take precedence over
            // those inherited from the window.
            ApplyWindowTextOptions(window);
        }

        // Recursively process children
        ApplyTextBlockOptionsRecursive(container);
    }

    /// <summary>
    /// Configures Windows 11 specific text rendering.
    /// </summary>
    private static void ApplyWindows11TextOptions(Window window)
    {
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(window, TextHintingMode.Fixed);

        // Enable DirectWrite ClearType for sharp small text
        TextOptions.SetTextRenderingMode(window, TextRenderingMode.ClearType);

        // Set render options for best text quality
        RenderOptions.SetClearTypeHint(window, ClearTypeHint.Enabled);
    }

    /// <summary>
    /// Configures Windows 10 modern text rendering.
    /// </summary>
    private static void ApplyWindows10ModernTextOptions(Window window)
    {
        // Windows 10: Display mode with automatic hinting and ClearType
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(window, TextHintingMode.Auto);
        TextOptions.SetTextRenderingMode(window, TextRenderingMode.ClearType);

        RenderOptions.SetClearTypeHint(window, ClearTypeHint.Auto);
    }

    /// <summary>
    /// Configures legacy Windows 10 text rendering (pre-1809).
    /// </summary>
    private static void ApplyWindows10LegacyTextOptions(Window window)
    {
        // Older Windows 10 (1607-1803) uses ideal formatting with grayscale rendering
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
        TextOptions.SetTextHintingMode(window, TextHintingMode.Auto);
        TextOptions.SetTextRenderingMode(window, TextRenderingMode.Grayscale);

        RenderOptions.SetClearTypeHint(window, ClearTypeHint.Auto);
    }

    /// <summary>
    /// Optimizes text block for small font sizes.
    /// </summary>
    private static void ApplySmallFontOptions(TextBlock textBlock)
    {
        // Small fonts on newer Windows benefit from:
        // 1. ClearType rendering (not grayscale)
        // 2. Fixed hinting to align to pixel grid
        // 3. Display formatting for better spacing

        if (OsVersionHelper.IsWindows11 || OsVersionHelper.IsWindows10_1809OrGreater)
        {
            TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Display);
            TextOptions.SetTextHintingMode(textBlock, TextHintingMode.Fixed);
            TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.ClearType);
        }
        else
        {
            // Older Windows 10 - ideal formatting with grayscale rendering
            TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Ideal);
            TextOptions.SetTextHintingMode(textBlock, TextHintingMode.Auto);
            TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.Grayscale);
        }

        // Enable layout rounding for crisp pixel alignment
        textBlock.UseLayoutRounding = true;
        textBlock.SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Optimizes text block for standard font sizes.
    /// </summary>
    private static void ApplyStandardFontOptions(TextBlock textBlock)
    {
        // Only Windows 11 gets ClearType here. Windows 10 1809 and later also take the Grayscale
        // branch, unlike the window and small-font options. Hinting mode is left inherited.
        if (OsVersionHelper.IsWindows11)
        {
            TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.ClearType);
        }
        else
        {
            // For larger fonts on Windows 10, ideal formatting with grayscale rendering
            TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.Grayscale);
        }
    }

    /// <summary>
    /// Optimizes font family settings for better rendering.
    /// </summary>
    private static void OptimizeFontFamily(TextBlock textBlock)
    {
        // Get current font
        var fontFamily = textBlock.FontFamily?.Source;

        // A TextBlock with no family source keeps the options set by the size pass.
        if (string.IsNullOrEmpty(fontFamily))
        {
            return;
        }

        // Monospace fonts benefit from specific rendering
        if ((fontFamily.Contains("Consolas") || fontFamily.Contains("Courier") ||
             fontFamily.Contains("Mono") || fontFamily.Contains("Terminal")) &&
            !OsVersionHelper.IsWindows11)
        {
            // Ensure monospace fonts use ClearType on older Windows
            TextOptions.SetTextRenderingMode(textBlock, TextRenderingMode.ClearType);
        }
    }

    /// <summary>
    /// Applies DPI-specific scaling and text options.
    /// </summary>
    private static void ApplyDpiScaling(Window window, Compatibility.DpiScale dpi)
    {
        // On high DPI displays (>150%), ensure proper settings
        if (dpi.DpiScaleX > 1.5 && !OsVersionHelper.IsWindows11)
        {
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
        }
    }

    /// <summary>
    /// Recursively applies text options to all TextBlocks in visual tree.
    /// </summary>
    private static void ApplyTextBlockOptionsRecursive(DependencyObject parent)
    {
        if (parent == null)
        {
            return;
        }

        // Process TextBlock if this element is one
        if (parent is TextBlock textBlock)
        {
            // The small-font flag comes from the size itself, so a TextBlock of 10 units or less
            // always takes the small-font options here.
            ApplyTextBlockOptions(textBlock, textBlock.FontSize <= 10);
            // Returning here means nothing under a TextBlock is visited.
            return; // TextBlocks don't have children in our usage
        }

        // Recursively process all children
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            ApplyTextBlockOptionsRecursive(VisualTreeHelper.GetChild(parent, i));
        }
    }
}
