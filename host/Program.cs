// The start: what a platform head does for the app. It starts the headless stand-in platform,
// registers the app's platform services, creates the app, hands it a file given as the argument,
// and prints the page shown with its points.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WaypointMgr.DataObjects;
using WaypointMgr.Pages;
using WaypointMgr.PlatformSpecific;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;

namespace WaypointMgr.Host
{
    public static class Program
    {
        /// <summary>The setting that names the app's data folder.</summary>
        public const string DataFolderSetting = "WAYPOINTMGR_DATA";

        /// <summary>
        /// The longest time the start waits for the page to show its points before reporting that
        /// they did not load.
        /// </summary>
        static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(10);

        public static string DataFolder
        {
            get
            {
                // An unset or empty setting falls back to a WaypointMgr folder under local
                // application data. The setting is read on every use, so FileHelper follows it as
                // well.
                string folder = Environment.GetEnvironmentVariable(DataFolderSetting);
                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WaypointMgr")
                    : folder;
            }
        }

        /// <summary>Starts the platform, registers the platform services and creates the app.</summary>
        public static App Setup()
        {
            // The folder is made before anything is placed in it: the platform keeps its
            // properties file there, and FileHelper names every file there.
            Directory.CreateDirectory(DataFolder);
            HeadlessPlatform.Init(DataFolder);
            // Registered before the app is created, so the services are already in place for
            // whatever the app resolves from its start onwards.
            DependencyService.RegisterSingleton<IFileHelper>(new FileHelper());
            DependencyService.RegisterSingleton<IGeoLaunch>(new GeoLaunch());
            DependencyService.RegisterSingleton<IAdsManager>(new AdsManager());
            App app = new App();
            HeadlessPlatform.LoadApplication(app);
            return app;
        }

        public static int Main(string[] args)
        {
            App app = Setup();
            if (args.Length > 0)
            {
                // The app gets only the file's name, without its folder, together with an open
                // read stream of the file.
                app.InFile = new App.IncomingFile { FileName = Path.GetFileName(args[0]), IncomingFileStream = File.OpenRead(args[0]) };
            }
            app.SendStart();

            // With a file given, the page watched is the files stack's current page; without one,
            // it is the My Points page. The loop polls every 50 ms until that page's list is set
            // and its title equals the list's source, an error page shows, or LoadTimeout passes.
            ListPage page = null;
            Stopwatch waited = Stopwatch.StartNew();
            // The page has its points once its title, bound to the list's source, shows them.
            while (!((page = args.Length > 0 ? app.BarPage.FilesNavPage.CurrentPage as ListPage : app.BarPage.MyPointsPage)?.PointList is WaypointList list
                && page.Title == list.Source) && waited.Elapsed < LoadTimeout)
            {
                // An error page on the files stack ends the run at once, printing its detail and
                // returning exit code 1.
                if (app.BarPage.FilesNavPage.CurrentPage is ErrorPage error)
                {
                    Console.Error.WriteLine(error.ErrorDetailText);
                    return 1;
                }
                Thread.Sleep(50);
            }
            // Reached on a match or on timeout. After a timeout, a page whose list is set is still
            // printed, whatever its title.
            if (page?.PointList == null)
            {
                Console.Error.WriteLine("The points did not load.");
                return 1;
            }
            Console.WriteLine(page.Title);
            foreach (Waypoint point in page.PointList.Points)
            {
                // One line per point: the name, latitude and longitude as the text they were read
                // as, joined by a comma and a space.
                Console.WriteLine(point.Name + ", " + point.Latitude + ", " + point.Longitude);
            }
            app.SendSleep();
            return 0;
        }

        class FileHelper : IFileHelper
        {
            public string GetLocalFilePath(string filename)
            {
                return Path.Combine(DataFolder, filename);
            }
        }

        class GeoLaunch : IGeoLaunch
        {
            public void Launch(string latitude, string longitude, string name, GeoLaunchMode mode)
            {
                // The coordinates go in unescaped, joined by a comma: latitude "51.5" and
                // longitude "-0.1" give "51.5,-0.1".
                string place = latitude + "," + longitude;
                string address;
                switch (mode)
                {
                    case GeoLaunchMode.GoogleMaps:
                        address = "https://www.google.com/maps/search/?api=1&query=" + place;
                        break;
                    case GeoLaunchMode.NAVApple:
                        address = "https://maps.apple.com/?daddr=" + place;
                        break;
                    case GeoLaunchMode.NAVGoogle:
                        address = "https://www.google.com/maps/dir/?api=1&destination=" + place;
                        break;
                    default:
                        // Any other mode, DefaultMaps included, builds a geo address with the
                        // point's name escaped in brackets; a null name gives empty brackets.
                        address = "geo:" + place + "?q=" + place + "(" + Uri.EscapeDataString(name ?? "") + ")";
                        break;
                }
                Browser.OpenAsync(address, BrowserLaunchMode.External);
            }
        }

        /// <summary>The ad service's plain stand-in: no ads are shown here.</summary>
        class AdsManager : IAdsManager
        {
            public void InitializeAds()
            {
                Console.WriteLine("Ads started");
            }
        }
    }
}
