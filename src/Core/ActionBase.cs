/*
 * Run writes a banner and asks ConfirmRun, then starts a BackgroundWorker whose DoWork calls the
 * subclass's perform and whose completion calls completedAction. Log lines travel from the worker
 * as progress reports with percentage -1 and a LogMessage, so the console is written in
 * progressChanged, never in perform; other percentages move the bar. completedAction stores the
 * Result, writes a separator and raises CompletedAction with that Result.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MELDEMEX.Core
{
    /// <summary>
    /// Base of every action. Run asks for confirmation, then runs perform on a background worker
    /// whose log messages (progress -1) go to the console and whose other progress moves the bar.
    /// </summary>
    internal abstract class ActionBase
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ActionBase));

        public delegate void CompletedActionHandler(RunWorkerCompletedEventArgs e);
        public delegate Result ConfirmRunDelegate();
        public delegate Result ControlThreadDelegate(DoWorkEventArgs e);

        public event CompletedActionHandler CompletedAction;

        /// <summary>
        /// Asked before the work starts; a failed Result completes the action with it.
        /// </summary>
        public ConfirmRunDelegate ConfirmRun;

        /// <summary>
        /// Set by an action that drives its own worker; it then calls completedAction itself.
        /// </summary>
        protected ControlThreadDelegate controlThread;

        /// <summary>
        /// Logger of the running action, writing through its worker.
        /// </summary>
        public static RichTextLogger RichLogger { get; set; }

        public BackgroundWorker Background;
        protected ProgressBar Bar;
        private RichTextBox _console;

        public bool canRunLimited;
        public string Name { get; set; }
        public string Description { get; set; }
        public bool isDisabled { get; set; }
        public Result Result { get; set; }

        protected ActionBase() : this(string.Empty, string.Empty)
        {
        }

        protected ActionBase(string name, string description)
        {
            Name = name;
            Description = description;
            Result = new Result();
        }

        public void Run(RichTextBox console, ProgressBar bar)
        {
            _console = console;
            Bar = bar;
            // Width and font are static on RichTextLogger and are copied from this console before
            // the banner is built.
            RichTextLogger.Width = console.Width;
            RichTextLogger.Font = console.Font;
            Write(new LogMessage(RichTextLogger.CreateBanner(Name), FontStyle.Bold, Color.Black, false));

            if (ConfirmRun != null)
            {
                Result confirmation = ConfirmRun();
                // A null confirmation counts as refusal. completedAction then gets null as its
                // result and keeps the action's previous Result, which starts as an empty new
                // Result.
                if (confirmation == null || !confirmation.Success)
                {
                    completedAction(this, new RunWorkerCompletedEventArgs(confirmation, null, false));
                    return;
                }
            }

            // A fresh worker is created on each run, so handlers from an earlier run are never
            // attached twice.
            Background = new BackgroundWorker();
            Background.WorkerReportsProgress = true;
            Background.WorkerSupportsCancellation = true;
            Background.ProgressChanged += progressChanged;
            // The static logger is replaced on every Run, so it belongs to the most recently
            // started action and must be set before perform or controlThread use it.
            RichLogger = new RichTextLogger(Background);

            if (controlThread != null)
            {
                // controlThread gets null instead of DoWorkEventArgs, and neither doWork nor
                // completedAction is attached, so ending the action is left to that delegate.
                controlThread(null);
                return;
            }

            Background.DoWork += doWork;
            Background.RunWorkerCompleted += completedAction;
            Background.RunWorkerAsync();
        }

        private void doWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Exceptions from perform are caught here, so completion normally arrives with
                // Error null and a failed Result that carries the message.
                e.Result = perform(e);
            }
            catch (Exception ex)
            {
                _logger.Error(Name + " failed.", ex);
                RichLogger.Error(ex.Message, true, TextPosition.Right);
                e.Result = new Result { Success = false, Status = ex.Message };
            }
        }

        private void progressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == -1)
            {
                LogMessage message = (LogMessage)e.UserState;
                message.FormatMessage(_console);
                Write(message);
            }
            else if (Bar != null)
            {
                // The value is clamped to the bar's range: with 0–100, a report of 120 shows 100
                // and -5 shows 0.
                Bar.Value = Math.Max(Bar.Minimum, Math.Min(Bar.Maximum, e.ProgressPercentage));
            }
        }

        private void Write(LogMessage message)
        {
            // The selection moves to the end with zero length, so the font and color apply only to
            // the appended text.
            _console.SelectionStart = _console.TextLength;
            _console.SelectionLength = 0;
            _console.SelectionFont = new Font(_console.Font, message.style);
            _console.SelectionColor = message.color;
            _console.AppendText(message.status);
            _console.ScrollToCaret();
        }

        /// <summary>
        /// Ends the action: keeps the Result it gave and raises CompletedAction with it.
        /// </summary>
        protected void completedAction(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is replaced only by a Result object from a run without error; otherwise the
            // earlier Result is passed on.
            if (e.Error == null && e.Result is Result)
            {
                Result = (Result)e.Result;
            }
            Write(new LogMessage(Environment.NewLine + RichTextLogger.CreateSeparator(), FontStyle.Regular, Color.Black, true));
            if (CompletedAction != null)
            {
                // Listeners get this action's Result, not the raw e.Result, along with the
                // original error and cancellation flag.
                CompletedAction(new RunWorkerCompletedEventArgs(Result, e.Error, e.Cancelled));
            }
        }

        protected abstract Result perform(DoWorkEventArgs e);
    }
}
