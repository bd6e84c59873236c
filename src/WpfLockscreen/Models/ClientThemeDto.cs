/*
 * Holds a client's brand colours: three optional hex strings plus a resolved palette with separate
 * dark and light colour sets, a resolver version and a hash. Every nested object and palette
 * string is initialized, so a freshly built instance never has a null Palette, Dark or Light.
 */
namespace WpfLockscreen.Models
{
    /// <summary>
    /// Per-client brand colors. Mirrors the JSON served at
    /// <c>GET /api/app/client/{id}/theme</c>.
    ///
    /// Clients without a dedicated theme are still returned by the API, with
    /// ClientId = id and all hex fields null. Callers use <see cref="IsDefault"/>
    /// to decide whether to apply.
    /// </summary>
    public sealed class ClientThemeDto
    {
        public int ClientId { get; set; }
        public string? Primary { get; set; }
        public string? Secondary { get; set; }
        public string? Background { get; set; }
        public ThemePaletteDto Palette { get; set; } = new();

        /// <summary>
        /// Only the three top-level hex fields decide this; a filled Palette does not stop an
        /// instance from counting as default.
        /// </summary>
        public bool IsDefault => Primary == null && Secondary == null && Background == null;
    }

    public sealed class ThemePaletteDto
    {
        public int ResolverVersion { get; set; }
        public ModePaletteDto Dark { get; set; } = new();
        public ModePaletteDto Light { get; set; } = new();
        public string Hash { get; set; } = "";
    }

    public sealed class ModePaletteDto
    {
        public string PageBackgroundTop { get; set; } = "";
        public string PageBackground { get; set; } = "";
        public string PageBackgroundBottom { get; set; } = "";
        public string BrandPrimary { get; set; } = "";
        public string BrandPrimarySoft { get; set; } = "";
        public string BrandPrimaryFaint { get; set; } = "";
        public string OnBrandPrimary { get; set; } = "";
        public string BrandSecondary { get; set; } = "";
        public string BrandSecondarySoft { get; set; } = "";
        public string BrandSecondaryFaint { get; set; } = "";
        public string OnBrandSecondary { get; set; } = "";
    }
}
