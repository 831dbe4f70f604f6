namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Employee status.
/// </summary>
public enum EmployeeStatus
{
    Active,
    Fired,
}
