namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Daily report.
/// </summary>
public class DailyReportDto
{
    /// <summary>
    /// Daily report id.
    /// </summary>
    public int? DailyReportId { get; set; }

    /// <summary>
    /// Day the report is for.
    /// </summary>
    public DateTime Date { get; set; }

    public string Text { get; set; } = string.Empty;

    public string Questions { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to empty so serialization sends an empty list instead of null.
    /// </summary>
    public IEnumerable<int> NotifyUserIds { get; set; } = Enumerable.Empty<int>();
}
