using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LinuxInstallerV2;

// Linux installer: PUT to the license check endpoint with a controlled body
// (username, password, domain).
internal static class License
{
    private static readonly string Url = Environment.GetEnvironmentVariable("INSTALLER_LICENSE_URL") ?? "https://api.licensing.example/Api/Authentication/CheckLicense";

    private const string InstallerPassword = "YOUR_INSTALLER_PASSWORD";

    /// <summary>
    /// Verify a license with the server. A success status means the license is
    /// valid; any other status is reported as invalid with the server's reason.
    /// </summary>
    public static async Task<(bool Valid, string Reason)> CheckLicenseAsync(string licenseKey, string domain)
    {
        var body = new LicenseInstallerCheck { Username = licenseKey, Password = InstallerPassword, Domain = domain };
        using var content = new StringContent(JsonSerializer.Serialize(body, LicenseJsonContext.Default.LicenseInstallerCheck), Encoding.UTF8, "application/json");

        using var response = await Program.Http.PutAsync(Url, content);
        if (response.IsSuccessStatusCode) return (true, string.Empty);

        var responseBody = await response.Content.ReadAsStringAsync();
        return (false, string.IsNullOrWhiteSpace(responseBody)
            ? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
            : responseBody.Trim());
    }
}

// Request model + serializer context for the license check (camelCase wire names).
public sealed class LicenseInstallerCheck
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;          // this installer's license key

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = string.Empty;
}

[JsonSerializable(typeof(LicenseInstallerCheck))]
internal partial class LicenseJsonContext : JsonSerializerContext;
