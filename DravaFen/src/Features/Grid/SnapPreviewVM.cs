/*
 * Wraps one channel's live preview in a snap grid item and keeps its grid placement as a persisted
 * Rect. The preferred constructor builds the WPF item and preview control through the dispatcher,
 * ties the preview title to the channel name, copies item moves into GridPosition and relays the
 * preview's start state. ApplySettingsAsync places the item from a saved clone's Rect.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Channels;
using SymeBex.Attributes;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Controls;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI.Controls;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaFen.Features.Grid;

[Obfuscation(Exclude = true)]
public class SnapPreviewVM : ObservableObject, ISetting, IId
{
    private Rect gridPosition;
    private SnapItem snapItem;

    [JsonConstructor]
    public SnapPreviewVM(int id)
    {
        this.Id = id;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="SnapPreviewVM" /> class.
    /// </summary>
    /// <param name="id">The channel identifier.</param>
    [PreferredConstructor]
    public SnapPreviewVM(int id, ChannelNameVM channelNameVM, PreviewVM preview, IDispatcher dispatcher) : this(id)
    {
        this.Preview = preview;

        // WPF controls belong to the thread that creates them, so the item and preview are built
        // through the dispatcher.
        dispatcher.Invoke(() =>
        {
            this.SnapItem = new SnapItem { BorderBrush = (Brush)new BrushConverter().ConvertFromString("#66888888"), BorderThickness = new Thickness(2) };
            Preview mainPreview = new Preview { Title = channelNameVM.ChannelName, HeaderGradientHeight = 30, Margin = new Thickness(0), ShowEnhancementButtons = false, ShowFullscreen = false, DataContext = preview };
            this.SnapItem.Content = mainPreview;

            // Keeps the header title matching the channel name after renames.
            channelNameVM.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ChannelNameVM.ChannelName))
                {
                    mainPreview.Title = channelNameVM.ChannelName;
                }
            };
        });

        // Moves made in the grid flow back into GridPosition, the only layout value saved, since
        // Preview and SnapItem are excluded from JSON.
        this.SnapItem.PositionUpdated += (_, e) => this.GridPosition = e;

        this.Preview.IsStartedChanged += (s, e) => this.IsStartedChanged?.Invoke(s, e);
    }

    public event EventHandler<bool?> IsStartedChanged;

    public Rect GridPosition { get => this.gridPosition; set => this.Set(nameof(this.GridPosition), ref this.gridPosition, value); }

    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore]
    public PreviewVM Preview { get; private set; }

    [JsonIgnore]
    public SnapItem SnapItem { get => this.snapItem; set => this.Set(nameof(this.SnapItem), ref this.snapItem, value); }

    /// <summary>
    ///     Applies the settings async.
    /// </summary>
    /// <param name="clone">The clone.</param>
    public async Task ApplySettingsAsync(object clone)
    {
        // The cast throws if clone is not a SnapPreviewVM.
        SnapPreviewVM snapPreviewVMClone = (SnapPreviewVM)clone;
        this.GridPosition = snapPreviewVMClone.GridPosition;
        // Rect maps to cells: Top to row, Left to column, Height and Width to spans, truncated
        // toward zero, with spans at least 1; Left 2.7, Top 1, Width 0, Height 3 gives column 2,
        // row 1, column span 1, row span 3.
        this.SnapItem.Row = (int)snapPreviewVMClone.GridPosition.Top;
        this.SnapItem.Column = (int)snapPreviewVMClone.GridPosition.Left;
        this.SnapItem.RowSpan = Math.Max((int)snapPreviewVMClone.GridPosition.Height, 1);
        this.SnapItem.ColumnSpan = Math.Max((int)snapPreviewVMClone.GridPosition.Width, 1);
    }
}
