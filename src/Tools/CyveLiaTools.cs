/*
 * Runs repair steps for the client software and writes progress to a RichTextLogger, with each
 * step's outcome right-aligned under its left-aligned heading. KillBackgroundProcesses stops a
 * fixed set of background processes one after another. ResetDispatcher and ResetSettings each
 * delegate a reset to CyveLiaClientTools and wrap the outcome in a Result, and ResetSettings first
 * waits until a conflicting process is gone.
 */
using System;
using System.Collections.Generic;
using System.Management;
using MELDEMEX.Core;
using MELDEMEX.Tools;
using System.Threading;

namespace MELDEMEX.Tools
{
    class CyveLiaTools
    {
        public static void KillBackgroundProcesses(RichTextLogger logger)
        {
            // Each call blocks until its process is gone or its retries run out, so the six
            // processes are handled strictly in this order.
            killProcess(logger, "ALVATECSafe");
            killProcess(logger, "ALVATECPipe");
            killProcess(logger, "ThirdPipeServices");
            killProcess(logger, "FDSOCFrameworkMon");
            killProcess(logger, "FDSOCMon");
            killProcess(logger, "ALVATECRealTime");
        }

        private static void killProcess(RichTextLogger logger, string processName)
        {
            bool hasTriedToKill = false;

            // There are at most five passes, with a 3000 ms pause after each pass that finds the
            // process open, so one process can take about 15 seconds. If it is still running after
            // the fifth pass, the method returns with no closing message.
            for (int i = 0; i < 5; ++i)
            {
                string message;
                if (WindowsTools.IsProcessOpen(processName))
                {
                    // The heading is logged only on the first detection; later passes just retry
                    // the kill.
                    if (!hasTriedToKill)
                    {
                        logger.Bold(string.Format("Detected {0}.exe, attempting to terminate", processName), true, TextPosition.Left);
                    }
                    hasTriedToKill = true;

                    if (!WindowsTools.KillProcess(processName))
                    {
                        message = string.Format("Unable to terminate {0}.exe", processName);
                        logger.Error(message, true, TextPosition.Right);
                    }
                }
                else
                {
                    // If the process was open on the first pass and gone on the second, this
                    // reports success; if it was never seen, the else branch reports that nothing
                    // was detected.
                    if (hasTriedToKill)
                    {
                        message = string.Format("Successfully terminated {0}.exe", processName);
                        logger.Success(message, true, TextPosition.Right);
                        return;
                    }
                    else
                    {
                        message = string.Format("{0}.exe not detected", processName);
                        logger.Success(message, true, TextPosition.Right);
                        return;
                    }
                }
                Thread.Sleep(3000);
            }
        }


        public static Result ResetDispatcher(RichTextLogger logger)
        {
            logger.Bold("Attempting to Reset Dispatcher.cfg", true, TextPosition.Left);

            string status;
            bool success;
            if (CyveLiaClientTools.ResetDispatcher())
            {
                status = "Successfully reset Dispatcher.cfg.";
                logger.Success(status, true, TextPosition.Right);
                success = true;
            }
            else
            {
                status = "Unable to reset Dispatcher.cfg";
                logger.Error(status, true, TextPosition.Right);
                success = false;
            }
            return new Result { Success = success, Status = status };
        }

        public static Result ResetSettings(RichTextLogger logger)
        {
            Dictionary<string, string> prohibitedProcesses = new Dictionary<string, string>();
            // From base version 2009.4 on, the process to wait for is named "CyveLia" instead of
            // "Marquee". The dictionary key stays "Marquee" either way.
            if (CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4"))
                prohibitedProcesses.Add("Marquee", "CyveLia");
            else
                prohibitedProcesses.Add("Marquee", "Marquee");

            // A null or failed wait result is handed straight back, so callers can receive null
            // and the reset is not attempted.
            Result result = WindowsTools.WaitForProhibitedProcess(logger, prohibitedProcesses);
            if (result == null || !result.Success)
                return result;

            logger.Bold("Attempting to Reset MarqueeSettings.ini", true, TextPosition.Left);
            string status;
            bool success;
            if (CyveLiaClientTools.ResetSettings())
            {
                status = "Successfully reset MarqueeSettings.ini";
                success = true;
                logger.Success(status, true, TextPosition.Right);
            }
            else
            {
                status = "Unable to reset MarqueeSettings.ini";
                success = false;
                logger.Error(status, true, TextPosition.Right);
            }
            return new Result { Success = success, Status = status };
        }
    }
}
