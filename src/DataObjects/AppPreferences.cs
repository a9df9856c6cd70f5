namespace WaypointMgr.DataObjects
{
    /// <summary>
    /// The user's settings, bound by PreferencesPage and kept by App as JSON.
    /// </summary>
    public class AppPreferences
    {
        public bool UseGoogleMaps { get; set; }
        public bool StripHtml { get; set; }
        public bool SearchDescriptions { get; set; }
        public bool PersonalizedAdConsent { get; set; }
        public bool AdConsentRequested { get; set; }
        public bool IsInEea { get; set; }
        public int NumberOfRecentFiles { get; set; } = 10;
        public int NumberOfRecentPoints { get; set; } = 20;
    }
}
