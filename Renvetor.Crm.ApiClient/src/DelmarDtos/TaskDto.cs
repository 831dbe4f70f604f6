/*
 * Maps a task of the new back end from JSON: an integer id, a nullable assignee and an
 * is_completed flag.
 */
using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.DelmarDtos;

/// <summary>
/// Task dto.
/// </summary>
public class TaskDto
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("assignee")]
    public int? Assignee { get; set; }

    [JsonProperty("is_completed")]
    public bool IsCompleted { get; set; }
}
