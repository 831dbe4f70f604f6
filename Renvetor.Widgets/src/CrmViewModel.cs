using Dashik.Sdk.Abstract;
using Dashik.Sdk.Models;
using Dashik.Sdk.Mvvm;
using Dashik.Sdk.Utils;
using Dashik.Sdk.Widgets;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Primitives;
using Renvetor.Crm.ApiClient;
using Renvetor.Crm.ApiClient.DelmarDtos;
using Renvetor.Widgets.DataService;

namespace Renvetor.Widgets;

/// <summary>
/// Represents the view model for CRM.
/// </summary>
public class CrmViewModel : ReactiveObject, IDisposable
{
  #region private fields

  private readonly IMvvmService _mvvmService;
  private readonly ILogger _logger;
  private bool _requireAuthorization = true;

  #endregion

  #region public properties

  /// <summary>
  /// Is require user interaction for authorization.
  /// </summary>
  public bool RequireAuthorization
  {
    get => _requireAuthorization;
    set => this.RaiseAndSetIfChanged(ref _requireAuthorization, value);
  }

  /// <summary>
  /// Command for auth.
  /// </summary>
  public ReactiveCommand<RxVoid, RxVoid> Auth { get; }

  /// <summary>
  /// CRM Service.
  /// </summary>
  public CrmService CrmService { get; private set; } = default!;

  #endregion

  #region constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="CrmViewModel"/> class.
  /// </summary>
  /// <param name="mvvmService">MVVM Service.</param>
  /// <param name="logger">Logger.</param>
  public CrmViewModel(IMvvmService mvvmService, ILogger logger)
  {
    _mvvmService = mvvmService;
    _logger = logger;
    Auth = ReactiveCommand.CreateFromTask(AuthAsync);
    // A failed sign-in (a refused page, the 60 second limit) is logged and the button stays.
    Auth.ThrownExceptions.Subscribe(exception => _logger.LogError(exception, "CRM authorization failed."));
  }

  #endregion

  #region public methods

  /// <summary>
  /// Authentication with 2FA.
  /// </summary>
  /// <param name="cancellationToken">Cancellation token.</param>
  public async Task AuthAsync(CancellationToken cancellationToken = default)
  {
    // Before InitAsync has run, CrmService is unset, so the command does nothing.
    if (CrmService is null)
    {
      return;
    }
    await CrmService.AuthenticateAsync(cancellationToken);
  }

  /// <summary>
  /// Trying to refresh token.
  /// </summary>
  /// <param name="cancellationToken">Cancellation token.</param>
  public async Task TryRefreshTokenAsync(CancellationToken cancellationToken = default)
  {
    if (CrmService is null)
    {
      return;
    }
    try
    {
      _logger.LogTrace("Refreshing CRM token.");
      // Success means the stored refresh token still works, so no user sign-in is needed.
      await CrmService.CrmClient.GetNewTokenAsync(cancellationToken);
      RequireAuthorization = false;
    }
    catch (InvalidRefreshTokenCrmException)
    {
      _logger.LogWarning("Invalid refresh token.");
      RequireAuthorization = true;
    }
  }

  /// <summary>
  /// Initializes.
  /// </summary>
  /// <param name="initInfo">Init info.</param>
  /// <param name="settings">Settings.</param>
  /// <param name="widget">Widget.</param>
  /// <param name="loggerFactory">Logger factory.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  public async Task InitAsync(WidgetInitInfo initInfo, CrmSettings settings, IWidgetUpdate widget,
    ILoggerFactory loggerFactory, CancellationToken cancellationToken = default)
  {
    // The saved token is read before the client exists, so it can be restored right after the
    // client is created.
    var token = await initInfo.Context.GetStateAsync<TokenDto>(cancellationToken);
    CrmService = new CrmService(settings, initInfo.MainSettings.WebProxy, string.Empty,
      loggerFactory.CreateLogger<CrmService>());
    // The handler is attached before SetTokenAsync and GetNewTokenAsync, so tokens issued during
    // start-up are saved too. Its exceptions are logged and never propagate, because an async
    // event handler has no caller that could catch them.
    CrmService.CrmClient.TokenUpdated += async (sender, args) =>
    {
      var logger = loggerFactory.CreateLogger(nameof(CrmViewModel));
      try
      {
        logger.LogTrace("Save tokens.");
        // CancellationToken.None is used so that cancelling the triggering call cannot stop the
        // new tokens from being saved.
        await initInfo.Context.SetStateAsync(args.Token, CancellationToken.None);
      }
      catch (Exception exception)
      {
        logger.LogError(exception, "Failed to save tokens.");
      }
      // This runs even when saving fails, so the prompt reflects the client's real token state.
      RequireAuthorization = CrmService.CrmClient.IsTokenExpired;
    };
    // With no saved token, the client stays expired and the user is asked to sign in.
    if (token is not null)
    {
      await CrmService.CrmClient.SetTokenAsync(token, cancellationToken);
      if (CrmService.CrmClient.IsTokenExpired)
      {
        // An expired access token is refreshed once at start-up. An invalid refresh token leaves
        // the sign-in prompt.
        await TryRefreshTokenAsync(cancellationToken);
      }
    }
    // Set after the refresh attempt, so a successful refresh clears the prompt.
    RequireAuthorization = CrmService.CrmClient.IsTokenExpired;
  }

  #endregion

  #region from IDisposable

  protected virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      Auth.Dispose();
      CrmService?.Dispose();
    }
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  #endregion
}
