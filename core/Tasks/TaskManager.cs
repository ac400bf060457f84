/*
 * Holds the process-wide list of download tasks: AddTask numbers each new task, announces it
 * through TaskListChanged and starts it on the thread pool.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace VD.Core.Tasks
{
    public class TaskManager
    {
        public static TaskManager Instance { get; } = new TaskManager();

        public event NotifyCollectionChangedEventHandler TaskListChanged;

        public List<DownloadTask> Tasks { get; } = new List<DownloadTask>();

        /// <summary>
        /// Adds the task at the top priority, raises TaskListChanged and starts it.
        /// </summary>
        public void AddTask(DownloadTask task)
        {
            // Locking covers Count and Add together, so tasks added at the same time get distinct
            // indexes.
            lock (Tasks)
            {
                task.PriorityIndex = Tasks.Count + 1;
                Tasks.Add(task);
            }
            if (TaskListChanged != null)
                TaskListChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, task));
            Task.Run(() => task.Run());
        }
    }
}
