/*
 * Token response for CRM sign-in. The snake_case keys map to ExpiresIn, RequireSsl, AccessToken
 * and RefreshToken, while Success, Scope and Error map by property name. The string properties
 * start empty.
 */
using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// OAuth data needed for CRM.
/// </summary>
public class OAuthDto
{
    public bool Success { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("require_ssl")]
    public bool RequireSsl { get; set; }

    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;

    public string Error { get; set; } = string.Empty;
}
