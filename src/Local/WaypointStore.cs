using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using WaypointMgr.DataObjects;

namespace WaypointMgr.Local
{
    /// <summary>
    /// The SQLite store of every point from the opened files and of the points added by hand.
    /// </summary>
    public class WaypointStore
    {
        public SQLiteAsyncConnection DB { get; }

        public WaypointStore(string dbPath)
        {
            DB = new SQLiteAsyncConnection(dbPath);
            DB.CreateTableAsync<Waypoint>().Wait();
        }

        /// <summary>
        /// The points are stored when it returns. A point already stored keeps its row and its tags.
        /// </summary>
        public void SavePointsSync(IEnumerable<Waypoint> points)
        {
            DB.RunInTransactionAsync(connection =>
            {
                foreach (Waypoint point in points)
                {
                    connection.Insert(point, "OR IGNORE");
                }
            }).Wait();
        }

        /// <summary>
        /// Removes the points of a file, but not those saved to My Points.
        /// </summary>
        public Task RemoveFile(string fileName)
        {
            string mark = Waypoint.TagMark(Waypoint.DEFAULTTAG);
            return DB.Table<Waypoint>().DeleteAsync(p => p.SourceFile == fileName && !p.Tags.Contains(mark));
        }

        public Task ClearDB()
        {
            return DB.DeleteAllAsync<Waypoint>();
        }
    }
}
