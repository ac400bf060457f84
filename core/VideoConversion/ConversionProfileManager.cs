using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using VD.Core.Video;
using VDownloaderUI.Controls;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// The output profiles that ship in Profiles.xml.
    /// </summary>
    public class ConversionProfileManager
    {
        public const string DEFAULT_PROFILE_ID = "Original_MP4";

        private readonly List<VideoConversionProfile> profiles;

        public static ConversionProfileManager Instance { get; } = new ConversionProfileManager();

        private ConversionProfileManager()
        {
            using (Stream stream = typeof(ConversionProfileManager).Assembly.GetManifestResourceStream("VD.Core.Profiles.xml"))
                profiles = (List<VideoConversionProfile>)new XmlSerializer(typeof(List<VideoConversionProfile>), new XmlRootAttribute("Profiles")).Deserialize(stream);
            Groups = profiles.GroupBy(p => p.Group).Select(g => new ProfileGroup
            {
                Caption = g.Key,
                CaptionId = g.Key,
                Children = g.Select(p => new ProfileGroup { Identity = p.Identity, Caption = p.Name, CaptionId = p.Identity, Tag = p, IsSelectable = true }).ToList()
            }).ToList();
        }

        /// <summary>
        /// The profiles by group; the selectable leaves carry the profile's Identity.
        /// </summary>
        public List<ProfileGroup> Groups { get; private set; }

        public VideoConversionProfile FindById(string id)
        {
            return profiles.FirstOrDefault(p => p.Identity == id);
        }

        public VideoConversionProfile FromProfileGroup(ProfileGroup group)
        {
            return group == null ? null : FindById(group.Identity);
        }

        public static bool IsAudio(VideoConversionProfile profile)
        {
            return profile.Identity.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0 || profile.FileFormat == ".mp3";
        }

        /// <summary>
        /// The mirrors the profile can use, best first. An audio profile takes the audio-only
        /// mirrors by bitrate (the video mirrors, lowest first, when there are none); others take
        /// the video mirrors (the audio-only ones when there are none) up to the next quality level
        /// above the preferred one, or of any quality when anyQuality is set, highest first.
        /// </summary>
        public static List<ResourceLocation> FindSuitableMirror(List<ResourceLocation> mirrors, VideoConversionProfile profile, bool anyQuality)
        {
            List<ResourceLocation> usable = (mirrors ?? new List<ResourceLocation>()).Where(m => m != null && !string.IsNullOrEmpty(m.URL)).ToList();
            List<ResourceLocation> audio = usable.Where(m => m.AudioOnly).OrderByDescending(m => m.Bitrate).ToList();
            List<ResourceLocation> video = usable.Where(m => !m.AudioOnly).ToList();
            if (IsAudio(profile))
                return audio.Count > 0 ? audio : video.OrderBy(m => m.VideoStreamQuality).ToList();
            int limit = anyQuality ? int.MaxValue : Common.Utils.NextQualityLevel((VideoQuality)profile.PreferedQuality);
            return (video.Count > 0 ? video : audio).Where(m => m.VideoStreamQuality <= limit).OrderByDescending(m => m.VideoStreamQuality).ToList();
        }
    }
}
