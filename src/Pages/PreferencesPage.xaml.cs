/*
 * Preferences screen that binds to itself, so XAML reaches the passed preferences through PagePref
 * and ShowAdPreference. Button handlers clear stored data, sync purchases or open an info page,
 * and toggle changes are saved through the app instance.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WaypointMgr.DataObjects;
using WaypointMgr.Static;
using WaypointMgr.Local;

namespace WaypointMgr.Pages
{
	// Learn more about making custom code visible in the Xamarin.Forms previewer
	// by visiting https://aka.ms/xamarinforms-previewer
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PreferencesPage : ContentPage
	{
        public AppPreferences PagePref { get; set; }
        public PreferencesPage(AppPreferences p)
		{
            BindingContext = this;
            // PagePref has no change notification, so it is assigned before InitializeComponent
            // creates the bindings that read it.
            PagePref = p;
			InitializeComponent ();
		}

        protected override void OnAppearing()
        {
            base.OnAppearing ();
            // The ad switch is removed from the table when the region check returns false.
            if (!ShowAdPreference) {
                DataManagementTable.Remove(AdPrefSwitch);
            }
        }

        public async void OnClearDataButton (object sender, EventArgs e)
        {
            var answer = await DisplayAlert("Clear All Recent Files and Saved Points?", "Cannot be Undone!", "Yes", "No");
            // Nothing is cleared unless the user picks Yes.
            if (answer == true) {
                await App.Database.ClearDB();
                App.Instance.ClearRecent();
            }
        }

        public async void OnRestoreIapButton(object sender, EventArgs e)
        {
            IAPButton.Text = "Syncing Purchases...";
            IAPButton.IsEnabled = false;
            // The button stays disabled after syncing, and its text changes only when the sync
            // succeeds.
            await IapManager.Current.SyncPurchases((bool result) => {
                if (result == true) {
                    IAPButton.Text = "Purchases Synced";
                }
            });
            // IAP state is refreshed whatever the sync result was.
            App.Instance.UpdateIapState();
        }

        public async void OnAboutClicked (object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AppInfoPage());
        }

        private void onPrefChanged (object sender, ToggledEventArgs e)
        {
            // Any toggle saves the whole preferences set.
            App.Instance.SavePreferences();
        }

        public bool ShowAdPreference { get { return AppUtils.RegionIsEea(); } }
    }
}
