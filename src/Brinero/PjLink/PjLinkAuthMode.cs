namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// How the client should authenticate when a projector challenges it.
///
/// PJLink Class 2 upgrades the MD5 password hash to SHA-256. Negotiate follows
/// whichever generation the projector announces; the explicit modes exist
/// for operators who know their projector and want the override surfaced
/// in diagnostics rather than inferred.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PjLinkAuthMode
{
    /// <summary>Verify with whatever the greeting announced. The default.</summary>
    Negotiate,

    /// <summary>Never send a password. Clean refusal rather than a timeout
    /// for projectors on an open network.</summary>
    None,

    /// <summary>Always use the PJLink 1.0/Class 1 MD5 hash, refusing a
    /// SHA-256 challenge instead of guessing.</summary>
    Md5,

    /// <summary>Always use the PJLink Class 2 SHA-256 hash.</summary>
    Sha256,
}
