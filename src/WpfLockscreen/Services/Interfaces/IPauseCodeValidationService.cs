namespace WpfLockscreen.Services.Interfaces;

using WpfLockscreen.Models;

public interface IPauseCodeValidationService
{
    /// <summary>
    /// Validates a PAUSE code against the connected Space (server derives the
    /// Space from the authenticated user, not from the request body).
    /// </summary>
    System.Threading.Tasks.Task<ValidateCodeResponse>
        ValidateCodeAsync(string code);
}
