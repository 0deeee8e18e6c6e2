using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace Waypoint.Views;

[SuppressMessage("Architecture", "CA1515:Consider making public types internal", Justification = "Required for Avalonia XAML compiled bindings (x:DataType)")]
public partial class GamePageView : UserControl
{
    /// <summary>
    /// Bindings in the markup are compiled against MainViewModel, so the DataContext must be
    /// that type.
    /// </summary>
    public GamePageView()
    {
        InitializeComponent();
    }
}
