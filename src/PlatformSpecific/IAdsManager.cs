namespace WaypointMgr.PlatformSpecific
{
    /// <summary>
    /// Starts the platform's ad service.
    /// </summary>
    public interface IAdsManager
    {
        void InitializeAds();
    }
}
