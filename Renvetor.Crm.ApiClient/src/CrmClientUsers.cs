/*
 * Groups user-related CRM calls: user search and lookup, the logged user, supervisors, daily
 * reports, the employee list and a user's calendar. GetLoggedUserAsync fills CrmClient.LoggedUser
 * on its first call and returns that stored object afterwards. GetUserSupervisorsAsync,
 * GetDailyReportsAsync and CrmClientTasks.GetMyJobsForDateAsync read LoggedUser.UserId when no
 * user is given, so they depend on LoggedUser having been set first.
 */
using RestSharp;
using Renvetor.Crm.ApiClient.LegacyDtos;

namespace Renvetor.Crm.ApiClient;

/// <summary>
/// CRM users.
/// </summary>
public class CrmClientUsers
{
    private readonly CrmClient _crmClient;

    internal CrmClientUsers(CrmClient crmClient)
    {
        _crmClient = crmClient;
    }

    /// <summary>
    /// Search users.
    /// </summary>
    public async Task<ICollection<UserDto>> SearchUsersAsync(string? name, int? departmentId, int? workTypeId,
        UserStatus? status = UserStatus.Active, CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/users");
        // A null or empty name skips the pattern filter. status defaults to Active and goes out by
        // enum member name, such as Active; passing null leaves status unfiltered.
        if (!string.IsNullOrEmpty(name))
        {
            request.AddQueryParameter("pattern", name);
        }
        if (departmentId != null)
        {
            request.AddQueryParameter("departmentId", departmentId.ToString()!);
        }
        if (workTypeId != null)
        {
            request.AddQueryParameter("workTypeId", workTypeId.ToString()!);
        }
        if (status != null)
        {
            request.AddQueryParameter("status", status.ToString()!);
        }
        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<UserDto>>()!;
    }

    /// <summary>
    /// Gets user by <paramref name="userId"/>.
    /// </summary>
    /// <param name="userId">User id.</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/>.</param>
    /// <returns>User with <paramref name="userId"/>.</returns>
    public async Task<UserExtendedDto?> GetUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/users/{id}");
        request.AddUrlSegment("id", userId.ToString());
        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<UserExtendedDto>();
    }

    /// <summary>
    /// Gets logged user infromation.
    /// </summary>
    public async Task<UserExtendedDto> GetLoggedUserAsync(CancellationToken cancellationToken = default)
    {
        // Only the first call sends api/users/me. The result is stored on the shared CrmClient, so
        // later calls from any section return that same object without a request.
        if (_crmClient.LoggedUser == null)
        {
            var request = _crmClient.CreateRequest("api/users/me");
            var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
            _crmClient.LoggedUser = result.ToObject<UserExtendedDto>()!;
        }
        return _crmClient.LoggedUser;
    }

    /// <summary>
    /// Gets user's supervisors.
    /// </summary>
    public async Task<ICollection<UserDto>> GetUserSupervisorsAsync(int? userId,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/users/{userId}/supervisors");
        // A null userId falls back to the logged user's id, so with no argument this asks for the
        // caller's own supervisors.
        userId ??= _crmClient.LoggedUser.UserId;
        request.AddUrlSegment("userId", userId.ToString()!);

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<UserDto>>()!;
    }

    /// <summary>
    /// Publish daily report.
    /// </summary>
    public async Task UpdateDailyReportAsync(DailyReportDto dailyReport, CancellationToken cancellationToken = default)
    {
        // The report is posted as JSON and the response is not read, so the DailyReportId on the
        // passed object stays as it was sent.
        var request = _crmClient.CreateRequest("api/dailyreports", Method.Post);
        request.AddJsonBody(dailyReport);
        await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets daily reports created by specified user and time perion.
    /// </summary>
    public async Task<ICollection<DailyReportDto>> GetDailyReportsAsync(DateTime start, DateTime end, int? userId,
        int offset = 0, int limit = 10, CancellationToken cancellationToken = default)
    {
        // The user id is resolved before the request is built and is always sent, so results are
        // limited to one user. limit defaults to 10 here rather than CrmClient.MaximumRows, and
        // start and end keep their time of day, unlike the job searches.
        userId ??= _crmClient.LoggedUser.UserId;
        var request = _crmClient.CreateRequest("api/dailyreports");
        request.AddQueryParameter("start", CrmClient.FormatDate(start));
        request.AddQueryParameter("finish", CrmClient.FormatDate(end));
        request.AddQueryParameter("userId", userId.ToString()!);
        request.AddQueryParameter("offset", offset.ToString());
        request.AddQueryParameter("limit", limit.ToString());

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<DailyReportDto>>()!;
    }

    /// <summary>
    /// Generates collection of employeed who has specified status.
    /// </summary>
    public async Task<ICollection<EmployeeDto>> SearchEmployeesAsync(EmployeeStatus? status = EmployeeStatus.Active,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/users/EmployeesList");
        if (status != null)
        {
            request.AddQueryParameter("statuses", status.ToString());
        }
        // The current UTC time is added on every call, so two calls can send different date
        // values. The status filter goes out under the plural name statuses but holds one enum
        // name, such as Active.
        request.AddQueryParameter("date", DateTime.UtcNow);

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<EmployeeDto>>()!;
    }

    /// <summary>
    /// Gets user (worker) calendar.
    /// </summary>
    public async Task<ICollection<CalendarDayDto>> GetUserCalendarAsync(DateTime start, DateTime finish, int userId,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/calendar/users");
        request.AddQueryParameter("start", CrmClient.FormatDate(start));
        request.AddQueryParameter("finish", CrmClient.FormatDate(finish));
        // The user id is sent under the key userID, with that capitalization.
        request.AddQueryParameter("userID", userId);

        var result = await _crmClient.ExecuteRequestAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.ToObject<ICollection<CalendarDayDto>>()!;
    }
}
