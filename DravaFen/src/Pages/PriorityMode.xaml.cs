/*
 * Code-behind for the priority mode page; it only loads the component tree defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SoldeNia.Core.Desktop.Services;
using DravaFen.Services;
using DravaFen.ViewModels;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for PriorityMode.xaml
/// </summary>
public partial class PriorityMode : UserControl
{
    public PriorityMode() => InitializeComponent();
}
