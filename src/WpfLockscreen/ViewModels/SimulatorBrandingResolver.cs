/*
 * Turns a raw lane title and an optional override into the grid header name and a "Powered by"
 * line. A non-blank override becomes the name, and the branding then comes only from substring
 * checks on the raw title. Otherwise Resolve tries the title against a fixed order of formats:
 * bare number, Sim or Simulator with a parenthesized sponsor, short Sim form, Simulator prefix,
 * and finally anything else. The first format that matches decides how the name is rebuilt and
 * whether brand words are searched. Foresight outranks TrackMan whenever both are found.
 */
using System.Text.RegularExpressions;

namespace WpfLockscreen.ViewModels;

/// <summary>
/// Single source of truth for simulator grid header + footer (Powered by) text.
///
/// Examples:
///   "3"                            -> Name "3."
///   "Sim 3"                        -> Name "Sim 3."
///   "Sim 4. Trackman (Foresight)"  -> Name "4. Foresight", PoweredBy "Powered by Foresight"
///   "Simulator 3 - Trackman 2"     -> Name "3", PoweredBy "Powered by TrackMan"
///
/// An explicit override name always wins (DisplayNameOverride maps into that slot).
/// </summary>
public static class SimulatorBrandingResolver
{
    /// <summary>
    /// The combined output of Resolve(). DisplayName is the big grid header value;
    /// PoweredByText is empty when there is no system branding to disclose.
    /// </summary>
    public readonly struct BrandingResult
    {
        public BrandingResult(string displayName, string poweredByText)
        {
            DisplayName = displayName;
            PoweredByText = poweredByText;
        }

        public string DisplayName { get; }
        public string PoweredByText { get; }
    }

    // ---- pre-compiled regexes (called frequently during grid rebuild) ----

    // "3" (single digit) -> "3."
    private static readonly Regex s_singleDigitRegex =
        new Regex(@"^\d+$", RegexOptions.Compiled);

    // "3." (already complete) -> skip reformatting
    private static readonly Regex s_digitDotRegex =
        new Regex(@"^\d+\.$", RegexOptions.Compiled);

