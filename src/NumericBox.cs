using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VDownloader.UI
{
    /// <summary>
    /// A TextBox that takes digits only, typed or pasted.
    /// </summary>
    public class NumericBox : TextBox
    {
        public NumericBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
            base.OnPreviewTextInput(e);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(typeof(string)) as string;
            if (text == null || !text.All(char.IsDigit))
                e.CancelCommand();
        }
    }

    /// <summary>
    /// The search panel's activity image.
    /// </summary>
    public class GifImage : Image
    {
    }
}
