// Stand-in for the dashboard host's SDK (Dashik.Sdk), which no registry serves: only the members
// that the Renvetor widgets use.
using Avalonia;
using Avalonia.Controls;
using Dashik.Sdk.Models;

namespace Dashik.Sdk.Abstract;

/// <summary>
/// A widget that the host creates, initializes, shows and disposes.
/// </summary>
public interface IWidget : IDisposable
{
  string Header { get; }

  Control CreateControl(WidgetControlTarget target, Size targetSize);

  Task InitializeAsync(WidgetInitInfo initInfo, CancellationToken cancellationToken = default);
}

/// <summary>
/// A widget with settings of type <see cref="SettingsType"/>, edited in its sections.
/// </summary>
public interface IWidgetSettings
{
  object Settings { get; }

  Type SettingsType { get; }

  IReadOnlyList<SettingsSection> GetSections();
}

/// <summary>
/// A widget that the host updates now and then.
/// </summary>
public interface IWidgetUpdate
{
  Task UpdateAsync(CancellationToken cancellationToken = default);
}
