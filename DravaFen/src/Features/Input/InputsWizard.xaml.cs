/*
 * Sizes the buttons of an input-selection control from how many inputs it is given. The control
 * exposes its camera lists, connection objects and layout values as WPF dependency properties, so
 * the XAML can bind to them. Only the Inputs property has a change callback. Each time a new
 * sequence is assigned, the callback counts its items and rewrites ButtonSize and ButtonMargin,
 * which the view then reads through bindings.
 */
using SoldeNia.Core;
using SoldeNia.Core.Desktop.Services;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.Input;

/// <summary>
/// Interaction logic for InputsWizard.xaml
/// </summary>
public partial class InputsWizard : UserControl
{
    #region Properties 

    /// <summary>
    /// Spacing around each button. InputsChanged overwrites it, and the default equals the margin
    /// chosen for more than four inputs.
    /// </summary>
    public Thickness ButtonMargin
    {
        get { return (Thickness)GetValue(ButtonMarginProperty); }
        set { SetValue(ButtonMarginProperty, value); }
    }

    /// <summary>
    /// Edge length of each button. The default of 200 equals the value InputsChanged picks for four
    /// or fewer inputs.
    /// </summary>
    public int ButtonSize
    {
        get { return (int)GetValue(ButtonSizeProperty); }
        set { SetValue(ButtonSizeProperty, value); }
    }

    public IEnumerable<DetectedVideoVM> HDSDCameras
    {
        get { return (IEnumerable<DetectedVideoVM>)GetValue(HDSDCamerasProperty); }
        set { SetValue(HDSDCamerasProperty, value); }
    }

    public IEnumerable<IPreviewInputVM> Inputs
    {
        get { return (IEnumerable<IPreviewInputVM>)GetValue(InputsProperty); }
        set { SetValue(InputsProperty, value); }
    }

    public RayfinConnectionVM RayfinConnectionVM
    {
        get { return (RayfinConnectionVM)GetValue(RayfinConnectionVMProperty); }
        set { SetValue(RayfinConnectionVMProperty, value); }
    }

    public IEnumerable<IRTSPCamera> RTSPCameras
    {
        get { return (IEnumerable<IRTSPCamera>)GetValue(RTSPCamerasProperty); }
        set { SetValue(RTSPCamerasProperty, value); }
    }

    public Features.EthernetInput.RTSPConnectionService RTSPConnectionService
    {
        get { return (Features.EthernetInput.RTSPConnectionService)GetValue(RTSPConnectionServiceProperty); }
        set { SetValue(RTSPConnectionServiceProperty, value); }
    }

    public TransitionerService Transitioner
    {
        get { return (TransitionerService)GetValue(TransitionerProperty); }
        set { SetValue(TransitionerProperty, value); }
    }

    #endregion Properties

    #region Static Properties

    public static readonly DependencyProperty ButtonMarginProperty =
        DependencyProperty.Register("ButtonMargin", typeof(Thickness), typeof(InputsWizard), new PropertyMetadata(new Thickness(15, 20, 15, 20)));

    public static readonly DependencyProperty ButtonSizeProperty =
        DependencyProperty.Register("ButtonSize", typeof(int), typeof(InputsWizard), new PropertyMetadata(200));

    /// <summary>
    /// Defaults to an empty sequence rather than null, so a list bound to it shows no items until a
    /// value is set. RTSPCameras works the same way.
    /// </summary>
    public static readonly DependencyProperty HDSDCamerasProperty =
        DependencyProperty.Register("HDSDCameras", typeof(IEnumerable<DetectedVideoVM>), typeof(InputsWizard), new PropertyMetadata(Enumerable.Empty<DetectedVideoVM>()));

    /// <summary>
    /// Registers InputsChanged, so sizing is recomputed whenever a new sequence object is assigned.
    /// Adding items to the same collection instance does not change the property value, so it does
    /// not trigger a recount.
    /// </summary>
    public static readonly DependencyProperty InputsProperty =
        DependencyProperty.Register("Inputs", typeof(IEnumerable<IPreviewInputVM>), typeof(InputsWizard), new PropertyMetadata(null, InputsChanged));

    public static readonly DependencyProperty RayfinConnectionVMProperty =
        DependencyProperty.Register("RayfinConnectionVM", typeof(RayfinConnectionVM), typeof(InputsWizard), new PropertyMetadata(null));

    public static readonly DependencyProperty RTSPCamerasProperty =
        DependencyProperty.Register("RTSPCameras", typeof(IEnumerable<IRTSPCamera>), typeof(InputsWizard), new PropertyMetadata(Enumerable.Empty<IRTSPCamera>()));

    public static readonly DependencyProperty RTSPConnectionServiceProperty =
        DependencyProperty.Register("RTSPConnectionService", typeof(Features.EthernetInput.RTSPConnectionService), typeof(InputsWizard), new PropertyMetadata(null));

    public static readonly DependencyProperty TransitionerProperty =
        DependencyProperty.Register("Transitioner", typeof(TransitionerService), typeof(InputsWizard), new PropertyMetadata(null));

    private static void InputsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is InputsWizard inputsWizard)
        {
            var inputs = inputsWizard.Inputs;
            // A null sequence leaves the current size and margin as they were.
            if (inputs != null)
            {
                var inputsSize = (inputs != null) ? inputs.Count() : 6;
                // Count() enumerates the whole sequence. The thresholds map 0–4 inputs to 200, 5–6
                // to 160, 7–8 to 150, and 9 or more to 120. For example, 7 inputs give 150 with
                // margin 15,20,15,20, while 3 inputs give 200 with the wider 30,20,30,20 margin.
                inputsWizard.ButtonSize = inputsSize <= 4 ? 200 : inputsSize <= 6 ? 160 : inputsSize <= 8 ? 150 : 120;
                inputsWizard.ButtonMargin = inputsSize <= 4 ? new Thickness(30, 20, 30, 20) : new Thickness(15, 20, 15, 20);
            }
        }
    }

    #endregion Static Properties

    public InputsWizard()
    {
        InitializeComponent();
    }
}
