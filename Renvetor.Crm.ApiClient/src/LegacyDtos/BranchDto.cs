namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Company branch dto.
/// </summary>
public class BranchDto
{
    /// <summary>
    /// Branch id.
    /// </summary>
    public int BranchId { get; set; }

    /// <summary>
    /// Branch display name.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Stored as a short; its unit is not defined here.
    /// </summary>
    public short TimeZone { get; set; }

    public string? ShortName { get; set; }
}
