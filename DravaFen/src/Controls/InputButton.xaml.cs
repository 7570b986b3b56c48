/*
 * Code-behind for an input button control that subscribes to its own DataContextChanged and then
 * loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using DravaFen.ViewModels;
using SymeBex.ViewModels;
using System.Data.Common;
using SymeBex.Extensions;
using DravaFen.Services;
using System.Collections.Concurrent;
using System.Security.Policy;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for InputButton.xaml
    /// </summary>
    public partial class InputButton : UserControl
    {
        public InputButton()
        {
            // Subscribing before InitializeComponent means a data context assigned while the XAML
            // loads also raises the handler.
            this.DataContextChanged += InputButton_DataContextChanged;

            InitializeComponent();
        }

        private void InputButton_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }

        private void InputButton_FrameGrabTaken(object sender, string file)
        {
          
        }
    }
}
