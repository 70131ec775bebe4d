using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;

namespace MELDEMEX.Classes
{
    /// <summary>
    /// Enumerates every top-level window and records the process details of those that fail to
    /// answer a WM_NULL within the timeout.
    /// </summary>
    public class DeadWindowDetector
    {
        /// <summary>
        /// Native user32 methods used to enumerate windows and probe whether they respond.
        /// </summary>
        internal static class UnmanagedMethods
        {
            public const uint WM_NULL = 0;

            /// <summary>
            /// Sends a message to the specified window to determine
            /// if it is still active or a dead window
            /// (i.e. what hang detection does)
            /// </summary>
            /// <param name="hWnd">A handle to the window whose window procedure will receive the message.</param>
            /// <param name="Msg">The message to send. DetectDead windows uses WM_NULL</param>
            /// <param name="wParam">Additional message-specific information.</param>
            /// <param name="lParam">Additional message-specific information.</param>
            /// <param name="fuFlags">The flags affecting the method.</param>
            /// <param name="uTimeout">Timeout in milliseconds</param>
            /// <param name="lpdwResult">If success, receives the result of function of the window
            /// that received the message. Otherwise, receives 0.</param>
            /// <returns>Non-zero if ok, zero otherwise</returns>
            [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr SendMessageTimeout(
                IntPtr hWnd,
                uint Msg,
                UIntPtr wParam,
                IntPtr lParam,
                SendMessageTimeoutFlags fuFlags,
                uint uTimeout,
                out UIntPtr lpdwResult);

            /// <summary>
            /// Overload actually used by checkTimeout, with IntPtr wParam and result.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr SendMessageTimeout(
                IntPtr windowHandle,
                uint Msg,
                IntPtr wParam,
                IntPtr lParam,
                SendMessageTimeoutFlags flags,
                uint timeout,
                out IntPtr result);

            [DllImport("user32.dll", EntryPoint = "EnumWindows", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int EnumWindows(CallBackPtr callPtr, int lPar);

            [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

            [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int GetWindowTextLength(IntPtr hWnd);

            [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto)]
            public static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        }

        /// <summary>
        /// Held in a field so the delegate stays alive for the whole EnumWindows call and is not
        /// collected while native code still calls it.
        /// </summary>
        private CallBackPtr _cbPtr;

        private List<ProcessInformation> windows;
        /// <summary>
        /// Maps each process id to indexes in windows. For example, two hung windows of one process
        /// added first give {pid: [0, 1]}.
        /// </summary>
        private Dictionary<int, List<int>> processIds;
        private UInt32 timeout;

        /// <summary>
        /// Main method.  Detects and enumerates dead windows given a timeout value
        /// </summary>
        /// <param name="timeout">Timeout given in milliseconds</param>
        public static DeadWindowResult DetectDeadWindows(uint timeout)
        {
            DeadWindowDetector d = new DeadWindowDetector(timeout);
            // Fresh lists are created on each call, so results never carry over between runs.
            d.windows = new List<ProcessInformation>();
            d.processIds = new Dictionary<int, List<int>>();
            // Synchronous, so the lists are complete when they are copied into the result.
            UnmanagedMethods.EnumWindows(d._cbPtr, 0);
            DeadWindowResult r = default(DeadWindowResult);
            r.windows = d.windows;
            r.processIds = d.processIds;
            return r;
        }

        private object resultLocker = new object();

        //private constructor for dead window detector
        private DeadWindowDetector()
        {
            _cbPtr += new CallBackPtr(doProcessWindow);
        }

        //constructor that specifies a timeout value
        private DeadWindowDetector(uint timeout)
            : this()
        {
            this.timeout = timeout;
        }

        //code to be delegated
        private bool doProcessWindow(Int32 hwnd, int lParam)
        {
            if (checkTimeout((IntPtr)hwnd))
            {
                return true;
            }

            uint pId;
            UnmanagedMethods.GetWindowThreadProcessId((IntPtr)hwnd, out pId);
            // Skips this tool's own windows, since its UI thread is blocked inside EnumWindows.
            if (pId == (uint)System.Diagnostics.Process.GetCurrentProcess().Id)
            {
                return true;
            }
            try
            {
                // Access to another process's details can throw. A process whose MainModule cannot
                // be read (elevated or protected) is still listed, without its module; other
                // failures skip the window silently by the empty catch.
                using (Process p = Process.GetProcessById((int)pId))
                {
                    ProcessModule mainModule = null;
                    try { mainModule = p.MainModule; } catch (Exception) { }
                    FileVersionInfo versionInfo = (mainModule != null) ? FileVersionInfo.GetVersionInfo(mainModule.FileName) : null;

                    ProcessInformation info = new ProcessInformation()
                    {
                        WindowTitle = (!String.IsNullOrEmpty(p.MainWindowTitle)) ? p.MainWindowTitle : "<no title>",
                        WindowText = getWindowText((IntPtr)hwnd),
                        ClassName = getClassName((IntPtr)hwnd),
                        ProcessFile = (mainModule != null) ? mainModule.FileName : "<no base module>",
                        ProcessName = p.ProcessName,
                        ProcessId = p.Id,
                        HWND = hwnd,
                        MainModuleName = (mainModule != null) ? mainModule.ModuleName : "<no base module>",
                        MainModuleDescription = (versionInfo != null) ? versionInfo.FileDescription : "<no base module>",
                        MainModuleCompanyName = (versionInfo != null) ? versionInfo.CompanyName : "<no base module>"
                    };

                    lock (resultLocker)
                    {
                        windows.Add(info);
                        if (processIds.ContainsKey(info.ProcessId))
                        {
                            // The index is the position just appended. It is taken under the same
                            // lock so that the list and the map stay consistent.
                            processIds[info.ProcessId].Add(windows.Count - 1);
                        }
                        else
                        {
                            processIds.Add(info.ProcessId, new List<int>() { windows.Count - 1 });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Returns true when SendMessageTimeout gives zero, meaning the call timed out or failed.
        /// Either case counts the window as not responding.
        /// </summary>
        private bool checkTimeout(IntPtr hwnd)
        {
            IntPtr result;
            if (UnmanagedMethods.SendMessageTimeout(
                hwnd,
                UnmanagedMethods.WM_NULL,
                IntPtr.Zero,
                IntPtr.Zero,
                SendMessageTimeoutFlags.SMTO_NORMAL,
                timeout,
                out result) == IntPtr.Zero)
            {
                return false;
            }
            return true;
        }

        private static string getWindowText(IntPtr hWnd)
        {
            int length = UnmanagedMethods.GetWindowTextLength(hWnd);
            // One extra slot holds the terminating null, so the full title fits. Zero length
            // yields an empty string.
            StringBuilder sb = new StringBuilder(length + 1);
            UnmanagedMethods.GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        private static string getClassName(IntPtr hWnd)
        {
            StringBuilder name = new StringBuilder(100);
            // A return of zero means failure, and gives an empty name. Names longer than the
            // buffer are truncated at 100.
            if (UnmanagedMethods.GetClassName(hWnd, name, name.Capacity) != 0)
                return name.ToString();
            return String.Empty;
        }
    }
}
