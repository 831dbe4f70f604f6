/*
 * Wraps two REST clients, one for the legacy API and one for the Delmar API, and holds the access
 * token, refresh token and expiry they share with the grouped sub-clients such as Users and
 * Projects, which build requests with CreateRequest and send them through ExecuteRequestAsync.
 * Before a request goes out, an expired token is replaced through GetNewTokenAsync, using the
 * CrmAuthenticator when one was given and the legacy refresh endpoint otherwise. Tokens arrive by
 * browser sign-in, by username and password, or through SetTokenAsync, and each of these paths
 * raises TokenUpdated with the new tokens when it succeeds.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators.OAuth2;
using Renvetor.Crm.ApiClient.DelmarDtos;
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

public sealed class CrmClient : IDisposable
{
  public const string LegacyApiUrl = "https://crm.example/";
  public const string DelmarApiUrl = "https://core.crm-delmar.example/";

  /// <summary>
  /// Default page size for list queries such as SearchProjectsAsync.
  /// </summary>
  internal const int MaximumRows = 10000;

  public UserExtendedDto? LoggedUser { get; set; }
  public string Token { get; set; } = string.Empty;
  public string RefreshToken { get; set; } = string.Empty;
  public DateTime ExpirationDate { get; set; }

  public event EventHandler<TokenUpdatedEventArgs>? TokenUpdated;

  public CrmClientUsers Users { get; }
  public CrmClientProjects Projects { get; }
  public CrmClientProjectsAssigned ProjectsAssigned { get; }
  public CrmClientTasks Tasks { get; }
  public CrmClientTasksDelmar TasksDelmar { get; }
  public CrmClientMisc Misc { get; }
  public CrmClientUsersPeriods UsersPeriods { get; }
  private string LoggedUserId => LoggedUser?.UserId.ToString() ?? string.Empty;
  /// <summary>
  /// Counts as expired when no expiry is set, when it is implausibly early, or when one minute or
  /// less is left; with expiry at 10:00 and the time now 9:59:30, 0.5 ≤ 1, so a refresh happens
  /// before the next request.
  /// </summary>
  public bool IsTokenExpired => ExpirationDate == default || ExpirationDate.Year < 1900 || (ExpirationDate - DateTime.Now).TotalMinutes <= 1;
  /// <summary>
  /// Only checks that some expiry was set, not whether it has passed; IsTokenExpired covers that.
  /// </summary>
  public bool IsTokenValid => ExpirationDate != DateTime.MinValue;
  public string UserAgent { get; set; } = "Renvetor.Client";

  private readonly string _proxy;
  private readonly RestClient _legacyClient;
  private readonly RestClient _delmarClient;
  private readonly CrmAuthenticator? _authenticator;

  /// <summary>
  /// Both URLs must be non-empty; an empty string throws ArgumentNullException just like null.
  /// </summary>
  public CrmClient(string crmApiUrl, string delmarApiUrl, string proxy)
  {
    if (string.IsNullOrEmpty(crmApiUrl))
      throw new ArgumentNullException(nameof(crmApiUrl));

    if (string.IsNullOrEmpty(delmarApiUrl))
      throw new ArgumentNullException(nameof(delmarApiUrl));

    _proxy = proxy;

    // Trailing symbol must present
    if (!crmApiUrl.EndsWith("/"))
      crmApiUrl += "/";

    if (!delmarApiUrl.EndsWith("/"))
      delmarApiUrl += "/";

    Users = new CrmClientUsers(this);
    Projects = new CrmClientProjects(this);
    ProjectsAssigned = new CrmClientProjectsAssigned(this);
    Tasks = new CrmClientTasks(this);
    TasksDelmar = new CrmClientTasksDelmar(this);
    Misc = new CrmClientMisc(this);
    UsersPeriods = new CrmClientUsersPeriods(this);

    _legacyClient = new RestClient(crmApiUrl, options =>
    {
      if (!string.IsNullOrEmpty(_proxy))
        options.Proxy = new WebProxy(_proxy);
    });

    _delmarClient = new RestClient(delmarApiUrl, options =>
    {
      if (!string.IsNullOrEmpty(_proxy))
        options.Proxy = new WebProxy(_proxy);
    });
  }

  public CrmClient(CrmAuthenticator authenticator, string proxy) : this(LegacyApiUrl, DelmarApiUrl, proxy)
  {
    _authenticator = authenticator;
    
    if(!string.IsNullOrEmpty(proxy))
      _authenticator.HttpClientFactory = () => new HttpClient(new HttpClientHandler { Proxy = new WebProxy(proxy), UseProxy = true });
  }

  public CrmClient() : this(LegacyApiUrl, DelmarApiUrl, string.Empty)
  {
  }
  
  internal RestRequest CreateRequest(string endpoint, Method method = Method.Get)
  {
    var request = new RestRequest(endpoint, method);
    request.AddHeader("User-Agent", UserAgent);
    request.RequestFormat = DataFormat.Json;
    return request;
  }

  internal async Task<JToken> ExecuteRequestAsync(RestRequest request, bool useDelmar = false, bool skipExpirationCheck = false, CancellationToken cancellationToken = default)
  {
    // Token requests pass skipExpirationCheck, because refreshing from inside a refresh or a
    // password sign-in would call GetNewTokenAsync again.
    if (!skipExpirationCheck && IsTokenExpired)
      await GetNewTokenAsync(cancellationToken);

    var client = useDelmar ? _delmarClient : _legacyClient;
    if (!string.IsNullOrEmpty(Token))
      request.Authenticator = new OAuth2TokenAuthenticator(ct => Task.FromResult(new OAuth2Token(Token, ExpirationDate)), "Bearer");
    var response = await client.ExecuteAsync(request, cancellationToken);

    if (string.IsNullOrWhiteSpace(response.Content))
      throw new InvalidOperationException("Empty response from CRM server. Reason: " + response.ErrorMessage);

    var jsonContent = JObject.Parse(response.Content!);
    if (!response.IsSuccessful)
      throw new CrmException(useDelmar ? jsonContent["errors"]!.AsJEnumerable().First().ToString() : jsonContent["message"]!.ToString());

    // Replies wrapped as {"data": ...} are unwrapped; any other reply is returned whole.
    var jsonData = jsonContent["data"] ?? jsonContent;

    return jsonData;
  }

  internal static string FormatDate(DateTime dateTime)
  {
    // ReSharper disable once StringLiteralTypo
    return dateTime.ToString("yyyy-MM-dd");
  }

  /// <summary>
  /// Copies the current tokens into a new object, which is the payload of each TokenUpdated raised
  /// in this class.
  /// </summary>
  public TokenDto GetToken()
  {
    return new TokenDto
    {
      AccessToken = Token,
      RefreshToken = RefreshToken,
      Expires = ExpirationDate
    };
  }

  /// <summary>
  /// Sets access and refresh tokens.
  /// </summary>
  /// <param name="tokenDto">Tokens object.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  public async Task SetTokenAsync(TokenDto tokenDto, CancellationToken cancellationToken = default)
  {
    Token = tokenDto.AccessToken;
    RefreshToken = tokenDto.RefreshToken;
    ExpirationDate = tokenDto.Expires;

    // An empty access token is passed straight to listeners, with no refresh and no user lookup.
    if (string.IsNullOrEmpty(Token))
    {
      TokenUpdated?.Invoke(this, new TokenUpdatedEventArgs(GetToken()));
    }
    else
    {
      // A refresh that throws InvalidRefreshTokenCrmException leaves the stored expiry in place,
      // so the check below skips loading the user and raising the event.
      if (IsTokenExpired)
      {
        try
        {
          await GetNewTokenAsync(cancellationToken);
        }
        catch (InvalidRefreshTokenCrmException)
        {
          // Provided token invalid or expired. The caller should authenticate again.
        }
      }
      
      if (!IsTokenExpired)
      {
        // When a refresh did happen above, TokenUpdated has already been raised once inside
        // GetNewTokenAsync and is raised again here.
        LoggedUser = await Users.GetLoggedUserAsync(cancellationToken);

        TokenUpdated?.Invoke(this, new TokenUpdatedEventArgs(GetToken()));
      }
    }
  }

  /// <summary>
  /// Gets authentication tokens from browser.
  /// </summary>
  /// <param name="openUri"><see langword="true" /> to open browser.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  /// <exception cref="InvalidOperationException">Authenticator is not set.</exception>
  public async Task AuthenticateAsync(bool openUri, CancellationToken cancellationToken = default)
  {
    // Browser sign-in needs the constructor overload that takes a CrmAuthenticator.
    if (_authenticator == null)
      throw new InvalidOperationException("Authenticator is not set.");
    
    if (openUri)
    {
      // Calling GetAuthorizationUri here sets the state the callback is checked against; with
      // openUri false no new state is made, so GetAuthorizationUri must already have been called
      // on the authenticator for the check to pass.
      var authUri = _authenticator.GetAuthorizationUri();
      // The opening is not awaited; GetAuthorizationCodeAsync starts its listener before its first
      // await, so after the 200 ms delay the redirect address is already being listened on.
      Task.Delay(200, cancellationToken)
        .ContinueWith(_ => OpenUrlSafe(authUri.ToString()), cancellationToken);
    }

    var authCode = await _authenticator.GetAuthorizationCodeAsync(cancellationToken);
    // An empty code means the browser sign-in timed out.
    if (string.IsNullOrEmpty(authCode))
      throw new CrmException("The browser sign-in was not finished within 60 seconds.");
    var tokenDto = await _authenticator.ExchangeCodeAsync(authCode, cancellationToken);
    // SetTokenAsync already loads LoggedUser and raises TokenUpdated for a token that is not
    // expired, so listeners can receive the event twice for one sign-in.
    await SetTokenAsync(tokenDto, cancellationToken);

    TokenUpdated?.Invoke(this, new TokenUpdatedEventArgs(GetToken()));
  }

  private void OpenUrlSafe(string url)
  {
    var processStartInfo = new System.Diagnostics.ProcessStartInfo
    {
      FileName = url,
      UseShellExecute = true
    };
    // With UseShellExecute the address is handed to the operating system shell, which opens it in
    // the default browser.
    System.Diagnostics.Process.Start(processStartInfo);
  }

  /// <summary>
  /// Authenticate using provided username and password. Get the token and cache it.
  /// </summary>
  /// <param name="username">User name.</param>
  /// <param name="password">User password.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  public async Task AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
  {
    var request = CreateRequest("oauth/token", Method.Post);
    request.AddJsonBody(new Dictionary<string, object?>
    {
      { "username", username },
      { "password", password }
    });
    // The expiration check is skipped because no token exists yet; otherwise the empty refresh
    // token would make GetNewTokenAsync throw before the sign-in is sent.
    var result = await ExecuteRequestAsync(request, false, true, cancellationToken);
    var data = result.ToObject<OAuthDto>();
    if (data == null)
      throw new CrmException("Empty data.");

    if (!data.Success)
      throw new CrmException(data.Error);

    Token = data.AccessToken;
    RefreshToken = data.RefreshToken;
    // ExpiresIn is in seconds, so 3600 gives an expiry one hour from now.
    ExpirationDate = DateTime.Now.AddSeconds(data.ExpiresIn);

    LoggedUser = await Users.GetLoggedUserAsync(cancellationToken);

    TokenUpdated?.Invoke(this, new TokenUpdatedEventArgs(GetToken()));
  }

  public async Task GetNewTokenAsync(CancellationToken cancellationToken = default)
  {
    // With no refresh token there is nothing to trade, so callers see the same exception type as
    // for a rejected refresh.
    if (string.IsNullOrEmpty(RefreshToken))
      throw new InvalidRefreshTokenCrmException();

    if(_authenticator != null)
    {
      // On this path the new expiry is always 15 minutes from now, as set by CrmAuthenticator.
      var tokenDto = await _authenticator.RefreshTokenAsync(RefreshToken, cancellationToken);
      Token = tokenDto.AccessToken;
      RefreshToken = tokenDto.RefreshToken;
      ExpirationDate = tokenDto.Expires;

      TokenUpdated?.Invoke(this, new TokenUpdatedEventArgs(GetToken()));

      return;
    }

    var request = CreateRequest("oauth/refresh", Method.Post);
    request.AddJsonBody(new Dictionary<string, object?>
    {
      { "refreshToken", RefreshToken },
    });
    // Skipping the check matters here: the token is still expired, so ExecuteRequestAsync would
    // call this method again.
    var result = await ExecuteRequestAsync(request, false, true, cancellationToken);
    var data = result.ToObject<OAuthDto>();

    if (data == null)
    {
      throw new InvalidRefreshTokenCrmException("Empty response.");
    }

    if (!data.Success)
    {
      throw new InvalidRefreshTokenCrmException(data.Error);
    }

    Token = data.AccessToken;
    RefreshToken = data.RefreshToken;
    ExpirationDate = DateTime.Now.AddSeconds(data.ExpiresIn);

    TokenUpdated?.Invoke(this, new TokenUpdatedEventArgs(GetToken()));
  }

  public async Task<ICollection<CalendarDayDto>> GetMyCalendarAsync(DateTime start, DateTime finish, CancellationToken cancellationToken = default)
  {
    var request = CreateRequest("api/calendar/users", Method.Get);
    request.AddQueryParameter("start", FormatDate(start), true);
    request.AddQueryParameter("finish", FormatDate(finish), true);
    // Sent as an empty string when no user is loaded, since LoggedUserId falls back to that.
    request.AddQueryParameter("userID", LoggedUserId, true);

    var result = await ExecuteRequestAsync(request, false, false, cancellationToken);

    return result.ToObject<ICollection<CalendarDayDto>>();
  }

  public async Task<ICollection<BranchHolidayDto>> GetBranchHolidaysAsync(DateTime start, DateTime finish, CancellationToken cancellationToken = default)
  {
    var request = CreateRequest("api/calendar/branches", Method.Get);
    request.AddQueryParameter("start", FormatDate(start), true);
    request.AddQueryParameter("finish", FormatDate(finish), true);

    var result = await ExecuteRequestAsync(request, false, false, cancellationToken);

    return result.ToObject<ICollection<BranchHolidayDto>>();
  }

  /// <summary>
  /// Only the two REST clients are disposed; the authenticator passed to the constructor is not
  /// disposed here.
  /// </summary>
  public void Dispose()
  {
    _legacyClient.Dispose();
    _delmarClient.Dispose();
  }
}
