/*
 * Label that sets the Ionicons font by platform; other platforms keep the default font.
 */
using Xamarin.Forms;

namespace WaypointMgr.Views
{
	internal class IconLabel : Label
	{
		public IconLabel()
		{
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					FontFamily = "Ionicons";
					break;
				case Device.Android:
					FontFamily = "ionicons.ttf#ionicons";
					break;			
			}
		}
	}
}
