namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// Which password-protected generation an AuthRequired greeting announced.
/// Distinct from PjLinkAuthMode (the configured policy): the same Negotiate
/// policy produces an Md5 or a Sha256 request depending on the projector.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PjLinkAuthGeneration
{
    Md5,
    Sha256,
}
