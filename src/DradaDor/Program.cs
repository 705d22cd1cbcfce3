using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using log4net.Config;
using UtilityDotNet;
using System.Reflection;
using log4net;
using System.Security.Principal;
using Newtonsoft.Json;
using UpdaterServiceUtility.ProcessLaunch;
using System.ComponentModel;
using System.Linq;

namespace DradaDor
{
    public class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Win32 error code for access denied.
        /// </summary>
        private static int ERROR_ACCESS_DENIED = 5;
        /// <summary>
        /// Snapshot flag that includes all processes in the system.
        /// </summary>
        private static uint TH32CS_SNAPPROCESS = 0x00000002;

        /// <summary>
        /// The layout must match the native entry. With the default ANSI marshalling, szExeFile is
        /// a 260-byte inline buffer. dwSize must hold the struct size before Process32First is
        /// called.
        /// </summary>
        public struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public Int32 pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// This function captures snapshot of processes running in the system.
        ///  
        /// More details are on below link:
        /// https://learn.microsoft.com/en-us/windows/win32/api/tlhelp32/nf-tlhelp32-createtoolhelp32snapshot
        /// </summary>
        /// <param name="dwFlags">If TH32CS_SNAPPROCESS is passed then we are interested in capturing snapshot of all the processes except lightweight processes.</param>
        /// <param name="th32ProcessID">The process identifier of the process to be included in the snapshot.
        ///  0 is means that snapshot will be taken for current process.
        /// </param>
        /// <returns>If the function succeeds, it returns an open handle to the specified snapshot.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        /// <summary>
        /// This function retrieves information about the first process in the snapshot.
        ///  
        /// More details are on below link:
        /// https://learn.microsoft.com/en-us/windows/win32/api/tlhelp32/nf-tlhelp32-process32first
        /// </summary>
        /// <param name="hSnapshot">A Handle to the snapshot returned from a previous call to the CreateToolhelp32Snapshot function</param>
        /// <param name="lppe">A pointer to a PROCESSENTRY32 structure</param>
        /// <returns>Returns TRUE if the first entry of the process list has been copied to the buffer or FALSE otherwise.</returns>
        [DllImport("kernel32.dll")]
        private static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        /// <summary>
        /// This function retrieves information about the next process recorded in a system snapshot.
        /// 
        /// More details are on below link:
        /// https://learn.microsoft.com/en-us/windows/win32/api/tlhelp32/nf-tlhelp32-process32next
        /// </summary>
        /// <param name="hSnapshot">A Handle to the snapshot returned from a previous call to the CreateToolhelp32Snapshot function</param>
        /// <param name="lppe">A pointer to a PROCESSENTRY32 structure</param>
        /// <returns>Returns TRUE if the next entry of the process list has been copied to the buffer or FALSE otherwise.</returns>
        [DllImport("kernel32.dll")]
        private static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("shell32.dll")]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
              [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        [DllImport("ObrotroReceiverUpdaterHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ValidateSignature(string filePath);

        /// <summary>
        /// The first argument is either a NotificationMsgType name or encoded notification data. A
        /// launch with no arguments, or with -ToastActivated, only registers the click handler and
        /// waits.
        /// </summary>
        public static void Main(string[] args)
        {
            bool isLoggingInitialized = false;
            try
            {
                // Logging is set up first. Failures before it succeeds are swallowed silently by
                // the catch below.
                isLoggingInitialized = InitializeLogging();

                // Built before the argument check, so the click handler is registered on every
                // launch. On toast activation that registration is the only work done.
                AutoUpdateNotification autoUpdateNotification = new AutoUpdateNotification();
                if (args.Any() && !args.Contains("-ToastActivated"))
                {
                    if (!IsParentProcessValid())
                    {
                        Log.Error("Parent process signature is not valid, returning.");
                        return;
                    }
                    Log.Debug("Successfully validated the parent process.");
                    // Only the first argument is used; any others are ignored.
                    var encodedMsg = args.First();
                    Log.Debug($"Cmd line param received: {encodedMsg}.");

                    // Show basic notification
                    bool isParsed = Enum.TryParse(encodedMsg, out NotificationMsgType msgType);
                    if (isParsed)
                    {
                        autoUpdateNotification.ShowToastNotification(msgType);
                    }
                    else // Show notification with buttons or with options to dissmiss or with progress bar.
                    {
                        var notificationData = NotificationDataProcessing.DecodeNotificationData(encodedMsg);
                        Log.Debug("Notification data: " + JsonConvert.SerializeObject(notificationData));

                        autoUpdateNotification.ShowToastNotification(notificationData);
                    }
                }
            }
            catch (Exception exp)
            {
                if (isLoggingInitialized)
                {
                    Log.Error("Failed to decode notification data which came in arguments: " + exp);
                }
            }
        }

        /// <summary>
        /// This function initializes the logging configuration for ICA client.
        /// </summary>
        private static bool InitializeLogging()
        {
            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                string loggingPath;

                // Check if the calling user has admin rights
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    CWAUtility cwaUtil = new CWAUtility();
                    loggingPath = cwaUtil.GetProgramFilesObrotroLocation();
                }
                else
                {
                    loggingPath = Path.GetTempPath(); // Use temp path if not an admin
                }

                // Logs go to a Logs folder under the program location for administrators and under
                // the temp folder otherwise.
                loggingPath = Path.Combine(loggingPath, "Logs");

                // Create folder if not exist
                if (!Directory.Exists(loggingPath))
                {
                    Directory.CreateDirectory(loggingPath);
                }

                var logFilePath = Path.Combine(loggingPath, "DradaDor.log");
                // Must be set before Configure so the log4net configuration can resolve the
                // LogFilePath property.
                log4net.GlobalContext.Properties["LogFilePath"] = logFilePath;

                XmlConfigurator.Configure();
                Log.Debug("Logging initialized successfully.");
                return true;
            }
            catch (Exception)
            {
                // Any failure leaves logging unconfigured, and Main then stays silent on errors.
                return false;
            }
        }

        /// <summary>
        /// This function returns information about parent process.
        /// </summary>
        /// <returns>This function returns parent process information</returns>
        private static Process GetParentProcessInfo()
        {
            // Walks a process snapshot to find this process and its parent. Returns null if the
            // snapshot fails, this process is not listed, or the parent id is 0.
            int ppid = 0;

            IntPtr handleToSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (IntPtr.Zero == handleToSnapshot)
            {
                Log.Debug("CreateToolhelp32Snapshot is NULL. Returening");
                return null;
            }

            PROCESSENTRY32 procEntry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };

            if (!Process32First(handleToSnapshot, ref procEntry))
            {
                Log.Debug("Process32First value is NULL. Returning");
                CloseHandle(handleToSnapshot);
                return null;
            }

            do
            {
                // The loop stops as soon as a non-zero parent id is found.
                if (Process.GetCurrentProcess().Id == procEntry.th32ProcessID)
                {
                    ppid = (int)procEntry.th32ParentProcessID;
                }
            }
            while (ppid == 0 && Process32Next(handleToSnapshot, ref procEntry));
            CloseHandle(handleToSnapshot);

            if (ppid > 0)
            {
                // Throws ArgumentException if the parent has already exited; the caller's catch
                // handles it.
                return Process.GetProcessById(ppid);
            }

            return null;
        }

        /// <summary>
        /// This function returns TRUE or FALSE based on whether parent was genuine or not.
        /// </summary>
        private static bool IsParentProcessValid()
        {
            bool retVal = false;
            try
            {
                Process parentProcess = GetParentProcessInfo();
                if (parentProcess != null)
                {
                    // MainModule can throw Win32Exception for a process this one cannot open.
                    string parentProcessFilePath = parentProcess.MainModule.FileName;
                    Log.Debug($"Parent process file path : {parentProcessFilePath}");
                    // ValidateSignature is resolved from the native helper DLL on first call. A
                    // missing DLL throws into the general catch below.
                    retVal = ValidateSignature(parentProcessFilePath);
                }
                else
                {
                    Log.Debug($"Received Parent process value as NULL.");
                }
            }
            catch (Win32Exception wEx)
            {
                if (ERROR_ACCESS_DENIED == wEx.NativeErrorCode)
                {
                    Log.Debug("Access denied Exception while trying to validate parent process : " + wEx);
                    retVal = true;
                }
                else
                {
                    Log.Debug("Exception while validating the parent process : " + wEx);
                }
            }
            catch (Exception exp)
            {
                if (ERROR_ACCESS_DENIED == Marshal.GetLastWin32Error())
                {
                    Log.Debug($"Access denied Exception while enumerating the parent process : " + exp);
                    retVal = true;
                }
                else
                {
                    Log.Debug($"Exception while enumerating the parent process : " + exp);
                }
            }
            return retVal;
        }
    }
}
