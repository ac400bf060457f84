/*
 * Base for view models: NotifyPropertyChanged raises PropertyChanged with the given name, and does
 * nothing while no handler is attached.
 */
using System.ComponentModel;

namespace VDownloader.UI.utils
{
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
