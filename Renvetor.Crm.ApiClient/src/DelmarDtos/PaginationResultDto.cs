using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.DelmarDtos;

/// <summary>
/// One page of a list of the new back end.
/// </summary>
public class PaginationResultDto<T>
{
    [JsonProperty("results")]
    public List<T> Results { get; set; } = new List<T>();
}
