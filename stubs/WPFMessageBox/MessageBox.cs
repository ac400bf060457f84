// Stand-in for the WPFMessageBox library, which can't be had here: the call the code makes, handed
// on to System.Windows.MessageBox. The enum values are those of the matching WPF enums.
namespace WPFMessageBox
{
    public enum WPFMessageBoxButtons
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum WPFMessageBoxImage
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64
    }

    public enum WPFMessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public static class MessageBox
    {
        public static WPFMessageBoxResult Show(string caption, string text, WPFMessageBoxButtons buttons, WPFMessageBoxImage image, string details)
        {
            if (!string.IsNullOrEmpty(details))
                text = text + "\n\n" + details;
            return (WPFMessageBoxResult)System.Windows.MessageBox.Show(text, caption, (System.Windows.MessageBoxButton)buttons, (System.Windows.MessageBoxImage)image);
        }
    }
}
