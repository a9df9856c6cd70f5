using System;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace WaypointMgr.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppInfoPage : ContentPage
    {
        public AppInfoPage()
        {
            BindingContext = this;

            InitializeComponent();
        }

        public string BuildString { get { return AppInfo.BuildString; } }
        public string Version { get { return AppInfo.VersionString; } }
        public string BuildType
        {
#if DEBUG
            get {  return "DEBUG";  }
#else
            get {  return "Release";  }
#endif
        }

        async void VisitSiteTapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync("https://www.torredex.com", BrowserLaunchMode.External);
        }
        async void DebugTapped(object sender, EventArgs e)
        {
            if (BuildType == "DEBUG")
            {
                if (await DisplayAlert("Clear IAP?", "Clear IAP for DEBUG purposes", "Yes", "No"))
                {
                    WaypointMgr.Local.IapManager.Current.ClearCache();
                    App.Instance.AdsEnabled = true;
                    App.Instance.BarPage.UpdatePurchasePage();
                }
            }
        }
    }
}
