/*
 * One row of the employee list returned by CrmClientUsers.SearchEmployeesAsync, mapped by property
 * name with no JSON attributes. Besides contact details and organisation ids, it carries Status,
 * Roles and capacity and utilization figures.
 */
namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Employee DTO.
/// </summary>
public class EmployeeDto
{
    public int UserId { get; set; }

    /// <summary>
    /// FirstName starts null despite its non-nullable type, while LastName and FullName start
    /// empty.
    /// </summary>
    public string FirstName { get; set; } = null!;

    public string LastName { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public DateTime? Birthdate { get; set; }

    public int DepartmentId { get; set; }

    public bool Utilization { get; set; }

    public IEnumerable<string> Roles { get; set; } = Enumerable.Empty<string>();

    public EmployeeStatus Status { get; set; }

    public int BranchId { get; set; }

    public int WorkTypeId { get; set; }

    public string? PrimaryEmail { get; set; }

    public bool OnSite { get; set; }

    public string? AvatarUrl { get; set; }

    public string? Skype { get; set; }

    public string? Phone { get; set; }

    public string? CellPhone { get; set; }

    public int Capacity { get; set; }

    public int CurrentUtilization { get; set; }

    public int BillableUtilization { get; set; }
}
