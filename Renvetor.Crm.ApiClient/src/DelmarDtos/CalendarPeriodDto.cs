using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.DelmarDtos;

/// <summary>
/// User's period (vacation, sick leave and so on).
/// </summary>
public class CalendarPeriodDto
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("user")]
    public int User { get; set; }

    /// <summary>
    /// Date range, inclusive at both ends, e.g. "[2026-12-21,2026-12-25]".
    /// </summary>
    [JsonProperty("period")]
    public string Period { get; set; } = string.Empty;
}
