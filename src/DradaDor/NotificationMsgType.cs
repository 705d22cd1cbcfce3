/*
 * Names the prebuilt notifications that AutoUpdateNotification can show by type.
 */
namespace DradaDor
{
    public enum NotificationMsgType
    {
        UpdateStart,
        UpdateInProgress,
        UpdateCompleted,
        DotNetUpgrade,
        RestartRequired
    }
}
