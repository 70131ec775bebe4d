/*
 * Drives the main window through a `Session`, after `StandIns.Install` has prepared the settings
 * that start-up reads, so every test installs before it opens a session. The tests reach private
 * controls by name through `Field`, call private click handlers through `Call`, and read each
 * dialog's text from `Dialogs`. The `answer` callback, which can be swapped later through
 * `Answer`, decides how every dialog or prompt is closed. `Sections` gives the texts of the tree's
 * top-level nodes, and most assertions check start-up, search, checking and runs through it.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MELDEMEX.Tests
{
    /// <summary>
    /// The main window: start-up, search, selection, checks, runs and the console.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Only top-level texts are read, and during a search these are the found actions
        /// themselves rather than sections.
        /// </summary>
        private static string[] Sections(Session session) => session.Field<TreeView>("tvActions").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();

        [Fact]
        public void StartupWithInstallShowsUserAndSerialAndWholeTree()
        {
            StandIns.Install();
            using (Session session = new Session())
            {
                // The title joins the user and serial read from the installed settings with " - ".
                Assert.Equal("CyveLia Troubleshooting Utility - USER - SERIAL", session.Form.Text);
                // With the settings loaded, all six sections appear in this order.
                Assert.Equal(new[] { "Connectivity", "CyveLia", "Office Integration", "CyveLia Troubleshooting", "Computer", "Advanced" }, Sections(session));
                Assert.Contains("Successfully Loaded", session.Console.Text);
                Assert.Equal(StandIns.UserDir, Program.Variables["CyveLiaDir"]);
                Assert.Equal("1.0", Program.Variables["version"]);
                Assert.Equal(3, Program.DispatcherList.Count);
                // At least one file permission check must have a valid path.
                Assert.Contains(Program.PermissionChecks[Classes.ItemTypes.file], item => item.HasValidPath());
                // Start-up writes its log file into a MELDEMEX folder under the cache directory.
                Assert.True(File.Exists(Path.Combine(StandIns.CacheDir, "MELDEMEX", "MELDEMEX_Log.txt")));
            }
        }

        [Fact]
        public void StartupWithoutInstallOffersOnlyConnectivity()
        {
            StandIns.Install("--remove");
            using (Session session = new Session(answer: (form, text) => DialogResult.Cancel))
            {
                // Without settings, start-up falls back to a limited mode that loads only
                // Connectivity, says so in a dialog, and puts the missing-settings text in the
                // title.
                Assert.True(Program.IsLimitedMode);
                Assert.Equal(new[] { "Connectivity" }, Sections(session));
                Assert.Contains(session.Dialogs, d => d.Contains("unable to load CyveLia's settings"));
                Assert.Equal("CyveLia Troubleshooting Utility - No Cyvelia Username or Serial found.", session.Form.Text);
            }
        }

        [Fact]
        public void MissingSerialIsAskedForUntilGiven()
        {
            // "--no-serial" leaves out the serial, so start-up asks for it through
            // `CredentialsPrompt`; every other dialog is answered OK.
            StandIns.Install("--no-serial");
            int prompts = 0;
            using (Session session = new Session(answer: (form, text) =>
                {
                    if (!(form is Prompts.CredentialsPrompt)) return DialogResult.OK;
                    // The first answer leaves the serial empty, so the prompt comes again.
                    form.Controls.Find("tbSerial", false)[0].Text = ++prompts == 1 ? "" : "ab12";
                    return DialogResult.OK;
                }))
            {
                // Two prompts are shown, because the empty answer is refused and the second answer
                // is taken.
                Assert.Equal(2, prompts);
                // The title shows the serial in upper case, while `Variables` keeps it as it was
                // typed.
                Assert.Equal("CyveLia Troubleshooting Utility - USER - AB12", session.Form.Text);
                Assert.Equal("ab12", Program.Variables["SERIAL"]);
            }
        }

        [Fact]
        public void SearchFiltersTheTreeAndHiddenAddsResetOnlineComponents()
        {
            StandIns.Install();
            using (Session session = new Session())
            {
                TextBox search = session.Field<TextBox>("tbSearch");
                // The search replaces the sections with the matching actions as top-level nodes,
                // and "msxml" finds an action named "MSXML", so matching ignores case.
                search.Text = "msxml";
                Assert.Equal(new[] { "Register MSXML DLL Files" }, Sections(session));
                // A found action that is checked is the one action that Run Checked Actions offers.
                session.Field<TreeView>("tvActions").Nodes[0].Checked = true;
                Assert.True(session.Field<Button>("btnRunSelected").Enabled);
                // Answering No to the confirmation stops the run; the dialog lists each queued
                // action on its own bullet line.
                session.Answer = (form, text) => DialogResult.No;
                session.Call("btnRunSelected_Click", null, null);
                Assert.Equal("The following actions are queued to run:\n    • Register MSXML DLL Files\n\nDo you wish to continue?", session.Dialogs.Single());
                search.Text = "";
                // Clearing the search brings back the six sections.
                Assert.Equal(6, Sections(session).Length);
                // Typing "hidden", then "hidden " and then clearing the box adds a seventh,
                // "Hidden" section holding "Reset OnlineComponents".
                search.Text = "hidden";
                search.Text = "hidden ";
                search.Text = "";
                Assert.Equal(7, Sections(session).Length);
                Assert.Equal("Hidden", Sections(session).Last());
                Assert.Equal("Reset OnlineComponents", session.Node("Hidden").Nodes[0].Text);
            }
        }

        [Fact]
        public void SelectingAndCheckingNodes()
        {
            StandIns.Install();
            using (Session session = new Session())
            {
                TreeView tree = session.Field<TreeView>("tvActions");
                tree.SelectedNode = session.Node("Disable Load all RealTime Applets");
                // Selecting a node shows the action's current state in `lblResult` and its
                // description in `tbActionDescription`.
                Assert.Equal("Flag is currently: Enabled", session.Field<Label>("lblResult").Text);
                Assert.StartsWith("Disables the setting", session.Field<Label>("tbActionDescription").Text);

                // Checking a section checks each of its children, and Deselect All clears them
                // again.
                session.Node("Connectivity").Checked = true;
                Assert.All(session.Node("Connectivity").Nodes.Cast<TreeNode>(), n => Assert.True(n.Checked));
                session.Call("btnDeselectAll_Click", null, null);
                Assert.False(session.Node("Test CyveLia AC/RT Connectivity").Checked);
            }
        }

        [Fact]
        public void RunCheckedActionsAsksThenRunsThemInTurn()
        {
            StandIns.Install();
            using (Session session = new Session())
            {
                session.Node("Reset MarqueeSettings.ini").Checked = true;
                session.Node("Reset OnlineComponents MSIs").Checked = true;
                // No answer callback is given, yet the run goes ahead, so the confirmation is
                // accepted here.
                session.Call("btnRunSelected_Click", null, null);
                // The run goes on while messages are pumped, and the tree being enabled again
                // marks its end.
                session.PumpUntil(() => session.Field<TreeView>("tvActions").Enabled);
                Assert.Contains(session.Dialogs, d => d.StartsWith("The following actions are queued to run:"));
                Assert.Contains("Successfully reset MarqueeSettings.ini", session.Console.Text);
                // The second action's name appears after the first action's success message, so
                // the two actions run one after the other.
                Assert.True(session.Console.Text.IndexOf("Reset OnlineComponents MSIs") > session.Console.Text.IndexOf("Successfully reset MarqueeSettings.ini"));
                Assert.Equal(3, session.Field<System.Collections.IList>("ActionHistory").Count); // the start-up load and the two

                session.Call("btnClearLog_Click", null, null);
                // Clear Log empties the console entirely.
                Assert.Equal("", session.Console.Text);
                // The first message of a cleared console is aligned too.
                Assert.EndsWith("Done", Core.RichTextLogger.Align_Right("Done", session.Console, System.Drawing.FontStyle.Bold));
                // Centering, like right alignment, must keep the text on an empty console.
                Assert.EndsWith("Done", Core.RichTextLogger.Align_Center("Done", session.Console, System.Drawing.FontStyle.Bold));
            }
        }

        [Fact]
        public void CopyLogPutsTheWholeConsoleOnTheClipboardAndKeepsTheSelection()
        {
            StandIns.Install();
            using (Session session = new Session())
            {
                // Clearing the clipboard first means the equality below can only hold if the copy
                // happened.
                Clipboard.Clear();
                Button copyLog = session.Field<Button>("btnCopyLog");
                copyLog.PerformClick();
                Assert.Equal(session.Console.Text, Clipboard.GetText());
                // After a copy with part of the text selected, that selection must still start at
                // 3 with length 5.
                session.Console.Select(3, 5);
                copyLog.PerformClick();
                Assert.Equal(3, session.Console.SelectionStart);
                Assert.Equal(5, session.Console.SelectionLength);
            }
        }
    }
}
