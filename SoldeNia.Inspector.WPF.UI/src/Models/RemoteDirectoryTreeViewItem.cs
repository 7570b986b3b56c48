/*
 * Wraps a RemoteDirectoryInfo for a tree view, adding bindable expansion and selection state and
 * mirroring the model's children with a parallel collection of items. The constructor wraps the
 * existing children recursively. Both SetSubdirectories overloads sync the item collection first
 * and then pass the same directory objects to the model, so item children and model children refer
 * to the same nodes.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Inspector.WPF.UI.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SoldeNia.Inspector.WPF.UI.Models
{
    public class RemoteDirectoryTreeViewItem : ObservableObject
    {
        #region ctors
        /// <summary>
        /// Creating an item for a node that already has children builds the whole subtree at once,
        /// one item for each existing model node.
        /// </summary>
        public RemoteDirectoryTreeViewItem(RemoteDirectoryInfo dir)
        {
            Directory = dir;

            var subs = dir.SubDirectories.Select(d => new RemoteDirectoryTreeViewItem(d));
            SubDirectories.AddRange(subs);
        }

        #endregion ctors

        #region fields

        private RemoteDirectoryInfo directory;
        private bool isExpanded;
        private bool isSelected;

        #endregion fields

        #region props

        public RemoteDirectoryInfo Directory
        {
            get { return directory; }
            set { Set(ref directory, value); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { Set(ref isExpanded, value); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        public ObservableCollection<RemoteDirectoryTreeViewItem> SubDirectories { get; } = new ObservableCollection<RemoteDirectoryTreeViewItem>();

        #endregion props

        #region methods

        /// <summary>
        /// Items are ordered by directory name and reparented to this item's directory before both
        /// collections are synced. The model receives the unsorted input and sorts it again itself.
        /// </summary>
        public void SetSubdirectories(IEnumerable<RemoteDirectoryTreeViewItem> dirs)
        {
            var v = dirs.OrderBy(d => d.Directory.Name).ToList();
            v.ForEach(d => d.Directory.Parent = Directory);
            SubDirectories.MakeEqualTo(v); //every SubDirectories <=> one in Directory.SubDirectories
            RaisePropertyChanged(nameof(SubDirectories));
            Directory.SetSubdirectories(dirs.Select(d => d.Directory));
        }

        public void SetSubdirectories(IEnumerable<string> dirs)
        {
            // v is built once, so the items and the model's children share the same directory
            // objects.
            var v = dirs.OrderBy(d => d).Select(d => new RemoteDirectoryTreeViewItem(new RemoteDirectoryInfo
            {
                Name = d,
                Parent = Directory
            })).ToList();
            SubDirectories.MakeEqualTo(v);
            RaisePropertyChanged(nameof(SubDirectories));
            Directory.SetSubdirectories(v.Select(d => d.Directory));
        }

        /// <summary>
        /// Returns the wrapped directory's full path text, such as "C:\Logs".
        /// </summary>
        public override string ToString()
        {
            return Directory.GetFullPath();
        }

        #endregion methods
    }

    /// <summary>
    /// Items match when their directories have the same case-sensitive name, so this compares
    /// siblings rather than paths. Two null items are equal.
    /// </summary>
    public class RemoteDirectoryTreeViewItemComparer : IEqualityComparer<RemoteDirectoryTreeViewItem>
    {
        public bool Equals(RemoteDirectoryTreeViewItem x, RemoteDirectoryTreeViewItem y)
        {
            return x?.Directory.Name == y?.Directory.Name;
        }

        public int GetHashCode([DisallowNull] RemoteDirectoryTreeViewItem obj)
        {
            return obj.Directory?.Name?.GetHashCode() ?? 0;
        }
    }
}
