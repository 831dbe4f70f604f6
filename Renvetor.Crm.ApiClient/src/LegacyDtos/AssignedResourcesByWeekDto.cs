/*
 * One week's Period with its assignments; Resources starts as an empty list.
 */
namespace Renvetor.Crm.ApiClient.LegacyDtos;

public class AssignedResourcesByWeekDto
{
    public PeriodDto? Week { get; set; }

    public List<AssignedDto> Resources { get; set; } = new List<AssignedDto>();
}
