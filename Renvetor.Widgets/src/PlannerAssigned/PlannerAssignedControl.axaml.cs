/*
 * Code-behind for the widget view, which loads its XAML markup on construction.
 */
using Avalonia.Controls;

namespace Renvetor.Widgets.PlannerAssigned;

public partial class PlannerAssignedControl : UserControl
{
    public PlannerAssignedControl()
    {
        InitializeComponent();
    }
}
