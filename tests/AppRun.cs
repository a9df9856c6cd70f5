/*
 * Runs the app in-process for the xUnit tests. Each AppRun points the app's data-folder setting at
 * a fresh temporary folder, captures Console output in Output, and feeds Console input from
 * Answer, which the tests use to answer file pickers and yes/no prompts. Create and Main clear the
 * app's static database and purchase-manager fields before building the app, so each start behaves
 * like a new process over the same data. The remaining helpers build GPX, KML and KMZ text, tap
 * labels, buttons, menu items and list rows, and poll with WaitFor until the asynchronous UI
 * reaches the expected page.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using WaypointMgr.DataObjects;
using WaypointMgr.Host;
using WaypointMgr.Local;
using WaypointMgr.Pages;
using Xamarin.Forms;
using Xunit;

// Xamarin.Forms and the app keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaypointMgr.Tests
{
    /// <summary>
    /// The app as the host starts it, in a data folder of its own, with standard output captured
    /// and standard input answered by the test.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        public readonly StringWriter Output = new StringWriter();
        readonly TextWriter consoleOut = Console.Out;
        /// <summary>
        /// A fresh GUID names each run's folder, so the files and stored data of one test never
        /// meet another's.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "waypointmgr-tests", Guid.NewGuid().ToString("N"));

        public AppRun(string culture = "en-US")
        {
            // Sets both the calling thread's culture and the default for new threads, so
            // continuations on pool threads parse and format numbers the same way; for example
            // "de-DE" would write 46,5 where "en-US" writes 46.5.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo(culture);
            CultureInfo.CurrentCulture.ClearCachedData();
            // The data folder goes inside this run's folder through the setting that Program
            // names; it must be set before Create or Main runs.
            Environment.SetEnvironmentVariable(Program.DataFolderSetting, Path.Combine(folder, "data"));
            Console.SetOut(Output);
            // Input starts empty, so a prompt that comes before the test calls Answer reads no
            // line.
            Answer();
        }

        public static AppRun Started(string culture = "en-US")
        {
            AppRun run = new AppRun(culture);
            run.Start();
            return run;
        }

        public App App => App.Instance;
        public MainBottomBarPage Bar => App.BarPage;
        public Page FilesTop => Bar.FilesNavPage.CurrentPage;
        public Page MyPointsTop => Bar.MyPointsNavPage.CurrentPage;

        /// <summary>Clears the static state that a new process would not have.</summary>
        static void NewProcess()
        {
            // Nulls the private static fields _database on App and _current on IapManager, so the
            // next Setup or Main builds them again instead of reusing the previous run's
            // instances. The field names must match the app's exactly; otherwise GetField returns
            // null and SetValue throws.
            typeof(App).GetField("_database", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(IapManager).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public int Main(params string[] args)
        {
            NewProcess();
            return Program.Main(args);
        }

        /// <summary>Creates the app as a new process would, without starting it.</summary>
        public App Create()
        {
            NewProcess();
            return Program.Setup();
        }

        public void Start()
        {
            Create().SendStart();
            // PointList stays null until My Points has loaded its list, which marks the end of
            // start-up.
            WaitFor(() => Bar.MyPointsPage.PointList != null);
            // The purchase sync at start updates the ads a moment later.
            Thread.Sleep(400);
        }

        public void Restart()
        {
            // Sleep comes first so the app can store its state as when sent to the background,
            // then a new App starts over the same data folder.
            App.SendSleep();
            Start();
        }

        public void Answer(params string[] lines)
        {
            // Each argument becomes one input line, read in order: Answer("Yes") answers one
            // prompt and Answer() leaves none.
            Console.SetIn(new StringReader(string.Join("\n", lines)));
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 20 ms and throws TimeoutException after 10 seconds, so a page that never
            // appears fails the test rather than hanging it.
            while (!condition())
            {
                if (waited.Elapsed > TimeSpan.FromSeconds(10))
                    throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        public string WriteFile(string name, string text)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public string WriteKmz(string name, string kml)
        {
            // A KMZ is a zip archive; the KML goes into one entry named doc.kml, and the using
            // blocks close entry and archive before the path is returned.
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(folder);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("doc.kml").Open()))
                writer.Write(kml);
            return path;
        }

        public static string Gpx(params string[] wpts) =>
            "<?xml version=\"1.0\"?><gpx version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\">\n" + string.Join("\n", wpts) + "\n</gpx>";

        public static string Wpt(string name, string lat, string lon, string desc = "") =>
            $"<wpt lat=\"{lat}\" lon=\"{lon}\"><ele>100</ele><name>{name}</name><desc>{desc}</desc></wpt>";

        public static string Kml(params string[] placemarks) =>
            "<?xml version=\"1.0\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>\n" + string.Join("\n", placemarks) + "\n</Document></kml>";

        /// <summary>
        /// KML writes longitude before latitude, so Placemark("Hut", "7.5", "46.5") gives latitude
        /// 46.5, the same point as Wpt("Hut", "46.5", "7.5").
        /// </summary>
        public static string Placemark(string name, string lon, string lat) =>
            $"<Placemark><name>{name}</name><Point><coordinates>{lon},{lat},100</coordinates></Point></Placemark>";

        /// <summary>Files > Open New File, answering the picker with path.</summary>
        public Page OpenFile(string path)
        {
            Bar.CurrentPage = Bar.FilesNavPage;
            // The path is queued as the next input line, which the picker reads when the tap opens
            // it.
            Answer(path);
            TapText(Bar.FilesPage, "Open New File");
            // Opening ends on a ListPage when the file parses and on an ErrorPage when it does
            // not.
            WaitFor(() => FilesTop is ListPage || FilesTop is ErrorPage);
            return FilesTop;
        }

        /// <summary>Taps a row of a list on the Files tab, which opens the point's detail page.</summary>
        public Page OpenRow(ListPage list, int row)
        {
            list.FindByName<ListView>("MainListView").NotifyRowTapped(row, null);
            WaitFor(() => FilesTop is WaypointDetailPage);
            return FilesTop;
        }

        /// <summary>Selects the My Points tab, which reloads its list.</summary>
        public WaypointList ShowMyPoints()
        {
            // My Points reloads when selected, so the tab is left first; WaitFor then sees the
            // reload as a new PointList object.
            Bar.CurrentPage = Bar.FilesNavPage;
            WaypointList before = Bar.MyPointsPage.PointList;
            Bar.CurrentPage = Bar.MyPointsNavPage;
            WaitFor(() => Bar.MyPointsPage.PointList != before);
            return Bar.MyPointsPage.PointList;
        }

        public void Back(NavigationPage nav) => nav.PopAsync().Wait();

        public static void Tap(View view)
        {
            foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(view);
        }

        /// <summary>Taps the label with this text, or the layout around it that takes the tap.</summary>
        public static void TapText(Page page, string text)
        {
            Label label = page.Descendants().OfType<Label>().First(l => l.Text == text);
            // When the label has no recognizer the tap goes to its parent, which must be a View;
            // Tap fires every TapGestureRecognizer on it.
            Tap(label.GestureRecognizers.Count > 0 ? label : (View)label.Parent);
        }

        public static void Click(Page page, string text) =>
            page.Descendants().OfType<Button>().First(b => b.Text == text).SendClicked();

        public static void Menu(Page page, string text) =>
            ((IMenuItemController)page.ToolbarItems.First(t => t.Text == text)).Activate();

        /// <summary>
        /// Reads the view the item template built for that index; a list whose cells are not
        /// ViewCells throws here.
        /// </summary>
        public static View Row(ListView list, int index) =>
            ((ViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[index]).View;

        public void Dispose()
        {
            Console.SetOut(consoleOut);
            // Input is reset to empty rather than to the process's own, so a prompt after the test
            // reads nothing.
            Console.SetIn(new StringReader(""));
        }
    }
}
