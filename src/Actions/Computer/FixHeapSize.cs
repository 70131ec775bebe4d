/*
 * Reads the desktop heap size in MB through WindowsTools. When it is below 10, it asks
 * WindowsTools to set it and tells the user a reboot is needed. A size at or above 10 leaves the
 * system untouched. Security and access exceptions from either call fail the action with an
 * Insufficient Permissions status; other exceptions reach ActionBase's worker, which turns them
 * into a failed Result.
 */
using System;
using System.ComponentModel;
using MELDEMEX.Core;
using MELDEMEX.Tools;

namespace MELDEMEX.Actions.Computer
{
    /// <summary>
    /// Raises the desktop heap to the recommended size on 32-bit Windows before Vista.
    /// </summary>
    class FixHeapSize : ActionBase
    {
        private const int RecommendedHeapSize = 10;

        public FixHeapSize()
            : base("Fix Desktop Heap Size", "Sets the Windows desktop heap to the recommended size, which lets more windows be opened at once. (Admin rights are required to perform this task)")
        {
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            try
            {
                int heapSize = WindowsTools.GetHeapSize();
                RichLogger.Info(string.Format("Desktop heap size: {0} MB", heapSize), true, TextPosition.Left);
                Background.ReportProgress(50);
                // Example: a reported 3 MB goes on to SetHeapSize, while 10 or 20 returns here.
                if (heapSize >= RecommendedHeapSize)
                {
                    RichLogger.Success("The desktop heap size is already set", true, TextPosition.Right);
                    Background.ReportProgress(100);
                    return new Result { Success = true, Status = "Desktop heap size already set" };
                }
                // SetHeapSize takes no size argument, so the size in the next message restates the
                // constant rather than a value read back.
                WindowsTools.SetHeapSize(RichLogger);
                RichLogger.Success(string.Format("Desktop heap size set to {0} MB", RecommendedHeapSize), true, TextPosition.Right);
                RichLogger.Bold("A reboot is required for changes to take effect", true, TextPosition.Left);
                Background.ReportProgress(100);
                return new Result { Success = true, Status = "Desktop heap size set" };
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
            {
                RichLogger.Error("Insufficient Permissions", true, TextPosition.Right);
                Background.ReportProgress(100);
                return new Result { Success = false, Status = "Insufficient Permissions" };
            }
        }
    }
}
