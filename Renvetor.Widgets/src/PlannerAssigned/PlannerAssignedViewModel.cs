/*
 * Holds the assigned-project list shown by the widget view, while CRM access and setup come from
 * CrmViewModel.
 */
using Avalonia.Collections;
using Dashik.Sdk.Mvvm;
using Microsoft.Extensions.Logging;
using Renvetor.Widgets.DataService;

namespace Renvetor.Widgets.PlannerAssigned;

/// <summary>
/// ViewModel for the Planner Assigned Projects widget.
/// </summary>
public class PlannerAssignedViewModel : CrmViewModel
{
    /// <summary>
    /// The widget's UpdateAsync clears and refills this list on the UI context.
    /// </summary>
    public AvaloniaList<PlannerAssignedProjectsModel> Assigned { get; } = new();
    public PlannerAssignedViewModel(IMvvmService mvvmService, ILogger<PlannerAssignedViewModel> logger) : base(mvvmService, logger)
    {
    }
}
