// Stand-in for the material design themes package: what a DialogHost's DialogOpened event carries.
using System;

namespace MaterialDesignThemes.Wpf
{
    public class DialogOpenedEventArgs : EventArgs
    {
    }
}
