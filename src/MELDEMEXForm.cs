/*
 * Provides the main window of a troubleshooting tool: a tree of runnable actions grouped into
 * sections, a details pane, and a console log. At load it copies file-location registry values
 * into Program.Variables, picks limited or full mode, points the log file, and starts a load
 * action; when that action completes, LoadCompleted and FinishMeldemexLoad check for updates, load
 * settings and ask for missing credentials, and SetInitialTreeView then builds the tree for the
 * chosen mode. Runs go through RunWrapper and RunAction, which queue work while something is
 * running; actionCompleted starts the next queued action, then the next queued wrapper, and
 * re-enables the UI when both queues are empty. Searching swaps the tree's nodes for the
 * InitialTree snapshot, filtered clones, a batch node or a hidden section, and checks made on
 * clones are copied back to InitialTree by node name. Each started action is recorded and reported
 * to a web service when the log is sent and when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using Computer = MELDEMEX.Actions.Computer;
using Excel = MELDEMEX.Actions.Office.Excel;
using CyveLiaActions = MELDEMEX.Actions.CyveLia;
using MELDEMEX.Core;
using System.Text.RegularExpressions;
using System.Xml;
using System.Reflection;
using MELDEMEX.Tools;
using MELDEMEX.Prompts;
using System.Diagnostics;
using System.ServiceModel;
using MELDEMEX.Support;
using Office = MELDEMEX.Actions.Office;
using System.Net;
using MELDEMEX.Classes;

namespace MELDEMEX
{
    public class MELDEMEXForm : Form
    {
        /// <summary>
        /// Snapshot of the top-level section nodes taken after the tree is built. The run-checked,
        /// count and uncheck-all code walks these nodes, not whatever the tree view shows. The
        /// search handler puts these same node objects back into the view, so their check state
        /// survives a search.
        /// </summary>
        private TreeNode[] InitialTree = null;
        /// <summary>
        /// Clones of matching leaves while a text search is displayed. While it is non-null,
        /// tvActions_AfterCheck copies each check onto the matching InitialTree leaf. It is reset
        /// to null only when the search box becomes empty.
        /// </summary>
        private TreeNode[] FilteredTree = null;
        /// <summary>
        /// Maps exact search text to a node that is shown alone and checked. It is created (empty)
        /// only on the full-mode path of SetInitialTreeView, so in limited mode it stays null and
        /// the search handler skips the lookup.
        /// </summary>
        private Dictionary<string, TreeNode> BatchTree = null;
        /// <summary>
        /// True from the moment RunAction starts an action until actionCompleted runs. While it is
        /// true, RunAction queues into QueuedActions instead of starting, so an action whose
        /// completion never reaches actionCompleted leaves every later action waiting.
        /// </summary>
        private bool isActionRunning = false;
        /// <summary>
        /// Set by a mouse down in the tree and consumed by the next AfterCheck, which then selects
        /// the checked node so its description is shown.
        /// </summary>
        private bool ShowNextSelectedDescription = false;

        /// <summary>
        /// Wrapper whose actions are running or waiting in QueuedActions. While non-null,
        /// RunWrapper queues new wrappers instead of starting them. actionCompleted clears it once
        /// QueuedActions is empty.
        /// </summary>
        private ActionWrapper RunningWrapper = null;
        /// <summary>
        /// Wrapper of the leaf last selected in the tree, or null after a section or non-action
        /// node is selected. btnRunAction_Click falls back to it, and EnableUI reads it to decide
        /// whether the single-run button is enabled.
        /// </summary>
        private ActionWrapper SelectedWrapper = null;
        /// <summary>
        /// First-in, first-out list of wrappers waiting for RunningWrapper to finish;
        /// actionCompleted takes index 0 next.
        /// </summary>
        private List<ActionWrapper> QueuedWrappers = new List<ActionWrapper>();
        /// <summary>
        /// Remaining actions of the current wrapper, in the order RunWrapper enumerated them;
        /// actionCompleted runs these before any queued wrapper.
        /// </summary>
        private List<ActionBase> QueuedActions = new List<ActionBase>();
        /// <summary>
        /// Each action at the moment it is actually started, not when queued. sendActionHistory
        /// reports these entries and then empties the list.
        /// </summary>
        private List<ActionBase> ActionHistory = new List<ActionBase>();

        /// <summary>
        /// Stamp built from the current local time with '/' and ':' turned into '.', so it can be
        /// used in a folder name. It is set in MELDEMEXForm_Load before SetInitialTreeView copies
        /// it into the Office cleanup actions; in limited mode it stays null, but those actions are
        /// never built then.
        /// </summary>
        private string _folderTime = null;
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(MELDEMEXForm));

        #region CSIDL ITEMS

        /// <summary>
        /// Win32 call that writes the path of the special folder named by nFolder into lpszPath;
        /// fCreate false means the folder is not created if missing. removeUpdateStartMenuItem
        /// ignores the bool result.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(
            IntPtr hwndOwner, StringBuilder lpszPath, CSIDL nFolder,
            bool fCreate);

        /// <summary>
        /// Win32 CSIDL values passed to SHGetSpecialFolderPath; removeUpdateStartMenuItem uses
        /// COMMON_PROGRAMS.
        /// </summary>
        private enum CSIDL
        {
            COMMON_STARTMENU = 0x0016,  // Start Menu - All users
            COMMON_PROGRAMS = 0x0017,   // All Users\Programs
        }

        #endregion


        public MELDEMEXForm()
        {
            this.InitializeComponent();

            // log4net is configured here, before Load runs. MELDEMEXForm_Load later redirects the
            // FileAppender to the per-product log file.
            log4net.Config.XmlConfigurator.Configure();

            Program.Owner = this;
        }

        #region Startup Methods
        /// <summary>
        /// Fills tvActions with one top-level node per section. Each child node's Tag is an
        /// ActionWrapper, and each section node's Tag is a ParentTag. Program.IsLimitedMode must
        /// already be set, so this runs at the end of MELDEMEXForm_Load. Any exception closes the
        /// application.
        /// </summary>
        private void SetInitialTreeView()
        {
            try
            {
                // Add all the items to the TreeView
                tvActions.BeginUpdate();
                // Connectivity comes first because in limited mode it is the only section built.
                // Every action is hooked to actionCompleted before it goes into the tree; without
                // that handler isActionRunning would stay true and all later runs would sit in the
                // queues.
                TreeNode ConnectivityNode = tvActions.Nodes.Add("Connectivity");
                ConnectivityNode.Tag = new ParentTag("The “Connectivity” section provides a means to easily perform CyveLia connectivity tests.", true);
                MELDEMEX.Actions.Connectivity.ACRTConnectivity ACRTConn = new MELDEMEX.Actions.Connectivity.ACRTConnectivity();
                ACRTConn.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(ACRTConn, ConnectivityNode);

                MELDEMEX.Actions.Connectivity.RealTimeConnectionQuality qualityCheck = new MELDEMEX.Actions.Connectivity.RealTimeConnectionQuality();
                qualityCheck.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(qualityCheck, ConnectivityNode);

                // Limited mode stops here. EndUpdate and the InitialTree snapshot have to be
                // repeated before returning, because the end of the try block is skipped;
                // BatchTree stays null.
                if (Program.IsLimitedMode)
                {
                    tvActions.EndUpdate();
                    this.InitialTree = new TreeNode[tvActions.Nodes.Count];
                    tvActions.Nodes.CopyTo(this.InitialTree, 0);

                    return;
                }
                
                TreeNode CyveLiaNode = tvActions.Nodes.Add("CyveLia");
                CyveLiaNode.Tag = new ParentTag("The “CyveLia” section provides a means to easily reset CyveLia cached data.", true);
                CyveLiaActions.CleanupCyveLiaUserData CleanupUserData = new CyveLiaActions.CleanupCyveLiaUserData();
                CleanupUserData.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(CleanupUserData, CyveLiaNode);


                if (!Program.IsLimitedMode)
                {
                    CyveLiaActions.MarqueeSettings DisableLoadAllMarqueeSetting = new CyveLiaActions.MarqueeSettings("Disable Load all RealTime Applets", "Disables the setting for “Load All RealTime applets in workspace”.");
                    DisableLoadAllMarqueeSetting.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                    DisableLoadAllMarqueeSetting.Flag = "LoadAllWorksheets Mode";
                    DisableLoadAllMarqueeSetting.NewValue = "0";
                    DisableLoadAllMarqueeSetting.SetUIForFlag();
                    loadAction(DisableLoadAllMarqueeSetting, CyveLiaNode);
                }

                CyveLiaActions.ResetMarqueeConfig marqueeConfig = new CyveLiaActions.ResetMarqueeConfig();
                marqueeConfig.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(marqueeConfig, CyveLiaNode);

                // Office Integration
                TreeNode OfficeNode = tvActions.Nodes.Add("Office Integration");
                OfficeNode.Tag = new ParentTag("The “Office Integration” actions can be utilized to resolve CyveLia Office Add-in issues. Each action will “cleanup” the respective Office application's Add-ins as well as CyveLia User Data.", true);

                // The same CleanupUserData instance is shared by the CyveLia node and by all four
                // Office wrappers, so its Result reflects whichever of those ran last.
                Office.Excel.CleanupExcelAddins CleanupExcelAddins = new MELDEMEX.Office.Excel.CleanupExcelAddins();
                CleanupExcelAddins.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                // FolderTime takes the stamp MELDEMEXForm_Load computed just before this method
                // ran, so every Office cleanup in this build shares one stamp.
                CleanupExcelAddins.FolderTime = _folderTime;

                List<ActionBase> CleanUpExcel = new List<ActionBase>();
                CleanUpExcel.Add(CleanupUserData);
                CleanUpExcel.Add(CleanupExcelAddins);
                // referenceIndex 1 makes the node's Text and Name come from the add-in cleanup at
                // index 1 rather than the shared user-data cleanup at index 0. An index outside
                // the list, or an empty list, throws here and reaches the catch that exits the
                // application.
                loadActions(CleanUpExcel, OfficeNode, 1);


                MELDEMEX.Actions.Office.PowerPoint.CleanupPowerPointAddins PowerPointCleanup = new MELDEMEX.Actions.Office.PowerPoint.CleanupPowerPointAddins();
                PowerPointCleanup.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                PowerPointCleanup.FolderTime = _folderTime;

                List<ActionBase> PPTActions = new List<ActionBase>();
                PPTActions.Add(CleanupUserData);
                PPTActions.Add(PowerPointCleanup);
                loadActions(PPTActions, OfficeNode, 1);



                MELDEMEX.Actions.Office.Word.CleanupWordAddins WordCleanup = new MELDEMEX.Actions.Office.Word.CleanupWordAddins();
                WordCleanup.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                WordCleanup.FolderTime = _folderTime;

                List<ActionBase> WordActions = new List<ActionBase>();
                WordActions.Add(CleanupUserData);
                WordActions.Add(WordCleanup);
                loadActions(WordActions, OfficeNode, 1);


                MELDEMEX.Actions.Office.Outlook.CleanupOutlookAddins OutlookCleanup = new MELDEMEX.Actions.Office.Outlook.CleanupOutlookAddins();
                OutlookCleanup.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                OutlookCleanup.FolderTime = _folderTime;

                List<ActionBase> OutlookActions = new List<ActionBase>();
                OutlookActions.Add(CleanupUserData);
                OutlookActions.Add(OutlookCleanup);
                loadActions(OutlookActions, OfficeNode, 1);


                // XenApp tests
                if (SystemInformation.TerminalServerSession)
                {
                    // Removed before the InitialTree snapshot at the end, so run, count and search
                    // never see the combined Office section in this case.
                    OfficeNode.Remove();

                    TreeNode XenAppNode = tvActions.Nodes.Add("Office Integration – Citrix XenApp");
                    XenAppNode.Tag = new ParentTag("The “Office Integration - Citrix XenApp” actions can be utilized to resolve Cyvelia Office Add-in issues when running CyveLia within a Citrix XenApp environment.  Each action will “cleanup” the respective Office application's Add-ins. Please note “Cleanup CyveLia User Data” will not be run with the Office Add-in cleanups in this section.", true);
                    loadAction(CleanupExcelAddins, XenAppNode);

                    loadAction(PowerPointCleanup, XenAppNode);
                    loadAction(WordCleanup, XenAppNode);
                    loadAction(OutlookCleanup, XenAppNode);
                }
                // XenApp tests end
                // CaltaLio
                TreeNode CaltaLioNode = tvActions.Nodes.Add("CyveLia Troubleshooting");
                CaltaLioNode.Tag = new ParentTag("The “CyveLia Troubleshooting” section includes different methods of launching CyveLia in order to troubleshoot login problems.", false);

                CyveLiaActions.StartCyveLia StartWithBlankWorkspace = new CyveLiaActions.StartCyveLia("Start CyveLia with blank workspace", "Starts CyveLia (or Marquee for older versions) with a blank workspace. Helps determine if the user is unable to start CyveLia as a result of a corrupt workspace.");
                StartWithBlankWorkspace.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                StartWithBlankWorkspace.Arguments = "-blank";
                loadAction(StartWithBlankWorkspace, CaltaLioNode);

                CyveLiaActions.StartCyveLia NoUpdate = new CyveLiaActions.StartCyveLia("Start CyveLia without updating Config", "Starts CyveLia without updating the OnlineConfig. This action will also start older versions of Marquee without checking for config updates.");
                NoUpdate.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                NoUpdate.Arguments = "-noupdate";
                loadAction(NoUpdate, CaltaLioNode);

                // Version comparison is by component: with a base version of 2010.5 or later, the
                // upload action is offered.
                if (CyveLiaClientTools.GetBaseVersion() >= new Version("2010.5"))
                {
                    CyveLiaActions.UploadDiagnostic UploadDiag = new CyveLiaActions.UploadDiagnostic();
                    UploadDiag.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                    UploadDiag.Arguments = "-noupdate";
                    loadAction(UploadDiag, CaltaLioNode);
                }


                // Computer
                TreeNode ComputerNode = tvActions.Nodes.Add("Computer");
                ComputerNode.Tag = new ParentTag("The “Computer” actions can be used to:\n    • Display a list of processes not responding on the Windows DDE Bus which may potentially affect\n       CyveLia performance.", true);

                Computer.CheckDeadWindows deadWindows = new Computer.CheckDeadWindows();
                deadWindows.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                deadWindows.Owner = this;
                loadAction(deadWindows, ComputerNode);

                // Advanced
                TreeNode AdvancedNode = tvActions.Nodes.Add("Advanced");
                AdvancedNode.Tag = new ParentTag("The “Advanced” actions should be used with discretion or when instructed by CyveLia Technical Support.  Many of these actions affect Windows, Office, and Network settings. Some of these actions require administrative rights to the PC.", false);

                // The heap-size action is offered only on 32-bit Windows older than Vista.
                if (!WindowsTools.Is64Bit() && !WindowsTools.IsVistaOrLater())
                {
                    Computer.FixHeapSize fixHeapSize = new MELDEMEX.Actions.Computer.FixHeapSize();
                    fixHeapSize.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                    loadAction(fixHeapSize, AdvancedNode);
                }

                MELDEMEX.Actions.Computer.RegisterMsXml RegisterMsXml = new MELDEMEX.Actions.Computer.RegisterMsXml();
                RegisterMsXml.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(RegisterMsXml, AdvancedNode);

                CyveLiaActions.ResetOnlineComponentMsis ResetOnlineMsis = new MELDEMEX.Actions.CyveLia.ResetOnlineComponentMsis();
                ResetOnlineMsis.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(ResetOnlineMsis, AdvancedNode);

                Excel.ResetDialogLocations ResetDialogLocations = new Excel.ResetDialogLocations();
                ResetDialogLocations.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(ResetDialogLocations, AdvancedNode);

                // Strict comparison. 2011.3 itself is excluded, but 2011.3.0 is included, because
                // System.Version ranks an undefined build number below 0.
                if (CyveLiaClientTools.GetBaseVersion() > new Version("2011.3"))
                {
                    CyveLiaActions.SetCacheFolderLocally CacheFolderLocal = new MELDEMEX.Actions.CyveLia.SetCacheFolderLocally();
                    CacheFolderLocal.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                    loadAction(CacheFolderLocal, AdvancedNode);
                }

                Excel.ExcelAutoHotfix ExcelHotfix = new Excel.ExcelAutoHotfix();
                ExcelHotfix.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                ExcelHotfix.Owner = this;
                ExcelHotfix.Parent = this;
                loadAction(ExcelHotfix, AdvancedNode);

                MELDEMEX.Actions.Computer.InstallRequiredCertificates getCerts = new MELDEMEX.Actions.Computer.InstallRequiredCertificates();
                getCerts.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(getCerts, AdvancedNode);

                Computer.IncreaseGDIObjectLimit GDILimit = new Computer.IncreaseGDIObjectLimit();
                GDILimit.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(GDILimit, AdvancedNode);

                MELDEMEX.Actions.Advanced.AdobeProtectedMode AdobeProtectedMode = new MELDEMEX.Actions.Advanced.AdobeProtectedMode();
                AdobeProtectedMode.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                loadAction(AdobeProtectedMode, AdvancedNode);

                // Created only on this full-mode path; the search handler tests it for null before
                // looking up a key.
                BatchTree = new Dictionary<string, TreeNode>();

                tvActions.EndUpdate();
                // The array holds the same node objects as tvActions.Nodes, so the search handler
                // can clear the view and add these nodes back with their checks and children
                // intact.
                this.InitialTree = new TreeNode[tvActions.Nodes.Count];
                tvActions.Nodes.CopyTo(this.InitialTree, 0);
            }
            catch (Exception)
            {
                MessageBox.Show("There was an error loading MELDEMEX Actions.");
                Application.Exit();
            }
        }

        /// <summary>
        /// Wraps one action, and gives the node both Text and Name equal to the action's Name.
        /// UpdateInitialTree matches clones by that Name, so two leaves with the same action name
        /// are always checked together.
        /// </summary>
        private void loadAction(ActionBase actionBase, TreeNode topTreeNode)
        {
            ActionWrapper wrapper = new ActionWrapper();
            wrapper.Add(actionBase);
            TreeNode actionNode = topTreeNode.Nodes.Add(actionBase.Name, actionBase.Name);
            actionNode.Tag = wrapper;
        }

        /// <summary>
        /// Wraps several actions in one tree node; referenceIndex picks which action names the node
        /// and is stored on the wrapper. It must be a valid index into a non-empty list.
        /// </summary>
        private void loadActions(List<ActionBase> actionBases, TreeNode topTreeNode, int referenceIndex = 0)
        {
            ActionWrapper wrapper = new ActionWrapper();
            foreach (ActionBase action in actionBases)
            {
                wrapper.Add(action);
            }

            wrapper.referenceIndex = referenceIndex;

            TreeNode wrapperNode = topTreeNode.Nodes.Add(actionBases[referenceIndex].Name, actionBases[referenceIndex].Name);
            wrapperNode.Tag = wrapper;
        }

        /// <summary>
        /// Builds the run list from InitialTree rather than the visible nodes, so checks made in a
        /// filtered view count through UpdateInitialTree. Only second-level nodes are examined, so
        /// section nodes never run themselves.
        /// </summary>
        private void btnRunSelected_Click(object sender, EventArgs e)
        {
            List<ActionWrapper> actions = new List<ActionWrapper>();
            string confMes = "The following actions are queued to run:\n";

            foreach (TreeNode parentNode in this.InitialTree)
            {
                foreach (TreeNode subNode in parentNode.Nodes)
                {
                    if (subNode.Checked)
                    {
                        // A checked leaf with no Tag, or with a Tag that ParentTag.CheckType
                        // accepts, has no action; it is reported and left out.
                        if (subNode.Tag == null || ParentTag.CheckType(subNode.Tag))
                        {
                            Invoker.Alert("Cannot find Action for Node: " + subNode.Text, "", MessageBoxButtons.OK, MessageBoxIcon.None);
                        }
                        else
                        {
                            try
                            {
                                // A Tag of any other type makes this cast throw, and the catch
                                // below reports the node instead of failing the whole run.
                                actions.Add((ActionWrapper)subNode.Tag);

                                confMes += "    • " + subNode.Text + "\n";
                            }
                            catch
                            {
                                Invoker.Alert("Action not supported for Node: " + subNode.Text, "", MessageBoxButtons.OK, MessageBoxIcon.None);
                            }
                        }
                    }
                }
            }

            // Nothing runnable was checked, so no confirmation is shown and the UI is left as it
            // is.
            if (actions.Count == 0)
            {
                return;
            }

            confMes += "\nDo you wish to continue?";

            if (MessageBox.Show(confMes, "Confirm Actions", MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }
            
            // The UI is disabled before anything starts, and any leftover wrappers from an earlier
            // run are dropped. The first enabled wrapper starts at once and the rest queue behind
            // RunningWrapper.
            DisableUI();  
            QueuedWrappers.Clear();
            actions.ForEach(wrapper => RunWrapper(wrapper));

            // RunningWrapper is still null if every chosen wrapper was disabled, because
            // RunWrapper skips those without starting anything. Then no completion will ever
            // re-enable the UI, so it is done here.
            if (RunningWrapper == null)
            {
                EnableUI();
            }
         }   

        private void btnRunAction_Click(object sender, EventArgs e)
        {
            // Prefers the wrapper on the selected tree node. When the selection is missing, a
            // section, or untagged, the wrapper remembered by tvActions_AfterSelect is run
            // instead.
            if (tvActions.SelectedNode != null && tvActions.SelectedNode.Tag != null && !ParentTag.CheckType(tvActions.SelectedNode.Tag))
            {
                try
                {
                    ActionWrapper wrapper = (ActionWrapper)tvActions.SelectedNode.Tag;
                    RunWrapper(wrapper);
                }
                catch
                {
                    // A Tag that is not an ActionWrapper lands here; RunningWrapper is reset so
                    // later runs are not queued behind nothing.
                    RunningWrapper = null;
                }
            }
            else if (SelectedWrapper != null)
            {
                RunWrapper(SelectedWrapper);
            }
        }
        
        /// <summary>
        /// Shared completion handler for every action. The result label is updated only if the
        /// details pane still shows the running wrapper's name, so selecting another node mid-run
        /// keeps that node's display. e.Result must be a Result. After the flag is cleared, the
        /// wrapper's remaining actions run before the next wrapper. Example: wrappers A(a1, a2) and
        /// B(b1) go to a1 running, with a2 and B queued; a1 done starts a2; a2 done empties
        /// QueuedActions, clears RunningWrapper and starts B.
        /// </summary>
        private void actionCompleted(RunWorkerCompletedEventArgs e)
        {
            if (RunningWrapper != null && lblActionName.Text == RunningWrapper.Name)
            {
                SetResult((Result)e.Result);
            }
            
            isActionRunning = false;

            if (QueuedActions.Count == 0)
            {
                RunningWrapper = null;
                if(QueuedWrappers.Count == 0)
                {
                    // Both queues are empty, so the run is over; EnableUI also clears the search
                    // box, which restores the full tree.
                    EnableUI();
                }
                else
                {
                    // Taken off the queue before it starts: an action that ends at once (a declined
                    // question) comes back here before RunWrapper returns.
                    ActionWrapper next = QueuedWrappers[0];
                    QueuedWrappers.RemoveAt(0);
                    RunWrapper(next);
                }
            }
            else
            {
                // Removed from the queue before RunAction, so if that action completes during its
                // own Run call, the nested completion sees the correct queue.
                ActionBase next = QueuedActions[0];
                QueuedActions.RemoveAt(0);
                RunAction(next);
            }

        }

        #endregion

        #region Action Handling

        /// <summary>
        /// Disabled wrappers are dropped silently. Otherwise the wrapper either waits behind
        /// RunningWrapper or becomes RunningWrapper, with each of its actions handed to RunAction;
        /// the first starts, and the rest land in QueuedActions.
        /// </summary>
        private void RunWrapper(ActionWrapper wrapper)
        {
            if (wrapper.isDisabled)
            {
                return;
            }

            if (RunningWrapper != null)
            {
                QueuedWrappers.Add(wrapper);
            }
            else
            {
                RunningWrapper = wrapper;
                foreach (ActionBase action in wrapper)
                {
                    RunAction(action);
                }

            }
        }

        /// <summary>
        /// Starts one action, or queues it if another is running. Disabled actions are skipped
        /// without entering the queue or the history.
        /// </summary>
        private void RunAction(ActionBase action)
        {
            if (action.isDisabled)
            {
                return;
            }

            if (isActionRunning)
            {
                QueuedActions.Add(action);
            }
            else
            {
                // The tree's Enabled state is used as a marker that the UI is already disabled, so
                // DisableUI is not repeated for every action in a run.
                if (tvActions.Enabled)
                {
                    DisableUI();
                }
                
                isActionRunning = true;
                
                pbActionProgress.Value = 2;

                // The action gets the console and progress bar to write to; its end is reported
                // through its CompletedAction event, not through this call.
                action.Run(rtbConsole, pbActionProgress);
                
                // Recorded right after Run is called, whatever the outcome; queued actions are
                // recorded only when they actually start.
                ActionHistory.Add(action);
            }
        }

        /// <summary>
        /// A null Status means the action has not produced a result yet and is shown as grey "Not
        /// Run". Any other status is shown as text, in green when Success is true and in red when
        /// it is false.
        /// </summary>
        private void SetResult(Result result)
        {
            if (result.Status == null)
            {
                lblResult.Text = "Not Run";
                lblResult.ForeColor = Color.DarkGray;
            }
            else
            {
                lblResult.Text = (result.Status ?? "");
                lblResult.ForeColor = (!result.Success ? Color.Red : Color.Green);
            }
        }
        #endregion

        #region TreeView Events

        /// <summary>
        /// Counts checked, enabled leaves of InitialTree, which the run button reads; a search's
        /// clones are synced into it. Nodes whose Tag is not an ActionWrapper are skipped by the
        /// empty catch.
        /// </summary>
        public int CountCheckedNodes()
        {
            int testCount = 0;
            foreach (TreeNode node in InitialTree)
            {
                foreach (TreeNode subNode in node.Nodes)
                {
                    if (subNode.Checked)
                    {
                        try
                        {
                            // Disabled wrappers are not counted. Section nodes are never counted,
                            // because only their children are visited.
                            if (!((ActionWrapper)subNode.Tag).isDisabled)
                            {
                                testCount++;
                            }
                        }
                        catch
                        {
                        }

                    }
                }
            }
            return testCount;
        }

        /// <summary>
        /// Resets the details pane for the newly selected node. A section shows its ParentTag
        /// description and disables the single-run button; an action leaf shows its wrapper's name,
        /// description and last result. A node with no Tag keeps its own text as the name and the
        /// "Description not found" placeholder.
        /// </summary>
        private void tvActions_AfterSelect(object sender, TreeViewEventArgs e)
        {
            pnlHelp.Visible = false;
            pbActionProgress.Value = 0;
            SelectedWrapper = null;
            lblActionName.Text = e.Node.Text;
            lblResult.Text = "";
            tbActionDescription.Text = "Description not found";

            ActionWrapper wrapper = null;
            ParentTag tag = null;

            if (ParentTag.TryParse(e.Node.Tag, out tag))
            {
                tbActionDescription.Text = tag.Description ?? "";
                btnRunAction.Enabled = false;
            }
            else if (e.Node.Tag != null)
            {
                try
                {
                    
                    wrapper = (ActionWrapper)e.Node.Tag;
                    SelectedWrapper = wrapper;
                    if (wrapper.isDisabled)
                    {
                        btnRunAction.Enabled = false;
                        if (wrapper.Result != null)
                        {
                            SetResult(wrapper.Result);
                        }
                        else
                        {
                            // A disabled wrapper that has never produced a result shows a red
                            // "Disabled" status instead of "Not Run".
                            SetResult(new Result { Status = "Disabled", Success = false });
                        }

                    }
                    else
                    {
                        btnRunAction.Enabled = true;
                        SetResult(wrapper.Result);
                    }
                }
                catch
                {
                    // A Tag that is not an ActionWrapper is shown as disabled. The method returns
                    // before the name and description lines, so the node text and the placeholder
                    // remain.
                    btnRunAction.Enabled = false;
                    SetResult(new Result { Status = "Disabled", Success = false });
                    return;
                }
                lblActionName.Text = wrapper.Name ?? "";
                tbActionDescription.Text = wrapper.Description ?? "";
            }

            return;
        }

        /// <summary>
        /// Raised for user clicks and also for every Checked assignment made in code, including the
        /// ones this handler makes. Each child assignment below therefore runs this handler again
        /// for that child.
        /// </summary>
        private void tvActions_AfterCheck(object sender, TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            // In a filtered view the clicked node is a clone, so its state is copied to the
            // InitialTree leaf with the same Name. Those leaves are not in the view at that
            // moment.
            if (FilteredTree != null)
            {
                UpdateInitialTree(node);
            }

            // Only the first check after a mouse down selects the node. That selection fires
            // AfterSelect, which fills in the details pane.
            if (ShowNextSelectedDescription)
            {
                tvActions.SelectedNode = node;
                ShowNextSelectedDescription = false;
            }

            // Expanding shows a section's children as they are checked along with it.
            node.ExpandAll();
            // Both buttons follow the count over InitialTree, not over the nodes currently
            // visible.
            if (CountCheckedNodes() == 0)
            {
                btnRunSelected.Enabled = false;
                btnDeselectAll.Enabled = false;
            }
            else if (CountCheckedNodes() > 0)
            {
                btnRunSelected.Enabled = true;
                btnDeselectAll.Enabled = true;
            }
            ActionWrapper wrapper;
            if (node.Checked)                       //Suspends the process of checking a node (both child and parent) if its disabled
            {
                try
                {
                    wrapper = (ActionWrapper)node.Tag;
                    if (wrapper.isDisabled)
                    {
                        // A disabled wrapper cannot stay checked. This assignment raises
                        // AfterCheck again with Checked false, which updates the button state.
                        node.Checked = false;
                    }
                }
                catch { }
            }
            
            ParentTag tag = null;
            ParentTag.TryParse(e.Node.Tag, out tag);

            // Leaves have no ParentTag, so they stop here. Sections stop here too unless their
            // ParentTag allows selecting all children.
            if (tag == null || !tag.AllowSelectAllChildren)
            {
                return;
            }

            tvActions.BeginUpdate();
            // Each child takes the section's state, except disabled wrappers, which are forced
            // unchecked. A child whose Tag is not a wrapper follows the section through the catch.
            foreach (TreeNode subNode in node.Nodes)  //Suspends the process of checking a node (both child and parent) if its disabled
            {
                try
                {
                    wrapper = (ActionWrapper)subNode.Tag;
                    if (wrapper.isDisabled)
                    {
                        subNode.Checked = false;
                    }
                    else
                    {
                        subNode.Checked = node.Checked;
                    }
                }
                catch
                {
                    subNode.Checked = node.Checked;
                }
            }
            tvActions.EndUpdate();
        }

        private void tvActions_MouseDown(object sender, MouseEventArgs e)
        {
            ShowNextSelectedDescription = true;
        }

        /// <summary>
        /// Clears every section and leaf in InitialTree even while a filtered view is shown. Nodes
        /// currently in the view raise AfterCheck as they change, which also turns the buttons off.
        /// </summary>
        private void btnDeselectAll_Click(object sender, EventArgs e)
        {
            tvActions.BeginUpdate();

            foreach (TreeNode node in this.InitialTree)
            {
                node.Checked = false;

                foreach (TreeNode subNode in node.Nodes)
                {
                    subNode.Checked = false;
                }
            }

            tvActions.CollapseAll();
            tvActions.EndUpdate();
        }

        /// <summary>
        /// Matches InitialTree leaves to the clicked clone by TreeNode.Name, the action name that
        /// loadAction and loadActions give each leaf.
        /// </summary>
        private void UpdateInitialTree(TreeNode ClickedNode)
        {
            foreach (TreeNode node in InitialTree)
            {
                foreach (TreeNode subNode in node.Nodes)
                {
                    // The match is by name only, so every InitialTree leaf that shares the clicked
                    // clone's name is set.
                    if (subNode.Name == ClickedNode.Name)
                    {
                        subNode.Checked = ClickedNode.Checked;
                    }
                }
            }
        }


        #endregion

        #region Events

        private void tbSearch_TextChanged(object sender, EventArgs e)
        {
            // "Disabled" is the text DisableUI writes into the box while a run is in progress, so
            // it is ignored rather than treated as a search.
            if (tbSearch.Text == "Disabled")
            {
                return;
            }
            // If the text box is empty, update the list to show all items
            if (tbSearch.Text.Length == 0)
            {
                tvActions.BeginUpdate();
                tvActions.Nodes.Clear();
                tvActions.Nodes.AddRange(this.InitialTree);
                tvActions.EndUpdate();
                FilteredTree = null;
                return;
            }
            
            // Any text containing "hidden" in any case, such as "Hidden" or "showhidden", shows
            // only the hidden section.
            if (tbSearch.Text.ToLower().Contains("hidden"))
            {
                tvActions.BeginUpdate();
                tvActions.Nodes.Clear();
                // The first time the text contains "hidden", the section node is appended to
                // InitialTree; later times show the same node.
                showHiddenSection();
                tvActions.EndUpdate();
                return;
            }
            // The key must match the text exactly, with the default case-sensitive comparer.
            // Checking the shown node triggers AfterCheck, which checks its children if its
            // ParentTag allows.
            if (BatchTree != null && BatchTree.ContainsKey(tbSearch.Text))
            {
                tvActions.BeginUpdate();
                tvActions.Nodes.Clear();
                tvActions.Nodes.Add(BatchTree[tbSearch.Text]);
                tvActions.EndUpdate();
                if (tvActions.Nodes.Count > 0)
                {
                    tvActions.Nodes[0].Checked = true;
                }
                tvActions.ExpandAll();
                return;
            }

            // Any other text matches leaves whose wrapper name, wrapper description or node text
            // contains it, ignoring case. The text is escaped, so characters such as "(" or "."
            // are matched literally. Leaves with a non-wrapper Tag, or for which matching throws,
            // are skipped. Matches are shown as flat clones without their section nodes; a clone
            // keeps the original's Name, Tag and check state.
            List<TreeNode> nodes = new List<TreeNode>();
            foreach (TreeNode node in InitialTree)
            {
                foreach (TreeNode subNode in node.Nodes)
                {
                    try
                    {
                        ActionWrapper wrapper = (ActionWrapper)subNode.Tag;
                        if (Regex.IsMatch(wrapper.Name, ".*" + Regex.Escape(tbSearch.Text) + ".*", RegexOptions.IgnoreCase) || Regex.IsMatch(wrapper.Description, ".*" + Regex.Escape(tbSearch.Text) + ".*", RegexOptions.IgnoreCase) || Regex.IsMatch(subNode.Text, ".*" + Regex.Escape(tbSearch.Text) + ".*", RegexOptions.IgnoreCase))
                        {
                            nodes.Add((TreeNode)subNode.Clone());
                        }
                    }
                    catch { }
                }
            }
            FilteredTree = nodes.ToArray();
            tvActions.BeginUpdate();
            tvActions.Nodes.Clear();
            tvActions.Nodes.AddRange(this.FilteredTree);
            tvActions.EndUpdate();

        }

        /// <summary>
        /// Builds a "Hidden" section holding one reset action and appends it to InitialTree, so
        /// runs and "uncheck all" include it from then on. Once built, it is shown again.
        /// </summary>
        private void showHiddenSection()
        {
            // Looked up by text, so the section is created only once; later searches re-show the
            // same node with its check state.
            TreeNode built = Array.Find(InitialTree, n => n.Text == "Hidden");
            if (built != null)
            {
                tvActions.Nodes.Add(built);
                return;
            }
            // The node is added straight to the view, which the caller has just cleared. It gets
            // no ParentTag, so it has no section description and no select-all behaviour.
            TreeNode HiddenNode = tvActions.Nodes.Add("Hidden");

            MELDEMEX.Actions.CyveLia.ResetOnlineComponents ResetOnlineComp = new MELDEMEX.Actions.CyveLia.ResetOnlineComponents();
            ResetOnlineComp.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
            ActionWrapper wrapper = new ActionWrapper();
            wrapper.Add(ResetOnlineComp);
            TreeNode actionNode = HiddenNode.Nodes.Add(ResetOnlineComp.Name, ResetOnlineComp.Name);
            actionNode.Tag = wrapper;

            // Arrays cannot grow, so InitialTree is replaced by a copy that is one longer, with
            // the new section at the end.
            TreeNode[] extendedTree = new TreeNode[InitialTree.Length + 1];
            InitialTree.CopyTo(extendedTree, 0);
            extendedTree[InitialTree.Length] = HiddenNode;
            InitialTree = extendedTree;
        }

        /// <summary>
        /// Startup. It reads the file-location variables, decides limited mode, points the log
        /// file, starts the MELDEMEXFormLoad action and then builds the tree. An exception before the
        /// action starts closes the application.
        /// </summary>
        private void MELDEMEXForm_Load(object sender, EventArgs e)
        {
            // Stays C:\ in limited mode, where the log file is written there.
            string logDir = @"C:\";
            try
            {
                // Per-user values are read first, and machine-wide values only fill names still
                // missing, so HKCU wins over HKLM. Any name already in Program.Variables wins over
                // both. The unnamed default value, reported as "", is skipped.
                string[] valueNames = RegistryTools.GetValueNames(@"HKCU\SOFTWARE\CyveLia\File Locations");
                if (valueNames != null)
                {
                    foreach (string valueName in valueNames)
                    {
                        if (valueName != "" && !Program.Variables.ContainsKey(valueName))
                        {
                            // Environment references are expanded; for example, %LOCALAPPDATA%\X
                            // becomes the full local application data path followed by \X.
                            Program.Variables[valueName] = Environment.ExpandEnvironmentVariables(RegistryTools.GetValue(@"HKCU\SOFTWARE\CyveLia\File Locations", valueName));
                        }
                    }
                }

                string[] machineValueNames = RegistryTools.GetValueNames(@"HKLM\SOFTWARE\CyveLia\File Locations");
                if (machineValueNames != null)
                {
                    foreach (string valueName in machineValueNames)
                    {
                        if (valueName != "" && !Program.Variables.ContainsKey(valueName))
                        {
                            Program.Variables[valueName] = Environment.ExpandEnvironmentVariables(RegistryTools.GetValue(@"HKLM\SOFTWARE\CyveLia\File Locations", valueName));
                        }
                    }
                }

                // Spaces in the product name become underscores; for example, a product named "My
                // Tool" gives "My_Tool_Log.txt".
                string log_name = string.Format("{0}_Log.txt", Application.ProductName.Replace(" ", "_"));

                // A CyveLiaDir entry is what takes the tool out of limited mode. Without it, only
                // the connectivity tests are built.
                if (Program.Variables.ContainsKey("CyveLiaDir"))
                {
                    Program.IsLimitedMode = false;
                    _folderTime = DateTime.Now.ToString().Replace('/', '.').Replace(':', '.');

                    logDir = Path.Combine(Program.CacheDir, Application.ProductName);

                    // Every space is removed from this path, directory included. It is stored only
                    // as logFile; the FileAppender below is given the path with directory spaces
                    // kept.
                    string newLogPath = Path.Combine(logDir, log_name).Replace(" ", "");
                    bool b_cacheDirExists = false;
                    
                    // A directory that cannot be created is not an error here; it only makes
                    // logFile fall back to the LocalApplicationData folder.
                    try
                    {
                        if (!Directory.Exists(logDir))
                        {
                            Directory.CreateDirectory(logDir);
                        }
                        b_cacheDirExists = true;
                    }
                    catch (Exception) { }

                    // A logFile value already present in Program.Variables is kept.
                    if (!Program.Variables.ContainsKey("logFile"))
                    {
                        if (b_cacheDirExists)
                        {
                            Program.Variables["logFile"] = newLogPath;
                        }
                        else
                        {
                            Program.Variables["logFile"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        }
                    }
                }
                else
                {
                    Program.IsLimitedMode = true;
                }



                // Points the log4net appender named FileAppender, configured in the constructor,
                // at the chosen file; in limited mode this is directly under C:\.
                MELDEMEXTools.ChangeLogFileName(@"FileAppender", Path.Combine(logDir, log_name));

                _logger.InfoFormat("{0} Successfully Loaded.", Application.ProductName);

                // The load action goes through the same queue as user actions. actionCompleted is
                // subscribed before LoadCompleted, so the queue bookkeeping (and any EnableUI)
                // runs first, and LoadCompleted then sets the final UI state.
                ActionWrapper wrapper = new ActionWrapper();
                Actions.Form.MELDEMEXFormLoad FormLoad = new MELDEMEX.Actions.Form.MELDEMEXFormLoad();
                FormLoad.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
                FormLoad.CompletedAction += new ActionBase.CompletedActionHandler(LoadCompleted);
                wrapper.Add(FormLoad);
                // Started before the tree exists; SetInitialTreeView runs afterwards in this
                // method, once IsLimitedMode and _folderTime are settled.
                RunWrapper(wrapper);
            }
            catch (Exception ex)
            {
                _logger.Error("There was an error loading the application.", ex);
                MessageBox.Show("An unexpected error has occured.  Closing.");
                Application.Exit();
                return;
            }


            try
            {
                if (WindowsTools.GetHeapSize() == 3)
                {
                    WindowsTools.SetHeapSize(null);
                }
            }
            catch (Exception) { }

            try
            {
                removeUpdateStartMenuItem();
            }
            catch (Exception) { }


            SetInitialTreeView();


        }

        /// <summary>
        /// Runs when MELDEMEXFormLoad finishes. It sets the title and UI state from the variables
        /// present so far. FinishMeldemexLoad then sets both again from the loaded settings.
        /// </summary>
        private void LoadCompleted(RunWorkerCompletedEventArgs e)
        {
            // Uses whatever USERNAME and SERIAL are already in Program.Variables;
            // FinishMeldemexLoad later overwrites both the title and the stored values.
            if (Program.Variables.ContainsKey("USERNAME") && Program.Variables.ContainsKey("SERIAL"))
            {
                this.Text = string.Format("CyveLia Troubleshooting Utility - {0} - {1}", Program.Variables["USERNAME"].ToUpper(), Program.Variables["SERIAL"].ToUpper());
                EnableUI();
            }
            else
            {
                this.Text = "CyveLia Troubleshooting Utility - No Cyvelia Username or Serial found.";
                DisableUI();
            }

            // A failed load action keeps the UI disabled even when both names were found.
            if (!((Result)e.Result).Success)
            {
                DisableUI();
            }
            else
            {
                pbActionProgress.Value = 0;
            }

            // Shows the help panel and clears the selection, so the details pane starts on the
            // instructions.
            DisplayReadMe();
            // Switched off because nothing is checked yet; they are enabled again by the first
            // check, or by a later EnableUI.
            btnRunSelected.Enabled = false;
            btnDeselectAll.Enabled = false;
            FinishMeldemexLoad();
        }

        private void MELDEMEXForm_Shown(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Checks for a newer version, loads the CyveLia settings, prompts for a missing username
        /// or serial, and checks proxy authentication. Every step is reached even when the update
        /// check or the settings load fails.
        /// </summary>
        private void FinishMeldemexLoad(){
            // The end year comes from the local clock each time the form loads.
            lblCopyRight.Text = "Copyright © 2008-" + System.DateTime.Now.Year + " CyveLia Research Systems, Inc.";

            //Check latest version
            Version latestVersion = null;
            string url = "";

            try
            {
                string uriString = @"https://support.vendor.example/CaltaLio/version.xml";
                // The version file is read over HTTPS. A null XmlResolver stops the reader from
                // fetching external resources the document might reference.
                XmlTextReader reader = new XmlTextReader(uriString);
                reader.XmlResolver = null;
                reader.MoveToContent();
                string elementName = "";

                // Only a root element named CaltaLio is read. Text is attributed to the most
                // recent start element, so only version3_5 and url are picked up.
                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "CaltaLio"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            elementName = reader.Name;
                        }
                        else
                        {
                            if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue))
                            {
                                switch (elementName)
                                {
                                    case "version3_5":
                                        latestVersion = new Version(reader.Value);
                                        break;
                                    case "url":
                                        url = reader.Value;
                                        break;
                                }
                            }
                        }
                    }
                }
                reader.Close();
                // Check this version
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                lblVersion.Text = currentVersion.ToString();
                if (currentVersion.CompareTo(latestVersion) < 0){
                    string messageBoxTitle = "Newer Version Available";
                    string messageBoxText = "A newer version of the CyveLia Troubleshooting Utility is available. Download the new version?";
                    if(System.Windows.Forms.DialogResult.Yes == Invoker.Alert(messageBoxText, messageBoxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question)){
                        Uri downloadUri;
                        // Only an absolute http or https URL is opened, after which the
                        // application exits; any other URL leaves the tool running.
                        if (Uri.TryCreate(url, UriKind.Absolute, out downloadUri) && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(url);
                            Application.Exit();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Network errors, malformed XML and an unparsable version string all end up here.
                // If the exception comes before lblVersion is set, the label keeps its designer
                // text.
                _logger.Error("Unable to phone home: " + e.Message);
            }

            bool settingsLoaded = true;
            string username = "";
            string serial = "";
            try
            {
                // If CyveLiaDir is absent, this throws KeyNotFoundException, and the catch treats
                // it like any other load failure.
                Program.CyveLiaSettings.Load(Program.Variables["CyveLiaDir"]);
            }
            catch (Exception e)
            {
                _logger.Error("The CyveLia Troubleshooting Utility was unable to load CyveLia's settings. Exception: " + e);
                Invoker.Alert("The CyveLia Troubleshooting Utility was unable to load CyveLia's settings.\nCyveLia does not appear to be installed on this machine or may be installed in a Citrix environment.", "Unable to Load CyveLia Settings", MessageBoxButtons.OK, MessageBoxIcon.None);
                settingsLoaded = false;
            }

            // Read even when loading failed, so the prompts below still get whatever GetSetting
            // returns in that case.
            username = Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.Username);
            serial = Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.Serial);

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(serial))
            {
                // The warning about stored values appears only when the settings file actually
                // loaded; after a load failure the user has already been told.
                if (settingsLoaded)
                {
                    Invoker.Alert("The CyveLia Troubleshooting Utility has found an invalid username and/or serial number in the signon.fcr. Please ensure your username and serial number are entered correctly in the CyveLia application. For further assistance, please contact your internal IT department or CyveLia Support.", "Invalid Username/Serial", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }

                // With the username missing, the prompt repeats until both values are filled or
                // the user cancels. With only the serial missing, the loop below repeats until the
                // serial is filled, and the username is not read back from the dialog.
                if (string.IsNullOrEmpty(username))
                {
                    DialogResult prompt = DialogResult.None;
                    while ((string.IsNullOrEmpty(username) || string.IsNullOrEmpty(serial)) && prompt != DialogResult.Cancel)
                    {
                        CredentialsPrompt credentialPrompt = new CredentialsPrompt();
                        credentialPrompt.Username = username;
                        credentialPrompt.Serial = serial;
                        prompt = Invoker.ShowDialog(credentialPrompt);
                        username = credentialPrompt.Username;
                        serial = credentialPrompt.Serial;


                    }
                }
                else
                {
                    DialogResult prompt = DialogResult.None;
                    while (string.IsNullOrEmpty(serial) && prompt != DialogResult.Cancel)
                    {
                        CredentialsPrompt credentialPrompt = new CredentialsPrompt();
                        credentialPrompt.Username = username;
                        credentialPrompt.Serial = serial;
                        prompt = credentialPrompt.ShowDialog();
                        serial = credentialPrompt.Serial;
                    }
                }
            }

            // This title and UI state replace the ones LoadCompleted set from the earlier
            // variables.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(serial))
            {
                this.Text = string.Format("CyveLia Troubleshooting Utility - {0} - {1}", username.ToUpper(), serial.ToUpper());
                EnableUI();
            }
            else
            {
                this.Text = "CyveLia Troubleshooting Utility - No Cyvelia Username or Serial found.";
                DisableUI();
            }

            // Stored even when empty, so later reads of these keys, such as in
            // mapActionBaseToActionHistoryItem, find an entry.
            Program.Variables["USERNAME"] = username;
            Program.Variables["SERIAL"] = serial;

            _logger.Info(string.Format("Settings for {0}:{1} Loaded", username, serial));
            rtbConsole.AppendText(RichTextLogger.CreateBanner("Loading User Settings"));
            // Moving the caret to the end and setting the font and colour there makes the next
            // appended line bold and green.
            rtbConsole.SelectionStart = rtbConsole.Text.Length;
            rtbConsole.SelectionFont = new Font(rtbConsole.Font, FontStyle.Bold);
            rtbConsole.SelectionColor = Color.Green;
            rtbConsole.AppendText("\n" + RichTextLogger.Align_Right(string.Format("Settings for {0}:{1} Loaded", username, serial), rtbConsole, FontStyle.Bold, false) + "\n");
            rtbConsole.ScrollToCaret();
            rtbConsole.Focus();
            rtbConsole.AppendText(RichTextLogger.CreateSeparator() + "\n\n");

            checkBasicAuth();

            pbActionProgress.Value = 100;
        }

        /// <summary>
        /// Makes a plain request first; if it succeeds, there is nothing to do. Otherwise it loops:
        /// when a proxy is in use for the address, it asks for proxy credentials and retries. The
        /// loop keeps going only while the server answers 407 Proxy Authentication Required; any
        /// other outcome ends it.
        /// </summary>
        private void checkBasicAuth()
        {
            bool networkAuthenticated = false;

            //Try to see the address and not error out
            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(@"http://www.vendor.example");
                http.GetResponse().Close();
                networkAuthenticated = true;
            }
            catch (WebException e)
            {
                // The error response is closed so its connection is released.
                if (e.Response != null) e.Response.Close();
            }
            catch (Exception)
            {
            }

            //if we get here, we got an error.  Now cycle thorough known connections
            //and see if we can show a dialog with a username and password.
            while (!networkAuthenticated)
            {
                try
                {
                    HttpWebRequest http = (HttpWebRequest)WebRequest.Create(@"http://www.vendor.example");
                    http.AllowAutoRedirect = false; // do not follow redirection
                    IWebProxy proxyAuthentication = http.Proxy;
                    // A proxy is taken as configured when GetProxy returns an address different
                    // from the request's own; without one, no dialog is shown and the request is
                    // simply retried.
                    if (proxyAuthentication != null && http.RequestUri.ToString() != proxyAuthentication.GetProxy(http.RequestUri).ToString())
                    {
                        // proxy server configured - modify it to use credentials
                        ProxyCredentials credentialsDialog = new ProxyCredentials();
                        credentialsDialog.ShowDialog();
                        // Read after the dialog closes. If both values are empty, the loop ends
                        // without authenticating; a missing key throws and the general catch below
                        // also ends the loop.
                        string proxyUsername = Program.Variables["ProxyUsername"];
                        string proxyPassword = Program.Variables["ProxyPassword"];

                        // check to see if we've cancelled AND we have empty credentials
                        if (string.IsNullOrEmpty(proxyUsername) && string.IsNullOrEmpty(proxyPassword))
                        {
                            break;
                        }
                        
                        proxyAuthentication.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }

                    // make a (dummy) request
                    http.GetResponse().Close();
                    networkAuthenticated = true;
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    // Only a 407 answer keeps the loop going, so the credentials dialog is shown
                    // again.
                    if (response == null || response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        networkAuthenticated = true;
                    }
                    if (response != null) response.Close();
                }
                catch (Exception)
                {
                    networkAuthenticated = true;
                }
            }

        }
 

        #endregion

        #region Close

        private void MELDEMEXForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Reports the actions started during this session before the form goes away; send
            // failures are swallowed inside.
            sendActionHistory();
            _logger.InfoFormat("Closing {0}.", Application.ProductName);
        }
        #endregion

        #region UI Events

        private void tbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Shift+V toggles the version label. Suppressing the key press keeps the shortcut
            // from also pasting into the search box.
            if (e.Control && e.Shift && e.KeyCode == Keys.V)
            {
                lblVersion.Visible = !lblVersion.Visible;
                e.SuppressKeyPress = true;
                e.Handled = true;
            }
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            rtbConsole.Clear();
            // Resets the insertion style, so text written after clearing is not bold and green
            // from earlier banner formatting.
            rtbConsole.SelectionFont = new Font(rtbConsole.Font, FontStyle.Regular);
            rtbConsole.SelectionColor = Color.Black;
        }

        private void btnCopyLog_Click(object sender, EventArgs e)
        {
            int tempStart = rtbConsole.SelectionStart;
            int tempLength = rtbConsole.SelectionLength;
            // Select rather than SelectAll: Mono's SelectAll selects nothing in a RichTextBox.
            rtbConsole.Select(0, rtbConsole.TextLength);
            rtbConsole.Copy();
            // Puts back the user's own selection after the copy.
            rtbConsole.Select(tempStart, tempLength);
        }

        private void btnEmailLog_Click(object sender, EventArgs e)
        {
        }

        private void btnSendLog_Click(object sender, EventArgs e)
        {
            // SendDiagnostic runs through the normal queue and may have to wait if another wrapper
            // is running.
            Actions.Form.SendDiagnostic sendDiag = new Actions.Form.SendDiagnostic();
            sendDiag.CompletedAction += new ActionBase.CompletedActionHandler(actionCompleted);
            ActionWrapper wrapper = new ActionWrapper();
            wrapper.Add(sendDiag);
            RunWrapper(wrapper);
            // The report is sent right away, so it contains only actions already started; if
            // SendDiagnostic was queued, it appears in a later report.
            sendActionHistory();
        }

        /// <summary>
        /// Locks the UI for the length of a run. It is also called from LoadCompleted and
        /// FinishMeldemexLoad when no credentials are found.
        /// </summary>
        private void DisableUI()
        {
            //Disable Search
            try
            {
                tbSearch.ReadOnly = true;
                tbSearch.BackColor = Color.White;
                // Writing this text raises TextChanged, which recognises "Disabled" and leaves the
                // tree as it is.
                tbSearch.Text = "Disabled";
                tbSearch.Font = new Font(tbSearch.Font, FontStyle.Italic);
            }
            catch { }
            //Disable Test List
            tvActions.Enabled = false;

            //Disable Buttons
            btnRunAction.Enabled = false;
            btnRunSelected.Enabled = false;

            //Disable Console buttons
            btnClearLog.Enabled = false;
            btnCopyLog.Enabled = false;
            btnSaveLog.Enabled = false;
            btnSendLog.Enabled = false;
            btnDeselectAll.Enabled = false;
            imgHelp.Enabled = false;

        }

        /// <summary>
        /// Unlocks the UI after a run or a successful load.
        /// </summary>
        private void EnableUI()
        {
            //Enable Search
            try
            {
                tbSearch.ReadOnly = false;
                // Clearing the box raises TextChanged, which puts the full InitialTree back, so
                // any search filter is gone after every run.
                tbSearch.Text = "";
                tbSearch.Font = new Font(tbSearch.Font, FontStyle.Regular);
            }
            catch { }

            //Enable Test List
            tvActions.Enabled = true;

            //Enable Buttons
            if(SelectedWrapper != null && !SelectedWrapper.isDisabled)
            {
                // The single-run button comes back only if the last selected wrapper exists and is
                // enabled.
                btnRunAction.Enabled = true;
            }
            imgHelp.Enabled = true;
            // Turned on without checking CountCheckedNodes; the next AfterCheck sets it from the
            // real count.
            btnRunSelected.Enabled = true;

            //Enable Console buttons
            btnClearLog.Enabled = true;
            btnCopyLog.Enabled = true;
            btnSaveLog.Enabled = true;
            btnSendLog.Enabled = true;
            btnDeselectAll.Enabled = true;
        }

        /// <summary>
        /// Colours a button by its Enabled state. Colours passed in replace the defaults for both
        /// states, and a null argument keeps the default for the current state.
        /// </summary>
        public void applyButtonStyle(Control ctrl, Color? BackColor = null, Color? ForeColor = null)
        {
            if (ctrl.Enabled)
            {
                ctrl.BackColor = BackColor ?? Color.LightSteelBlue;
                ctrl.ForeColor = ForeColor ?? SystemColors.ControlText;

            }
            else
            {
                ctrl.BackColor = BackColor ?? Color.LightGray;
                ctrl.ForeColor = ForeColor ?? SystemColors.InactiveCaptionText;
            }

        }

        /// <summary>
        /// Each EnabledChanged handler restyles its own button, so the look follows every Enabled
        /// change made anywhere in the form.
        /// </summary>
        private void btnRunAction_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnRunAction, null, null);
        }

        private void btnSendLog_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnSendLog, null, null);
        }

        private void btnCopyLog_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnCopyLog, null, null);
        }

        private void btnClearLog_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnClearLog, null, null);
        }

        private void btnSaveLog_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnSaveLog, null, null);
        }

        private void btnDeselectAll_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnDeselectAll, null, null);

        }

        private void btnRunSelected_EnabledChanged(object sender, EventArgs e)
        {
            applyButtonStyle(btnRunSelected, null, null);
        }

        private void imgHelp_Click(object sender, EventArgs e)
        {
            DisplayReadMe();        
        }

        /// <summary>
        /// Resets the details pane to the instructions and clears the tree selection; the
        /// single-run button stays off until a leaf is selected again.
        /// </summary>
        private void DisplayReadMe()
        {
            lblActionName.Text = "Please Choose an action";
            lblResult.Text = "";
            btnRunAction.Enabled = false;
            tvActions.SelectedNode = null;
            pnlHelp.Visible = true;
        }
        #endregion

        /// <summary>
        /// Sends one item per started action over HTTPS, with no client credential. Any exception,
        /// including one while building an item, abandons the whole report. The history is cleared
        /// whether or not the send succeeded.
        /// </summary>
        private void sendActionHistory()
        {
            try
            {
                WSHttpBinding binding = new WSHttpBinding();
                binding.Security.Mode = SecurityMode.Transport;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                binding.Security.Message.EstablishSecurityContext = false;
                // LiveUrl
                EndpointAddress endpointAddress = new EndpointAddress("https://support.vendor.example/WebService/MELDEMEX/MeldemexReportingService.svc");
 
                List<ActionHistoryItem> Items = new List<ActionHistoryItem>();
                foreach (ActionBase Action in ActionHistory)
                {
                    Items.Add(mapActionBaseToActionHistoryItem(Action));
                }

                MeldemexReportingServiceClient client = new MeldemexReportingServiceClient(binding, endpointAddress);
                client.ReportMELDEMEXActionTaken(Items);
                client.Close();
            }
            catch { }
            ActionHistory.Clear();
        }

        /// <summary>
        /// USERNAME and SERIAL must already be in Program.Variables, and the action must have a
        /// Result; otherwise this throws inside sendActionHistory's try block.
        /// </summary>
        private ActionHistoryItem mapActionBaseToActionHistoryItem(ActionBase action)
        {
            // Each item carries this tool's own assembly version.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            
            ActionHistoryItem item = new ActionHistoryItem
            {
                User = Program.Variables["USERNAME"],
                Serial = Program.Variables["SERIAL"],
                Action = action.Name,
                Status = action.Result.Success,
                Version = version
            };

            return item;
        }
        
        /// <summary>
        /// Deletes the "Update CyveLia" shortcut from the all-users Programs folder if it exists.
        /// Errors are ignored.
        /// </summary>
        private void removeUpdateStartMenuItem()
        {
            try
            {
                StringBuilder builder = new StringBuilder(255);

                SHGetSpecialFolderPath(IntPtr.Zero, builder, CSIDL.COMMON_PROGRAMS, false);

                // The path is <all-users Programs>\CyveLia\Update CyveLia.lnk.
                string linkToDelete = Path.Combine(Path.Combine(builder.ToString(), "CyveLia"), "Update CyveLia.lnk");

                if (File.Exists(linkToDelete))
                {
                    File.Delete(linkToDelete);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Standard form disposal: the designer component container, if one exists, is disposed
        /// along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer-generated layout. It also wires the event handlers that drive this form,
        /// including Load, FormClosed, the tree's AfterCheck, AfterSelect and MouseDown, the search
        /// box's TextChanged and KeyDown, and each button's Click and EnabledChanged.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MELDEMEXForm));
            this.gbActions = new System.Windows.Forms.GroupBox();
            this.btnDeselectAll = new System.Windows.Forms.Button();
            this.btnRunSelected = new System.Windows.Forms.Button();
            this.tbSearch = new System.Windows.Forms.TextBox();
            this.pbSearchIcon = new System.Windows.Forms.PictureBox();
            this.tvActions = new System.Windows.Forms.TreeView();
            this.shapeContainer1 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer();
            this.rectSearchBackground = new Microsoft.VisualBasic.PowerPacks.RectangleShape();
            this.gbDetails = new System.Windows.Forms.GroupBox();
            this.pnlHelp = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lblActionName = new System.Windows.Forms.Label();
            this.btnRunAction = new System.Windows.Forms.Button();
            this.tbActionDescription = new System.Windows.Forms.Label();
            this.pbActionProgress = new System.Windows.Forms.ProgressBar();
            this.lblResult = new System.Windows.Forms.Label();
            this.gbConsole = new System.Windows.Forms.GroupBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnSendLog = new System.Windows.Forms.Button();
            this.btnClearLog = new System.Windows.Forms.Button();
            this.btnSaveLog = new System.Windows.Forms.Button();
            this.btnCopyLog = new System.Windows.Forms.Button();
            this.rtbConsole = new System.Windows.Forms.RichTextBox();
            this.pnlRightPanel = new System.Windows.Forms.Panel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblCopyRight = new System.Windows.Forms.Label();
            this.imgHelp = new System.Windows.Forms.PictureBox();
            this.gbActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbSearchIcon)).BeginInit();
            this.gbDetails.SuspendLayout();
            this.pnlHelp.SuspendLayout();
            this.gbConsole.SuspendLayout();
            this.panel1.SuspendLayout();
            this.pnlRightPanel.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgHelp)).BeginInit();
            this.SuspendLayout();
            // 
            // gbActions
            // 
            this.gbActions.Controls.Add(this.btnDeselectAll);
            this.gbActions.Controls.Add(this.btnRunSelected);
            this.gbActions.Controls.Add(this.tbSearch);
            this.gbActions.Controls.Add(this.pbSearchIcon);
            this.gbActions.Controls.Add(this.tvActions);
            this.gbActions.Controls.Add(this.shapeContainer1);
            this.gbActions.Location = new System.Drawing.Point(12, 12);
            this.gbActions.Name = "gbActions";
            this.gbActions.Size = new System.Drawing.Size(262, 525);
            this.gbActions.TabIndex = 0;
            this.gbActions.TabStop = false;
            this.gbActions.Text = "Action List";
            // 
            // btnDeselectAll
            // 
            this.btnDeselectAll.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnDeselectAll.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnDeselectAll.Location = new System.Drawing.Point(133, 499);
            this.btnDeselectAll.Name = "btnDeselectAll";
            this.btnDeselectAll.Size = new System.Drawing.Size(119, 23);
            this.btnDeselectAll.TabIndex = 5;
            this.btnDeselectAll.Text = "Uncheck All Actions";
            this.btnDeselectAll.UseVisualStyleBackColor = false;
            this.btnDeselectAll.EnabledChanged += new System.EventHandler(this.btnDeselectAll_EnabledChanged);
            this.btnDeselectAll.Click += new System.EventHandler(this.btnDeselectAll_Click);
            // 
            // btnRunSelected
            // 
            this.btnRunSelected.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnRunSelected.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRunSelected.Location = new System.Drawing.Point(10, 499);
            this.btnRunSelected.Name = "btnRunSelected";
            this.btnRunSelected.Size = new System.Drawing.Size(119, 23);
            this.btnRunSelected.TabIndex = 4;
            this.btnRunSelected.Text = "Run Checked Actions";
            this.btnRunSelected.UseVisualStyleBackColor = false;
            this.btnRunSelected.EnabledChanged += new System.EventHandler(this.btnRunSelected_EnabledChanged);
            this.btnRunSelected.Click += new System.EventHandler(this.btnRunSelected_Click);
            // 
            // tbSearch
            // 
            this.tbSearch.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbSearch.Location = new System.Drawing.Point(27, 21);
            this.tbSearch.Name = "tbSearch";
            this.tbSearch.Size = new System.Drawing.Size(223, 13);
            this.tbSearch.TabIndex = 3;
            this.tbSearch.TextChanged += new System.EventHandler(this.tbSearch_TextChanged);
            this.tbSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbSearch_KeyDown);
            // 
            // pbSearchIcon
            // 
            this.pbSearchIcon.Image = ((System.Drawing.Image)(resources.GetObject("pbSearchIcon.Image")));
            this.pbSearchIcon.Location = new System.Drawing.Point(10, 20);
            this.pbSearchIcon.Name = "pbSearchIcon";
            this.pbSearchIcon.Size = new System.Drawing.Size(14, 14);
            this.pbSearchIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbSearchIcon.TabIndex = 2;
            this.pbSearchIcon.TabStop = false;
            // 
            // tvActions
            // 
            this.tvActions.CheckBoxes = true;
            this.tvActions.HotTracking = true;
            this.tvActions.Indent = 15;
            this.tvActions.Location = new System.Drawing.Point(6, 48);
            this.tvActions.Name = "tvActions";
            this.tvActions.Size = new System.Drawing.Size(250, 446);
            this.tvActions.TabIndex = 1;
            this.tvActions.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvActions_AfterCheck);
            this.tvActions.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvActions_AfterSelect);
            this.tvActions.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tvActions_MouseDown);
            // 
            // shapeContainer1
            // 
            this.shapeContainer1.Location = new System.Drawing.Point(3, 16);
            this.shapeContainer1.Margin = new System.Windows.Forms.Padding(0);
            this.shapeContainer1.Name = "shapeContainer1";
            this.shapeContainer1.Shapes.AddRange(new Microsoft.VisualBasic.PowerPacks.Shape[] {
            this.rectSearchBackground});
            this.shapeContainer1.Size = new System.Drawing.Size(256, 506);
            this.shapeContainer1.TabIndex = 0;
            this.shapeContainer1.TabStop = false;
            // 
            // rectSearchBackground
            // 
            this.rectSearchBackground.BackColor = System.Drawing.Color.White;
            this.rectSearchBackground.BackStyle = Microsoft.VisualBasic.PowerPacks.BackStyle.Opaque;
            this.rectSearchBackground.BorderColor = System.Drawing.SystemColors.ControlDarkDark;
            this.rectSearchBackground.CornerRadius = 8;
            this.rectSearchBackground.FillColor = System.Drawing.Color.White;
            this.rectSearchBackground.FillGradientColor = System.Drawing.Color.White;
            this.rectSearchBackground.Location = new System.Drawing.Point(4, 1);
            this.rectSearchBackground.Name = "rectSearchBackground";
            this.rectSearchBackground.Size = new System.Drawing.Size(247, 20);
            // 
            // gbDetails
            // 
            this.gbDetails.BackColor = System.Drawing.SystemColors.Control;
            this.gbDetails.Controls.Add(this.pnlHelp);
            this.gbDetails.Controls.Add(this.lblActionName);
            this.gbDetails.Controls.Add(this.btnRunAction);
            this.gbDetails.Controls.Add(this.tbActionDescription);
            this.gbDetails.Controls.Add(this.pbActionProgress);
            this.gbDetails.Controls.Add(this.lblResult);
            this.gbDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbDetails.Location = new System.Drawing.Point(0, 0);
            this.gbDetails.MinimumSize = new System.Drawing.Size(490, 0);
            this.gbDetails.Name = "gbDetails";
            this.gbDetails.Size = new System.Drawing.Size(506, 272);
            this.gbDetails.TabIndex = 1;
            this.gbDetails.TabStop = false;
            this.gbDetails.Text = "Details";
            // 
            // pnlHelp
            // 
            this.pnlHelp.Controls.Add(this.label4);
            this.pnlHelp.Controls.Add(this.label1);
            this.pnlHelp.Location = new System.Drawing.Point(2, 48);
            this.pnlHelp.Name = "pnlHelp";
            this.pnlHelp.Size = new System.Drawing.Size(503, 196);
            this.pnlHelp.TabIndex = 7;
            this.pnlHelp.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(5, 17);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(485, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "Check the desired actions from the list and press the “Run Checked Actions” button in the bottom-left.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(3, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(163, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "To run actions from the list:";
            // 
            // lblActionName
            // 
            this.lblActionName.AutoSize = true;
            this.lblActionName.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblActionName.Location = new System.Drawing.Point(3, 12);
            this.lblActionName.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.lblActionName.Name = "lblActionName";
            this.lblActionName.Size = new System.Drawing.Size(188, 17);
            this.lblActionName.TabIndex = 1;
            this.lblActionName.Text = "Please Choose an action";
            // 
            // btnRunAction
            // 
            this.btnRunAction.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnRunAction.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRunAction.Location = new System.Drawing.Point(378, 9);
            this.btnRunAction.Name = "btnRunAction";
            this.btnRunAction.Size = new System.Drawing.Size(125, 23);
            this.btnRunAction.TabIndex = 5;
            this.btnRunAction.Text = "Run Highlighted Action";
            this.btnRunAction.UseVisualStyleBackColor = false;
            this.btnRunAction.Visible = false;
            this.btnRunAction.EnabledChanged += new System.EventHandler(this.btnRunAction_EnabledChanged);
            this.btnRunAction.Click += new System.EventHandler(this.btnRunAction_Click);
            // 
            // tbActionDescription
            // 
            this.tbActionDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbActionDescription.BackColor = System.Drawing.SystemColors.Control;
            this.tbActionDescription.Location = new System.Drawing.Point(8, 48);
            this.tbActionDescription.Name = "tbActionDescription";
            this.tbActionDescription.Size = new System.Drawing.Size(494, 196);
            this.tbActionDescription.TabIndex = 2;
            // 
            // pbActionProgress
            // 
            this.pbActionProgress.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pbActionProgress.Location = new System.Drawing.Point(3, 246);
            this.pbActionProgress.Name = "pbActionProgress";
            this.pbActionProgress.Size = new System.Drawing.Size(500, 23);
            this.pbActionProgress.TabIndex = 0;
            // 
            // lblResult
            // 
            this.lblResult.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblResult.AutoSize = true;
            this.lblResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblResult.Location = new System.Drawing.Point(7, 30);
            this.lblResult.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(0, 13);
            this.lblResult.TabIndex = 6;
            this.lblResult.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // gbConsole
            // 
            this.gbConsole.AutoSize = true;
            this.gbConsole.BackColor = System.Drawing.SystemColors.Control;
            this.gbConsole.Controls.Add(this.panel1);
            this.gbConsole.Controls.Add(this.rtbConsole);
            this.gbConsole.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbConsole.Location = new System.Drawing.Point(0, 0);
            this.gbConsole.Name = "gbConsole";
            this.gbConsole.Size = new System.Drawing.Size(506, 251);
            this.gbConsole.TabIndex = 2;
            this.gbConsole.TabStop = false;
            this.gbConsole.Text = "Console";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnSendLog);
            this.panel1.Controls.Add(this.btnClearLog);
            this.panel1.Controls.Add(this.btnSaveLog);
            this.panel1.Controls.Add(this.btnCopyLog);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(3, 222);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(500, 26);
            this.panel1.TabIndex = 9;
            // 
            // btnSendLog
            // 
            this.btnSendLog.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnSendLog.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnSendLog.Location = new System.Drawing.Point(406, 3);
            this.btnSendLog.Name = "btnSendLog";
            this.btnSendLog.Size = new System.Drawing.Size(91, 23);
            this.btnSendLog.TabIndex = 5;
            this.btnSendLog.Text = "Send Log";
            this.btnSendLog.UseVisualStyleBackColor = false;
            this.btnSendLog.EnabledChanged += new System.EventHandler(this.btnSendLog_EnabledChanged);
            this.btnSendLog.Click += new System.EventHandler(this.btnSendLog_Click);
            // 
            // btnClearLog
            // 
            this.btnClearLog.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnClearLog.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnClearLog.Location = new System.Drawing.Point(220, 3);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.Size = new System.Drawing.Size(91, 23);
            this.btnClearLog.TabIndex = 8;
            this.btnClearLog.Text = "Clear Log";
            this.btnClearLog.UseVisualStyleBackColor = false;
            this.btnClearLog.EnabledChanged += new System.EventHandler(this.btnClearLog_EnabledChanged);
            this.btnClearLog.Click += new System.EventHandler(this.btnClearLog_Click);
            // 
            // btnSaveLog
            // 
            this.btnSaveLog.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnSaveLog.Enabled = false;
            this.btnSaveLog.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnSaveLog.Location = new System.Drawing.Point(127, 3);
            this.btnSaveLog.Name = "btnSaveLog";
            this.btnSaveLog.Size = new System.Drawing.Size(91, 23);
            this.btnSaveLog.TabIndex = 6;
            this.btnSaveLog.Text = "Email Log";
            this.btnSaveLog.UseVisualStyleBackColor = false;
            this.btnSaveLog.Visible = false;
            this.btnSaveLog.EnabledChanged += new System.EventHandler(this.btnSaveLog_EnabledChanged);
            this.btnSaveLog.Click += new System.EventHandler(this.btnEmailLog_Click);
            // 
            // btnCopyLog
            // 
            this.btnCopyLog.BackColor = System.Drawing.Color.LightSteelBlue;
            this.btnCopyLog.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnCopyLog.Location = new System.Drawing.Point(313, 3);
            this.btnCopyLog.Name = "btnCopyLog";
            this.btnCopyLog.Size = new System.Drawing.Size(91, 23);
            this.btnCopyLog.TabIndex = 7;
            this.btnCopyLog.Text = "Copy Log";
            this.btnCopyLog.UseVisualStyleBackColor = false;
            this.btnCopyLog.EnabledChanged += new System.EventHandler(this.btnCopyLog_EnabledChanged);
            this.btnCopyLog.Click += new System.EventHandler(this.btnCopyLog_Click);
            // 
            // rtbConsole
            // 
            this.rtbConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbConsole.BackColor = System.Drawing.SystemColors.Window;
            this.rtbConsole.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtbConsole.Location = new System.Drawing.Point(3, 17);
            this.rtbConsole.Name = "rtbConsole";
            this.rtbConsole.ReadOnly = true;
            this.rtbConsole.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.rtbConsole.Size = new System.Drawing.Size(500, 209);
            this.rtbConsole.TabIndex = 0;
            this.rtbConsole.Text = "";
            // 
            // pnlRightPanel
            // 
            this.pnlRightPanel.Controls.Add(this.splitContainer1);
            this.pnlRightPanel.Location = new System.Drawing.Point(277, 12);
            this.pnlRightPanel.Name = "pnlRightPanel";
            this.pnlRightPanel.Size = new System.Drawing.Size(506, 525);
            this.pnlRightPanel.TabIndex = 3;
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.Color.Gray;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.gbDetails);
            this.splitContainer1.Panel1MinSize = 100;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.gbConsole);
            this.splitContainer1.Panel2MinSize = 40;
            this.splitContainer1.Size = new System.Drawing.Size(506, 525);
            this.splitContainer1.SplitterDistance = 272;
            this.splitContainer1.SplitterWidth = 2;
            this.splitContainer1.TabIndex = 0;
            // 
            // lblVersion
            // 
            this.lblVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblVersion.Location = new System.Drawing.Point(12, 546);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(49, 13);
            this.lblVersion.TabIndex = 4;
            this.lblVersion.Text = "Version";
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblCopyRight
            // 
            this.lblCopyRight.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCopyRight.AutoSize = true;
            this.lblCopyRight.Location = new System.Drawing.Point(503, 546);
            this.lblCopyRight.Name = "lblCopyRight";
            this.lblCopyRight.Size = new System.Drawing.Size(51, 13);
            this.lblCopyRight.TabIndex = 5;
            this.lblCopyRight.Text = "Copyright";
            this.lblCopyRight.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // imgHelp
            // 
            this.imgHelp.Cursor = System.Windows.Forms.Cursors.Help;
            this.imgHelp.Image = global::MELDEMEX.Properties.Resources.help;
            this.imgHelp.Location = new System.Drawing.Point(772, 1);
            this.imgHelp.Name = "imgHelp";
            this.imgHelp.Size = new System.Drawing.Size(17, 17);
            this.imgHelp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.imgHelp.TabIndex = 6;
            this.imgHelp.TabStop = false;
            this.imgHelp.Click += new System.EventHandler(this.imgHelp_Click);
            // 
            // MELDEMEXForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(790, 568);
            this.Controls.Add(this.imgHelp);
            this.Controls.Add(this.lblCopyRight);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.gbActions);
            this.Controls.Add(this.pnlRightPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(800, 600);
            this.MinimumSize = new System.Drawing.Size(800, 600);
            this.Name = "MELDEMEXForm";
            this.Text = "MELDEMEXForm";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MELDEMEXForm_FormClosed);
            this.Load += new System.EventHandler(this.MELDEMEXForm_Load);
            this.Shown += new System.EventHandler(this.MELDEMEXForm_Shown);
            this.gbActions.ResumeLayout(false);
            this.gbActions.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbSearchIcon)).EndInit();
            this.gbDetails.ResumeLayout(false);
            this.gbDetails.PerformLayout();
            this.pnlHelp.ResumeLayout(false);
            this.pnlHelp.PerformLayout();
            this.gbConsole.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.pnlRightPanel.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgHelp)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox gbActions;
        /// <summary>
        /// Shows either InitialTree's own nodes, the FilteredTree clones, a batch node or the
        /// hidden section, depending on the search text.
        /// </summary>
        private System.Windows.Forms.TreeView tvActions;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer1;
        private Microsoft.VisualBasic.PowerPacks.RectangleShape rectSearchBackground;
        private System.Windows.Forms.GroupBox gbDetails;
        private System.Windows.Forms.GroupBox gbConsole;
        /// <summary>
        /// Also shows "Disabled" while a run is in progress; TextChanged skips that exact text.
        /// </summary>
        private System.Windows.Forms.TextBox tbSearch;
        private System.Windows.Forms.PictureBox pbSearchIcon;
        private System.Windows.Forms.Button btnRunSelected;
        private System.Windows.Forms.ProgressBar pbActionProgress;
        private System.Windows.Forms.Panel pnlRightPanel;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Button btnRunAction;
        private System.Windows.Forms.RichTextBox rtbConsole;
        private System.Windows.Forms.Button btnClearLog;
        private System.Windows.Forms.Button btnCopyLog;
        private System.Windows.Forms.Button btnSaveLog;
        private System.Windows.Forms.Button btnSendLog;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lblActionName;
        private System.Windows.Forms.Label lblResult;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Label lblCopyRight;
        private System.Windows.Forms.Button btnDeselectAll;
        private System.Windows.Forms.PictureBox imgHelp;
        private System.Windows.Forms.Label tbActionDescription;
        private System.Windows.Forms.Panel pnlHelp;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label1;

    }
}
