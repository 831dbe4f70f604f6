/*
 * Runs a browser sign-in for the CRM: GetAuthorizationUri builds the sign-in address with a fresh
 * state value, GetAuthorizationCodeAsync listens on the local redirect address for the code, and
 * ExchangeCodeAsync trades that code for tokens. RefreshTokenAsync, VerifyAccessTokenAsync and
 * GetAuthAsync then work with those tokens, each making one HTTP call through a client from
 * HttpClientFactory. GetAuthorizationUri must run before GetAuthorizationCodeAsync, because the
 * state it stores is what the callback is checked against.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Renvetor.Crm.ApiClient.DelmarDtos;
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

public sealed class CrmAuthenticator : IDisposable
{
  /// <summary>
  /// Called once per request, and that client is disposed after the request; CrmClient replaces
  /// this factory to send the calls through a proxy.
  /// </summary>
  public Func<HttpClient> HttpClientFactory { get; set; } = () => new HttpClient();

  private const string ClientId = "YOUR_CLIENT_ID";
  private const string RedirectUri = "http://localhost:5555";
  private const string AuthorizationEndpoint = "https://keycloak.crm.example/realms/renvetor/protocol/openid-connect/auth";
  private const string CodeExchangeEndpoint = "https://core.crm-delmar.example/api/v1/sso/code-exchange/";
  private const string TokenRefreshEndpoint = "https://core.crm-delmar.example/api/v1/token/refresh/";
  private const string TokenVerifyEndpoint = "https://core.crm-delmar.example/api/v1/token/verify/";
  private const string WhoAmIEndpoint = "https://core.crm-delmar.example/api/v1/who-am-i/";
  /// <summary>
  /// Returned tokens get an expiry of the local time plus this many minutes; no expiry is read from
  /// the server response.
  /// </summary>
  private const int ExpirationMins = 15;

  /// <summary>
  /// Non-null only while GetAuthorizationCodeAsync is waiting, which is how a second concurrent
  /// call is rejected.
  /// </summary>
  private HttpListener? _httpListener;
  // The state of the last authorization address; the redirect must bring it back.
  private string? _state;

  public Uri GetAuthorizationUri()
  {
    // 16 random bytes give a 32-character hex string, which needs no URL escaping.
    _state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    return new Uri($"{AuthorizationEndpoint}?client_id={Uri.EscapeDataString(ClientId)}&redirect_uri={Uri.EscapeDataString(RedirectUri)}" +
        $"&scope=openid&response_type=code&state={_state}");
  }

  public async Task<string> GetAuthorizationCodeAsync(CancellationToken cancellationToken = default)
  {
    if (_httpListener != null)
      throw new InvalidOperationException("Authorization code request is already in progress.");

    _httpListener = new HttpListener();
    // HttpListener requires prefixes to end with a slash.
    _httpListener.Prefixes.Add(RedirectUri + "/");
    _httpListener.Start();

    try
    {
      // Stopping the listener on cancellation ends the pending GetContextAsync, so the wait below
      // ends on cancellation as well as through WaitAsync.
      await using var registration = cancellationToken.Register(_httpListener.Stop);
      // If no redirect arrives within 60 seconds, WaitAsync throws TimeoutException, which is
      // turned into an empty return value below.
      var context = await _httpListener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(60), cancellationToken);

      var queryParams = context.Request.QueryString;
      var code = queryParams["code"];
      var errorDescription = queryParams["error"];

      // The browser gets its page before the checks below, so it receives a reply even when one of
      // them throws.
      await WriteCallbackResponseAsync(context.Response, errorDescription, cancellationToken);

      if (!string.IsNullOrEmpty(errorDescription))
        throw new CrmException($"KeyCloak authorization failed: {errorDescription}.");

      if (string.IsNullOrEmpty(code))
        throw new CrmException("Authorization code was not received.");

      // A null state means GetAuthorizationUri was not called first, and a different state means
      // the redirect does not belong to the last sign-in address; both are rejected.
      if (_state == null || queryParams["state"] != _state)
        throw new CrmException("Authorization state does not match the sign-in request.");

      return code;
    }
    catch (TimeoutException)
    {
      // Callers tell a timeout apart from success by this empty string;
      // CrmClient.AuthenticateAsync turns it into a CrmException.
      return string.Empty;
    }
    finally
    {
      // Clearing the field lets a later call start a new listener, whatever the outcome of this
      // one.
      _httpListener.Stop();
      _httpListener = null;
    }
  }

  private static async Task WriteCallbackResponseAsync(HttpListenerResponse response, string? error, CancellationToken cancellationToken)
  {
    // The error text comes from the query string, so it is HTML-encoded before it goes into the
    // page.
    var responseString = !string.IsNullOrEmpty(error) ? $"Authentication failed: {WebUtility.HtmlEncode(error)}." : "Authentication complete. You can close this window now.";
    var buffer = Encoding.UTF8.GetBytes($"<html><body>{responseString}</body></html>");
    response.ContentType = "text/html";
    // Set from the UTF-8 byte count rather than the string length, so it matches what is written
    // for non-ASCII text too.
    response.ContentLength64 = buffer.Length;
    await response.OutputStream.WriteAsync(buffer, cancellationToken);

    response.OutputStream.Close();
  }

  public async Task<TokenDto> ExchangeCodeAsync(string code, CancellationToken cancellationToken = default)
  {
    var data = new { code, redirectUri = RedirectUri };
    var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

    using var httpClient = HttpClientFactory();
    var response = await httpClient.PostAsync(CodeExchangeEndpoint, content, cancellationToken);
    var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

    // Non-success statuses throw with both number and name, for example "400 (BadRequest)",
    // followed by the body.
    if (!response.IsSuccessStatusCode)
      throw new CrmException($"Code exchange failed with status {(int)response.StatusCode} ({response.StatusCode}): {responseContent}.");

    var tokenDto = JsonConvert.DeserializeObject<TokenDto>(responseContent);
    if (tokenDto == null)
      throw new CrmException("Empty response from code exchange endpoint.");

    if (string.IsNullOrEmpty(tokenDto.AccessToken))
      throw new CrmException("Access token was not received.");

    tokenDto.Expires = DateTime.Now.AddMinutes(ExpirationMins);
    return tokenDto;
  }

  public async Task<TokenDto> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
  {
    var data = new { refreshToken };
    var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

    using var httpClient = HttpClientFactory();
    var response = await httpClient.PostAsync(TokenRefreshEndpoint, content, cancellationToken);
    var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

    // This exception type is what CrmClient.SetTokenAsync catches to treat the stored refresh
    // token as no longer usable; an empty body or a missing access token below throws
    // InvalidOperationException instead.
    if (!response.IsSuccessStatusCode)
      throw new InvalidRefreshTokenCrmException($"Token refresh failed with status {(int)response.StatusCode} ({response.StatusCode}): {responseContent}.");

    var tokenDto = JsonConvert.DeserializeObject<TokenDto>(responseContent);
    if (tokenDto == null)
      throw new InvalidOperationException("Empty response from token refresh endpoint.");

    if (string.IsNullOrEmpty(tokenDto.AccessToken))
      throw new InvalidOperationException("Access token was not received.");

    tokenDto.Expires = DateTime.Now.AddMinutes(ExpirationMins);
    return tokenDto;
  }

  public async Task<bool> VerifyAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default)
  {
    var data = new { accessToken };
    var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

    using var httpClient = HttpClientFactory();
    var response = await httpClient.PostAsync(TokenVerifyEndpoint, content, cancellationToken);
    var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

    // Only the status code decides the result; the body read above is not examined.
    if(!response.IsSuccessStatusCode)
    {
      return false;
    }

    return true;
  }

  public async Task<UserDto> GetAuthAsync(string accessToken, CancellationToken cancellationToken = default)
  {
    using var httpClient = HttpClientFactory();
    // The header sits on this per-call client's defaults, so it does not carry over to other
    // requests.
    httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
    
    var response = await httpClient.GetAsync(WhoAmIEndpoint, cancellationToken);
    var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
    if (!response.IsSuccessStatusCode)
      throw new CrmException($"WhoAmI failed with status {(int)response.StatusCode} ({response.StatusCode}): {responseContent}.");

    var userDto = JsonConvert.DeserializeObject<UserDto>(responseContent);
    if (userDto == null)
      throw new CrmException("Empty response from WhoAmI endpoint.");

    return userDto;
  }

  public void Dispose()
  {
    // Closes the listener only if a code request is still waiting.
    _httpListener?.Close();
  }
}
