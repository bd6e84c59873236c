namespace WpfLockscreen.Configuration;

/// <summary>
/// Configuration for security codes and authentication
/// </summary>
public class SecurityCodes
{
    public string PauseCode { get; set; } = "1234";
    public string SettingsCode { get; set; } = "9999";
    public string LongPauseCode { get; set; } = "5555";
    public string ShutdownCode { get; set; } = "9876";
}
