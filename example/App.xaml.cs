using System.Windows;

namespace VDownloader
{
    public partial class App : Application
    {
    }
}
