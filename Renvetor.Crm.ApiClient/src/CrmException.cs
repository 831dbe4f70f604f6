namespace Renvetor.Crm.ApiClient;

/// <summary>
/// Exception for situations when <see cref="CrmClient"/> produces an error.
/// </summary>
[Serializable]
public class CrmException : Exception
{
    /// <summary>
    /// Base type for errors raised by CrmClient, so callers can catch all of them in one place.
    /// </summary>
    public CrmException()
    {
    }

    public CrmException(string message) : base(message)
    {
    }

    public CrmException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Exception for situations when the Refresh Token is invalid or expired.
/// </summary>
public class InvalidRefreshTokenCrmException : CrmException
{
    /// <summary>
    /// Carries a fixed message for an unusable refresh token.
    /// </summary>
    public InvalidRefreshTokenCrmException() : base("The refresh token is invalid or expired.")
    {
    }

    public InvalidRefreshTokenCrmException(string message) : base(message)
    {
    }
}
