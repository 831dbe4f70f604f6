namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Project status.
/// </summary>
public enum ProjectStatus
{
    Active,
    Closed,
}
