namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Task dto.
/// </summary>
public class TaskDto
{
    /// <summary>
    /// Task id.
    /// </summary>
    public int TaskId { get; set; }

    public string TaskName { get; set; } = string.Empty;

    public TaskStatus Status { get; set; }
}
