using System.Windows;
using System.Windows.Controls;
using DravaFen.ViewModels;
using Microsoft.Win32;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for SingleChannelMode.xaml
/// </summary>
public partial class SingleChannelMode : UserControl
{
    /// <summary>
    /// Code-behind only; behaviour comes from XAML bindings.
    /// </summary>
    public SingleChannelMode() => InitializeComponent();
}
