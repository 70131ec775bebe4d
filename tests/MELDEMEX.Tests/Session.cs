using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MELDEMEX.Classes;
using MELDEMEX.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELDEMEX.Tests
{
    /// <summary>
    /// The stand-in install (stubs/client/install.sh) and the stand-in servers
    /// (stubs/servers/standin.py) on free loopback ports, as the start command uses them.
    /// </summary>
    sealed class StandIns : IDisposable
    {
        public static readonly string Top = FindTop();
        public static readonly string Work = "/tmp/meldemex-tests";
        public static readonly string Root = Path.Combine(Work, "install");
        public static string UserDir => Path.Combine(Root, "UserData") + "/";
        public static string CacheDir => Path.Combine(UserDir, "CACHE");

        public readonly int Http = FreePort(), Dispatcher1 = FreePort(), Dispatcher2 = FreePort(), Ac = FreePort(), Rt = FreePort();
        public readonly string State = Path.Combine(Work, "server-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public StandIns(params string[] options)
        {
            _server = Process.Start(new ProcessStartInfo("python3", string.Format(
                "\"{0}/stubs/servers/standin.py\" --state \"{1}\" --http {2} --dispatchers {3},{4} --ac {5} --ac-host 127.0.0.1 --rt {6} --lifetime 300 {7}",
                Top, State, Http, Dispatcher1, Dispatcher2, Ac, Rt, string.Join(" ", options)))
            { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            // A stand-in that could not start (a port taken) fails the test instead of hanging it.
            while ((line = _server.StandardOutput.ReadLine()) != "ready") Assert.NotNull(line);
        }

        public string Url(string path) => string.Format("http://127.0.0.1:{0}/{1}", Http, path);

        public string[] Reports => File.Exists(Path.Combine(State, "reports.jsonl")) ? File.ReadAllLines(Path.Combine(State, "reports.jsonl")) : new string[0];

        /// <summary>
        /// Points the program's settings at these servers.
        /// </summary>
        public void Use()
        {
            MELDEMEXSettings.Default["CentralDispatchers"] = Strings(Url("Dispatcher/").Replace(":" + Http, ":" + Dispatcher1), Url("Dispatcher/").Replace(":" + Http, ":" + Dispatcher2));
            MELDEMEXSettings.Default["DefaultCyveLiaList"] = Strings("127.0.0.1:" + Ac, "127.0.0.1:" + Rt);
            MELDEMEXSettings.Default["DataURL"] = Url("RT/DataStream.aspx");
        }

        public static StringCollection Strings(params string[] items)
        {
            StringCollection strings = new StringCollection();
            strings.AddRange(items);
            return strings;
        }

        public void Dispose()
        {
            if (!_server.HasExited) _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>
        /// Lays out the stand-in install again (options as install.sh takes them).
        /// </summary>
        public static void Install(params string[] options)
        {
            Run("bash", string.Format("\"{0}/stubs/client/install.sh\" \"{1}\" {2}", Top, Root, string.Join(" ", options)));
        }

        /// <summary>
        /// The stand-in's https certificate for the host names that the code reaches, made with
        /// openssl and trusted by Mono (cert-sync) as the start command does, in the tests' home.
        /// </summary>
        public static string Certificate()
        {
            string pem = Path.Combine(Work, "standin.pem"), crt = Path.Combine(Work, "standin.crt"), key = Path.Combine(Work, "standin.key");
            if (!File.Exists(pem))
            {
                Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=MELDEMEX-tests -addext subjectAltName=DNS:dispatcher.example,DNS:support.vendor.example,DNS:www.vendor.example -keyout \"{0}\" -out \"{1}\"", key, crt));
                File.WriteAllText(pem, File.ReadAllText(crt) + File.ReadAllText(key));
            }
            Run("cert-sync", string.Format("--quiet --user \"{0}\"", crt));
            return pem;
        }

        private static void Run(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindTop([System.Runtime.CompilerServices.CallerFilePath] string source = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));
        }
    }

    /// <summary>
    /// Opens the main window the way Program.Main does, pumps its messages on the test's thread
    /// and answers the dialogs it opens.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly MELDEMEXForm Form;
        public readonly List<string> Dialogs = new List<string>();
        private readonly System.Windows.Forms.Timer _closer = new System.Windows.Forms.Timer { Interval = 50 };

        /// <summary>
        /// Decides the answer to a dialog from its text; by default OK, Yes when asked.
        /// </summary>
        public Func<Form, string, DialogResult> Answer;

        /// <summary>
        /// The Windows environment that the start command gives the program.
        /// </summary>
        static Session()
        {
            Environment.SetEnvironmentVariable("WINDIR", Path.Combine(StandIns.Root, "Windows"));
            Environment.SetEnvironmentVariable("USERPROFILE", Path.Combine(StandIns.Root, "Profile"));
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Path.Combine(StandIns.Root, "AllUsers"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StandIns.Top, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        public Session(StandIns servers = null, Func<Form, string, DialogResult> answer = null)
        {
            Answer = answer ?? ((form, text) => DialogResult.Yes);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Reset();
            servers?.Use();
            Form = new MELDEMEXForm();
            _closer.Tick += (s, e) => AnswerDialogs();
            _closer.Start();
            Form.Show();
            PumpUntil(() => Form.Text.StartsWith("CyveLia Troubleshooting Utility"));
        }

        /// <summary>
        /// Program's state starts anew, as in a new process.
        /// </summary>
        public static void Reset()
        {
            Program.Variables.Clear();
            Program.DispatcherList.Clear();
            Program.MarqueeServers.Clear();
            Program.CyveLiaServers.Clear();
            Program.AppFiles.Clear();
            Program.CyveLiaSettings = new CyveLiaSettings();
            // Until a test starts the stand-ins, every address points at a loopback port where
            // nothing listens.
            string dead = "127.0.0.1:" + StandIns.FreePort();
            MELDEMEXSettings.Default["CentralDispatchers"] = StandIns.Strings("http://" + dead + "/Dispatcher/", "http://" + dead + "/Dispatcher/");
            MELDEMEXSettings.Default["DefaultCyveLiaList"] = StandIns.Strings(dead);
            MELDEMEXSettings.Default["DataURL"] = "http://" + dead + "/RT/DataStream.aspx";
        }

        private void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form == Form || !form.Modal || form.Tag as string == "answered") continue;
                FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                string text = message != null ? (string)message.GetValue(form) : form.Text;
                Dialogs.Add(text);
                form.Tag = "answered";
                // A dialog that keeps coming back is cancelled, so a test cannot hang on it.
                DialogResult answer = Dialogs.Count > 20 ? DialogResult.Cancel : Answer(form, text);
                if (message == null && answer == DialogResult.Yes) answer = DialogResult.OK;
                form.DialogResult = answer;
            }
        }

        public void PumpUntil(Func<bool> done, int seconds = 60)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out; dialogs: " + string.Join(" | ", Dialogs));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public T Field<T>(string name) => (T)typeof(MELDEMEXForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public void Call(string method, params object[] args) => typeof(MELDEMEXForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);

        public RichTextBox Console => Field<RichTextBox>("rtbConsole");

        public TreeNode Node(string text) => Field<TreeView>("tvActions").Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).First(n => n.Text == text);

        /// <summary>
        /// Runs an action as the window does, and returns its Result when it completes.
        /// </summary>
        public Result Run(ActionBase action)
        {
            Result result = null;
            action.CompletedAction += e => result = (Result)e.Result;
            action.Run(Console, Field<ProgressBar>("pbActionProgress"));
            PumpUntil(() => result != null, 90);
            return result;
        }

        public void Dispose()
        {
            _closer.Stop();
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
