using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WaypointMgr.DataObjects;
using WaypointMgr.Static;
using WaypointMgr.PlatformSpecific;
using WaypointMgr.Views;

namespace WaypointMgr.Pages
{
    //Menu/launching page
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage, AdPage
    {
        public MenuPage()
        {
            this.BindingContext = App.Instance;
            // BindingContext is set before InitializeComponent so the XAML bindings (RecentFiles,
            // IsDebugBuild, GetAdvertisingType) resolve against App.Instance when they are first
            // applied.
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // ItemsSource is set again on each appearance so that the list shows the current
            // App.Instance.RecentFiles collection when returning from another page.
            RecentFilesList.ItemsSource = App.Instance.RecentFiles;
            UpdateAds();
        }

        void TestFile_Tapped(System.Object sender, EventArgs e)
        {
            //I do a lot of testing and using Windows with a PC; this is made for testing purposes to not be a PITA without a local drive
            Navigation.PushAsync(new ListPage(WaypointList.TestList()));
        }

        async void OnFile_Tapped(System.Object sender, EventArgs e)
        {
            //Handle selecting a file from the app's recent files list
            var stack = (StackLayout)sender; //I feel that this is a terrible hack, but for now it works
            // The file path comes from the CommandParameter bound to the list item, which is a
            // plain string. This relies on the tap recognizer being the first one on the tapped
            // StackLayout.
            var path = (string)((TapGestureRecognizer)stack.GestureRecognizers[0]).CommandParameter;
            WaypointList p = await WaypointList.PointsFromFile(path);
            await Navigation.PushAsync(new ListPage(p));
        }

        async void GlobalSearch_Tapped(System.Object sender, EventArgs e)
        {
            //Gets a search of ALL files
            var i = await WaypointList.AllFiles();
            await Navigation.PushAsync(new ListPage(i));
        }

        async void TestList_Tapped(System.Object sender, EventArgs e)
        {
            //The debug build specific line
            var i = WaypointList.TestList();
            await Navigation.PushAsync(new ListPage(i));
        }

        async void RecentPoints_Tapped(System.Object sender, EventArgs e)
        {
            //Shows recent points saved on the app
            WaypointList pList = new WaypointList()
            {
                Points = await App.Instance.RecentPointsCollection(),
                Source = "Recent Points",
                Type = WaypointListType.Recents
            };
            await Navigation.PushAsync(new ListPage(pList));
        }

        async void FilePicker_Tapped(System.Object sender, EventArgs e)
        {
            //The most important part. It opens a file picker and then queues to open a new page with the file parsed. Has to request read/write permissions first
            try
            {
                var read = await AppUtils.InitStoragePermission();
                // Without permission, no picker is shown.
                if (read)
                {
                    //FilePicker extension only works on Android
                    Plugin.FilePicker.Abstractions.FileData fileData;
                    if (Device.RuntimePlatform != Device.iOS)
                    {
                        fileData = await Plugin.FilePicker.CrossFilePicker.Current.PickFile();
                    }
                    else
                    {
                        //iOS implements a similar method as its own separate dependency service to prevent crashing
                        var custom = DependencyService.Get<ICustomFilePicker>();
                        fileData = await custom.Current.PickFile();
                    }
                    // A null result means the picker was dismissed, so there is nothing to load.
                    if (fileData == null)
                        return;
                    WaypointList p = await WaypointList.LoadFileFromFileData(fileData);
                    // The recent list is only updated after the file has parsed, so a file that
                    // fails to parse is never added to it.
                    App.Instance.UpdateRecentFilesList(fileData.FileName);
                    await Navigation.PushAsync(new ListPage(p));
                }
                else
                {
                    ErrorPage notif = new ErrorPage("Error", "Read Permission Not Granted");
                    Navigation.PushAsync(notif);
                }
            }
            catch (Exception)
            {
                // Any exception from the permission request, the picker or the parsing ends up
                // here and is shown as the same parse error message.
                ErrorPage notif = new ErrorPage("Error", "Could Not Parse Specified file. Please check file for errors and try again");
                Navigation.PushAsync(notif);
            }
        }

        public void UpdateAds()
        {
            //New method: If no ads, destory the view so it doesn't take up space
            if (!App.Instance.AdsEnabled)
            {
                if(AdView != null)
                {
                    AdView.IsVisible = false;
                }
                // Removing the view from the grid lets the Auto-height ad row collapse to nothing.
                // Remove is only reached when ads are off, and it is called even when AdView is
                // null.
                PageGrid.Children.Remove(AdView);
            }
        }

        public string GetAdvertisingType
        {
            get { return App.Instance.GetAdvertisingType; }
        }
    }
}
