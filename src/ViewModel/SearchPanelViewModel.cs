using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using VD.Core;
using VD.Core.Instrumentation;
using VD.Core.Settings;
using VD.Core.Video.Search;
using VDownloader.UI.utils;
using WPFLocalization;
using SearchKind = VD.Core.Video.Search.SearchType;

namespace VDownloader.UI.ViewModel
{
    public class SearchPanelViewModel : ListPanelViewModel<MovieInfo>
    {
        private bool feedsAvailable;
        private string addFeedPanelCaption;

        public SearchPanelViewModel()
        {
            Sites = new ObservableCollection<string>();
            SearchType = SearchKind.Configurable_Websites.ToString();
            FollowModes = new[] { LocExtension.GetString("FeedAutoRefresh"), LocExtension.GetString("FeedAutoDownload") };
            DownloadVideoCommand = new RelayCommand(param => DownloadQueue.Enqueue(((MovieInfo)param).Url, ConversionProfile, "download", ((MovieInfo)param).IsGroup), param => param is MovieInfo);
        }

        /// <summary>
        /// The pages searched so far.
        /// </summary>
        public ObservableCollection<string> Sites { get; private set; }

        public string[] SearchTypes
        {
            get { return Enum.GetNames(typeof(SearchKind)); }
        }

        /// <summary>
        /// The page URL to search, or the part of a file name for MyVideos.
        /// </summary>
        public string FilterCriteria { get; set; }

        /// <summary>
        /// The name of the SearchType that the next search runs.
        /// </summary>
        public string SearchType { get; set; }

        /// <summary>
        /// The type of the results shown.
        /// </summary>
        public SearchKind CurrentSearchType { get; private set; }

        public ICommand DownloadVideoCommand { get; private set; }

        public bool FeedsAvailable
        {
            get { return feedsAvailable; }
            set
            {
                feedsAvailable = value;
                NotifyPropertyChanged("FeedsAvailable");
            }
        }

        public string AddFeedPanelCaption
        {
            get { return addFeedPanelCaption; }
            set
            {
                addFeedPanelCaption = value;
                NotifyPropertyChanged("AddFeedPanelCaption");
            }
        }

        /// <summary>
        /// The follow modes: Auto-Refresh, then Auto-Download.
        /// </summary>
        public string[] FollowModes { get; private set; }

        /// <summary>
        /// Picking a mode follows the selected groups with it; the pick is not kept, so the same
        /// mode can be picked again for other groups.
        /// </summary>
        public string FollowMode
        {
            get { return null; }
            set
            {
                if (value != null)
                    Follow(value == FollowModes[1]);
            }
        }

        public void ExecuteSearchCommand(object param)
        {
            SearchKind type = (SearchKind)Enum.Parse(typeof(SearchKind), SearchType);
            Items.Clear();
            try
            {
                foreach (MovieInfo movie in VideoSearch.Search(type, FilterCriteria))
                    Items.Add(movie);
                if (type != SearchKind.MyVideos && !Sites.Contains(FilterCriteria))
                    Sites.Add(FilterCriteria);
            }
            catch (Exception e)
            {
                Logger.Instance.Trace(e.Message);
            }
            CurrentSearchType = type;
            NotifyPropertyChanged("CurrentSearchType");
        }

        public void ExecuteSelectMainActionCommand(string action)
        {
            foreach (MovieInfo movie in SelectedItems.ToList())
                DownloadQueue.Enqueue(movie.Url, ConversionProfile, action, movie.IsGroup);
        }

        /// <summary>
        /// Adds the selected groups to the feeds file, checked from now on.
        /// </summary>
        private void Follow(bool autoDownload)
        {
            List<MovieInfo> feeds = ApplicationSettings.LoadFeeds();
            foreach (MovieInfo group in SelectedItems.Where(m => m.IsGroup))
            {
                group.Feed = new Feed { AutoDownload = autoDownload, LastChecked = DateTime.UtcNow };
                feeds.RemoveAll(f => f.Url == group.Url);
                feeds.Add(group);
            }
            ApplicationSettings.SaveFeeds(feeds);
        }
    }
}
