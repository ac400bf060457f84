using VD.Core.VideoConversion;
using VDownloaderUI.Controls;

namespace VDownloader.UI.utils
{
    public static class UIHelper
    {
        /// <summary>
        /// The combo's group for id, else the default profile's.
        /// </summary>
        public static ProfileGroup GetProfileSafely(HierarchicalComboBox combo, string id)
        {
            return combo.Search(id) ?? combo.Search(ConversionProfileManager.DEFAULT_PROFILE_ID);
        }
    }
}
