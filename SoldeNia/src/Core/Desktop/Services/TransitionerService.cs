/*
 * Tracks the current and default slide index for a slide transitioner view and exposes navigation
 * commands, each created once on first access. Changing either index raises PropertyChanged and
 * then the same SlideIndexChanged event, carrying the new value of whichever index changed.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MaterialDesignThemes.Wpf.Transitions;

namespace SoldeNia.Core.Desktop.Services;

public class TransitionerService : ObservableObject
{
    private int activeSlideIndex = 0;
    private int defaultSlideIndex = 0;
    private RelayCommand<int> gotoSlideCmd;

    private RelayCommand moveDefaultCmd;

    private RelayCommand moveFirstCmd;

    private RelayCommand moveLastCmd;

    private RelayCommand moveNextCmd;
    private RelayCommand moveSkipCmd;

    private RelayCommand movePreviousCmd;

    public event EventHandler<int> SlideIndexChanged;

    public int ActiveSlideIndex
    {
        get => activeSlideIndex;
        set
        {
            if (Set(ref activeSlideIndex, value)) SlideIndexChanged?.Invoke(this, value);
        }
    }

    public int DefaultSlideIndex
    {
        get => defaultSlideIndex;
        set
        {
            if (Set(ref defaultSlideIndex, value)) SlideIndexChanged?.Invoke(this, value);
        }
    }

    public RelayCommand<int> GotoSlideCmd => gotoSlideCmd
        ?? (gotoSlideCmd = new RelayCommand<int>((i) => { ActiveSlideIndex = i; }));

    /// <summary>
    /// First and last go through the Material Design transitioner's routed commands with no
    /// parameter or target, instead of changing ActiveSlideIndex.
    /// </summary>
    public RelayCommand MoveFirstCmd => moveFirstCmd
        ?? (moveFirstCmd = new RelayCommand(() => { Transitioner.MoveFirstCommand.Execute(null, null); }));

    public RelayCommand MoveDefaultCmd => moveDefaultCmd
        ?? (moveDefaultCmd = new RelayCommand(() => { ActiveSlideIndex = DefaultSlideIndex; }));

    public RelayCommand MoveLastCmd => moveLastCmd
        ?? (moveLastCmd = new RelayCommand(() => { Transitioner.MoveLastCommand.Execute(null, null); }));

    /// <summary>
    /// Next, skip and previous shift the index by 1, 2 and -1 with no bounds check, so MovePrevious
    /// from 0 gives -1.
    /// </summary>
    public RelayCommand MoveNextCmd => moveNextCmd ?? (moveNextCmd = new RelayCommand(() => { ActiveSlideIndex++; }));

    public RelayCommand MoveSkipCmd => moveSkipCmd ?? (moveSkipCmd = new RelayCommand(() => { ActiveSlideIndex += 2; }));

    public RelayCommand MovePreviousCmd => movePreviousCmd
        ?? (movePreviousCmd = new RelayCommand(() => { ActiveSlideIndex--; }));
}
