/*
 * Declares the color operations that ColorResourceService implements: reading the JSON theme,
 * validating #RRGGBB values, updating XAML and JSON together, and exporting or importing whole
 * themes.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services;

/// <summary>
/// Interface for color resource service
/// </summary>
public interface IColorResourceService
{
    Task<ColorThemeDto> GetColorThemeAsync();
    Task<ColorDto?> GetColorAsync(string key);
    Task<bool> UpdateColorAsync(string key, string hexValue);
    Task<bool> UpdateColorsAsync(Dictionary<string, string> updates);
    bool IsValidHexColor(string hexValue);
    Task<List<ColorDto>> GetColorsByCategoryAsync(string category);
    Task<bool> ResetColorAsync(string key);
    Task<string> ExportThemeAsync();
    Task<bool> ImportThemeAsync(string jsonTheme);
}
