namespace Renvetor.Widgets;

/// <summary>
/// Represents stored settings CRM settings.
/// </summary>
public class CrmSettings
{
  /// <summary>
  /// User id.
  /// </summary>
  public int? UserId { get; set; }

  /// <summary>
  /// User name or email.
  /// </summary>
  public string Login { get; set; } = string.Empty;

  /// <summary>
  /// User password.
  /// </summary>
  public string Password { get; set; } = string.Empty;

  /// <summary>
  /// Authorization token.
  /// </summary>
  public string Token { get; set; } = string.Empty;
}
