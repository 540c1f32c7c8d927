/*
 * Reads appSettings values directly from the extension's own config file under the application's
 * bin folder, loading the file again on every call; the boolean reader builds on the string
 * reader.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AxIntegratorExtension.Parameters
{
    public static class Parameters
    {
        /// <summary>
        /// Retrieves an application setting from the local config file.
        /// </summary>
        public static string GetAppSetting(string configKey)
        {
            var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "AxIntegratorExtension.dll.config");
            string valueFetched;

            using (Stream streamReader = File.OpenRead(configFile))
            {
                XDocument configDocument = XDocument.Load(streamReader);
                // First throws when no element has a matching key, and the match is exact and
                // case-sensitive; an element without a key attribute also throws when it is
                // reached.
                var xdAttr = configDocument.Element("configuration").Element("appSettings").Elements()
                    .First(a => a.Attribute("key").Value == configKey);
                valueFetched = xdAttr.Attribute("value").Value;
            }

            return valueFetched;
        }

        /// <summary>
        /// Retrieves an application setting from the local config file as a boolean.
        /// </summary>
        public static bool GetAppSettingBool(string configKey)
        {
            bool bValue = false;
            string sValue = string.Empty;

            sValue = GetAppSetting(configKey);
            // Empty values and anything bool.Parse rejects, such as "1" or "yes", yield false,
            // while "true" parses in any case; errors from reading the file itself still
            // propagate.
            if (!string.IsNullOrEmpty(sValue))
            {
                try
                {
                    bValue = bool.Parse(sValue);
                }
                catch
                {
                    bValue = false;
                }
            }

            return bValue;
        }
    }
}
