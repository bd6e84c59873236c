namespace Brinero.PjLink;

/// <summary>
/// The shape a completed transaction's response line took.
/// </summary>
public enum PjLinkResponseKind
{
    /// <summary>`name=OK`: the command was acknowledged with no value.</summary>
    Ok,

    /// <summary>`name=value`: a read command's result, in Value.</summary>
    Value,

    /// <summary>`name=ERRn`: the projector reported an error.</summary>
    Error,

    /// <summary>`PJLINK ERRA`: the projector rejected the login.</summary>
    AuthFailed,

    /// <summary>The line did not match any well-formed PJLink response.</summary>
    Malformed,

    /// <summary>No response line arrived at all.</summary>
    None,
}
