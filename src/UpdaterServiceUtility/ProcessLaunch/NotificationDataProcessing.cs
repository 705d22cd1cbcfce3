using System;
using System.Text;
using Newtonsoft.Json;
using UpdaterServiceUtility.Models;

namespace UpdaterServiceUtility.ProcessLaunch
{
    public static class NotificationDataProcessing
    {
        /// <summary>
        /// This function decodes the notification data which the updater passes as Base64 of its UTF-8 JSON.
        /// </summary>
        public static NotificationData DecodeNotificationData(string encodedData)
        {
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(encodedData));
            return JsonConvert.DeserializeObject<NotificationData>(json);
        }
    }
}
