using System;

namespace Brinero.PjLink;

/// <summary>A typed PJLink command, serialized on demand as its wire text.</summary>
/// <remarks>
/// %ClassBody Parameter. The body is emitted uppercase; the parameter is emitted as given.
/// </remarks>
public sealed class PjLinkCommand
{
    /// <summary>A command body + parameter of the given class (use the factories for the standard set).</summary>
    public PjLinkCommand(string body, string parameter, PjLinkClass cls = PjLinkClass.Class1)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new ArgumentException("PJLink command body is required", nameof(body));
        }

        Body = body.ToUpperInvariant();
        Parameter = parameter ?? string.Empty;
        Class = cls;
    }

    /// <summary>The command body, e.g. POWR.</summary>
    public string Body { get; }

    /// <summary>The parameter field, e.g. 1, 0, or ? for a query.</summary>
    public string Parameter { get; }

    /// <summary>The PJLink class this command belongs to.</summary>
    public PjLinkClass Class { get; }

    /// <summary>Whether this is a query ('?' parameter) rather than a set.</summary>
    public bool IsQuery => Parameter == "?";

    /// <summary>The wire text, '%' + class digit + body + ' ' + parameter.</summary>
    public string ToWire() => $"%{(int)Class}{Body} {Parameter}";

    /// <summary>The wire text (same as <see cref="ToWire"/>), for diagnostics.</summary>
    public override string ToString() => ToWire();

    /// <summary>%1POWR 1/0 — power on/off.</summary>
    public static PjLinkCommand Power(bool on, PjLinkClass cls = PjLinkClass.Class1) =>
        new("POWR", on ? "1" : "0", cls);

    /// <summary>%1POWR ? — power query.</summary>
    public static PjLinkCommand QueryPower(PjLinkClass cls = PjLinkClass.Class1) => new("POWR", "?", cls);

    /// <summary>%1INPT code — select input (decimal tuple, e.g. 31 = HDMI).</summary>
    public static PjLinkCommand SetInput(string code, PjLinkClass cls = PjLinkClass.Class1) =>
        new("INPT", code, cls);

    /// <summary>%1INPT ? — input query.</summary>
    public static PjLinkCommand QueryInput(PjLinkClass cls = PjLinkClass.Class1) => new("INPT", "?", cls);

    /// <summary>%1AVMT — mute target digit followed by 1 (muted) or 0 (unmuted).</summary>
    public static PjLinkCommand SetMute(PjLinkMuteTarget target, bool muted, PjLinkClass cls = PjLinkClass.Class1) =>
        new("AVMT", $"{(int)target}{(muted ? 1 : 0)}", cls);

    /// <summary>%1AVMT ? — mute query.</summary>
    public static PjLinkCommand QueryMute(PjLinkClass cls = PjLinkClass.Class1) => new("AVMT", "?", cls);

    /// <summary>%1ERST ? — per-subsystem error query.</summary>
    public static PjLinkCommand QueryErrorStatus(PjLinkClass cls = PjLinkClass.Class1) => new("ERST", "?", cls);

    /// <summary>%1LAMP ? — lamp run-hours query.</summary>
    public static PjLinkCommand QueryLamp(PjLinkClass cls = PjLinkClass.Class1) => new("LAMP", "?", cls);

    /// <summary>%1NAME ? — friendly projector name.</summary>
    public static PjLinkCommand QueryName(PjLinkClass cls = PjLinkClass.Class1) => new("NAME", "?", cls);

    /// <summary>%1INF1 ? — manufacturer.</summary>
    public static PjLinkCommand QueryManufacturer(PjLinkClass cls = PjLinkClass.Class1) => new("INF1", "?", cls);

    /// <summary>%1INF2 ? — product model.</summary>
    public static PjLinkCommand QueryProduct(PjLinkClass cls = PjLinkClass.Class1) => new("INF2", "?", cls);

    /// <summary>%1CLSS ? — PJLink class the device reports itself capable of.</summary>
    public static PjLinkCommand QueryClass(PjLinkClass cls = PjLinkClass.Class1) => new("CLSS", "?", cls);
}
