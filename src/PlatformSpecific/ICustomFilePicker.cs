using Plugin.FilePicker.Abstractions;

namespace WaypointMgr.PlatformSpecific
{
    /// <summary>
    /// The iOS head's own file picker, used there in place of CrossFilePicker.
    /// </summary>
    public interface ICustomFilePicker
    {
        IFilePicker Current { get; }
    }
}
