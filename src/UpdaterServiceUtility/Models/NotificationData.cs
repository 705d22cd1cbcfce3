/*
 * Holds one toast's content, decoded from the updater's Base64 JSON. The Hide flags drop their
 * buttons, and an install in progress shows a progress bar instead of the message and buttons.
 */
namespace UpdaterServiceUtility.Models
{
    public class NotificationData
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsUpdateInstallInProgress { get; set; }
        public bool HideOkOpencwaRebootButton { get; set; }
        public string ButtonText { get; set; }
        public ButtonAction ButtonAction { get; set; }
        public bool HideKnowMoreButton { get; set; }
        public string KnowMoreButtonText { get; set; }
        public ButtonAction KnowMoreButtonAction { get; set; }
    }
}
