using System.IO;
using Microsoft.Win32;
using Branding = BrandingHelper.BrandingHelper;

namespace UpdaterServiceUtility
{
    public class RegistryValues
    {
        /// <summary>
        /// This function returns the ICA client install folder from HKLM, or empty when it is not set.
        /// </summary>
        public string GetIcaClientInstallationPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Branding.CWARegistryLocation))
            {
                return key?.GetValue(Branding.CWALaunchLocation)?.ToString() ?? "";
            }
        }

        public string GetReceiverFolderPath()
        {
            return Path.Combine(GetIcaClientInstallationPath(), Branding.Receiver);
        }
    }
}
