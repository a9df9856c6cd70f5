/*
 * Shows an error page whose heading and detail strings are set once in the constructor and read by
 * the page's XAML bindings.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WaypointMgr.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ErrorPage : ContentPage
    {

        public string ErrorHeadingText { get; set; }
        public string ErrorDetailText { get; set; }

        public ErrorPage(string heading, string detail)
        {
            ErrorHeadingText = heading;
            ErrorDetailText = detail;

            // Set the binding context
            BindingContext = this;

            // Runs after the values and binding context are set, because these plain properties
            // raise no change notice for later updates.
            InitializeComponent();
        }
    }
}
