/*
 * Project summary control exposing one bindable flag, OpensFolder, which defaults to false. The
 * constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for ProjectSummary.xaml
/// </summary>
public partial class ProjectSummary : UserControl
{
    /// <summary>
    /// Registering with nameof keeps the dependency property name in step with the CLR property if
    /// it is renamed.
    /// </summary>
    public static readonly DependencyProperty OpensFolderProperty = DependencyProperty.Register(nameof(OpensFolder), typeof(bool), typeof(ProjectSummary), new PropertyMetadata(false));

    public ProjectSummary()
    {
        InitializeComponent();
    }

    public bool OpensFolder
    {
        get => (bool)GetValue(OpensFolderProperty);
        set => SetValue(OpensFolderProperty, value);
    }
    
}
