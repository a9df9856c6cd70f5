using System;
using SQLite;

namespace WaypointMgr.DataObjects
{
    /// <summary>
    /// A point read from a file or added by hand: a row of the store, and JSON in the recent points.
    /// Coordinates stay the text they were read as.
    /// </summary>
    public class Waypoint
    {
        public const string DEFAULTTAG = "My Points";

        private string _uniqueName;

        /// <summary>
        /// Names the point across loads. Made from the file, name and coordinates when first needed
        /// and kept from then on, so an edited point keeps its name.
        /// </summary>
        [PrimaryKey]
        public string UniqueName
        {
            get
            {
                if (_uniqueName == null)
                {
                    _uniqueName = SourceFile + "|" + Name + "|" + Latitude + "," + Longitude;
                }
                return _uniqueName;
            }
            set { _uniqueName = value; }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Altitude { get; set; }
        public string Time { get; set; }
        public string Comment { get; set; }
        public string SourceFile { get; set; }

        /// <summary>
        /// Each tag in brackets, so that a query can look for one with TagMark.
        /// </summary>
        public string Tags { get; set; } = "";

        [Ignore]
        public Guid InstanceID { get; } = Guid.NewGuid();

        public static string TagMark(string tag)
        {
            return "[" + tag + "]";
        }

        public void AddTag(string tag)
        {
            if (!Tags.Contains(TagMark(tag)))
            {
                Tags += TagMark(tag);
            }
        }

        public void ClearTags()
        {
            Tags = "";
        }
    }
}
