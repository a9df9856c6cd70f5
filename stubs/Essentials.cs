// Stand-in for the members of Xamarin.Essentials that the app calls: the served package's
// netstandard build throws NotImplementedInReferenceAssemblyException on each of them. There is no
// browser and no GPS here: Browser writes the address to standard output, and Geolocation takes its
// position from the WAYPOINTMGR_GPS setting ("latitude,longitude").
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static void Track()
        {
        }
    }

    public static class AppInfo
    {
        static Version AppVersion => Application.Current.GetType().Assembly.GetName().Version;

        public static string VersionString => AppVersion.ToString(3);

        public static string BuildString => AppVersion.Revision.ToString(CultureInfo.InvariantCulture);
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Console.WriteLine("Open: " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode) => OpenAsync(uri.AbsoluteUri, launchMode);
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public const string PositionSetting = "WAYPOINTMGR_GPS";

        public static Task<Location> GetLocationAsync()
        {
            string[] position = (Environment.GetEnvironmentVariable(PositionSetting) ?? "").Split(',');
            if (position.Length != 2)
                throw new InvalidOperationException("No GPS position: set " + PositionSetting + " to \"latitude,longitude\"");
            return Task.FromResult(new Location
            {
                Latitude = double.Parse(position[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(position[1], CultureInfo.InvariantCulture)
            });
        }
    }
}
