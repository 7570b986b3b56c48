/*
 * Code-behind for a WPF user control that only builds its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DravaFen.Features.AudioInput;

public partial class AudioInput : UserControl
{
    public AudioInput()
    {
        InitializeComponent();
    }
}
