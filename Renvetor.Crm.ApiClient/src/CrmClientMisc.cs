/*
 * Fetches the branch list from the legacy API through the shared CrmClient, so token refresh,
 * error handling and "data" unwrapping happen in ExecuteRequestAsync.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

public class CrmClientMisc
{
  private readonly CrmClient _crmClient;

  internal CrmClientMisc(CrmClient crmClient)
  {
    _crmClient = crmClient;
  }

  public async Task<ICollection<BranchDto>> GetBranches(CancellationToken cancellationToken = default)
  {
    var request = _crmClient.CreateRequest("api/misc/branches", Method.Get);
    var result = await _crmClient.ExecuteRequestAsync(request, false, false, cancellationToken).ConfigureAwait(false);
    return result.ToObject<ICollection<BranchDto>>();
  }
}
