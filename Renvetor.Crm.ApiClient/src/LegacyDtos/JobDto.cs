/*
 * Job record read by the job searches and posted by CrmClientTasks.AddJobAsync. Only Id has a JSON
 * name, jobId; the other properties map by property name.
 */
using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Job dto.
/// </summary>
public class JobDto
{
    /// <summary>
    /// Job id.
    /// </summary>
    [JsonProperty("jobId")]
    public long? Id { get; set; }

    public bool Billable { get; set; }

    public int Duration { get; set; }

    /// <summary>
    /// CreatedByUserId and TaskId are nullable, so a job may carry no creator or task id.
    /// </summary>
    public int? CreatedByUserId { get; set; }

    public int ClientId { get; set; }

    public int ProjectId { get; set; }

    public DateTime Date { get; set; }

    public int? TaskId { get; set; }

    public string Text { get; set; } = string.Empty;

    public string ClientName { get; set; } = string.Empty;

    public string ProjectName { get; set; } = string.Empty;

    public string TaskName { get; set; } = string.Empty;

    public bool ForceBillable { get; set; }
}
