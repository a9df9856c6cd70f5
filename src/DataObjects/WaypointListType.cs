/*
 * Tells a My Points list from a list of file points.
 */
namespace WaypointMgr.DataObjects
{
    public enum WaypointListType
    {
        Recents,
        File
    }
}
