/*
 * Shows a waypoint list in a ListView whose bindings point at the page itself, and lets the user
 * filter, open, navigate to, save or clear the points. The constructors wire the search bar to
 * FilterWaypoints, and OnAppearing refreshes the ad area, the empty label and the add button from
 * PointList. Opening or navigating to a point first records it in the recent points through
 * App.Instance. Save All and Delete All change the tags on every point and persist each one
 * through SaveUpdatePoint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WaypointMgr.DataObjects;
using WaypointMgr.Static;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;
using WaypointMgr.Views;

namespace WaypointMgr.Pages
{
    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListPage : ContentPage, INotifyPropertyChanged, AdPage
    {

        /// <summary>
        /// Stays null when the parameterless constructor is used on its own, so FilterWaypoints,
        /// ListTypeRecentOrFile and the bulk actions need a list to have been assigned.
        /// </summary>
        WaypointList _pointList = null;

        public WaypointList PointList
        {
            get 
            {
                return _pointList;
            }
            set
            {
                _pointList = value;
                // Raises the change with the property's name so that bindings on PointList refresh
                // after the list is replaced.
                OnPropertyChanged("PointList");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null to invoke.
            var changed = PropertyChanged;
            if (changed == null)
                return;
            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        public double IconHeight
        {
            get
            {
                // Computed on every read from the label's laid-out height, so a 20-unit label
                // gives 40, and no change is raised when the label resizes.
                return SourceLabel.Height * 2;
            }
        }

        public bool ListTypeRecentOrFile
        {
            get
            {
                // Every list type other than Recents counts as true.
                if (PointList.Type == WaypointListType.Recents)
                    return false;
                else
                    return true;
            }
        }

        public string GetAdvertisingType
        {
            get
            {
                return App.Instance.GetAdvertisingType;
            }
        }

        public ListPage()
		{
            // The context is set before InitializeComponent so the XAML bindings resolve against
            // this page as they are created.
            BindingContext = this;
            InitializeComponent();
            fixMenu();
            // Typing and pressing search both rerun the filter with the bar's current text.
            waypointSearchBar.TextChanged += (sender, e) => FilterWaypoints(waypointSearchBar.Text);
            waypointSearchBar.SearchButtonPressed += (sender, e) => FilterWaypoints(waypointSearchBar.Text);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateAds();
            UpdateEmptyLabel();
            UpdateAddButton();
        }

        private void handlePointListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEmptyLabel();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so PointList is assigned after the XAML is
        /// built and its change notification updates the bindings.
        /// </summary>
        public ListPage(WaypointList list) : this()
        {
            PointList = list;
        }

        void fixMenu()
        {
            // Indexes items 0 and 1, so the XAML must declare at least two toolbar items.
            if(Device.RuntimePlatform == Device.iOS)
            {
                ToolbarItems[0].Text = "Save All";
                ToolbarItems[0].Order = ToolbarItemOrder.Primary;
                ToolbarItems[1].Text = "Delete All";
                ToolbarItems[1].Order = ToolbarItemOrder.Primary;
            }
        }
        public void UpdateAddButton()
        {
            // Only ever shows the button; nothing here hides it again.
            if ((PointList != null) && (PointList.Source == Waypoint.DEFAULTTAG))
                AddLocationButton.IsVisible = true;
        }

        public void UpdateEmptyLabel()
        {
            if(PointList == null)
            {
                EmptyListLabel.IsVisible = true;
                return;
            }

            // An empty list of any type other than Recents keeps the label hidden.
            if((PointList.Points.Count == 0) && (PointList.Type == WaypointListType.Recents))
            {
                EmptyListLabel.IsVisible = true;
            }
            else
            {
                EmptyListLabel.IsVisible = false;
            }
        }

        public async void OnEmptyLabelTapped(object sender, EventArgs e)
        {
            App.Instance.SetActivePageMenu();
        }

        public async void OnListItemTapped(object sender, ItemTappedEventArgs e)
        {
            Waypoint p = (Waypoint)e.Item;
            App.Instance.UpdateRecentPoints(p);
            App.Instance.UpdateRecentPointsV2(p);
            // The selection is cleared only after the detail page has been pushed, so the same row
            // can be tapped again later.
            await Navigation.PushAsync(new WaypointDetailPage(p, PointList));
            ((ListView)sender).SelectedItem = null;
        }

        void OnNavigateButtonClicked(object sender, EventArgs e)
        {
            var sl = (StackLayout)sender;
            // The point's InstanceID travels as the CommandParameter of the first gesture
            // recognizer on the tapped layout; FirstOrDefault gives null when no point matches it.
            var t = (TapGestureRecognizer)sl.GestureRecognizers[0];
            Guid instanceID = (Guid)t.CommandParameter;
            var p = PointList.Points.Where(itm => itm.InstanceID == instanceID).FirstOrDefault();          
            App.Instance.UpdateRecentPoints(p);
            App.Instance.UpdateRecentPointsV2(p);
            AppUtils.LaunchNavigationWithCurrentProvider(p);
        }
        async void OnAddLocationTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EditAddPage());
        }

        async void OnSaveAllClicked(object sender, EventArgs e)
        {
            if(await DisplayAlert("Save All To My Points?", "", "Yes", "No"))
            {
                foreach (var p in PointList.Points)
                {
                    MainListView.BeginRefresh();
                    // Each point gets the default tag and is saved at once, inside its own refresh
                    // bracket.
                    p.AddTag(Waypoint.DEFAULTTAG);
                    PointList.SaveUpdatePoint(p);
                    MainListView.EndRefresh();
                }
            }
        }


        async void OnClearAllClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Remove All From Saved Points?", "", "Yes", "No"))
            {
                foreach (var p in PointList.Points)
                {
                    MainListView.BeginRefresh();
                    // Removes all tags on the point, not only the default one.
                    p.ClearTags();
                    PointList.SaveUpdatePoint(p);
                    MainListView.EndRefresh();
                }
            }

            // Runs even when the user answers No.
            UpdateEmptyLabel();
        }


        void FilterWaypoints(string filter)
        {
            MainListView.BeginRefresh();
            // Matching is a lower-cased substring test, so the filter "Camp" matches "Base camp".
            // The description is searched as well only when the SearchDescriptions preference is
            // on, and ItemsSource becomes a lazy query over PointList.Points.
            if (String.IsNullOrWhiteSpace(filter))
            {
                MainListView.ItemsSource = PointList.Points;
            }
            else if (!App.Instance.CurrentPreferences.SearchDescriptions)
            {
                MainListView.ItemsSource = PointList.Points.Where(x => x.Name.ToLower().Contains(filter.ToLower()));
            }
            else
            {
                MainListView.ItemsSource = PointList.Points.Where(x => x.Name.ToLower().Contains(filter.ToLower()) || x.Description.ToLower().Contains(filter.ToLower()));
            }
            MainListView.EndRefresh();
        }

        public void UpdateAds()
        {
            // With ads disabled the view is hidden and taken out of PageGrid; with ads enabled
            // nothing changes here.
            if(!App.Instance.AdsEnabled)
            {
                if(AdView != null)
                    AdView.IsVisible = false;
                PageGrid.Children.Remove(AdView);
            }
        }
    }
    
}
