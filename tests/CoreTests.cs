/*
 * Tests of core helpers that need no download: the conversion profile catalogue, settings that are
 * saved and loaded again, mirror choice for audio and video profiles, and the text, file-name and
 * quality helpers. The class derives from TestBase, so the default folder is a fresh temporary one
 * and the settings file is put back after each test.
 */
using System.Collections.Generic;
using System.Linq;
using VD.Core;
using VD.Core.Common;
using VD.Core.Settings;
using VD.Core.Video;
using VD.Core.VideoConversion;
using Xunit;

namespace VDownloader.Tests
{
    public class CoreTests : TestBase
    {
        private static readonly ConversionProfileManager Profiles = ConversionProfileManager.Instance;

        [Fact]
        public void ProfilesAreFoundByIdAndByGroup()
        {
            Assert.Equal(ConversionProfileManager.DEFAULT_PROFILE_ID, Profiles.FindById(ConversionProfileManager.DEFAULT_PROFILE_ID).Identity);
            // An unknown id gives null rather than an exception.
            Assert.Null(Profiles.FindById("no such profile"));
            var leaves = Profiles.Groups.SelectMany(g => g.Children).ToList();
            // The profiles sit as children of groups, and the default profile must be one of them
            // and selectable.
            Assert.Contains(leaves, leaf => leaf.Identity == ConversionProfileManager.DEFAULT_PROFILE_ID && leaf.IsSelectable);
            // Each leaf maps back through FromProfileGroup to a profile with the same identity.
            Assert.All(leaves, leaf => Assert.Equal(leaf.Identity, Profiles.FromProfileGroup(leaf).Identity));
            // Only the children are selectable, never the group nodes themselves.
            Assert.All(Profiles.Groups, group => Assert.False(group.IsSelectable));
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            ApplicationSettings.Instance.ConversionProfileIdentify = "Audio_MP3";
            ApplicationSettings.Instance.SetColumnWidth("EtaColumnVisible", 77);
            // The values set on Instance are expected on the object that Load returns, which is
            // how the test checks that they were saved.
            ApplicationSettings read = ApplicationSettings.Load();
            Assert.Equal("Audio_MP3", read.ConversionProfileIdentify);
            // Folder is the DefaultDirectory that the TestBase constructor set.
            Assert.Equal(Folder, read.DefaultDirectory);
            Assert.Equal(77, read.GetColumnWidth("EtaColumnVisible"));
        }

        [Fact]
        public void AudioProfileTakesTheHighestBitrateAudioMirror()
        {
            var mirrors = new List<ResourceLocation>
            {
                new ResourceLocation("http://h/v.mp4") { VideoStreamQuality = 720 },
                new ResourceLocation("http://h/low.m4a") { AudioOnly = true, Bitrate = 64 },
                new ResourceLocation("http://h/high.m4a") { AudioOnly = true, Bitrate = 256 }
            };
            // Both audio-only mirrors are returned, highest bitrate first (256, then 64), and the
            // video mirror is left out.
            Assert.Equal(new[] { "http://h/high.m4a", "http://h/low.m4a" }, ConversionProfileManager.FindSuitableMirror(mirrors, Profiles.FindById("Audio_MP3"), false).Select(m => m.URL));
            // Without audio-only mirrors, the lowest video is taken for its sound.
            Assert.Equal("http://h/v.mp4", ConversionProfileManager.FindSuitableMirror(mirrors.Take(1).ToList(), Profiles.FindById("Audio_MP3"), false).Single().URL);
        }

        [Fact]
        public void VideoProfileTakesTheBestMirrorWithinItsQuality()
        {
            // Video mirrors at 360, 2160 and 1080, one audio-only mirror, and a 720 mirror with a
            // null URL.
            var mirrors = new List<ResourceLocation>
            {
                new ResourceLocation("http://h/360.mp4") { VideoStreamQuality = 360 },
                new ResourceLocation("http://h/2160.mp4") { VideoStreamQuality = 2160 },
                new ResourceLocation("http://h/1080.mp4") { VideoStreamQuality = 1080 },
                new ResourceLocation("http://h/a.m4a") { AudioOnly = true, Bitrate = 256 },
                new ResourceLocation(null) { VideoStreamQuality = 720 }
            };
            VideoConversionProfile p720 = Profiles.FindById("MP4_720p");
            // With the flag false there is no usable 720 mirror, because the only one has no URL,
            // so the expected list is 1080 and then 360, without 2160, the audio mirror or the
            // null-URL mirror.
            Assert.Equal(new[] { "http://h/1080.mp4", "http://h/360.mp4" }, ConversionProfileManager.FindSuitableMirror(mirrors, p720, false).Select(m => m.URL));
            // With the flag true, the 2160 mirror is expected first.
            Assert.Equal("http://h/2160.mp4", ConversionProfileManager.FindSuitableMirror(mirrors, p720, true).First().URL);
        }

        [Fact]
        public void TextAndQualityHelpersHandleTheirEdges()
        {
            // Under an hour prints as mm:ss and longer as hh:mm:ss, so 75 gives 01:15 and 3675
            // gives 01:01:15; text that is not a number gives an empty string.
            Assert.Equal("01:15", TextUtil.FormatDurationInSeconds("75"));
            Assert.Equal("01:01:15", TextUtil.FormatDurationInSeconds("3675"));
            Assert.Equal("00:00", TextUtil.FormatDurationInSeconds("0"));
            Assert.Equal(string.Empty, TextUtil.FormatDurationInSeconds("abc"));

            // JustAfter returns the text between the start marker and the end marker, runs to the
            // end of the string when the end marker is missing, and gives empty when the start
            // marker is missing.
            Assert.Equal("123", TextUtil.JustAfter("http://x/clip?id=123&a=b", "clip?id=", "&"));
            Assert.Equal("123", TextUtil.JustAfter("http://x/clip?id=123", "clip?id=", "&"));
            Assert.Equal(string.Empty, TextUtil.JustAfter("http://x/other", "clip?id=", "&"));

            // Colon, angle brackets, slash, question mark and the trailing tab are dropped, and
            // the spaces stay, so "a:b <c>/d?\t" becomes "ab cd"; a name made only of such
            // characters becomes empty.
            Assert.Equal("ab cd", Utils.FormatFileName("a:b <c>/d?\t"));
            Assert.Equal(string.Empty, Utils.FormatFileName("*?|"));

            // Each level steps to the next one up: 720 gives 1080 and 0 gives 144, while 2160 is
            // the top and stays 2160.
            Assert.Equal(1080, Utils.NextQualityLevel(VideoQuality.P720));
            Assert.Equal(144, Utils.NextQualityLevel((VideoQuality)0));
            Assert.Equal(2160, Utils.NextQualityLevel(VideoQuality.P2160));
        }
    }
}
