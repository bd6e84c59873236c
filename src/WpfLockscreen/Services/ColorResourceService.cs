/*
 * Keeps two color files in step: a XAML resource dictionary of `<Color x:Key>` entries and a JSON
 * theme that groups the same colors into sections. Reads go only through the JSON file, which is
 * deserialized into ColorThemeDto and flattened by GetAllColors. Writes first validate the hex
 * value, then rewrite matching entries in the XAML text by regex, then patch the JSON text the
 * same way. Both files live in a Resources folder under the application base directory. Read
 * methods log failures and rethrow them, while update and import methods log them and return
 * false.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services;

/// <summary>
/// Service for managing color resources in ColorResources.json
/// </summary>
public class ColorResourceService : IColorResourceService
{
    private readonly ILogger<ColorResourceService> _logger;
    private readonly string _colorResourcesXamlPath;
    private readonly string _colorResourcesJsonPath;
    /// <summary>
    /// Accepts only # followed by exactly six hex digits, so "#1a2B3c" passes while "#FFF" or an
    /// eight-digit alpha form fails.
    /// </summary>
    private const string HexColorPattern = @"^#[0-9A-Fa-f]{6}$";

    public ColorResourceService(ILogger<ColorResourceService> logger)
    {
        _logger = logger;
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        _colorResourcesXamlPath = Path.Combine(baseDir, "Resources", "ColorResources.xaml");
        _colorResourcesJsonPath = Path.Combine(baseDir, "Resources", "ColorResources.json");
    }

    /// <summary>
    /// Get the current color theme
    /// </summary>
    public async Task<ColorThemeDto> GetColorThemeAsync()
    {
        try
        {
            var jsonContent = await File.ReadAllTextAsync(_colorResourcesJsonPath);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Case-insensitive matching lets the lowercase "key" and "value" names that
            // UpdateColorInJsonAsync relies on bind to the PascalCase properties. A JSON literal
            // null deserializes to null and is turned into an exception.
            return JsonSerializer.Deserialize<ColorThemeDto>(jsonContent, options)
                ?? throw new InvalidOperationException("Failed to deserialize color theme");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load color theme from JSON");
            // Rethrowing means every reader of the theme, such as GetColorAsync or
            // ExportThemeAsync, surfaces load errors instead of returning a default.
            throw;
        }
    }

    /// <summary>
    /// Get a specific color by key
    /// </summary>
    public async Task<ColorDto?> GetColorAsync(string key)
    {
        var theme = await GetColorThemeAsync();
        return FindColorByKey(theme, key);
    }

    /// <summary>
    /// Update a single color
    /// </summary>
    public async Task<bool> UpdateColorAsync(string key, string hexValue)
    {
        if (!IsValidHexColor(hexValue))
        {
            _logger.LogWarning("Invalid hex color value: {HexValue}", hexValue);
            return false;
        }

        try
        {
            var xamlContent = await File.ReadAllTextAsync(_colorResourcesXamlPath);
            // The replacement is built before the existence check but is written only if the key's
            // pattern matched the original text. An unknown key returns false with neither file
            // touched.
            var updatedXaml = UpdateColorInXaml(xamlContent, key, hexValue);

            if (!Regex.IsMatch(xamlContent, XamlColorPattern(key)))
            {
                _logger.LogWarning("Color key not found in XAML: {Key}", key);
                return false;
            }

            // XAML is written before JSON, so if the JSON step throws, the catch returns false
            // although the XAML change is already saved.
            await File.WriteAllTextAsync(_colorResourcesXamlPath, updatedXaml);
            await UpdateColorInJsonAsync(key, hexValue);

            _logger.LogInformation("Updated color {Key} to {Value}", key, hexValue);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update color {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// Update multiple colors at once
    /// </summary>
    public async Task<bool> UpdateColorsAsync(Dictionary<string, string> updates)
    {
        try
        {
            // Validate all colors first
            foreach (var (key, value) in updates)
            {
                // All values are checked before any file is read, so one bad value rejects the
                // whole batch with nothing written.
                if (!IsValidHexColor(value))
                {
                    _logger.LogWarning("Invalid hex color value for {Key}: {Value}", key, value);
                    return false;
                }
            }

            var xamlContent = await File.ReadAllTextAsync(_colorResourcesXamlPath);

            foreach (var (key, value) in updates)
            {
                // Edits accumulate in memory and the XAML is written once. Keys without a matching
                // Color entry are left unchanged with no warning. An empty dictionary still
                // rewrites the file and returns true.
                xamlContent = UpdateColorInXaml(xamlContent, key, value);
            }

            await File.WriteAllTextAsync(_colorResourcesXamlPath, xamlContent);

            foreach (var (key, value) in updates)
            {
                // Each key re-reads, re-parses and rewrites the JSON file, so n updates mean n
                // full file round trips.
                await UpdateColorInJsonAsync(key, value);
            }

            _logger.LogInformation("Updated {Count} colors", updates.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update multiple colors");
            return false;
        }
    }

    /// <summary>
    /// Validate hex color format
    /// </summary>
    public bool IsValidHexColor(string hexValue)
    {
        return !string.IsNullOrWhiteSpace(hexValue) && Regex.IsMatch(hexValue, HexColorPattern);
    }

    /// <summary>
    /// Get colors by category
    /// </summary>
    public async Task<List<ColorDto>> GetColorsByCategoryAsync(string category)
    {
        var theme = await GetColorThemeAsync();
        // Category comparison is exact and case-sensitive. Because OrderBy is stable, ties in
        // Order keep GetAllColors' section order.
        return GetAllColors(theme)
            .Where(c => c.Category == category)
            .OrderBy(c => c.Order)
            .ToList();
    }

    /// <summary>
    /// Reapply the color value stored in the JSON theme
    /// </summary>
    public async Task<bool> ResetColorAsync(string key)
    {
        // Load failures from the JSON file propagate here as exceptions, unlike the false returned
        // for a missing key.
        var color = await GetColorAsync(key);
        if (color == null)
        {
            _logger.LogWarning("Color not found: {Key}", key);
            return false;
        }

        // Writes the JSON-stored value back into the XAML, and unchanged into the JSON, so a
        // diverged XAML entry reverts. Fails if the stored value is not #RRGGBB or the key is
        // absent from the XAML.
        return await UpdateColorAsync(key, color.Value);
    }

    /// <summary>
    /// Export theme to JSON
    /// </summary>
    public async Task<string> ExportThemeAsync()
    {
        var theme = await GetColorThemeAsync();
        // The default naming writes PascalCase property names, which ImportThemeAsync's
        // case-insensitive read accepts back.
        return JsonSerializer.Serialize(theme, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Import theme from JSON
    /// </summary>
    public async Task<bool> ImportThemeAsync(string jsonTheme)
    {
        try
        {
            var theme = JsonSerializer.Deserialize<ColorThemeDto>(jsonTheme, new JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true 
            });

            if (theme == null)
            {
                _logger.LogWarning("Invalid theme JSON");
                return false;
            }

            var updates = new Dictionary<string, string>();
            foreach (var color in GetAllColors(theme))
            {
                // Only Key and Value are taken, and the indexer lets a later duplicate key
                // overwrite an earlier one in GetAllColors order.
                updates[color.Key] = color.Value;
            }

            return await UpdateColorsAsync(updates);
        }
        catch (Exception ex)
        {
            // Malformed JSON throws JsonException, which ends up here as a false result.
            _logger.LogError(ex, "Failed to import theme");
            return false;
        }
    }

    // Private helper methods

    private string UpdateColorInXaml(string xaml, string key, string hexValue)
    {
        var pattern = XamlColorPattern(key);
        // For key "Primary" and "#1A2B3C", `<Color x:Key="Primary">#000000</Color>` becomes
        // `<Color x:Key="Primary">#1A2B3C</Color>`. Groups 1 and 2 keep the tags, and every
        // matching entry is replaced.
        var replacement = $@"$1{hexValue}$2";
        return Regex.Replace(xaml, pattern, replacement);
    }

    /// <summary>
    /// Needs whitespace between Color and x:Key, the key in double quotes, and only a six-digit
    /// value inside the element. The doubled braces yield the regex quantifier {6}.
    /// </summary>
    private static string XamlColorPattern(string key) => $@"(<Color\s+x:Key=""{key}"">)#[0-9A-Fa-f]{{6}}(</Color>)";

    private async Task UpdateColorInJsonAsync(string key, string hexValue)
    {
        // Parse throws on malformed JSON, so the file is never rewritten from unparseable content.
        var jsonContent = await File.ReadAllTextAsync(_colorResourcesJsonPath);
        
        // Parse as JSON document to make sure the content is valid
        JsonDocument.Parse(jsonContent);
        
        // Replace the value via string replacement on key/value pairs
        var pattern = $@"(""key"":\s*""{key}""[^{{}}]*?""value"":\s*"")#[0-9A-Fa-f]{{6}}("")";
        var replacement = $@"$1{hexValue}$2";
        // The pattern needs lowercase "key" before "value" within one object with no braces
        // between them. So {"key": "Primary", "value": "#000000"} gets the new value, while an
        // object listing value first stays unchanged without error.
        var updatedJson = Regex.Replace(jsonContent, pattern, replacement);
        
        await File.WriteAllTextAsync(_colorResourcesJsonPath, updatedJson);
    }

    /// <summary>
    /// Matches ColorDto.Key, not the dictionary key, case-sensitively, returning the first hit in
    /// GetAllColors order or null.
    /// </summary>
    private ColorDto? FindColorByKey(ColorThemeDto theme, string key)
    {
        return GetAllColors(theme).FirstOrDefault(c => c.Key == key);
    }

    /// <summary>
    /// Flattens in fixed order: Brand, Shared, Theme (Backgrounds, Text, Borders, Buttons,
    /// Gradients), Status, Effects, Dialog, skipping null sections. This order decides which
    /// duplicate key wins: the first for FindColorByKey, the last for ImportThemeAsync.
    /// </summary>
    private List<ColorDto> GetAllColors(ColorThemeDto theme)
    {
        var colors = new List<ColorDto>();

        if (theme.Brand != null)
            colors.AddRange(theme.Brand.Values);

        if (theme.Shared != null)
            colors.AddRange(theme.Shared.Values);

        if (theme.Theme != null)
        {
            if (theme.Theme.Backgrounds != null)
                colors.AddRange(theme.Theme.Backgrounds.Values);
            if (theme.Theme.Text != null)
                colors.AddRange(theme.Theme.Text.Values);
            if (theme.Theme.Borders != null)
                colors.AddRange(theme.Theme.Borders.Values);
            if (theme.Theme.Buttons != null)
                colors.AddRange(theme.Theme.Buttons.Values);
            if (theme.Theme.Gradients != null)
                colors.AddRange(theme.Theme.Gradients.Values);
        }

        if (theme.Status != null)
            colors.AddRange(theme.Status.Values);

        if (theme.Effects != null)
            colors.AddRange(theme.Effects.Values);

        if (theme.Dialog != null)
            colors.AddRange(theme.Dialog.Values);

        return colors;
    }
}

/// <summary>
/// Color theme DTO
/// </summary>
public class ColorThemeDto
{
    /// <summary>
    /// Version defaults to "1.0" when the JSON omits it.
    /// </summary>
    public string Version { get; set; } = "1.0";
    public ThemeMetadata? Metadata { get; set; }
    public Dictionary<string, ColorDto>? Brand { get; set; }
    public Dictionary<string, ColorDto>? Shared { get; set; }
    public ThemeColorsDto? Theme { get; set; }
    public Dictionary<string, ColorDto>? Status { get; set; }
    public Dictionary<string, ColorDto>? Effects { get; set; }
    public Dictionary<string, ColorDto>? Dialog { get; set; }
}

/// <summary>
/// Theme metadata
/// </summary>
public class ThemeMetadata
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
}

/// <summary>
/// Theme colors container
/// </summary>
public class ThemeColorsDto
{
    public Dictionary<string, ColorDto>? Backgrounds { get; set; }
    public Dictionary<string, ColorDto>? Text { get; set; }
    public Dictionary<string, ColorDto>? Borders { get; set; }
    public Dictionary<string, ColorDto>? Buttons { get; set; }
    public Dictionary<string, ColorDto>? Gradients { get; set; }
}

/// <summary>
/// Color DTO
/// </summary>
public class ColorDto
{
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Expected as #RRGGBB, and one imported value failing IsValidHexColor rejects the whole
    /// import.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool Editable { get; set; }
    public int Order { get; set; }
    public string? Shared { get; set; }
    public List<string>? Affects { get; set; }
    public string? Reason { get; set; }
}
