/*
 * Code-behind for a WPF panel that shows feed items in two selectors, a list box and a grid, both
 * bound to an RssPanelViewModel. Selection changes in either selector are copied into the model's
 * SelectedItems and mirrored into the other selector, with the inSync flag stopping the mirrored
 * change from being handled again. Once SetEndScrollAction has hooked the scroll viewers, which
 * needs the templates to be built, reaching the bottom asks the model for more results. The
 * output-profile picker saves its choice to ApplicationSettings and raises OutputProfileChanged.
 * The refresh combo sets flags on the selected feed and saves the feeds.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Internal;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VD.Core;
using VD.Core.Settings;
using VDownloader.UI.ViewModel;
using VD.Core.VideoConversion;
using WPFLocalization;
using VDownloaderUI.Controls;
using VDownloader.UI.utils;

namespace VDownloader.UI
{
    /// <summary>
    /// Lógica de interacción para RssPanel.xaml
    /// </summary>
    public partial class RssPanel : UserControl
    {
        #region Fields

        /// <summary>
        /// True only while doSync copies a selection, so SelectionChanged events raised by that
        /// copy return at once instead of re-entering the model update and syncing back.
        /// </summary>
        private bool inSync = false;
        /// <summary>
        /// Tracks the drop-down popup state. The drop-down button toggles it, and each action
        /// button resets it to false.
        /// </summary>
        private bool isPopupOpen = false;
        /// <summary>
        /// Holds exactly three options in a fixed order: AutoRefresh, AutoDownload, Disabled.
        /// SetSelectedFeedMode depends on these positions 0, 1 and 2.
        /// </summary>
        private List<ProfileGroup> refreshOptions;
        #endregion

        /// <summary>
        /// Raised only after a non-null profile has been chosen and saved.
        /// </summary>
        public event EventHandler OutputProfileChanged;

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // The cast truncates, so a scrollable height under 1 counts as nothing to scroll. A
            // list that fits on screen therefore never triggers loading.
            if ((int)scrollViewer.ScrollableHeight == 0)
                return;

            // Uses exact equality, so loading fires only when the offset is at the very end.
            if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
            {
                // Scrolled to end
                RssPanelViewModel model = (RssPanelViewModel)this.DataContext;

                // No further request is made while the model reports IsActive.
                if (model.IsActive)
                    return;

                model.GetMoreResults();
            }
        }
        

        public RssPanel()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it fills cmbRefresh.
            InitRefreshOptions();
            // Ctrl + A selects all items
            boxVideoItems.InputBindings.Add(new KeyBinding(ApplicationCommands.SelectAll, new KeyGesture(Key.A, ModifierKeys.Control)));
            // Ctrl+A selects everything in the list box. The grid then follows through the
            // SelectionChanged sync.
            boxVideoItems.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (_sender, _e) => { boxVideoItems.SelectAll(); }));

            // Shift + Down selects more items
            boxVideoItems.InputBindings.Add(new KeyBinding(SelectNextCommand, new KeyGesture(Key.Down, ModifierKeys.Shift)));

            // Shift + Up deselects last select item
            boxVideoItems.InputBindings.Add(new KeyBinding(DeselectPrevCommand, new KeyGesture(Key.Up, ModifierKeys.Shift)));

            outputProfilesControl.ItemsSource = ConversionProfileManager.Instance.Groups;

            // If the stored id is empty or matches no known profile, it is replaced with the
            // default id, so the lookup below uses a valid identifier.
            if (String.IsNullOrEmpty(ApplicationSettings.Instance.ConversionProfileIdentify) ||
                ConversionProfileManager.Instance.FindById(ApplicationSettings.Instance.ConversionProfileIdentify) == null)
            {
                ApplicationSettings.Instance.ConversionProfileIdentify = ConversionProfileManager.DEFAULT_PROFILE_ID;
            }
            

            outputProfilesControl.SelectedItem = UIHelper.GetProfileSafely(outputProfilesControl, ApplicationSettings.Instance.ConversionProfileIdentify);
            // SelectedItem and DataContext are kept equal here, in the SelectedOutputProfile
            // setter and in the SelectionMade handler.
            outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
        }

        public void SetEndScrollAction()
        {
            // Assumes the list box template has a Border root holding a ScrollViewer. If the
            // template is not applied yet, GetChild fails, so call this after the control has
            // loaded.
            Border b = (Border)VisualTreeHelper.GetChild(boxVideoItems, 0);
            ScrollViewer s = (ScrollViewer)VisualTreeHelper.GetChild(b, 0);
            s.ScrollChanged += OnScrollChanged;

            // The grid's scroll viewer is taken as the first child of its first child, whatever
            // that middle element's type.
            s = (ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(gridVideoItems, 0), 0);
            s.ScrollChanged += OnScrollChanged;
            
        }

        /// <summary>
        /// Maps a stored mode string to an option by position. Both null and unrecognised strings
        /// select AutoRefresh.
        /// </summary>
        public void SetSelectedFeedMode(string refreshOption)
        {
            if (refreshOption == null)
            {
                cmbRefresh.SelectedItem = refreshOptions[0];
                return;
            }

            switch (refreshOption)
            { 
                case "AutoRefresh":
                    cmbRefresh.SelectedItem = refreshOptions[0];
                    break;
                case "AutoDownload":
                    cmbRefresh.SelectedItem = refreshOptions[1];
                    break;
                case "Disabled":
                    cmbRefresh.SelectedItem = refreshOptions[2];
                    break;
                default:
                    cmbRefresh.SelectedItem = refreshOptions[0];
                    break;
            }
        }

        private void InitRefreshOptions()
        {
            refreshOptions = new List<ProfileGroup>();
            ProfileGroup pg;
            // Each option is a ProfileGroup so the combo can reuse the profile item template. Tag
            // and CaptionId hold the mode string, and Caption is the localised text.
            pg = new ProfileGroup();
            pg.Tag = "AutoRefresh";
            pg.Icon = ProfileGroupIcons.ic_onlinemusic_48x48;
            pg.Caption = LocExtension.GetString("FeedAutoRefresh");
            pg.CaptionId = "AutoRefresh";
            pg.IsSelectable = true;
            refreshOptions.Add(pg);

            pg = new ProfileGroup();
            pg.Tag = "AutoDownload";
            pg.Icon = ProfileGroupIcons.ic_onlinevideo_48x48;
            pg.Caption = LocExtension.GetString("FeedAutoDownload");
            pg.CaptionId = "AutoDownload";
            pg.IsSelectable = true;
            refreshOptions.Add(pg);

            pg = new ProfileGroup();
            pg.Tag = "Disabled";
            pg.Icon = ProfileGroupIcons.ic_free_cloud_48x48;
            pg.Caption = LocExtension.GetString("FeedDisabled");
            pg.CaptionId = "Disabled";
            pg.IsSelectable = true;
            refreshOptions.Add(pg);

            cmbRefresh.ItemsSource = refreshOptions;
            // Defaults to AutoRefresh until SetSelectedFeedMode applies a feed's stored mode.
            cmbRefresh.SelectedItem = refreshOptions[0];
            cmbRefresh.DataContext = cmbRefresh.SelectedItem;
        }

        public ProfileGroup SelectedOutputProfile
        {
            get
            {
                return outputProfilesControl.SelectedItem as ProfileGroup;
            }
            set
            {
                outputProfilesControl.SelectedItem = value;
                outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
            }
        }

        #region Select/Deselect commands

        private ICommand SelectNextCommand
        {
            get
            {
                // Each get builds a new RelayCommand, and it can always execute.
                return new utils.RelayCommand(ExecuteSelectNextCommand, (param) => { return true; });
            }
        }

        public ICommand DeselectPrevCommand
        {
            get
            {
                return new utils.RelayCommand(ExecuteDeselectPrevCommand, (param) => { return true; });
            }
        }

        private void ExecuteDeselectPrevCommand(object param)
        {
            RssPanelViewModel model = (RssPanelViewModel)DataContext;
            // Keeps at least one item selected: with one or no items the command does nothing.
            if (model.SelectedItems.Count < 2) return;

            // The last item is read before the model call, so it can still be removed from both
            // selectors afterwards.
            FeedItemInfo toRemove = model.SelectedItems[model.SelectedItems.Count - 1];

            model.ExecuteDeselectPreviousCommand(param);
            boxVideoItems.SelectedItems.Remove(toRemove);
            gridVideoItems.SelectedItems.Remove(toRemove);
        }


        private void ExecuteSelectNextCommand(object param)
        {
            RssPanelViewModel model = (RssPanelViewModel)DataContext;
            model.ExecuteSelectNextCommand(param);

            // With only one item selected, the selectors are left alone. Otherwise the model's
            // newest item is added to both. The Contains checks in the SelectionChanged handler
            // keep it from being added to the model twice.
            if (model.SelectedItems.Count > 1)
            {
                FeedItemInfo fItem = model.SelectedItems[model.SelectedItems.Count - 1];
           
                boxVideoItems.SelectedItems.Add(fItem);
                gridVideoItems.SelectedItems.Add(fItem);
            }
        }

        #endregion Select/Deselect commands

        #region ControlScroll
        public void ControlScroll()
        {
            // Searches the visual tree instead of using ResetScroll's fixed path, and skips a
            // selector whose ScrollViewer is not found.
            var result = GetDescendantByType(gridVideoItems, typeof(ScrollViewer)) as ScrollViewer;
            if (result != null)
            {
                result.ScrollToTop();
            }
            result = GetDescendantByType(boxVideoItems, typeof(ScrollViewer)) as ScrollViewer;
            if (result != null)
            {
                result.ScrollToTop();
            }
        }
        /// <summary>
        /// Busca el primer descendiente visual del tipo indicado.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) return null;
            // Matches the exact type only, not subclasses.
            if (element.GetType() == type) return element;
            Visual foundElement = null;
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }

            // Depth-first walk that returns the first match in child order.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                    break;
            }

            return foundElement;
        }
        #endregion ControlScroll
        #region Events

        private void boxVideoItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (inSync) { return; }

            var model = (RssPanelViewModel)DataContext;
            // A panel with no view model yet ignores selection changes.
            if (model == null) { return; }

            // Unselect deselected items in our model 
            foreach (object oItem in e.RemovedItems)
            {
                FeedItemInfo fItem = oItem as FeedItemInfo;
                // Contains checks keep the model list free of duplicates, because mirrored
                // additions also come through this handler.
                if (model.SelectedItems.Contains(fItem))
                {
                    model.SelectedItems.Remove(fItem);
                }
            }

            // Select selected items in our model
            foreach (object oItem in e.AddedItems)
            {
                FeedItemInfo fItem = oItem as FeedItemInfo;
                if (!model.SelectedItems.Contains(fItem))
                {
                    model.SelectedItems.Add(fItem);
                }
            }

            // Keep the selection in sync across the two selectors
            string senderName = (sender is ListView) ? ((ListView)sender).Name : ((ListBox)sender).Name;
            // Branches on the x:Name of the sending selector to decide which way to copy.
            switch (senderName)
            {
                case "boxVideoItems":
                    if (boxVideoItems.SelectedItems != gridVideoItems.SelectedItems)
                        doSync(boxVideoItems, gridVideoItems);
                    break;
                case "gridVideoItems":
                    if (gridVideoItems.SelectedItems != boxVideoItems.SelectedItems)
                        doSync(gridVideoItems, boxVideoItems);
                    break;
            }
            // Notifies only after both the model and the other selector have been updated.
            model.NotifySelectedItems();

           
        }

        private void doSync(object selector1, object selector2)
        {
            // ListView derives from ListBox, so either branch yields a ListBox.
            ListBox s1 = selector1 is ListView ? (ListView)selector1 : (ListBox)selector1;
            ListBox s2 = selector2 is ListView ? (ListView)selector2 : (ListBox)selector2;
            inSync = true; 
            // Clearing and then re-adding makes the target an exact copy of the source, in the
            // source's order.
            s2.SelectedItems.Clear();
            foreach (object o in s1.SelectedItems)
            {
                s2.SelectedItems.Add(o);
            }
            inSync = false;
        }

        private void outputProfilesControl_SelectionMade(object sender, EventArgs e)
        {
            outputProfilesControl.DataContext = outputProfilesControl.SelectedItem;
            (DataContext as RssPanelViewModel).ConversionProfile = ConversionProfileManager.Instance.FromProfileGroup((ProfileGroup)outputProfilesControl.SelectedItem);
            
            if (outputProfilesControl.SelectedItem != null)
            {
                ApplicationSettings.Instance.ConversionProfileIdentify = (outputProfilesControl.SelectedItem as ProfileGroup).Identity;
                ApplicationSettings.Instance.Save();
                if (OutputProfileChanged != null) OutputProfileChanged(this, new EventArgs());
            }
            
         }



        public void ResetScroll()
        {
            Border b = (Border)VisualTreeHelper.GetChild(boxVideoItems, 0);
            ScrollViewer s = (ScrollViewer)VisualTreeHelper.GetChild(b, 0);
            s.ScrollToTop();

            s = (ScrollViewer)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(gridVideoItems, 0), 0);
            s.ScrollToTop();

        }

        private void btnDropDown_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup from the tracked flag rather than reading IsOpen.
            dropDownPopup.IsOpen = !isPopupOpen;
            isPopupOpen = !isPopupOpen;
        }

        private void btnActionDownload_Click(object sender, RoutedEventArgs e)
        {
            // Closes the popup and resets the flag before running the action, so the next
            // drop-down click opens it again.
            dropDownPopup.IsOpen = false;
            isPopupOpen = false;
            (DataContext as RssPanelViewModel).ExecuteSelectMainActionCommand("download");
        }

        private void btnActionFlash_Click(object sender, RoutedEventArgs e)
        {
            dropDownPopup.IsOpen = false;
            isPopupOpen = false;
            (DataContext as RssPanelViewModel).ExecuteSelectMainActionCommand("flash");
        }

       
        private void cmbRefresh_SelectionMade(object sender, EventArgs e)
        {
            RssPanelViewModel model = DataContext as RssPanelViewModel;
            // Disabled during the update and re-enabled in finally. Any exception from the flag
            // changes or the save is swallowed.
            cmbRefresh.IsEnabled = false;
            try
            {
                // Branches on the selected item's string form. Any value that matches neither of
                // the two strings falls through to the Disabled branch.
                if (cmbRefresh.SelectedItem.ToString() == "Auto-Refresh")
                {
                    model.SelectedGroup.Feed.AutoUpdate = true;
                    // Auto-refresh clears AutoDownload. The auto-download branch sets only
                    // AutoDownload and leaves the other flags as they were.
                    model.SelectedGroup.Feed.AutoDownload = false;
                }
                else if (cmbRefresh.SelectedItem.ToString() == "Auto-Download")
                {
                    model.SelectedGroup.Feed.AutoDownload = true;
                }
                else
                {
                    model.SelectedGroup.Feed.Disabled = true;
                }
                // Saves the feeds after whichever flag was changed.
                model.ExecuteSaveFeedsCommand(null);
            }
            catch { }
            finally
            {
                cmbRefresh.IsEnabled = true;
            }
        }

        private void txtFilter_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Focuses the filter box on left mouse-button release.
            txtFilter.Focus();
        }

        #endregion Events
    }
}
