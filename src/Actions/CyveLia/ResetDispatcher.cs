/*
 * Wraps the Dispatcher.cfg reset as an action with progress at 50 and 100; it does not wait for
 * any process to close and catches no exceptions itself.
 */
#region

using System.ComponentModel;
using MELDEMEX.Core;
using MELDEMEX.Tools;

#endregion

namespace MELDEMEX.Actions.CyveLia {
    class ResetDispatcher : ActionBase {
        public ResetDispatcher()
            : base("Reset Dispatcher.cfg", "This resets the Dispatcher.cfg file containing Central Dispatcher connection URLs. Used if the user is having real-time connection issues (specifically, if the user is unable to connect to the Central Dispatcher).") {
        }
        /// <summary>
        /// Delegates the reset of Dispatcher.cfg to CyveLiaTools and returns its result as is.
        /// </summary>
        protected override Result perform(DoWorkEventArgs e) {
            Background.ReportProgress(50);
            var res = CyveLiaTools.ResetDispatcher(RichLogger);
            Background.ReportProgress(100);
            return res;
        }
    }
}
