/*
 * Toast button actions. In JSON an action may be given by name or by number, and 2 gives
 * WHATS_NEW_IN_RELEASE.
 */
namespace UpdaterServiceUtility.Models
{
    public enum ButtonAction
    {
        OPEN_SSP_TO_SUBSCRIBE,
        OS_REBOOT,
        WHATS_NEW_IN_RELEASE
    }
}
