/*
 * Keeps the user's settings as an XmlSerializer document in settings.xml, and the followed feeds
 * as a MovieInfo list in feeds.xml, both in a VDownloader folder under application data. Instance
 * loads on first access and falls back to the constructor's defaults when no file exists. Read and
 * Write are shared by both files: Read gives null for a missing file, and Write creates the folder
 * and overwrites the whole file. Each column-width change is saved at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VD.Core.Settings
{
    public enum ExplorerMode
    {
        ExplorerMode_UseDoubleClick,
        ExplorerMode_UseSingleClick
    }

    public class ColumnWidth
    {
        /// <summary>
        /// Written as XML attributes of the ColumnWidth element rather than as child elements.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int Width { get; set; }
    }

    /// <summary>
    /// The user's settings, kept as XML in the application-data folder; the followed feeds are
    /// kept beside them.
    /// </summary>
    public class ApplicationSettings
    {
        private static ApplicationSettings instance;

        public static ApplicationSettings Instance
        {
            // Loads once; later calls return the same object even if the file changes on disk.
            get { return instance ?? (instance = Load()); }
        }

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VDownloader"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "settings.xml"); }
        }

        public static string FeedsFilePath
        {
            get { return Path.Combine(Folder, "feeds.xml"); }
        }

        /// <summary>
        /// XmlSerializer runs this constructor before applying the file, so a setting absent from
        /// the file keeps these defaults.
        /// </summary>
        public ApplicationSettings()
        {
            DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "VDownloader");
            DefaultMusicDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "VDownloader");
            OutputFileFormat = "%title";
            ColumnWidths = new List<ColumnWidth>();
        }

        public string ConversionProfileIdentify { get; set; }

        public string DefaultDirectory { get; set; }

        public string DefaultMusicDirectory { get; set; }

        /// <summary>
        /// The file-name template, with placeholders such as %title, %length and %res.
        /// </summary>
        public string OutputFileFormat { get; set; }

        public ExplorerMode ViewExplorerMode { get; set; }

        /// <summary>
        /// The download list's column widths, by the name of the DownloadPanel property.
        /// </summary>
        public List<ColumnWidth> ColumnWidths { get; set; }

        public int GetColumnWidth(string name)
        {
            // Gives 0 for a column that was never set; the first entry with the name wins.
            ColumnWidth column = ColumnWidths.FirstOrDefault(c => c.Name == name);
            return column == null ? 0 : column.Width;
        }

        public void SetColumnWidth(string name, int width)
        {
            // Removing before adding keeps one entry per name, and the changed entry moves to the
            // end of the list.
            ColumnWidths.RemoveAll(c => c.Name == name);
            ColumnWidths.Add(new ColumnWidth { Name = name, Width = width });
            // Every width change rewrites the whole settings file.
            Save();
        }

        /// <summary>
        /// Reads the settings file; defaults when there is none.
        /// </summary>
        public static ApplicationSettings Load()
        {
            // Only a missing file falls back to defaults; a file that doesn't deserialize makes
            // XmlSerializer throw.
            return Read<ApplicationSettings>(FilePath) ?? new ApplicationSettings();
        }

        public void Save()
        {
            Write(FilePath, this);
        }

        public static List<MovieInfo> LoadFeeds()
        {
            return Read<List<MovieInfo>>(FeedsFilePath) ?? new List<MovieInfo>();
        }

        public static void SaveFeeds(List<MovieInfo> feeds)
        {
            Write(FeedsFilePath, feeds);
        }

        private static T Read<T>(string path) where T : class
        {
            // Null lets Load and LoadFeeds substitute their own empty or default value.
            if (!File.Exists(path)) return null;
            using (FileStream stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        private static void Write<T>(string path, T value)
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(Folder);
            // File.Create truncates an existing file, so the previous content is replaced.
            using (FileStream stream = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
        }
    }
}
