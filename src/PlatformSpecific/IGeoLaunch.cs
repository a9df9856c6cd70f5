namespace WaypointMgr.PlatformSpecific
{
    public enum GeoLaunchMode
    {
        DefaultMaps,
        GoogleMaps,
        NAVApple,
        NAVGoogle
    }

    /// <summary>
    /// Opens a point in a maps or navigation app, as the platform does it.
    /// </summary>
    public interface IGeoLaunch
    {
        void Launch(string latitude, string longitude, string name, GeoLaunchMode mode);
    }
}
