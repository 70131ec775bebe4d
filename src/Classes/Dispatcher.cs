/*
 * Holds one dispatcher entry (address prefix, display name, priority) and, through the static
 * Test, checks each entry of Program.DispatcherList over HTTP. Test requests each prefix plus
 * ConnTest.htm in list order, logs one styled line per attempt, and returns the dispatchers that
 * answered; priority plays no part in the test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MELDEMEX.Classes
{
    class Dispatcher
    {
        private string _dispatcherIP;
        private string _dispatcherName;
        private int _priority;

        public Dispatcher(string dispatcherIP, string dispatcherName, int priority)
        {
            DispatcherIP = dispatcherIP;
            DispatcherName = dispatcherName;
            Priority = priority;
        }

        /// <summary>
        /// Returns only the name, so list controls and string concatenation show the dispatcher by
        /// name; ToString(true) gives all three fields for logging.
        /// </summary>
        public override string ToString()
        {
            return DispatcherName;
        }

        public String ToString(bool debug)
        {
            if (debug)
                return "DispatcherIP=" + DispatcherIP + ", DispatcherName=" + DispatcherName + ", Priority=" + Priority;
            return ToString();
        }

        public string DispatcherIP
        {
            get { return _dispatcherIP; }
            set { _dispatcherIP = value; }
        }

        public string DispatcherName
        {
            get { return _dispatcherName; }
            set { _dispatcherName = value; }
        }

        public int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        public static List<Dispatcher> Test(BackgroundWorker _bw, Core.RichTextLogger logger)
        {
            //Ping Dispatcher List to ensure connectivity
            string text = "";
            logger.Bold("");
            logger.Banner("Central Dispatcher Test");

            logger.Bold("Checking connectivity to the Central Dispatchers:");

            System.Net.HttpWebResponse webResponse = null;
            List<Dispatcher> passedList = new List<Dispatcher>();
            List<Dispatcher> failedList = new List<Dispatcher>();

            // An empty Program.DispatcherList returns an empty list without sending any request.
            foreach (Dispatcher dispatcher in Program.DispatcherList)
            {
                // DispatcherIP is concatenated directly with the page name, so it must already be
                // a full URL prefix ending in a path separator.
                text = "Attempting to connect to: " + dispatcher.DispatcherIP + "ConnTest.htm" + "\n";
                // Pads the text to a 395-pixel column in the logger font before it is logged.
                text = Core.RichTextLogger.TabOver(text, 395);
                logger.Custom(new System.Collections.ArrayList { text, System.Drawing.FontStyle.Regular, System.Drawing.Color.Black, false });

                try
                {
                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(dispatcher.DispatcherIP + "ConnTest.htm");
                    // Five-second limit per dispatcher; a timeout arrives as a WebException
                    // without a response and is logged as a plain failure.
                    request.Timeout = 5000;
                    webResponse = (System.Net.HttpWebResponse)request.GetResponse();
                    passedList.Add(dispatcher);
                    logger.Success("Connection Successful");
                }
                catch (System.Net.WebException wex)
                {
                    // Response is null for timeouts and connection failures and set when the
                    // server answered with an error status, whose code and description are then
                    // appended before the response is closed.
                    System.Net.HttpWebResponse error = (System.Net.HttpWebResponse)wex.Response;
                    failedList.Add(dispatcher);
                    string errorText = "Connection failed";
                    if (error != null)
                    {
                        errorText += " (" + error.StatusCode + " " + error.StatusDescription + ")";
                        error.Close();
                    }
                    logger.Error(errorText);
                }
                catch (System.Exception ex)
                {
                    // Any other exception, such as an address that WebRequest.Create rejects, also
                    // counts as a failure, with its message logged.
                    failedList.Add(dispatcher);
                    logger.Error("Connection Failed (" + ex.Message + ")");
                }
                finally
                {
                    // Releases the successful response's connection before the next dispatcher is
                    // tried.
                    if (webResponse != null) { webResponse.Close(); }
                }
            }

            return passedList;
        }
    }
}
