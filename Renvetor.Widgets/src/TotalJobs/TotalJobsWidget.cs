/*
 * Dashboard widget that shows today's total CRM job duration. InitializeAsync must run before
 * UpdateAsync: it loads the stored CrmSettings and has the view model create its CrmService, and
 * until then UpdateAsync returns without doing anything. Each update fetches the totals for the
 * local date, switches to the UI context and then sets Date and Spent on the view model.
 */
using Dashik.Sdk.Abstract;
using Dashik.Sdk.Models;
using Dashik.Sdk.Mvvm;
using Dashik.Sdk.Utils;
using Dashik.Sdk.Widgets;
using Microsoft.Extensions.Logging;
using Renvetor.Crm.ApiClient;

namespace Renvetor.Widgets.TotalJobs;

[WidgetInfo("com.renvetor.crm.total-jobs", "Total Jobs For Today",
  SettingsType = typeof(CrmSettings), InfoType = typeof(TotalJobsWidgetInfo),
  Description = "Displays the sum of all jobs for the day.")]
public sealed class TotalJobsWidget : IWidget, IWidgetSettings, IWidgetUpdate
{
  #region private fields

  private readonly ILoggerFactory _loggerFactory;

  #endregion

  #region public properties

  /// <summary>
  /// ViewModel.
  /// </summary>
  public TotalJobsWidgetViewModel ViewModel { get; }

  /// <inheritdoc />
  public string Header => "Total CRM Jobs";

  /// <summary>
  /// Widget settings.
  /// </summary>
  public object Settings => _settings;

  /// <inheritdoc />
  public Type SettingsType => typeof(CrmSettings);

  #endregion

  #region hidden fields

  /// <summary>
  /// Starts as an empty object so Settings is never null before InitializeAsync replaces it.
  /// </summary>
  private CrmSettings _settings = new();

  #endregion

  #region constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="TotalJobsWidget"/> class.
  /// </summary>
  /// <param name="mvvmService">MVVM Service.</param>
  /// <param name="loggerFactory">Logger factory.</param>
  public TotalJobsWidget(IMvvmService mvvmService, ILoggerFactory loggerFactory)
  {
    _loggerFactory = loggerFactory;
    // The factory is also kept because InitAsync uses it later to create the CrmService logger.
    ViewModel = new TotalJobsWidgetViewModel(mvvmService, loggerFactory.CreateLogger<TotalJobsWidgetViewModel>());
  }

  #endregion

  #region from IWidgetSettings

  public IReadOnlyList<SettingsSection> GetSections()
  {
    return
    [
      SettingsSection.Create<CrmSettingsSectionControl>("CRM")
    ];
  }

  #endregion

  #region from IWidget

  public Avalonia.Controls.Control CreateControl(WidgetControlTarget target, Avalonia.Size targetSize)
  {
    var control = new TotalJobsWidgetControl();
    // Every control created shares this one view model, so all views show the same values.
    control.DataContext = ViewModel;
    return control;
  }

  /// <inheritdoc />
  public async Task InitializeAsync(WidgetInitInfo initInfo, CancellationToken cancellationToken = default)
  {
    // The view model receives this same settings object, so the CRM service uses these
    // credentials.
    _settings = initInfo.GetSettings<CrmSettings>();
    await ViewModel.InitAsync(initInfo, _settings, this, _loggerFactory, cancellationToken);
  }

  public async Task UpdateAsync(CancellationToken cancellationToken = default)
  {
    if (ViewModel.CrmService is null)
    {
      return;
    }
    // Uses the local date, so at 23:30 local time the totals are still for that day even if UTC
    // has moved on.
    var now = DateOnly.FromDateTime(DateTime.Now);
    try
    {
      var model = await ViewModel.CrmService.GetTotalJobsForDateAsync(now, cancellationToken);
      // The controls bind to these properties, so they are changed only after switching to the UI
      // context.
      await UiContextUtils.SwitchToUi();
      ViewModel.Date = now;
      ViewModel.Spent = model.TotalDuration;
    }
    catch (InvalidRefreshTokenCrmException)
    {
      // Date and Spent keep their previous values. The refresh sets RequireAuthorization, and any
      // other exception reaches the caller.
      await ViewModel.TryRefreshTokenAsync(cancellationToken);
    }
  }

  public void Dispose()
  {
    // The view model in turn disposes its Auth command and its CrmService.
    ViewModel.Dispose();
  }

  #endregion
}
