namespace Brinero.PjLink;

/// <summary>
/// Severity attached to PJLink error responses. Informational classifications
/// like warning temperature, cover open, and fan/lamp trouble should not make
/// every command fail, but they must remain visible in diagnostics.
/// </summary>
public enum PjLinkErrorLevel
{
    Ok,
    Warning,
    Error,
}
