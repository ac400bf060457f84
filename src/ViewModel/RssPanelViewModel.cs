using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VD.Core;
using VD.Core.Instrumentation;
using VD.Core.Settings;
using VD.Core.Video.Search;

namespace VDownloader.UI.ViewModel
{
    public class RssPanelViewModel : ListPanelViewModel<FeedItemInfo>
    {
        private const int PageSize = 20;

        private MovieInfo selectedGroup;
        private List<FeedItemInfo> feedItems;
        private bool isActive;

        /// <summary>
        /// Reads the followed groups, then every feed that isn't Disabled: an Auto-Download feed
        /// queues the items published since its last check.
        /// </summary>
        public RssPanelViewModel()
        {
            Groups = new ObservableCollection<MovieInfo>(ApplicationSettings.LoadFeeds());
            foreach (MovieInfo group in Groups.Where(g => g.Feed != null && !g.Feed.Disabled))
            {
                try
                {
                    List<FeedItemInfo> items = FeedReader.Read(group.Url);
                    DateTime lastChecked = (group.Feed.LastChecked ?? DateTime.MinValue).ToUniversalTime();
                    if (group.Feed.AutoDownload)
                        foreach (FeedItemInfo item in items.Where(i => i.Published > lastChecked))
                            DownloadQueue.Enqueue(item.Url, ConversionProfile, "flash", false);
                    group.Feed.LastChecked = DateTime.UtcNow;
                }
                catch (Exception e)
                {
                    Logger.Instance.Trace(e.Message);
                }
            }
            ExecuteSaveFeedsCommand(null);
        }

        /// <summary>
        /// The followed groups, as in the feeds file.
        /// </summary>
        public ObservableCollection<MovieInfo> Groups { get; private set; }

        /// <summary>
        /// The group shown; setting it shows the first page of its feed.
        /// </summary>
        public MovieInfo SelectedGroup
        {
            get { return selectedGroup; }
            set
            {
                selectedGroup = value;
                feedItems = null;
                Items.Clear();
                NotifyPropertyChanged("SelectedGroup");
                GetMoreResults();
            }
        }

        /// <summary>
        /// True while a page is being read.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            private set
            {
                isActive = value;
                NotifyPropertyChanged("IsActive");
            }
        }

        /// <summary>
        /// Appends the next page of the selected feed's items; the feed is read on the first.
        /// </summary>
        public void GetMoreResults()
        {
            if (selectedGroup == null) return;
            IsActive = true;
            try
            {
                if (feedItems == null)
                    feedItems = FeedReader.Read(selectedGroup.Url);
                foreach (FeedItemInfo item in feedItems.Skip(Items.Count).Take(PageSize).ToList())
                    Items.Add(item);
            }
            catch (Exception e)
            {
                Logger.Instance.Trace(e.Message);
            }
            finally
            {
                IsActive = false;
            }
        }

        public void ExecuteSaveFeedsCommand(object param)
        {
            ApplicationSettings.SaveFeeds(Groups.ToList());
        }

        public void ExecuteSelectMainActionCommand(string action)
        {
            foreach (FeedItemInfo item in SelectedItems.ToList())
                DownloadQueue.Enqueue(item.Url, ConversionProfile, action, false);
        }
    }
}
