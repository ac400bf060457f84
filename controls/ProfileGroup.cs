using System.Collections.Generic;

namespace VDownloaderUI.Controls
{
    /// <summary>
    /// One node of the tree that HierarchicalComboBox shows: a group with Children, or a leaf that
    /// can be picked when IsSelectable is set.
    /// </summary>
    public class ProfileGroup
    {
        public ProfileGroup()
        {
            Children = new List<ProfileGroup>();
        }

        public string Identity { get; set; }

        public string Caption { get; set; }

        public string CaptionId { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// The pack URI string of the icon, kept as object so the type loads without WPF.
        /// </summary>
        public object Icon { get; set; }

        public bool IsSelectable { get; set; }

        public List<ProfileGroup> Children { get; set; }

        public override string ToString()
        {
            return Caption;
        }
    }

    public static class ProfileGroupIcons
    {
        private const string Folder = "pack://application:,,,/VDownloaderUI.Controls;component/Images/";

        public static readonly string ic_onlinemusic_48x48 = Folder + "ic_onlinemusic_48x48.png";

        public static readonly string ic_onlinevideo_48x48 = Folder + "ic_onlinevideo_48x48.png";

        public static readonly string ic_free_cloud_48x48 = Folder + "ic_free_cloud_48x48.png";
    }
}
