namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Consultant status.
/// </summary>
public enum UserStatus
{
    /// <summary>
    /// Implicit values run zero to two; reordering changes any integer-serialized status.
    /// </summary>
    Active,
    Fired,
    Vacation,
}
