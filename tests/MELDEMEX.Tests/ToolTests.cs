/*
 * Checks the registry helpers against a throwaway key under the current user's hive, the address
 * and port checks against a loopback listener, and how `Session.Run` turns an action that throws
 * or is refused into a `Result`. The registry test depends on its own order of steps: it clears
 * the key, then writes, reads, deletes values and finally deletes the key. Each later assertion
 * rests on what the earlier steps left behind.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using Microsoft.Win32;
using Xunit;

namespace MELDEMEX.Tests
{
    /// <summary>
    /// The rules that the actions rest on: registry paths, connection checks, and how an action
    /// ends.
    /// </summary>
    public class ToolTests
    {
        /// <summary>
        /// `Key` uses the short "HKCU" prefix while one read below uses "HKEY_CURRENT_USER", so
        /// both spellings must reach the same hive.
        /// </summary>
        private const string Key = @"HKCU\SOFTWARE\MELDEMEX.Tests";

        [Fact]
        public void RegistryPathsAcrossHivesAndMissingKeysAndValues()
        {
            // Deleting the tree first, with false so a missing key does not throw, lets the null
            // checks below hold on every run whatever an earlier run left.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\MELDEMEX.Tests", false);
            // A key that does not exist yields null both for a value and for its list of value
            // names.
            Assert.Null(RegistryTools.GetValue(Key, "a"));
            Assert.Null(RegistryTools.GetValueNames(Key));

            // The write and delete helpers take a logger, and one over a progress-reporting
            // `BackgroundWorker` is enough for them.
            RichTextLogger logger = new RichTextLogger(new BackgroundWorker { WorkerReportsProgress = true });
            // Writing under `Key\Sub` must create both keys, and the empty name sets the key's
            // default value.
            RegistryTools.SetValue(logger, Key + @"\Sub", "", "default");
            RegistryTools.SetValue(logger, Key, "a", 1, RegistryValueKind.DWord);
            RegistryTools.SetValue(logger, Key, "b", "two");
            Assert.Equal("default", RegistryTools.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\MELDEMEX.Tests\Sub", ""));
            // A DWord written as 1 is read back as the string "1".
            Assert.Equal("1", RegistryTools.GetValue(Key, "a"));
            Assert.Null(RegistryTools.GetValue(Key, "missing"));
            // "default" is only stored in the Sub key, so it shows up in the query text with true
            // and is absent with false.
            Assert.Contains("default", RegistryTools.Query(Key, true));
            Assert.DoesNotContain("default", RegistryTools.Query(Key, false));

            // "missing" does not exist; the call must still delete "a" and go on, leaving only
            // "b".
            RegistryTools.DeleteValues(logger, Key, new List<string> { "a", "missing" });
            Assert.Equal(new[] { "b" }, RegistryTools.GetValueNames(Key));
            RegistryTools.DeleteKey(logger, Key);
            // `DeleteKey` removes the key along with its Sub key, so opening it afterwards gives
            // null.
            Assert.Null(RegistryTools.GetKey(Key, false));
        }

        [Fact]
        public void ConnectionChecksTellAddressesAndOpenPorts()
        {
            // 256 is outside an octet's 0–255 range, and a host name is not accepted as an
            // address.
            Assert.True(TDT_PortPathTools.IsIPAddress("127.0.0.1", 0));
            Assert.False(TDT_PortPathTools.IsIPAddress("256.0.0.1", 0));
            Assert.False(TDT_PortPathTools.IsIPAddress("ac.dispatcher.example", 0));

            // Port 0 lets the system choose a free port, which is read back from `LocalEndpoint`
            // once the listener has started.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(TDT_PortPathTools.ConnectIP("127.0.0.1", open));
            Assert.True(MELDEMEXTools.TestConnection("localhost", open));
            listener.Stop();
            // Once the listener has stopped, nothing listens on the port, and the check must
            // return false rather than throw.
            Assert.False(TDT_PortPathTools.ConnectIP("127.0.0.1", open));
        }

        /// <summary>
        /// `Failing` records that its body ran and then throws, so a test can tell whether
        /// `perform` was reached.
        /// </summary>
        private sealed class Failing : ActionBase
        {
            public bool Performed;
            public Failing() : base("Failing", "") { }
            protected override Result perform(DoWorkEventArgs e)
            {
                Performed = true;
                throw new IOException("disk gone");
            }
        }

        [Fact]
        public void AnActionEndsWithAResultWhenItThrowsOrIsNotConfirmed()
        {
            StandIns.Install("--remove");
            using (Session session = new Session(answer: (form, text) => DialogResult.Cancel))
            {
                Failing failing = new Failing();
                // `Run` catches the `IOException` and returns Success false with the exception's
                // message as Status, and it also writes that message to the console.
                Result thrown = session.Run(failing);
                Assert.False(thrown.Success);
                Assert.Equal("disk gone", thrown.Status);
                Assert.Contains("disk gone", session.Console.Text);

                Failing refused = new Failing();
                // When `ConfirmRun` returns a result, `Run` hands that result back and `perform`
                // is never called.
                refused.ConfirmRun = () => new Result { Success = false, Status = "User Cancelled" };
                Assert.Equal("User Cancelled", session.Run(refused).Status);
                Assert.False(refused.Performed);
            }
        }
    }
}
