using System;

namespace Renvetor.Widgets.DataService;

/// <summary>
/// Represents total work duration reported for a single day.
/// </summary>
public class CrmJobsModel
{
	/// <summary>
	/// Date of the records.
	/// </summary>
	public DateOnly Date { get; set; }

	/// <summary>
	/// Total duration for the date.
	/// </summary>
	public TimeSpan TotalDuration { get; set; }
}
