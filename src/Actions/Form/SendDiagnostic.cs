using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using System.Windows.Forms;
using System.IO;
using Ionic.Utils.Zip;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.Win32;
using System.Net;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace MELDEMEX.Actions.Form
{
    /// <summary>
    /// Reads the log4net file log, zips it in memory and uploads it. If the server rejects it, the
    /// zip is saved to the desktop instead.
    /// </summary>
    class SendDiagnostic: ActionBase
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ActionBase));
        public SendDiagnostic() : base("Send Log", "") { }

        /// <summary>
        /// Attempts to zip and send the log file
        /// </summary>
        /// 
        /// <param name="e">The arguments passed into the action when it is run</param>
        /// 
        /// <returns>A Result object detailing if and how it succeeded</returns>
        protected override Result perform(DoWorkEventArgs e)
        {
            Result result = new Result();
            RichLogger.Info("Attempting to read and zip log file...", true, TextPosition.Left);
            bool success = false;
            // The archive lives only in memory and touches disk only in the desktop fallback.
            MemoryStream zipStream = new MemoryStream();
            ZipFile zip = new ZipFile(zipStream);


            //Makes 3 attempts to read and zip the log file
            //attemps are separated due to possible I/O interuptions
            //If the log size is over a certain size, say 600 mb, then the I/O will always fail due to the stream being locked
            //(can be explained due to the amount of time zipping the log takes).
            try
            {
                //Stores the file into a string to be read
                string filename = MELDEMEXTools.GetLogFileName("FileAppender");

                // There is no log file to send when the file appender gives no file name.
                if (String.IsNullOrEmpty(filename))
                {
                    result.Status = "Unable to send diagnostic log.";
                    result.Success = false;
                    return result;
                }

                //Attempts to 3 times to read the log file into a string.  Throws an IO exception if the file can not be 
                //opened due to file locking (reading a 600mb file would always fail as its stream is locked).
                string[] tokens = Regex.Split(filename, @"[\\/]");
                // Up to three read attempts, about 1 ms apart. Any exception during an attempt
                // moves on to the next one.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        int lineCount = 0;
                        string data;
                        using (FileStream log = File.OpenRead(filename))
                        using (StreamReader sr = new StreamReader(log))
                        {
                            StringBuilder builder = new StringBuilder();
                            while ((data = sr.ReadLine()) != null)
                            {
                                builder.AppendLine(data);
                                lineCount++;
                            }
                            data = builder.ToString();
                        }

                        // Fewer than 4 lines counts as empty. This returns at once, with no retry.
                        if (lineCount < 4)
                        {
                            string message = "You can not upload an empty log file.";
                            RichLogger.Warn(message, true, TextPosition.Right);
                            result.Status = message;
                            result.Success = false;
                            Background.ReportProgress(100);
                            return result;
                        }
                        else
                        {
                            // The entry takes the log's bare file name, e.g. "C:\logs\meldemex.log"
                            // becomes "meldemex.log", and an empty directory puts it at the archive
                            // root.
                            zip.AddStringAsFile(data, tokens[tokens.Length - 1], string.Empty);
                            success = true;
                            break;
                        }
                    }
                    //If the file is locked because it was modifiying, then sleep briefly and try again
                    catch
                    {
                    }
                    // Reached only after a failed attempt, because success and the empty-log case
                    // both leave the loop first.
                    Thread.Sleep(1);
                }

                //If failed to read the log file
                if (!success)
                {
                    string message = "Failed to send log file to CyveLia (no such file found or zip failed).";
                    RichLogger.Error(message, true, TextPosition.Right);
                    result.Status = message;
                    result.Success = false;
                    Background.ReportProgress(100);
                    return result;
                }

                //Attempt to save zip file
                try
                {
                    // Writes the archive into zipStream, leaving the stream positioned at its end.
                    zip.Save();
                }
                catch
                {
                    string message = "Failed to save zipped log file.";
                    RichLogger.Error(message, true, TextPosition.Right);
                    result.Status = message;
                    result.Success = false;
                    Background.ReportProgress(100);
                    return result;
                }
                
                //Stream to upload
                zipStream.Position = 0;


                // Attempt to upload zipped logfile to CyveLia
                try
                {
                    CookieContainer cookies = new CookieContainer();
                    NameValueCollection nvc = new NameValueCollection();
                    nvc["Username"] = Program.Variables["USERNAME"];
                    nvc["Serial"] = Program.Variables["SERIAL"];
                    nvc["ReasonCode"] = "1.0";
                    nvc["ConfigFileVersion"] = Program.Variables["version"];
                    nvc["Source"] = "MELDEMEX";
                    nvc["Action"] = "Button Clicked";

                    string message = "Attempting to upload log file to CyveLia...";
                    RichLogger.Info(message, true, TextPosition.Left);

                    string zipName = "CyveLia_Troubleshooting_Log.zip";
                    string data = MELDEMEXTools.UploadFileStream(zipStream, zipName, Program.Variables["server"], "file", "application/zip", nvc, cookies);

                    Dictionary<string, string> retVal = new Dictionary<string, string>();
                    // The reply is expected as "key=value;key=value", e.g. "status=1;message=OK".
                    foreach (string entry in data.Split(";".ToArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Only the text between the first and second '=' is kept as the value. A
                        // part with no '=' throws.
                        retVal[entry.Split("=".ToArray())[0]] = entry.Split("=".ToArray())[1];    
                    }

                    // A reply without "message" or "status" throws here or below. That lands in
                    // the outer catch, and no desktop copy is saved.
                    message = string.Format("Result: {0}", retVal["message"]);

                    // Only a status of exactly "1" counts as an accepted upload.
                    success = retVal["status"] == "1";

                    if (success)
                    {
                        RichLogger.Success(message, true, TextPosition.Right);
                        result.Status = message;
                        result.Success = true;
                        Background.ReportProgress(100);
                        return result;
                    }
                    else
                    {
                        RichLogger.Error(message, true, TextPosition.Right);
                        RichLogger.Info("Attempting to save zipped log file to desktop...", true, TextPosition.Left);
                        // Saved under the same name used for the upload. An existing file with
                        // that name is replaced.
                        string savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), zipName);
                        try
                        {
                            using (FileStream file = new FileStream(savePath, FileMode.Create, System.IO.FileAccess.Write))
                            {
                                // WriteTo copies the whole buffer whatever the current Position
                                // is.
                                zipStream.WriteTo(file);
                                message = "Saved log file to desktop.";
                                RichLogger.Success(message, true, TextPosition.Right);
                                result.Status = message;
                                // A desktop copy is reported as success even though the upload was
                                // rejected.
                                result.Success = true;
                                Background.ReportProgress(100);
                                return result;
                            }
                        }
                        catch
                        {
                            message = "Failed to save log file to desktop.";
                            RichLogger.Error(message, true, TextPosition.Right);
                            result.Status = message;
                            result.Success = false;
                            Background.ReportProgress(100);
                            return result;
                        }
                    }
                }
                catch
                {
                    string message = "There was an error uploading your log file.";
                    RichLogger.Error(message, true, TextPosition.Right);
                    result.Status = message;
                    result.Success = false;
                    Background.ReportProgress(100);
                    return result;
                }
            }
            finally
            {
                //Dispose of the resources
                if (zip != null)
                {
                    zip.Dispose();
                }
                if (zipStream != null)
                {
                    zipStream.Dispose();
                }
            }
        }
    }
}
