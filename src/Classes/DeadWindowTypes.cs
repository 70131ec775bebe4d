using System;
using System.Collections.Generic;

namespace MELDEMEX.Classes
{
    /// <summary>
    /// Flags of SendMessageTimeout.
    /// </summary>
    [Flags]
    public enum SendMessageTimeoutFlags : uint
    {
        SMTO_NORMAL = 0x0
    }

    /// <summary>
    /// The EnumWindows callback: return true to go on enumerating.
    /// </summary>
    public delegate bool CallBackPtr(int hwnd, int lParam);

    /// <summary>
    /// The process behind one window that did not answer.
    /// </summary>
    public class ProcessInformation
    {
        public string WindowTitle { get; set; }
        public string WindowText { get; set; }
        public string ClassName { get; set; }
        public string ProcessFile { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public int HWND { get; set; }
        public string MainModuleName { get; set; }
        public string MainModuleDescription { get; set; }
        public string MainModuleCompanyName { get; set; }
    }

    /// <summary>
    /// The windows that did not answer, and for each process id their indexes in windows.
    /// </summary>
    public struct DeadWindowResult
    {
        public List<ProcessInformation> windows;
        public Dictionary<int, List<int>> processIds;
    }
}
