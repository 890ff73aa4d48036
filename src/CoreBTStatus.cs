/*
 * Reader connection states; ColorService assigns Searching, Connected and Disconnected.
 */
namespace ColorWatcher
{
    public enum CoreBTStatus
    {
        None = 0,
        Searching = 1,
        Connected = 2,
        Disconnected = 3,
        WatcherStopped = 4,
    }
}
