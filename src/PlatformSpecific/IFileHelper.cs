namespace WaypointMgr.PlatformSpecific
{
    /// <summary>
    /// Each platform places the app's files in its own data folder.
    /// </summary>
    public interface IFileHelper
    {
        string GetLocalFilePath(string filename);
    }
}
