/*
 * Tests the Settings, purchase and onboarding flows: preferences that persist, Clear All Data
 * behind a prompt, the App Info page, and how owning the premium product changes ads and tabs.
 * Purchases go through the billing stub, which owns nothing until a test calls SetOwned, so tests
 * that set ownership reset it in a finally block. The bar has four tabs while ads are on and three
 * once ad-free, and each ad start writes an "Ads started" line that AdsStarted counts.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Plugin.InAppBilling;
using WaypointMgr.DataObjects;
using WaypointMgr.Local;
using WaypointMgr.Pages;
using WaypointMgr.Views;
using Xamarin.Forms;
using Xunit;
using static WaypointMgr.Tests.AppRun;

namespace WaypointMgr.Tests
{
    public class PreferencesTests
    {
        static int AdsStarted(AppRun run) => Regex.Matches(run.Output.ToString(), "^Ads started$", RegexOptions.Multiline).Count;

        static Button IapButton(Page page) => page.FindByName<Button>("IAPButton");

        /// <summary>
        /// Asks the purchase manager whether the registered premium SKU is in a valid purchased
        /// state.
        /// </summary>
        static bool PremiumOwned() => IapManager.Current.CheckSkuForValidState(IapManager.Current.RegisteredSkus[IapManager.PREMIUMSKU]);

        /// <summary>
        /// The IAP button's text becomes "Purchases Synced" when the sync ends, which is what
        /// Restore waits for.
        /// </summary>
        static void Restore(AppRun run)
        {
            run.Bar.CurrentPage = run.Bar.SettingsNavPage;
            IapButton(run.Bar.MainPreferencesPage).SendPressed();
            WaitFor(() => IapButton(run.Bar.MainPreferencesPage).Text == "Purchases Synced");
        }

        /// <summary>
        /// Ad-free shows as AdsEnabled false together with the bar dropping to three tabs.
        /// </summary>
        static void WaitForAdFree(AppRun run) => WaitFor(() => !run.App.AdsEnabled && run.Bar.Children.Count == 3);

        static Page AppInfo(AppRun run)
        {
            run.Bar.CurrentPage = run.Bar.SettingsNavPage;
            Menu(run.Bar.MainPreferencesPage, "App Info");
            WaitFor(() => run.Bar.SettingsNavPage.CurrentPage is AppInfoPage);
            return run.Bar.SettingsNavPage.CurrentPage;
        }

        [Fact]
        public void SwitchesAreSavedWhenToggledAndThePersonalizedAdsSwitchIsOnlyInTheEea()
        {
            using (AppRun run = AppRun.Started())
            {
                PreferencesPage prefs = run.Bar.MainPreferencesPage;
                foreach (string name in new[] { "googleMapsPref", "htmlPref", "searchPref" })
                    prefs.FindByName<SwitchCell>(name).On = true;
                run.Bar.CurrentPage = run.Bar.SettingsNavPage;
                // Under en-US, outside the EEA, the personalized-ads switch is not in the data
                // management section.
                Assert.DoesNotContain(prefs.FindByName<SwitchCell>("AdPrefSwitch"), prefs.FindByName<TableSection>("DataManagementTable"));

                // Start builds a new App that reads the stored preferences, so the switches must
                // have been saved when toggled, with no sleep in between.
                run.Start();
                AppPreferences saved = run.App.CurrentPreferences;
                Assert.True(saved.UseGoogleMaps && saved.StripHtml && saved.SearchDescriptions);
            }
        }

        [Fact]
        public void ClearAllDataRemovesStoredPointsRecentFilesAndRecentPointsOnlyWhenAnsweredYes()
        {
            using (AppRun run = AppRun.Started())
            {
                ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("Hut", "46.5", "7.5"))));
                // Tapping the row records the point in recent points.
                list.FindByName<ListView>("MainListView").NotifyRowTapped(0, null);
                // The clear button is the second child of the first cell in the data management
                // section.
                Button clear = (Button)((StackLayout)((ViewCell)run.Bar.MainPreferencesPage.FindByName<TableSection>("DataManagementTable")[0]).View).Children[1];
                // "No" declines the prompt, so the stored point and both recent lists stay.
                run.Answer("No");
                clear.SendPressed();
                Assert.Single(WaypointList.AllFiles().Result.Points);
                Assert.Single(run.App.RecentFiles);
                Assert.Single(run.App.RecentPointsV2);

                run.Answer("Yes");
                clear.SendPressed();
                // Clearing finishes after the press returns, so the test waits for RecentFiles to
                // empty before checking the rest.
                WaitFor(() => run.App.RecentFiles.Count == 0);
                Assert.Empty(WaypointList.AllFiles().Result.Points);
                Assert.Empty(run.App.RecentPoints);
                Assert.Empty(run.App.RecentPointsV2);
            }
        }

        [Fact]
        public void AppInfoShowsTheVersionBuildAndBuildTypeAndOpensTheSupportAddress()
        {
            using (AppRun run = AppRun.Started())
            {
                Page info = AppInfo(run);
                string[] lines = info.Descendants().OfType<Label>().Select(l => l.Text).ToArray();
                Assert.Contains("App Version: 1.0.0", lines);
                Assert.Contains("Build Number: 0", lines);
                Assert.Contains("Build Type: DEBUG", lines);
                // Tapping the support line opens the site, seen as an "Open:" line in the output.
                TapText(info, "Tap here to visit https://www.torredex.com for application support.");
                Assert.Contains("Open: https://www.torredex.com\n", run.Output.ToString());
            }
        }

        [Fact]
        public void UnpaidPurchaseAndRestoreLeaveTheAdsAndThePremiumTab()
        {
            using (AppRun run = AppRun.Started())
            {
                run.Bar.CurrentPage = run.Bar.PurchaseNavPage;
                // The stub never completes a purchase; the one-second sleep lets the attempt
                // finish before the restore.
                Click(run.Bar.PurchasePage, "Purchase");
                Thread.Sleep(1000);
                Restore(run);
                // The app updates its ads 250 ms after the sync.
                Thread.Sleep(1000);
                // Nothing is owned, so ads stay on with four tabs.
                Assert.True(run.App.AdsEnabled);
                Assert.Equal(4, run.Bar.Children.Count);
                Assert.False(PremiumOwned());
            }
        }

        [Fact]
        public void OwnedPremiumRestoredRemovesTheAdsAndStaysAdFreeAfterARestart()
        {
            using (AppRun run = AppRun.Started())
            {
                // The stub's billing instance is static and is not reset between runs, so
                // ownership is undone in the finally block.
                CrossInAppBilling.Current.SetOwned(IapManager.PREMIUMSKU, true);
                try
                {
                    Restore(run);
                    WaitForAdFree(run);
                    ListPage list = (ListPage)run.OpenFile(run.WriteFile("a.gpx", Gpx(Wpt("Hut", "46.5", "7.5"))));
                    // A list page opened while ad-free has no AdMobView in its grid.
                    Assert.Empty(list.FindByName<Grid>("PageGrid").Children.OfType<AdMobView>());

                    run.App.SendSleep();
                    // Create builds the app without starting it, so it is ad-free at construction,
                    // before any start-up sync.
                    App restarted = run.Create();
                    Assert.False(restarted.AdsEnabled);
                    Assert.Equal(3, restarted.BarPage.Children.Count);
                }
                finally
                {
                    CrossInAppBilling.Current.SetOwned(IapManager.PREMIUMSKU, false);
                }
            }
        }

        [Fact]
        public void DebugBuildTypeLineClearsThePurchaseCacheAndBringsThePremiumTabBack()
        {
            using (AppRun run = AppRun.Started())
            {
                CrossInAppBilling.Current.SetOwned(IapManager.PREMIUMSKU, true);
                Restore(run);
                WaitForAdFree(run);
                // The store no longer owns premium, but the app stays ad-free until its purchase
                // cache is cleared.
                CrossInAppBilling.Current.SetOwned(IapManager.PREMIUMSKU, false);
                Page info = AppInfo(run);
                run.Answer("Yes");
                // Tapping the Build Type line in a debug build asks first; the "Yes" lets it clear
                // the purchase cache, bringing back the fourth tab.
                TapText(info, "Build Type: DEBUG");
                Assert.False(PremiumOwned());
                Assert.Equal(4, run.Bar.Children.Count);
            }
        }

        [Fact]
        public void OnboardingAsksForAdConsentOnceInTheEeaAndNeverOutsideIt()
        {
            using (AppRun run = AppRun.Started())
                Assert.Empty(run.App.MainPage.Navigation.ModalStack);
            foreach (string choice in new[] { "Show personalized ads", "Show generic ads" })
            {
                // Each choice runs in its own app under de-DE, a culture inside the EEA.
                using (AppRun run = AppRun.Started("de-DE"))
                {
                    OnboardingPage onboarding = (OnboardingPage)run.App.MainPage.Navigation.ModalStack.Single();
                    Click(onboarding, "Restore In-App Purchases");
                    WaitFor(() => IapButton(onboarding).Text == "Purchases Synced");
                    // The consent choices stay hidden until the age switch is on.
                    Assert.False(onboarding.FindByName<StackLayout>("AdConsentStack").IsVisible);
                    onboarding.FindByName<Switch>("AgeSwitch").IsToggled = true;
                    Assert.True(onboarding.FindByName<StackLayout>("AdConsentStack").IsVisible);
                    // The purchase sync at start starts the ads once; the choice starts them again.
                    WaitFor(() => AdsStarted(run) == 1);
                    Click(onboarding, choice);
                    Assert.Empty(run.App.MainPage.Navigation.ModalStack);
                    Assert.Equal(2, AdsStarted(run));
                    AppPreferences prefs = run.App.CurrentPreferences;
                    // Either choice marks consent as requested; only the first gives personalized
                    // consent.
                    Assert.Equal((true, choice == "Show personalized ads"), (prefs.AdConsentRequested, prefs.PersonalizedAdConsent));

                    run.Restart();
                    // After the restart onboarding is not shown again, and the ad switch now sits
                    // in the data section with the chosen value.
                    Assert.Empty(run.App.MainPage.Navigation.ModalStack);
                    run.Bar.CurrentPage = run.Bar.SettingsNavPage;
                    SwitchCell adSwitch = run.Bar.MainPreferencesPage.FindByName<SwitchCell>("AdPrefSwitch");
                    Assert.Contains(adSwitch, run.Bar.MainPreferencesPage.FindByName<TableSection>("DataManagementTable"));
                    Assert.Equal(choice == "Show personalized ads", adSwitch.On);
                }
            }
        }
    }
}
