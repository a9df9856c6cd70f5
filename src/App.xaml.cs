/*
 * The application root wires up settings, purchases, ads, the local waypoint store and the
 * recent-item lists. The constructor loads preferences, registers the premium purchase, decides on
 * ad consent and ads, then shows the bottom bar page. OnStart opens the store, loads the user's
 * points in the background, opens an incoming file if one was set, restores the recent lists and
 * syncs purchases on platforms other than iOS. Recent lists are most recent first and capped by
 * preferences. They and the preferences are kept as JSON strings in
 * Application.Current.Properties, through PersistAppProperty and LoadAppProperty.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WaypointMgr.PlatformSpecific;
using WaypointMgr.Local;
using WaypointMgr.DataObjects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WaypointMgr.Pages;
using WaypointMgr.Static;
using Xamarin.Essentials;
using Newtonsoft.Json;
using WaypointMgr.Views;

namespace WaypointMgr
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class App : Application
	{
        public AppPreferences CurrentPreferences;
		/// <summary>
		/// Keys into Application.Current.Properties. RECENT_POINTS holds whole serialized
		/// waypoints, while RECENT_POINTS_V2 holds only their unique names.
		/// </summary>
		public static string RECENTFILESPROP = "RECENT_FILES";
        public static string RECENTPOINTSPROP = "RECENT_POINTS";
        public static string RECENTPOINTSPROPV2 = "RECENT_POINTS_V2";

        public ObservableCollection<string> RecentFiles { get; set; }
        /// <summary>
        /// The older form of the recent points list, still loaded and updated; convertRecentPoints
        /// seeds RecentPointsV2 from it.
        /// </summary>
        public ObservableCollectionFast<Waypoint> RecentPoints { get; set; }
        public ObservableCollection<string> RecentPointsV2 { get; set; }
        /// <summary>
        /// Shared by all App instances and created lazily by either LoadWaypointStore or the
        /// Database getter, whichever runs first.
        /// </summary>
        private static WaypointStore _database;

        public MainBottomBarPage BarPage { get; set; }
        

        /// <summary>
        /// Set by InitAdConsent. When true, OnStart shows the onboarding page modally and InitAds
        /// holds ads back until consent has been requested.
        /// </summary>
        private Boolean PromptAdConsent { get; set; }

        /// <summary>
        /// Starts true. InitIap and RemoveAds clear it, and _updateIapState sets it again when the
        /// premium purchase is not valid.
        /// </summary>
        public Boolean AdsEnabled { get; set; } = true;

        public App()
		{
			InitializeComponent();

			// The order matters: InitAdConsent reads CurrentPreferences and the AdsEnabled value
			// set by InitIap, and InitAds reads the PromptAdConsent set by InitAdConsent.
			LoadPreferences();
			VersionTracking.Track();

            InitIap();
            InitAdConsent();
            InitAds();

            // OnStart and the IAP callbacks use BarPage, so it must exist before the app starts.
            BarPage = new MainBottomBarPage();

			// The root page of your application
			MainPage = BarPage;
		}

		protected override void OnStart()
		{

            // Handle when your app starts
            LoadWaypointStore();

			#pragma warning disable 4014
			// Runs without being waited on, so OnStart goes on at once; LoadMyPoints moves its
			// page update back to the main thread itself.
			Task.Run(async () => await LoadMyPoints());
			#pragma warning restore 4014

			// When InFile was set before start, the second tab is selected and an empty ListPage
			// is pushed at once, then filled when parsing finishes in the background.
			if (InFile != null)
			{
                BarPage.CurrentPage = BarPage.Children[1];
                try
				{
                    var tempFileListPage = new ListPage();
					BarPage.FilesNavPage.PushAsync(tempFileListPage);
                    // The catch below only covers creating and pushing the page. An exception
                    // thrown inside this task is caught in it, and shows the same error page.
                    Task.Run(async () => 
                    {
                        try
                        {
                            var pointList = await WaypointList.LoadFileFromStream(InFile.FileName, InFile.IncomingFileStream);

                            // The page and the recent files are bound to the view, so they change on
                            // the main thread, which runs this once OnStart has loaded the recents.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                tempFileListPage.PointList = pointList;
                                UpdateRecentFilesList(InFile.FileName);
                            });
                        }
                        catch (Exception)
                        {
                            Device.BeginInvokeOnMainThread(() => BarPage.FilesNavPage.PushAsync(new ErrorPage("Error", "Could Not Parse Specified file. Please check file for errors and try again")));
                        }
                    });
                    
                    
				}
				catch (Exception)
				{
					ErrorPage errorPage = new ErrorPage("Error", "Could Not Parse Specified file. Please check file for errors and try again");
                    BarPage.FilesNavPage.PushAsync(errorPage);
                }
            }

			// Each recent list falls back to an empty one on its own if it cannot be loaded.
			LoadRecents(); //Load up our recently opened files
            if (Device.RuntimePlatform != Device.iOS) { 
                // A successful sync reaches IapSyncCallback, which refreshes the ad state.
                Task.Run(async () => await IapManager.Current.SyncPurchases(IapSyncCallback));
            }
            if (PromptAdConsent)
            {
                // The onboarding page is pushed modally over whichever tab is current.
                BarPage.CurrentPage.Navigation.PushModalAsync(new OnboardingPage());
            }
        }

        private async Task LoadMyPoints()
        {
			// Loading happens off the main thread; only assigning the result to the page goes back
			// to it.
			var myPoints = await WaypointList.MyPoints();
			Device.BeginInvokeOnMainThread(() => 
			{
				BarPage.MyPointsPage.PointList = myPoints;
				BarPage.MyPointsPage.UpdateAddButton();
			});
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            SavePreferences();
            // Preferences and the purchase cache are saved only here, while the recent lists are
            // saved every time they change.
            IapManager.Current.SavePurchasesToCache();
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }

        public static App Instance => (App)Current;

        private void IapSyncCallback(Boolean syncSuccess)
        {
            // A failed sync leaves the ad state as InitIap and InitAds set it.
            if (syncSuccess)
            {
                UpdateIapState();
            }
        }

        public void UpdateIapState()
        {
            // Returns at once; the check runs later on the main thread, 250 ms after being queued.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(250);
				_updateIapState();
            });
            
        }

        private void _updateIapState()
        {
            // The premium SKU is registered by InitIap in the constructor, before any call can get
            // here.
            IapSku sku = IapManager.Current.RegisteredSkus[IapManager.PREMIUMSKU];
            if (IapManager.Current.CheckSkuForValidState(sku))
            {
                RemoveAds();
            }
            else
            {
                // When the purchase is not valid, ads are started again and re-enabled, which
                // undoes an earlier RemoveAds.
                IAdsManager adsManager = DependencyService.Get<IAdsManager>();
                adsManager.InitializeAds();
                AdsEnabled = true;
            }
        }

        public void RemoveAds()
        {
            AdsEnabled = false;
            // Have to manually remove ads because the lifecycle stuff doesn't work here. This is a bug in Xamarin.
            if (BarPage.CurrentPage is AdPage)
            {
                ((AdPage)BarPage.CurrentPage).UpdateAds();
                BarPage.FilesPage.UpdateAds();
            }

            // When the bar has four tabs and the fourth is showing, the first tab is selected
            // instead.
            if(BarPage.Children.Count == 4 && BarPage.CurrentPage == BarPage.Children[3])
            {
                BarPage.CurrentPage = BarPage.Children[0];
            }
            BarPage.UpdatePurchasePage();
        }

        public Boolean IsPremium { get; set; }

        public Boolean IsDebugBuild
        {
            get
            {
                // Always false in this code.
                return false;
            }
        }

        private void InitAdConsent()
        {
            if (AdsEnabled)
            {
                // The region is checked on every start, and the result is stored in the
                // preferences.
                CurrentPreferences.IsInEea = AppUtils.RegionIsEea();

                if (CurrentPreferences.IsInEea)
                {
                    // Consent is asked only once: after AdConsentRequested is set, an EEA user
                    // without personalized consent is not prompted again.
                    if (CurrentPreferences.IsInEea && !CurrentPreferences.PersonalizedAdConsent && !CurrentPreferences.AdConsentRequested)
                    {
                        PromptAdConsent = true;
                        CurrentPreferences.PersonalizedAdConsent = false;
                    }
                }
            }
        }

        public void InitAds()
        {
            // Once the consent is asked, the prompt no longer holds the ads back.
            if(AdsEnabled && (!PromptAdConsent || CurrentPreferences.AdConsentRequested))
            {
                IAdsManager adsManager = DependencyService.Get<IAdsManager>();
                adsManager.InitializeAds();
            }
        }

        public string GetAdvertisingType
        {
            get
            {
                // Anything short of given consent, including the false set while the prompt is
                // pending, yields the non-personalized property.
                if (CurrentPreferences.PersonalizedAdConsent)
                {
                    return AdMobView.PERSONALIZED_PROPERTY;
                }
                else
                {
                    return AdMobView.NONPERSONALIZED_PROPERTY;
                }
            }
        }

        /// <summary>
        /// FileName is used both to parse the file and as its entry in the recent files list; the
        /// stream is read by WaypointList.LoadFileFromStream.
        /// </summary>
        public class IncomingFile
        {
            public string FileName { get; set; }
            public Stream IncomingFileStream { get; set; }
        }

        public IncomingFile InFile
        {
            get { return _inFile; }
            set
            {
                _inFile = value;
            }
        }
        private IncomingFile _inFile;

        private void LoadPreferences()
        {
            try
            {
                // Any failure, whether a missing key or JSON that cannot be parsed, falls back to
                // default preferences.
                CurrentPreferences = LoadAppProperty<AppPreferences>("preferences");
            }
            catch 
            {
                CurrentPreferences = new AppPreferences();
            }
        }

        public void SavePreferences()
        {
            PersistAppProperty("preferences", CurrentPreferences);
        }

        private void LoadRecents()
        {
            try
            {
                RecentFiles = LoadAppProperty<ObservableCollection<string>>(RECENTFILESPROP);
            }
            catch 
            {
                RecentFiles = new ObservableCollection<string>();
            }

            try
            {
                RecentPoints = LoadAppProperty<ObservableCollectionFast<Waypoint>>(RECENTPOINTSPROP);
            }
            catch 
            {
                RecentPoints = new ObservableCollectionFast<Waypoint>();
            }

            try
            {
                RecentPointsV2 = LoadAppProperty<ObservableCollection<string>>(RECENTPOINTSPROPV2);
            }
            catch
            {
                RecentPointsV2 = new ObservableCollection<string>();
            }
            
            // Runs after all three lists are loaded, because it reads both point lists.
            convertRecentPoints();
        }

        private void convertRecentPoints()
        {
            // Copies the names only when the new list is empty and the old one is not, keeping
            // their order. For example, an old list [A, B] with an empty V2 gives a V2 of [A, B].
            // The result is not saved here; it is saved on the next UpdateRecentPointsV2.
            if (RecentPoints.Count > 0 && RecentPointsV2.Count <= 0)
            {
                foreach (Waypoint p in RecentPoints)
                {
                    RecentPointsV2.Add(p.UniqueName);
                }
            }
        }

        private void InitIap()
        {
            IapManager iapManager = IapManager.Current;
            // The purchase is registered and checked at once, so a valid purchase turns ads off
            // before InitAdConsent and InitAds run.
            IapSku premiumSku = new IapSku
            {
                ProductId = IapManager.PREMIUMSKU,
                Type = Plugin.InAppBilling.Abstractions.ItemType.InAppPurchase
            };
            iapManager.RegisterSku(premiumSku);

            IapSku sku = IapManager.Current.RegisteredSkus[IapManager.PREMIUMSKU];
            if (IapManager.Current.CheckSkuForValidState(sku))
            {
                AdsEnabled = false;
            }
        }

        private void LoadWaypointStore()
        {
            if (_database == null)
            {
                IFileHelper fileManager = DependencyService.Get<IFileHelper>();
                // The same file path is used by the Database getter, so both paths open the same
                // store.
                _database = new WaypointStore(fileManager.GetLocalFilePath("WaypointSQLite.db3"));
            }
                
        }

        public static WaypointStore Database
        {
            get
            {
                if(_database == null)
                {
                    IFileHelper fileManager = DependencyService.Get<IFileHelper>();
                    _database = new WaypointStore(fileManager.GetLocalFilePath("WaypointSQLite.db3"));
                }
                return _database;
            }
        }

        public void UpdateRecentFilesList(string fileName)
        {
            // A name already in the list is moved to the front and not added twice.
            if (RecentFiles.Contains(fileName))
            {
                var cachedFileNameIndex = RecentFiles.IndexOf(fileName);
                RecentFiles.Move(cachedFileNameIndex, 0);
                PersistAppProperty(RECENTFILESPROP, RecentFiles);
            }
            else
            {
                // The oldest entries are dropped until there is room for the new one. For example,
                // with a limit of 5 and 5 entries, index 4 is dropped and the new name goes in at 0,
                // leaving 5. A list longer than a lowered limit is trimmed to it.
                while (RecentFiles.Count >= CurrentPreferences.NumberOfRecentFiles)
                {
                    var lastFileName = RecentFiles.Last();
                    RecentFiles.RemoveAt(RecentFiles.Count - 1);
					// Each dropped name is also removed from the store in the background, without
					// waiting for it to finish.
					Task.Run(async () => await _database.RemoveFile(lastFileName));
				}

				RecentFiles.Insert(0, fileName);
                PersistAppProperty(RECENTFILESPROP, RecentFiles);
            }
        }

        public void UpdateRecentPoints(Waypoint point)
        {
			// Points are matched by UniqueName, so a repeat moves the stored object to the front
			// and the passed point is not inserted.
			if (RecentPoints.Where(q => q.UniqueName == point.UniqueName).Count() > 0)
			{
                Waypoint toRemove = RecentPoints.Where(q => q.UniqueName == point.UniqueName).First();
                var index = RecentPoints.IndexOf(toRemove);
                RecentPoints.Move(index, 0);
				PersistAppProperty(RECENTPOINTSPROP, RecentPoints);
			}
			else
			{
				// Drops one entry only when the count equals the limit. With a limit of 3 and [A,
				// B, C], adding D gives [D, A, B].
				if (RecentPoints.Count == CurrentPreferences.NumberOfRecentPoints)
				{
					RecentPoints.RemoveAt(CurrentPreferences.NumberOfRecentPoints - 1);
				}

				RecentPoints.Insert(0, point);
                PersistAppProperty(RECENTPOINTSPROP, RecentPoints);
			}
		}

        public void UpdateRecentPointsV2(Waypoint point)
        {
            var pointUniqueName = point.UniqueName;
            // Works like UpdateRecentPoints, but it stores and compares unique names only.
            if (RecentPointsV2.Where(q => q == pointUniqueName).Count() > 0)
            {
                string toRemove = RecentPointsV2.Where(q => q == pointUniqueName).First();
                var index = RecentPointsV2.IndexOf(toRemove);
                RecentPointsV2.Move(index, 0);
                PersistAppProperty(RECENTPOINTSPROPV2, RecentPointsV2);
            }
            else
            {
                if (RecentPointsV2.Count == CurrentPreferences.NumberOfRecentPoints)
                {
                    RecentPointsV2.RemoveAt(CurrentPreferences.NumberOfRecentPoints - 1);
                }

                RecentPointsV2.Insert(0, pointUniqueName);
                PersistAppProperty(RECENTPOINTSPROPV2, RecentPointsV2);
            }
        }

        public async Task<ObservableCollectionFast<Waypoint>> RecentPointsCollection()
        {
            ObservableCollectionFast<Waypoint> returnCollection = new ObservableCollectionFast<Waypoint>();
            // Looks up each name in the store in list order, using a count query and then a fetch,
            // so the result keeps most-recent-first order.
            foreach (string s in RecentPointsV2)
            {
                var matchingPoints = Database.DB.Table<Waypoint>().Where(q => q.UniqueName == s);
                if (await matchingPoints.CountAsync() > 0)
                {
                    Waypoint p = await matchingPoints.FirstAsync();
                    returnCollection.Add(p);
                }
                else
                {
                    // A name whose point is no longer stored is skipped, and the names after it
                    // still count.
                    continue;
                }
            }
            return returnCollection;
        }

        public void SetActivePageMenu()
        {
            // Selects the same tab that OnStart opens for an incoming file.
            BarPage.CurrentPage = BarPage.Children[1];
        }

        public void ClearRecent()
        {
            // New collections replace the old ones, so anything still holding the old instances
            // keeps seeing their entries. Unlike UpdateRecentFilesList, this removes no files from
            // the store.
            RecentFiles = new ObservableCollection<string>();
            RecentPoints = new ObservableCollectionFast<Waypoint>();
            RecentPointsV2 = new ObservableCollection<string>();
            PersistAppProperty(RECENTPOINTSPROP, RecentPoints);
            PersistAppProperty(RECENTFILESPROP, RecentFiles);
            PersistAppProperty(RECENTPOINTSPROPV2, RecentPointsV2);
        }

        public static void PersistAppProperty(string propertyName, Object property)
        {
            Application.Current.Properties[propertyName] = JsonConvert.SerializeObject(property);
            // The save is started but not awaited, so the value may not yet be on disk when this
            // returns.
            Application.Current.SavePropertiesAsync();
        }

        public static T LoadAppProperty<T>(string propertyName)
        {
            // The Properties indexer throws when the key is absent, and a stored value that cannot
            // be parsed also throws; the Load methods catch these to fall back to defaults.
            return JsonConvert.DeserializeObject<T>((string)Application.Current.Properties[propertyName]);
        }

        public static bool CheckPropertyExists(string propertyName)
        {
			if (Application.Current.Properties.ContainsKey(propertyName))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
