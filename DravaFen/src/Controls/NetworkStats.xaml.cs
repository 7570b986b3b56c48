/*
 * Network statistics control whose code exposes only a bindable Server string, which defaults to
 * empty.
 */
using SymeBex.Extensions;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for NetworkStats.xaml
/// </summary>
public partial class NetworkStats : UserControl
{
    /// <summary>
    /// The literal name must match the Server CLR property so that XAML binding maps onto it.
    /// </summary>
    public static readonly DependencyProperty ServerProperty = DependencyProperty.Register("Server", typeof(string), typeof(NetworkStats), new PropertyMetadata(string.Empty));

    public NetworkStats()
    {
        InitializeComponent();
    }

    public string Server
    {
        get => (string)GetValue(ServerProperty);
        set => SetValue(ServerProperty, value);
    }
}
