/*
 * WPF value converters that double as XAML markup extensions, plus an event-args type that pairs a
 * download task with a conversion profile. Each converter's ProvideValue returns a new instance,
 * so XAML can name the converter inline without declaring it as a resource. The converters convert
 * one way only: every ConvertBack throws NotImplementedException. SingleLineConverter flattens
 * text to one line, FeedTooltipConverter picks a localized tooltip by item kind and button, and
 * PlayCursorConverter maps a boolean to a cursor.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using VD.Core.Instrumentation;
using VD.Core;
using WPFLocalization;

namespace VDownloader.UI
{
    [ValueConversion(typeof(string), typeof(string))]
    class SingleLineConverter : MarkupExtension, IValueConverter
    {
        static Logger logger = Logger.Instance;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null source stays null rather than becoming an empty string, so the binding target
            // receives null.
            if (value == null) return null;

            // Only '\n' is replaced, so a "\r\n" pair becomes "\r " with the carriage return kept.
            return ((string)value).Replace('\n', ' ');
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            logger.Trace("ConvertBack");
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            logger.Trace("ProvideValue");
            return new SingleLineConverter();
        }
    }

    class FeedTooltipConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return string.Empty;
            if (!(value is MovieInfo)) return string.Empty;

            MovieInfo movie = value as MovieInfo;

            // Only the exact string "flash" selects the Flash tooltip variants; a null or any
            // other parameter selects the plain download variants.
            bool flashButtonTooltip = (parameter != null) && ((string)parameter == "flash");

            // Groups are split into user groups (channel keys) and other groups (playlist keys),
            // and non-groups get the single-video keys. For example, a group with IsUser true and
            // parameter "flash" yields "ChannelFlashDownloadTooltip".
            if (movie.IsGroup)
            {
                if (movie.IsUser)
                {
                    return (!flashButtonTooltip)
                        ? LocExtension.GetString("ChannelDownloadTooltip")
                        : LocExtension.GetString("ChannelFlashDownloadTooltip");
                }

                return (!flashButtonTooltip)
                    ? LocExtension.GetString("PLDownloadTooltip")
                    : LocExtension.GetString("PLFlashDownloadTooltip");
            }

            return (!flashButtonTooltip)
                ? LocExtension.GetString("DownloadTooltip")
                : LocExtension.GetString("FlashDownloadTooltip");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new FeedTooltipConverter();
        }
    }

    class PlayCursorConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value is cast to bool: false gives the Hand cursor and true gives the
            // Arrow cursor.
            if (((bool)value) == false)
                return System.Windows.Input.Cursors.Hand;

            return System.Windows.Input.Cursors.Arrow;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new PlayCursorConverter();
        }
    }

    /// <summary>
    /// Carries the download task together with the conversion profile chosen for downloading it
    /// again.
    /// </summary>
    public class RedownloadEventArgs : EventArgs
    {
        public VD.Core.Tasks.DownloadTask Task
        {
            get;
            set;
        }

        public VideoConversionProfile ConversionProfile
        {
            get;
            set;
        }
    }
}
