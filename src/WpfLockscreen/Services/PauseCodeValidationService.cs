using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services;

/// <summary>
/// Asks the backend whether a code typed on the lock screen is one of the space's pause codes.
/// Never throws: a failure is an invalid answer with a message for the user.
/// </summary>
public class PauseCodeValidationService : IPauseCodeValidationService
{
    private readonly IApiService _apiService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PauseCodeValidationService> _logger;

    public PauseCodeValidationService(IApiService apiService, IConfiguration configuration, ILogger<PauseCodeValidationService> logger)
    {
        _apiService = apiService;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<ValidateCodeResponse> ValidateCodeAsync(string code)
    {
        try
        {
            var body = new PauseCodeValidateRequest { SpaceId = _configuration["SimulatorId"] ?? string.Empty, CodeEntered = code };
            using var request = new HttpRequestMessage(HttpMethod.Post, _apiService.GetBaseUrl() + "/api/pause-codes/validate")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            if (_apiService.GetBearerToken() is { } token)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await _apiService.GetAuthenticatedHttpClient().SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Pause code validation answered {Status}", (int)response.StatusCode);
                return Invalid($"The server could not validate the code ({(int)response.StatusCode}).");
            }

            return JsonConvert.DeserializeObject<ValidateCodeResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                ?? Invalid("The server gave no answer.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pause code validation failed");
            return Invalid("The server could not be reached to validate the code.");
        }
    }

    private static ValidateCodeResponse Invalid(string message) => new() { IsValid = false, Message = message };
}
