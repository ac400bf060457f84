using System.Windows;
using System.Windows.Controls;
using VDownloader.UI.ViewModel;

namespace VDownloader.UI.View
{
    /// <summary>
    /// The Save-as dialog; its DataContext is a SaveVideoViewModel.
    /// </summary>
    public partial class SaveVideo : Window
    {
        public SaveVideo()
        {
            InitializeComponent();
            // The mirrors are known only once the info is loaded, and the view model raises no
            // change for them.
            DataContextChanged += (sender, e) => ((SaveVideoViewModel)DataContext).OnVideoInfoLoaded +=
                (s, args) => cmbMirrors.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
        }

        private void btnResetFolder_Click(object sender, RoutedEventArgs e)
        {
            ((SaveVideoViewModel)DataContext).ResetFolder();
        }
    }
}
