/*
 * A modal onboarding page that asks for an age confirmation and then ends through one of four
 * handlers: restore purchases, buy premium, or pick personalized or non-personalized ads. Each of
 * these handlers marks ad consent as requested before popping the modal. The two purchase handlers
 * set personalization off and refresh purchase state through App.Instance.UpdateIapState, and
 * close only on success. The two ad handlers store the user's choice and call InitAds.
 */
namespace WaypointMgr.Pages {
    using System;
    using System.Threading.Tasks;
    using global::Xamarin.Forms;
    using global::Xamarin.Forms.PlatformConfiguration.iOSSpecific;
    using global::Xamarin.Forms.Xaml;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class OnboardingPage : global::Xamarin.Forms.ContentPage {

        public bool AgeConsented { get; set; }

        public OnboardingPage() {
            // The binding context is set before InitializeComponent, so XAML bindings such as one
            // to AgeConsented resolve against this page as it loads.
            this.BindingContext = this;
            this.InitializeComponent();
            this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }

        /// <summary>
        /// The consent stack's visibility follows the switch, so the ad choices appear only while
        /// the switch is on.
        /// </summary>
        void AgeSwitchToggled(object sender, ToggledEventArgs e) {
            if (this.AgeSwitch.IsToggled)
                this.AdConsentStack.IsVisible = true;
            else
                this.AdConsentStack.IsVisible = false;
        }

        /// <summary>
        /// Returning false leaves the back press unhandled, so the default back behaviour still
        /// runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return false;
        }

        async void MoreInfo_Tapped(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync(new Uri("https://www.vendor.example/my-waypoints-privacy-policy/"), Xamarin.Essentials.BrowserLaunchMode.External);
        }

        /// <summary>
        /// The button is disabled and relabelled during the sync, and the callback changes the text
        /// only when the sync succeeds.
        /// </summary>
        async void RestoreIapButton_Clicked(object sender, EventArgs e)
        {
            IAPButton.Text = "Syncing Purchases...";
            IAPButton.IsEnabled = false;

            await Local.IapManager.Current.SyncPurchases((bool result) => {
                if (result)
                {
                    IAPButton.Text = "Purchases Synced";
                }
             });


            // The premium SKU is read from RegisteredSkus and checked whatever the sync result,
            // and only a valid SKU closes the page. Otherwise the button stays disabled.
            Local.IapSku premSku = Local.IapManager.Current.RegisteredSkus[Local.IapManager.PREMIUMSKU];

            bool skuTest = Local.IapManager.Current.CheckSkuForValidState(premSku);
            if(skuTest)
            {
                await Task.Delay(250);

                App.Instance.UpdateIapState();

                App.Instance.CurrentPreferences.AdConsentRequested = true;
                App.Instance.CurrentPreferences.PersonalizedAdConsent = false;
                await Navigation.PopModalAsync();
            }
        }

        async void PurchaseButton_Clicked(object sender, EventArgs e)
        {
            // This SKU is built here rather than read from RegisteredSkus.
            Local.IapSku premiumSku = new Local.IapSku() {
                ProductId = "my_points_premium_1",
                Type = Plugin.InAppBilling.Abstractions.ItemType.InAppPurchase
            };

            bool purchaseTest = await Local.IapManager.Current.PurchaseSku(premiumSku);

            // State is refreshed after 500 ms on every outcome. On success it is refreshed again
            // after a further 250 ms.
            await Task.Delay(500);
            App.Instance.UpdateIapState();

            if (purchaseTest)
            {
                await Task.Delay(250);

                App.Instance.UpdateIapState();

                App.Instance.CurrentPreferences.AdConsentRequested = true;
                App.Instance.CurrentPreferences.PersonalizedAdConsent = false;
                await Navigation.PopModalAsync();
            }

        }

        async void NonPersonalButton_Clicked(object sender, EventArgs e)
        {
            // Consent is stored as requested with personalization off before ads start and the
            // modal closes.
            App.Instance.CurrentPreferences.AdConsentRequested = true;
            App.Instance.CurrentPreferences.PersonalizedAdConsent = false;
            App.Instance.InitAds();
            await Navigation.PopModalAsync();
        }

        async void PersonalButton_Clicked(object sender, EventArgs e)
        {
            App.Instance.CurrentPreferences.AdConsentRequested = true;
            App.Instance.CurrentPreferences.PersonalizedAdConsent = true;
            App.Instance.InitAds();
            await Navigation.PopModalAsync();
        }
    }
}
