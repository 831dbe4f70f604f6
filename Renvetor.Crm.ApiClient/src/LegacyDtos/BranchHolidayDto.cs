namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Holiday info of a branch on specified date.
/// </summary>
public class BranchHolidayDto
{
    /// <summary>
    /// The day being checked for the branch.
    /// </summary>
    public DateTime Date { get; set; }

    public int BranchId { get; set; }

    /// <summary>
    /// Indicates if the day specified is an actual holiday or not.
    /// Could return false holidays if there are set weekend exceptions, in case of
    /// when the original holiday was on the weekend that used to be a working day.
    /// </summary>
    public bool IsHoliday { get; set; }
}
