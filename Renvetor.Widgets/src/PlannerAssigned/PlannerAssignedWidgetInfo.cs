using System;
using Dashik.Sdk.Utils;
using Dashik.Sdk.Widgets;

namespace Renvetor.Widgets.PlannerAssigned;

/// <summary>
/// Widget info.
/// </summary>
public class PlannerAssignedWidgetInfo : WidgetInfo
{
	/// <summary>
	/// Manifest resource name that must match the embedded logo asset.
	/// </summary>
	private const string IconResourcesPath = "Renvetor.Widgets.Assets.RenvetorLogo.png";

	public PlannerAssignedWidgetInfo(WidgetInfoAttribute infoAttribute, Type widgetType)
		: base(infoAttribute, widgetType)
	{
		Icon = EmbeddedResourceUtils.GetAsBitmap(IconResourcesPath,
			typeof(PlannerAssignedWidgetInfo).Assembly);
	}
}
