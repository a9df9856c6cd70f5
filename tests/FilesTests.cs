/*
 * Tests the Files tab end to end through AppRun: opening GPX, KML and KMZ files, the error page,
 * the recent-files list and its limit, search, saving points to My Points and clearing them,
 * recent points, state kept across a restart, and large or compact files. Each test starts its own
 * app over a fresh data folder and checks results both on the shown pages and in storage. Stored
 * reads storage through WaypointList.PointsFromFile, keyed by the bare file name rather than the
 * path, and Names keeps the points' order, so array assertions also check order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WaypointMgr.DataObjects;
using WaypointMgr.Pages;
using Xamarin.Forms;
using Xunit;
using static WaypointMgr.Tests.AppRun;

namespace WaypointMgr.Tests
{
    public class FilesTests
    {
        static string[] Names(IEnumerable<Waypoint> points) => points.Select(p => p.Name).ToArray();

        /// <summary>
        /// Blocks on Result, so the call returns only after the database read completes.
        /// </summary>
        static List<Waypoint> Stored(string file) => WaypointList.PointsFromFile(file).Result.Points.ToList();

        [Fact]
        public void OpenNewFileListsTheGpxKmlOrKmzPointsAndPutsTheFileFirstInRecentFiles()
        {
            using (AppRun run = AppRun.Started())
            {
                string kml = Kml(Placemark("Hut", "7.5", "46.5"));
                // The same point in three formats; the GPX name has an upper-case extension, so
                // the file type is recognized whatever the case. All three must give latitude
                // 46.5, longitude 7.5 and altitude 100.
                foreach (string path in new[] { run.WriteFile("a.GPX", Gpx(Wpt("Hut", "46.5", "7.5"))), run.WriteFile("b.kml", kml), run.WriteKmz("c.kmz", kml) })
                {
                    ListPage list = Assert.IsType<ListPage>(run.OpenFile(path));
                    Assert.Equal(Path.GetFileName(path), list.Title);
                    Waypoint point = Assert.Single(list.PointList.Points);
                    Assert.Equal(("Hut", "46.5", "7.5", "100"), (point.Name, point.Latitude, point.Longitude, point.Altitude));
                    // RecentFiles holds bare file names with the newest at index 0.
                    Assert.Equal(Path.GetFileName(path), run.App.RecentFiles[0]);
                    // Popping returns to the Files menu, where the next OpenFile starts.
                    run.Back(run.Bar.FilesNavPage);
                }
            }
        }

        [Fact]
        public void OtherOrBrokenFilesShowTheErrorPageAndADismissedPickerChangesNothing()
        {
            using (AppRun run = AppRun.Started())
            {
                // notes.txt holds GPX text under an extension the app does not open, and
                // broken.gpx has unquoted attributes, so it is not well-formed XML; both give the
                // same error page.
                foreach (string path in new[] { run.WriteFile("notes.txt", "<gpx></gpx>"), run.WriteFile("broken.gpx", "<gpx><wpt lat=1 lon=2/></gpx>") })
                {
                    ErrorPage error = Assert.IsType<ErrorPage>(run.OpenFile(path));
                    Assert.Equal("Could Not Parse Specified file. Please check file for errors and try again", error.ErrorDetailText);
                    run.Back(run.Bar.FilesNavPage);
                }
                // An empty answer stands for a dismissed picker: the Files menu stays on top, and
                // since neither failed file was added either, RecentFiles is still empty.
                run.Answer("");
                TapText(run.Bar.FilesPage, "Open New File");
                Assert.IsType<MenuPage>(run.FilesTop);
                Assert.Empty(run.App.RecentFiles);
            }
        }

        [Fact]
        public void RecentFilesRowReloadsItsPointsAndTheOldestFileLeavesWithItsUnsavedPoints()
        {
            using (AppRun run = AppRun.Started())
            {
                // With a limit of two, opening the third file pushes out one.gpx, the oldest.
                run.App.CurrentPreferences.NumberOfRecentFiles = 2;
                foreach (string name in new[] { "one.gpx", "two.gpx", "three.gpx" })
                {
                    ListPage list = (ListPage)run.OpenFile(run.WriteFile(name, Gpx(Wpt(name + " kept", "1", "2"), Wpt(name + " saved", "3", "4"))));
                    // The second point of each file gets the default tag and is saved, so it
                    // counts as kept; the first point stays unsaved.
                    Waypoint saved = list.PointList.Points[1];
                    saved.AddTag(Waypoint.DEFAULTTAG);
                    list.PointList.SaveUpdatePoint(saved);
                    run.Back(run.Bar.FilesNavPage);
                }
                Assert.Equal(new[] { "three.gpx", "two.gpx" }, run.App.RecentFiles);
                // The removal of one.gpx's unsaved point can finish after RecentFiles changes, so
                // the test waits until one stored point remains and then checks that it is the
                // saved one.
                WaitFor(() => Stored("one.gpx").Count == 1);
                Assert.Equal(new[] { "one.gpx saved" }, Names(Stored("one.gpx")));

                // The list runs newest first (three.gpx, two.gpx), so row 1 is two.gpx; tapping it
                // reloads both of its stored points.
                Tap(Row(run.Bar.FilesPage.FindByName<ListView>("RecentFilesList"), 1));
                WaitFor(() => run.FilesTop is ListPage);
                Assert.Equal("two.gpx", run.FilesTop.Title);
                Assert.Equal(new[] { "two.gpx kept", "two.gpx saved" }, Names(((ListPage)run.FilesTop).PointList.Points));
            }
        }

        [Fact]
        public void SearchRecentFilesListsEveryStoredPoint()
        {
            using (AppRun run = AppRun.Started())
            {
                run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("A1", "1", "2"), Wpt("A2", "1", "3"))));
                run.Back(run.Bar.FilesNavPage);
                run.OpenFile(run.WriteFile("b.kml", Kml(Placemark("B1", "5", "6"))));
                run.Back(run.Bar.FilesNavPage);
                TapText(run.Bar.FilesPage, "Search Recent Files");
                WaitFor(() => run.FilesTop is ListPage);
                // Both files' stored points come back; their order across files is not fixed, so
                // the names are sorted before comparing.
                Assert.Equal(new[] { "A1", "A2", "B1" }, Names(((ListPage)run.FilesTop).PointList.Points).OrderBy(n => n));
            }
        }

        [Fact]
        public void SearchBarFiltersByNameAndByDescriptionWhenThatPreferenceIsOn()
        {
            using (AppRun run = AppRun.Started())
            {
                ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("Lake Hut", "1", "2"), Wpt("Summit", "3", "4", "Lake view"), Wpt("Pass", "5", "6"))));
                SearchBar search = list.FindByName<SearchBar>("waypointSearchBar");
                ListView view = list.FindByName<ListView>("MainListView");
                // Matching ignores case: "lake" finds "Lake Hut" by name, while Summit matches
                // only through its description "Lake view" and so appears only after searchPref is
                // on.
                search.Text = "lake";
                Assert.Equal(new[] { "Lake Hut" }, Names(view.ItemsSource.Cast<Waypoint>()));
                // The preference takes effect at the next text change, without reopening the list.
                run.Bar.MainPreferencesPage.FindByName<SwitchCell>("searchPref").On = true;
                search.Text = "LAKE";
                Assert.Equal(new[] { "Lake Hut", "Summit" }, Names(view.ItemsSource.Cast<Waypoint>()));
                // Empty text shows every point again.
                search.Text = "";
                Assert.Equal(3, view.ItemsSource.Cast<Waypoint>().Count());
            }
        }

        [Fact]
        public void SaveAllPutsThePointsOnMyPointsReopeningKeepsThemAndClearTakesThemOff()
        {
            using (AppRun run = AppRun.Started())
            {
                string path = run.WriteFile("a.gpx", Gpx(Wpt("P1", "1", "2"), Wpt("P2", "3", "4")));
                Page opened = run.OpenFile(path);
                // "Yes" confirms the prompt that Save All Points asks.
                run.Answer("Yes");
                Menu(opened, "Save All Points");
                Assert.Equal(new[] { "P1", "P2" }, Names(run.ShowMyPoints().Points));

                run.Back(run.Bar.FilesNavPage);
                // Reopening the same path keeps the points saved, so My Points still lists both.
                Page reopened = run.OpenFile(path);
                Assert.Equal(new[] { "P1", "P2" }, Names(run.ShowMyPoints().Points));

                // "No" declines the prompt and nothing changes; the "Yes" after it takes both
                // points off My Points.
                run.Answer("No");
                Menu(reopened, "Clear From Saved Points");
                Assert.Equal(2, run.ShowMyPoints().Points.Count);
                run.Answer("Yes");
                Menu(reopened, "Clear From Saved Points");
                Assert.Empty(run.ShowMyPoints().Points);
            }
        }

        [Fact]
        public void RecentPointsListsTheTappedAndNavigatedPointsMostRecentFirst()
        {
            using (AppRun run = AppRun.Started())
            {
                ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("A", "1", "2"), Wpt("B", "3", "4"), Wpt("C", "5", "6"))));
                // Rows 0 and 2 (A and C) open their detail pages, each of which records the point.
                foreach (int row in new[] { 0, 2 })
                {
                    run.OpenRow(list, row);
                    run.Back(run.Bar.FilesNavPage);
                }
                // The second child of row 1's grid launches navigation to B straight from the
                // list, which records B as the most recent point, giving the order B, C, A.
                Tap(((Grid)Row(list.FindByName<ListView>("MainListView"), 1)).Children[1]);
                run.Back(run.Bar.FilesNavPage);
                TapText(run.Bar.FilesPage, "Recent Points");
                WaitFor(() => run.FilesTop is ListPage);
                Assert.Equal(new[] { "B", "C", "A" }, Names(((ListPage)run.FilesTop).PointList.Points));

                // A recent point that is no longer stored is left out, and the others stay.
                run.Back(run.Bar.FilesNavPage);
                // B is deleted from the database directly, behind the app's back, and Recent
                // Points then leaves it out.
                App.Database.DB.DeleteAsync(list.PointList.Points[1]).Wait();
                TapText(run.Bar.FilesPage, "Recent Points");
                WaitFor(() => run.FilesTop is ListPage);
                Assert.Equal(new[] { "C", "A" }, Names(((ListPage)run.FilesTop).PointList.Points));
            }
        }

        [Fact]
        public void RecentFilesAndMyPointsOutlastASleepAndRestart()
        {
            using (AppRun run = AppRun.Started())
            {
                Page opened = run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("P1", "1", "2"))));
                run.Answer("Yes");
                Menu(opened, "Save All Points");
                // Restart sleeps the app and builds a new one with cleared static state, so both
                // lists must come from storage.
                run.Restart();
                Assert.Equal(new[] { "a.gpx" }, run.App.RecentFiles);
                Assert.Equal(new[] { "P1" }, Names(run.Bar.MyPointsPage.PointList.Points));
            }
        }

        [Fact]
        public void TestListGivesTheEmbeddedSamplePoints()
        {
            using (AppRun run = AppRun.Started())
            {
                // The sample points come from the app's embedded test list, not from the data
                // folder.
                Assert.Equal(new[] { "Lake Shelter", "Bridge Crossing", "Summit Cairn" }, Names(WaypointList.TestList().Points));
            }
        }

        [Fact]
        public void CompactFilesKeepEveryElement()
        {
            using (AppRun run = AppRun.Started())
            {
                // Joining the elements without newlines puts them all on one line, so the parser
                // must not skip an element that follows another directly.
                string gpx = Gpx(Wpt("G1", "1", "2") + Wpt("G2", "3", "4") + Wpt("G3", "5", "6"));
                string kml = Kml(Placemark("K1", "1", "2") + Placemark("K2", "3", "4") + Placemark("K3", "5", "6"));
                Assert.Equal(new[] { "G1", "G2", "G3" }, Names(((ListPage)run.OpenFile(run.WriteFile("c.gpx", gpx))).PointList.Points));
                run.Back(run.Bar.FilesNavPage);
                Assert.Equal(new[] { "K1", "K2", "K3" }, Names(((ListPage)run.OpenFile(run.WriteFile("c.kml", kml))).PointList.Points));
            }
        }

        [Fact]
        public void AFileOfMoreThanOneBatchIsStoredWhole()
        {
            using (AppRun run = AppRun.Started())
            {
                // 2500 points in each format; Stored is checked right after the page appears, so
                // the whole file must be stored by then.
                string gpx = Gpx(Enumerable.Range(0, 2500).Select(i => Wpt("W" + i, "1", i.ToString())).ToArray());
                Assert.Equal(2500, ((ListPage)run.OpenFile(run.WriteFile("big.gpx", gpx))).PointList.Points.Count);
                Assert.Equal(2500, Stored("big.gpx").Count);
                run.Back(run.Bar.FilesNavPage);
                string kml = Kml(Enumerable.Range(0, 2500).Select(i => Placemark("K" + i, i.ToString(), "1")).ToArray());
                Assert.Equal(2500, ((ListPage)run.OpenFile(run.WriteFile("big.kml", kml))).PointList.Points.Count);
                Assert.Equal(2500, Stored("big.kml").Count);
            }
        }
    }
}
