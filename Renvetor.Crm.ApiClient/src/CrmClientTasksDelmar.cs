/*
 * Queries the v1 task and job endpoints, whose filters use double-underscore suffixes such as __in
 * and __gte. Both searches pass true as the second argument to ExecuteRequestAsync, unlike the
 * legacy clients. Both unwrap a PaginationResultDto and return only its Results list as a new
 * list.
 */
using Renvetor.Crm.ApiClient.DelmarDtos;

namespace Renvetor.Crm.ApiClient;

#pragma warning disable CS1591, S1104, S1134

/// <summary>
/// CRM tasks.
/// </summary>
public class CrmClientTasksDelmar
{
    private readonly CrmClient _crmClient;

    internal CrmClientTasksDelmar(CrmClient crmClient)
    {
        _crmClient = crmClient;
    }

    /// <summary>
    /// Search tasks.
    /// </summary>
    public async Task<IReadOnlyList<TaskDto>> SearchTasksAsync(int[]? ids = null, int? assigneeUserId = null, bool? isCompleted = null,
        int offset = 0, int limit = CrmClient.MaximumRows, CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/v1/tasks/");
        // A null or empty ids array adds no filter; ids {3, 5, 8} go out as id__in=3,5,8.
        if (ids is { Length: > 0 })
        {
            request.AddQueryParameter("id__in", string.Join(",", ids));
        }
        if (assigneeUserId != null)
        {
            request.AddQueryParameter("assignee__in", assigneeUserId.Value.ToString());
        }
        if (isCompleted != null)
        {
            // bool.ToString gives "True" or "False", so the value is lowercased to true or false
            // here.
            request.AddQueryParameter("is_completed", isCompleted.Value.ToString().ToLower());
        }
        request.AddQueryParameter("offset", offset.ToString());
        request.AddQueryParameter("limit", limit.ToString());

        var result = await _crmClient.ExecuteRequestAsync(request, true, cancellationToken: cancellationToken);
        var typed = result.ToObject<PaginationResultDto<TaskDto>>()!;
        return typed.Results.ToList();
    }

    /// <summary>
    /// Gets all jobs described by parameters.
    /// </summary>
    public async Task<ICollection<JobDto>> SearchJobsAsync(DateTime start, DateTime end, int[]? userId = null,
        int? projectId = null, int offset = 0, int limit = CrmClient.MaximumRows,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/v1/jobs/");
        // Both bounds drop the time of day and, going by their gte and lte suffixes, include the
        // end days. User ids are comma-joined like task ids and filter on the billed_by field.
        request.AddQueryParameter("date__gte", CrmClient.FormatDate(start.Date));
        request.AddQueryParameter("date__lte", CrmClient.FormatDate(end.Date));
        if (userId != null && userId.Length > 0)
        {
            request.AddQueryParameter("billed_by__in", string.Join(",", userId));
        }
        if (projectId != null)
        {
            request.AddQueryParameter("project__in", projectId.Value.ToString());
        }
        request.AddQueryParameter("offset", offset.ToString());
        request.AddQueryParameter("limit", limit.ToString());

        var result = await _crmClient.ExecuteRequestAsync(request, true, cancellationToken: cancellationToken);
        var typed = result.ToObject<PaginationResultDto<JobDto>>()!;
        return typed.Results.ToList();
    }
}
