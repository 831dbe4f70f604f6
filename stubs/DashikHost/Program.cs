// Stand-in for the dashboard host program, which cannot be had here: a plain Avalonia window that
// loads the Renvetor widgets and does the host's part (settings, state, proxy, updates).
// Options: [--proxy URL] [--folder DIR] [--update-seconds N].
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using ReactiveUI.Avalonia;

namespace DashikHost;

public static class Program
{
  [STAThread]
  public static int Main(string[] args) => AppBuilder.Configure<App>()
    .UsePlatformDetect()
    .WithInterFont()
    .UseReactiveUI(_ => { })
    .StartWithClassicDesktopLifetime(args);
}

public sealed class App : Application
{
  public override void Initialize() => Styles.Add(new FluentTheme());

  public override void OnFrameworkInitializationCompleted()
  {
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
      desktop.MainWindow = new HostWindow(HostOptions.Parse(desktop.Args ?? []));
    base.OnFrameworkInitializationCompleted();
  }
}

public sealed record HostOptions(string Proxy, string Folder, TimeSpan UpdateInterval)
{
  public static HostOptions Parse(string[] args)
  {
    string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
    return new HostOptions(
      Option("--proxy") ?? string.Empty,
      Option("--folder") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DashikHost"),
      TimeSpan.FromSeconds(int.Parse(Option("--update-seconds") ?? "60")));
  }
}
