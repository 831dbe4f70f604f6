/*
 * Fetches project assignments grouped by week from one CRM endpoint, sending the request through
 * the shared CrmClient held in _crmClient. The date range is always sent. The user, work type and
 * project filters are added only when given, so a null filter widens the search instead of
 * matching nothing.
 */
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

/// <summary>
/// CRM assigned projects.
/// </summary>
public class CrmClientProjectsAssigned
{
    private readonly CrmClient _crmClient;

    internal CrmClientProjectsAssigned(CrmClient crmClient)
    {
        _crmClient = crmClient;
    }

    /// <summary>
    /// Get assigned projects grouped by each week of specified period.
    /// </summary>
    public async Task<List<AssignedResourcesByWeekDto>> GetProjectAssignedByWeeksAsync(
        DateTime dateFrom, DateTime dateTo, int? userId, int? workTypeId, int? projectId,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/projectassigned/getbyweeks");
        request.AddQueryParameter("dateFrom", CrmClient.FormatDate(dateFrom));
        request.AddQueryParameter("dateTo", CrmClient.FormatDate(dateTo));
        if (userId.HasValue)
        {
            request.AddQueryParameter("userId", userId.Value);
        }
        if (workTypeId.HasValue)
        {
            request.AddQueryParameter("workTypeId", workTypeId.Value);
        }
        if (projectId.HasValue)
        {
            request.AddQueryParameter("projectId", projectId.Value);
        }
        // The null-forgiving operator only silences the compiler; the deserialized list is
        // returned without any null check.
        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken);
        return result.ToObject<List<AssignedResourcesByWeekDto>>()!;
    }
}
