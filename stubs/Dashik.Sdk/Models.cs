// Stand-in for the dashboard host's SDK (Dashik.Sdk), which no registry serves: only the members
// that the Renvetor widgets use.
using System.Text.Json;
using Avalonia.Controls;

namespace Dashik.Sdk.Models;

/// <summary>
/// What the host hands a widget at start: its settings, its state and the host's own settings.
/// </summary>
public sealed class WidgetInitInfo(object settings, WidgetContext context, MainSettings mainSettings)
{
  public WidgetContext Context => context;

  public MainSettings MainSettings => mainSettings;

  /// <summary>
  /// The widget's settings, of its SettingsType.
  /// </summary>
  public T GetSettings<T>() => (T)settings;
}

/// <summary>
/// The widget's state, kept as JSON in a file of its own; one read or write at a time.
/// </summary>
public sealed class WidgetContext(string stateFile)
{
  private readonly SemaphoreSlim _fileLock = new(1, 1);

  public async Task<T?> GetStateAsync<T>(CancellationToken cancellationToken = default)
  {
    await _fileLock.WaitAsync(cancellationToken);
    try
    {
      return File.Exists(stateFile) ? JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(stateFile, cancellationToken)) : default;
    }
    finally
    {
      _fileLock.Release();
    }
  }

  public async Task SetStateAsync<T>(T state, CancellationToken cancellationToken = default)
  {
    await _fileLock.WaitAsync(cancellationToken);
    try
    {
      await File.WriteAllTextAsync(stateFile, JsonSerializer.Serialize(state), cancellationToken);
    }
    finally
    {
      _fileLock.Release();
    }
  }
}

/// <summary>
/// The host's settings that widgets read.
/// </summary>
public sealed class MainSettings
{
  /// <summary>
  /// Proxy address for web requests; empty for none.
  /// </summary>
  public string WebProxy { get; init; } = string.Empty;
}

/// <summary>
/// A named page of a widget's settings; the host shows its control with the widget as DataContext.
/// </summary>
public sealed class SettingsSection(string name, Func<Control> createControl)
{
  public string Name => name;

  public Control CreateControl() => createControl();

  public static SettingsSection Create<TControl>(string name) where TControl : Control, new() => new(name, () => new TControl());
}

/// <summary>
/// Where the host shows a widget's control.
/// </summary>
public enum WidgetControlTarget
{
  Dashboard,
}
