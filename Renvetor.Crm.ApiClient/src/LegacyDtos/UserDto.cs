/*
 * Basic user record returned by the user searches and the supervisor lookup. UserExtendedDto adds
 * roles and a contractor flag, and it is what GetUserAsync and GetLoggedUserAsync return.
 */
using Newtonsoft.Json;

namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// User dto.
/// </summary>
public class UserDto
{
    /// <summary>
    /// User id.
    /// </summary>
    public int UserId { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    /// <summary>
    /// Avatar string url <see cref="Uri"/>.
    /// </summary>
    public string? AvatarUrl { get; set; }

    public DateTime? Birthdate { get; set; }

    public UserStatus Status { get; set; }

    public int DepartmentId { get; set; }

    public int WorkTypeId { get; set; }

    public int BranchId { get; set; }

    public string? Email { get; set; }

    public string? CellPhone { get; set; }

    public string? Skype { get; set; }

    public bool OnSite { get; set; }

    public string? Phone { get; set; }
}

/// <summary>
/// Extended user information.
/// </summary>
public class UserExtendedDto : UserDto
{
    public IEnumerable<string> Roles { get; set; } = Enumerable.Empty<string>();

    /// <summary>
    /// Only IsContractor has an explicit JSON name; the other properties rely on the serializer's
    /// default name matching.
    /// </summary>
    [JsonProperty("isContractor")]
    public bool IsContractor { get; set; }
}
