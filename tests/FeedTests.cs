/*
 * Tests of the search panel and the feed panel. The search panel scans a served page for media
 * links or feed links, lists matching files from the default folder, and writes selected groups to
 * the feeds file when a follow mode is picked. RssPanelViewModel is tested for paging, for saving
 * refresh modes, and for the auto-download pass it runs when it is built. Feeds are set up with
 * ApplicationSettings.SaveFeeds and checked with LoadFeeds, TestBase puts the feeds file back
 * after each test, and Server.Hits shows which feed URLs were requested.
 */
using System;
using System.IO;
using System.Linq;
using VD.Core;
using VD.Core.Settings;
using VD.Core.Tasks;
using VD.Core.Video.Search;
using VDownloader.UI.ViewModel;
using Xunit;

namespace VDownloader.Tests
{
    public class FeedTests : TestBase
    {
        /// <summary>
        /// Builds a panel with the name of the search type and the criteria, and runs one search on
        /// the calling thread.
        /// </summary>
        private SearchPanelViewModel Search(string type, string criteria)
        {
            SearchPanelViewModel panel = new SearchPanelViewModel { SearchType = type, FilterCriteria = criteria };
            panel.ExecuteSearchCommand(null);
            return panel;
        }

        /// <summary>
        /// A followed group: a MovieInfo marked as a group, with url as both its title and its
        /// link, carrying the given feed settings.
        /// </summary>
        private static MovieInfo Followed(string url, Feed feed)
        {
            return new MovieInfo { Title = url, Url = url, IsGroup = true, Feed = feed };
        }

        [Fact]
        public void VideosSearchListsTheMediaLinksOfThePage()
        {
            // A root-relative media link, a relative media link and a link to another page; only
            // the two media links should be listed, resolved against the page URL and titled by
            // file name without extension.
            string page = Server.Add("page.html", "<a href=\"/v/one.mp4\">1</a> <a href='two.webm'>2</a> <a href=\"next.html\">n</a>", "text/html");
            SearchPanelViewModel panel = Search("Configurable_Websites", page);
            Assert.Equal(new[] { "one", "two" }, panel.Items.Select(m => m.Title));
            Assert.Equal(new[] { Server.Url + "v/one.mp4", Server.Url + "two.webm" }, panel.Items.Select(m => m.Url));
            Assert.Equal(SearchType.Configurable_Websites, panel.CurrentSearchType);
            // The searched page is stored once in Sites, because the search type is not MyVideos.
            Assert.Equal(new[] { page }, panel.Sites);
        }

        [Fact]
        public void PlaylistAndChannelSearchesListThePageFeedsAsGroups()
        {
            // Two alternate links, an RSS one with a title and an Atom one without, plus a
            // stylesheet link that must not be listed.
            string page = Server.Add("page.html", "<head><link rel=\"alternate\" type=\"application/rss+xml\" title=\"News\" href=\"/news.rss\">"
                + "<link rel='alternate' type='application/atom+xml' href='" + Server.Url + "talks.atom'><link rel=\"stylesheet\" href=\"a.css\"></head>", "text/html");
            SearchPanelViewModel panel = Search("Configurable_Websites_RSS", page);
            // A feed with no title attribute is titled by its URL.
            Assert.Equal(new[] { "News", Server.Url + "talks.atom" }, panel.Items.Select(m => m.Title));
            Assert.Equal(new[] { Server.Url + "news.rss", Server.Url + "talks.atom" }, panel.Items.Select(m => m.Url));
            // The RSS search marks its results as groups but not users; the channel search over
            // the same page marks them as users.
            Assert.All(panel.Items, m => Assert.True(m.IsGroup && !m.IsUser));
            Assert.Equal(SearchType.Configurable_Websites_RSS, panel.CurrentSearchType);

            panel = Search("Configurable_Websites_Channels", page);
            Assert.All(panel.Items, m => Assert.True(m.IsGroup && m.IsUser));
            // The channel search still returns both feeds.
            Assert.Equal(2, panel.Items.Count);
        }

