using System;

namespace Brinero.PjLink;

/// <summary>A parsed PJLink connect greeting — the seed, generation, or failure PJLink can carry.</summary>
public sealed class PjLinkGreeting
{
    /// <summary>How the device answered the connect.</summary>
    public PjLinkGreetingKind Kind { get; init; }

    /// <summary>The authentication seed (AuthRequired only).</summary>
    public string? Seed { get; init; }

    /// <summary>The generation to authenticate with (AuthRequired only).</summary>
    public PjLinkAuthGeneration Generation { get; init; }

    /// <summary>The raw greeting line, for diagnostics. Never a secret — the seed is public.</summary>
    public string Raw { get; init; } = string.Empty;

    /// <summary>
    /// Parse the connect greeting: "PJLINK 0", "PJLINK 1 &lt;seed&gt;" (MD5), or
    /// "PJLINK 1 SHA256 &lt;seed&gt;" (SHA256). Pure — independently testable without a projector.
    /// </summary>
    public static PjLinkGreeting Parse(string raw)
    {
        string trimmed = (raw ?? string.Empty).Trim();

        if (trimmed.Length == 0)
        {
            return new PjLinkGreeting { Kind = PjLinkGreetingKind.None, Raw = trimmed };
        }

        string[] tokens = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2 || !tokens[0].Equals("PJLINK", StringComparison.OrdinalIgnoreCase))
        {
            return new PjLinkGreeting { Kind = PjLinkGreetingKind.Malformed, Raw = trimmed };
        }

        // PJLINK ERRA — the device refuses the connection at the greeting stage.
        if (tokens[1].Equals("ERRA", StringComparison.OrdinalIgnoreCase))
        {
            return new PjLinkGreeting { Kind = PjLinkGreetingKind.AuthFailed, Raw = trimmed };
        }

        if (tokens[1] != "1")
        {
            // PJLINK 0 (or "0 <level>") — straightforward, no prompt in the way.
            return new PjLinkGreeting { Kind = PjLinkGreetingKind.NoAuth, Raw = trimmed };
        }

        // PJLINK 1 [<mode>] <seed>. Classic MD5: "PJLINK 1 <seed>". PJLink 2.0 SHA256:
        // "PJLINK 1 SHA256 <seed>". Walk the tokens [2..] taking a SHA256 keyword if present
        // (negotiates the stronger generation); the first non-keyword token is the seed.
        PjLinkAuthGeneration generation = PjLinkAuthGeneration.Md5;
        string? seed = null;
        for (int index = 2; index < tokens.Length; index++)
        {
            if (tokens[index].Equals("SHA256", StringComparison.OrdinalIgnoreCase)
                || tokens[index].Equals("SHA-256", StringComparison.OrdinalIgnoreCase))
            {
                generation = PjLinkAuthGeneration.Sha256;
            }
            else if (tokens[index].Equals("MD5", StringComparison.OrdinalIgnoreCase))
            {
                generation = PjLinkAuthGeneration.Md5;
            }
            else if (seed is null)
            {
                seed = tokens[index];
            }
        }

        if (seed is null)
        {
            // PJLINK 1 with no seed after the mode token — malformed, not silently MD5.
            return new PjLinkGreeting { Kind = PjLinkGreetingKind.Malformed, Raw = trimmed };
        }

        return new PjLinkGreeting
        {
            Kind = PjLinkGreetingKind.AuthRequired,
            Seed = seed,
            Generation = generation,
            Raw = trimmed,
        };
    }
}
