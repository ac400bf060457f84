/*
 * Keeps a list view (downloadList) and a tile view (tileVideoItems) that show the same
 * DownloadTaskViewModel items, with the same selection in both. Each selection change is also
 * copied into the DownloadTabViewModel's SelectedTasks. The list sorts by the clicked column
 * header and marks that header with a SortAdorner. Column widths go to ApplicationSettings under
 * keys built from header names with their digits stripped, through properties that share those
 * keys. The chosen output conversion profile is restored at construction, and a new choice is
 * saved and announced through OutputProfileChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Linq;
using VD.Core.Utils;
using VDownloader.UI.utils;
using VDownloaderUI.Controls;
using VD.Core.VideoConversion;
using VD.Core;
using System.Collections.Specialized;
using VDownloader.UI.ViewModel;
using VD.Core.Settings;
using System.Windows.Threading;
using System.Collections.Generic;
using VD.Core.Tasks;
using System.Runtime.CompilerServices;

namespace VDownloader.UI {
    /// <summary>
    /// Interaction logic for DownloadPanel.xaml
    /// </summary>
    public partial class DownloadPanel : UserControl {
        /// <summary>
        /// Raised by outputProfilesControl_SelectionMade only after the new profile identity has
        /// been saved, with this panel as sender.
        /// </summary>
        public event EventHandler OutputProfileChanged;

        /// <summary>
        /// The sort arrow on the header that currently drives sorting. It is null, like
        /// _CurSortCol, until HeaderClick first runs.
        /// </summary>
        SortAdorner _CurAdorner;
        GridViewColumnHeader _CurSortCol;

        public DownloadPanel() {
            this.InitializeComponent();
            // The starting order is highest Task.PriorityIndex first, until a header click
            // replaces it.
            downloadList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Task.PriorityIndex", ListSortDirection.Descending));

            tileVideoItems.InputBindings.Add(new KeyBinding(ApplicationCommands.SelectAll, new KeyGesture(Key.A, ModifierKeys.Control)));
            tileVideoItems.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (_sender, _e) => { this.tileVideoItems.SelectAll(); }));
            // Shift+Down grows the selection and Shift+Up shrinks it, by way of the two command
            // properties below.
            tileVideoItems.InputBindings.Add(new KeyBinding(SelectNextCommand, new KeyGesture(Key.Down, ModifierKeys.Shift)));
            tileVideoItems.InputBindings.Add(new KeyBinding(DeselectPrevCommand, new KeyGesture(Key.Up, ModifierKeys.Shift)));

            this.outputProfilesControl.ItemsSource = ConversionProfileManager.Instance.Groups;
            // An empty saved identity falls back to the default profile before the search below.
            if (string.IsNullOrEmpty(ApplicationSettings.Instance.ConversionProfileIdentify))
                ApplicationSettings.Instance.ConversionProfileIdentify = ConversionProfileManager.DEFAULT_PROFILE_ID;

            ProfileGroup profileGroup = this.outputProfilesControl.Search(ApplicationSettings.Instance.ConversionProfileIdentify);
            // A saved identity that no longer matches any group is reset to the default, and the
            // search is run again.
            if (profileGroup == null) {
                ApplicationSettings.Instance.ConversionProfileIdentify = ConversionProfileManager.DEFAULT_PROFILE_ID;
                profileGroup = this.outputProfilesControl.Search(ApplicationSettings.Instance.ConversionProfileIdentify);
            }

            this.outputProfilesControl.SelectedItem = profileGroup;
            // DataContext follows SelectedItem so the control's own bindings show the chosen
            // group. Every place that sets SelectedItem repeats this pairing.
            this.outputProfilesControl.DataContext = this.outputProfilesControl.SelectedItem;


            TaskManager.Instance.TaskListChanged += Instance_TaskListChanged;

            // The saved widths, under the names of the width properties below.
            foreach (GridViewColumn column in grdDownloadList.Columns) {
                // The settings key is the header name without digits, for example
                // "VideoColumnVisible2" becomes "VideoColumnVisible". A stored width of 0 or less
                // leaves the width set in XAML.
                int width = ApplicationSettings.Instance.GetColumnWidth(new string(((FrameworkElement)column.Header).Name.Where(x => !char.IsDigit(x)).ToArray()));
                if (width > 0)
                    column.Width = width;
            }
        }

        // The column widths that GVColumnHeader_PreviewMouseLeftButtonUp writes, kept in the settings.
        public int PriorityIndexColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int HelpColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int IconColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int VideoColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int ProgressColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int EtaColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int StatusInfoColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int OriginalFileSize { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int VideoLengthColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int OutputFormatColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int CreatedColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int FileNameColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int FolderPathColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int FilePathColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int VideoBitrateColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int WidthColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int HeightColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int AudioCodecColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int SampleRateColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }
        public int AudioBitrateColumnVisible { get { return GetColumnWidth(); } set { SetColumnWidth(value); } }

        /// <summary>
        /// CallerMemberName makes the key the calling property's name, so the VideoColumnVisible
        /// getter reads the key "VideoColumnVisible".
        /// </summary>
        private int GetColumnWidth([CallerMemberName] string name = null) {
            return ApplicationSettings.Instance.GetColumnWidth(name);
        }

        /// <summary>
        /// Writes under the calling property's name, the same key that GetColumnWidth and the
        /// constructor read.
        /// </summary>
        private void SetColumnWidth(int width, [CallerMemberName] string name = null) {
            ApplicationSettings.Instance.SetColumnWidth(name, width);
        }

        void Instance_TaskListChanged(object sender, NotifyCollectionChangedEventArgs e) {
        }

        /// <summary>
        /// The getter restores an empty selection from the saved identity before returning it. The
        /// "as" cast gives null if the selected item is not a ProfileGroup.
        /// </summary>
        public ProfileGroup SelectedOutputProfile {
            get {
                if (this.outputProfilesControl.SelectedItem == null) {
                    this.outputProfilesControl.SelectedItem = UIHelper.GetProfileSafely(this.outputProfilesControl, ApplicationSettings.Instance.ConversionProfileIdentify);
                    this.outputProfilesControl.DataContext = this.outputProfilesControl.SelectedItem;
                }
                return this.outputProfilesControl.SelectedItem as ProfileGroup;
            }
            set {
                this.outputProfilesControl.SelectedItem = value;
                this.outputProfilesControl.DataContext = this.outputProfilesControl.SelectedItem;
            }
        }

        /// <summary>
        /// Each read builds a new RelayCommand whose can-execute test is always true.
        /// </summary>
        private ICommand SelectNextCommand {
            get {
                return new RelayCommand(param => this.ExecuteSelectNextCommand(param), param => true);
            }
        }

        public ICommand DeselectPrevCommand {
            get {
                return new RelayCommand(param => this.ExecuteDeselectPrevCommand(param), param => true);
            }
        }

        /// <summary>
        /// Shift+Up removes the most recently selected task. With fewer than two tasks selected it
        /// does nothing, so one selected task always stays.
        /// </summary>
        void ExecuteDeselectPrevCommand(object param) {
            DownloadTabViewModel downloadTabViewModel = (DownloadTabViewModel)this.DataContext;

            if (downloadTabViewModel.SelectedTasks.Count < 2)
                return;

            // The last task is captured before the view model deselects it, so it can still be
            // removed from both controls afterwards. For example, with [A, B, C] selected, C is
            // removed from both views.
            DownloadTaskViewModel lastSelectedTask = downloadTabViewModel.SelectedTasks[downloadTabViewModel.SelectedTasks.Count - 1];

            downloadTabViewModel.ExecuteDeselectPreviousCommand(param);

            this.tileVideoItems.SelectedItems.Remove(lastSelectedTask);
            this.downloadList.SelectedItems.Remove(lastSelectedTask);
        }

        /// <summary>
        /// Shift+Down lets the view model extend the selection first, then adds its newest
        /// SelectedTasks entry to both controls. If one task or none is selected afterwards, the
        /// views are not changed.
        /// </summary>
        void ExecuteSelectNextCommand(object param) {
            DownloadTabViewModel downloadTabViewModel = (DownloadTabViewModel)this.DataContext;

            downloadTabViewModel.ExecuteSelectNextCommand(param);

            if (downloadTabViewModel.SelectedTasks.Count > 1) {
                DownloadTaskViewModel lastSelectedTask = downloadTabViewModel.SelectedTasks[downloadTabViewModel.SelectedTasks.Count - 1];

                this.tileVideoItems.SelectedItems.Add(lastSelectedTask);
                this.downloadList.SelectedItems.Add(lastSelectedTask);
            }
        }

        /// <summary>
        /// Stays true while doSync copies a selection. downloadList_SelectionChanged then ignores
        /// the selection events that the copying itself raises, rather than copying back.
        /// </summary>
        private bool inSync = false;

        private void doSync(object selector1, object selector2) {
            inSync = true;
            // Either argument may be a ListView or a ListBox, so each is cast to whichever type it
            // matches.
            var selectitem = (selector1 as ListView == null) ? (selector1 as ListBox).SelectedItems : (selector1 as ListView).SelectedItems;
            var sel2 = selector2 as ListView == null ? selector2 as ListBox : selector2 as ListView;
            // Clearing before re-adding leaves the target with exactly the source's selection, not
            // a merge of the two.
            sel2.SelectedItems.Clear();
            foreach (var item in selectitem) {
                sel2.SelectedItems.Add(item);
            }

            inSync = false;
        }

        /// <summary>
        /// Runs on mouse-up over a header, for example after a column resize. It stores the
        /// column's current width through the property whose name is the header name without
        /// digits, so the value lands in settings by way of SetColumnWidth.
        /// </summary>
        private void GVColumnHeader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            try {
                // The cast to int below drops the fraction, so 120.7 is stored as 120.
                var value = (sender as System.Windows.Controls.GridViewColumnHeader).Column.ActualWidth;
                var nameProperty = (sender as System.Windows.Controls.GridViewColumnHeader).Name;
                nameProperty = new string(nameProperty.Where(x => !char.IsDigit(x)).ToArray());
                var property = this.GetType().GetProperty(nameProperty);
                try {
                    // A header with no matching property makes this lookup fail. The inner catch
                    // swallows that and nothing is stored.
                    if (System.ComponentModel.TypeDescriptor.GetProperties(this)[nameProperty].Name == nameProperty)
                        property.SetValue(this, (int)value, null);
                } catch { }
            } catch { }
        }

        /// <summary>
        /// The header's Tag holds the property path to sort by. Clicking the current header while
        /// it is ascending switches it to descending. Every other click sorts ascending, so
        /// repeated clicks on the same header alternate: ascending, descending, ascending.
        /// </summary>
        private void HeaderClick(object sender, RoutedEventArgs e) {
            GridViewColumnHeader currentHeader = sender as GridViewColumnHeader;
            string headerClicked = currentHeader.Tag as string;
            if (_CurSortCol != null) {
                // The old arrow and sort are removed before the direction test, but _CurAdorner
                // still holds the old direction for that test.
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                this.downloadList.Items.SortDescriptions.Clear();
            }

            var newSortDir = System.ComponentModel.ListSortDirection.Ascending;

            //--- same header is clicked.
            if (_CurSortCol == currentHeader && _CurAdorner.Direction == newSortDir)
                newSortDir = ListSortDirection.Descending;

            _CurSortCol = currentHeader;
            _CurAdorner = new SortAdorner(_CurSortCol, newSortDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            this.downloadList.Items.SortDescriptions.Clear();
            this.downloadList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(headerClicked, newSortDir));

            // Rows that tie on the clicked column are ordered by Task.PriorityIndex, lowest first.
            // No second key is added when the clicked Tag is "PriorityIndex".
            if (headerClicked != "PriorityIndex")
                this.downloadList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Task.PriorityIndex", ListSortDirection.Ascending));

        }

        /// <summary>
        /// Handles selection changes from both views, told apart by the sender's Name. It removes
        /// deselected items from SelectedTasks and adds newly selected ones without duplicates.
        /// Then it mirrors the whole selection of the sending view into the other view.
        /// </summary>
        private void downloadList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Events raised by doSync's own copying stop here.
            if (inSync) return;
            var selector = sender is System.Windows.Controls.ListView ? ((System.Windows.Controls.ListView)sender).Name : ((System.Windows.Controls.ListBox)sender).Name;
            DownloadTabViewModel downloadTabViewModel = (DownloadTabViewModel)this.DataContext;

            if (downloadTabViewModel == null)
                return;
            foreach (var item in e.RemovedItems) {
                var taskvm = item as DownloadTaskViewModel;
                if (downloadTabViewModel.SelectedTasks.Contains(taskvm)) {
                    try {
                        downloadTabViewModel.SelectedTasks.Remove(taskvm);
                    } catch { }
                }
            }
            foreach (var item in e.AddedItems) {
                var taskvm = item as DownloadTaskViewModel;
                if (!downloadTabViewModel.SelectedTasks.Contains(taskvm))
                    downloadTabViewModel.SelectedTasks.Add(taskvm);
            }

            switch (selector) {
                case "tileVideoItems":
                    if (this.tileVideoItems.SelectedItems != this.downloadList.SelectedItems) {
                        doSync(tileVideoItems, downloadList);
                    }
                    break;

                case "downloadList":
                    if (this.downloadList.SelectedItems != this.tileVideoItems.SelectedItems) {
                        doSync(downloadList, tileVideoItems);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Tracks the popup state so the drop-down button works as a toggle. The action buttons
        /// reset it to false whenever they close the popup, so the next drop-down click opens it.
        /// </summary>
        private Boolean isPopupOpen = false;
        private void btnDropDown_Click(object sender, RoutedEventArgs e) {
            this.dropDownPopup.IsOpen = !isPopupOpen;
            isPopupOpen = !isPopupOpen;
        }

        /// <summary>
        /// Each action button closes the popup and then passes its own MainActionOptions value to
        /// the view model.
        /// </summary>
        private void btnActionDownload_Click(object sender, RoutedEventArgs e) {
            this.dropDownPopup.IsOpen = false;
            isPopupOpen = false;
            ((DownloadTabViewModel)this.DataContext).ExecuteSelectMainActionCommand(MainActionOptions.DOWNLOAD);
        }

        private void btnActionDownloadPlaylist_Click(object sender, RoutedEventArgs e) {
            this.dropDownPopup.IsOpen = false;
            isPopupOpen = false;
            ((DownloadTabViewModel)this.DataContext).ExecuteSelectMainActionCommand(MainActionOptions.DOWNLOAD_PLAYLIST);
        }

        private void btnActionFlash_Click(object sender, RoutedEventArgs e) {
            this.dropDownPopup.IsOpen = false;
            isPopupOpen = false;
            ((DownloadTabViewModel)this.DataContext).ExecuteSelectMainActionCommand(MainActionOptions.FLASH_DOWNLOAD);
        }

        /// <summary>
        /// Rebinds the control to the picked group and gives the view model the matching conversion
        /// profile. It then stores and saves the group's identity, and only after that raises
        /// OutputProfileChanged.
        /// </summary>
        private void outputProfilesControl_SelectionMade(object sender, EventArgs e) {
            this.outputProfilesControl.DataContext = this.outputProfilesControl.SelectedItem;
            ((DownloadTabViewModel)this.DataContext).ConversionProfile = ConversionProfileManager.Instance.FromProfileGroup((ProfileGroup)this.outputProfilesControl.SelectedItem);
            ApplicationSettings.Instance.ConversionProfileIdentify = ((ProfileGroup)this.outputProfilesControl.SelectedItem).Identity;

            ApplicationSettings.Instance.Save();

            if (OutputProfileChanged != null)
                OutputProfileChanged(this, new EventArgs());
        }

        private void cmbUrls_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // A mouse-up anywhere on the URL box moves keyboard focus into it.
            this.cmbUrls.Focus();
        }

        private void tileVideoItems_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // On a double-click in the tile view, the view gives up mouse capture.
            this.tileVideoItems.ReleaseMouseCapture();
        }
    }
}
