/*
 * Shows Windows toast notifications and handles clicks on their buttons. The constructor
 * initializes the shared branding helper and subscribes a handler to
 * ToastNotificationManagerCompat.OnActivated. That handler reads the action argument of a clicked
 * button and either launches a self-service executable with -showAppPicker, restarts the machine,
 * or starts a plugin-info executable. Two ShowToastNotification overloads build a toast either
 * from a NotificationData object or from a NotificationMsgType mapped to a prebuilt toast whose
 * text includes the brand name. Buttons store a ButtonAction name in the action argument, which is
 * what the handler compares against.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using log4net;
using Windows.UI.Notifications;
using System.Runtime.Versioning;
using UpdaterServiceUtility.Models;
using DradaDor.Resources;
using BrandingHelper;

namespace DradaDor
{
    /// <summary>
    /// Windows-only because it relies on the Windows toast notification APIs.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AutoUpdateNotification
    {
        private static readonly ILog Log =
              LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The same object that GetBrandingHelper returns everywhere, so the constructor's Init
        /// serves the brand-name lookups below.
        /// </summary>
        private static readonly BrandingHelper.BrandingHelper brandingHelper = BrandingHelper.BrandingHelper.GetBrandingHelper();

        public AutoUpdateNotification()
        {
            // The result is ignored; if loading fails, GetBrandName still returns a default name.
            brandingHelper.Init();
            // Subscribes before any toast is shown so activations reaching this process are
            // handled.
            RegisterEventHandler();
        }

        private void RegisterEventHandler()
        {
            try
            {
                // Each branch compares the action ignoring case with a ButtonAction name, so the
                // argument must match what the buttons stored via ToString().
                ToastNotificationManagerCompat.OnActivated += toastArgs =>
                {
                    // Parse the arguments for getting which button is clicked.
                    ToastArguments args = ToastArguments.Parse(toastArgs.Argument);

                    // Activations without an action argument, or with an unrecognized action, do
                    // nothing.
                    if (args.Contains("action"))
                    {
                        string actionString = args["action"];
                        UpdaterServiceUtility.RegistryValues regValue = new UpdaterServiceUtility.RegistryValues();
                        Log.Debug($"Action passed in toast notification {actionString}.");
                        if (actionString.Equals(ButtonAction.OPEN_SSP_TO_SUBSCRIBE.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            // If the installation path is empty the combined path stays relative,
                            // and IsPathRooted rejects it.
                            string filePath = Path.Combine(regValue.GetIcaClientInstallationPath(), @"SelfServicePlugin\SelfService.exe");
                            if (Path.IsPathRooted(filePath) && File.Exists(filePath))
                            {
                                Process.Start(filePath, "-showAppPicker");
                                Log.Debug($"SSP launched successfully from {filePath} with arguments -showAppPicker.");
                            }
                            else
                            {
                                Log.Error($"SSP file path does not exist: {filePath}.");
                            }
                        }
                        else if (actionString.Equals(ButtonAction.OS_REBOOT.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Debug("Rebooting now.");
                            // shutdown /r /t 0 restarts at once; no window and no shell execute
                            // keep the command silent.
                            ProcessStartInfo proc = new ProcessStartInfo
                            {
                                FileName = "shutdown",
                                Arguments = "/r /t 0",
                                CreateNoWindow = true,
                                UseShellExecute = false,
                            };
                            Process.Start(proc);
                        }
                        else if (actionString.Equals(ButtonAction.WHATS_NEW_IN_RELEASE.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            string filePath = Path.Combine(regValue.GetReceiverFolderPath(), "ObrotroWorkspacePluginInfo.exe");
                            if (Path.IsPathRooted(filePath) && File.Exists(filePath))
                            {
                                new Process
                                {
                                    // The working directory is set to the receiver folder, the
                                    // same folder the executable is taken from.
                                    StartInfo = { FileName = filePath, WorkingDirectory = regValue.GetReceiverFolderPath() },
                                }.Start();

                                Log.Debug($"Plugin info exe launched successfully from {filePath}.");
                            }
                            else
                            {
                                Log.Error($"Plugin info exe file path does not exist: {filePath}.");
                            }
                        }
                    }
                };

                Log.Debug("Toast notification button event handler wired up successfully.");
                // Some sleep is needed so that the notification exe stays live to catch the notifications actions.
                Thread.Sleep(2000);
            }
            catch (Exception exp)
            {
                Log.Error($"Register button event handler failed: {exp}.");
            }
        }

        /// <summary>
        /// An in-progress toast shows only the title and a progress bar. Otherwise it shows the
        /// message and up to two buttons, whose actions come back through the action argument.
        /// </summary>
        public void ShowToastNotification(NotificationData data)
        {
            try
            {
                var content = new ToastContentBuilder()
                    .AddText(data.Title);

                if (data.IsUpdateInstallInProgress)
                {
                    // The true argument makes the bar indeterminate, so the value 0 is not
                    // displayed as progress.
                    content.AddProgressBar(string.Empty, 0, true, string.Empty, string.Empty);
                }
                else
                {
                    content.AddText(data.Message);

                    if (!data.HideOkOpencwaRebootButton)
                    {
                        // Background activation delivers the click to the OnActivated handler
                        // registered in the constructor.
                        content.AddButton(new ToastButton()
                             .SetContent(data.ButtonText)
                             .AddArgument("action", data.ButtonAction.ToString())
                             .SetBackgroundActivation());
                    }

                    if (!data.HideKnowMoreButton)
                    {
                        content.AddButton(new ToastButton()
                             .SetContent(data.KnowMoreButtonText)
                             .AddArgument("action", data.KnowMoreButtonAction.ToString())
                             .SetBackgroundActivation());
                    }
                }

                var toast = new ToastNotification(content.GetXml());

                // Set the expiration time if update is in progress.
                if (data.IsUpdateInstallInProgress)
                    toast.ExpirationTime = DateTimeOffset.Now.AddSeconds(10);

                // The caller waits for no result; any failure is logged by the catch below.
                ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
                Log.Debug("Notification shown successfully.");
            }
            catch (Exception exp)
            {
                Log.Error($"Show toast notification failed: {exp}.");
            }
        }

        /// <summary>
        /// Shows nothing when GetToastNotification returns null. That happens for unknown types,
        /// for UpdateStart, UpdateInProgress and UpdateCompleted, and when building the toast
        /// threw.
        /// </summary>
        public void ShowToastNotification(NotificationMsgType msgType)
        {
            try
            {
                var toast = GetToastNotification(msgType);
                if (toast != null)
                {
                    ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
                    Log.Debug($"Notification shown successfully for msg type: {msgType}.");
                }
            }
            catch (Exception exp)
            {
                Log.Error($"Show toast notification failed: {exp}.");
            }
        }

        /// <summary>
        /// Maps each message type to its builder; any value outside the enum yields null.
        /// </summary>
        private ToastNotification GetToastNotification(NotificationMsgType msgType)
        {
            ToastNotification notification;
            switch (msgType)
            {
                case NotificationMsgType.UpdateStart:
                    notification = GetUpdateStartToastNotification();
                    break;
                case NotificationMsgType.UpdateInProgress:
                    notification = GetUpdateInProgressToastNotification();
                    break;
                case NotificationMsgType.UpdateCompleted:
                    notification = GetUpdateCompletedToastNotification();
                    break;
                case NotificationMsgType.DotNetUpgrade:
                    notification = GetDotNetUpgradeToastNotification();
                    break;
                case NotificationMsgType.RestartRequired:
                    notification = GetRestartRequiredToastNotification();
                    break;
                default:
                    notification = null;
                    break;
            }
            return notification;
        }

        /// <summary>
        /// Title and message both insert the brand name into resource strings. The single button
        /// carries OS_REBOOT, so clicking it runs the handler's reboot branch.
        /// </summary>
        private ToastNotification GetRestartRequiredToastNotification()
        {            
            ToastNotification toast = null;
            try
            {
                var title = string.Format(Resource.RestartRequiredTitle, brandingHelper.GetBrandName());
                var msg = string.Format(Resource.RestartRequiredMessage, brandingHelper.GetBrandName());

                var content = new ToastContentBuilder()
                                .AddText(title)
                                .AddText(msg);

                content.AddButton(new ToastButton()
                    .SetContent(Resource.RestartRequiredButton)
                    .AddArgument("action", ButtonAction.OS_REBOOT.ToString())
                    .SetBackgroundActivation());

                toast = new ToastNotification(content.GetXml());
            }
            catch (Exception exp)
            {
                // Returns null after logging, so no toast is shown.
                Log.Error($"Error occurred while creating restart required notification: {exp}.");
            }

            return toast;
        }

        /// <summary>
        /// Returns null, so this message type shows no toast.
        /// </summary>
        private ToastNotification GetUpdateStartToastNotification()
        {
            return null;
        }

        private ToastNotification GetUpdateInProgressToastNotification()
        {
            return null;
        }
        private ToastNotification GetUpdateCompletedToastNotification()
        {
            return null;
        }
        
        /// <summary>
        /// A single text line with the brand name and no buttons.
        /// </summary>
        private ToastNotification GetDotNetUpgradeToastNotification()
        {
            ToastNotification toast = null;
            try
            {
                string msg = string.Format(Resource.DotNetUpgradeMessage, brandingHelper.GetBrandName());
                var content = new ToastContentBuilder()
                                .AddText(msg);

                toast = new ToastNotification(content.GetXml());
            }
            catch (Exception exp)
            {
                Log.Error($"Error occurred while creating dot net upgrade notification: {exp}.");
            }
            return toast;
        }
    }
}
