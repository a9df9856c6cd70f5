/*
 * Reads GPX and KML/KMZ waypoint data into Waypoint objects by streaming the XML with an
 * XmlReader, lifting one wpt or Placemark element at a time into an XElement and mapping it
 * through WaypointFromGpxWpt or WaypointFromKmlPlacemark. Parsed points gather in a batch list.
 * Whenever the batch reaches BATCH_SIZE it is copied, queued for appending to the destination on
 * the UI thread, passed to SavePointsSync when a store is given, and then cleared. After the loop,
 * the leftover points are saved and queued the same way. KMZ archives feed each .kml entry through
 * the KML parser with the same destination and store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.IO.Compression;
using Xamarin.Forms;
using System.Reflection;

using WaypointMgr.DataObjects;
using WaypointMgr.Local;
using WaypointMgr.Static;

namespace WaypointMgr.Static
{
    class Parsers
    {
        public const int BATCH_SIZE = 1000;

        /// <summary>
        /// Runs on the calling thread; only the appends to destinationList are moved to the main
        /// thread, so they may land after this method returns.
        /// </summary>
        public static void ParseKmlFileFromStream(ObservableCollectionFast<Waypoint> destinationList, Stream fileStream, string fileName, WaypointStore waypointStore = null)
        {
            List<Waypoint> tempList = new List<Waypoint>();
            using (XmlReader xmlReader = XmlReader.Create(fileStream))
            {
                xmlReader.MoveToContent();
                // The root element's namespace qualifies every child lookup in
                // WaypointFromKmlPlacemark.
                XNamespace xmlns = xmlReader.NamespaceURI;
                bool onNextNode = false;
                // Skipping Read after ReadFrom matters because ReadFrom has already advanced the
                // reader; an extra Read would step past the node that follows, such as a directly
                // adjacent Placemark.
                while (onNextNode || xmlReader.Read())
                {
                    onNextNode = false;
                    if (xmlReader.Name == "Placemark")
                    {
                        // A placemark that fails to read or map is dropped and parsing continues
                        // with the next node.
                        try
                        {
                            XElement placemark = (XElement)XNode.ReadFrom(xmlReader);
                            // ReadFrom leaves the reader on the node after the element.
                            onNextNode = true;

                            Waypoint wp = WaypointFromKmlPlacemark(placemark, xmlns, fileName);
                            tempList.Add(wp);

                        }
                        catch { }
                    }
                    // The check runs on every node, so 2500 points yield two full batches of 1000
                    // and a final 500.
                    if (tempList.Count == BATCH_SIZE)
                    {
                        // The copy is needed because tempList is cleared below, before the queued
                        // main-thread action runs.
                        var copiedList = tempList.ToList();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            destinationList.AddRange(copiedList);
                        });
                        if (waypointStore != null)
                        {
                            waypointStore.SavePointsSync(copiedList);
                        }
                        tempList.Clear();
                    }
                }
                // The final UI action captures tempList itself rather than a copy, since nothing
                // clears it afterwards.
                if (waypointStore != null)
                {
                    waypointStore.SavePointsSync(tempList.ToList());
                }

                // Add remaining points
                Device.BeginInvokeOnMainThread(() =>
                {
                    destinationList.AddRange(tempList);
                });
            }

        }

        public static void ParseKmzFileFromStream(ObservableCollectionFast<Waypoint> destinationList, Stream fileStream, string fileName, WaypointStore waypointStore = null)
        {
            // ZipArchive opens in read mode and, by default, disposes fileStream when it is
            // disposed.
            using (ZipArchive archive = new ZipArchive(fileStream))
            {
                foreach (var entry in archive.Entries)
                {
                    // Lowercasing makes the extension match case-insensitive. Every entry receives
                    // the outer fileName, so all points record the archive's name as SourceFile.
                    if (entry.Name.ToLower().EndsWith(".kml"))
                    {
                        using (Stream entryStream = entry.Open())
                        {
                            ParseKmlFileFromStream(destinationList, entryStream, fileName, waypointStore);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same batching loop as the KML parser, but it matches only elements whose name is exactly
        /// wpt.
        /// </summary>
        public static void ParseGpxFileFromStream(ObservableCollectionFast<Waypoint> destinationList, Stream fileStream, string fileName, WaypointStore waypointStore = null)
        {
            List<Waypoint> tempList = new List<Waypoint>();
            using (XmlReader xmlReader = XmlReader.Create(fileStream))
            {
                xmlReader.MoveToContent();
                XNamespace xmlns = xmlReader.NamespaceURI;
                bool onNextNode = false;
                while (onNextNode || xmlReader.Read())
                {
                    onNextNode = false;
                    if (xmlReader.Name == "wpt")
                    {
                        try
                        {
                            XElement wpt = (XElement)XNode.ReadFrom(xmlReader);
                            onNextNode = true;
                            Waypoint wp = WaypointFromGpxWpt(wpt, xmlns, fileName);
                            tempList.Add(wp);

                        }
                        catch { }
                    }
                    if (tempList.Count == BATCH_SIZE)
                    {
                        var copiedList = tempList.ToList();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            destinationList.AddRange(copiedList);
                        });
                        if (waypointStore != null)
                        {
                            waypointStore.SavePointsSync(copiedList);
                        }
                        tempList.Clear();
                    }
                }
                if (waypointStore != null)
                {
                    waypointStore.SavePointsSync(tempList.ToList());
                }

                // Add remaining points
                Device.BeginInvokeOnMainThread(() =>
                {
                    destinationList.AddRange(tempList);
                });

            }
        }

        /// <summary>
        /// Parses an embedded GPX resource without a store, so the points only reach the list,
        /// labelled with the given file name.
        /// </summary>
        public static void ParseSampleFile(ObservableCollectionFast<Waypoint> ListToAppend)
        {
            var assembly = typeof(Waypoint).GetTypeInfo().Assembly;
            using (Stream stream = assembly.GetManifestResourceStream("WaypointMgr.TestFiles.sample1.gpx"))
            {
                ParseGpxFileFromStream(ListToAppend, stream, "enmrtest.gpx", null);
            }
        }

        /// <summary>
        /// In GPX, lat and lon are attributes while the other fields are namespaced child elements;
        /// all values stay as strings and are not parsed as numbers.
        /// </summary>
        public static Waypoint WaypointFromGpxWpt(XElement wpt, XNamespace ns, string fileName)
        { 
            string latStr = wpt.Attribute("lat")?.Value;
            string lonStr = wpt.Attribute("lon")?.Value;
            string eleStr = wpt.Element(ns + "ele")?.Value;
            string nameStr = wpt.Element(ns + "name")?.Value;
            string timeStr = wpt.Element(ns + "time")?.Value;
            string descStr = wpt.Element(ns + "desc")?.Value;
            string cmtStr = wpt.Element(ns + "cmt")?.Value;

            // Only the name gets a placeholder; the other absent fields are passed through
            // AppUtils.EmptyIfNull.
            if (nameStr == null) { nameStr = "UNTITLED"; }


            return new Waypoint
            {
                Name = nameStr,
                Description = AppUtils.EmptyIfNull(descStr),
                Longitude = AppUtils.EmptyIfNull(lonStr),
                Latitude = AppUtils.EmptyIfNull(latStr),
                Altitude = AppUtils.EmptyIfNull(eleStr),
                Time = AppUtils.EmptyIfNull(timeStr),
                SourceFile = AppUtils.EmptyIfNull(fileName),

                Comment = AppUtils.EmptyIfNull(cmtStr)
            };
        }

        /// <summary>
        /// Unlike the GPX mapper, this one sets no Time or Comment.
        /// </summary>
        public static Waypoint WaypointFromKmlPlacemark(XElement placemark, XNamespace ns, string fileName)
        {
            string nameStr = placemark.Element(ns + "name")?.Value;
            string descStr = placemark.Element(ns + "description")?.Value;
            // KML coordinates read as "lon,lat[,alt]", so "8.5,47.3,400" yields longitude "8.5",
            // latitude "47.3" and altitude "400". Text without a comma throws, and the caller's
            // catch skips that placemark.
            string[] coordinates = placemark.Element(ns + "Point")?.Element(ns + "coordinates")?.Value.Split(',');
            // When Point or coordinates is missing, coordinates is null and all three reads yield
            // null.
            string longStr = coordinates?[0];
            string latStr = coordinates?[1];
            // ElementAtOrDefault returns null for two-part coordinates, leaving altitude to
            // EmptyIfNull.
            string elevStr = coordinates?.ElementAtOrDefault(2);

            if (nameStr == null) { nameStr = "UNTITLED"; }

            return new Waypoint
            {
                Name = nameStr,
                Description = AppUtils.EmptyIfNull(descStr),
                Longitude = AppUtils.EmptyIfNull(longStr),
                Latitude = AppUtils.EmptyIfNull(latStr),
                Altitude = AppUtils.EmptyIfNull(elevStr),
                SourceFile = AppUtils.EmptyIfNull(fileName),
            };
        }
    }
}
