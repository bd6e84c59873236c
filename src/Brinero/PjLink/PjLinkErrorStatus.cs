namespace Brinero.PjLink;

/// <summary>
/// Per-subsystem error status from ERST: the 6-digit answer maps to
/// Fan / Lamp / Temperature / Cover / Filter / Other.
/// </summary>
public sealed class PjLinkErrorStatus
{
    /// <summary>Cooling-fan status.</summary>
    public PjLinkErrorLevel Fan { get; private set; }

    /// <summary>Lamp status.</summary>
    public PjLinkErrorLevel Lamp { get; private set; }

    /// <summary>Temperature-sensor status.</summary>
    public PjLinkErrorLevel Temperature { get; private set; }

    /// <summary>Cover-open sensor status.</summary>
    public PjLinkErrorLevel CoverOpen { get; private set; }

    /// <summary>Air-filter status.</summary>
    public PjLinkErrorLevel Filter { get; private set; }

    /// <summary>Other/general status.</summary>
    public PjLinkErrorLevel Other { get; private set; }

    /// <summary>True when any subsystem is Warning or Error.</summary>
    public bool HasAnyFault =>
        Fan != PjLinkErrorLevel.Ok
        || Lamp != PjLinkErrorLevel.Ok
        || Temperature != PjLinkErrorLevel.Ok
        || CoverOpen != PjLinkErrorLevel.Ok
        || Filter != PjLinkErrorLevel.Ok
        || Other != PjLinkErrorLevel.Ok;

    /// <summary>Parse an ERST response; false for a non-success response or a malformed value.</summary>
    public static bool TryParse(PjLinkResponse? response, out PjLinkErrorStatus? status)
    {
        status = null;
        if (response == null || response.Kind != PjLinkResponseKind.Value)
        {
            return false;
        }

        return TryParse(response.Value, out status);
    }

    /// <summary>Parse the 6-digit ERST value string (fan/lamp/temp/cover/filter/other, each 0-2).</summary>
    public static bool TryParse(string value, out PjLinkErrorStatus? status)
    {
        status = null;
        if (value == null || value.Length != 6)
        {
            return false;
        }

        var levels = new PjLinkErrorLevel[6];
        for (int i = 0; i < 6; i++)
        {
            switch (value[i])
            {
                case '0':
                    levels[i] = PjLinkErrorLevel.Ok;
                    break;
                case '1':
                    levels[i] = PjLinkErrorLevel.Warning;
                    break;
                case '2':
                    levels[i] = PjLinkErrorLevel.Error;
                    break;
                default:
                    return false;
            }
        }

        status = new PjLinkErrorStatus
        {
            Fan = levels[0],
            Lamp = levels[1],
            Temperature = levels[2],
            CoverOpen = levels[3],
            Filter = levels[4],
            Other = levels[5],
        };
        return true;
    }
}
