/*
 * Code-behind for a bottom bar control whose constructor only loads the XAML layout through
 * InitializeComponent; nothing else runs in code.
 */
using System.Windows;
using System.Windows.Controls;
using DravaFen.ViewModels;
using SymeBex.ViewModels;
using System.Data.Common;
using SymeBex.Extensions;
using GalaSoft.MvvmLight.Ioc;
using DravaFen.Services;
using System.Collections.Concurrent;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for BottomBar.xaml
    /// </summary>
    public partial class BottomBar : UserControl
    {
        public BottomBar()
        {
            InitializeComponent();
        }
    }
}
