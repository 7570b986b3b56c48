/*
 * Holds a bindable flag for whether the settings view is visible; ShowSettingsCmd sets it to its
 * boolean parameter, so one command both opens and closes it.
 */
using SoldeNia.Core.Interfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows;

namespace DravaFen.Features.SettingsWindow;

public class SettingsWindowService : ObservableObject
{
    private bool isVisible;
    public bool IsVisible
    {
        get => isVisible;
        set => Set(ref isVisible, value);
    }

    private RelayCommand<bool> showSettingsCmd;
    public RelayCommand<bool> ShowSettingsCmd => showSettingsCmd ??= new RelayCommand<bool>(e => IsVisible = e);
}
