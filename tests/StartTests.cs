/*
 * Xunit tests that start the app through AppRun and check the exit code from Main, the text it
 * prints, and the state of the tab bar and the Files tab afterwards; each run is disposed by its
 * using block.
 */
using System.Linq;
using Xunit;
using static WaypointMgr.Tests.AppRun;

namespace WaypointMgr.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartPrintsTheEmptyMyPointsPageWithFourTabs()
        {
            using (AppRun run = new AppRun())
            {
                Assert.Equal(0, run.Main());
                // Only the end of the output is compared, so whatever is printed before the final
                // page title does not affect the test.
                Assert.EndsWith("\nMy Points\n", run.Output.ToString());
                Assert.Equal(new[] { "My Points", "Files", "Preferences", "Premium" }, run.Bar.Children.Select(c => c.Title));
            }
        }

        [Fact]
        public void OpenWithPrintsTheFileAndItsPointsFromTheFilesTab()
        {
            using (AppRun run = new AppRun())
            {
                string path = run.WriteFile("trail.gpx", Gpx(Wpt("Spring", "46.1", "7.2"), Wpt("Ridge", "46.3", "7.4")));
                Assert.Equal(0, run.Main(path));
                // The file name comes first, then one "name, lat, lon" line per waypoint in file
                // order.
                Assert.EndsWith("\ntrail.gpx\nSpring, 46.1, 7.2\nRidge, 46.3, 7.4\n", run.Output.ToString());
                Assert.Same(run.Bar.FilesNavPage, run.Bar.CurrentPage);
            }
        }

        [Fact]
        public void OpenWithABrokenFileShowsTheErrorPage()
        {
            using (AppRun run = new AppRun())
            {
                // The attribute values are unquoted, so the XML is malformed and Main returns 1.
                Assert.Equal(1, run.Main(run.WriteFile("broken.gpx", "<gpx><wpt lat=1 lon=2/></gpx>")));
                Assert.IsType<Pages.ErrorPage>(run.FilesTop);
                // A failed open adds nothing to the recent files.
                Assert.Empty(run.App.RecentFiles);
            }
        }
    }
}
