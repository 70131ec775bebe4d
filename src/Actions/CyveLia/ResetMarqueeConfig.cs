/*
 * Wraps the MarqueeSettings.ini reset as an action with progress at 50 and 100; no process is
 * waited for and no exception is caught here.
 */
#region

using System.ComponentModel;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    /// <summary>
    /// Delegates the reset of MarqueeSettings.ini to CyveLiaTools and returns its result as is.
    /// </summary>
    class ResetMarqueeConfig : ActionBase {
        public ResetMarqueeConfig()
            : base("Reset MarqueeSettings.ini", "This resets the MarqueeSetting.ini file containing user preferences. Used if the CyveLia toolbar is distorted/transparent or there are startup issues/crashes during initial WorkSpace load.") {
        }

        protected override Result perform(DoWorkEventArgs e) {
            Background.ReportProgress(50);
            var res = CyveLiaTools.ResetSettings(RichLogger);
            Background.ReportProgress(100);
            return res;
        }
    }
}
