/*
 * Queries projects on the legacy API through the shared CrmClient: one call returns a page of
 * projects with an optional active filter, the other loads a single project by id.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

public class CrmClientProjects
{
  private readonly CrmClient _crmClient;

  internal CrmClientProjects(CrmClient crmClient)
  {
    _crmClient = crmClient;
  }

  public async Task<ICollection<ProjectDto>> SearchProjectsAsync(bool? isActive = true, int offset = 0, int limit = CrmClient.MaximumRows, CancellationToken cancellationToken = default)
  {
    var request = _crmClient.CreateRequest("api/projects", Method.Get);
    // A null isActive leaves out the filter, so projects in both states come back; otherwise the
    // value is sent as "True" or "False".
    if (isActive.HasValue)
      request.AddQueryParameter("isActive", isActive.ToString(), true);
    request.AddQueryParameter("offset", offset.ToString(), true);
    // With the defaults, rows from offset 0 up to the first 10000 are requested.
    request.AddQueryParameter("limit", limit.ToString(), true);

    var result = await _crmClient.ExecuteRequestAsync(request, false, false, cancellationToken).ConfigureAwait(false);

    return result.ToObject<ICollection<ProjectDto>>();
  }

  public async Task<ProjectDto> GetProjectAsync(int projectId, CancellationToken cancellationToken = default)
  {
    var request = _crmClient.CreateRequest("api/projects/{id}", Method.Get);
    // Fills the {id} placeholder of the endpoint, so project 42 gives "api/projects/42".
    request.AddUrlSegment("id", projectId.ToString(), true);

    var result = await _crmClient.ExecuteRequestAsync(request, false, false, cancellationToken).ConfigureAwait(false);

    return result.ToObject<ProjectDto>();
  }
}
