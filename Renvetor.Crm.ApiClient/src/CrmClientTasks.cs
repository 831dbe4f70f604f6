/*
 * Builds legacy CRM requests for tasks and jobs. Each method gets a request from the shared
 * CrmClient, adds query or route values, runs it and deserializes the result into LegacyDtos
 * types. GetMyJobsForDateAsync is a shortcut over SearchJobsAsync that reads CrmClient.LoggedUser,
 * so it depends on that user having been set, which CrmClientUsers.GetLoggedUserAsync does on its
 * first call. Searches page through offset and limit, with limit defaulting to
 * CrmClient.MaximumRows.
 */
using RestSharp;
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

/// <summary>
/// CRM tasks.
/// </summary>
public class CrmClientTasks
{
    private readonly CrmClient _crmClient;

    internal CrmClientTasks(CrmClient crmClient)
    {
        _crmClient = crmClient;
    }

    /// <summary>
    /// Search tasks.
    /// </summary>
    public async Task<ICollection<TaskDto>> SearchTasksAsync(int? pushedToId, bool? isActive = true, int offset = 0,
        int limit = CrmClient.MaximumRows, CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/tasks");
        // isActive defaults to true, so only active tasks are requested unless the caller passes
        // false or passes null to drop the filter. A nullable bool prints as "True" or "False",
        // capitalized, unlike the lowercase form CrmClientTasksDelmar sends.
        if (isActive != null)
        {
            request.AddQueryParameter("isActive", isActive.ToString());
        }
        if (pushedToId != null)
        {
            request.AddQueryParameter("pushedToId", pushedToId.ToString());
        }
        request.AddQueryParameter("offset", offset.ToString());
        request.AddQueryParameter("limit", limit.ToString());

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<TaskDto>>()!;
    }

    /// <summary>
    /// Retrieves a task by its identifier.
    /// </summary>
    /// <param name="id">Task identifier.</param>
    /// <param name="cancellationToken">Task <paramref name="cancellationToken"/> for cancelling call.</param>
    /// <returns>Task with <paramref name="id"/>.</returns>
    public async Task<TaskDto?> GetTaskAsync(int id, CancellationToken cancellationToken = default)
    {
        // The {id} placeholder in the path is filled by the AddUrlSegment call below, so an id of
        // 42 yields api/tasks/42.
        var request = _crmClient.CreateRequest("api/tasks/{id}");
        request.AddUrlSegment("id", id.ToString());
        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<TaskDto>();
    }

    /// <summary>
    /// Gets user's jobs for specified day.
    /// </summary>
    /// <param name="date">Job date.</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/>.</param>
    /// <returns><see cref="Task"/>.</returns>
    public Task<ICollection<JobDto>> GetMyJobsForDateAsync(DateTime date,
        CancellationToken cancellationToken = default)
        => SearchJobsAsync(date, date, _crmClient.LoggedUser.UserId, cancellationToken: cancellationToken);

    /// <summary>
    /// Gets all jobs described by parameters.
    /// </summary>
    public async Task<ICollection<JobDto>> SearchJobsAsync(DateTime start, DateTime end, int? userId = null,
        int? projectId = null, int offset = 0, int limit = CrmClient.MaximumRows,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/jobs");
        // Only the calendar date is sent, so a start of 15:30 on some day becomes midnight of that
        // day. Passing the same date as start and finish, as GetMyJobsForDateAsync does, asks for
        // that single day.
        request.AddQueryParameter("start", CrmClient.FormatDate(start.Date));
        request.AddQueryParameter("finish", CrmClient.FormatDate(end.Date));
        if (userId != null)
        {
            // The userId argument filters by the job's creator and is sent as createdById.
            request.AddQueryParameter("createdById", userId.ToString());
        }
        if (projectId != null)
        {
            request.AddQueryParameter("projectId", projectId.Value.ToString());
        }
        request.AddQueryParameter("offset", offset.ToString());
        request.AddQueryParameter("limit", limit.ToString());

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<JobDto>>()!;
    }

    /// <summary>
    /// Gets job by <paramref name="id"/>.
    /// </summary>
    /// <param name="id">Job id.</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/>.</param>
    /// <returns>Job by specified identifier.</returns>
    public async Task<JobDto?> GetJobAsync(long id, CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/jobs/{id}");
        request.AddUrlSegment("id", id.ToString());

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<JobDto>();
    }

    /// <summary>
    /// Creates new job.
    /// </summary>
    public async Task AddJobAsync(JobDto job, CancellationToken cancellationToken = default)
    {
        // Posts the job as a JSON body. The response is awaited but not read, so the created job's
        // id is not returned to the caller.
        var request = _crmClient.CreateRequest("api/jobs", Method.Post);
        request.AddJsonBody(job);
        await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
