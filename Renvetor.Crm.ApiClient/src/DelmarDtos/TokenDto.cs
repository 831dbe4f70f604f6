namespace Renvetor.Crm.ApiClient.DelmarDtos;

/// <summary>
/// Access and refresh tokens of the new back end.
/// </summary>
public class TokenDto
{
    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>
    /// Expiry of the access token, in local time.
    /// </summary>
    public DateTime Expires { get; set; }
}
