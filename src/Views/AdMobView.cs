/*
 * Empty ContentView whose only state is the bindable AdType, which defaults to PERSONALIZED.
 */
using Xamarin.Forms;

namespace WaypointMgr.Views
{
    public class AdMobView : ContentView
    {
        public string AdType
        {
            get => (string)GetValue(AdTypeProperty);
            set => SetValue(AdTypeProperty, value);
        }

        public static string NONPERSONALIZED_PROPERTY = "NONPERSONALIZED";
        public static string PERSONALIZED_PROPERTY = "PERSONALIZED";

        /// <summary>
        /// AdType holds one of the two static strings; OneWay means values flow from the bound
        /// source into the view, not back.
        /// </summary>
        public static readonly BindableProperty AdTypeProperty = BindableProperty.Create(nameof(AdType), typeof(string), typeof(AdMobView), PERSONALIZED_PROPERTY, BindingMode.OneWay);

        public AdMobView()
        {
        }
    }
}
