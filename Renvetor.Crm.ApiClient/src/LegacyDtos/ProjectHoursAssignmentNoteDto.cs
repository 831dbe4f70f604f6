using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// One block of the editor content stored in notes.
/// </summary>
[JsonObject]
public class ProjectHoursAssignmentNoteDetailsDto
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("text")]
    public string? Text { get; set; }

    [JsonProperty("attrs")]
    public ProjectHoursAssignmentNoteAttrsDto? Attributes { get; set; }
}

/// <summary>
/// Attribute object of a note block; only id is read.
/// </summary>
[JsonObject]
public class ProjectHoursAssignmentNoteAttrsDto
{
    [JsonProperty("id")]
    public string? Id { get; set; }
}

/// <summary>
/// Dto describing noted (project hours assignment means as period of allocated hours)
/// on Delmar for hours spent for projects per day.
/// Using to additional comment hours for specific day of every project.
/// Dto is used to form necessary reports.
/// </summary>
public class ProjectHoursAssignmentNoteDto
{
    [JsonProperty("id")]
    public long? Id { get; set; }

    /// <summary>
    /// Links the note to its allocation record.
    /// </summary>
    [JsonProperty("projectResourceAllocationId")]
    public long ProjectResourceAllocationId { get; set; }

    /// <summary>
    /// Notes that could be mixed of several types and attributes of exactly Editor.js editor
    /// created on Delmar side.
    ///
    /// It is necessary to support this structure as the tool that CRM use to comment notes
    /// saves everything using this format:
    /// <example>
    ///    [
    ///  {
    ///    "type": "paragraph",
    ///    "attrs": {},
    ///    "text": "TEst 334"
    ///  },
    ///  {
    ///    "type": "paragraph",
    ///    "attrs": {},
    ///    "text": "some random texts"
    ///  }
    /// ]
    /// </example>
    /// </summary>
    [JsonProperty("notes")]
    public IEnumerable<ProjectHoursAssignmentNoteDetailsDto>? Notes { get; set; }

    /// <summary>
    /// Name of the last editor, as free text.
    /// </summary>
    [JsonProperty("updatedByUser")]
    public string? UpdatedByUser { get; set; }

    [JsonProperty("updatedWhen")]
    public DateTime? UpdatedWhen { get; set; }
}
