/*
 * View model holding a date and a time span for a widget view; each setter uses ReactiveUI's
 * RaiseAndSetIfChanged, so bindings refresh only when a value actually changes.
 */
using Dashik.Sdk.Mvvm;
using Dashik.Sdk.Widgets;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace Renvetor.Widgets.TotalJobs;

public class TotalJobsWidgetViewModel(
    IMvvmService mvvmService,
    ILogger<TotalJobsWidgetViewModel> logger)
    : CrmViewModel(mvvmService, logger)
{
    private DateOnly date;

    public DateOnly Date
    {
        get => date;
        set => this.RaiseAndSetIfChanged(ref date, value);
    }

    private TimeSpan spent;

    public TimeSpan Spent
    {
        get => spent;
        set => this.RaiseAndSetIfChanged(ref spent, value);
    }
}
