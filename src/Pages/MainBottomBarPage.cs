/*
 * Builds the app's main tabbed screen, with Android's tab bar placed at the bottom and each tab
 * wrapping its content page in a NavigationPage. The constructor creates and stores the pages,
 * then PopulateChildren adds three fixed tabs and UpdatePurchasePage adds a fourth purchase tab
 * only while App.Instance.AdsEnabled is true. On each tab switch the points list is reloaded when
 * its tab is chosen, and ads are refreshed on whatever AdPage is showing.
 */
using System;
using WaypointMgr.DataObjects;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace WaypointMgr.Pages {
    public class MainBottomBarPage : Xamarin.Forms.TabbedPage {

        public ListPage MyPointsPage { get; set; }
        public MenuPage FilesPage { get; set; }
        public PreferencesPage MainPreferencesPage { get; set; }
        public IapPage PurchasePage { get; set; }

        public NavigationPage SettingsNavPage { get; set; }
        public NavigationPage MyPointsNavPage { get; set; }
        public NavigationPage FilesNavPage { get; set; }
        public NavigationPage PurchaseNavPage { get; set; }

        public MainBottomBarPage() {
            On<Xamarin.Forms.PlatformConfiguration.Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
            this.CurrentPageChanged += handlePageChange;

            ListPage listPage = new ListPage();
            NavigationPage myPointsNavPage = new NavigationPage(listPage);

            MenuPage menuPage = new MenuPage();
            NavigationPage filesNavPage = new NavigationPage(menuPage);

            IapPage purchasePage = new IapPage();
            NavigationPage purchaseNavPage = new NavigationPage(purchasePage);

            MyPointsNavPage = myPointsNavPage;
            MyPointsPage = listPage;

            FilesNavPage = filesNavPage;
            FilesPage = menuPage;

            PurchaseNavPage = purchaseNavPage;
            PurchasePage = purchasePage;

            // App.Instance and its CurrentPreferences must already exist when this page is
            // constructed.
            MainPreferencesPage = new PreferencesPage(App.Instance.CurrentPreferences);
            SettingsNavPage = new NavigationPage(MainPreferencesPage);

            // Must run after every NavigationPage property above is assigned, because
            // PopulateChildren adds those properties as children.
            PopulateChildren();
        }

        private async void handlePageChange(object sender, EventArgs e) {
            // Compares by reference with the stored wrapper, so the list is fetched again on every
            // switch to this tab, and the empty label is updated only after the new list is
            // assigned.
            if( this.CurrentPage == this.MyPointsNavPage ) {
                this.MyPointsPage.PointList = await WaypointList.MyPoints();
                this.MyPointsPage.UpdateEmptyLabel();
            } 

            // Only the top page of the selected tab's stack is checked, so an AdPage lower in the
            // stack is not refreshed.
            if(this.CurrentPage is NavigationPage) {
                NavigationPage navPage = (NavigationPage)this.CurrentPage;
                if( navPage.CurrentPage is AdPage ) {
                    ((AdPage)navPage.CurrentPage).UpdateAds();
                }
            }
        }

        protected override void OnAppearing() {
            base.OnAppearing();
        }

        /// <summary>
        /// Indexes 0 to 2 assume Children started empty; the tab order here fixes those positions.
        /// </summary>
        public void PopulateChildren() {
            this.Children.Add(this.MyPointsNavPage);
            this.Children.Add(this.FilesNavPage);
            this.Children.Add(this.SettingsNavPage);

            this.Children[0].Title = "My Points";
            this.Children[0].Icon = new FileImageSource() { File = "location.png" };

            this.Children[1].Title = "Files";
            this.Children[1].Icon = new FileImageSource() { File = "folder.png" };

            this.Children[2].Title = "Preferences";
            this.Children[2].Icon = new FileImageSource() { File = "settings.png" };

            UpdatePurchasePage();
        }

        /// <summary>
        /// Can be called again after AdsEnabled changes: with ads off and four tabs, index 3 is
        /// removed, leaving three.
        /// </summary>
        public void UpdatePurchasePage() {
            // Show the Upgrade page in the bottom bar
            if(App.Instance.AdsEnabled) {
                if(!PurchasePageIsPresent()) {
                    this.AddPurchasePage();
                }
            } else {
                if(PurchasePageIsPresent()) {
                    this.RemovePurchasePage();
                }
            }
        }

        private bool PurchasePageIsPresent() {
            // Presence is inferred from the count alone, which holds only while there are exactly
            // three fixed tabs.
            if(this.Children.Count == 4) {
                return true;
            }

            return false;
        }

        private void AddPurchasePage() {
            this.Children.Add(this.PurchaseNavPage);
            // Index 3 because the purchase tab is appended after the three fixed tabs.
            this.Children[3].Title = "Premium";
            this.Children[3].Icon = new FileImageSource() { File = "iap.png" };
        }

        public void RemovePurchasePage() {
            // Callers must first confirm that four children exist, as UpdatePurchasePage does.
            this.Children.RemoveAt(3);
        }
    }
}
