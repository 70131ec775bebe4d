/*
 * Exercises the troubleshooting actions in the main window's tree through Session. Each test lays
 * out the install again with StandIns.Install, opens a Session, takes an action from a tree node's
 * Tag by the node's text, and runs it to completion. It then checks the files, registry values,
 * console text, dialogs or certificate store the action changed. Install must come before the
 * Session, because the Session constructor shows the window and the window reads the install as it
 * loads. Some tests open a second Session to see what a fresh start reads, and others call the
 * form's private handlers to run whole wrappers or the Run Selected button.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;
using Xunit;

namespace MELDEMEX.Tests
{
    /// <summary>
    /// The actions of the tree, each run from its node against the stand-in install.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// The ini that the flag and reset tests read back after an action has rewritten it.
        /// </summary>
        private static string Ini => Path.Combine(StandIns.CacheDir, "OnlineWorkspace", "MarqueeSettings.ini");

        /// <summary>
        /// A node's Tag holds an ActionWrapper, and index 0 is taken as the node's action here; the
        /// Office tests read index 1 for their cleanup step instead.
        /// </summary>
        private static ActionBase Action(Session session, string node) => ((ActionWrapper)session.Node(node).Tag)[0];

        /// <summary>
        /// With servers null, the Session keeps every address at a loopback port where nothing
        /// listens; with answer null, every dialog is answered Yes.
        /// </summary>
        private static Session Start(StandIns servers = null, Func<Form, string, DialogResult> answer = null)
        {
            StandIns.Install();
            return new Session(servers, answer);
        }

        [Fact]
        public void CleanupUserDataRemovesWhatUserDataXmlListsAndLeavesTheRest()
        {
            using (Session session = Start())
            {
                // Only the action at index 0 is run, not the whole wrapper.
                Result result = session.Run(Action(session, "Cleanup CyveLia User Data"));
                // The action's Status is the failure message, so a failed run shows why it failed.
                Assert.True(result.Success, result.Status);
                // OnlineData and both Temp folders must be gone.
                Assert.False(Directory.Exists(Path.Combine(StandIns.CacheDir, "OnlineData")));
                Assert.False(Directory.Exists(Path.Combine(StandIns.CacheDir, "Temp")));
                Assert.False(Directory.Exists(Path.Combine(StandIns.UserDir, "Temp")));
                // The ini and OnlineComponents must survive, so a cleanup that deletes too much
                // fails here.
                Assert.True(File.Exists(Ini));
                Assert.True(Directory.Exists(Path.Combine(StandIns.CacheDir, "OnlineComponents")));
            }
        }

        [Fact]
        public void DisableLoadAllAppletsSetsTheFlagAndTheNextStartShowsIt()
        {
            using (Session session = Start())
            {
                Assert.True(session.Run(Action(session, "Disable Load all RealTime Applets")).Success);
                // The run writes Mode=0 into the ini that the next Session reads.
                Assert.Contains("LoadAllWorksheets Mode=0", File.ReadAllText(Ini));
            }
            // No Start here, so the ini written above is kept; the status is read from the
            // action's Result before any Run call, so it reflects the file as the window found it
            // on loading.
            using (Session session = new Session())
            {
                Assert.Equal("Flag is currently: Disabled", Action(session, "Disable Load all RealTime Applets").Result.Status);
            }
            // Only the line whose key is the flag is read and set.
            File.WriteAllText(Ini, "[Marquee]\n; LoadAllWorksheets Mode loads all applets\nOldLoadAllWorksheets Mode=1\nLoadAllWorksheets Mode=10\n");
            // The rewritten ini holds a comment and a similar key that also mention the flag's
            // text.
            using (Session session = new Session())
            {
                // The status shows the text after the exact key, so "LoadAllWorksheets Mode=10"
                // gives "=10", not a parsed number.
                Assert.Equal("Flag is currently: =10", Action(session, "Disable Load all RealTime Applets").Result.Status);
                Assert.True(session.Run(Action(session, "Disable Load all RealTime Applets")).Success);
                // Only the exact key's line changes to Mode=0; the comment and
                // OldLoadAllWorksheets lines stay unchanged and in order.
                Assert.Equal(new[] { "[Marquee]", "; LoadAllWorksheets Mode loads all applets", "OldLoadAllWorksheets Mode=1", "LoadAllWorksheets Mode=0" }, File.ReadAllLines(Ini));
            }
        }

        [Fact]
        public void ResetMarqueeSettingsKeepsOnlyTheMarqueeSectionsButBarState()
        {
            using (Session session = Start())
            {
                Assert.True(session.Run(Action(session, "Reset MarqueeSettings.ini")).Success);
                // The expected array is every surviving line, so any other section the install
                // wrote must be gone.
                Assert.Equal(new[] { "[Marquee]", "LoadAllWorksheets Mode=1", "Toolbar=1", "[MarqueeWatchList]", "Symbols=IBM,MSFT" }, File.ReadAllLines(Ini));
            }
        }

        [Fact]
        public void StartCyveLiaPassesItsArgumentsToTheClient()
        {
            // Clients launched by the actions add lines to this log; the test waits for two of
            // them.
            string log = Path.Combine(StandIns.Root, "Program", "client.log");
            using (Session session = Start())
            {
                // Deleted first so lines from earlier tests are not counted.
                File.Delete(log);
                Assert.True(session.Run(Action(session, "Start CyveLia with blank workspace")).Success);
                Assert.True(session.Run(Action(session, "Upload Diagnostic")).Success);
                // The launches finish after Run returns, so the test pumps until both lines exist.
                session.PumpUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
                string text = File.ReadAllText(log);
                Assert.Contains("Marquee.exe -blank", text);
                Assert.Contains("fdsw32.exe -senddiagnostic", text);
            }
        }

        [Fact]
        public void ResetOnlineComponentMsisEmptiesTheMsiFolders()
        {
            using (Session session = Start())
            {
                Assert.True(session.Run(Action(session, "Reset OnlineComponents MSIs")).Success);
                // The Msi folder is removed under both the cache and the user folder.
                Assert.False(Directory.Exists(Path.Combine(StandIns.CacheDir, "OnlineComponents", "Msi")));
                Assert.False(Directory.Exists(Path.Combine(StandIns.UserDir, "OnlineComponents", "Msi")));
                // A file beside Msi stays, so only the Msi subfolder is removed.
                Assert.True(File.Exists(Path.Combine(StandIns.CacheDir, "OnlineComponents", "Overlay", "overlay.dat")));
            }
        }

        [Fact]
        public void HiddenResetOnlineComponentsRemovesTheOnlineComponentsFolders()
        {
            using (Session session = Start())
            {
                // Node uses First, so if no node with this text exists after the search text is
                // set, the lookup below throws.
                session.Field<TextBox>("tbSearch").Text = "hidden";
                Result result = session.Run(Action(session, "Reset OnlineComponents"));
                Assert.Equal("Successfully cleared OnlineComponents", result.Status);
                Assert.False(Directory.Exists(Path.Combine(StandIns.CacheDir, "OnlineComponents")));
                Assert.False(Directory.Exists(Path.Combine(StandIns.UserDir, "OnlineComponents")));
            }
        }

        [Fact]
        public void SetCacheFolderLocallyFinishesThroughItsOwnWorker()
        {
            using (Session session = Start())
            {
                // Mono has no WMI, so the locality check fails and the action ends as an error.
                Result result = session.Run(Action(session, "Set Cache Folder Locally"));
                // The action's own worker reports "Failed" once the locality check has thrown.
                Assert.Equal("Failed", result.Status);
                Assert.Contains("Error Accessing the Registry.", session.Console.Text);
                // The earlier dialog was answered Yes by the default Answer, which let the action
                // go on to the failing check.
                Assert.Contains(session.Dialogs, d => d == "CyveLia CACHE has previously been configured.");
            }
        }

        /// <summary>
        /// Each case gives the node, the Office application folder name and the backed-up file's
        /// path under that application's backup folder.
        /// </summary>
        [Theory]
        [InlineData("Cleanup Microsoft Excel", "Excel", "Excel14.xlb")]
        [InlineData("Cleanup Microsoft PowerPoint", "PowerPoint", "PPT14.pcb")]
        [InlineData("Cleanup Microsoft Word", "Word", "APPDATA/Normal.dotm")]
        [InlineData("Cleanup Microsoft Outlook", "Outlook", "outcmd.dat")]
        public void OfficeCleanupsRunAfterTheUserDataCleanup(string node, string app, string backup)
        {
            // Read only in the Excel case.
            string options = @"HKCU\Software\Microsoft\Office\14.0\Excel\Options";
            string log = Path.Combine(StandIns.Root, "Program", "client.log");
            using (Session session = Start())
            {
                File.Delete(log);
                ActionWrapper wrapper = (ActionWrapper)session.Node(node).Tag;
                // RunWrapper runs every action of the wrapper in order, as the window does; the
                // tree stays disabled until they finish.
                session.Call("RunWrapper", wrapper);
                // Allows 120 seconds, because the wrapper runs two actions.
                session.PumpUntil(() => session.Field<TreeView>("tvActions").Enabled, 120);
                string console = session.Console.Text;
                // Logging order proves the user-data cleanup ran first; if either text is missing,
                // IndexOf returns -1 and the check fails.
                Assert.True(console.IndexOf("Cleanup CyveLia User Data") < console.IndexOf(node));
                // Index 1 is the Office cleanup itself, and the console is shown if it failed.
                Assert.True(wrapper[1].Result.Success, console);
                Assert.Contains("No dependencies missing", console);
                // The application's Resiliency\DisabledItems key must be deleted.
                Assert.Null(RegistryTools.GetKey(@"HKCU\Software\Microsoft\Office\14.0\" + app + @"\Resiliency\DisabledItems", false));
                // Backups go into a temp folder named after the form's _folderTime field, with one
                // subfolder for each application.
                string backupFolder = Path.Combine(Path.GetTempPath(), "ALVATECOfficeAddInCleanUp " + session.Field<string>("_folderTime"), app);
                Assert.True(File.Exists(Path.Combine(backupFolder, backup)));
                // The original must be gone, for example Word: the backup is at
                // <backup>/Word/APPDATA/Normal.dotm and the removed file is
                // ApplicationData/Microsoft/Templates/Normal.dotm.
                Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", app == "Word" ? "Templates" : app, Path.GetFileName(backup))));
                if (app == "Excel")
                {
                    // OPEN1 is removed while OPEN keeps the ANALYS32.XLL add-in.
                    Assert.Null(RegistryTools.GetValue(options, "OPEN1"));
                    Assert.Contains("ANALYS32.XLL", RegistryTools.GetValue(options, "OPEN"));
                    Assert.True(File.Exists(Path.Combine(backupFolder, "XLSTART", "Book.xlt")));
                    // The Excel cleanup ends by launching fdswFixExcel.exe, which the test waits
                    // to see in the client log.
                    session.PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("fdswFixExcel.exe"));
                }
            }
        }

        [Fact]
        public void ExcelCleanupWithALegacyLinkAndNoSetupProgramSaysItCannotRepairExcel()
        {
            string legacy = Path.Combine(StandIns.Root, "ExcelConnect");
            using (Session session = Start())
            {
                // An empty ExcelConnectLink.exe is enough for the legacy link to be found.
                Directory.CreateDirectory(legacy);
                File.WriteAllText(Path.Combine(legacy, "ExcelConnectLink.exe"), "");
                File.Delete(Path.Combine(StandIns.Root, "Program", "fdswFixExcel.exe"));
                // Set after Start, because the Session constructor clears Program.Variables.
                Program.Variables["EC1Dir"] = legacy;
                // Runs index 1 alone, skipping the user-data step.
                Result result = session.Run(((ActionWrapper)session.Node("Cleanup Microsoft Excel").Tag)[1]);
                // The action still succeeds; the failed repair shows only in the console.
                Assert.True(result.Success, result.Status);
                Assert.Contains("Could NOT repair Excel", session.Console.Text);
            }
        }

        [Fact]
        public void ExcelHotfixAsksFirstAndSetsTheHotfixOnYes()
        {
            string options = @"HKCU\Software\Microsoft\Office\14.0\Excel\Options";
            bool yes = false;
            // The lambda reads the captured yes at each dialog, so the hotfix question is answered
            // No until yes is set and Yes afterwards; every other dialog gets Yes.
            using (Session session = Start(answer: (form, text) => !text.Contains("automation hotfix?") || yes ? DialogResult.Yes : DialogResult.No))
            {
                // Declined while it waits behind another checked action: asked once, left unset.
                session.Node("Reset Smart Precedents\\Dependents").Checked = true;
                session.Node("Set Excel Automation Hotfix").Checked = true;
                // Invoked with null sender and arguments, as the button would be, to run every
                // checked node.
                session.Call("btnRunSelected_Click", null, null);
                session.PumpUntil(() => session.Field<TreeView>("tvActions").Enabled);
                // Exactly one dialog asks the hotfix question, so declining does not ask again.
                Assert.Single(session.Dialogs, d => d.Contains("automation hotfix?"));
                ActionBase hotfix = Action(session, "Set Excel Automation Hotfix");
                // The declined action still gets a Result, marked as cancelled by the user.
                Assert.Equal("User Cancelled", hotfix.Result.Status);
                Assert.Null(RegistryTools.GetValue(options, "QFE_Jasper"));
                yes = true;
                // Run directly this time, so the question is answered Yes.
                Assert.Equal("Hotfix set for all detected versions.", session.Run(hotfix).Status);
                Assert.Equal("1", RegistryTools.GetValue(options, "QFE_Jasper"));
                Assert.Contains("Hotfix successfully set for this version.", session.Console.Text);
            }
        }

        [Fact]
        public void ResetDialogLocationsDeletesTheTraceFormValues()
        {
            using (Session session = Start())
            {
                string[] keys = { @"HKCU\SOFTWARE\CyveLia\RalroMex\XLink", @"HKCU\SOFTWARE\CyveLia\RalroMex\FastTrackXL" };
                // Precondition: the install wrote TraceFormsTop under both keys.
                Assert.All(keys, key => Assert.Contains("TraceFormsTop", RegistryTools.GetValueNames(key)));
                Assert.True(session.Run(Action(session, "Reset Smart Precedents\\Dependents")).Success);
                // Every value named with the TraceForms prefix must be gone, not only
                // TraceFormsTop.
                Assert.All(keys, key => Assert.DoesNotContain(RegistryTools.GetValueNames(key), name => name.StartsWith("TraceForms")));
            }
        }

        [Fact]
        public void RegisterMsXmlRunsThroughTheShell()
        {
            using (Session session = Start())
            {
                Assert.Equal("Registered MSXML files", session.Run(Action(session, "Register MSXML DLL Files")).Status);
                // The console message confirms the registration finished, not just that the status
                // was set.
                Assert.Contains("Finished registering DLL files", session.Console.Text);
            }
        }

        [Fact]
        public void DeadWindowCheckSaysWhenWindowsCannotBeEnumerated()
        {
            using (Session session = Start())
            {
                Result result = session.Run(Action(session, "Check for Dead Windows"));
                // Mono has no user32.dll: the action ends with the error of its first call.
                Assert.False(result.Success);
                // The status starts with the name of the call that failed.
                Assert.StartsWith("EnumWindows", result.Status);
                // The same error text is written to the console.
                Assert.Contains(result.Status, session.Console.Text);
            }
        }

        [Fact]
        public void FixHeapSizeLeavesARecommendedHeapAlone()
        {
            // Written before the Session starts, so the action finds this value when it runs.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\SubSystems"))
                key.SetValue("Windows", @"%SystemRoot%\system32\csrss.exe SharedSection=1024,10240,512 Windows=On");
            using (Session session = Start())
            {
                // The action is created directly rather than taken from a tree node.
                Assert.Equal("Desktop heap size already set", session.Run(new Actions.Computer.FixHeapSize()).Status);
            }
        }

        [Fact]
        public void InstallRequiredCertificatesAddsThePlaceholderRoot()
        {
            using (Session session = Start())
            {
                ActionBase install = Action(session, "Install Required Certificates");
                Assert.True(session.Run(install).Success);
                // The certificate store is opened read-only, only to check for the new root.
                X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Subject.Contains("CyveLia Placeholder Root"));
                store.Close();
                // A second run finds the root already in the store and reports that instead of
                // adding it again.
                Assert.Equal("Certificate already installed", session.Run(install).Status);
            }
        }

        [Fact]
        public void GdiLimitIsRaisedOnce()
        {
            using (Session session = Start())
            {
                ActionBase gdi = Action(session, "Increase GDI Object Limit");
                Assert.Equal("GDI object limit raised", session.Run(gdi).Status);
                // The quota is read back as the string "15000".
                Assert.Equal("15000", RegistryTools.GetValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", "GDIProcessHandleQuota"));
                // A second run only reports the value it found.
                Assert.Equal("GDI object limit is already 15000", session.Run(gdi).Status);
            }
        }

        [Fact]
        public void AdobeProtectedModeIsTurnedOffOnceAndMissingReaderIsReported()
        {
            using (Session session = Start())
            {
                ActionBase adobe = Action(session, "Disable Adobe Reader Protected Mode");
                Assert.Equal("Protected Mode turned off", session.Run(adobe).Status);
                Assert.Equal("0", RegistryTools.GetValue(@"HKCU\Software\Adobe\Acrobat Reader\11.0\Privileged", "bProtectedMode"));
                // The second run finds the value at 0 and leaves it.
                Assert.Equal("Protected Mode already off", session.Run(adobe).Status);
                // Removes the Reader key tree so the action sees no Reader installed.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe\Acrobat Reader");
                Result none = session.Run(adobe);
                // A missing Reader still counts as success.
                Assert.True(none.Success);
                Assert.Equal("Adobe Reader not installed", none.Status);
            }
        }
    }
}
