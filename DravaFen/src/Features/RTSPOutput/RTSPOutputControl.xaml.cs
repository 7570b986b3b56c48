/*
 * Code-behind for a user control; the constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DravaFen.Features.RTSPOutput;

public partial class RTSPOutputControl : UserControl
{
  public RTSPOutputControl() : base()
  {
    this.InitializeComponent();
  }
}
