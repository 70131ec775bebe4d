/*
 * Reads and rewrites the per-interface MTU values under the TCP/IP Interfaces registry key. The
 * constructor scans every interface to find the lowest MTU and fills the inherited Result with
 * that value as its status. Its success flag is true only when the lowest value is 1300 or less.
 * perform then writes 1300 to every interface through setNewMtu.
 */
using System.ComponentModel;
using MELDEMEX.Core;
using Microsoft.Win32;
using System.Security;
using MELDEMEX.Tools;

namespace MELDEMEX.Actions.Computer
{
    class SetMtu : ActionBase
    {
        #region Constructors

        public SetMtu() : base("Set MTU", "Sets a recommended MTU of 1300 on all network adapters. (Admin rights are required to perform this task)")
        {
            // Any exception during the scan, such as a missing key or a non-numeric MTU, is
            // swallowed; Result is only written after the loop, so a failure leaves it unchanged.
            try{
                // Starts above any real MTU so the first interface replaces it; with no interface
                // subkeys the status reads 20000 and success is false.
                int lowestMtu = 20000;

                using (RegistryKey interfaces = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces"))
                {
                    foreach (string guid in interfaces.GetSubKeyNames())
                    {
                        using (RegistryKey key = interfaces.OpenSubKey(guid))
                        {
                            if (key == null || key.GetValue("MTU") == null)
                            {
                                // An interface without an MTU value uses the 1500 default, which
                                // counts only when lower than the values seen before.
                                if (1500 < lowestMtu)
                                {
                                    lowestMtu = 1500;
                                }
                            }
                            else
                            {
                                int curMtu = int.Parse(key.GetValue("MTU").ToString());
                                if (curMtu < lowestMtu)
                                {
                                    lowestMtu = curMtu;
                                }
                            }
                        }
                    }
                }
                // Example: interfaces at 1500, at 1400 and one with no value give 1400, which is
                // above 1300, so success is false.
                if (lowestMtu > 1300)
                {
                    Result.Success = false;
                }
                else
                {
                    Result.Success = true;
                }
                Result.Status = string.Format("Lowest MTU: {0}", lowestMtu);
            }catch{}

        }
        #endregion
        protected override Result perform(DoWorkEventArgs e)
        {
            Result result = new Result();
            // Success starts false so the permission failure path reports failure without setting
            // it.
            result.Success = false;

            RichLogger.Bold("Setting MTU to 1300 on all adapters", true, TextPosition.Left);

            string status;

            // Only SecurityException is caught here; other registry errors propagate out of
            // perform.
            try
            {
                if (setNewMtu(1300))
                {
                    status = "MTU on all adapters successfully set to 1300";
                    RichLogger.Success(status, true, TextPosition.Right);
                    RichLogger.Bold("A reboot is required for changes to take effect", true, TextPosition.Left);
                    result.Success = true;
                }
                else
                {
                    status = "Unable to set MTU. See log for details.";
                }
            }
            catch (SecurityException)
            {
                status = "Insufficient Permissions";
                RichLogger.Error(status, true, TextPosition.Right);
            }

            result.Status = status;

            Background.ReportProgress(100);
            return result;
        }
        /// <summary>
        /// Opens each interface subkey for writing and sets MTU as a DWORD; it returns true once
        /// every subkey has been visited.
        /// </summary>
        private static bool setNewMtu(int size)
        {
            using (RegistryKey interfaces = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces"))
            {
                foreach (string guid in interfaces.GetSubKeyNames())
                {
                    using (RegistryKey key = interfaces.OpenSubKey(guid, true))
                    {
                        RegistryTools.SetValue(RichLogger, key, "MTU", size, RegistryValueKind.DWord);
                    }
                }
            }
            return true;
        }
    }
}
