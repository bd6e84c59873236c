using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brinero.PjLink;

/// <summary>One lamp from a LAMP response: run hours and lit state.</summary>
public sealed class PjLinkLamp
{
    /// <summary>Zero-based lamp index.</summary>
    public int Index { get; init; }

    /// <summary>Run time in hours.</summary>
    public int Hours { get; init; }

    /// <summary>Whether the lamp is lit.</summary>
    public bool IsOn { get; init; }
}

/// <summary>Parser for the LAMP query response: up to 8 (hours, on-flag) pairs.</summary>
public static class PjLinkLampInfo
{
    private const int MaxLamps = 8;

    /// <summary>Parse a LAMP response; false for non-success, empty, or malformed pairs.</summary>
    public static bool TryParse(PjLinkResponse? response, out IReadOnlyList<PjLinkLamp>? lamps)
    {
        lamps = null;
        if (response == null || response.Kind != PjLinkResponseKind.Value)
        {
            return false;
        }

        return TryParse(response.Value, out lamps);
    }

    /// <summary>
    /// Parse the LAMP value: space-separated pairs, e.g. "02355 1" — hours then lit flag (0/1).
    /// Up to 8 lamps; an empty or non-pair-shaped value is malformed.
    /// </summary>
    public static bool TryParse(string? value, out IReadOnlyList<PjLinkLamp>? lamps)
    {
        lamps = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string[] tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0 || tokens.Length % 2 != 0 || tokens.Length / 2 > MaxLamps)
        {
            return false;
        }

        var result = new List<PjLinkLamp>(tokens.Length / 2);
        for (int pair = 0; pair < tokens.Length; pair += 2)
        {
            if (!int.TryParse(tokens[pair], NumberStyles.None, CultureInfo.InvariantCulture, out int hours))
            {
                return false;
            }

            if (tokens[pair + 1] != "0" && tokens[pair + 1] != "1")
            {
                return false;
            }

            result.Add(new PjLinkLamp
            {
                Index = pair / 2,
                Hours = hours,
                IsOn = tokens[pair + 1] == "1",
            });
        }

        lamps = result;
        return true;
    }
}
