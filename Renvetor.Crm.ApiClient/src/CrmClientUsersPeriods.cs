/*
 * Searches calendar periods that overlap a date range through the v1 endpoint. The optional user,
 * work type and branch filters are skipped when null or empty. The result is deserialized straight
 * into a list rather than a pagination wrapper as in CrmClientTasksDelmar, and it is returned
 * nullable.
 */
using Renvetor.Crm.ApiClient.DelmarDtos;

namespace Renvetor.Crm.ApiClient;

/// <summary>
/// CRM users periods.
/// </summary>
public class CrmClientUsersPeriods
{
    private readonly CrmClient _crmClient;

    internal CrmClientUsersPeriods(CrmClient crmClient)
    {
        _crmClient = crmClient;
    }

    /// <summary>
    /// Search periods.
    /// </summary>
    public async Task<IReadOnlyList<CalendarPeriodDto>?> SearchPeriods(DateTime dateFrom, DateTime dateTo,
        int[]? branchId = null, int[]? userId = null, int[]? workTypeId = null,
        CancellationToken cancellationToken = default)
    {
        var request = _crmClient.CreateRequest("api/v1/search-periods/");
        // The overlap range is sent as a bracketed pair, e.g. "[from,to]".
        request.AddQueryParameter("period__overlap", $"[{CrmClient.FormatDate(dateFrom)},{CrmClient.FormatDate(dateTo)}]");
        // dateTo is also sent on its own, alongside the overlap pair.
        request.AddQueryParameter("dateTo", CrmClient.FormatDate(dateTo));
        if (userId is { Length: > 0 })
        {
            // User ids {4, 9} go out as user__in=4,9, and work type ids are joined the same way.
            request.AddQueryParameter("user__in", string.Join(',', userId));
        }
        if (workTypeId is { Length: > 0 })
        {
            request.AddQueryParameter("user__work_type__in", string.Join(',', workTypeId));
        }
        if (branchId is { Length: > 0 })
        {
            // Branch ids go out joined with commas.
            request.AddQueryParameter("user__branch__in", string.Join(',', branchId));
        }

        var result = await _crmClient.ExecuteRequestAsync(request, true, cancellationToken: cancellationToken);
        return result.ToObject<List<CalendarPeriodDto>>();
    }
}
