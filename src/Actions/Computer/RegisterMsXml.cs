/*
 * Registers msxml3.dll and then msxml4.dll through WindowsTools.RegisterDll, and reports one
 * combined status.
 */
using System.ComponentModel;
using System;
using MELDEMEX.Core;
using MELDEMEX.Tools;

namespace MELDEMEX.Actions.Computer
{
    class RegisterMsXml : ActionBase
    {
        #region Constructors

        public RegisterMsXml() : base("Register MSXML DLL Files", "Registers the Microsoft XML Core Services DLLs with Windows. (Admin rights are required to perform this task)")
        {
        }
        #endregion
        protected override Result perform(DoWorkEventArgs e)
        {
            RichLogger.Info("Registering msxml3.dll, msxml4.dll...", true, TextPosition.Left);

            Result result = new Result();
            string status;

            // Both registrations share one try, so an exception from the first skips the second;
            // an exception of any type becomes a failed result with an error line and is not
            // rethrown.
            try
            {
                WindowsTools.RegisterDll("msxml3.dll");
                WindowsTools.RegisterDll("msxml4.dll");

                RichLogger.Info("Finished registering DLL files", true, TextPosition.Left);
                status = "Registered MSXML files";
                result.Success = true;
            }
            catch (Exception)
            {
                status = "Error registering MSXML files.";
                RichLogger.Error(status, true, TextPosition.Right);
                result.Success = false;
            }

            // Status is set on both paths, and progress is reported as complete either way.
            result.Status = status;

            Background.ReportProgress(100);
            return result;
        }
    }
}
