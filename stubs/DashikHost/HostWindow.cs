// Part of the dashboard host stand-in (see Program.cs): finds the widget classes by their
// [WidgetInfo] attribute, shows each with its info and settings sections, keeps its settings and
// state in JSON files in one folder, initializes it, then updates it on a timer.
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dashik.Sdk.Abstract;
using Dashik.Sdk.Models;
using Dashik.Sdk.Mvvm;
using Dashik.Sdk.Widgets;
using Microsoft.Extensions.Logging;

namespace DashikHost;

public sealed class HostWindow : Window
{
  private sealed class MvvmService : IMvvmService;

  private readonly HostOptions _options;
  private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Information));
  private readonly ILogger _logger;
  private readonly List<(IWidget Widget, string SettingsFile)> _widgets = [];
  private readonly List<DispatcherTimer> _timers = [];

  public HostWindow(HostOptions options)
  {
    _options = options;
    _logger = _loggerFactory.CreateLogger("DashikHost");
    Directory.CreateDirectory(options.Folder);
    Title = "Dashboard";
    Width = 760;
    Height = 560;
    var cards = new WrapPanel { Margin = new Thickness(8) };
    Content = new ScrollViewer { Content = cards };
    foreach (var type in Assembly.Load("Renvetor.Widgets").GetTypes())
      if (type.GetCustomAttribute<WidgetInfoAttribute>() is { } attribute)
        cards.Children.Add(Load(type, attribute));
    Closed += (_, _) => SaveAndDispose();
  }

  private Control Load(Type type, WidgetInfoAttribute attribute)
  {
    var info = (WidgetInfo)Activator.CreateInstance(attribute.InfoType ?? typeof(WidgetInfo), attribute, type)!;
    var widget = (IWidget)Activator.CreateInstance(type, new MvvmService(), _loggerFactory)!;
    var settingsType = (widget as IWidgetSettings)?.SettingsType ?? typeof(object);
    var settingsFile = Path.Combine(_options.Folder, attribute.Id + ".settings.json");
    var settings = File.Exists(settingsFile)
      ? JsonSerializer.Deserialize(File.ReadAllText(settingsFile), settingsType)!
      : Activator.CreateInstance(settingsType)!;
    var context = new WidgetContext(Path.Combine(_options.Folder, attribute.Id + ".state.json"));
    _widgets.Add((widget, settingsFile));

    var card = new StackPanel { Spacing = 6, Width = 340, Margin = new Thickness(8) };
    card.Children.Add(new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 8,
      Children =
      {
        new Image { Source = info.Icon, Width = 24, Height = 24 },
        new TextBlock { Text = widget.Header, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center }
      }
    });
    card.Children.Add(new TextBlock { Text = $"{info.Name}: {info.Description}", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
    card.Children.Add(widget.CreateControl(WidgetControlTarget.Dashboard, new Size(card.Width, 200)));
    _ = StartAsync(widget, new WidgetInitInfo(settings, context, new MainSettings { WebProxy = _options.Proxy }), card);
    return new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Margin = new Thickness(4), Child = card };
  }

  /// <summary>
  /// Initializes the widget, then adds its settings sections, which bind to the settings it took;
  /// then updates it now and on the timer.
  /// </summary>
  private async Task StartAsync(IWidget widget, WidgetInitInfo initInfo, Panel card)
  {
    await RunAsync(widget, () => widget.InitializeAsync(initInfo));
    if (widget is IWidgetSettings settings)
      foreach (var section in settings.GetSections())
      {
        var control = section.CreateControl();
        control.DataContext = widget;
        card.Children.Add(new Expander { Header = section.Name, Content = control, HorizontalAlignment = HorizontalAlignment.Stretch });
      }
    if (widget is IWidgetUpdate update)
    {
      await RunAsync(widget, () => update.UpdateAsync());
      var timer = new DispatcherTimer { Interval = _options.UpdateInterval };
      timer.Tick += async (_, _) => await RunAsync(widget, () => update.UpdateAsync());
      timer.Start();
      _timers.Add(timer);
    }
  }

  /// <summary>
  /// A widget's failure is logged; the widget stays shown.
  /// </summary>
  private async Task RunAsync(IWidget widget, Func<Task> action)
  {
    try
    {
      await action();
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "Widget {Header} failed.", widget.Header);
    }
  }

  private void SaveAndDispose()
  {
    _timers.ForEach(timer => timer.Stop());
    foreach (var (widget, settingsFile) in _widgets)
    {
      if (widget is IWidgetSettings settings)
        File.WriteAllText(settingsFile, JsonSerializer.Serialize(settings.Settings, settings.SettingsType));
      widget.Dispose();
    }
    _loggerFactory.Dispose();
  }
}