    // "Sim 4. Trackman (Foresight)" / "Sim 20. Trackman" / "Simulator 4. (Foresight)"
    // Groups: (1) sim number, (2) sponsor name inside parentheses
    private static readonly Regex s_sponsorFormatRegex =
        new Regex(@"^(?:Sim|Simulator)\s*(\d+)\.\s*(?:Trackman\s*|Foresight\s*)?\(([^)]+)\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // "Sim 3" -> "Sim 3."
    private static readonly Regex s_simpleSimRegex =
        new Regex(@"^Sim\s+(\d+)\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // "Simulator 3." or "Simulator 3. Trackman" -> leading "Simulator X" group
    private static readonly Regex s_simulatorPrefixRegex =
        new Regex(@"^Simulator\s*(\d+\.?\s*.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // " - Trackman 2" / "- Trackman" anywhere after a label
    private static readonly Regex s_trackmanSuffixRegex =
        new Regex(@"\s*-\s*trackman\b.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // trailing Trackman inside sponsor strings (defensive — sponsor parens shouldn't have Trackman, but handle it)
    private static readonly Regex s_trackmanInSponsorRegex =
        new Regex(@"\s*trackman\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Cuts the word Foresight out of the sponsor text, leaving a space that the later collapse and
    /// Trim absorb.
    /// </summary>
    private static readonly Regex s_foresightInSponsorRegex =
        new Regex(@"\s*foresight\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Collapses any run of whitespace into one space, so "Pro  Members" becomes "Pro Members".
    /// </summary>
    private static readonly Regex s_multiSpaceRegex =
        new Regex(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Matches any trailing mix of dashes and whitespace, so "3 -" becomes "3".
    /// </summary>
    private static readonly Regex s_trailingDashRegex =
        new Regex(@"[-\s]+$", RegexOptions.Compiled);

    /// <summary>
    /// Resolves raw simulator name into (DisplayName, PoweredByText).
    /// An explicit override always wins; otherwise complex lane titles are normalized.
    /// </summary>
    public static BrandingResult Resolve(string? rawName, string? overrideName)
    {
        // The override alone becomes the name, but the branding still comes from the raw title:
        // override "Lane A" with raw "Sim 2 - Trackman" gives "Lane A" and "Powered by TrackMan".
        if (!string.IsNullOrWhiteSpace(overrideName))
        {
            return new BrandingResult(
                overrideName.Trim(),
                PoweredBy(rawName));
        }

        if (string.IsNullOrWhiteSpace(rawName))
            return new BrandingResult(string.Empty, string.Empty);

        var name = rawName.Trim();
        var isTrackman = false;
        var isForesight = false;

        // ---- 0) "3" -> "3."; "3." stays as is ----
        if (s_singleDigitRegex.IsMatch(name))
        {
            // The pattern is \d+, so any all-digit title qualifies and "12" becomes "12."; neither
            // this form nor "12." is searched for brand words.
            name += ".";
        }
        else if (!s_digitDotRegex.IsMatch(name))
        {
            // ---- 1) "Sim 20. Trackman (Foresight)" / "Sim 4. (Foresight)" ----
            var sponsorMatch = s_sponsorFormatRegex.Match(name);
            // Trace: "Sim 4. Trackman (Members)" gives simPart "4" and sponsor "Members", and the
            // raw title contains trackman, so the result is "4. Members" with "Powered by
            // TrackMan". The Sim or Simulator word is dropped in this form.
            if (sponsorMatch.Success)
            {
                var simPart = sponsorMatch.Groups[1].Value.Trim();
                var sponsor = sponsorMatch.Groups[2].Value.Trim();

                // Detect system from rawName (not from the parenthesized sponsor).
                var raw = rawName.ToLowerInvariant();
                isTrackman = raw.Contains("trackman");
                isForesight = raw.Contains("foresight");

                // If the parenthesized sponsor mentions Trackman (e.g. "(Foresight TrackMan)")
                // treat as TrackMan-branded.
                if (sponsor.ToLowerInvariant().Contains("trackman"))
                {
                    isTrackman = true;
                    sponsor = s_trackmanInSponsorRegex.Replace(sponsor, " ").Trim();
                }
                if (sponsor.ToLowerInvariant().Contains("foresight"))
                {
                    isForesight = true;
                    sponsor = s_foresightInSponsorRegex.Replace(sponsor, " ").Trim();
                }
                sponsor = s_multiSpaceRegex.Replace(sponsor, " ").Trim();

                name = simPart + ". " + sponsor;
            }
            else
            {
                // ---- 2) "Sim 3" -> "Sim 3." ----
                var simMatch = s_simpleSimRegex.Match(name);
                // Matches only "Sim", then whitespace, a number and an optional dot, so "sim 3"
                // becomes "Sim 3."; no brand is searched, so PoweredByText stays empty.
                if (simMatch.Success)
                {
                    var simPart = simMatch.Groups[1].Value.Trim();
                    name = "Sim " + simPart + ".";
                }
                else
                {
                    // ---- 3) "Simulator 3. Trackman 2" / "Simulator 4. (Foresight)" ----
                    var simulatorMatch = s_simulatorPrefixRegex.Match(name);
                    // "Simulator 3 - Trackman 2" lands here with afterPrefix "3 - Trackman 2";
                    // removing the dash-led Trackman tail leaves "3" with TrackMan branding.
                    if (simulatorMatch.Success)
                    {
                        var afterPrefix = simulatorMatch.Groups[1].Value.Trim();

                        var raw = name.ToLowerInvariant();
                        isTrackman = raw.Contains("trackman");
                        isForesight = raw.Contains("foresight");

                        // Strip " - Trackman ..." suffix.
                        if (isTrackman)
                        {
                            // The suffix pattern needs a dash, so "Simulator 3. Trackman 2" keeps
                            // "3. Trackman 2" as its name and is still branded TrackMan.
                            afterPrefix = s_trackmanSuffixRegex.Replace(afterPrefix, string.Empty).Trim();
                        }

                        // Strip trailing dash + whitespace (e.g. "Simulator 3. Trackman 2-" orphaned dash).
                        afterPrefix = s_trailingDashRegex.Replace(afterPrefix, string.Empty).Trim();

                        name = afterPrefix;
                    }
                    else
                    {
                        // ---- 4) Existing single-system: "3. Trackman", "SIM20", "SIM20 Trackman" ----
                        // Detect Trackman suffix
                        var lowerRaw = name.ToLowerInvariant();
                        // Catch-all: the trimmed title is kept except for a dash-led Trackman tail
                        // and trailing dashes, so "SIM20 Trackman" stays unchanged but is branded
                        // TrackMan.
                        isTrackman = lowerRaw.Contains("trackman");
                        isForesight = lowerRaw.Contains("foresight");

                        // Strip " - Trackman 2" / " - Trackman" suffix.
                        if (isTrackman)
                        {
                            name = s_trackmanSuffixRegex.Replace(name, string.Empty).Trim();
                        }

                        // Strip trailing dash + whitespace (e.g. "Simulator 3. Trackman 2-" orphaned dash).
                        name = s_trailingDashRegex.Replace(name, string.Empty).Trim();
                    }
                }
            }
        }

        var poweredBy = isForesight
            ? "Powered by Foresight"
            : isTrackman
                ? "Powered by TrackMan"
                : string.Empty;

        return new BrandingResult(name, poweredBy);
    }

    private static string PoweredBy(string? raw)
    {
        // Null raw text counts as empty and gives no branding; brand words match as plain
        // substrings anywhere in the title.
        var lower = (raw ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("foresight"))
            return "Powered by Foresight";
        if (lower.Contains("trackman"))
            return "Powered by TrackMan";
        return string.Empty;
    }
}
