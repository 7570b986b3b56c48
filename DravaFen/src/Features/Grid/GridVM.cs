/*
 * Keeps SnapItems in step with the snap items of started previews and lays them out on a 12-unit
 * grid. When the preview collection or a preview's started state changes, the list is rebuilt on
 * the dispatcher, and only newly listed items with no position get a default cell. A user edit to
 * any item switches auto-align off, and switching it back on repositions every item and copies the
 * result into each preview's GridPosition.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Standard.Extensions;
using SoldeNia.WPF.Converters;
using SymeBex.Interfaces;
using SymeBex.SubCUI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
namespace DravaFen.Features.Grid;

public class GridVM : ObservableObject
{
    readonly IDispatcher dispatcher;
    bool isAutoAlign = true;

    public ObservableCollection<SnapItem> SnapItems { get; private set; } = new();

    public ObservableCollection<SnapPreviewVM> SnapPreviewVMs { get; } = new();

    public GridVM(IEnumerable<SnapPreviewVM> items, IDispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        // Subscribed before AddRange so the initial items also trigger the rebuild. Only the
        // previews passed here get IsStartedChanged and UserModified handlers; later additions do
        // not.
        SnapPreviewVMs.CollectionChanged += (_, __) => SnapPreviewVMs_CollectionChanged();
        SnapPreviewVMs.AddRange(items);
        foreach (var vm in items)
        {
            vm.IsStartedChanged += (_, __) => SnapPreviewVMs_CollectionChanged();
            vm.SnapItem.UserModified += (_, __) =>
            {
                IsAutoAlign = false;
            };
        }
        PropertyChanged += (_, e) =>
        {
            // Set raises PropertyChanged only on a change, so auto-align runs when the flag goes
            // from false to true, not when true is assigned again.
            if (e.PropertyName == nameof(IsAutoAlign) && IsAutoAlign)
            {
                AutoAlign();
            }
        };
    }

    public bool IsAutoAlign { get => isAutoAlign; set { _ = Set(ref isAutoAlign, value); } }

    public void AutoAlign()
    {
        foreach (var si in SnapItems)
        {
            SetDefaultPosition(si);
            var vm = SnapPreviewVMs.FirstOrDefault(v => v.SnapItem == si);
            if (vm != null)
            {
                vm.GridPosition = new Rect(si.Column, si.Row, si.ColumnSpan, si.RowSpan);
            }
        }
        RaisePropertyChanged(nameof(SnapItems));
    }

    /// <summary>
    /// An item at row 0, column 0 with spans of 1 or less counts as unplaced and receives a default
    /// position.
    /// </summary>
    bool HasPosition(SnapItem i) => i.Row != 0 || i.Column != 0 || i.RowSpan > 1 || i.ColumnSpan > 1;

    void SetDefaultPosition(SnapItem item)
    {
        // Placement follows the item's index in SnapItems, and the grid size comes from the item
        // count. For example, if the converters give 2 rows and 3 columns, spans are 4 wide and 6
        // high, and index 4 goes to row 6*(4/3)=6, column (4*4)%12=4.
        var index = Array.IndexOf(SnapItems.ToArray(), item, 0);
        var r = new CountToRows();
        var c = new CountToColumns();
        var rc = (int)r.Convert(SnapItems.Count(), null, null, null);
        var cc = (int)c.Convert(SnapItems.Count(), null, null, null);
        var colSpan = 12 / cc;
        var rowSpan = 12 / rc;
        item.Row = rowSpan * (index / cc);
        item.Column = (index * colSpan) % 12;
        item.RowSpan = rowSpan;
        item.ColumnSpan = colSpan;
    }

    void SnapPreviewVMs_CollectionChanged()
    {
        // Taken before the rebuild: started previews whose item was not already listed.
        var changed = SnapPreviewVMs
            .Where(p => p.Preview.IsStarted)
            .Select(p => p.SnapItem)
            .Except(SnapItems)
            .ToList();
        // A failed rebuild is written to the console and swallowed, and the placement below still
        // runs.
        try
        {
            dispatcher.Invoke(() =>
            {
                SnapItems.Clear();
                SnapItems.AddRange(SnapPreviewVMs
                    .Where(p => p.Preview?.IsStarted == true)
                    .Select(p => p.SnapItem));
            });
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }


        bool hasChanged = false;
        // Only new items that lack a position are placed; existing items keep theirs even though
        // the count, and so the default grid, may have changed, and preview GridPosition is not
        // updated here.
        foreach (var si in changed)
        {
            if (!HasPosition(si))
            {
                SetDefaultPosition(si);
                hasChanged = true;
            }
        }
        if (hasChanged)
        {

            RaisePropertyChanged(nameof(SnapItems));
        }
    }
}
