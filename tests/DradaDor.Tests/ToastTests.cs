/*
 * Builds toasts in-process through one shared AutoUpdateNotification and reads back the XML the
 * toast platform writes to standard output. Show swaps Console.Out around each call. Parallel runs
 * are disabled for the whole assembly, because two tests redirecting the console at once would mix
 * their output, and ProgramTests also shares the registry key and the administrator log. Tests
 * that set the brand variable clear it in finally, so tests that follow see the default brand.
 */
using System;
using System.IO;
using System.Text;
using DradaDor;
using UpdaterServiceUtility.Models;
using UpdaterServiceUtility.ProcessLaunch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaDor.Tests
{
    /// <summary>
    /// The toasts as AutoUpdateNotification builds them, read back from what the toast stand-in writes.
    /// </summary>
    public class ToastTests
    {
        private static readonly AutoUpdateNotification Notification;

        static ToastTests()
        {
            // Under Mono, BrandingHelper finds the branding DLL in the current folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // One instance serves every test in this class, so it must not keep state from one
            // toast to the next.
            Notification = new AutoUpdateNotification();
        }

        private static string Show(Action<AutoUpdateNotification> show)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            // Captures whatever ToastNotifierCompat.Show prints while the action runs.
            Console.SetOut(output);
            try
            {
                show(Notification);
            }
            finally
            {
                // Restored in finally, so a throwing action does not leave the console redirected
                // for later tests.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void RestartRequiredToastCarriesTheBrandAndARestartButton()
        {
            Environment.SetEnvironmentVariable("OBROTRO_BRAND_NAME", "Acme Desk");
            try
            {
                string toast = Show(n => n.ShowToastNotification(NotificationMsgType.RestartRequired));
                Assert.Contains("<text>Acme Desk Update Downloading</text>", toast);
                Assert.Contains("<text>System restart is required to complete Acme Desk cumulative update</text>", toast);
                Assert.Contains("<action content=\"Restart Now\" arguments=\"action=OS_REBOOT\" activationType=\"background\"", toast);
            }
            finally
            {
                // Clearing it keeps the default-brand test correct whatever order the tests run
                // in.
                Environment.SetEnvironmentVariable("OBROTRO_BRAND_NAME", null);
            }
        }

        [Fact]
        public void DotNetUpgradeToastCarriesTheDefaultBrandWhenTheDllHasNone()
        {
            string toast = Show(n => n.ShowToastNotification(NotificationMsgType.DotNetUpgrade));
            Assert.Contains("<text>To get the latest security updates, Obrotro Workspace will be upgraded to .NET 8</text>", toast);
            Assert.DoesNotContain("<action", toast);
        }

        [Fact]
        public void MessageTypeWithNoToastShowsNothing()
        {
            // UpdateStart has no toast, so nothing is written to the console.
            Assert.Equal("", Show(n => n.ShowToastNotification(NotificationMsgType.UpdateStart)));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void DecodedNotificationShowsEachButtonAsItsFlagSays(bool hideButton, bool hideKnowMore)
        {
            // ButtonAction is given by name and KnowMoreButtonAction by the number 2, and both
            // must deserialize. The doubled closing brace in the interpolated string yields a
            // single brace.
            string json = "{\"Title\":\"Update ready\",\"Message\":\"Subscribe to apps\",\"IsUpdateInstallInProgress\":false,"
                + $"\"HideOkOpencwaRebootButton\":{hideButton.ToString().ToLower()},\"ButtonText\":\"Open\",\"ButtonAction\":\"OPEN_SSP_TO_SUBSCRIBE\","
                + $"\"HideKnowMoreButton\":{hideKnowMore.ToString().ToLower()},\"KnowMoreButtonText\":\"Know more\",\"KnowMoreButtonAction\":2}}";
            // Encoded as the updater does it, UTF-8 then Base64, so this checks the round trip
            // through DecodeNotificationData.
            NotificationData data = NotificationDataProcessing.DecodeNotificationData(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));

            string toast = Show(n => n.ShowToastNotification(data));
            Assert.Contains("<text>Update ready</text><text>Subscribe to apps</text>", toast);
            // Each button appears only when its Hide flag is false. The two data rows cover hiding
            // each button alone.
            Assert.Equal(!hideButton, toast.Contains("<action content=\"Open\" arguments=\"action=OPEN_SSP_TO_SUBSCRIBE\""));
            Assert.Equal(!hideKnowMore, toast.Contains("<action content=\"Know more\" arguments=\"action=WHATS_NEW_IN_RELEASE\""));
        }

        [Fact]
        public void InProgressToastHasAProgressBarAndExpiresWithNoMessageOrButtons()
        {
            var data = new NotificationData { Title = "Installing", Message = "Subscribe to apps", IsUpdateInstallInProgress = true, ButtonText = "Open" };
            DateTimeOffset shown = DateTimeOffset.Now;

            string toast = Show(n => n.ShowToastNotification(data)).Trim();
            Assert.Contains("<text>Installing</text><progress", toast);
            Assert.DoesNotContain("Subscribe to apps", toast);
            Assert.DoesNotContain("<action", toast);
            // When an expiration is set, the platform appends it after a space in round-trip
            // format, so the last token is parsed back as a date.
            TimeSpan expiresIn = DateTimeOffset.Parse(toast.Substring(toast.LastIndexOf(' ') + 1)) - shown;
            // A range of 9 to 11 seconds allows for timing slack around the expiry.
            Assert.InRange(expiresIn.TotalSeconds, 9, 11);
        }

        [Theory]
        [InlineData("not Base64!")]
        [InlineData("bm90IGpzb24=")]
        public void DecodingInputThatIsNotBase64JsonThrows(string encoded)
        {
            // ThrowsAny accepts whichever exception the failing step raises, whether in Base64
            // decoding or in JSON parsing.
            Assert.ThrowsAny<Exception>(() => NotificationDataProcessing.DecodeNotificationData(encoded));
        }
    }
}
