/*
 * Date range used as AssignedDto.Period and AssignedResourcesByWeekDto.Week.
 */
namespace Renvetor.Crm.ApiClient.LegacyDtos;

public class PeriodDto
{
    public DateTime DateFrom { get; set; }

    public DateTime DateTo { get; set; }
}
