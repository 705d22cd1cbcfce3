/*
 * Loads a native branding library at run time and exposes its brand name, help URL and rebranding
 * type through one shared instance. GetBrandingHelper hands out that instance. Init must succeed
 * before the Get methods call into native code; until then they return defaults. Loading picks one
 * of two DLL names and default brand names, depending on whether the current process name is in a
 * fixed list or the caller asks for the browser variant. It then probes several folders, including
 * one read from the registry under HKLM and then HKCU. The static BrandName, HelpURL and
 * RebrandingType properties chain GetBrandingHelper, Init and the matching Get call.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;

namespace BrandingHelper
{
    public sealed class BrandingHelper
    {
        /// <summary>
        /// Branding module number passed to the native GetBrandName by the BrandName property.
        /// </summary>
        public static int CWA_CoreComponent = 0;
        /// <summary>
        /// Possible values returned by GetRebrandingType; BrandingType_None (2) is also its
        /// fallback when no native function is bound or the call throws.
        /// </summary>
        public static int BrandingType_Muted = 0;
        public static int BrandingType_CoBranding = 1;
        public static int BrandingType_None = 2;
        /// <summary>
        /// Shared brand name. IntializeBrandingLibrary sets it to a default, each GetBrandName call
        /// overwrites it, and BrandName returns it when Init fails.
        /// </summary>
        private static string _strBrandName = String.Empty;
        /// <summary>
        /// Help URL cache; once it is non-empty, GetHelpURL returns it without calling native code
        /// again.
        /// </summary>
        private static string _strHelpURL = String.Empty;
        /// <summary>
        /// Created lazily by GetBrandingHelper and reused for the life of the process.
        /// </summary>
        private static BrandingHelper _ClassInstance = null;

        public const String STR_DEFAULT_BRAND_NAME = "Obrotro Workspace";
        public const String DEFAULT_BROWSER_NAME = "Obrotro Enterprise Browser";
        /// <summary>
        /// Registry subkeys read by GetInstallPath; the second is used for the browser variant.
        /// </summary>
        public const String CWARegistryLocation = @"Software\Obrotro\Install\ICA Client";
        public const String RegPathCebInstall = @"Software\Obrotro\Install\ObrotroEnterpriseBrowserV2";
        /// <summary>
        /// Registry value name under either subkey that holds the install folder.
        /// </summary>
        public const String CWALaunchLocation = @"InstallFolder";
        /// <summary>
        /// Subfolder names appended to the install and executable folders when probing; the second
        /// belongs to the browser variant.
        /// </summary>
        public const String Receiver = @"Receiver";
        public const String CebUtilities = @"Utilities";
        /// <summary>
        /// DLL file names tried by the probe, chosen by the browser-variant flag.
        /// </summary>
        public const String BrandingLibrary = "ObrotroBrandingHelper.dll";
        public const String BrowserBrandingLibrary = "BrowserBrandingHelper.dll";      
        /// <summary>
        /// Module handle from LoadLibrary. It is IntPtr.Zero until a load succeeds and is what
        /// GetBrandingDLLHandle returns.
        /// </summary>
        public IntPtr _hObrotroBrandHelper;

        /// <summary>
        /// The native side writes a Unicode string of at most the given buffer size for the given
        /// branding module.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate bool GetBrandNameHandler([MarshalAs(UnmanagedType.LPWStr)][Out] StringBuilder pstrAvailableWorkspaceName, int iWorkspaceNameBuffSize, int iBrandingModule);
        /// <summary>
        /// Bound only when all three exports are found; while it is null, GetBrandName falls back
        /// to the cached or default name.
        /// </summary>
        private GetBrandNameHandler _PtrGetBrandNameHandler;

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate bool GetHelpURLHandler([MarshalAs(UnmanagedType.LPWStr)][Out] StringBuilder pstrAvailableHelpUrl, int iHelpURLBuffSize);
        private GetHelpURLHandler _PtrGetHelpURLHandler;

        /// <summary>
        /// Export returning one of the BrandingType_* values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int GetRebrandingTypeHandler();
        private GetRebrandingTypeHandler _PtrGetRebrandingTypeHandler;


        /// <summary>
        /// Returns IntPtr.Zero on failure, which is what moves the probe on to the next location.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpFileName);

        /// <summary>
        /// Returns IntPtr.Zero when the export name is missing from the module.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// This function gets registry key from Receiver regsitry location which tells where CWA installation folder is.
        /// </summary>
        private string GetInstallPath(bool isIndependentBrowser)
        {

            // Any registry exception yields an empty string, which the caller treats as not found.
            try
            {
                string installFolderPath = "";
                string regPath = isIndependentBrowser ? RegPathCebInstall : CWARegistryLocation;

                // Open in HKLM
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    if (key != null)
                    {
                        // The ?. operator turns a missing value into null instead of throwing;
                        // IsNullOrEmpty below treats null and empty alike.
                        installFolderPath = key.GetValue(CWALaunchLocation)?.ToString();
                    }
                }

                // If not found, open in HKCU
                if (string.IsNullOrEmpty(installFolderPath))
                {
                    // HKCU is read only when HKLM had no key or an empty value, so a machine-wide
                    // entry takes precedence.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath))
                    {
                        if (key != null)
                        {
                            installFolderPath = key.GetValue(CWALaunchLocation)?.ToString();
                        }
                    }
                }

                // May be null or empty when neither hive has the value; the caller checks with
                // string.IsNullOrEmpty.
                return installFolderPath;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Private, so GetBrandingHelper is the only way to get an instance.
        /// </summary>
        private BrandingHelper()
        {
            _hObrotroBrandHelper = IntPtr.Zero;
        }

        private bool IntializeBrandingLibrary(String path, bool isIndependentBrowser = false)
        {
            // Returns at once after a full earlier success, so repeated Init calls reuse that load
            // and ignore any new path or isIndependentBrowser arguments.
            if (_hObrotroBrandHelper != IntPtr.Zero && _PtrGetBrandNameHandler != null &&
                         _PtrGetHelpURLHandler != null && _PtrGetRebrandingTypeHandler != null)
                return true;

            bool bResult = false;
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            string processName = currentProcess.ProcessName;
            // The process names in ChromiumFramework.dll are different from the one launching BrandingDLL's, 
            // therefore updating it here.
            string[] CEB_PROCESSES = { "ObrotroEnterpriseBrowserApp", "CebBootstrapperHelper", "CebPrerequisiteInstaller", "CEBInstaller", "CEBUpdaterService", "CEBUpdater", "CEBDiagnosticTool" };
            // Folder of the running executable, used as the base for three of the four probes.
            string executionFolderPath = System.IO.Path.GetDirectoryName(currentProcess.MainModule.FileName);
            currentProcess.Dispose();
            // The process-name match ignores case and is ORed with the caller's flag, so a listed
            // process gets the browser variant even when false is passed.
            isIndependentBrowser = CEB_PROCESSES.Contains(processName, StringComparer.OrdinalIgnoreCase) || isIndependentBrowser;
            string BrandingHelperDll = (isIndependentBrowser) ? BrowserBrandingLibrary : BrandingLibrary;
            // Resets the brand name to the chosen variant's default on every attempt, so BrandName
            // still returns a sensible name if loading fails.
            _strBrandName = (isIndependentBrowser) ? DEFAULT_BROWSER_NAME : STR_DEFAULT_BRAND_NAME;    

            try
            {
                string subFolder = (isIndependentBrowser) ? CebUtilities : Receiver;

                // Try to load from current Executable's directory
                if (path == "")
                {
                    string installFolder = GetInstallPath(isIndependentBrowser);
                    // Example: with registry folder C:\X and the non-browser variant this is
                    // C:\X\Receiver\ plus BrandingLibrary. With no registry value it is the
                    // AppDomain base directory plus the DLL name.
                    string absolutePath = string.IsNullOrEmpty(installFolder) ? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BrandingHelperDll) : System.IO.Path.Combine(installFolder, subFolder, BrandingHelperDll);

                    // First probe: the DLL beside the running executable.
                    if (!string.IsNullOrEmpty(executionFolderPath))
                    {
                        _hObrotroBrandHelper = LoadLibrary(System.IO.Path.Combine(executionFolderPath, BrandingHelperDll));
                    }

                    // Try to load from absolutePath found from registry
                    if (_hObrotroBrandHelper == IntPtr.Zero)
                    {
                        _hObrotroBrandHelper = LoadLibrary(absolutePath);
                    }
                    //Try to load from subFolder inside current Executable's directory. 
                    if (_hObrotroBrandHelper == IntPtr.Zero)
                    {
                        _hObrotroBrandHelper = LoadLibrary(System.IO.Path.Combine(executionFolderPath, subFolder, BrandingHelperDll));
                    }
                    //Try to load from subFolder inside a directory which is one-up. Most of the ICA Client tools are dropped in this folder.
                    if (_hObrotroBrandHelper == IntPtr.Zero)
                    {
                        // If the executable folder is a drive root, GetDirectoryName returns null
                        // and Path.Combine throws; the catch below then leaves bResult false.
                        _hObrotroBrandHelper = LoadLibrary(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executionFolderPath), subFolder, BrandingHelperDll));
                    }
                }
                else
                {
                    // An explicit path is tried alone, with no subfolder and no fallback
                    // locations.
                    _hObrotroBrandHelper = LoadLibrary(System.IO.Path.Combine(path, BrandingHelperDll));
                }

                if (_hObrotroBrandHelper != IntPtr.Zero)
                {
                    IntPtr pProcFunctionPtr_Name = GetProcAddress(_hObrotroBrandHelper, "GetBrandName");
                    IntPtr pProcFunctionPtr_HelpURL = GetProcAddress(_hObrotroBrandHelper, "GetHelpURL");
                    IntPtr pProcFunctionPtr_RebrandingType = GetProcAddress(_hObrotroBrandHelper, "GetRebrandingType");

                    // All three exports are required. If any is missing, bResult stays false and
                    // later Init calls repeat the whole probe.
                    if ((pProcFunctionPtr_Name != IntPtr.Zero) && (pProcFunctionPtr_HelpURL != IntPtr.Zero) && (pProcFunctionPtr_RebrandingType != IntPtr.Zero))
                    {
                        _PtrGetBrandNameHandler = (GetBrandNameHandler)Marshal.GetDelegateForFunctionPointer(
                                                                pProcFunctionPtr_Name, typeof(GetBrandNameHandler));
                        _PtrGetHelpURLHandler = (GetHelpURLHandler)Marshal.GetDelegateForFunctionPointer(
                                                                  pProcFunctionPtr_HelpURL, typeof(GetHelpURLHandler));
                        _PtrGetRebrandingTypeHandler = (GetRebrandingTypeHandler)Marshal.GetDelegateForFunctionPointer(
                                                                  pProcFunctionPtr_RebrandingType, typeof(GetRebrandingTypeHandler));
                        bResult = true;
                    }
                }
            }
            catch
            {
            }
            // True only when the module loaded and all three delegates were bound.
            return bResult;
        }

        /// <summary>
        /// The first call creates the instance; later calls return the same object.
        /// </summary>
        public static BrandingHelper GetBrandingHelper()
        {
            if (_ClassInstance == null)
                _ClassInstance = new BrandingHelper(); 
            return _ClassInstance;
        }
        public bool Init(string path = "", bool isIndependentBrowser = false)
        {
            return IntializeBrandingLibrary(path, isIndependentBrowser);
        }
        /// <summary>
        /// Calls the native export on every call instead of caching. The native bool result does
        /// not change the outcome: only an empty buffer triggers the fallback.
        /// </summary>
        public string GetBrandName(int BrandingModule = 0)
        {
            try
            {

                if (_PtrGetBrandNameHandler != null)
                {
                    // The capacity of 50 is passed as the buffer size, so the native side may
                    // write at most that many characters.
                    StringBuilder strRetVal = new StringBuilder("", 50);
                    _PtrGetBrandNameHandler(strRetVal, strRetVal.Capacity, BrandingModule);
                    _strBrandName = strRetVal.ToString();

                }

                // With no delegate bound, the name stored earlier is kept, falling back to
                // STR_DEFAULT_BRAND_NAME when it is empty.
                if (string.IsNullOrEmpty(_strBrandName))
                {
                    _strBrandName = STR_DEFAULT_BRAND_NAME;
                }
            }
            catch
            {
                _strBrandName = STR_DEFAULT_BRAND_NAME;
            }

            return _strBrandName;
        }

        public int GetRebrandingType()
        {
            int rebrandingType = BrandingType_None;
            try
            {

                if (_PtrGetRebrandingTypeHandler != null)
                {
                    // The native value is returned as is, without checking it against the
                    // BrandingType_* constants.
                    rebrandingType = _PtrGetRebrandingTypeHandler();
                }
            }
            catch { }

            return rebrandingType;
        }

        public string GetHelpURL()
        {
            try
            {
                // A cached non-empty URL short-circuits the native call; an empty result is not
                // cached, so the next call asks again.
                if (!string.IsNullOrEmpty(_strHelpURL))
                {
                    return _strHelpURL;
                }

                if (_PtrGetHelpURLHandler != null)
                {
                    // A buffer of 1040 characters is passed with its capacity as the size limit.
                    StringBuilder strRetVal = new StringBuilder("", 1040);
                    _PtrGetHelpURLHandler(strRetVal, strRetVal.Capacity);
                    _strHelpURL = strRetVal.ToString();
                }
            }
            catch
            {
                // On failure the cache is cleared, so the next call retries the native function.
                _strHelpURL = "";
            }

            return _strHelpURL;
        }
        /// <summary>
        /// Each access runs Init. After the first full success Init returns early; on failure this
        /// returns the default name that the failed load just stored.
        /// </summary>
        public static string BrandName
        {
            get
            {
                BrandingHelper hBrandingHelper = GetBrandingHelper();
                if (hBrandingHelper.Init())
                    return hBrandingHelper.GetBrandName(BrandingHelper.CWA_CoreComponent);

                return _strBrandName;
            }
        }

        /// <summary>
        /// Returns an empty string when the library cannot be loaded.
        /// </summary>
        public static string HelpURL
        {
            get
            {
                BrandingHelper hBrandingHelper = GetBrandingHelper();
                if (hBrandingHelper.Init())
                    return hBrandingHelper.GetHelpURL();

                return "";
            }
        }

        /// <summary>
        /// Returns BrandingType_None when the library cannot be loaded.
        /// </summary>
        public static int RebrandingType
        {
            get
            {
                BrandingHelper hBrandingHelper = GetBrandingHelper();
                if (hBrandingHelper.Init())
                    return hBrandingHelper.GetRebrandingType();

                return BrandingType_None;
            }
        }

        /// <summary>
        /// The path and flag take effect only if no earlier Init call fully succeeded. Otherwise
        /// the existing handle is returned.
        /// </summary>
        public static IntPtr GetBrandingDLLHandle(string path, bool isIndependentBrowser = false)
        {
            BrandingHelper hBrandingHelper = GetBrandingHelper();
            if (hBrandingHelper != null && hBrandingHelper.Init(path, isIndependentBrowser))
                return hBrandingHelper._hObrotroBrandHelper;

            return System.IntPtr.Zero;
        }

    }
}
