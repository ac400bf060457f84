using System.Collections.Generic;
using System.Collections.ObjectModel;
using VD.Core;
using VD.Core.Settings;
using VD.Core.VideoConversion;
using VDownloader.UI.utils;

namespace VDownloader.UI.ViewModel
{
    public enum SaveAsLayout
    {
        Working,
        Thumbnails
    }

    public class VideoThumbnail
    {
        /// <summary>
        /// The path of the frame's image file.
        /// </summary>
        public string ImageSource { get; set; }

        public int Second { get; set; }
    }

    /// <summary>
    /// What the three panels' view models share: the output profile, saved in the settings, and
    /// the keyboard steps of the selection.
    /// </summary>
    public abstract class PanelViewModel : Notifier
    {
        protected PanelViewModel()
        {
            ConversionProfile = ConversionProfileManager.Instance.FindById(ApplicationSettings.Instance.ConversionProfileIdentify)
                ?? ConversionProfileManager.Instance.FindById(ConversionProfileManager.DEFAULT_PROFILE_ID);
        }

        public VideoConversionProfile ConversionProfile { get; set; }

        /// <summary>
        /// Adds the item after the last selected one, in list order; the first when none is.
        /// </summary>
        protected static void SelectNext<T>(IList<T> items, List<T> selected)
        {
            int index = selected.Count == 0 ? 0 : items.IndexOf(selected[selected.Count - 1]) + 1;
            if (index < items.Count && !selected.Contains(items[index]))
                selected.Add(items[index]);
        }

        protected static void DeselectPrevious<T>(List<T> selected)
        {
            if (selected.Count > 0)
                selected.RemoveAt(selected.Count - 1);
        }
    }

    /// <summary>
    /// A panel that lists Items and keeps the user's selection of them, in the order it was made.
    /// </summary>
    public abstract class ListPanelViewModel<T> : PanelViewModel
    {
        protected ListPanelViewModel()
        {
            Items = new ObservableCollection<T>();
            SelectedItems = new List<T>();
        }

        public ObservableCollection<T> Items { get; private set; }

        public List<T> SelectedItems { get; private set; }

        public void NotifySelectedItems()
        {
            NotifyPropertyChanged("SelectedItems");
        }

        public void ExecuteSelectNextCommand(object param)
        {
            SelectNext(Items, SelectedItems);
        }

        public void ExecuteDeselectPreviousCommand(object param)
        {
            DeselectPrevious(SelectedItems);
        }
    }
}
