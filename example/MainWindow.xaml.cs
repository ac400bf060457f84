/*
 * Gives the download, search and feed panels their view models and drives the feed panel from the
 * feed combo box, whose items are the feed view model's groups.
 */
using System.Windows;
using System.Windows.Controls;
using VD.Core;
using VDownloader.UI.ViewModel;

namespace VDownloader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Kept in a field because the combo box handler sets its SelectedGroup, which loads that
        /// group's first page.
        /// </summary>
        private readonly RssPanelViewModel rssViewModel = new RssPanelViewModel();

        public MainWindow()
        {
            InitializeComponent();
            downloadPanel.DataContext = new DownloadTabViewModel();
            searchPanel.DataContext = new SearchPanelViewModel();
            rssPanel.DataContext = rssViewModel;
            cmbFeeds.ItemsSource = rssViewModel.Groups;
        }

        private void rssPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Once: the lists' templates exist only when the panel is first shown.
            rssPanel.Loaded -= rssPanel_Loaded;
            rssPanel.SetEndScrollAction();
        }

        private void cmbFeeds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MovieInfo group = cmbFeeds.SelectedItem as MovieInfo;
            if (group == null) return;
            rssViewModel.SelectedGroup = group;
            // Disabled takes precedence over AutoDownload; a feed that is neither is shown as
            // AutoRefresh.
            rssPanel.SetSelectedFeedMode(group.Feed.Disabled ? "Disabled" : group.Feed.AutoDownload ? "AutoDownload" : "AutoRefresh");
        }
    }
}
