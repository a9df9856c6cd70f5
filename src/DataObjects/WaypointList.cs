/*
 * Builds the point lists that the list pages show, either by querying the SQLite store behind
 * App.Database or by parsing a GPX, KML or KMZ stream with the parsers, which are handed
 * App.Database. MyPoints, PointsFromFile and AllFiles each pass a table query to FromStore, which
 * runs it and fills Points in one batch. File loads parse on a worker task. TestList parses the
 * embedded sample and passes no store. SaveUpdatePoint writes one point back and blocks until the
 * write is done.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;
using SQLite;
using WaypointMgr.Static;

namespace WaypointMgr.DataObjects
{
    /// <summary>
    /// The points that one list page shows, and where they came from.
    /// </summary>
    public class WaypointList
    {
        public string Source { get; set; }
        public ObservableCollectionFast<Waypoint> Points { get; set; } = new ObservableCollectionFast<Waypoint>();
        public WaypointListType Type { get; set; }

        public static Task<WaypointList> MyPoints()
        {
            string mark = Waypoint.TagMark(Waypoint.DEFAULTTAG);
            // My Points is a tag, not a file: the query matches every row whose Tags text contains
            // "[My Points]", whichever file the point came from, and the list is typed Recents.
            return FromStore(Waypoint.DEFAULTTAG, WaypointListType.Recents, App.Database.DB.Table<Waypoint>().Where(p => p.Tags.Contains(mark)));
        }

        public static Task<WaypointList> PointsFromFile(string fileName)
        {
            // Only rows whose SourceFile equals the name exactly are listed.
            return FromStore(fileName, WaypointListType.File, App.Database.DB.Table<Waypoint>().Where(p => p.SourceFile == fileName));
        }

        public static Task<WaypointList> AllFiles()
        {
            return FromStore("All Files", WaypointListType.File, App.Database.DB.Table<Waypoint>());
        }

        private static async Task<WaypointList> FromStore(string source, WaypointListType type, AsyncTableQuery<Waypoint> query)
        {
            WaypointList list = new WaypointList { Source = source, Type = type };
            // AddRange raises a single reset for the whole result, not one event per row.
            list.Points.AddRange(await query.ToListAsync());
            return list;
        }

        /// <summary>
        /// Parses the file by its extension and stores its points. Any other extension, or a file
        /// that does not parse, throws.
        /// </summary>
        public static async Task<WaypointList> LoadFileFromStream(string fileName, Stream stream)
        {
            WaypointList list = new WaypointList { Source = fileName, Type = WaypointListType.File };
            // The extension is compared in lower case, so "Track.GPX" gives ".gpx". A name without
            // an extension gives an empty extension and falls to the throwing default.
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Parsing runs on a pool thread; an exception thrown there, including the
            // unsupported-extension one, surfaces at this await.
            await Task.Run(() =>
            {
                switch (extension)
                {
                    case ".gpx":
                        Parsers.ParseGpxFileFromStream(list.Points, stream, fileName, App.Database);
                        break;
                    case ".kml":
                        Parsers.ParseKmlFileFromStream(list.Points, stream, fileName, App.Database);
                        break;
                    case ".kmz":
                        Parsers.ParseKmzFileFromStream(list.Points, stream, fileName, App.Database);
                        break;
                    default:
                        throw new NotSupportedException("Not a GPX, KML or KMZ file: " + fileName);
                }
            });
            return list;
        }

        public static async Task<WaypointList> LoadFileFromFileData(FileData fileData)
        {
            // The await sits inside the using, so the stream is disposed only after the load has
            // finished.
            using (Stream stream = fileData.GetStream())
            {
                return await LoadFileFromStream(fileData.FileName, stream);
            }
        }

        /// <summary>
        /// The embedded sample file, shown and not stored.
        /// </summary>
        public static WaypointList TestList()
        {
            WaypointList list = new WaypointList { Source = "Test List", Type = WaypointListType.File };
            Parsers.ParseSampleFile(list.Points);
            return list;
        }

        /// <summary>
        /// Stores the point over its row, tags included.
        /// </summary>
        public void SaveUpdatePoint(Waypoint point)
        {
            // The write is waited on here. Waypoint's primary key is UniqueName, so a row with the
            // same name is replaced and otherwise a new one is added.
            App.Database.DB.InsertOrReplaceAsync(point).Wait();
        }
    }
}
