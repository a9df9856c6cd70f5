/*
 * Page whose button buys the premium in-app product through IapManager, removes ads on success,
 * then refreshes the app's purchase state.
 */
using System;

using WaypointMgr.Local;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WaypointMgr.Pages
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class IapPage : ContentPage
	{
		public IapPage ()
		{
			InitializeComponent ();
		}

		async void BuyPremiumButton_Clicked (object sender, EventArgs e)
		{
			if (await IapManager.Current.PurchaseSku (new IapSku () { ProductId = "my_points_premium_1", Type = Plugin.InAppBilling.Abstractions.ItemType.InAppPurchase }))
			{
				App.Instance.RemoveAds();
			}

			// Runs whether or not the purchase succeeded; the state refresh follows a half-second
			// pause.
			await System.Threading.Tasks.Task.Delay (500);
			App.Instance.UpdateIapState ();
		}
	}
}
