/*
 * Connects a CRM assigned-projects report to the Dashik widget host. The constructor builds a
 * single view model, InitializeAsync reads CrmSettings and passes them with this widget to that
 * view model, and each UpdateAsync fetches the projects for the current date and replaces the
 * Assigned list. Every control from CreateControl shares that same view model as its DataContext,
 * and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dashik.Sdk.Abstract;
using Dashik.Sdk.Mvvm;
using Dashik.Sdk.Models;
using Dashik.Sdk.Utils;
using Dashik.Sdk.Widgets;
using Microsoft.Extensions.Logging;
using Renvetor.Crm.ApiClient;

namespace Renvetor.Widgets.PlannerAssigned;

/// <summary>
/// Planner widget that shows assigned projects with allocated hours and weekly progress.
/// </summary>
[WidgetInfo("com.renvetor.crm.planner-assigned", "Assigned Projects Allocations",
	SettingsType = typeof(CrmSettings), InfoType = typeof(PlannerAssignedWidgetInfo),
	Description = "Renvetor CRM allocated hours and assigned projects report.")]
public sealed class PlannerAssignedWidget : IWidget, IWidgetSettings, IWidgetUpdate
{
	private readonly ILoggerFactory _loggerFactory;
	/// <summary>
	/// Starts as a default instance so Settings is never null before InitializeAsync replaces it.
	/// </summary>
	private CrmSettings _settings = new();

	public PlannerAssignedViewModel ViewModel { get; }
	public string Header => "Assigned Projects Allocations";
	public object Settings => _settings;
	public Type SettingsType => typeof(CrmSettings);

	public PlannerAssignedWidget(IMvvmService mvvmService, ILoggerFactory loggerFactory)
	{
		_loggerFactory = loggerFactory;
		ViewModel = new PlannerAssignedViewModel(mvvmService, loggerFactory.CreateLogger<PlannerAssignedViewModel>());
	}

	public IReadOnlyList<SettingsSection> GetSections()
	{
		return [SettingsSection.Create<CrmSettingsSectionControl>("CRM")];
	}

	public Control CreateControl(WidgetControlTarget target, Avalonia.Size targetSize)
	{
		return new PlannerAssignedControl { DataContext = ViewModel };
	}

	public async Task InitializeAsync(WidgetInitInfo initInfo, CancellationToken cancellationToken = default)
	{
		// Stored before InitAsync so the settings passed in and the Settings property refer to the
		// same object.
		_settings = initInfo.GetSettings<CrmSettings>();
		await ViewModel.InitAsync(initInfo, _settings, this, _loggerFactory, cancellationToken);
	}

	public async Task UpdateAsync(CancellationToken cancellationToken = default)
	{
		// Skips the refresh while the view model has no CrmService.
		if (ViewModel.CrmService == null)
			return;
		try
		{
			var model = await ViewModel.CrmService.GetPlannerAssignedProjectsAsync(DateTime.Now, cancellationToken);
			// Assigned is the list bound through the view's DataContext, so it is changed only
			// after switching to the UI context.
			await UiContextUtils.SwitchToUi();
			ViewModel.Assigned.Clear();
			ViewModel.Assigned.AddRange(model);
		}
		catch (InvalidRefreshTokenCrmException)
		{
			// A failed fetch throws before Clear, so the previous list stays on screen until a
			// later update succeeds.
			await ViewModel.TryRefreshTokenAsync(cancellationToken);
		}
	}

	public void Dispose()
	{
		ViewModel.Dispose();
	}
}
