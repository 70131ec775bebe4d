using System.Collections.Specialized;
using System.Configuration;

namespace MELDEMEX
{
    /// <summary>
    /// Application settings, read from MELDEMEX.exe.config (src/app.config).
    /// </summary>
    internal sealed class MELDEMEXSettings : ApplicationSettingsBase
    {
        private static readonly MELDEMEXSettings defaultInstance = (MELDEMEXSettings)Synchronized(new MELDEMEXSettings());

        public static MELDEMEXSettings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Where the RT quality test streams its data from.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://dispatcher.example/RT/DataStream.aspx")]
        public string DataURL
        {
            get { return (string)this["DataURL"]; }
        }

        /// <summary>
        /// The CyveLia AC and RT servers, as host:port.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>ac.dispatcher.example:6670</string>\r\n  <string>rt.dispatcher.example:6672</string>\r\n</ArrayOfString>")]
        public StringCollection DefaultCyveLiaList
        {
            get { return (StringCollection)this["DefaultCyveLiaList"]; }
        }

        /// <summary>
        /// The two central dispatchers, in priority order.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>http://203.0.113.49/Dispatcher/</string>\r\n  <string>http://203.0.113.50/Dispatcher/</string>\r\n</ArrayOfString>")]
        public StringCollection CentralDispatchers
        {
            get { return (StringCollection)this["CentralDispatchers"]; }
        }
    }
}
