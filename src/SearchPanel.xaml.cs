/*
 * Code-behind for the search results panel, which shows the same items in two lists (boxVideoItems
 * and gridVideoItems) and keeps their selections matched with the SearchPanelViewModel in
 * DataContext. A selection change in either list is copied into the view model's SelectedItems,
 * updates the add-feed caption for feed search types, and is then mirrored into the other list
 * under the inSync guard. Shift+Down and Shift+Up extend or shrink the selection through the view
 * model, and the newest item is then pushed into both lists. The panel also drives the
 * output-profile picker, persisting the chosen profile and raising OutputProfileChanged, and it
 * manages the action drop-down popup and the site combo box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VD.Core.Instrumentation;
using VD.Core;
using VD.Core.Settings;
using VD.Core.VideoConversion;
using WPFLocalization;
using VDownloader.UI.ViewModel;
using WPFMessageBox;
using VDownloader.UI.utils;
using VD.Core.Video.Search;

namespace VDownloader.UI
{
    /// <summary>
    /// Interaction logic for SearchPanel.xaml
    /// </summary>
    public partial class SearchPanel : UserControl
    {
        /// <summary>
        /// Set only while doSync copies a selection, so SelectionChanged events raised by that copy
        /// return at once instead of syncing back.
        /// </summary>
        private bool inSync;
        /// <summary>
        /// The panel tracks the popup state here itself; btnDropDown_Click toggles from this flag,
        /// not from dropDownPopup.IsOpen.
        /// </summary>
        private bool isPopupOpen;
        public event EventHandler OutputProfileChanged;
        public SearchPanel()
        {
            InitializeComponent();

            boxVideoItems.InputBindings.Add(new KeyBinding(ApplicationCommands.SelectAll, Key.A, ModifierKeys.Control));
            boxVideoItems.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, delegate(object _sender, ExecutedRoutedEventArgs _e)
            {
                boxVideoItems.SelectAll();
            }));

            // Each command getter builds a new RelayCommand, so these bindings keep the instances
            // created here.
            boxVideoItems.InputBindings.Add(new KeyBinding(SelectNextCommand, Key.Down, ModifierKeys.Shift));
            boxVideoItems.InputBindings.Add(new KeyBinding(DeselectPrevCommand, Key.Up, ModifierKeys.Shift));

            outputProfilesControl.ItemsSource = ConversionProfileManager.Instance.Groups;

            // An empty stored profile id, or one the manager cannot find, is replaced in settings
            // with the default id; the settings are not saved at this point.
            if (string.IsNullOrEmpty(ApplicationSettings.Instance.ConversionProfileIdentify)
                || ConversionProfileManager.Instance.FindById(ApplicationSettings.Instance.ConversionProfileIdentify) == null)
                ApplicationSettings.Instance.ConversionProfileIdentify = ConversionProfileManager.DEFAULT_PROFILE_ID;

            outputProfilesControl.SelectedItem = UIHelper.GetProfileSafely(outputProfilesControl, ApplicationSettings.Instance.ConversionProfileIdentify);
            // The picker's DataContext follows its selected item so that the control's own
            // bindings display the current profile.
            outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
        }

        public VDownloaderUI.Controls.ProfileGroup SelectedOutputProfile
        {
            get
            {
                // If nothing is selected, the selection is restored from the stored profile id
                // before it is returned.
                if (outputProfilesControl.SelectedItem == null)
                {
                    outputProfilesControl.SelectedItem = UIHelper.GetProfileSafely(outputProfilesControl, ApplicationSettings.Instance.ConversionProfileIdentify);
                    outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
                }
                return outputProfilesControl.SelectedItem as VDownloaderUI.Controls.ProfileGroup;
            }
            set
            {
                outputProfilesControl.SelectedItem = value;
                outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
            }
        }

        /// <summary>
        /// Select Next Entry in Downloads View
        /// </summary>
        private ICommand SelectNextCommand
        {
            get
            {
                // CanExecute always returns true, so the key binding is never disabled.
                return new RelayCommand(
                    param => this.ExecuteSelectNextCommand(param),
                    param => { return true; }
                );
            }
        }

        /// <summary>
        /// Deselect Previous Entry in Download View
        /// </summary>
        private ICommand DeselectPrevCommand
        {
            get
            {
                return new RelayCommand(
                    param => this.ExecuteDeselectPrevCommand(param),
                    param => { return true; }
                );
            }
        }

        private void ExecuteDeselectPrevCommand(object param)
        {
            SearchPanelViewModel context = (SearchPanelViewModel)this.DataContext;
            // With fewer than two items selected nothing happens, so Shift+Up never removes the
            // last remaining selection.
            if (context.SelectedItems.Count < 2) return;

            // The last item is read before the view model deselects it, because afterwards it can
            // no longer be found at the end of SelectedItems.
            MovieInfo lastmovie = context.SelectedItems[context.SelectedItems.Count - 1];

            context.ExecuteDeselectPreviousCommand(param);

            // These removals raise SelectionChanged on each list; the Contains checks in that
            // handler make any repeated removal from the view model harmless.
            this.boxVideoItems.SelectedItems.Remove(lastmovie);
            this.gridVideoItems.SelectedItems.Remove(lastmovie);
        }

        private void ExecuteSelectNextCommand(object param)
        {
            SearchPanelViewModel context = (SearchPanelViewModel)this.DataContext;
            context.ExecuteSelectNextCommand(param);

            // After the view model extends the selection, its newest item is added to both lists.
            // With a single selected item, nothing is added here.
            if (context.SelectedItems.Count > 1)
            {
                MovieInfo lastmovie = context.SelectedItems[context.SelectedItems.Count - 1];
                boxVideoItems.SelectedItems.Add(lastmovie);
                gridVideoItems.SelectedItems.Add(lastmovie);
            }
        }

        public void OnLoaded(object sender, RoutedEventArgs args)
        {
            ListBoxItem item = (ListBoxItem)sender;

            SearchPanelViewModel viewModel = (SearchPanelViewModel)DataContext;

            // Enter on this row runs the download command with the row's data item as its
            // parameter; args.Source is expected to be a ListViewItem.
            KeyBinding keyBind = new KeyBinding(viewModel.DownloadVideoCommand, Key.Return, ModifierKeys.None);
            keyBind.CommandParameter = ((ListViewItem)args.Source).DataContext;

            item.InputBindings.Add(keyBind);

            // In single-click explorer mode, a configurable-websites search whose grid holds
            // exactly one item has that item selected automatically.
            if ((viewModel.CurrentSearchType == SearchType.Configurable_Websites) &&
                (ApplicationSettings.Instance.ViewExplorerMode == ExplorerMode.ExplorerMode_UseSingleClick) &&
                (gridVideoItems.Items.Count == 1))
            {
                item.IsSelected = true;
            }
        }

        private void boxVideoItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events raised while doSync copies a selection are ignored here, which prevents
            // endless back-and-forth syncing.
            if (inSync) return;

            SearchPanelViewModel viewModel = (SearchPanelViewModel)DataContext;
            if (viewModel == null) return;

            // Removals are applied before additions, and both are checked with Contains, so
            // SelectedItems never gains duplicates.
            foreach (var item in e.RemovedItems)
            {
                MovieInfo movie = item as MovieInfo;
                if (viewModel.SelectedItems.Contains(movie))
                {
                    viewModel.SelectedItems.Remove(movie);
                }
            }

            foreach (var item in e.AddedItems)
            {
                MovieInfo movie = item as MovieInfo;
                if (!viewModel.SelectedItems.Contains(movie))
                {
                    viewModel.SelectedItems.Add(movie);
                }
            }

            if ((viewModel.CurrentSearchType == SearchType.Configurable_Websites_RSS)
                || (viewModel.CurrentSearchType == SearchType.Configurable_Websites_Channels))
            {
                if (viewModel.SelectedItems.Count > 0)
                {
                    viewModel.FeedsAvailable = true;
                    switch (viewModel.CurrentSearchType)
                    {
                        case SearchType.Configurable_Websites_RSS:
                            {
                                // One item gives the singular caption; for three RSS items the
                                // caption is the "AddFeedPlaylists" text followed by " (3)".
                                string panelCaption = (viewModel.SelectedItems.Count == 1) ? LocExtension.GetString("AddFeedPlaylist")
                                    : ($"{LocExtension.GetString("AddFeedPlaylists")} ({viewModel.SelectedItems.Count})");
                                viewModel.AddFeedPanelCaption = panelCaption;
                            }
                            break;
                        case SearchType.Configurable_Websites_Channels:
                            {
                                string panelCaption = (viewModel.SelectedItems.Count == 1) ? LocExtension.GetString("AddFeedUser")
                                    : ($"{LocExtension.GetString("AddFeedUsers")} ({viewModel.SelectedItems.Count})");
                                viewModel.AddFeedPanelCaption = panelCaption;
                            }
                            break;
                    }
                }
                else
                {
                    viewModel.FeedsAvailable = false;
                }
            }

            // The sender's Name decides the copy direction: the list that changed becomes the
            // source and the other list becomes the target.
            switch ((sender is ListView) ? ((ListView)sender).Name : ((ListBox)sender).Name)
            {
                case "boxVideoItems":
                    if (!(boxVideoItems.SelectedItems == gridVideoItems.SelectedItems))
                        doSync(boxVideoItems, gridVideoItems);
                    break;
                case "gridVideoItems":
                    if (!(gridVideoItems.SelectedItems == boxVideoItems.SelectedItems))
                        doSync(gridVideoItems, boxVideoItems);
                    break;
            }
            // Runs after the sync so the view model reports the final combined selection.
            viewModel.NotifySelectedItems();
        }

        private void doSync(object selector1, object selector2)
        {
            // ListView derives from ListBox, so both branches yield a ListBox.
            ListBox sel1 = (selector1 is ListView) ? (ListView)selector1 : (ListBox)selector1;
            ListBox sel2 = (selector2 is ListView) ? (ListView)selector2 : (ListBox)selector2;

            inSync = true;
            // The target is cleared and then refilled in the source's order; every Clear and Add
            // raises SelectionChanged, which the inSync flag suppresses.
            sel2.SelectedItems.Clear();

            foreach (var item in sel1.SelectedItems)
            {
                sel2.SelectedItems.Add(item);
            }
            inSync = false;
        }

        private void cbSearchType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SearchPanelViewModel viewModel = (SearchPanelViewModel)DataContext;
            if (viewModel != null)
            {
                if (viewModel.FeedsAvailable)
                    viewModel.FeedsAvailable = false;

                // Changing the search type always clears the results. A search runs again only if
                // there is filter text or the type is "MyVideos".
                viewModel.Items.Clear();

                if (!string.IsNullOrEmpty(viewModel.FilterCriteria) || viewModel.SearchType == "MyVideos")
                    viewModel.ExecuteSearchCommand(null);
            }
        }

        /// <summary>
        /// Assumes each list's first visual child has a ScrollViewer as its first child. Any
        /// exception, such as a different tree shape, is swallowed and the scroll position is left
        /// unchanged.
        /// </summary>
        public void ResetScroll()
        {
            try
            {
                ((ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(boxVideoItems, 0), 0)).ScrollToTop();
                ((ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(gridVideoItems, 0), 0)).ScrollToTop();
            }
            catch { }
        }

        private void cmbSearchSites_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each pick is cleared at once, so the combo box never keeps a selected item and
            // picking the same entry again still raises this event.
            cmbSearchSites.SelectedItem = null;
        }

        private void btnDropDown_Click(object sender, RoutedEventArgs e)
        {
            dropDownPopup.IsOpen = !isPopupOpen;
            isPopupOpen = !isPopupOpen;
        }

        private void btnActionDownload_Click(object sender, RoutedEventArgs e)
        {
            dropDownPopup.IsOpen = false;
            isPopupOpen = false;

            (this.DataContext as SearchPanelViewModel).ExecuteSelectMainActionCommand("download");
        }

        private void btnActionFlash_Click(object sender, RoutedEventArgs e)
        {
            dropDownPopup.IsOpen = false;
            isPopupOpen = false;

            (this.DataContext as SearchPanelViewModel).ExecuteSelectMainActionCommand("flash");
        }

        private void outputProfilesControl_SelectionMade(object sender, EventArgs e)
        {
            // The view model's profile is updated even when nothing is selected. The settings save
            // and OutputProfileChanged happen only when a profile is selected.
            outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
            (this.DataContext as SearchPanelViewModel).ConversionProfile = ConversionProfileManager.Instance.FromProfileGroup(outputProfilesControl.SelectedItem as VDownloaderUI.Controls.ProfileGroup);
            if (outputProfilesControl.SelectedItem != null)
            {
                ApplicationSettings.Instance.ConversionProfileIdentify = (outputProfilesControl.SelectedItem as VDownloaderUI.Controls.ProfileGroup).Identity;
                ApplicationSettings.Instance.Save();

                if (OutputProfileChanged != null)
                    OutputProfileChanged(this, new EventArgs());
            }
        }

        private void cmbSearchSites_KeyUp(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the sites box starts a search, but only when DataContext is a
            // SearchPanelViewModel.
            if (e.Key == Key.Return)
            {
                if (this.DataContext is SearchPanelViewModel context)
                    context.ExecuteSearchCommand(null);
            }
        }

        private void cmbSearchSites_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click anywhere on the closed combo box focuses it and opens its drop-down; a click
            // while it is already open is left to the default handling.
            if (this.cmbSearchSites.IsDropDownOpen)
                return;

            this.cmbSearchSites.Focus();
            this.cmbSearchSites.IsDropDownOpen = true;
        }
    }
}
