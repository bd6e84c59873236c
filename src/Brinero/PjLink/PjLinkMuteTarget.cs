namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// Which function a PJLink mute command targets: video, audio or both. Kept
/// to the three targets the specification defines; any other caller-supplied
/// target string is rejected before reaching the wire rather than being
/// guessed at.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PjLinkMuteTarget
{
    Video = 1,
    Audio = 2,
    AudioVideo = 3,
}
