using System;
using System.Windows.Forms;

namespace MELDEMEX.Core
{
    // This static class can be referenced by actions to handle cross thread calls
    // The defined methods handle race conditions when the UI is busy
    public static class Invoker
    {
        // Alerts the user with a cross threaded message box.
        public static DialogResult Alert(String Message, 
            String Title = "", MessageBoxButtons Buttons = MessageBoxButtons.OK, MessageBoxIcon Icon = MessageBoxIcon.None)
        {
            // Owner may only be touched on its UI thread. Invoke runs the call there and blocks
            // this thread until the dialog closes, so the result can be returned.
            if (Program.Owner.InvokeRequired)
            {
                SetAlertCallback d = new SetAlertCallback(AlertCallback);
                return (DialogResult)Program.Owner.Invoke(d, new object[] { Message, Title, Buttons, Icon });
            }
            else
            {
                return AlertCallback(Message, Title, Buttons, Icon);
            }

        }

        private delegate DialogResult SetAlertCallback(String Message,
            String Title, MessageBoxButtons Buttons, MessageBoxIcon Icon);
        private static DialogResult AlertCallback(String Message,
            String Title, MessageBoxButtons Buttons, MessageBoxIcon Icon)
        {
            // Passing Owner as the parent keeps the message box modal over the main window.
            return MessageBox.Show(Program.Owner, Message, Title, Buttons, Icon);
        }

        // Show a form as a dialog from a separate thread
        public static DialogResult ShowDialog(Form DialogForm)
        {
            if (Program.Owner.InvokeRequired)
            {
                SetShowDialogCallback d = new SetShowDialogCallback(ShowDialogCallback);
                return (DialogResult)Program.Owner.Invoke(d, new object[] { DialogForm });
            }
            else
            {
                return ShowDialogCallback(DialogForm);
            }
        }

        private delegate DialogResult SetShowDialogCallback(Form DialogForm);
        private static DialogResult ShowDialogCallback(Form DialogForm)
        {
            // The dialog form is shown modally on the UI thread and parented to Owner.
            return DialogForm.ShowDialog(Program.Owner);
        }

        // Close running form
        public static void CloseForm()
        {
            if (Program.Owner.InvokeRequired)
            {
                CloseFormCallback d = new CloseFormCallback(CloseCallback);
                // The callback takes no parameters, so no argument array is passed.
                Program.Owner.Invoke(d, null);
            }
            else
            {
                CloseCallback();
            }
        }

        private delegate void CloseFormCallback();
        private static void CloseCallback()
        {
            // Closing always runs on the UI thread, so the main window's closing events fire there
            // too.
            Program.Owner.Close();
        }
    }
}
