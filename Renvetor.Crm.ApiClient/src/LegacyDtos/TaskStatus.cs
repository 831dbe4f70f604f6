/*
 * Names the possible task states, listed alphabetically.
 */
namespace Renvetor.Crm.ApiClient.LegacyDtos;

/// <summary>
/// Task status.
/// </summary>
public enum TaskStatus
{
    /// <summary>
    /// Implicit values count from zero, so inserting a member renumbers later ones.
    /// </summary>
    Assigned,
    Cancelled,
    Completed,
    Feedback,
    Fixed,
    New,
    Reopened,
    Staging,
    Tested,
    Verified,
    WaitForClient,
}
