/*
 * JSON body of the license endpoint. The shared Invalid instance, with a null token, signals
 * denied access.
 */
using System.Text.Json.Serialization;

namespace CynoRia.Model;

public sealed class LicenseTokenResponse
{
    [JsonPropertyName("license_token")]
    public string? LicenseToken { get; set; }

    [JsonIgnore]
    public static LicenseTokenResponse Invalid { get; } = new LicenseTokenResponse();
}
