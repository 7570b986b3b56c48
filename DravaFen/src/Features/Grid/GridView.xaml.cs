/*
 * Code-behind for GridView whose DeselectAll clears DragHost's selection only when the mouse is
 * not over DragHost.
 */
using System.Windows.Controls;
namespace DravaFen.Features.Grid;

/// <summary>
/// Interaction logic for GridView.xaml
/// </summary>
public partial class GridView : UserControl
{
    public GridView()
    {
        InitializeComponent();
    }

    public void DeselectAll()
    {
        if (!DragHost.IsMouseOver)
        {
            DragHost.DeselectAll();
        }
    }
}
