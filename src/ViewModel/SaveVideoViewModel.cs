/*
 * Backs a save dialog for one video: it gathers the title, thumbnail, duration, size and output
 * name, lets the user trim a start-to-end range in seconds, and closes the window when the user
 * confirms. One constructor receives everything already known and fills the properties at once;
 * the other starts a BackgroundWorker that resolves a downloader handler for the URL and fetches
 * resource info and mirrors off the UI thread. Its completion handler then probes mirror sizes,
 * picks a preview mirror, sets the range and raises OnVideoInfoLoaded. Both paths end by
 * requesting preview frames, which UpdateThumbs builds on a pool task from a local file or a
 * remote MP4 and pushes into Previews and BufferedThumbnails through the window's dispatcher. Many
 * getters are computed, so setters raise change notices for every dependent property name by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VD.Core;
using VD.Core.Common;
using VD.Core.Settings;
using VD.Core.Video;
using VD.Core.Video.Impl;
using VD.Core.Video.Mp4Parser;
using VD.Core.VideoConversion;
using VDownloader.UI.utils;
using VDownloader.UI.utils.converters;
using VDownloader.UI.View;
using WPFLocalization;
using WPFMessageBox;

namespace VDownloader.UI.ViewModel
{
    /// <summary>
    /// Change notices go through the base NotifyPropertyChanged with string names, so renaming a
    /// property means updating every matching string, including the ones raised from other setters
    /// and from the constructors.
    /// </summary>
    public class SaveVideoViewModel : Notifier
    {
        private readonly string _originalFileName;

        /// <summary>
        /// Compared against SaveFolder by IsAutomatedPath, which decides whether ConfirmDialog
        /// checks for an existing file before closing.
        /// </summary>
        private readonly string _originalFolder;

        private VideoConversionProfile _conversionProfile;

        private SaveAsLayout _cutLayout;

        /// <summary>
        /// Cleared when there is neither a remote MP4 URL nor a file name to take frames from;
        /// CuttingEnabled also requires a positive length.
        /// </summary>
        private bool _cuttingEnabled = true;

        private string _fileName;

        private bool _isAudio;

        private bool _isLoadingThumbs = false;

        /// <summary>
        /// _lowValue and _upperValue hold the selected range in seconds. Their setters only accept
        /// values that leave a gap of more than two seconds between them.
        /// </summary>
        private double _lowValue;

        /// <summary>
        /// Caches the parsed remote MP4, so later thumbnail requests for the same URL reuse it
        /// instead of parsing again.
        /// </summary>
        private Mp4File _mp4File;

        /// <summary>
        /// URL used for remote thumbnails. It is empty when filterVideoUrlForMp4 rejects the host,
        /// and an empty value or one not starting with http sends UpdateThumbs to its local-file
        /// branch.
        /// </summary>
        private string _mp4Url;

        private ObservableCollection<VideoThumbnail> _previews = new ObservableCollection<VideoThumbnail>();

        private SaveVideo _parent;

        private string _saveFolder;

        private bool _showThumbnails = false;

        private string _thumbnail;

        private BitmapImage _thumbnailImage;

        private double _upperMaximum;

        private double _upperValue;

        private int _videoLength;

        private string _videoSource;

        private string _videoTitle;

        private string _url = string.Empty;

        /// <summary>
        /// Counts reloads in the retry case of VideoInfoLoader_RunWorkerCompleted; it is reset to 0
        /// once the limit is passed.
        /// </summary>
        private int attempts;

        private bool autoMirrorSelection = true;

        /// <summary>
        /// Exception text kept from a failed fetch; VideoInfoText shows it only when both
        /// isFetchInfoError and isFinalError are set.
        /// </summary>
        private string customError = string.Empty;

        private string fileSize = string.Empty;

        /// <summary>
        /// Set only by the URL constructor. It makes IsInputValidated also wait for
        /// VideoInfoLoaded.
        /// </summary>
        private bool isAsyncLoad = false;

        /// <summary>
        /// isFetchInfoError and isFinalError together pick one of the three VideoInfoText messages.
        /// </summary>
        private bool isFetchInfoError = false;

        private bool isFinalError = false;

        private bool mergeAudio = true;

        private InitialResourceInfo resourceInfo;

        private double _windowHeight = 410;

        private bool videoInfoLoaded = false;

        private bool videoOnlyMirrorSelected = false;

        /// <summary>
        /// Each successful UpdateThumbs pass appends the temp-file pattern it got back; passes that
        /// return early add nothing.
        /// </summary>
        public List<string> TempFilesPatterns = new List<string>();

        /// <summary>
        /// Raised at the very end of VideoInfoLoader_RunWorkerCompleted, after every property has
        /// been filled, so handlers see the complete state.
        /// </summary>
        public event EventHandler OnVideoInfoLoaded;

        /// <summary>
        /// AutoMirrorSelection and ManualMirrorSelection are two views of one field, so each setter
        /// notifies both names plus VideoOnlyMirrorSelected, which also reads that field.
        /// </summary>
        public bool AutoMirrorSelection
        {
            get
            {
                return this.autoMirrorSelection;
            }
            set
            {
                if (this.autoMirrorSelection != value)
                {
                    this.autoMirrorSelection = value;
                    base.NotifyPropertyChanged("AutoMirrorSelection");
                    base.NotifyPropertyChanged("ManualMirrorSelection");
                    base.NotifyPropertyChanged("VideoOnlyMirrorSelected");
                }
            }
        }

        /// <summary>
        /// Kept in step with Previews: UpdateThumbs clears and fills both inside the same
        /// dispatcher calls.
        /// </summary>
        public List<VideoThumbnail> BufferedThumbnails { get; set; }

        public ICommand ConfirmDialogCommand { get; private set; }

        public VideoConversionProfile ConversionProfile
        {
            get
            {
                return this._conversionProfile;
            }
            set
            {
                this._conversionProfile = value;
                // Recomputes the shown size, since GetFileSize reads PreferedQuality and Identity
                // from the new profile.
                this.FileSize = this.GetFileSize();
            }
        }

        public SaveAsLayout CutLayout
        {
            get
            {
                return this._cutLayout;
            }
            set
            {
                this._cutLayout = value;
                base.NotifyPropertyChanged("CutLayout");
            }
        }

        /// <summary>
        /// False for unknown length (0 or less) even when frames could be taken.
        /// </summary>
        public bool CuttingEnabled
        {
            get
            {
                return this._videoLength > 0 && this._cuttingEnabled;
            }
        }

        public int Duration
        {
            get
            {
                return this._videoLength;
            }
        }

        /// <summary>
        /// Shows the length of the selection rather than its end point: LowValue 30 and UpperValue
        /// 90 give "00:01:00". The hh part is the hours component only, so a span of 25 hours reads
        /// "01:00:00".
        /// </summary>
        public string EndTimeline
        {
            get
            {
                return (TimeSpan.FromSeconds(this.UpperValue - this.LowValue)).ToString("hh\\:mm\\:ss");
            }
        }

        public string FileName
        {
            get
            {
                return this._fileName;
            }
            set
            {
                this._fileName = value;
                base.NotifyPropertyChanged("FileName");
                base.NotifyPropertyChanged("IsInputValidated");
            }
        }

        /// <summary>
        /// Reads always recompute through GetFileSize; the setter raises notices for FileSize and
        /// ShowFileSize so bindings re-read it.
        /// </summary>
        public string FileSize
        {
            get
            {
                return this.GetFileSize();
            }
            set
            {
                this.fileSize = value;
                base.NotifyPropertyChanged("FileSize");
                base.NotifyPropertyChanged("ShowFileSize");
            }
        }

        public string InitTimeline
        {
            get
            {
                return (TimeSpan.FromSeconds(this.LowValue)).ToString("hh\\:mm\\:ss");
            }
        }

        /// <summary>
        /// True while the folder is still the one passed to the constructor; changing the folder
        /// turns this off and makes ConfirmDialog close without the overwrite prompt.
        /// </summary>
        public bool IsAutomatedPath
        {
            get
            {
                return this._originalFolder == this.SaveFolder;
            }
        }

        public bool IsFetchError
        {
            get
            {
                return this.isFetchInfoError;
            }
            set
            {
                this.isFetchInfoError = value;
                base.NotifyPropertyChanged("IsFetchError");
            }
        }

        /// <summary>
        /// On the URL path the dialog cannot be confirmed until the background fetch has finished,
        /// even if a name and folder are already present.
        /// </summary>
        public bool IsInputValidated
        {
            get
            {
                if (!this.isAsyncLoad)
                {
                    return !string.IsNullOrEmpty(this.FileName) && !string.IsNullOrEmpty(this.SaveFolder);
                }
                else
                {
                    return !string.IsNullOrEmpty(this.FileName) && !string.IsNullOrEmpty(this.SaveFolder) && this.VideoInfoLoaded;
                }
            }
        }

        public bool IsLoadingThumbnails
        {
            get
            {
                return this._isLoadingThumbs;
            }
            set
            {
                this._isLoadingThumbs = value;
                base.NotifyPropertyChanged("IsLoadingThumbnails");
            }
        }

        /// <summary>
        /// IsRanged needs a known length and a selection that is strictly inside it; IsVideoCut
        /// below compares exactly and has no length check.
        /// </summary>
        public bool IsRanged
        {
            get
            {
                return this._videoLength > 0 && (this.LowValue > 0 || this.UpperValue < this._videoLength);
            }
        }

        public bool IsVideoCut
        {
            get
            {
                return this.LowValue != 0 || this.UpperValue != this._videoLength;
            }
        }

        public string LengthLabel
        {
            get
            {
                return LocExtension.GetString("Length") + ":";
            }
        }

        /// <summary>
        /// Highest value the start slider may take: one second before the end, floored at 0.
        /// UpperValue 120 gives 119; UpperValue 0 gives 0.
        /// </summary>
        public double LowMaximum
        {
            get
            {
                if (this.UpperValue - 1 >= 0)
                {
                    return this.UpperValue - 1;
                }

                return 0;
            }
        }

        public double LowValue
        {
            get
            {
                return this._lowValue;
            }
            set
            {
                // Rejects values at or above LowMaximum - 1, silently and with no notice. With
                // UpperValue 120 the start must be below 118; with UpperValue 0, LowMaximum is 0
                // and any value of -1 or more is ignored.
                if (value >= this.LowMaximum - 1)
                {
                    return;
                }

                this._lowValue = value;
                base.NotifyPropertyChanged("LowValue");
                base.NotifyPropertyChanged("Timeline");
                base.NotifyPropertyChanged("NewLength");
                base.NotifyPropertyChanged("NewLengthLabel");
                base.NotifyPropertyChanged("IsRanged");
            }
        }

        public ResourceLocation ManuallySelectedMirror { get; set; }

        public bool ManualMirrorSelection
        {
            get
            {
                return !this.autoMirrorSelection;
            }
            set
            {
                if (this.autoMirrorSelection != !value)
                {
                    this.autoMirrorSelection = !value;
                    base.NotifyPropertyChanged("ManualMirrorSelection");
                    base.NotifyPropertyChanged("AutoMirrorSelection");
                    base.NotifyPropertyChanged("VideoOnlyMirrorSelected");
                }
            }
        }

        public bool MergeAudio
        {
            get
            {
                return this.mergeAudio;
            }
            set
            {
                this.mergeAudio = value;
                base.NotifyPropertyChanged("MergeAudio");
            }
        }

        /// <summary>
        /// Empty when the selection, truncated to whole seconds, equals the full duration. A range
        /// of 10 to 120 on a 120-second video gives 110 seconds formatted by
        /// SecondsToTimeConverter; 0.4 to 120 gives 119.6, truncated to 119, so it is shown.
        /// </summary>
        public string NewLength
        {
            get
            {
                double selectedLength = this.UpperValue - this.LowValue;
                if ((int)selectedLength == this.Duration)
                {
                    return string.Empty;
                }

                SecondsToTimeConverter secondsToTimeConverter = new SecondsToTimeConverter();
                return secondsToTimeConverter.ConvertRunTime(selectedLength);
            }
        }

        public string NewLengthLabel
        {
            get
            {
                // Uses the same truncated comparison as NewLength, so the label and the value
                // appear and disappear together.
                if ((int)(this.UpperValue - this.LowValue) == this.Duration)
                {
                    return string.Empty;
                }

                return LocExtension.GetString("NewVideoLength");
            }
        }

        public List<VD.Core.ResourceLocation> OriginalMirrors { get; set; }

        public ObservableCollection<VideoThumbnail> Previews
        {
            get
            {
                return this._previews;
            }
            set
            {
                this._previews = value;
                base.NotifyPropertyChanged("Previews");
            }
        }

        public VD.Core.InitialResourceInfo ResourceInfo
        {
            get
            {
                return this.resourceInfo;
            }
        }

        public string SaveFolder
        {
            get
            {
                return this._saveFolder;
            }
            set
            {
                this._saveFolder = value;
                base.NotifyPropertyChanged("SaveFolder");
                base.NotifyPropertyChanged("IsInputValidated");
            }
        }

        public int SelectedTab { get; set; }

        public bool ShowDuration
        {
            get
            {
                return this._videoLength > 0;
            }
        }

        public bool ShowFileSize
        {
            get
            {
                return !string.IsNullOrEmpty(this.FileSize);
            }
        }

        public bool ShowThumbnails
        {
            get
            {
                return this._showThumbnails;
            }
            set
            {
                this._showThumbnails = value;
                base.NotifyPropertyChanged("ShowThumbnails");
            }
        }

        public string Thumbnail
        {
            get
            {
                return this._thumbnail;
            }
            set
            {
                this._thumbnail = value;
                base.NotifyPropertyChanged("Thumbnail");
                base.NotifyPropertyChanged("ThumbnailImage");
            }
        }

        /// <summary>
        /// Falls back to the thumbnail string when no bitmap was given, so the binding can receive
        /// either a BitmapImage or a path or URL.
        /// </summary>
        public object ThumbnailImage
        {
            get
            {
                if (this._thumbnailImage == null)
                {
                    return this._thumbnail;
                }

                return this._thumbnailImage;
            }
            set
            {
                this._thumbnailImage = (BitmapImage)value;
                base.NotifyPropertyChanged("ThumbnailImage");
            }
        }

        /// <summary>
        /// Start and end joined with " - "; the localized complete-video note is appended only when
        /// the range covers exactly 0 to the full length.
        /// </summary>
        public string Timeline
        {
            get
            {
                SecondsToTimeConverter secondsToTimeConverter = new SecondsToTimeConverter();
                string timeline = string.Concat(secondsToTimeConverter.ConvertRunTime(this.LowValue), " - ", secondsToTimeConverter.ConvertRunTime(this.UpperValue));
                if (this.LowValue == 0 && this.UpperValue == this._videoLength)
                {
                    timeline = string.Concat(timeline, " (", LocExtension.GetString("CompleteVideo"), ")");
                }

                return timeline;
            }
        }

        public string TotalLengthLabel
        {
            get
            {
                return LocExtension.GetString("TotalVideoLength") + ":";
            }
        }

        public double UpperMaximum
        {
            get
            {
                return this._upperMaximum;
            }
            set
            {
                this._upperMaximum = value;
                base.NotifyPropertyChanged("UpperMaximum");
            }
        }

        /// <summary>
        /// Lowest value the end slider may take: one second after the start.
        /// </summary>
        public double UpperMinimum
        {
            get
            {
                return this.LowValue + 1;
            }
        }

        public double UpperValue
        {
            get
            {
                return this._upperValue;
            }
            set
            {
                // Rejects values at or below UpperMinimum + 1, that is LowValue + 2, silently.
                // With LowValue 0 the end must be above 2, so a video of 2 seconds or less keeps
                // UpperValue at 0.
                if (value <= this.UpperMinimum + 1)
                {
                    return;
                }

                this._upperValue = value;
                base.NotifyPropertyChanged("UpperValue");
                base.NotifyPropertyChanged("Timeline");
                base.NotifyPropertyChanged("NewLength");
                base.NotifyPropertyChanged("NewLengthLabel");
                base.NotifyPropertyChanged("IsRanged");
            }
        }

        public bool VideoInfoLoaded
        {
            get
            {
                return this.videoInfoLoaded;
            }
            set
            {
                this.videoInfoLoaded = value;
                base.NotifyPropertyChanged("VideoInfoLoaded");
                base.NotifyPropertyChanged("IsInputValidated");
                // Recomputed here because mirrors and their sizes may have just been filled in by
                // the background fetch.
                this.FileSize = this.GetFileSize();
            }
        }

        /// <summary>
        /// Shows the waiting message until a fetch error is flagged, then the generic failure text,
        /// and the stored exception message only when isFinalError is also set.
        /// </summary>
        public string VideoInfoText
        {
            get
            {
                if (!this.isFetchInfoError)
                {
                    return LocExtension.GetString("WaitFetchingInfo");
                }

                if (!this.isFinalError)
                {
                    return LocExtension.GetString("UnableToObtainInitialInfo");
                }

                return this.customError;
            }
        }

        public string VideoLength
        {
            get
            {
                return TextUtil.FormatDurationInSeconds(this._videoLength.ToString());
            }
        }

        public bool VideoOnlyMirrorSelected
        {
            get
            {
                // Meaningful only under manual selection; under automatic selection this reads
                // false whatever was stored.
                return this.videoOnlyMirrorSelected && !this.autoMirrorSelection;
            }
            set
            {
                this.videoOnlyMirrorSelected = value;
                base.NotifyPropertyChanged("VideoOnlyMirrorSelected");
            }
        }

        public string VideoSource
        {
            get
            {
                return this._videoSource;
            }
            set
            {
                // One spaced spelling of a source name is stored without the space; every other
                // value is kept as given.
                if (value == "You Tube")
                {
                    this._videoSource = "YouTube";
                }
                else
                {
                    this._videoSource = value;
                }

                base.NotifyPropertyChanged("VideoSource");
            }
        }

        public string VideoTitle
        {
            get
            {
                return this._videoTitle;
            }
            set
            {
                this._videoTitle = value;
                base.NotifyPropertyChanged("VideoTitle");
            }
        }

        public double WindowHeight
        {
            get
            {
                return this._windowHeight;
            }
            set
            {
                this._windowHeight = value;
                base.NotifyPropertyChanged("WindowHeight");
            }
        }

        /// <summary>
        /// URL path: the dialog opens at once and the rest is filled when the background load
        /// completes.
        /// </summary>
        public SaveVideoViewModel(SaveVideo wnd, VideoConversionProfile profile, string url)
        {
            this.isAsyncLoad = true;
            this._parent = wnd;
            this._conversionProfile = profile;
            // Clearing InitTimeline sends FindSuitableMirror down its empty-InitTimeline branches
            // when GetFileSize calls it.
            this._conversionProfile.InitTimeline = string.Empty;
            this._conversionProfile.DurationTimeline = string.Empty;
            this._url = url;
            this.SaveFolder = ApplicationSettings.Instance.DefaultDirectory;
            this.BufferedThumbnails = new List<VideoThumbnail>();
            this.ConfirmDialogCommand = new RelayCommand(this.ConfirmDialog, param => true);
            // DoWork runs on a pool thread and RunWorkerCompleted on the creating thread's
            // synchronization context; an exception thrown in DoWork is caught by the worker and
            // RunWorkerCompleted still runs.
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += this.VideoInfoLoader_DoWork;
            backgroundWorker.RunWorkerCompleted += this.VideoInfoLoader_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Path for a video whose details are already known: every property is filled synchronously
        /// and no fetch takes place.
        /// </summary>
        public SaveVideoViewModel(SaveVideo wnd, string videoTitle, string thumbnail, int duration, string source, string fileName, string filePath, BitmapImage thumbnailImage = null, string videoUrl = "", InitialResourceInfo resourceInfo = null)
        {
            // Neither the profile nor the resource info is set yet, so the size recomputed by this
            // setter comes out empty under automatic selection.
            this.VideoInfoLoaded = true;
            this._parent = wnd;
            this.resourceInfo = resourceInfo;
            this._thumbnailImage = thumbnailImage;
            // videoUrl must be non-null here, because filterVideoUrlForMp4 lowercases it.
            this._mp4Url = this.filterVideoUrlForMp4(videoUrl);
            if (string.IsNullOrEmpty(this._mp4Url) && string.IsNullOrEmpty(fileName))
            {
                this._cuttingEnabled = false;
            }

            this.BufferedThumbnails = new List<VideoThumbnail>();
            this.ConfirmDialogCommand = new RelayCommand(this.ConfirmDialog, param => true);
            this.VideoTitle = videoTitle;
            this.Thumbnail = thumbnail;
            // Assigned to the field directly, so the notices for the properties computed from it
            // are raised by hand below.
            this._videoLength = duration;
            base.NotifyPropertyChanged("VideoLength");
            base.NotifyPropertyChanged("CuttingEnabled");
            base.NotifyPropertyChanged("ThumbnailImage");
            this.VideoSource = source;
            this.FileName = fileName;
            this._originalFileName = fileName;
            this.SaveFolder = filePath;
            this._originalFolder = filePath;
            // Order matters: UpperValue is checked against LowValue (still 0), and LowValue
            // against the new UpperValue. For a duration of 120, UpperValue becomes 120, then
            // assigning 0 passes (0 < 118) and raises the range notices.
            this.UpperMaximum = duration;
            this.UpperValue = duration;
            this.LowValue = 0;
            base.NotifyPropertyChanged("LowMaximum");
            base.NotifyPropertyChanged("UpperMinimum");
            base.NotifyPropertyChanged("Timeline");
            base.NotifyPropertyChanged("NewLength");
            base.NotifyPropertyChanged("NewLengthLabel");
            this.VideoInfoLoaded = true;
            // A file name ending in one of these audio extensions marks the item as audio: no
            // thumbnails are fetched, and ResetFolder picks the music folder.
            if (this.FileName.ToLower().EndsWith(".mp2") || this.FileName.ToLower().EndsWith(".mp3") || this.FileName.ToLower().EndsWith(".aac") || this.FileName.ToLower().EndsWith(".wav"))
            {
                this._isAudio = true;
            }

            if (duration <= 0 || this._isAudio)
            {
                this.WindowHeight = 410;
            }
            else
            {
                // At most 30 preview frames are requested: a 12-second video asks for 12, a
                // 300-second one for 30.
                uint thumbnailCount = (uint)(duration <= 30 ? duration : 30);
                this.GetThumbnails(0, thumbnailCount);
            }
        }

        /// <summary>
        /// Under automatic selection the size comes from the first mirror FindSuitableMirror
        /// returns for the profile's preferred quality; under manual selection it is the chosen
        /// mirror's own text, or empty when none is chosen.
        /// </summary>
        public string GetFileSize()
        {
            if (this.ConversionProfile == null || this.resourceInfo == null)
            {
                // Missing profile or resource info gives an empty size only under automatic
                // selection; manual selection goes on to read ManuallySelectedMirror.
                if (this.AutoMirrorSelection)
                {
                    return string.Empty;
                }
            }

            if (this.AutoMirrorSelection)
            {
                VideoQuality preferedQuality = (VideoQuality)this.ConversionProfile.PreferedQuality;
                List<ResourceLocation> resourceLocations = this.FindSuitableMirror(preferedQuality);
                if (resourceLocations == null || resourceLocations.Count <= 0)
                {
                    return string.Empty;
                }

                // A mirror with no separate related stream reports its own size text as stored.
                if (resourceLocations[0].RelatedResource == null)
                {
                    return resourceLocations[0].FileSize;
                }

                // A mirror paired with a related stream is shown as the sum of both sizes:
                // 52428800 bytes plus 5242880 bytes is 57671680, formatted as "55 MB".
                long fileSizeLong = resourceLocations[0].FileSizeLong + resourceLocations[0].RelatedResource.FileSizeLong;
                if (fileSizeLong <= 0)
                {
                    return string.Empty;
                }

                return this.GetFileSizeFormatted(fileSizeLong);
            }
            else
            {
                if (this.ManuallySelectedMirror != null)
                {
                    return this.ManuallySelectedMirror.FileSize;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// This returns at once. Thumbnails arrive later on a pool thread; when that work fails, the
        /// loading indicator is turned off.
        /// </summary>
        public void GetThumbnails(uint startingSecond, uint offset)
        {
            // The continuation runs only when UpdateThumbs throws; it then clears the loading flag
            // from the pool thread.
            Task.Factory.StartNew(() => this.UpdateThumbs(startingSecond, offset)).ContinueWith(t => this.IsLoadingThumbnails = false, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Audio items go to the music directory from application settings, everything else to the
        /// default directory.
        /// </summary>
        public void ResetFolder()
        {
            if (this._isAudio)
            {
                this.SaveFolder = ApplicationSettings.Instance.DefaultMusicDirectory;
            }
            else
            {
                this.SaveFolder = ApplicationSettings.Instance.DefaultDirectory;
            }
        }

        /// <summary>
        /// Sets DialogResult on the window, which closes it with a positive result. When the folder
        /// was changed by the user it closes at once; otherwise it first checks for a file with the
        /// same name in the folder.
        /// </summary>
        private void ConfirmDialog(object param)
        {
            if (!this.IsAutomatedPath)
            {
                this._parent.DialogResult = true;
                return;
            }

            if (File.Exists(Path.Combine(this.SaveFolder, this.FileName)))
            {
                // Answering No leaves the dialog open so the user can change the name or the
                // folder.
                if (WPFMessageBox.MessageBox.Show(LocExtension.GetString("ApplicationName"), LocExtension.GetString("FileExistsOverwrite"), WPFMessageBoxButtons.YesNo, WPFMessageBoxImage.Question, "") == WPFMessageBoxResult.Yes)
                {
                    this._parent.DialogResult = true;
                }
            }
            else
            {
                this._parent.DialogResult = true;
                return;
            }
        }

        /// <summary>
        /// Matching ignores case and looks for a host fragment anywhere in the URL. A match returns
        /// empty, which disables remote MP4 thumbnails for that URL.
        /// </summary>
        private string filterVideoUrlForMp4(string videoUrl)
        {
            string lower = videoUrl.ToLower();
            if (lower.Contains("expotv.com/"))
            {
                return string.Empty;
            }

            if (lower.Contains("rutube.ru/"))
            {
                return string.Empty;
            }

            if (lower.Contains("ted.com/"))
            {
                return string.Empty;
            }

            return videoUrl;
        }

        /// <summary>
        /// Ranks mirrors for the profile and returns a list whose first entry GetFileSize uses; it
        /// returns an empty list rather than null when nothing fits.
        /// </summary>
        private List<ResourceLocation> FindSuitableMirror(VideoQuality qualityIndex)
        {
            if (this.resourceInfo == null || this.resourceInfo.Mirrors == null)
            {
                return new List<ResourceLocation>();
            }

            List<ResourceLocation> resourceLocations = null;
            ResourceLocation audioOnlyMirror = this.resourceInfo.Mirrors.FirstOrDefault(m => m.AudioOnly);
            ResourceLocation videoMirror = this.resourceInfo.Mirrors.FirstOrDefault(m => !m.AudioOnly);
            List<ResourceLocation> candidates = new List<ResourceLocation>(this.resourceInfo.Mirrors);
            // When audio-only and video mirrors both exist, only the video mirrors stay as
            // candidates; with a single kind all mirrors remain.
            if (audioOnlyMirror != null && videoMirror != null)
            {
                candidates = this.resourceInfo.Mirrors.Where(m => !m.AudioOnly).ToList();
            }

            if (candidates.Count == 0)
            {
                candidates = this.resourceInfo.Mirrors.Where(m => !m.AudioOnly).ToList();
            }

            // This check ignores case and searches all mirrors; the later audio checks match
            // "Audio" exactly and search only the candidates.
            if (this.ConversionProfile.Identity.ToLower().Contains("audio") && audioOnlyMirror != null)
            {
                List<ResourceLocation> audioMirrors = this.resourceInfo.Mirrors.Where(m => m.AudioOnly).OrderByDescending(m => m.Bitrate).ToList();
                if (audioMirrors != null && audioMirrors.Count > 0)
                {
                    return new List<ResourceLocation>()
                    {
                        audioMirrors[0]
                    };
                }
            }

            ResourceLocation suitableMirror = candidates.Where(m => {
                if (m == null)
                {
                    return false;
                }
                return !string.IsNullOrEmpty(m.URL);
            }).OrderByDescending(m => m.VideoStreamQuality).FirstOrDefault();
            // The stricter rules below apply only when the profile asks to try the original stream
            // and names a preferred stream type; otherwise resourceLocations stays null and the
            // fallback after this block runs.
            if (this.ConversionProfile.TryOriginal)
            {
                VideoStreamTypes? preferedStreamType = this.ConversionProfile.PreferedStreamType;
                if (preferedStreamType.HasValue)
                {
                    // Audio output prefers the highest-bitrate standalone audio-only MP4. Failing
                    // that, it takes the lowest-quality standalone mirror, since only the audio is
                    // kept. If neither exists, the returned list is empty.
                    if (this.ConversionProfile.Identity.Contains("Audio") || this.ConversionProfile.FileFormat == ".mp3")
                    {
                        suitableMirror = candidates.Where(m => {
                            if (m == null)
                            {
                                return false;
                            }
                            if (string.IsNullOrEmpty(m.URL))
                            {
                                return false;
                            }
                            if (m.RelatedResource != null)
                            {
                                return false;
                            }
                            if (!m.AudioOnly)
                            {
                                return false;
                            }
                            return m.RawStreamType.ToLower() == "mp4";
                        }).OrderByDescending(m => m.Bitrate).FirstOrDefault();
                        if (suitableMirror == null)
                        {
                            suitableMirror = candidates.Where(m => {
                                if (m == null)
                                {
                                    return false;
                                }
                                if (string.IsNullOrEmpty(m.URL))
                                {
                                    return false;
                                }
                                return m.RelatedResource == null;
                            }).OrderBy(m => m.VideoStreamQuality).FirstOrDefault();
                        }
                        if (suitableMirror == null)
                        {
                            return new List<ResourceLocation>();
                        }

                        return new List<ResourceLocation>()
                        {
                            suitableMirror
                        };
                    }
                    // Only mirrors whose VideoStreamQuality is strictly below
                    // Utils.NextQualityLevel(qualityIndex) and whose StreamType equals the
                    // preferred type qualify, best first.
                    int nextQualityLevel = Utils.NextQualityLevel(qualityIndex);
                    if (!string.IsNullOrEmpty(this.ConversionProfile.InitTimeline))
                    {
                        resourceLocations = (
                            from m in candidates
                            where (m == null ? false : m.VideoStreamQuality < nextQualityLevel) && m.StreamType == this.ConversionProfile.PreferedStreamType && !string.IsNullOrEmpty(m.URL)
                            orderby m.VideoStreamQuality descending
                            select m).ToList();
                    }
                    else
                    {
                        resourceLocations = (
                            from m in candidates
                            where (m == null ? false : m.VideoStreamQuality < nextQualityLevel) && m.StreamType == this.ConversionProfile.PreferedStreamType && !string.IsNullOrEmpty(m.URL)
                            orderby m.VideoStreamQuality descending
                            select m).ToList();
                    }
                }
            }

            // Fallback used when the TryOriginal rules did not run. An empty list from those rules
            // is not null, so it does not reach this fallback.
            if (resourceLocations == null)
            {
                if (!string.IsNullOrEmpty(this.ConversionProfile.InitTimeline))
                {
                    if (this.ConversionProfile.Identity.Contains("Audio") || this.ConversionProfile.FileFormat == ".mp3")
                    {
                        suitableMirror = candidates.Where(m => {
                            if (m == null)
                            {
                                return false;
                            }
                            if (string.IsNullOrEmpty(m.URL))
                            {
                                return false;
                            }
                            if (m.RelatedResource != null)
                            {
                                return false;
                            }
                            if (!m.AudioOnly)
                            {
                                return false;
                            }
                            return m.RawStreamType.ToLower() == "mp4";
                        }).OrderByDescending(m => m.Bitrate).FirstOrDefault();
                        if (suitableMirror == null)
                        {
                            suitableMirror = candidates.Where(m => {
                                if (m == null)
                                {
                                    return false;
                                }
                                if (string.IsNullOrEmpty(m.URL))
                                {
                                    return false;
                                }
                                return m.RelatedResource == null;
                            }).OrderBy(m => m.VideoStreamQuality).FirstOrDefault();
                        }
                        if (suitableMirror == null)
                        {
                            return new List<ResourceLocation>();
                        }

                        return new List<ResourceLocation>()
                        {
                            suitableMirror
                        };
                    }
                    // Here the quality bound is inclusive (<=) and the stream type is not checked,
                    // so more mirrors qualify than under the TryOriginal rule.
                    resourceLocations = (
                        from m in candidates
                        where (m == null ? false : m.VideoStreamQuality <= Utils.NextQualityLevel(qualityIndex)) && !string.IsNullOrEmpty(m.URL)
                        orderby m.VideoStreamQuality descending
                        select m).ToList();
                }
                else
                {
                    if (this.ConversionProfile.Identity.Contains("Audio") || this.ConversionProfile.FileFormat == ".mp3")
                    {
                        suitableMirror = candidates.Where(m => {
                            if (m == null)
                            {
                                return false;
                            }
                            if (string.IsNullOrEmpty(m.URL))
                            {
                                return false;
                            }
                            if (m.RelatedResource != null)
                            {
                                return false;
                            }
                            if (!m.AudioOnly)
                            {
                                return false;
                            }
                            return m.RawStreamType.ToLower() == "mp4";
                        }).OrderByDescending(m => m.Bitrate).FirstOrDefault();
                        if (suitableMirror == null)
                        {
                            suitableMirror = candidates.Where(m => {
                                if (m == null)
                                {
                                    return false;
                                }
                                if (string.IsNullOrEmpty(m.URL))
                                {
                                    return false;
                                }
                                return m.RelatedResource == null;
                            }).OrderBy(m => m.VideoStreamQuality).FirstOrDefault();
                        }
                        if (suitableMirror == null)
                        {
                            return new List<ResourceLocation>();
                        }

                        return new List<ResourceLocation>()
                        {
                            suitableMirror
                        };
                    }
                    // Same filter as the InitTimeline branch: a URL is required and quality may
                    // not exceed Utils.NextQualityLevel(qualityIndex), best first.
                    resourceLocations = (
                        from m in candidates
                        where (m == null ? false : m.VideoStreamQuality <= Utils.NextQualityLevel(qualityIndex)) && !string.IsNullOrEmpty(m.URL)
                        orderby m.VideoStreamQuality descending
                        select m).ToList();
                }
                if (resourceLocations == null)
                {
                    return new List<ResourceLocation>();
                }
                // A new list is returned, so callers that change it do not touch the query result.
                return new List<ResourceLocation>(resourceLocations);
            }
            List<ResourceLocation> result = new List<ResourceLocation>();
            Utils.Add(result, resourceLocations);
            return result;
        }

        /// <summary>
        /// Builds the output name from a template of %-tokens, then appends an extension taken from
        /// the profile or from the mirror. It returns empty when no resource info was fetched.
        /// </summary>
        private string GetFileName(VideoDownloadHandler handler)
        {
            if (this.resourceInfo == null)
            {
                return string.Empty;
            }

            string fileName = string.Empty;
            // The profile's own template wins whenever it is non-null, even if it is blank; only a
            // null one falls back to the application-wide OutputFileFormat.
            string fileNameFormat = (this._conversionProfile.FeedFileNameFormat != null ? this._conversionProfile.FeedFileNameFormat.Trim() : ApplicationSettings.Instance.OutputFileFormat.Trim());
            if (!string.IsNullOrWhiteSpace(fileNameFormat))
            {
                fileName = fileNameFormat;
                // Each test looks for the token word without the %, while Replace needs the %
                // form, so a word that appears without % merely triggers a Replace that changes
                // nothing.
                if (fileName.Contains("title"))
                {
                    fileName = fileName.Replace("%title", this.resourceInfo.Title);
                }

                if (fileName.Contains("brand"))
                {
                    fileName = fileName.Replace("%brand", "VDownloader");
                }

                if (fileName.Contains("length") && this.resourceInfo.Duration != null)
                {
                    // "01:02:03" becomes "01h02m03s"; "00:04:05" becomes "00h04m05s", then
                    // "04m05s" once "00h" is removed; a two-part "04:05" becomes "04m05s".
                    string[] durationParts = this.resourceInfo.Duration.Split(':');
                    string length = (durationParts.Length != 3 ? string.Concat(durationParts[0], "m", durationParts[1], "s") : string.Concat(durationParts[0], "h", durationParts[1], "m", durationParts[2], "s"));
                    length = length.Replace("00h", string.Empty);
                    fileName = fileName.Replace("%length", length);
                }

                if (fileName.Contains("download-date"))
                {
                    fileName = fileName.Replace("%download-date", DateTime.Now.ToString("yyyy-MM-dd"));
                }

                if (fileName.Contains("%download-time"))
                {
                    // The "HH:mm:ss" format always yields three parts, so 00:15:30 gives "15m30s"
                    // after "00h" is removed.
                    string[] downloadTimeParts = DateTime.Now.ToString("HH:mm:ss").Split(':');
                    string downloadTime = (downloadTimeParts.Length != 3 ? string.Concat(downloadTimeParts[0], "m", downloadTimeParts[1], "s") : string.Concat(downloadTimeParts[0], "h", downloadTimeParts[1], "m", downloadTimeParts[2], "s"));
                    downloadTime = downloadTime.Replace("00h", string.Empty);
                    fileName = fileName.Replace("%download-time", downloadTime);
                }

                if (fileName.Contains("upload-date"))
                {
                    // With no upload date on the resource, today's date is used instead.
                    fileName = fileName.Replace("%upload-date", this.resourceInfo.UploadDate.HasValue ? this.resourceInfo.UploadDate.Value.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd"));
                }

                if (fileName.Contains("upload-time"))
                {
                    string[] uploadTimeParts = (this.resourceInfo.UploadDate.HasValue ? this.resourceInfo.UploadDate.Value.ToString("HH:mm:ss").Split(':') : DateTime.Now.ToString("HH:mm:ss").Split(':'));
                    string uploadTime = (uploadTimeParts.Length != 3 ? string.Concat(uploadTimeParts[0], "m", uploadTimeParts[1], "s") : string.Concat(uploadTimeParts[0], "h", uploadTimeParts[1], "m", uploadTimeParts[2], "s"));
                    uploadTime = uploadTime.Replace("00h", string.Empty);
                    fileName = fileName.Replace("%upload-time", uploadTime);
                }

                if (fileName.Contains("source"))
                {
                    fileName = fileName.Replace("%source", handler.Name);
                }

                if (fileName.Contains("cat"))
                {
                    fileName = fileName.Replace("%cat", "unknown");
                }

                if (fileName.Contains("format"))
                {
                    fileName = fileName.Replace("%format", this._conversionProfile.FileFormat);
                }

                // A profile height of 720 gives "720p"; a height of 0 or less removes the token.
                if (fileName.Contains("res"))
                {
                    string resolution = string.Empty;
                    if (this._conversionProfile.Height > 0)
                    {
                        resolution = string.Concat(this._conversionProfile.Height, "p");
                    }

                    fileName = fileName.Replace("%res", resolution);
                }

                if (fileName.Contains("size"))
                {
                    fileName = fileName.Replace("%size", string.Empty);
                }

                // Every remaining % is dropped, including any in text inserted by earlier tokens:
                // a title "100% Live" ends up as "100 Live".
                fileName = fileName.Replace("%", string.Empty);
                fileName = Utils.FormatFileName(fileName);
            }

            // When the template is empty or reduces to nothing, the title with a fixed bracketed
            // suffix is used.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Utils.FormatFileName(string.Format("{0} [VDownloader]", this.resourceInfo.Title));
            }

            // The extension starts from the mirror chosen by
            // ConversionProfileManager.FindSuitableMirror, not this class's FindSuitableMirror,
            // and is overridden by any profile FileFormat.
            List<ResourceLocation> resourceLocations = ConversionProfileManager.FindSuitableMirror(this.resourceInfo.Mirrors, this._conversionProfile, false);
            string fileFormat = BaseVideoDownloader.GetFileFormat(this.resourceInfo.MappedUrl, resourceLocations.ToArray());
            if (!string.IsNullOrEmpty(this._conversionProfile.FileFormat))
            {
                // A profile format of "mp4" becomes ".mp4"; ".mp4" is kept as is.
                fileFormat = (!this._conversionProfile.FileFormat.StartsWith(".") ? string.Concat(".", this._conversionProfile.FileFormat) : this._conversionProfile.FileFormat);
            }

            return string.Concat(fileName, fileFormat);
        }

        /// <summary>
        /// Picks the largest unit the size strictly exceeds, with up to two decimals: 1536 gives
        /// "1.5 KB", exactly 1024 stays "1024 B". Commas are turned into dots so cultures with a
        /// decimal comma print the same text.
        /// </summary>
        private string GetFileSizeFormatted(long size)
        {
            return (size > 1073741824 ? string.Format("{0} GB", ((double)size / 1073741824).ToString("0.##")) : (size > 1048576 ? string.Format("{0} MB", ((double)size / 1048576).ToString("0.##")) : (size > 1024 ? string.Format("{0} KB", ((double)size / 1024).ToString("0.##")) : string.Format("{0} B", ((double)size).ToString("0.##"))))).Replace(",", ".");
        }

        /// <summary>
        /// Runs on a pool thread. Every change to bound collections goes through the window's
        /// Dispatcher.Invoke, which blocks until the UI thread has applied it, so frames appear one
        /// by one in order.
        /// </summary>
        private void UpdateThumbs(uint startingSecond, uint offset)
        {
            FFmpegUtility.VideoStreamInfo videoStreamInfo;
            string tempFilesPattern = string.Empty;
            if (string.IsNullOrEmpty(this._mp4Url) || !this._mp4Url.ToLower().StartsWith("http"))
            {
                // The local file is looked for as SaveFolder plus FileName, so a renamed file or
                // changed folder leads to the early return below.
                string localFile = string.Concat(this.SaveFolder, "\\", this.FileName);
                if (!File.Exists(localFile))
                {
                    this.WindowHeight = 410;
                    this.CutLayout = SaveAsLayout.Working;
                    this.IsLoadingThumbnails = false;
                    this.ShowThumbnails = false;
                    return;
                }

                this._parent.Dispatcher.Invoke(() => {
                    this.CutLayout = SaveAsLayout.Working;
                    this.IsLoadingThumbnails = true;
                    this.ShowThumbnails = false;
                    this.WindowHeight = 410;
                });
                FFmpegUtility ffmpegUtility = new FFmpegUtility();
                // Frames are scaled to 280 by 170. The temp pattern returned in tempFilesPattern is
                // recorded in TempFilesPatterns after the previews are shown.
                string[] thumbnailBitmaps = ffmpegUtility.GetThumbnailBitmaps(localFile, new System.Windows.Size(280, 170), out videoStreamInfo, out tempFilesPattern, true);
                if (thumbnailBitmaps.Length == 0)
                {
                    this.WindowHeight = 410;
                    this.CutLayout = SaveAsLayout.Working;
                    this.IsLoadingThumbnails = false;
                    this.ShowThumbnails = false;
                    return;
                }

                // Both image controls show the first frame; a missing control or a bad path is
                // ignored so the frame list is still filled.
                this._parent.Dispatcher.Invoke(() => {
                    try
                    {
                        (this._parent.FindName("imgThumb") as System.Windows.Controls.Image).Source = new BitmapImage(new Uri(thumbnailBitmaps[0], UriKind.RelativeOrAbsolute));
                        (this._parent.FindName("imgThumb1") as System.Windows.Controls.Image).Source = new BitmapImage(new Uri(thumbnailBitmaps[0], UriKind.RelativeOrAbsolute));
                    }
                    catch
                    {
                    }
                    this.BufferedThumbnails.Clear();
                    this.Previews.Clear();
                });
                // Frames are tagged with consecutive seconds from startingSecond: a start of 0
                // gives seconds 0, 1, 2 and so on.
                for (int i = 0; i < thumbnailBitmaps.Length; i++)
                {
                    string thumbnailBitmap = thumbnailBitmaps[i];
                    VideoThumbnail videoThumbnail = new VideoThumbnail()
                    {
                        ImageSource = thumbnailBitmap,
                        Second = (int)(startingSecond + i)
                    };
                    this._parent.Dispatcher.Invoke(() => {
                        this.BufferedThumbnails.Add(videoThumbnail);
                        this.Previews.Add(videoThumbnail);
                    });
                }

                // The taller thumbnail layout is applied only when the second tab is selected;
                // otherwise the flags change but the layout stays in its working state.
                this._parent.Dispatcher.Invoke(() => {
                    this.IsLoadingThumbnails = false;
                    this.ShowThumbnails = true;
                    if (this.SelectedTab == 1)
                    {
                        this.CutLayout = SaveAsLayout.Thumbnails;
                        this.WindowHeight = 535;
                    }
                });
                this.TempFilesPatterns.Add(tempFilesPattern);
            }
            else
            {
                this._parent.Dispatcher.Invoke(() => {
                    this.CutLayout = SaveAsLayout.Working;
                    this.IsLoadingThumbnails = true;
                    this.ShowThumbnails = false;
                    this.WindowHeight = 410;
                });
                MP4Parser mp4Parser = new MP4Parser();
                // Parsed only on the first remote pass and reused through _mp4File afterwards.
                if (this._mp4File == null)
                {
                    this._mp4File = mp4Parser.GetMp4File(this._mp4Url);
                }

                // Unlike the local branch, this call receives the start second and the frame
                // count, and a null result is treated like an empty one.
                string[] remoteThumbnails = mp4Parser.GetRemoteThumbnails(this._mp4Url, startingSecond, offset, this._mp4File, out tempFilesPattern);
                if (remoteThumbnails == null || remoteThumbnails.Length == 0)
                {
                    this.WindowHeight = 410;
                    this.CutLayout = SaveAsLayout.Working;
                    this.IsLoadingThumbnails = false;
                    this.ShowThumbnails = false;
                    return;
                }

                this._parent.Dispatcher.Invoke(() => {
                    this.BufferedThumbnails.Clear();
                    this.Previews.Clear();
                });

                for (int j = 0; j < remoteThumbnails.Length; j++)
                {
                    string remoteThumbnail = remoteThumbnails[j];
                    VideoThumbnail videoThumbnail = new VideoThumbnail()
                    {
                        ImageSource = remoteThumbnail,
                        Second = (int)(startingSecond + j)
                    };
                    this._parent.Dispatcher.Invoke(() => {
                        this.BufferedThumbnails.Add(videoThumbnail);
                        this.Previews.Add(videoThumbnail);
                    });
                }

                this._parent.Dispatcher.Invoke(() => {
                    this.IsLoadingThumbnails = false;
                    this.ShowThumbnails = true;
                    if (this.SelectedTab == 1)
                    {
                        this.CutLayout = SaveAsLayout.Thumbnails;
                        this.WindowHeight = 535;
                    }
                });
                this.TempFilesPatterns.Add(tempFilesPattern);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It fills resourceInfo, _videoSource and _fileName as plain
        /// fields; the completion handler raises the notices for them.
        /// </summary>
        private void VideoInfoLoader_DoWork(object sender, DoWorkEventArgs e)
        {
            // With no URL, resourceInfo stays null and the completion handler reports a fetch
            // error.
            if (string.IsNullOrEmpty(this._url))
            {
                return;
            }

            // Reset on each run, so a retry started from the completion handler begins without the
            // previous error.
            this.isFinalError = false;
            this.customError = string.Empty;
            ResourceLocation resourceLocation = new ResourceLocation(this._url);
            VideoDownloadHandler handlerByURL = VideoDownloadExtension.GetHandlerByURL(this._url);
            // Thrown into the worker, which passes it to RunWorkerCompleted; resourceInfo is still
            // null there, so the dialog shows a fetch error.
            if (handlerByURL == null)
            {
                throw new VDownloaderException(LocExtension.GetString("UnableToObtainInitialInfo"));
            }

            // For one handler name the display name comes from SiteName with its first letter
            // raised: "example" becomes "Example".
            this._videoSource = (handlerByURL.Name.ToLower() != "videoplex" ? handlerByURL.Name : string.Concat(handlerByURL.SiteName.First().ToString().ToUpper(), handlerByURL.SiteName.Substring(1)));
            resourceLocation.ProtocolProviderType = handlerByURL.Type.AssemblyQualifiedName;
            BaseVideoDownloader baseVideoDownloader = (BaseVideoDownloader)Activator.CreateInstance(handlerByURL.Type);
            try
            {
                this.resourceInfo = baseVideoDownloader.GetInitialResourceInfo(resourceLocation, false, false, false, true);
            }
            catch (Exception exception)
            {
                // On failure the same resource is requested a second time with different flags;
                // only if that attempt gives no mirrors is the original exception message kept as
                // the final error.
                if (handlerByURL.Name != "ESPN")
                {
                    this.resourceInfo = baseVideoDownloader.GetInitialResourceInfo(resourceLocation, true, false, false, false);
                    if (this.resourceInfo == null || this.resourceInfo.Mirrors == null || this.resourceInfo.Mirrors.Count == 0)
                    {
                        this.isFinalError = true;
                        this.customError = exception.Message;
                    }
                }
                else
                {
                    // For one handler the clip id is cut from the URL between "clip?id=" and the
                    // next "&", and the request is repeated against an alternate clip URL built
                    // from it.
                    string clipId = TextUtil.JustAfter(this._url, "clip?id=", "&");
                    if (!string.IsNullOrEmpty(clipId))
                    {
                        string clipUrl = string.Format("http://www.espn.com.ar/videohub/video/clipDeportes?id={0}", clipId);
                        resourceLocation.URL = clipUrl;
                        this.resourceInfo = baseVideoDownloader.GetInitialResourceInfo(resourceLocation, false, false, false, false);
                    }
                }
            }
            // Computed after the fetch, because GetFileName reads the title, duration, upload date
            // and mirrors from resourceInfo.
            this._fileName = this.GetFileName(handlerByURL);
        }

        /// <summary>
        /// Runs after every DoWork, including failed ones, and turns the fetched data into bound
        /// state.
        /// </summary>
        private void VideoInfoLoader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A missing mapped URL counts as a failed fetch even when resource info exists.
            if (this.resourceInfo == null || this.resourceInfo.MappedUrl == null)
            {
                this.IsFetchError = true;
                base.NotifyPropertyChanged("VideoInfoText");
                base.NotifyPropertyChanged("IsInputValidated");
                return;
            }

            // For the host in this check, a URL that is neither a /videos/ link nor live starts
            // another load. The count is checked before it is raised, so attempts 0 to 6 each
            // retry (seven reloads) and the eighth completion reports the error and resets the
            // count.
            if (this.resourceInfo.OriginalURL.ToString().Contains("twitch.tv/") && !this.resourceInfo.OriginalURL.ToString().Contains("/videos/") && !this.resourceInfo.MappedUrl.IsLive)
            {
                if (this.attempts > 6)
                {
                    this.attempts = 0;
                    this.IsFetchError = true;
                    base.NotifyPropertyChanged("VideoInfoText");
                    base.NotifyPropertyChanged("IsInputValidated");
                    return;
                }
                this.attempts++;
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += this.VideoInfoLoader_DoWork;
                backgroundWorker.RunWorkerCompleted += this.VideoInfoLoader_RunWorkerCompleted;
                backgroundWorker.RunWorkerAsync();
                return;
            }

            // Mirrors without size text are probed over the network; streaming mirror types are
            // skipped.
            foreach (ResourceLocation mirror in this.resourceInfo.Mirrors)
            {
                if (!string.IsNullOrEmpty(mirror.FileSize) || mirror is F4MResourceLocation || mirror is RtmpResourceLocation)
                {
                    continue;
                }

                long remoteFileSize = BaseVideoDownloader.GetRemoteFileSize(mirror.URL);
                long relatedFileSize = 0;
                // The related stream is probed only when the main one gave a size, and the two are
                // added together; a total of 0 or less leaves the mirror unchanged.
                if (remoteFileSize > 0 && mirror.RelatedResource != null)
                {
                    relatedFileSize = BaseVideoDownloader.GetRemoteFileSize(mirror.RelatedResource.URL);
                }

                remoteFileSize = remoteFileSize + relatedFileSize;
                if (remoteFileSize <= 0)
                {
                    continue;
                }

                mirror.FileSizeLong = remoteFileSize;
                mirror.FileSize = this.GetFileSizeFormatted(remoteFileSize);
            }
            // The lowest-quality standalone video mirror serves as the thumbnail source, so remote
            // frames come from the smallest file.
            ResourceLocation previewMirror = (
                from mirror in this.resourceInfo.Mirrors
                where mirror.RelatedResource == null && !(mirror is F4MResourceLocation) && !(mirror is RtmpResourceLocation) && !mirror.AudioOnly
                orderby mirror.VideoStreamQuality
                select mirror).FirstOrDefault();
            if (previewMirror != null)
            {
                this._mp4Url = this.filterVideoUrlForMp4(previewMirror.URL);
            }

            // Same rule as the synchronous constructor: without a remote MP4 or a file name there
            // is nothing to take frames from.
            if (string.IsNullOrEmpty(this._mp4Url) && string.IsNullOrEmpty(this._fileName))
            {
                this._cuttingEnabled = false;
            }

            this.VideoTitle = this.resourceInfo.Title;
            this.Thumbnail = this.resourceInfo.Thumbnail;
            // The field is set first because UpperValue, LowValue and the range notices read it.
            this._videoLength = this.resourceInfo.DurationInSeconds;
            base.NotifyPropertyChanged("VideoLength");
            base.NotifyPropertyChanged("CuttingEnabled");
            base.NotifyPropertyChanged("VideoSource");
            base.NotifyPropertyChanged("FileName");
            this.UpperMaximum = this.resourceInfo.DurationInSeconds;
            this.UpperValue = this.resourceInfo.DurationInSeconds;
            this.LowValue = 0;
            base.NotifyPropertyChanged("LowMaximum");
            base.NotifyPropertyChanged("UpperMinimum");
            base.NotifyPropertyChanged("Timeline");
            base.NotifyPropertyChanged("NewLength");
            base.NotifyPropertyChanged("NewLengthLabel");
            base.NotifyPropertyChanged("ShowDuration");
            // The name here comes from GetFileName, so the audio check follows the extension from
            // the profile or from the mirror.
            if (this.FileName.ToLower().EndsWith(".mp2") || this.FileName.ToLower().EndsWith(".mp3") || this.FileName.ToLower().EndsWith(".aac") || this.FileName.ToLower().EndsWith(".wav"))
            {
                this._isAudio = true;
            }

            if (this.resourceInfo.DurationInSeconds <= 0 || this._isAudio)
            {
                this.WindowHeight = 410;
            }
            else
            {
                // Caps the frame request at 30 seconds, as in the synchronous constructor.
                uint thumbnailCount = (uint)(this.resourceInfo.DurationInSeconds <= 30 ? this.resourceInfo.DurationInSeconds : 30);
                this.GetThumbnails(0, thumbnailCount);
            }
            // Setting this recomputes FileSize now that mirror sizes are known, and enables
            // confirmation through IsInputValidated.
            this.VideoInfoLoaded = true;
            this.AutoMirrorSelection = true;
            this.OriginalMirrors = this.resourceInfo.Mirrors;
            if (this.OnVideoInfoLoaded != null)
            {
                this.OnVideoInfoLoaded(this, new EventArgs());
            }
        }
    }
}
