/*
 * Defines an action whose perform reports success without doing any work, plus a helper that reads
 * the VideoProcessor property of each Win32_VideoController found through WMI.
 */
using System.ComponentModel;
using System.Management;
using MELDEMEX.Core;

namespace MELDEMEX.Actions.Computer {
    class VideoCardsettings : ActionBase {

        protected override Result perform(DoWorkEventArgs e) {
            Result result = new Result();
            result.Success = true;

            return result;
        }

        private void findVideoCardSettings() {
            ManagementObjectSearcher mosSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
            string videoProcessor = string.Empty;

            // With several controllers, each one overwrites videoProcessor, so the final value
            // belongs to the last one the query returns.
            foreach (ManagementObject moVideo in mosSearcher.Get()) {
                foreach (PropertyData pData in moVideo.Properties) {
                    if (pData.Name == "VideoProcessor") {
                        videoProcessor = pData.Value.ToString();
                    }
                }
            }
           
        }


    }

}
