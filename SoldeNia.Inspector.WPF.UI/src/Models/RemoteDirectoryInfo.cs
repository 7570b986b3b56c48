/*
 * Models a remote directory tree in which each node knows its parent and builds its full path by
 * walking up the Parent chain, joining names with backslashes. SetSubdirectories sorts the
 * children by name and reparents each one to this node before syncing the observable child
 * collection, so paths computed afterwards come out under this node. Two comparers define
 * equality, either by name alone or by full path.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Inspector.WPF.UI.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace SoldeNia.Inspector.WPF.UI.Models
{
    public class RemoteDirectoryInfo : ObservableObject
    {
        #region ctors

        public RemoteDirectoryInfo()
        {
        }

        #endregion ctors

        #region props

        public string Name { get; set; } = "New Directory";
        public string Root { get; set; } = string.Empty;

        #endregion props

        #region methods

        /// <summary>
        /// dir is reparented even when a sibling with the same case-sensitive name already exists
        /// and dir is therefore not added.
        /// </summary>
        public void AddSubdirectory(RemoteDirectoryInfo dir)
        {
            dir.Parent = this;
            if (!SubDirectories.Any(d => d.Name == dir.Name))
            {
                SubDirectories.Add(dir);
            }
        }

        /// <summary>
        /// Recursive: a node with no parent starts from Root, otherwise from its parent's full
        /// path, and separators are trimmed from both ends at each step. With an unnamed top node
        /// (Name and Root both empty), a drive child "C:" gives "C:", and its child "Logs" gives
        /// "C:\Logs".
        /// </summary>
        public string GetFullPath()
        {
            var dir = Name.Trim('\\').Trim('/');
            
            return Parent == null ? 
                (Root.Trim('\\').Trim('/') + '\\' + dir).Trim('\\') :
                (Parent.GetFullPath() + '\\' + dir).Trim('\\');
        }

        public void SetSubdirectories(IEnumerable<RemoteDirectoryInfo> dirs)
        {
            var v = dirs.OrderBy(d => d.Name).ToList();
            v.ForEach(d => d.Parent = this);
            SubDirectories.MakeEqualTo(v);
            RaisePropertyChanged(nameof(SubDirectories));
        }

        public void SetSubdirectories(IEnumerable<string> dirs)
        {
            var v = dirs.OrderBy(d => d).Select(d => new RemoteDirectoryInfo
            {
                Name = d,
                Parent = this
            });
            SubDirectories.MakeEqualTo(v);
            RaisePropertyChanged(nameof(SubDirectories));
            SetSubdirectories(v);
        }

        #endregion methods

        public string FullName => GetFullPath();

        public bool IsExpanded { get; set; } = false;

        public RemoteDirectoryInfo Parent { get; set; } = null;

        /// <summary>
        /// For a parentless node, this removes "\" plus Name from FullName. For example, Root
        /// "C:\Data" and Name "Logs" give the full name "C:\Data\Logs", so the result is "C:\Data".
        /// </summary>
        public string ParentFullName => Parent == null ?
            FullName.Replace("\\" + Name, string.Empty) :
            Parent.FullName;
            
        public ObservableCollection<RemoteDirectoryInfo> SubDirectories { get; } = new ObservableCollection<RemoteDirectoryInfo>();
    }

    public class RemoteDirectoryInfoNameComparer : IEqualityComparer<RemoteDirectoryInfo>
    {
        public bool Equals(RemoteDirectoryInfo x, RemoteDirectoryInfo y) => x?.Name == y?.Name;

        public int GetHashCode([DisallowNull] RemoteDirectoryInfo obj) => obj.Name?.GetHashCode() ?? 0;
    }

    public class RemoteDirectoryInfoPathComparer : IEqualityComparer<RemoteDirectoryInfo>
    {
        public bool Equals(RemoteDirectoryInfo x, RemoteDirectoryInfo y) => x?.GetFullPath() == y?.GetFullPath();

        public int GetHashCode([DisallowNull] RemoteDirectoryInfo obj) => obj.GetFullPath().GetHashCode();
    }
}
