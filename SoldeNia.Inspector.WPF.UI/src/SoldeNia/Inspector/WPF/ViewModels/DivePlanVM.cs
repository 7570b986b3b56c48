/*
 * Drives a directory picker over a remote file system. It starts from an unnamed root that lists
 * drives, loads a node's children when that node is selected, and can create directories or
 * re-root the tree at the current selection. Every change of Selected passes the selected node's
 * full path to the inspection directory service, so both choosing a directory and
 * creating-and-selecting one feed that service. Listings arrive from the directory service as
 * plain names and are turned into RemoteDirectoryInfo models and tree items.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Inspector.WPF.UI.Extensions;
using SoldeNia.Inspector.WPF.UI.Interfaces;
using SoldeNia.Inspector.WPF.UI.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.Inspector.WPF.ViewModels
{
    public class DivePlanVM : ObservableObject
    {
        #region ctors

        /// <summary>
        /// The root has no parent and an empty name, which makes the first Refresh list drives
        /// rather than a folder. Refresh is started without being awaited, so the list fills in
        /// later.
        /// </summary>
        public DivePlanVM(
            SoldeNia.Inspector.WPF.UI.Interfaces.IDirectoryService directoryService,
            SoldeNia.Inspector.WPF.UI.Interfaces.IInspectionDirectoryService recordingService)
        {
            this.directoryService = directoryService ?? throw new System.ArgumentNullException(nameof(directoryService));
            this.recordingService = recordingService ?? throw new System.ArgumentNullException(nameof(recordingService));

            Root = new RemoteDirectoryInfo
            {
                Name = string.Empty,
                Parent = null
            };

            Refresh();
        }

        #endregion ctors

        #region fields

        readonly SoldeNia.Inspector.WPF.UI.Interfaces.IDirectoryService directoryService;
        readonly SoldeNia.Inspector.WPF.UI.Interfaces.IInspectionDirectoryService recordingService;

        RelayCommand<string> createDirectoryAndSelectCmd = null;
        RelayCommand<string> createDirectoryCmd = null;
        private RelayCommand initializeCmd;
        private bool isRefreshing = false;
        private RelayCommand refreshCmd = null;
        private RelayCommand setRootCmd = null;
        private RemoteDirectoryInfo root;
        private RelayCommand<RemoteDirectoryTreeViewItem> selectDirectoryCmd = null;
        private RemoteDirectoryTreeViewItem selected;

        #endregion fields

        #region props

        /// <summary>
        /// Takes a full path, creates it, and then selects a new item named after the path's last
        /// segment (new DirectoryInfo(d).Name, so "C:\Data\New" gives "New"). The new item's Parent
        /// is read before Selected is reassigned, so it is the previously selected directory.
        /// </summary>
        public RelayCommand<string> CreateDirectoryAndSelectCmd
        {
            get
            {
                return createDirectoryAndSelectCmd ??
                    (createDirectoryAndSelectCmd = new RelayCommand<string>(async (d) =>
                    {
                        var dir = new System.IO.DirectoryInfo(d); //get name
                        await directoryService.CreateDirectoryAsync(d);
                        Selected.IsExpanded = true; //expand parent
                        Selected = new RemoteDirectoryTreeViewItem(new RemoteDirectoryInfo
                        {
                            Name = dir.Name,
                            Parent = Selected.Directory
                        });
                        Selected.IsSelected = true; //select child
                    }, (_) => Selected != null));
            }
        }

        /// <summary>
        /// Takes a single name and creates it under the selection, so "C:\Data" and "New" give
        /// "C:\Data/New". It then re-reads the selection's children so the new folder appears in
        /// its sorted position.
        /// </summary>
        public RelayCommand<string> CreateDirectoryCmd
        {
            get
            {
                return createDirectoryCmd ??
                    (createDirectoryCmd = new RelayCommand<string>(async (d) =>
                    {
                        if (Selected != null)
                        {
                            var path = Selected.Directory.FullName + '/' + d;
                            await directoryService.CreateDirectoryAsync(path);
                            var subdirs = await directoryService.GetDirectoriesAsync(Selected.Directory.FullName);
                            Selected.SetSubdirectories(subdirs);
                        }
                    }, (_) => Selected != null));
            }
        }

        public bool IsRefreshing
        {
            get
            {
                return isRefreshing;
            }

            private set
            {
                Set(ref isRefreshing, value);
            }
        }

        public RelayCommand RefreshCmd
        {
            get
            {
                return refreshCmd ??
                    (refreshCmd = new RelayCommand(async () => await Refresh()));
            }
        }

        /// <summary>
        /// The selected directory becomes the new root. Every node reached through the tree has a
        /// parent, so Refresh then lists that directory's children instead of drives.
        /// </summary>
        public RelayCommand SetRootCmd
        {
            get
            {
                return setRootCmd ??
                    (setRootCmd = new RelayCommand(() =>
                    {
                        Root = Selected.Directory;
                        Refresh();
                    }, () => Selected != null));
            }
        }

        public RemoteDirectoryInfo Root
        {
            get { return root; }
            set { Set(ref root, value); }
        }

        /// <summary>
        /// Loads children lazily. Selecting an item sets Selected, which notifies the inspection
        /// directory service, then fetches the item's child names by full path, replaces its
        /// children and expands it. A null item is ignored.
        /// </summary>
        public RelayCommand<RemoteDirectoryTreeViewItem> SelectDirectoryCmd
        {
            get
            {
                return selectDirectoryCmd ??
                    (selectDirectoryCmd = new RelayCommand<RemoteDirectoryTreeViewItem>(async (i) =>
                    {
                        if (i == null)
                        {
                            return;
                        }

                        Selected = i;
                        var dirs = await directoryService.GetDirectoriesAsync(i.Directory.FullName);
                        Selected.SetSubdirectories(dirs);
                        Selected.IsExpanded = true;
                    }));
            }
        }

        public RemoteDirectoryTreeViewItem Selected
        {
            get { return selected; }
            set
            {
                // MvvmLight's Set returns true only when the value actually changes, so
                // reselecting the same item sends nothing to the recording service.
                if (Set(ref selected, value))
                {
                    recordingService.SetInspectionDirectoryAsync(Selected.Directory.FullName);
                }
            }
        }

        public ObservableCollection<RemoteDirectoryTreeViewItem> Directories { get; } = new ObservableCollection<RemoteDirectoryTreeViewItem>();

        #endregion props

        #region methods

        /// <summary>
        /// Works in two modes: with a parentless root the tree shows drives, otherwise it shows the
        /// children of Root's full path. In both cases Root's own child list is rebuilt before the
        /// top-level Directories items are synced.
        /// </summary>
        private async System.Threading.Tasks.Task Refresh()
        {
            if (Root.Parent == null)
            {
                var drives = (await directoryService.GetAllDrives()).Select(d => new RemoteDirectoryInfo
                {
                    Name = d,
                    Parent = Root
                });

                Root.SetSubdirectories(drives);
                Directories.MakeEqualTo(drives.Select(d => new RemoteDirectoryTreeViewItem(d)));
            }
            else
            {
                Root.SetSubdirectories(await directoryService.GetDirectoriesAsync(Root.FullName));
                Directories.MakeEqualTo(Root.SubDirectories.Select(d => new RemoteDirectoryTreeViewItem(d)));
            }
        }

        #endregion methods
    }
}
