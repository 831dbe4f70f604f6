using Renvetor.Crm.ApiClient.DelmarDtos;

namespace Renvetor.Crm.ApiClient;

/// <summary>
/// Event arguments for the event when the token is updated.
/// </summary>
public class TokenUpdatedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the token after the update is complete.
    /// </summary>
    public TokenDto Token { get; }

    /// <summary>
    /// Carries the token state after a refresh has completed.
    /// </summary>
    public TokenUpdatedEventArgs(TokenDto token)
    {
        Token = token;
    }
}
