/*
 * Supplies widget metadata from the base attribute and widget type, with the icon read as a bitmap
 * embedded in this assembly.
 */
using Avalonia.Media;
using Dashik.Sdk.Utils;
using Dashik.Sdk.Widgets;

namespace Renvetor.Widgets.TotalJobs;

public class TotalJobsWidgetInfo : WidgetInfo
{
    public TotalJobsWidgetInfo(
        WidgetInfoAttribute infoAttribute,
        Type widgetType)
        : base(infoAttribute, widgetType)
    {
        Icon = EmbeddedResourceUtils.GetAsBitmap("Renvetor.Widgets.Assets.RenvetorLogo.png",
            typeof(TotalJobsWidgetInfo).Assembly);
    }
}
