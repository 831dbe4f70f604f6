// Stand-in for the dashboard host's SDK (Dashik.Sdk), which no registry serves: only the members
// that the Renvetor widgets use.
using Avalonia.Media;

namespace Dashik.Sdk.Widgets;

/// <summary>
/// Marks a widget class for the host, with its id, name, settings type and info type.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class WidgetInfoAttribute(string id, string name) : Attribute
{
  public string Id => id;

  public string Name => name;

  public Type? SettingsType { get; set; }

  public Type? InfoType { get; set; }

  public string Description { get; set; } = string.Empty;
}

/// <summary>
/// What the host shows of a widget type; an InfoType derives from it.
/// </summary>
public class WidgetInfo(WidgetInfoAttribute infoAttribute, Type widgetType)
{
  public string Name => infoAttribute.Name;

  public string Description => infoAttribute.Description;

  public Type WidgetType => widgetType;

  public IImage? Icon { get; set; }
}
