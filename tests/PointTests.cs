/*
 * Tests the pages for one point: the detail page reached from a file list, the navigation and map
 * links it launches, adding a point from My Points, editing a stored point, and filling
 * coordinates from a position. Text, NewPoint and Fill are shared helpers that read a named label,
 * open the add page through the My Points add button, and type into the name and coordinate
 * entries. Launched links and alerts are checked in the captured output, where they appear as
 * "Open: ..." and "Alert: ..." lines.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using WaypointMgr.DataObjects;
using WaypointMgr.Pages;
using Xamarin.Forms;
using Xunit;
using static WaypointMgr.Tests.AppRun;

namespace WaypointMgr.Tests
{
    public class PointTests
    {
        static string Text(Page page, string name) => page.FindByName<Label>(name).Text;

        static EditAddPage NewPoint(AppRun run)
        {
            StackLayout add = run.Bar.MyPointsPage.FindByName<StackLayout>("AddLocationButton");
            // The add button must be shown on My Points; Tap alone would fire its recognizers even
            // if it were hidden.
            Assert.True(add.IsVisible);
            Tap(add);
            WaitFor(() => run.MyPointsTop is EditAddPage);
            return (EditAddPage)run.MyPointsTop;
        }

        static void Fill(Page edit, string name, string latitude, string longitude)
        {
            edit.FindByName<Entry>("EditName").Text = name;
            edit.FindByName<Entry>("EditLatitude").Text = latitude;
            edit.FindByName<Entry>("EditLongitude").Text = longitude;
        }

        [Fact]
        public void TappedRowShowsThePointWithItsDescriptionStrippedOfHtmlWhenThatPreferenceIsOn()
        {
            using (AppRun run = AppRun.Started())
            {
                // The description is escaped inside the XML, so after parsing it reads
                // "<b>Stone</b> hut", which the detail page shows as is by default.
                ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx("<wpt lat=\"46.5\" lon=\"7.5\"><ele>2061</ele><time>2020-06-01T08:00:00Z</time><name>Hut</name>"
                    + "<desc>&lt;b&gt;Stone&lt;/b&gt; hut</desc><cmt>Open in summer</cmt></wpt>")));
                Page detail = run.OpenRow(list, 0);
                Assert.Equal("Hut", detail.Title);
                // Each field has a label named after it plus "Label"; SourceFile shows the bare
                // file name.
                Assert.Equal(new[] { "46.5", "7.5", "2061", "2020-06-01T08:00:00Z", "<b>Stone</b> hut", "Open in summer", "a.gpx" },
                    new[] { "Latitude", "Longitude", "Altitude", "Time", "Description", "Comment", "SourceFile" }.Select(n => Text(detail, n + "Label")));
                // The map image is centered on latitude,longitude.
                Assert.Contains("center=46.5,7.5", ((UriImageSource)detail.FindByName<Image>("MapImage").Source).Uri.OriginalString);

                run.Back(run.Bar.FilesNavPage);
                // With htmlPref on, the next detail page opened shows the description with its
                // tags stripped.
                run.Bar.MainPreferencesPage.FindByName<SwitchCell>("htmlPref").On = true;
                Assert.Equal("Stone hut", Text(run.OpenRow(list, 0), "DescriptionLabel"));
            }
        }

        [Fact]
        public void GoNavigateAndOpenInMapsLaunchTheProviderThatThePreferenceChooses()
        {
            using (AppRun run = AppRun.Started())
            {
                ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("Hut", "46.5", "7.5"), Wpt("Pass", "46.6", "7.6"))));
                // Tapping the second child of row 1's grid navigates to Pass straight from the
                // list and makes it the most recent point.
                Tap(((Grid)Row(list.FindByName<ListView>("MainListView"), 1)).Children[1]);
                Assert.Equal("Pass", run.App.RecentPoints[0].Name);
                Page detail = run.OpenRow(list, 0);
                Click(detail, "Navigate");
                Click(detail, "Open in Maps");
                run.Bar.MainPreferencesPage.FindByName<SwitchCell>("googleMapsPref").On = true;
                Click(detail, "Navigate");
                Click(detail, "Open in Maps");
                // The expected order: Pass from the row tap and then Hut's Navigate, both with
                // Apple Maps; Open in Maps as a geo URI carrying the name in parentheses; and,
                // once googleMapsPref is on, Google's directions and search links. The multiline
                // regex collects every "Open:" line in order.
                Assert.Equal(new[]
                {
                    "https://maps.apple.com/?daddr=46.6,7.6",
                    "https://maps.apple.com/?daddr=46.5,7.5",
                    "geo:46.5,7.5?q=46.5,7.5(Hut)",
                    "https://www.google.com/maps/dir/?api=1&destination=46.5,7.5",
                    "https://www.google.com/maps/search/?api=1&query=46.5,7.5"
                }, Regex.Matches(run.Output.ToString(), "^Open: (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
                // Opening Hut's detail page has made it the most recent point again.
                Assert.Equal("Hut", run.App.RecentPoints[0].Name);
            }
        }

        [Fact]
        public void NewPointIsStoredShownOnMyPointsAndOpenedOrRefusedWithTheWrongFields()
        {
            using (AppRun run = AppRun.Started())
            {
                EditAddPage edit = NewPoint(run);
                // An empty name and latitude 95, outside -90 to 90, both fail and are listed in
                // form order; longitude 7.5 passes, and nothing is stored.
                Fill(edit, "", "95", "7.5");
                TapText(edit, "Save");
                Assert.Contains("Please correct the following fields:\nName\nLatitude\n", run.Output.ToString());
                Assert.Empty(WaypointList.MyPoints().Result.Points);

                // With valid fields, saving stores the point and opens its detail page on the My
                // Points stack.
                Fill(edit, "Camp", "-46.25", "7.5");
                TapText(edit, "Save");
                WaitFor(() => run.MyPointsTop is WaypointDetailPage);
                Assert.Equal("Camp", run.MyPointsTop.Title);
                Assert.Equal("Camp", Assert.Single(run.Bar.MyPointsPage.PointList.Points).Name);
                Assert.Equal(("Camp", "-46.25"), WaypointList.MyPoints().Result.Points.Select(p => (p.Name, p.Latitude)).Single());
            }
        }

        [Fact]
        public void EditedPointShowsItsNewValuesAndIsStoredOverItsRow()
        {
            using (AppRun run = AppRun.Started())
            {
                ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("Hut", "46.5", "7.5"))));
                // Saving first stores the point, so the edit writes over its row; the Single calls
                // check that the file, My Points and recent points each still hold one point.
                run.Answer("Yes");
                Menu(list, "Save All Points");
                Page detail = run.OpenRow(list, 0);
                Menu(detail, "Edit");
                WaitFor(() => run.FilesTop is EditAddPage);
                Fill(run.FilesTop, "Hut 2", "46.5", "7.5");
                run.FilesTop.FindByName<Editor>("EditDescription").Text = "New roof";
                TapText(run.FilesTop, "Save");
                // After saving, the edit page pops back to the same detail page object, which
                // shows the new values in place.
                WaitFor(() => run.FilesTop == detail);
                Assert.Equal(("Hut 2", "New roof"), (detail.Title, Text(detail, "DescriptionLabel")));
                Assert.Equal(("Hut 2", "New roof"), WaypointList.PointsFromFile("a.gpx").Result.Points.Select(p => (p.Name, p.Description)).Single());
                Assert.Equal("Hut 2", run.ShowMyPoints().Points.Single().Name);
                Assert.Equal("Hut 2", run.App.RecentPointsCollection().Result.Single().Name);
            }
        }

        [Fact]
        public void ObtainFromGpsFillsTheCoordinatesAndLoadMapShowsTheirStaticMap()
        {
            using (AppRun run = AppRun.Started())
            {
                EditAddPage edit = NewPoint(run);
                Click(edit, "Obtain From GPS");
                // Without a position the alert appears and the static map stays hidden.
                Assert.Contains("Alert: Error\nCould not obtain your location, try again.\n", run.Output.ToString());
                Assert.False(edit.FindByName<Image>("StaticMapsImage").IsVisible);

                // The position is given through the setting that Geolocation names, as
                // "latitude,longitude"; the finally block clears it so later tests get none.
                Environment.SetEnvironmentVariable(Xamarin.Essentials.Geolocation.PositionSetting, "46.25,7.125");
                try
                {
                    Click(edit, "Obtain From GPS");
                    WaitFor(() => edit.FindByName<Image>("StaticMapsImage").IsVisible);
                    Assert.Equal(("46.25", "7.125"), (edit.FindByName<Entry>("EditLatitude").Text, edit.FindByName<Entry>("EditLongitude").Text));
                    Fill(edit, "Here", "10", "20");
                    // Load Map uses the entries as typed, so the map is centered on 10,20 with a
                    // red marker labelled with the name.
                    edit.FindByName<Button>("LoadMapButton").SendClicked();
                    // StartsWith, because the URL goes on past the marker part.
                    Assert.StartsWith("https://maps.googleapis.com/maps/api/staticmap?center=10,20&zoom=13&size=640x640&markers=color:red|label:Here|10,20",
                        ((UriImageSource)edit.FindByName<Image>("StaticMapsImage").Source).Uri.OriginalString);
                }
                finally
                {
                    Environment.SetEnvironmentVariable(Xamarin.Essentials.Geolocation.PositionSetting, null);
                }
            }
        }
    }
}
