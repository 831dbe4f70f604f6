/*
 * Maps a job record of the new back end from JSON: a long id, its date, and integer billed_by and
 * project values.
 */
using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.DelmarDtos;

/// <summary>
/// Job dto.
/// </summary>
public class JobDto
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("date")]
    public DateTime Date { get; set; }

    [JsonProperty("billed_by")]
    public int BilledBy { get; set; }

    [JsonProperty("project")]
    public int Project { get; set; }
}
