/*
 * Avalonia user control whose visual tree is loaded from its matching XAML on construction;
 * passing false skips loading.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Renvetor.Widgets.TotalJobs;

public class TotalJobsWidgetControl : UserControl
{
    public TotalJobsWidgetControl()
    => InitializeComponent();

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