        [Fact]
        public void MyVideosFiltersTheDefaultFolder()
        {
            // Two names contain "holiday" in different case, one does not, and one has a .txt
            // extension.
            foreach (string name in new[] { "Holiday one.mp4", "holiday two.mp3", "other.mp4", "holiday.txt" })
                File.WriteAllText(Path.Combine(Folder, name), name);
            // Matching ignores case and leaves out the .txt file, so two titles come back; they
            // are sorted first because the result order is not relied on.
            Assert.Equal(new[] { "Holiday one.mp4", "holiday two.mp3" }, Search("MyVideos", "HOLIDAY").Items.Select(m => m.Title).OrderBy(t => t));
            // A null filter lists all three media files.
            Assert.Equal(3, Search("MyVideos", null).Items.Count);
        }

        [Fact]
        public void FollowingSelectedGroupsWritesTheFeedsFile()
        {
            // A fresh panel with two selected groups, the second one a user, and no search run.
            SearchPanelViewModel panel = new SearchPanelViewModel();
            panel.SelectedItems.Add(new MovieInfo { Title = "a", Url = Server.Url + "a.rss", IsGroup = true });
            panel.SelectedItems.Add(new MovieInfo { Title = "b", Url = Server.Url + "b.rss", IsGroup = true, IsUser = true });
            // The two labels come from the UI strings, Auto-Refresh first, then Auto-Download.
            Assert.Equal(new[] { "Auto-Refresh", "Auto-Download" }, panel.FollowModes);
            // Picking Auto-Download writes both selected groups to the feeds file at once.
            panel.FollowMode = panel.FollowModes[1];
            // Only feeds on this test's server are kept, so entries already in the file do not
            // change the count.
            var feeds = ApplicationSettings.LoadFeeds().Where(f => f.Url.StartsWith(Server.Url)).ToList();
            Assert.Equal(new[] { "a", "b" }, feeds.Select(f => f.Title));
            // Following is expected to turn on auto-update as well and to leave the feed enabled.
            Assert.All(feeds, f => Assert.True(f.Feed.AutoDownload && f.Feed.AutoUpdate && !f.Feed.Disabled));
            // The IsUser flag of the second group survives the save.
            Assert.True(feeds[1].IsUser);
        }

        [Fact]
        public void FlashOnASelectedResultQueuesItsUrl()
        {
            // The selected item is queued through DownloadQueue; the newest task in the manager
            // should carry its URL and the folder TestBase set.
            SearchPanelViewModel panel = new SearchPanelViewModel();
            string url = Server.Url + "wanted.mp4";
            panel.SelectedItems.Add(new MovieInfo { Title = "wanted", Url = url });
            panel.ExecuteSelectMainActionCommand("flash");
            DownloadTask task = TaskManager.Instance.Tasks.Last();
            Assert.Equal(url, task.Url);
            Assert.Equal(Folder, task.Folder);
        }

        [Fact]
        public void FeedIsShownTwentyItemsAtATime()
        {
            DateTime now = DateTime.UtcNow;
            // 25 items, each one hour older than the one before, so item 1 is the newest and item
            // 25 the oldest.
            string url = Server.Add("long.rss", Rss(Enumerable.Range(1, 25).Select(i => RssItem("item " + i, Server.Url + i + ".mp4", now.AddHours(-i))).ToArray()), "application/rss+xml");
            // Saving one feed before the panel is built makes it the panel's only group.
            ApplicationSettings.SaveFeeds(new[] { Followed(url, new Feed()) }.ToList());
            RssPanelViewModel panel = new RssPanelViewModel();
            // Selecting the group loads the first page of 20 items.
            panel.SelectedGroup = panel.Groups.Single();
            Assert.Equal(20, panel.Items.Count);
            Assert.False(panel.IsActive);
            // The next page adds the remaining 5, which ends with the oldest item, item 25.
            panel.GetMoreResults();
            Assert.Equal(25, panel.Items.Count);
            Assert.False(panel.IsActive);
            Assert.Equal("item 25", panel.Items.Last().Title);
        }

