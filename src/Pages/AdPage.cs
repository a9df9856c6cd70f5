namespace WaypointMgr.Pages
{
    /// <summary>
    /// A page that shows an ad view, which it hides when ads are off.
    /// </summary>
    public interface AdPage
    {
        void UpdateAds();
    }
}
