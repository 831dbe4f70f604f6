/*
 * Project record mapped by property name, holding its status, owning client and billable and
 * utilization flags; the string fields start empty rather than null.
 */
namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Project dto.
/// </summary>
public class ProjectDto
{
    /// <summary>
    /// Project id.
    /// </summary>
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public ProjectStatus Status { get; set; }

    public int ClientId { get; set; }

    public string ClientName { get; set; } = string.Empty;

    public string JiraKey { get; set; } = string.Empty;

    public bool Billable { get; set; }

    public bool Utilization { get; set; }
}
