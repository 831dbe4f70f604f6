/*
 * Settings section whose button starts CRM sign-in. It finds the hosting top-level window, builds
 * the authorization page address with CrmAuthenticator and hands that address to the platform
 * launcher.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Renvetor.Crm.ApiClient;
using Renvetor.Widgets.TotalJobs;

namespace Renvetor.Widgets;

/// <summary>
/// Section for CRM settings.
/// </summary>
public partial class CrmSettingsSectionControl : UserControl
{
  public CrmSettingsSectionControl()
  {
    this.InitializeComponent();
  }

  private async void TokenButton_OnClick(object? sender, RoutedEventArgs e)
  {
    var topLevel = TopLevel.GetTopLevel(this);
    if (topLevel is null)
    {
      return;
    }
    var authorizationPageUri = new CrmAuthenticator().GetAuthorizationUri();
    // Without a launcher the page is not opened and the click has no visible effect.
    if (topLevel.Launcher is { } launcher)
    {
      await launcher.LaunchUriAsync(authorizationPageUri);
    }
  }
}
