using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Models;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

namespace WpfLockscreen.Services.Theming;

/// <summary>
/// Applies a palette to the lockscreen by rewriting the brand brushes in the
/// application's <see cref="ResourceDictionary"/>. No window or control is rebuilt.
/// <para>
/// The built-in brushes are captured ONCE, at first use, and put back when the server
/// has nothing to say, so that the default palette always means the shipped one, even
/// if something else has written to these keys in the meantime.
/// </para>
/// </summary>
public sealed class WpfThemeResourceSink : IThemeResourceSink
{
    /// <summary>Alpha of the glow's centre stop.</summary>
    private const byte GlowAlpha = 30;

    /// <summary>
    /// Every resource a palette owns.
    /// </summary>
    internal static readonly string[] Keys =
    [
        "BrandPrimaryBrush",
        "BrandPrimarySoftBrush",
        "BrandPrimaryFaintBrush",
        "OnBrandPrimaryBrush",
        "BrandSecondaryBrush",
        "BrandSecondarySoftBrush",
        "BrandSecondaryFaintBrush",
        "OnBrandSecondaryBrush",
        "BrandGlowBrush",
        "BrandPageBackgroundBrush",
    ];

    private readonly ILogger<WpfThemeResourceSink> _logger;
    private Dictionary<string, object>? _shipped;

    public WpfThemeResourceSink(ILogger<WpfThemeResourceSink> logger)
    {
        _logger = logger;
    }

    public Task ApplyAsync(ModePaletteDto? palette)
    {
        var app = Application.Current;
        if (app is null)
        {
            return Task.CompletedTask;
        }

        // Parse (and freeze) on the calling thread, where a format exception can be
        // reported against the API call that produced it - not stranded on the UI
        // thread with no one to attribute it to.
        var brushes = palette is null ? null : Build(palette);

        return app.Dispatcher.InvokeAsync(() =>
        {
            var resources = app.Resources;

            _shipped ??= Capture(resources);

            // A key the palette leaves out comes back to what it was at launch - live
            // with the palette on screen rather than the last one.
            foreach (var key in Keys)
            {
                resources[key] = brushes is not null && brushes.TryGetValue(key, out var brush)
                    ? brush
                    : _shipped[key];
            }

            _logger.LogInformation(
                "Lockscreen brand palette applied ({Source})", brushes is null ? "built-in" : "client");
        }).Task;
    }

    /// <summary>
    /// Reads the shipped brushes out of the application's resources. A key that is
    /// missing is a build defect, not a runtime condition.
    /// </summary>
    private static Dictionary<string, object> Capture(ResourceDictionary resources)
    {
        var shipped = new Dictionary<string, object>();

        foreach (var key in Keys)
        {
            shipped[key] = resources[key]
                ?? throw new InvalidOperationException($"Theme resource '{key}' is missing from the theme dictionaries.");
        }

        return shipped;
    }

    /// <summary>
    /// Builds the brushes for one palette. An invalid colour throws
    /// <see cref="FormatException"/> before anything is applied, so the previous
    /// palette stays on screen.
    /// </summary>
    internal static Dictionary<string, object> Build(ModePaletteDto p)
    {
        var primary = Parse(p.BrandPrimary);

        var brushes = new Dictionary<string, object>
        {
            ["BrandPrimaryBrush"] = Solid(primary),
            ["BrandPrimarySoftBrush"] = Solid(Parse(p.BrandPrimarySoft)),
            ["BrandPrimaryFaintBrush"] = Solid(Parse(p.BrandPrimaryFaint)),
            ["OnBrandPrimaryBrush"] = Solid(Parse(p.OnBrandPrimary)),

            ["BrandSecondaryBrush"] = Solid(Parse(p.BrandSecondary)),
            ["BrandSecondarySoftBrush"] = Solid(Parse(p.BrandSecondarySoft)),
            ["BrandSecondaryFaintBrush"] = Solid(Parse(p.BrandSecondaryFaint)),
            ["OnBrandSecondaryBrush"] = Solid(Parse(p.OnBrandSecondary)),

            ["BrandGlowBrush"] = Glow(primary),
        };

        // Three-stop page background built from colour data alone. Once any stop is
        // given, all three must parse; otherwise the whole palette is rejected. With
        // no stops at all, the key falls back to the shipped background.
        if (!string.IsNullOrEmpty(p.PageBackgroundTop)
            || !string.IsNullOrEmpty(p.PageBackground)
            || !string.IsNullOrEmpty(p.PageBackgroundBottom))
        {
            brushes["BrandPageBackgroundBrush"] = PageBackground(
                Parse(p.PageBackgroundTop),
                Parse(p.PageBackground),
                Parse(p.PageBackgroundBottom));
        }

        return brushes;
    }

    private static RadialGradientBrush PageBackground(Color top, Color middle, Color bottom)
    {
        // The shape is fixed; only the three colours vary.
        var brush = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.22, 0.06),
            Center = new Point(0.22, 0.06),
            RadiusX = 1.2,
            RadiusY = 1.1,
        };

        brush.GradientStops.Add(new GradientStop(top, 0));
        brush.GradientStops.Add(new GradientStop(middle, 0.42));
        brush.GradientStops.Add(new GradientStop(bottom, 1));

        brush.Freeze();
        return brush;
    }

    /// <exception cref="FormatException">The text is not #AARRGGBB.</exception>
    internal static Color Parse(string value)
    {
        if (value is null || value.Length != 9 || value[0] != '#')
        {
            throw new FormatException($"Expected #AARRGGBB, got '{value}'.");
        }

        return (Color)ColorConverter.ConvertFromString(value);
    }

    private static SolidColorBrush Solid(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static RadialGradientBrush Glow(Color primary)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(GlowAlpha, primary.R, primary.G, primary.B), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, primary.R, primary.G, primary.B), 1));
        brush.Freeze();
        return brush;
    }
}
