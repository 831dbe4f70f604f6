/*
 * Maps one assignment of a user to a project from camelCase JSON, as listed in
 * AssignedResourcesByWeekDto.Resources. It carries client and project names next to their ids, an
 * edit stamp, notes and the covered Period.
 */
using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Project assigned to user.
/// </summary>
public class AssignedDto
{
    [JsonProperty("id")]
    public long? Id { get; set; }

    [JsonProperty("projectId")]
    public int ProjectId { get; set; }

    [JsonProperty("projectName")]
    public string? ProjectName { get; set; }

    [JsonProperty("clientId")]
    public int ClientId { get; set; }

    [JsonProperty("clientName")]
    public string? ClientName { get; set; }

    [JsonProperty("userId")]
    public int UserId { get; set; }

    [JsonProperty("userName")]
    public string? UserName { get; set; }

    [JsonProperty("worktypeId")]
    public int? WorktypeId { get; set; }

    /// <summary>
    /// By the JSON names, assigned time is in whole hours while spent time is in minutes, so 8
    /// assigned hours compare with 480 spent minutes.
    /// </summary>
    [JsonProperty("assignedHours")]
    public int AssignedHours { get; set; }

    [JsonProperty("spentMinutes")]
    public int? SpentMinutes { get; set; }

    [JsonProperty("spentBillableMinutes")]
    public int? SpentBillableMinutes { get; set; }

    [JsonProperty("period")]
    public PeriodDto? Period { get; set; }

    [JsonProperty("editedById")]
    public int? EditedById { get; set; }

    [JsonProperty("editedByName")]
    public string? EditedByName { get; set; }

    [JsonProperty("editedAt")]
    public DateTime? EditedAt { get; set; }

    [JsonProperty("projectHoursAssignmentNotes")]
    public List<ProjectHoursAssignmentNoteDto>? ProjectHoursAssignmentNotes { get; set; }
}