        [Fact]
        public void RefreshModesExcludeEachOtherAndSurviveASave()
        {
            // Two disabled feeds and one auto-download feed, each about to be given a different
            // mode.
            ApplicationSettings.SaveFeeds(new[] { Followed("r", new Feed { Disabled = true }), Followed("d", new Feed { Disabled = true }), Followed("x", new Feed { AutoDownload = true }) }.ToList());
            RssPanelViewModel panel = new RssPanelViewModel();
            // As the refresh combo sets them.
            panel.Groups[0].Feed.AutoUpdate = true;
            panel.Groups[0].Feed.AutoDownload = false;
            panel.Groups[1].Feed.AutoDownload = true;
            panel.Groups[2].Feed.Disabled = true;
            // Saves the modes; a new panel then reads them back from the file.
            panel.ExecuteSaveFeedsCommand(null);
            var modes = new RssPanelViewModel().Groups.Select(g => new[] { g.Feed.AutoUpdate, g.Feed.AutoDownload, g.Feed.Disabled }).ToList();
            // In the order auto-update, auto-download, disabled: the first feed is re-enabled with
            // auto-update, the second also gets auto-update and is re-enabled, and disabling the
            // third clears its auto-download.
            Assert.Equal(new[] { true, false, false }, modes[0]);
            Assert.Equal(new[] { true, true, false }, modes[1]);
            Assert.Equal(new[] { false, false, true }, modes[2]);
        }

        [Fact]
        public void StartQueuesOnlyNewItemsOfAutoDownloadFeedsAndReadsNoDisabledFeed()
        {
            // The feed was last checked an hour ago; one item is older than that and two are
            // newer.
            DateTime lastChecked = DateTime.UtcNow.AddHours(-1);
            string[] urls = { Server.Url + "old.mp4", Server.Url + "new1.mp4", Server.Url + "new2.mp4" };
            string feed = Rss(RssItem("old", urls[0], lastChecked.AddHours(-1)), RssItem("new 1", urls[1], lastChecked.AddMinutes(20)), RssItem("new 2", urls[2], lastChecked.AddMinutes(40)));
            string auto = Server.Add("auto.rss", feed, "application/rss+xml");
            string disabled = Server.Add("disabled.rss", feed, "application/rss+xml");
            // Both feeds serve the same items, one set to auto-download and one disabled.
            ApplicationSettings.SaveFeeds(new[] { Followed(auto, new Feed { AutoDownload = true, LastChecked = lastChecked }), Followed(disabled, new Feed { Disabled = true, LastChecked = lastChecked }) }.ToList());
            int before = TaskManager.Instance.Tasks.Count;

            // Only building the panel runs the check; no other call is made.
            new RssPanelViewModel();

            // Only the two items published after LastChecked are queued, in feed order.
            Assert.Equal(new[] { urls[1], urls[2] }, TaskManager.Instance.Tasks.Skip(before).Select(t => t.Url));
            // The disabled feed is never requested from the server.
            Assert.False(Server.Hits.ContainsKey("disabled.rss"));
            var saved = ApplicationSettings.LoadFeeds();
            // The auto-download feed's LastChecked moves to about now, later than the old value
            // plus 50 minutes.
            Assert.True(saved[0].Feed.LastChecked.Value.ToUniversalTime() > lastChecked.AddMinutes(50));
            // The disabled feed's LastChecked stays within a second of the saved value.
            Assert.Equal(lastChecked, saved[1].Feed.LastChecked.Value.ToUniversalTime(), TimeSpan.FromSeconds(1));
        }
    }
}
