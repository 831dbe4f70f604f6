/*
 * One user's day from CrmClientUsers.GetUserCalendarAsync, flagged as vacation, sick, personal
 * holiday or work day; Description starts empty rather than null.
 */
namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Information about single calendar day.
/// </summary>
public class CalendarDayDto
{
    public DateTime Date { get; set; }

    public int UserId { get; set; }

    public bool IsVacation { get; set; }

    public bool IsSick { get; set; }

    public bool IsPersonalHoliday { get; set; }

    public bool IsWorkDay { get; set; }

    public string Description { get; set; } = string.Empty;
}
