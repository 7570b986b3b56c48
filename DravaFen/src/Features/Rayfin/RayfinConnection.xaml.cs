/*
 * A WPF user control that holds a connection view model and a collection of camera control view
 * models as dependency properties, and reports through HasRayfins whether that collection has any
 * items. Assigning Rayfins runs RayfinsChanged, which sets HasRayfins from the new collection and
 * subscribes to its changes so the flag stays current. The constructor gives each control its own
 * collection before the XAML loads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin;

public partial class RayfinConnection : UserControl, INotifyPropertyChanged
{
    public static readonly DependencyProperty RayfinConnectionVMProperty =
        DependencyProperty.Register(
            nameof(RayfinConnectionVM),
            typeof(RayfinConnectionVM),
            typeof(RayfinConnection));

    public RayfinConnectionVM RayfinConnectionVM
    {
        get => (RayfinConnectionVM)GetValue(RayfinConnectionVMProperty);
        set => SetValue(RayfinConnectionVMProperty, value);
    }

    /// <summary>
    /// The default collection is one shared instance for every control.
    /// </summary>
    public static readonly DependencyProperty RayfinsProperty =
        DependencyProperty.Register(
            nameof(Rayfins),
            typeof(ObservableCollection<RayfinCameraControlVM>),
            typeof(RayfinConnection),
            new PropertyMetadata(new ObservableCollection<RayfinCameraControlVM>(), RayfinsChanged));

    public ObservableCollection<RayfinCameraControlVM> Rayfins
    {
        get => (ObservableCollection<RayfinCameraControlVM>)GetValue(RayfinsProperty);
        set => SetValue(RayfinsProperty, value);
    }

    private bool hasRayfins;
    public bool HasRayfins
    {
        get => hasRayfins;
        set
        {
            // Raises PropertyChanged only on a real change, so repeated recounts with the same
            // result notify nothing.
            if (hasRayfins == value) return;
            hasRayfins = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRayfins)));
        }
    }

    private static void RayfinsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var owner = (RayfinConnection)d;
        if (e.NewValue is ObservableCollection<RayfinCameraControlVM> newCollection)
        {
            // Recomputed on every collection change; handlers on replaced collections are never
            // removed, so they keep updating this control.
            owner.HasRayfins = newCollection.Any();
            // The handler reads the captured collection rather than the sender, so it always
            // counts the collection that was assigned.
            newCollection.CollectionChanged += (s, a) =>
            {
                owner.HasRayfins = newCollection.Any();
            };
        }
    }

    public RayfinConnection()
    {
        // Replaces the shared default with this control's own collection; the change runs
        // RayfinsChanged, which hooks the new collection before InitializeComponent applies any
        // bindings.
        SetCurrentValue(RayfinsProperty, new ObservableCollection<RayfinCameraControlVM>());
        InitializeComponent();
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
