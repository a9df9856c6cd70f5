/*
 * Lets the user create a waypoint or edit an existing one by typing a name, coordinates and a
 * description, or by filling the coordinates from the device location, and previews the spot as a
 * static map image. The edit constructor copies the point into the fields and loads the map at
 * once. Save checks the fields through CheckInput, then either builds and stores a new point, adds
 * it to the points list and the recent points and opens its detail page, or writes the edits back
 * onto the same object and stores it again. When ads are disabled, they are removed each time the
 * page appears.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WaypointMgr.Static;
using WaypointMgr.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WaypointMgr.Pages {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditAddPage : ContentPage, AdPage {

        /// <summary>
        /// Null when the page was opened to add a point; only the edit constructor sets it, and
        /// Save uses it to choose between adding and editing.
        /// </summary>
        private DataObjects.Waypoint EditPoint {
            get; set;
        }

        public EditAddPage() {
            InitializeComponent();
               }

        //Constructor used when entering edit mode to edit an existing point
        public EditAddPage(DataObjects.Waypoint p) {
            InitializeComponent();
            EditPoint = p;
            EditName.Text = AppUtils.EmptyIfNull(EditPoint.Name);
            EditLatitude.Text = AppUtils.EmptyIfNull(EditPoint.Latitude);
            EditLongitude.Text = AppUtils.EmptyIfNull(EditPoint.Longitude);
            EditDescription.Text = AppUtils.EmptyIfNull(EditPoint.Description);

            // Shows the stored location on the preview as soon as the page opens, using the text
            // just copied into the fields.
            LoadMapButton_Clicked(this, EventArgs.Empty);
        }

        protected override void OnAppearing() {
            UpdateAds();
        }

        private async void OnSaveButtonTapped(object sender, EventArgs e) {
            if(EditPoint == null) {
                if (CheckInput()) {
                    // A new point gets altitude "0", the current time as a string, and the default
                    // tag both as its source file and as its tag.
                    DataObjects.Waypoint newPoint = new DataObjects.Waypoint() {
                        Name = EditName.Text,
                        Latitude = EditLatitude.Text,
                        Longitude = EditLongitude.Text,
                        Altitude = "0",
                        Time = DateTime.Now.ToLocalTime().ToString(),
                        Description = AppUtils.EmptyIfNull(EditDescription.Text),
                        SourceFile = DataObjects.Waypoint.DEFAULTTAG
                    };
                    newPoint.AddTag(DataObjects.Waypoint.DEFAULTTAG);
                    // SavePointsSync takes a list, so the single point is wrapped in one.
                    List<DataObjects.Waypoint> l = new List<DataObjects.Waypoint>();
                    l.Add(newPoint);
                    App.Database.SavePointsSync(l);

                    App.Instance.BarPage.MyPointsPage.PointList.Points.Add(newPoint);
                    App.Instance.UpdateRecentPointsV2(newPoint);
                    // This page is popped first and the detail page is then pushed onto the My
                    // Points navigation stack, so Back from the details returns to the list rather
                    // than to this form.
                    await this.Navigation.PopAsync();
                    await App.Instance.BarPage.MyPointsNavPage.PushAsync(new WaypointDetailPage(newPoint, App.Instance.BarPage.MyPointsPage.PointList));
                }
            }
            else if (CheckInput()) {
                // The fields are written onto the object that was passed in, so any holder of that
                // reference sees the new values even before the database write finishes.
                EditPoint.Name = EditName.Text;
                EditPoint.Latitude = EditLatitude.Text;
                EditPoint.Longitude = EditLongitude.Text;
                EditPoint.Description = AppUtils.EmptyIfNull(EditDescription.Text);
                // Stored over its row: the point keeps its UniqueName.
                await App.Database.DB.InsertOrReplaceAsync(EditPoint);
                await this.Navigation.PopAsync();
            }
        }
        
        //Check input to make sure it is valid
        private bool CheckInput() {
            bool output;
            try {
                bool nameCheck = AppUtils.EmptyIfNull(EditName.Text).Length > 0;
                // Parsing follows the current culture's number format, the same format ToString
                // uses when GPS fills the fields.
                bool latParse = float.TryParse(AppUtils.EmptyIfNull(EditLatitude.Text), out float latCheck);
                bool lonParse = float.TryParse(AppUtils.EmptyIfNull(EditLongitude.Text), out float lonCheck);
                // Latitude must lie in -90..90 and longitude in -180..180, bounds included; a
                // value out of range counts as unparsable, so "95" for latitude is reported just
                // like "abc".
                if(latParse && (latCheck < -90f || latCheck > 90f)) {
                    latParse = false;
                }
                if (lonParse && (lonCheck < -180f || lonCheck > 180f)) {
                    lonParse = false;
                }
                if (nameCheck && latParse && lonParse) {
                    output = true;
                }
                else {
                    // Lists every failing field; an empty name with a latitude of 100 gives a
                    // "Name" line and a "Latitude" line.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Please correct the following fields:\n");
                    if (!nameCheck) {
                        sb.Append("Name\n");
                    }
                    if (!latParse) {
                        sb.Append("Latitude\n");
                    }
                    if (!lonParse) {
                        sb.Append("Longitude\n");
                    }

                    DisplayAlert("Error", sb.ToString(), "OK");
                    output = false;

                }

            }
            catch {
                DisplayAlert("Error", "Issue Parsing Input", "OK");
                output = false;
            }
            return output;
        }

        private async void OnCancelButtonTapped(object sender, EventArgs e) {
            await this.Navigation.PopAsync();
        }

        public string GetAdvertisingType => App.Instance.GetAdvertisingType;

        //Hide and remove the ad view when ads are disabled
        public void UpdateAds() {
            if (!App.Instance.AdsEnabled) {
                if (AdView != null)
                    AdView.IsVisible = false;
                // Taking the view out of the grid frees its space instead of only hiding it.
                PageGrid.Children.Remove(AdView);
            }
        }

        //Obtain current location via GPS
        private async void GPSButton_Clicked(object sender, EventArgs e) {
            // Does nothing when location permission is not granted.
            if (await AppUtils.InitGPSPermission()) {
                Location location = null;
                try {
                    // Any exception from the location request is treated the same as getting no
                    // location.
                    location = await Geolocation.GetLocationAsync();
                }
                catch (Exception) {
                }
                // There is no location when the location services are off or have no fix.
                if (location == null) {
                    await DisplayAlert("Error", "Could not obtain your location, try again.", "OK");
                    return;
                }

                EditLatitude.Text = location.Latitude.ToString();
                EditLongitude.Text = location.Longitude.ToString();

                LoadMapButton_Clicked(null, EventArgs.Empty);
            }
        }

        private void LoadMapButton_Clicked(object sender, EventArgs e) {
            LoadMapButton.Text = "Update Map";
            // The URL is built from the raw field text, so the preview shows whatever is typed,
            // whether or not it would pass CheckInput.
            StaticMapsImage.Source = ImageSource.FromUri(new Uri(GoogleMaps.GenerateMapsImageURL(EditLatitude.Text, EditLongitude.Text, EditName.Text, GoogleMaps.StaticMapImageSize.Large)));
            StaticMapsImage.IsVisible = true;
        }
    }
}
