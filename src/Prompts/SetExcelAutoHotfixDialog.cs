using System.Windows.Forms;
using MELDEMEX.Core;

namespace MELDEMEX.Prompts
{
    /// <summary>
    /// Explains the Excel automation hotfix and asks whether to set it.
    /// </summary>
    static class SetExcelAutoHotfixDialog
    {
        public static DialogResult show(IWin32Window owner)
        {
            return Invoker.Alert("This sets Microsoft's hotfix for Excel started with the /automation switch, so that COM add-ins, automatically opened files and auto-run macros are not loaded in that case." +
                "\n\nExcel must be closed while the hotfix is set.\n\nDo you want to set the Excel automation hotfix?",
                "Set Excel Automation Hotfix", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
