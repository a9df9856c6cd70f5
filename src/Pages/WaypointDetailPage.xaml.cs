/*
 * Shows one waypoint's fields, a static map image of it, and buttons that navigate to it, open it
 * in maps or edit it. The page is its own binding context for the ad type. On each appearance it
 * hides the ad view when ads are off and refills every label from the point, so changes made
 * through EditAddPage show on return.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WaypointMgr.DataObjects;
using WaypointMgr.Static;

namespace WaypointMgr.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaypointDetailPage : ContentPage, AdPage
    {
        /// <summary>
        /// EditAddPage is handed this same object.
        /// </summary>
        private readonly Waypoint point;

        public string GetAdvertisingType
        {
            get { return App.Instance.GetAdvertisingType; }
        }

        public WaypointDetailPage(Waypoint point, WaypointList list)
        {
            this.point = point;
            // Set before InitializeComponent so the ad type binding resolves against this page.
            BindingContext = this;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateAds();
            // Shown again on each appearance, so an edit shows when EditAddPage returns here.
            ShowPoint();
        }

        private void ShowPoint()
        {
            Title = point.Name;
            LatitudeLabel.Text = point.Latitude;
            LongitudeLabel.Text = point.Longitude;
            AltitudeLabel.Text = point.Altitude;
            TimeLabel.Text = point.Time;
            string description = AppUtils.EmptyIfNull(point.Description);
            // A null description becomes empty before the optional HTML stripping. The preference
            // is read again on each showing.
            DescriptionLabel.Text = App.Instance.CurrentPreferences.StripHtml ? description.StripHtml() : description;
            CommentLabel.Text = point.Comment;
            SourceFileLabel.Text = point.SourceFile;
            // A medium static map image, whose address is built from the point's text coordinates
            // and name.
            MapImage.Source = ImageSource.FromUri(new Uri(GoogleMaps.GenerateMapsImageURL(point.Latitude, point.Longitude, point.Name, GoogleMaps.StaticMapImageSize.Medium)));
        }

        void OnNavigateClicked(object sender, EventArgs e)
        {
            AppUtils.LaunchNavigationWithCurrentProvider(point);
        }

        void OnOpenInMapsClicked(object sender, EventArgs e)
        {
            AppUtils.LaunchMapsWithCurrentProvider(point);
        }

        async void OnEditClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EditAddPage(point));
        }

        public void UpdateAds()
        {
            if (!App.Instance.AdsEnabled)
            {
                if (AdView != null)
                    AdView.IsVisible = false;
                // On later appearances the view is already gone, so there is nothing left to
                // remove.
                PageGrid.Children.Remove(AdView);
            }
        }
    }
}
