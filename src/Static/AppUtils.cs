/*
 * Shared helpers: XML serialization extensions, string cleanup, a streaming XML element reader,
 * launching maps or navigation for a Waypoint, a region check and runtime permission prompts. The
 * launch helpers read App.Instance.CurrentPreferences to choose a GeoLaunchMode, then pass the
 * waypoint to the IGeoLaunch service resolved through DependencyService. Both permission methods
 * follow one sequence: check, optionally show a rationale, request, then report the outcome
 * through alerts on Application.Current.MainPage, so a main page must already exist. GoogleMaps
 * builds Static Maps image URLs, and its StaticMapImageSize constants supply the size argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Xamarin.Forms;

using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

using WaypointMgr.DataObjects;
using WaypointMgr.PlatformSpecific;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace WaypointMgr.Static
{
    internal static class AppUtils
    {
        #region Extensions
        public static string SerializeObjectXml<T>(this T toSerialize)
        {
            // Uses the runtime type rather than T, so an object passed through a base-typed
            // variable is written with its own members; a null argument throws at GetType.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, toSerialize);
                return textWriter.ToString();
            }
        }

        public static T DeserializeObjectXml<T>(this string toDeserialize)
        {
            // The root element must match what XmlSerializer expects for T, otherwise Deserialize
            // throws InvalidOperationException.
            var xmlSerializer = new XmlSerializer(typeof(T));
            StringReader textReader = new StringReader(toDeserialize);
            return (T)xmlSerializer.Deserialize(textReader);
        }

        public static async void LaunchMapsWithCurrentProvider(Waypoint waypoint)
        {
            GeoLaunchMode geoLaunchMode;

            // UseGoogleMaps false selects the device's default maps app and true selects Google
            // Maps; the navigation helper below makes the same choice between NAVApple and
            // NAVGoogle.
            if (!App.Instance.CurrentPreferences.UseGoogleMaps)
            {
                geoLaunchMode = GeoLaunchMode.DefaultMaps;
            }
            else
            {
                geoLaunchMode = GeoLaunchMode.GoogleMaps;
            }      
            
            DependencyService.Get<IGeoLaunch>().Launch(waypoint.Latitude, waypoint.Longitude, waypoint.Name, geoLaunchMode);
        }

        public static async void LaunchNavigationWithCurrentProvider(Waypoint waypoint)
        {
            GeoLaunchMode geoLaunchMode;

            if (!App.Instance.CurrentPreferences.UseGoogleMaps)
            {
                geoLaunchMode = GeoLaunchMode.NAVApple;
            }
            else
            {
                geoLaunchMode = GeoLaunchMode.NAVGoogle;
            }

            DependencyService.Get<IGeoLaunch>().Launch(waypoint.Latitude, waypoint.Longitude, waypoint.Name, geoLaunchMode);
        }

        /// <summary>
        /// Lazy: nothing is read until enumerated, and it advances the caller's reader. The first
        /// check yields an element the reader already sits on, since ReadToNextSibling only looks
        /// past the current node. XNode.ReadFrom moves the reader beyond the element it returns, so
        /// a sibling written right after it is yielded as it stands before any search.
        /// </summary>
        public static IEnumerable<XElement> ReadXmlElements(this XmlReader reader, XName elementName)
        {

            if (reader.Name == elementName.LocalName && reader.NamespaceURI == elementName.NamespaceName)
                yield return (XElement)XNode.ReadFrom(reader);

            // Once ReadToNextSibling finds no further element with that local name and namespace
            // at the current depth, it returns false and the sequence ends.
            while ((reader.NodeType == XmlNodeType.Element && reader.LocalName == elementName.LocalName && reader.NamespaceURI == elementName.NamespaceName)
                || reader.ReadToNextSibling(elementName.LocalName, elementName.NamespaceName))
                yield return (XElement)XNode.ReadFrom(reader);
        }

        public static string EmptyIfNull(this string str)
        {
            // Lets callers chain string methods onto values that may be null, as
            // GenerateMapsImageURL does before escaping the name.
            if (str is null) {
                return string.Empty;
            }

            return str;
        }

        public static string StripHtml(this string str)
        {
            // The regex runs only when both angle brackets appear, so plain text comes back
            // untouched and untrimmed. Each tag is removed lazily up to its first closing bracket,
            // newlines included: "<p>Hi\n<b>there</b></p> " becomes "Hi\nthere". A null input
            // throws at Contains.
            if (str.Contains("<") && str.Contains(">")) {
                return Regex.Replace(str, "<(.|\\n)*?>", string.Empty).Trim();
            }

            return str;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Method to return if region is in EU.
        /// This influences the kind of ADS we show
        /// (GDPR policies state no personalized ads in
        /// the EU without user consent)
        /// </summary>
        /// <returns>True if region is in EU.</returns>
        public static bool RegionIsEea() {
            // Lower-case two-letter ISO codes, matched against the current region's code after
            // ToLower.
            string[] europeanUnion = new string[] { "be", "bg", "cz", "dk", "de", "ee", "ie", "gr", "es", "fr", "hr", "it", "cy", "lv", "lt", "lu", "hu", "mt", "nl", "at", "pl", "pt", "ro", "si", "sk", "fi", "se", "gb", "is", "li", "no", "ch" };
            // RegionInfo.CurrentRegion is derived from the current culture, so the result follows
            // the device's region settings.
            string currentRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLower();

            if (europeanUnion.Contains(currentRegion)) {
                return true;
            }
            else {
                return false;
            }
        }

        public static async Task<bool> InitStoragePermission()
        {
            try {
                PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);

                // Only a status other than Granted leads to the rationale and request steps; an
                // already granted permission returns true with no prompt.
                if (status != PermissionStatus.Granted) {
                    // Check permissions.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage)) {
                        // The alert only informs: its single Cancel button dismisses it, and the
                        // request below runs either way.
                        await Application.Current.MainPage.DisplayAlert("Grant Storage Permission", "Allow My Waypoints to access files on your device?", "Cancel"); 
                    }
					Dictionary<Permission, PermissionStatus> results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
                    // If the result dictionary has no entry, status keeps the value from the first
                    // check.
                    if (results.ContainsKey(Permission.Storage)) {
                        status = results[Permission.Storage];
                    }
                }

                // Granted returns true; Denied or any other known status shows an alert and
                // returns false; Unknown returns false silently, as does any exception thrown by
                // the plugin or the alerts.
                if (status == PermissionStatus.Granted) {
                    return true;
                }
                else if (status != PermissionStatus.Unknown) {
                    await Application.Current.MainPage.DisplayAlert("Permission Denied", "Can not continue, try again.", "OK");
                }
            }
            catch (Exception ex) 
            {
                return false;
            }

            return false;
        }

        public static async Task<bool> InitGPSPermission()
        {
            try {
                // Same check, rationale, request and report sequence as InitStoragePermission,
                // applied to Location.
                PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);

                if (status != PermissionStatus.Granted) {
                    // Check permissions.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location)) {
                        await Application.Current.MainPage.DisplayAlert("Grant Location Permission", "Allow My Waypoints to access your GPS location on your device?", "Cancel"); 
                    }
					Dictionary<Permission, PermissionStatus> results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                    if (results.ContainsKey(Permission.Location)) {
                        status = results[Permission.Location];
                    }
                }

                if (status == PermissionStatus.Granted) {
                    return true;
                }
                else if (status != PermissionStatus.Unknown) {
                    await Application.Current.MainPage.DisplayAlert("Permission Denied", "Can not continue, try again.", "OK");
                }
            }
            catch (Exception ex) {
                return false;
            }

            return false;
        }
        #endregion
    }

    /// <summary>
    /// Builds Google Static Maps image URLs centred on a point, with a single red marker placed at
    /// that same point.
    /// </summary>
    class GoogleMaps
    {
        const string GOOGLE_API_KEY = "YOUR_GOOGLE_API_KEY";
        const string MAPS_URL_BASE = "https://maps.googleapis.com/maps/api/staticmap?";

        /// <summary>
        /// Inputs are concatenated, and the escaped name becomes the marker label. Example: latitude
        /// "52.1", longitude "4.3", size "180x180" gives
        /// "center=52.1,4.3&amp;zoom=13&amp;size=180x180&amp;markers=color:red|label:&lt;name&gt;|52.1,4.3".
        /// </summary>
        public static string GenerateMapsImageURL(string latitude, string longitude, string name, string size) {
            // Only the name is escaped; latitude, longitude and size are inserted as given, and a
            // null name yields an empty label.
            return MAPS_URL_BASE + "center=" + latitude + "," + longitude + "&zoom=13&size=" + size + "&markers=color:red|label:" + Uri.EscapeDataString(name.EmptyIfNull()) + "|" + latitude + "," + longitude + "&sensor=false&key=" + GOOGLE_API_KEY;
        }

        /// <summary>
        /// Square pixel dimensions in the width x height form that the size argument expects.
        /// </summary>
        public class StaticMapImageSize
        {
            public const string Small = "180x180";
            public const string Medium = "400x400";
            public const string Large = "640x640";
        }
    }
}
