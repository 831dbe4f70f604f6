/*
 * Builds a headless Avalonia app with ReactiveUI and drives TotalJobsWidget and
 * PlannerAssignedWidget through their public members. Each WidgetInitInfo gets a context that
 * stores state in a fresh temporary JSON file, the fixture's proxy, and optionally a token from a
 * password sign-in stored as if saved by an earlier run. The tests check the computed totals,
 * browser authorization through a fake xdg-open put on PATH, token restore and refresh on restart,
 * and the settings section writing into its CrmSettings object. Token saving happens after the
 * triggering call returns, so those effects are polled with EventuallyAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Dashik.Sdk.Abstract;
using Dashik.Sdk.Models;
using Dashik.Sdk.Mvvm;
using Microsoft.Extensions.Logging.Abstractions;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using Renvetor.Crm.ApiClient;
using Renvetor.Crm.ApiClient.DelmarDtos;
using Renvetor.Widgets;
using Renvetor.Widgets.PlannerAssigned;
using Renvetor.Widgets.TotalJobs;

[assembly: AvaloniaTestApplication(typeof(Renvetor.Tests.WidgetTests))]
// One UI thread for all tests: ReactiveUI's scheduler keeps the first one it meets.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Renvetor.Tests;

/// <summary>
/// The widgets as the host drives them: InitializeAsync with a WidgetInitInfo, then UpdateAsync,
/// against the CRM stand-in through its proxy.
/// </summary>
public class WidgetTests
{
  /// <summary>
  /// Named by the AvaloniaTestApplication attribute above: a plain Application on the headless
  /// platform, with ReactiveUI.
  /// </summary>
  public static AppBuilder BuildAvaloniaApp() =>
    AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });

  private sealed class MvvmService : IMvvmService;

  private static async Task<WidgetInitInfo> InitInfoAsync(CrmSettings settings, TokenDto? savedToken)
  {
    // A new file name on each call, so no test reads another's saved token.
    var context = new WidgetContext(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
    if (savedToken != null)
      await context.SetStateAsync(savedToken);
    return new WidgetInitInfo(settings, context, new MainSettings { WebProxy = CrmServerFixture.Proxy });
  }

  private static async Task<TokenDto> SignedInTokenAsync()
  {
    using var client = await CrmServerFixture.SignInAsync();
    // The token is copied out before the client is disposed, then handed to the widget as if it
    // had been saved before.
    return client.GetToken();
  }

  /// <summary>
  /// Puts first on PATH a browser opener (xdg-open) that writes the address it gets to a file, and
  /// returns that file's path.
  /// </summary>
  private static string PutBrowserOnPath()
  {
    var folder = Directory.CreateTempSubdirectory().FullName;
    var opener = Path.Combine(folder, "xdg-open");
    // The script writes to a temporary name and then renames it, so a poll for the address file
    // never sees it half written.
    File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > '{folder}/address.tmp' && mv '{folder}/address.tmp' '{folder}/address'\n");
    File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    // Prepended, so this opener is found before any xdg-open already on PATH.
    Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
    return Path.Combine(folder, "address");
  }

  /// <summary>
  /// Waits up to five seconds: the widgets' token handler saves the tokens and sets
  /// RequireAuthorization after the call that raised it has returned.
  /// </summary>
  private static async Task<bool> EventuallyAsync(Func<Task<bool>> condition)
  {
    // 50 tries with 100 ms pauses, about five seconds plus the time each condition takes.
    for (var attempt = 0; attempt < 50; attempt++)
    {
      if (await condition())
        return true;
      await Task.Delay(100);
    }
    // Returns false instead of throwing, so callers assert on the result.
    return false;
  }

  [AvaloniaFact]
  public async Task TotalJobsSumsTodaysJobsOfTheSignedInUserOrTheSettingsUser()
  {
    using var widget = new TotalJobsWidget(new MvvmService(), NullLoggerFactory.Instance);
    // With no UserId in the settings, the widget sums the signed-in user's jobs for today: 135
    // minutes. With UserId 2 below, the sum is 30.
    await widget.InitializeAsync(await InitInfoAsync(new CrmSettings(), await SignedInTokenAsync()));
    await widget.UpdateAsync();
    Assert.False(widget.ViewModel.RequireAuthorization);
    Assert.Equal(TimeSpan.FromMinutes(135), widget.ViewModel.Spent);

    using var bobs = new TotalJobsWidget(new MvvmService(), NullLoggerFactory.Instance);
    await bobs.InitializeAsync(await InitInfoAsync(new CrmSettings { UserId = 2 }, await SignedInTokenAsync()));
    await bobs.UpdateAsync();
    Assert.Equal(TimeSpan.FromMinutes(30), bobs.ViewModel.Spent);
  }

  [AvaloniaFact]
  public async Task PlannerListsThisWeeksProjectsMostAssignedFirst()
  {
    using var widget = new PlannerAssignedWidget(new MvvmService(), NullLoggerFactory.Instance);
    await widget.InitializeAsync(await InitInfoAsync(new CrmSettings(), await SignedInTokenAsync()));
    await widget.UpdateAsync();
    // Sorted by assigned hours: 20 comes before 8. Spent minutes of 90 and 45 become 1.5 and 0.75
    // hours.
    Assert.Equal([("Apollo", 1.5m, 20m), ("Borealis", 0.75m, 8m)],
      widget.ViewModel.Assigned.Select(a => (a.ProjectName, a.SpentHours, a.AssignedHours)));
  }

  [AvaloniaFact]
  public async Task AuthorizeSavesTheTokensAndTheNextStartRestoresAndRefreshesThem()
  {
    var settings = new CrmSettings();
    // No saved token, so the widget starts out requiring authorization. The same context is read
    // again later to find the saved tokens.
    var initInfo = await InitInfoAsync(settings, null);
    using (var widget = new TotalJobsWidget(new MvvmService(), NullLoggerFactory.Instance))
    {
      await widget.InitializeAsync(initInfo);
      await widget.UpdateAsync();
      // Single checks that the dashboard control holds exactly one button, the authorize button.
      var authorizeButton = widget.CreateControl(WidgetControlTarget.Dashboard, default).GetLogicalDescendants().OfType<Button>().Single();
      Assert.True(authorizeButton.IsVisible);

      var openedAddress = PutBrowserOnPath();
      async Task AuthorizeAsync(string password)
      {
        // Running the command opens the browser through the fake xdg-open, which records the
        // sign-in address in a file.
        var authorize = widget.ViewModel.Auth.Execute().ToTask();
        Assert.True(await EventuallyAsync(() => Task.FromResult(File.Exists(openedAddress))));
        await CrmServerFixture.BrowseSignInAsync(new Uri(File.ReadAllText(openedAddress).Trim()), password);
        // Deleted so that the next attempt waits for a fresh address.
        File.Delete(openedAddress);
        await authorize;
      }
      // A refused sign-in leaves the button for another try.
      await Assert.ThrowsAsync<CrmException>(() => AuthorizeAsync("wrong"));
      Assert.True(authorizeButton.IsVisible);
      await AuthorizeAsync("alice-password");
      var token = widget.ViewModel.CrmService.CrmClient.Token;
      // Polled, because the button hides and the token is saved only after the command has
      // finished.
      Assert.True(await EventuallyAsync(async () => !authorizeButton.IsVisible && (await initInfo.Context.GetStateAsync<TokenDto>())?.AccessToken == token));
      await widget.UpdateAsync();
      Assert.Equal(TimeSpan.FromMinutes(135), widget.ViewModel.Spent);
    }

    // The token outlives the disposed widget in the context's file.
    var saved = (await initInfo.Context.GetStateAsync<TokenDto>())!;
    // Dated five minutes back, so the restarted widget must refresh it.
    saved.Expires = DateTime.Now.AddMinutes(-5);
    var restartInfo = await InitInfoAsync(settings, saved);
    using (var restarted = new PlannerAssignedWidget(new MvvmService(), NullLoggerFactory.Instance))
    {
      // The refresh happens inside InitializeAsync, with no UpdateAsync call, and the new token is
      // saved to the new context.
      await restarted.InitializeAsync(restartInfo);
      Assert.False(restarted.ViewModel.RequireAuthorization);
      var refreshed = restarted.ViewModel.CrmService.CrmClient.Token;
      Assert.NotEqual(saved.AccessToken, refreshed);
      Assert.True(await EventuallyAsync(async () => (await restartInfo.Context.GetStateAsync<TokenDto>())!.AccessToken == refreshed));
    }
  }

  [AvaloniaFact]
  public async Task RefusedSavedRefreshTokenLeavesTheAuthorizeButton()
  {
    using var widget = new TotalJobsWidget(new MvvmService(), NullLoggerFactory.Instance);
    // The server refuses the refresh token "unknown". InitializeAsync must not throw; it only
    // leaves authorization required.
    var expired = new TokenDto { AccessToken = "old", RefreshToken = "unknown", Expires = DateTime.Now.AddMinutes(-5) };
    await widget.InitializeAsync(await InitInfoAsync(new CrmSettings(), expired));
    Assert.True(widget.ViewModel.RequireAuthorization);
  }

  [AvaloniaFact]
  public async Task SettingsSectionWritesEachWidgetsSettings()
  {
    // Both widget types must expose the same single section with the same bindings.
    IWidget[] widgets = [new TotalJobsWidget(new MvvmService(), NullLoggerFactory.Instance), new PlannerAssignedWidget(new MvvmService(), NullLoggerFactory.Instance)];
    foreach (var widget in widgets)
    {
      var settings = new CrmSettings { Token = "saved token" };
      await widget.InitializeAsync(await InitInfoAsync(settings, null));
      var section = ((IWidgetSettings)widget).GetSections().Single().CreateControl();
      // The widget becomes the DataContext, as HostWindow.StartAsync sets it.
      section.DataContext = widget;
      var window = new Window { Content = section };
      window.Show();

      var textBoxes = section.GetLogicalDescendants().OfType<TextBox>().ToList();
      // The first text box is the login and the second the password. Bindings write into the
      // settings object at once, with no save step.
      textBoxes[0].Text = "bob";
      textBoxes[1].Text = "bob-password";
      section.GetLogicalDescendants().OfType<NumericUpDown>().Single().Value = 2;
      Assert.Equal(("bob", "bob-password", 2), (settings.Login, settings.Password, settings.UserId));
      // The preset token is shown as text, not in a text box.
      Assert.Contains(section.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "saved token");
      window.Close();
      // Closed and disposed inside the loop, because the array holds both widgets outside any
      // using.
      widget.Dispose();
    }
  }
}
