/*
 * Lists TaskManager's download tasks as DownloadTaskViewModel rows, starting from the tasks that
 * exist at construction and appending one for each task the manager reports later. It also queues
 * the URL typed into the panel through DownloadQueue.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using VD.Core.Tasks;
using VD.Core.Utils;

namespace VDownloader.UI.ViewModel
{
    public class DownloadTabViewModel : PanelViewModel
    {
        public DownloadTabViewModel()
        {
            Tasks = new ObservableCollection<DownloadTaskViewModel>();
            SelectedTasks = new List<DownloadTaskViewModel>();
            foreach (DownloadTask task in TaskManager.Instance.Tasks)
                Tasks.Add(new DownloadTaskViewModel(task));
            // The subscription follows the initial copy, so each task present at construction gets
            // exactly one row.
            TaskManager.Instance.TaskListChanged += TaskListChanged;
        }

        /// <summary>
        /// One view model for each of TaskManager's tasks.
        /// </summary>
        public ObservableCollection<DownloadTaskViewModel> Tasks { get; private set; }

        public List<DownloadTaskViewModel> SelectedTasks { get; private set; }

        public string URL { get; set; }

        public void ExecuteSelectMainActionCommand(MainActionOptions option)
        {
            // DOWNLOAD opens the Save-as dialog. DOWNLOAD_PLAYLIST reads URL as a feed and queues
            // each item straight into the default folder. Any other option queues URL directly
            // without the dialog.
            DownloadQueue.Enqueue(URL, ConversionProfile, option == MainActionOptions.DOWNLOAD ? "download" : "flash", option == MainActionOptions.DOWNLOAD_PLAYLIST);
        }

        public void ExecuteSelectNextCommand(object param)
        {
            SelectNext(Tasks, SelectedTasks);
        }

        public void ExecuteDeselectPreviousCommand(object param)
        {
            DeselectPrevious(SelectedTasks);
        }

        private void TaskListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Rows are only appended, at the end, whatever position the manager reports.
            foreach (DownloadTask task in e.NewItems)
                Tasks.Add(new DownloadTaskViewModel(task));
        }
    }
}
