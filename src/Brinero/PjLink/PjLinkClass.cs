namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// Which PJLink protocol generation a projector implements, as the
/// %1CLSS? command reports it. Class 1 is the original specification;
/// Class 2 adds authentication, mute, error status, lamp hours, and
/// dual-lamp support on top of Class 1's power/input commands.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PjLinkClass
{
    Class1 = 1,
    Class2 = 2,
}
